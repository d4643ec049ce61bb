/*
 * Loads the supported cultures into a bindable list when the page is built. When the user picks
 * one, the page passes it straight to the state machine. It also raises change notifications so
 * the view can tell whether a language is chosen.
 */
using System.Collections.Generic;
using System.Globalization;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Culture;
using UpdaterFacade.Factory;
using UpdaterFacade.Model;
using DataProtocol.Resource;
using UpdaterFacade.Updater;

namespace UpdaterApp.GUI.ViewModel.Pages
{
    public class LanguagePageViewModel : StaticUserControlBaseViewModel
    {
        bool isLanguageSelected;
        private List<CultureInfo> listOfCultures;
        private CultureInfo selectedCulture;
        private CStateMachine stateMachine;

        public bool IsLanguageSelected
        {
            get { return isLanguageSelected; }
            set
            {
                isLanguageSelected = value;
                this.OnPropertyChanged("IsLanguageSelected");
            }
        }

        public CultureInfo SelectedCulture
        {
            get
            {
                return selectedCulture;
            }
            set
            {
                selectedCulture = value;
                // The culture goes to the state machine before the null check, so clearing the
                // selection also calls SetCulture, with null.
                stateMachine.SetCulture(value);
                // IsLanguageSelected only tracks whether a culture is held. It starts false in the
                // constructor and turns true only after a non-null pick.
                if (value != null)
                {
                    IsLanguageSelected = true;
                }
                else
                {
                    IsLanguageSelected = false;
                }
                OnPropertyChanged("SelectedCulture");
            }
        }
        public List<CultureInfo> ListOfCultures
        {
            get
            {
                return listOfCultures;
            }
            set
            {
                listOfCultures = value;
                OnPropertyChanged("ListOfCultures");
            }
        }

        public LanguagePageViewModel(UpdaterFacade.CStateMachine SM)
        {
            // The state machine must be stored first, because the SelectedCulture setter calls
            // into it.
            stateMachine = SM;
            IsLanguageSelected = false;
            ListOfCultures = UpdaterCulture.GetSupportedCultures();
            Translate();
        }
        public override void Translate()
        {
            MainTitle = Strings.GUI_LanguageTitle;
        }
    }
}
