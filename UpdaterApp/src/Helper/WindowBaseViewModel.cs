using UpdaterApp.GUI.ViewModel;

namespace UpdaterApp.Helper
{
    public abstract class WindowBaseViewModel : BaseViewModel
    {
        private E_WindowType switchTo;
        private bool isCritical = false;

        protected WindowBaseViewModel()
        {
        }

        /// <summary>
        /// Handels what other Window will be displayed, when this Window is closed.
        /// </summary>
        public E_WindowType SwitchTo
        {
            get => switchTo;
            // ShellWindowViewModel acts on the "SwitchTo" change notification. The event is raised
            // on every set, so setting the same value again still triggers a switch.
            set
            {
                switchTo = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Is true when it is not allowed to close this window easily
        /// </summary>
        public bool IsCritical
        {
            get => isCritical;
            // ShellWindow mirrors this through a hidden checkbox and asks for confirmation before
            // closing while it is true.
            set
            {
                isCritical = value;
                OnPropertyChanged();
            }
        }
    }
}
