using System;

namespace UpdaterApp.Helper
{
    /// <summary>
    /// Base of the pages shown inside the main window.
    /// </summary>
    public abstract class StaticUserControlBaseViewModel : BaseViewModel
    {
        private string mainTitle;
        private Type navigateTo;

        public string MainTitle
        {
            get => mainTitle;
            set
            {
                mainTitle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The page or window to go to. The main window acts on every set, also of the same type.
        /// </summary>
        public Type NavigateTo
        {
            get => navigateTo;
            set
            {
                navigateTo = value;
                OnPropertyChanged();
            }
        }

        public virtual void OnVersionDoubleClicked()
        {
        }

        public virtual void OnTitleDoubleClicked()
        {
        }

        public virtual void OnIDScannerStarted()
        {
        }
    }
}
