/*
 * Main window that takes its title from the localized resources and, when the critical check box
 * is ticked, asks for a Yes/No confirmation before closing.
 */
using System.ComponentModel;
using System.Windows;
using DataProtocol.Resource;

namespace UpdaterApp.GUI.View
{
    /// <summary>
    /// Hosting the view model that represents what the User sees.
    /// Is responsible for the display of the pages.
    /// </summary>
    public partial class ShellWindow : Window
    {
        public ShellWindow()
        {
            InitializeComponent();
            TranslateGUI();
        }

        private void TranslateGUI()
        {
            ShellUpdaterWindow.Title = Strings.GUI_ApplicationTitle;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // IsChecked is nullable; Value reads the ticked state directly.
            if (GUI_IsCritical.IsChecked.Value)
            {
                string messageBoxText = Strings.ENG_CloseWindowMessage;
                string caption = Strings.ENG_CloseWindowTitle;

                if (System.Windows.MessageBox.Show(messageBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }
            // When the user answers No, base.OnClosing is skipped, so Closing event subscribers
            // are not notified of the cancelled close.
            if (!e.Cancel)
            {
                base.OnClosing(e);
            }
        }
    }
}
