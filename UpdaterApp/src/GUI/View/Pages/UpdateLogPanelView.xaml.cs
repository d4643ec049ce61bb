/*
 * Shows an update view model's log in a flow document paragraph that keeps scrolled to its end. On
 * render the view subscribes to the data context's LogMessage event, which first replays the whole
 * stored log and then forwards each new message. Calls from other threads are queued onto the UI
 * thread. A new-page message clears the paragraph instead of appending.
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
    /// Interaction logic for UpdateLogPanelView.xaml
    /// </summary>
    public partial class UpdateLogPanelView
    {
        public UpdateLogPanelView()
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
        /// OnRender can run many times, but the event's add accessor skips a handler already in its
        /// invocation list, so the log is not replayed twice; a data context that is not an
        /// UpdateBaseViewModel makes the cast throw.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            ((UpdateBaseViewModel)this.DataContext).LogMessage += UpdateLogPanelView_LogMessage;
        }
        private delegate void delegateLogMessage(string message, bool isNewPage);
        private void UpdateLogPanelView_LogMessage(string message, bool isNewPage)
        {
            // BeginInvoke queues the update asynchronously, so a caller on another thread returns
            // before the text appears.
            if (GUI_Paragraph.Dispatcher.CheckAccess())
            {
                this.UpdateLogMessage(message, isNewPage);
            }
            else
            {
                GUI_Paragraph.Dispatcher.BeginInvoke(new delegateLogMessage(this.UpdateLogMessage), DispatcherPriority.Normal, message, isNewPage);
            }
        }
        private void UpdateLogMessage(string message, bool isNewPage)
        {
            // On a new page the message text itself is dropped; only the clear happens.
            if (isNewPage)
            {
                GUI_Paragraph.Inlines.Clear();
            }
            else
            {
                GUI_Paragraph.Inlines.Add(message);//fix https://stackoverflow.com/questions/8960816/wpfdoes-not-update-the-gui-while-in-method
                scrollViewer.ScrollToEnd();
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

        private ScrollViewer _scrollViewer;

        /// <summary>
        /// Caches the first non-null result; until the viewer's template has produced its children
        /// the lookup returns null and is retried on the next access.
        /// </summary>
        private ScrollViewer scrollViewer
        {
            get
            {
                if (_scrollViewer == null)
                    _scrollViewer = FindScrollViewer(GUI_FlowDocumentScrollViewer);

                return _scrollViewer;
            }
        }

        /// <summary>
        /// Walks the viewer's template: first visual child, its first child as a Decorator, then
        /// that Decorator's Child as a ScrollViewer, returning null at any level that is missing or
        /// of another type.
        /// </summary>
        private ScrollViewer FindScrollViewer(FlowDocumentScrollViewer flowDocumentScrollViewer)
        {
            if (VisualTreeHelper.GetChildrenCount(flowDocumentScrollViewer) == 0)
                return null;

            DependencyObject border1 = VisualTreeHelper.GetChild(flowDocumentScrollViewer, 0);
            if (border1 == null)
                return null;

            Decorator border = VisualTreeHelper.GetChild(border1, 0) as Decorator;
            if (border == null)
                return null;

            return border.Child as ScrollViewer;

        }
    }
}
