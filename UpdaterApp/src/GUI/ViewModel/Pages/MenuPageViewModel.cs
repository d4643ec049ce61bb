/*
 * Tracks whether the shared serial-port selector holds a port, and shows a localized warning when
 * it does not. The page subscribes to the selector's change notifications and handles only
 * ComPort. At construction it replays one ComPort notification, so IsAComPortSelected and
 * ErrorText match the selector from the start instead of waiting for the next change.
 */
using System;
using System.ComponentModel;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using DataProtocol.Resource;

namespace UpdaterApp.GUI.ViewModel.Pages
{
    public class MenuPageViewModel : StaticUserControlBaseViewModel
    {
        bool isAComPortSelected;
        string errorText;
        private ComSelector comSelector;

        public bool IsAComPortSelected
        {
            get { return isAComPortSelected; }
            set
            {
                isAComPortSelected = value;
                OnPropertyChanged("IsAComPortSelected");
            }
        }

        public string ErrorText
        {
            get { return errorText; }
            set
            {
                errorText = value;
                OnPropertyChanged("ErrorText");
            }
        }

        public MenuPageViewModel()
        {
            // Starts from the port the selector already holds; later ComPort changes update it.
            comSelector = GlobalObjects.comObjectSelector.getComSelector();
            comSelector.PropertyChanged += comSelector_PropertyChanged;
            comSelector_PropertyChanged(comSelector, new PropertyChangedEventArgs("ComPort"));
            Translate();
        }

        public override void Translate()
        {
            MainTitle = Strings.GUI_MainMenuTitle;
            // Re-reads the warning in the current language only when a warning is already shown. A
            // blank or empty text stays empty, so a language switch never raises the warning by
            // itself.
            ErrorText = string.IsNullOrWhiteSpace(ErrorText) ? "" : Strings.GUI_NoCOMPortSelectedWarning;
        }

        void comSelector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other selector property are ignored here.
            if(e.PropertyName == "ComPort")
            {
                // A null port and an empty port both count as no selection and disable whatever
                // binds to IsAComPortSelected.
                if(String.IsNullOrEmpty(comSelector.ComPort))
                {
                    IsAComPortSelected = false;
                    ErrorText = DataProtocol.Resource.Strings.GUI_NoCOMPortSelectedWarning;
                }
                else
                {
                    IsAComPortSelected = true;
                    ErrorText = "";
                }
            }
        }
    }
}
