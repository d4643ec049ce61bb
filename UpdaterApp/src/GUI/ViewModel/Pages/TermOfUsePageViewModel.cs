/*
 * Shows the terms of use and records the user's answer. The constructor reads the persisted
 * acceptance flag from the state machine and sets AreTermsAccepted and FirstLaunch from it, and
 * each assignment in this class keeps those two opposite. The accept command writes the flag back,
 * updates both properties and asks for navigation to the main menu. The decline command kills the
 * process.
 */
using System.Diagnostics;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Helper;
using DataProtocol.Resource;

namespace UpdaterApp.GUI.ViewModel.Pages
{
    /// <summary>
    /// Terms-of-use page. Acceptance is persisted in the state machine, so later launches skip the
    /// first-launch state.
    /// </summary>
    public class TermOfUsePageViewModel : StaticUserControlBaseViewModel
    {

        /// <summary>
        /// Assigned in the constructor and written through by TermsAreAccepted, so it must be set
        /// before any command runs.
        /// </summary>
        private CStateMachine stateMachine;
        private bool firstLaunch;
        private bool areTermsAccepted;
        private System.Windows.Input.ICommand termOfUseAccepted;
        private System.Windows.Input.ICommand termOfUseNotAccepted;

        public bool FirstLaunch
        {
            get { return firstLaunch; }
            set
            {
                firstLaunch = value;
                OnPropertyChanged("FirstLaunch");
            }
        }

        #region Button Actions
        public System.Windows.Input.ICommand TermOfUseAccepted
        {
            get
            {
                if (termOfUseAccepted == null)
                {
                    // Created once and reused, so bindings always get the same command instance.
                    termOfUseAccepted = new RelayCommand((p) =>
                    {
                        TermsAreAccepted();

                    });
                }
                return termOfUseAccepted;
            }
        }
        public System.Windows.Input.ICommand TermOfUseNotAccepted
        {
            get
            {
                if (termOfUseNotAccepted == null)
                {
                    // Built lazily like the accept command; its action never returns, because the
                    // process is killed.
                    termOfUseNotAccepted = new RelayCommand((p) =>
                    {
                        TermsAreNotAccepted();
                    });
                }
                return termOfUseNotAccepted;
            }
        }
        #endregion

        public bool AreTermsAccepted
        {
            get { return areTermsAccepted; }
            set
            {
                areTermsAccepted = value;
                OnPropertyChanged("AreTermsAccepted");
            }
        }

        public TermOfUsePageViewModel(CStateMachine SM)
        {
            this.stateMachine = SM;
            // A true flag means the terms were accepted in an earlier run, so the page opens as
            // accepted and not as a first launch.
            if (stateMachine.PersistentTermsOfUseAccepted)
            {
                AreTermsAccepted = true;
                FirstLaunch = false;
            }
            else
            {
                AreTermsAccepted = false;
                FirstLaunch = true;
            }

            // Sets MainTitle from the resource string for the current culture.
            Translate();
        }

        public override void Translate()
        {
            MainTitle = Strings.GUI_TITLE_TermsOfUse;

        }

        private void TermsAreAccepted()
        {
            // Persisted before navigating on to the main menu.
            stateMachine.PersistentTermsOfUseAccepted = true;
            AreTermsAccepted = true;
            FirstLaunch = false;

            // Set last, so both properties already show acceptance when the page change is
            // requested.
            NavigateTo = typeof(MenuPageViewModel);
        }

        private void TermsAreNotAccepted()
        {
            // Ends the process at once, without a normal shutdown, so nothing after this line
            // runs.
            Process.GetCurrentProcess().Kill();
        }
    }
}
