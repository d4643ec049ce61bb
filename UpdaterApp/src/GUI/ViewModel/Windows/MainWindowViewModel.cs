/*
 * Drives the main window by keeping the list of page view models, switching the current page, and
 * running a device-ID scan through the injected SoftwareIDDeterminator. Every assignment to the
 * current page stops the scanner and moves the PropertyChanged subscription to the new page. It
 * also enables scanning only on custom or procedure pages. Outside engineering mode, the first
 * time the procedures page is shown a scan starts by itself. Scan results arrive through the
 * scanner's SoftwareID notification and are copied into bindable properties. A COM port change
 * rebuilds the scanner's protocols, and a page's NavigateTo change switches pages or requests the
 * update window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DataProtocol.Communication;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using UpdaterApp.Factory;
using UpdaterApp.Helper;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterFacade;
using Resource = DataProtocol.Resource;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using UpdaterFacade.Updater;

namespace UpdaterApp.GUI.ViewModel.Windows
{
    public class MainWindowViewModel : WindowBaseViewModel
    {
        #region Fields
        /// <summary>
        /// Static, so the page list is shared by every instance of this class; the constructor
        /// replaces it with the repository's list.
        /// </summary>
        private static List<StaticUserControlBaseViewModel> pageViewModels;
        private StaticUserControlBaseViewModel currentPageViewModel;
        private ICommand changePageCommand;
        private ICommand changePageCommandWithString;
        private ICommand scanDeviceCommand;
        private CStateMachine stateMachine;
        private SoftwareIDDeterminator idScanner;
        private IViewModelRepository viewModelRepository;
        private bool canScanDevice;
        private bool deviceSeperatorShown;
        private bool searchProgressShown;

        /// <summary>
        /// Short name of the COM port the scanner protocols were last built for; starts null, so a
        /// change to a non-null port always triggers a rebuild.
        /// </summary>
        private string oldCOM = null;

        /// <summary>
        /// True until the first automatic scan; set from the engineering-mode flag before the first
        /// page is assigned.
        /// </summary>
        private bool launch;
        #endregion

        #region Getters & Setters
        public List<StaticUserControlBaseViewModel> PageViewModels
        {
            get
            {
                // Created on demand so the getter never returns null, even after the setter was
                // given null.
                if (pageViewModels == null)
                    pageViewModels = new List<StaticUserControlBaseViewModel>();

                return pageViewModels;
            }
            set => pageViewModels = value;
        }

        public StaticUserControlBaseViewModel CurrentPageViewModel
        {
            get => currentPageViewModel;
            set
            {
                // Runs on every assignment, including null or the same page, so any navigation
                // attempt halts a running scan.
                idScanner.Stop();
                // A null or unchanged page stops here, with no event and no change of
                // subscription.
                if (value != null && currentPageViewModel != value)
                {
                    // Only the current page's events should drive navigation, so the old page is
                    // unsubscribed before the new one is hooked.
                    if (currentPageViewModel != null)
                        currentPageViewModel.PropertyChanged -= CurrentPageViewModel_PropertyChanged;
                    
                    currentPageViewModel = value;
                    currentPageViewModel.PropertyChanged += CurrentPageViewModel_PropertyChanged;

                    if (currentPageViewModel is CustomPageViewModel || currentPageViewModel is ProceduresViewModel)
                    {
                        CanScanDevice = true;
                        if(launch && currentPageViewModel is ProceduresViewModel) // Launch search device at start.
                        {
                            StartScanningDevice();
                            // Cleared so that later visits to the procedures page do not start
                            // another scan on their own.
                            launch = false;
                        }
                    }
                    else
                    {
                        CanScanDevice = false;
                    }

                    OnPropertyChanged("CurrentPageViewModel");
                }
            }
        }
        public ICommand ChangePageCommand
        {
            get
            {
                if (changePageCommand == null)
                {
                    // The second lambda is the CanExecute check, so the command is disabled for
                    // any parameter that is not a page view model.
                    changePageCommand = new RelayCommand(
                        p => ChangeViewModel((StaticUserControlBaseViewModel)p), p => p is StaticUserControlBaseViewModel);
                }
                return changePageCommand;
            }
        }
        public ICommand ChangePageCommandWithString
        {
            get
            {
                if(changePageCommandWithString == null)
                {
                    // No CanExecute check; a parameter that is not a string fails the cast, and a
                    // null parameter becomes a lookup of null.
                    changePageCommandWithString = new RelayCommand(p => ChangeViewModel((string)p));
                }
                return changePageCommandWithString;
            }
        }
        public ICommand ScanDeviceCommand
        {
            get
            {
                if (scanDeviceCommand == null)
                {
                    // The same command toggles: it starts a scan when idle and stops the scanner
                    // when one is running.
                    scanDeviceCommand = new RelayCommand(p => StartScanningDevice());
                }
                return scanDeviceCommand;
            }
        }
        private string scanText;
        public string ScanText
        {
            get => scanText;
            set
            {
                scanText = value;
                OnPropertyChanged("ScanText");
            }
        }
        public bool CanScanDevice
        {
            get => canScanDevice;
            set
            {
                canScanDevice = value;
                OnPropertyChanged("CanScanDevice");
            }
        }
        public bool IsScanning
        {
            get => isScanning;
            set
            {
                isScanning = value;
                OnPropertyChanged("IsScanning");
            }
        }
        public bool DeviceSeperatorShown
        {
            get => deviceSeperatorShown;
            set
            {
                deviceSeperatorShown = value;
                OnPropertyChanged("DeviceSeperatorShown");
            }
        }
        public bool SearchProgressShown
        {
            get => searchProgressShown;
            set
            {
                searchProgressShown = value;
                OnPropertyChanged("SearchProgressShown");
            }
        }
        private bool isScanning;
        private string scannedSoftwareID;
        public string ScannedSoftwareID
        {
            get => scannedSoftwareID;
            set
            {
                scannedSoftwareID = value;
                OnPropertyChanged("ScannedSoftwareID");
            }
        }
        private string scannedConstantID;
        public string ScannedConstantID
        {
            get => scannedConstantID;
            set
            {
                scannedConstantID = value;
                OnPropertyChanged("ScannedConstantID");
            }
        }
        private string scannedModelName;
        public string ScannedModelName
        {
            get => scannedModelName;
            set
            {
                scannedModelName = value;
                OnPropertyChanged("ScannedModelName");
            }
        }
        private string scannedBetaID;
        public string ScannedBetaID
        {
            get => scannedBetaID;
            set
            {
                scannedBetaID = value;
                OnPropertyChanged("ScannedBetaID");
            }
        }
        private ComSelector _comSelector;
        public ComSelector ComSelector
        {
            get => _comSelector;
            set
            {
                _comSelector = value;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The order matters: idScanner must be set before the first page assignment, because the
        /// CurrentPageViewModel setter calls idScanner.Stop(). launch must also be set before that
        /// assignment, so that page 0 being the procedures page can start the first scan. An empty
        /// repository list makes PageViewModels[0] throw.
        /// </summary>
        public MainWindowViewModel(CStateMachine SM, SoftwareIDDeterminator idScanner, ComSelector comSelector, IViewModelRepository viewModelRepository)
        {
            stateMachine = SM;
            ComSelector = comSelector;
            this.viewModelRepository = viewModelRepository;

            this.idScanner = idScanner;
            idScanner.PropertyChanged += idScanner_PropertyChanged;

            IsScanning = false;
            CanScanDevice = false;
            IsCritical = false;
            ScanText = Resource.Strings.StartScan;


            // Shows any device the scanner already knows about before the first page is displayed.
            UpdateSoftwareIDLabel();

            launch = !stateMachine.EngineeringMode;

            PageViewModels = viewModelRepository.GetListOfStaticVM();

            CurrentPageViewModel = PageViewModels[0];

            // Tell idScanner that the selected COM object changed.
            ComSelector.PropertyChanged += ComSelector_PropertyChanged;
        }

        /// <summary>
        /// Only "ComPort" changes matter, and the port is read from GlobalObjects rather than the
        /// sender. The protocols are rebuilt only when the short name differs from the last one, so
        /// COM3 to COM3 does nothing while COM3 to COM4 rebuilds.
        /// </summary>
        private void ComSelector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "ComPort")
            {
                if(oldCOM != GlobalObjects.comObjectSelector.getComSelector().GetShortSelectedComPort())
                {
                    oldCOM = GlobalObjects.comObjectSelector.getComSelector().GetShortSelectedComPort();
                    UpdateIdScannerProcotols();
                }
            }
        }

        /// <summary>
        /// Refreshes the texts that depend on the selected culture.
        /// </summary>
        public override void Translate()
        {
            
            ScanText = IsScanning ? Resource.Strings.StopScan : Resource.Strings.StartScan;

            // A value that starts with "ID" is a device ID and is kept; anything else becomes the
            // localized no-device text. This needs ScannedSoftwareID to hold at least two
            // characters.
            ScannedSoftwareID = ScannedSoftwareID.Substring(0, 2) == "ID" ? ScannedSoftwareID : Resource.Strings.ENG_NoDevice;
        }

        #endregion

        /// <summary>
        /// Builds a fresh protocol list over one shared communication object. With no port selected
        /// the list is empty but not null, so StartScanningDevice will not rebuild it again.
        /// </summary>
        private void UpdateIdScannerProcotols()
        {
            List<IProtocol> protocols = new List<IProtocol>();

            if(GlobalObjects.comObjectSelector.getComSelector().GetShortSelectedComPort() != null)
            {
                ICommunication com = GlobalObjects.comObjectSelector.getCommObject(stateMachine.Logger.GetLogger());

                protocols.Add(new CProtocolRamMonitorNordavia(com, stateMachine.Logger.GetLogger()));
                protocols.Add(new CProtocolRamMonitorShiga(com, stateMachine.Logger.GetLogger()));
            }
            idScanner.Protocols = protocols;
            
        }

        /// <summary>
        /// NavigateTo must name MenuPageViewModel or UpdateBaseViewModel; any other type throws. A
        /// culture change retranslates every view model held by the repository.
        /// </summary>
        private void CurrentPageViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NavigateTo")
            {
                idScanner.Stop();
                if (CurrentPageViewModel.NavigateTo == typeof(MenuPageViewModel))
                {
                    ChangeViewModel("MenuPageViewModel");
                }
                else if (CurrentPageViewModel.NavigateTo == typeof(UpdateBaseViewModel))
                {
                    // Setting SwitchTo requests a different window instead of changing the page
                    // inside this one.
                    SwitchTo = E_WindowType.UpdateWindow; //call changement de fenetre
                }
                else
                    throw new NotImplementedException();
            }
            else if(e.PropertyName == "SelectedCulture")
            {
                viewModelRepository.TranslateAllVM();
            }
        }

        /// <summary>
        /// A SoftwareID notification marks the end of a scan, so all four values are copied and the
        /// button returns to its start state.
        /// </summary>
        private void idScanner_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SoftwareID")
            {
                ScannedSoftwareID = idScanner.SoftwareID;
                ScannedConstantID = idScanner.ConstantId;
                ScannedModelName = idScanner.ModelName;
                ScannedBetaID = idScanner.BetaID;

                IsScanning = false;
                ScanText = Resource.Strings.StartScan;
            }
        }

        /// <summary>
        /// Because StartScanningDevice toggles, calling this while a scan is running stops it
        /// instead of starting a new one.
        /// </summary>
        internal void BackToMain()
        {
            StartScanningDevice();
        }

        /// <summary>
        /// An unknown page is appended so later name lookups can find it; the FirstOrDefault
        /// reference match then returns viewModel itself.
        /// </summary>
        private void ChangeViewModel(StaticUserControlBaseViewModel viewModel)
        {
            if (!PageViewModels.Contains(viewModel))
                PageViewModels.Add(viewModel);

            CurrentPageViewModel = PageViewModels.FirstOrDefault(vm => vm == viewModel);
        }
        /// <summary>
        /// If no page matches the name, the lookup returns null and the current page stays as it
        /// is, because the setter ignores null.
        /// </summary>
        public void ChangeViewModel(string viewModelName)
        {
            StaticUserControlBaseViewModel viewModel = SeekViewModelByName(viewModelName);

            if (!PageViewModels.Contains(viewModel))
                PageViewModels.Add(viewModel);

            CurrentPageViewModel = PageViewModels.FirstOrDefault(vm => vm == viewModel);
        }

        /// <summary>
        /// Matches on the text after the last '.' of ToString(). For a view model that does not
        /// override ToString, "UpdaterApp.GUI.ViewModel.Pages.MenuPageViewModel" gives
        /// "MenuPageViewModel".
        /// </summary>
        private StaticUserControlBaseViewModel SeekViewModelByName(string nameToSeek)
            => PageViewModels.Find(x => ((x.ToString().Substring(x.ToString().LastIndexOf('.') + 1)) == nameToSeek));

        private void StartScanningDevice()
        {
            // The current page is told on every call, including calls that stop the scan.
            CurrentPageViewModel.OnIDScannerStarted();
            if (!IsScanning)
            {
                // Protocols are built here on the first scan if no COM port change has built them
                // yet.
                if (idScanner.Protocols == null)
                {
                    UpdateIdScannerProcotols();
                }
                idScanner.Start();
                IsScanning = true;
                ScanText = Resource.Strings.StopScan;
            }
            else
                idScanner.Stop();
        }

        /// <summary>
        /// Called once from the constructor. When no device is known, only the software ID label is
        /// set and the other three values are left as they are.
        /// </summary>
        private void UpdateSoftwareIDLabel()
        {
            // Any value other than SoftwareIDDeterminator.NoDevice is treated as a detected device.
            if(idScanner.SoftwareID != SoftwareIDDeterminator.NoDevice)
            {
                ScannedSoftwareID = idScanner.SoftwareID;
                ScannedConstantID = idScanner.ConstantId;
                ScannedModelName = idScanner.ModelName;
                ScannedBetaID = idScanner.BetaID;
            }
            else 
                ScannedSoftwareID = Resource.Strings.ENG_NoDevice;
            
        }
    }
}
