using System.Windows;
using DataProtocol.Resource;

namespace UpdaterApp.GUI.View.Pages
{
    /// <summary>
    /// Interaction logic for UpdateUserPanelView.xaml
    /// </summary>
    public partial class UpdateUserPanelView
    {
        public UpdateUserPanelView()
        {
            InitializeComponent();
            TranslateGUI();
        }
        /// <summary>
        /// Text is read once at construction, so a later culture change shows only in views created
        /// afterwards.
        /// </summary>
        private void TranslateGUI()
        {
            GUI_NextButton.Content = Strings.GUI_NextButton;
        }

        private void GUI_NextButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
