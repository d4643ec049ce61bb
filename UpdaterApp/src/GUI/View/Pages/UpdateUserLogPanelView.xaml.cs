/*
 * Shows an update view model's log in a text box that keeps scrolled to its end. On render the
 * view subscribes to the data context's LogMessage event, which first replays the stored log and
 * then forwards each new message. Calls from other threads are queued onto the UI thread, and a
 * new-page message clears the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using UpdaterApp.Helper;
using DataProtocol.Resource;

namespace UpdaterApp.GUI.View.Pages
{
    /// <summary>
    /// Interaction logic for UpdateUserLogPanelView.xaml
    /// </summary>
    public partial class UpdateUserLogPanelView
    {
        public UpdateUserLogPanelView()
        {
            InitializeComponent();
            TranslateGUI();
        }
        private void TranslateGUI()
        {
            GUI_AbortButton.Content = Strings.GUI_AbortButton;
            GUI_RestartButton.Content = Strings.GUI_RestartButton;
            GUI_NextButton.Content = Strings.GUI_NextButton;
        }

        /// <summary>
        /// Repeated renders do not add duplicate handlers, because the event's add accessor ignores
        /// a handler it already holds.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            ((UpdateBaseViewModel)this.DataContext).LogMessage += UpdateUserLogPanelView_LogMessage;
        }
        private delegate void delegateLogMessage(string message, bool isNewPage);
        private void UpdateUserLogPanelView_LogMessage(string message, bool isNewPage)
        {
            if (GUI_TextBox.Dispatcher.CheckAccess())
            {
                this.UpdateLogMessage(message, isNewPage);
            }
            else
            {
                // The update is queued asynchronously, so the calling thread does not wait for the
                // text to appear.
                GUI_TextBox.Dispatcher.BeginInvoke(new delegateLogMessage(this.UpdateLogMessage), DispatcherPriority.Normal, message, isNewPage);
            }
        }
        private void UpdateLogMessage(string message, bool isNewPage)
        {
            // A new-page message only clears the box; its text is not appended.
            if (isNewPage)
            {
                GUI_TextBox.Clear();
            }
            else
            {
                GUI_TextBox.AppendText(message);//fix https://stackoverflow.com/questions/8960816/wpfdoes-not-update-the-gui-while-in-method
                GUI_TextBox.ScrollToEnd();
            }
        }
        private void GUI_AbortButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void GUI_TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox scroller = (TextBox)sender;
            scroller.ScrollToEnd();
        }

        private void GUI_NextButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
