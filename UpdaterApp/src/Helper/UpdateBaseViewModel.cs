/*
 * Base class for update view models that accumulates a text log and pushes it to views. Each
 * appended message is stored in LoggedMessages and raised through LogMessage; a new subscriber
 * first receives the whole stored log as one message, then later messages. Appending, clearing and
 * subscribing share one lock, so a subscriber neither misses nor repeats a message.
 */
using System.Linq;
using System.Text;
using UpdaterFacade.Model;

namespace UpdaterApp.Helper
{
    public abstract class UpdateBaseViewModel : BaseViewModel
    {
        public delegate void LogMessageHandler(string message, bool isNewPage);
        private LogMessageHandler logMessage;
        private UpdateStep localStep;
        private UpdaterFacade.EUpdateStep stepResult;

        /// <summary>
        /// Execution of an update step, delegated to the specialized ViewModels
        /// </summary>
        public abstract void ExecuteStep(UpdateStep stepToDo);
        protected UpdateBaseViewModel()
        {

        }
        /// <summary>
        /// Used for Logging Information about the current update process.
        /// </summary>
        protected StringBuilder LoggedMessages { get; set; }
        public event LogMessageHandler LogMessage
        {
            add
            {
                // A handler already in the invocation list is ignored, so repeated subscriptions
                // neither duplicate calls nor replay the log again.
                if (logMessage == null
                    || !logMessage.GetInvocationList().Contains(value))
                {
                    // Replay and subscription happen under the same lock as appends, e.g. with "A"
                    // stored a new view gets "A" once, then only newer messages.
                    lock (LoggedMessages)
                    {
                        value(LoggedMessages.ToString(), false);//Load LoggedMessages into new Window
                        this.logMessage += value;
                    }
                }
            }
            remove { logMessage -= value; }
        }
        protected void OnMessageLogged(string message, bool isNewPage)
        {
            // With no subscribers the null-conditional call does nothing.
            this.logMessage?.Invoke(message, isNewPage);
        }
        protected void CleanLog()
        {
            // Subscribers get an empty message with isNewPage true, telling views to clear their
            // display.
            lock (LoggedMessages)
            {
                this.LoggedMessages.Clear();
                OnMessageLogged("", true);
            }
        }
        #region Interface
        protected void LogUpdateMessage(string _message)
        {
            lock (LoggedMessages)
            {
                LoggedMessages.Append(_message);
                OnMessageLogged(_message, false);
            }
        }
        public UpdateStep LocalStep
        {
            get => localStep;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                localStep = value;
                OnPropertyChanged();
            }
        }
        public UpdaterFacade.EUpdateStep StepResult
        {
            get => stepResult;
            set
            {
                stepResult = value;
                OnPropertyChanged();
            }
        }
        #endregion
    }
}
