/*
 * Keeps the settings page's serial-port choice and UI language in step with the shared port
 * selector and the state machine. User changes flow outward. The auto-select flag goes to both
 * objects. A manual port choice goes to the selector's preferred and current port and to the state
 * machine's preferred port. Selector notifications come back through ComSelector_PropertyChanged,
 * and each value is applied only when it differs. That stops the round trip after one pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Culture;
using DataProtocol.Resource;
using UpdaterFacade.Helper;
using System.ComponentModel;
using System.Globalization;
using UpdaterFacade.Model;

namespace UpdaterApp.GUI.ViewModel.Pages
{
    public class SettingsPageViewModel : StaticUserControlBaseViewModel
    {
        private CStateMachine stateMachine;
        private bool isComPortAutoSelected;
        private List<String> listOfComPorts;
        private String selectedComPort;
        private List<CultureInfo> listOfCultures;
        private CultureInfo selectedCulture;
        private ComSelector comSelector;

        public bool IsComPortAutoSelected
        {
            get { return isComPortAutoSelected; }
            set
            {
                isComPortAutoSelected = value;
                stateMachine.PersistentCOMAutoSelect = value;
                GlobalObjects.comObjectSelector.getComSelector().IsAutoSelect = value;
                OnPropertyChanged("IsComPortAutoSelected");
            }
        }

        public String SelectedComPort
        {
            get
            {
                return selectedComPort;
            }
            set
            {
                // Port changes are made under the selector's lock object.
                lock (comSelector.LockComObject)
                {
                    selectedComPort = value;
                    // In manual mode a non-null choice becomes the preferred port. A null value,
                    // for example while the list is being replaced, leaves the stored preferences
                    // alone.
                    if (IsComPortAutoSelected == false && value != null)
                    {
                        UserComPortSelection();
                    }
                    if (IsComPortAutoSelected == true)
                    {
                        // In auto mode the choice is written back only when it differs, so a value
                        // that just came from the selector does not notify again.
                        if (value != comSelector.ComPort)
                        {
                            comSelector.ComPort = value;
                        }
                    }
                }
                OnPropertyChanged("SelectedComPort");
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
                // A null culture is kept locally but never passed to the state machine.
                if (value != null)
                    stateMachine.SetCulture(value);
                OnPropertyChanged("SelectedCulture");
            }
        }
        public List<String> ListOfComPorts
        {
            get
            {
                return listOfComPorts;
            }
            set
            {
                listOfComPorts = value;
                OnPropertyChanged("ListOfComPorts");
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

        public SettingsPageViewModel(CStateMachine SM)
        {
            stateMachine = SM;
            comSelector = GlobalObjects.comObjectSelector.getComSelector();
            comSelector.PropertyChanged += ComSelector_PropertyChanged;

            // The auto flag is set before the port, so the SelectedComPort setter below already
            // knows which mode applies.
            IsComPortAutoSelected = comSelector.IsAutoSelect;
            ListOfComPorts = comSelector.ComPortList;
            SelectedComPort = comSelector.ComPort;

            ListOfCultures = UpdaterCulture.GetSupportedCultures();
            SelectedCulture = Strings.Culture;

            Translate();
        }
        public override void Translate()
        {
            MainTitle = Strings.GUI_SettingsTitle;

            // Picks up a language change made elsewhere, for example on the language page.
            if (SelectedCulture != Strings.Culture)
                SelectedCulture = Strings.Culture;
        }

        private void ComSelector_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsAutoSelect":
                    if (IsComPortAutoSelected != comSelector.IsAutoSelect)
                    {
                        IsComPortAutoSelected = comSelector.IsAutoSelect;
                    }
                    break;
                case "ComPortList":
                    if (ListOfComPorts != null && comSelector.ComPortList != null)
                    {
                        // The list is replaced only when its contents differ. ToList stores a
                        // copy, so the next notification is compared against a separate list.
                        if (!Enumerable.SequenceEqual(listOfComPorts, comSelector.ComPortList))
                        {
                            ListOfComPorts = comSelector.ComPortList.ToList();
                        }
                    }
                    else if (comSelector.ComPortList != null)
                    {
                        ListOfComPorts = comSelector.ComPortList.ToList();
                    }
                    break;
                case "ComPort":
                    if (SelectedComPort != comSelector.ComPort)
                    {
                        SelectedComPort = comSelector.ComPort;
                    }
                    break;
            }
        }

        private void UserComPortSelection()
        {
            comSelector.PreferedComPort = SelectedComPort;
            comSelector.ComPort = SelectedComPort;
            // The state machine gets an empty string instead of null when no port is chosen.
            if (!String.IsNullOrEmpty(SelectedComPort))
            {
                stateMachine.PreferedCOMport = SelectedComPort;
            }
            else
            {
                stateMachine.PreferedCOMport = "";
            }
        }
    }
}
