/*
 * Lists update procedures from the database for the device's scanned software ID, lets the user
 * pick one, and moves on to the update page. A reload is requested whenever the model filter, the
 * force flag, the protected-procedure flag or the software ID changes. Reloads go through one
 * BackgroundWorker: a request made while it runs sets a flag, and the completion handler then
 * starts one more run. On completion each procedure gets a localized label and the bound list is
 * replaced. Selecting an active procedure enables Next, and GoToNext builds the updater holder and
 * hands it to the state machine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using DataProtocol.Resource;
using UpdaterFacade.Updater;

namespace UpdaterApp.GUI.ViewModel.Pages
{
    public class ProceduresViewModel : StaticUserControlBaseViewModel
    {
        private CStateMachine SM;
        private SoftwareIDDeterminator softwareIdScanner;
        private ObservableCollection<UpdateProcedure> procedureList;
        /// <summary>
        /// Set when a reload is requested while the worker is busy. The completion handler consumes
        /// it to start exactly one more run, so several requests made during one run collapse into
        /// a single reload.
        /// </summary>
        private bool relaunchFillProcedureListWorker;
        private bool isResetFactory;
        private bool isForceProcedure;
        private bool isShowProtectedProcedures;
        private bool canResetFactory;
        private UpdateProcedure selectedProcedure;
        private bool canGoNext;
        private string modelFilter;
        private bool canForceProcedure;
        private bool canShowProtectedProcedures;
        private bool canGoToEngineering;
        private bool disableFallThroughChecked;
        private BackgroundWorker fillProcedureListworker;
        private string softwareId;
        private string disableFallThroughText;
        private ICommand nextCommand;

        public ObservableCollection<UpdateProcedure> ProcedureList
        {
            get { return procedureList; }
            set
            {
                procedureList = value;
                OnPropertyChanged("ProcedureList");
            }
        }

        public bool IsResetFactory
        {
            get
            {
                return isResetFactory;
            }
            set
            {
                isResetFactory = value;
                OnPropertyChanged("IsResetFactory");
            }
        }
        public bool IsForceProcedure
        {
            get
            {
                return isForceProcedure;
            }
            // Turning force on also ticks reset-factory and locks that box through
            // CanResetFactory. Turning force off unlocks the box but leaves IsResetFactory as it
            // was. Either way the global forced flag is updated and the list reloads.
            set
            {
                isForceProcedure = value;
                if (value == true)
                {
                    IsResetFactory = value;
                }
                GlobalObjects.forcedMode = value;
                CanResetFactory = !value;
                GetProceduresFromDatabase();

                OnPropertyChanged("IsForceProcedure");
            }
        }
        public bool IsShowProtectedProcedures
        {
            get
            {
                return isShowProtectedProcedures;
            }
            set
            {
                isShowProtectedProcedures = value;
                GetProceduresFromDatabase();
                OnPropertyChanged("IsShowProtectedProcedures");
            }
        }

        public bool CanResetFactory
        {
            get
            {
                return canResetFactory;
            }
            set
            {
                canResetFactory = value;
                OnPropertyChanged("CanResetFactory");
            }
        }
        public UpdateProcedure SelectedProcedure
        {
            get { return selectedProcedure; }
            set
            {
                selectedProcedure = value;
                OnPropertyChanged("SelectedProcedure");
                // Each change of selection re-evaluates CanGoNext, and may store the procedure in
                // the state machine.
                ProcessSelectedProcedure();
            }
        }
        public bool CanGoNext
        {
            get
            {
                return canGoNext;
            }
            set
            {
                canGoNext = value;
                OnPropertyChanged("CanGoNext");
            }
        }
        public string ModelFilter
        {
            get { return modelFilter; }
            set
            {
                modelFilter = value;
                OnPropertyChanged("ModelFilter");
                GetProceduresFromDatabase();
            }
        }
        public bool CanForceProcedure
        {
            get
            {
                return canForceProcedure;
            }
            set
            {
                canForceProcedure = value;
                OnPropertyChanged("CanForceProcedure");
            }
        }
        public bool CanShowProtectedProcedures
        {
            get
            {
                return canShowProtectedProcedures;
            }
            set
            {
                canShowProtectedProcedures = value;
                OnPropertyChanged("CanShowProtectedProcedures");
            }
        }
        public bool CanGoToEngineering
        {
            get
            {
                return canGoToEngineering;
            }
            set
            {
                canGoToEngineering = value;
                OnPropertyChanged("CanGoToEngineering");
            }
        }

        public bool DisableFallThroughChecked
        {
            get
            {
                return disableFallThroughChecked;
            }
            set
            {
                disableFallThroughChecked = value;
                OnPropertyChanged("DisableFallThroughChecked");
            }
        }
        public String DisableFallThroughText
        {
            get
            {
                return disableFallThroughText;
            }
            set
            {
                disableFallThroughText = value;
                OnPropertyChanged("DisableFallThroughText");
            }
        }

        public ProceduresViewModel(CStateMachine _SM, SoftwareIDDeterminator swIDdeterminator)
        {
            GlobalObjects.eepromInitialization = false;

            GlobalObjects.BackupMode = true;

            GlobalObjects.forcedMode = false;
            // Assigned to the field, not the property, because the property setter starts a reload
            // and the worker does not exist yet.
            modelFilter = "";
            SM = _SM;
            // The worker must exist before IsForceProcedure and IsShowProtectedProcedures are set
            // below, since both setters start a reload.
            SetupFillProcedureListWorker();

            softwareIdScanner = swIDdeterminator;
            // Only the current value is read here; later scans arrive through PropertyChanged and
            // trigger a reload with the new ID.
            softwareId = softwareIdScanner.SoftwareID;
            softwareIdScanner.PropertyChanged += softwareIdScanner_PropertyChanged;

            CanGoNext = false;

            CanResetFactory = true;
            CanForceProcedure = false;
            CanShowProtectedProcedures = false;

            if (!SM.EngineeringMode)
                CanGoToEngineering = false;
            else
                CanGoToEngineering = true;

            // Each of these two setters requests a reload. The second one usually finds the worker
            // busy, so it is queued through the relaunch flag rather than started in parallel.
            IsForceProcedure = false;
            IsShowProtectedProcedures = false;

            Translate();
        }

        public override void Translate()
        {
            MainTitle = Strings.GUI_ProceduresTitle;
            DisableFallThroughText = Strings.GUI_DisableFallThroughCbText;
        }

        void softwareIdScanner_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SoftwareID")
            {
                softwareId = softwareIdScanner.SoftwareID;
                GetProceduresFromDatabase();
            }
        }

        public ICommand NextCommand
        {
            get
            {
                if (nextCommand == null)
                {
                    // The command is always executable; GoToNext checks canGoNext itself.
                    nextCommand = new RelayCommand((p) =>
                    {
                        GoToNext();
                    });
                }
                return nextCommand;
            }
        }
        private void GoToNext()
        {
            // CanGoNext is true only while an active procedure is selected, so SelectedProcedure
            // is non-null below.
            if (canGoNext)
            {
                CustomModeVars.active = false;
                // Backup is kept unless reset-factory is ticked. With force on, IsResetFactory was
                // set true, so BackupMode ends up false.
                GlobalObjects.BackupMode = !IsResetFactory;
                GlobalObjects.forcedMode = IsForceProcedure;

                SM.CustomMode = false;

                string procedureNumber = SelectedProcedure.ProcedureIndex.ToString();
                // The resource keys are built from the procedure's type and PCB values. A missing
                // key yields null, which the concatenation below turns into an empty part.
                string procedureType = Strings.ResourceManager.GetString("GUI_Procedure" + SelectedProcedure.UpdateProcedureType.ToString(), Strings.Culture);
                string procedurePcbData = Strings.ResourceManager.GetString("PCB" + SelectedProcedure.UpdateProcedurePcb.ToString(), Strings.Culture);

                // The name takes the form "<index> <pcb text> <type text>", with one space between
                // the parts.
                string newProcedureName = procedureNumber + " " + procedurePcbData + " " + procedureType;
                SelectedProcedure.ProcedureName = newProcedureName;

                GlobalObjects.eepromInitialization = SelectedProcedure.InitEeprom;

                UpdateProcedureFactory updateProcedureFactory = new UpdateProcedureFactory();
                UpdaterHolder selectedProcedureUpdaterHolder = updateProcedureFactory.loadProcedureDataFromDatabase(SelectedProcedure, SM.Logger,softwareId);
                selectedProcedureUpdaterHolder.FallThroughDisabled = DisableFallThroughChecked;

                // Outside force mode, flashing is skipped when the device already reports the
                // procedure's software ID. The cast requires the holder's SoftwareUpdater to be a
                // CUpdaterSoftware.
                if (!IsForceProcedure && selectedProcedureUpdaterHolder.SoftwareUpdater != null)
                {
                    ((CUpdaterSoftware)selectedProcedureUpdaterHolder.SoftwareUpdater).SkipSWFlash = softwareId == SelectedProcedure.SoftwareID ? true : false;
                }

                SM.SelectedProcedure = SelectedProcedure;
                SM.UpdaterHolder = selectedProcedureUpdaterHolder;

                NavigateTo = typeof(UpdateBaseViewModel);
            }
        }

        private void SetupFillProcedureListWorker()
        {
            fillProcedureListworker = new BackgroundWorker();
            fillProcedureListworker.WorkerSupportsCancellation = false;
            fillProcedureListworker.DoWork += fillProcedureListworker_DoWork;
            fillProcedureListworker.RunWorkerCompleted += fillProcedureListworker_RunWorkerCompleted;
        }

        /// <summary>
        /// Runs on a worker thread and reads the current flags and filter directly. In force mode
        /// every returned procedure is marked active. Otherwise only the numbers from
        /// ProcedureNumbers2Enable for this software ID are marked active.
        /// </summary>
        void fillProcedureListworker_DoWork(object sender, DoWorkEventArgs e)
        {
            // A null filter is normalized to an empty string before it reaches the database
            // reader.
            if (modelFilter == null)
                modelFilter = "";
            List<UpdateProcedure> procedures;
            
            if (IsForceProcedure)
            {
                procedures = GlobalObjects.dbReader.GetForcedProcedures(modelFilter, IsShowProtectedProcedures);
                SetAllActive(procedures);
            }
            else
            {
                procedures = GlobalObjects.dbReader.GetFilteredProcedures(softwareId, modelFilter, IsShowProtectedProcedures);
                List<int> activeProcedureNumbers = GlobalObjects.dbReader.ProcedureNumbers2Enable(softwareId);
                setProcedureStatus(procedures, activeProcedureNumbers);
            }

            e.Result = procedures;
        }

        void fillProcedureListworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // When the worker was started from the UI thread, this runs on it, so the bound list
            // can be replaced here. A failed database read lists nothing.
            List<UpdateProcedure> procedures = e.Error == null ? (List<UpdateProcedure>)e.Result : new List<UpdateProcedure>();

            foreach (UpdateProcedure procedure in procedures)
            {
                string procedureType = Strings.ResourceManager.GetString("GUI_Procedure" + procedure.UpdateProcedureType.ToString(), Strings.Culture);
                string procedurePcbData = Strings.ResourceManager.GetString("PCB" + procedure.UpdateProcedurePcb.ToString(), Strings.Culture);

                procedure.GUI_displayMember = procedurePcbData + Environment.NewLine + procedureType;
            }

            // The whole collection is replaced rather than edited, so the view rebinds to it
            // through ProcedureList's change notification.
            ProcedureList = new ObservableCollection<UpdateProcedure>(procedures);

            if (relaunchFillProcedureListWorker)
            {
                // Starts the single queued reload; it picks up whatever flags and filter are
                // current at that moment.
                fillProcedureListworker.RunWorkerAsync(GlobalObjects.forcedMode);
                relaunchFillProcedureListWorker = false;
            }
        }

        private void SetAllActive(List<UpdateProcedure> procedures)
        {
            foreach (var procedure in procedures)
            {
                procedure.Active = true;
            }
        }

        private void SetAllInactive(List<UpdateProcedure> procedures)
        {
            foreach (var procedure in procedures)
            {
                procedure.Active = false;
            }
        }

        private void setProcedureStatus(List<UpdateProcedure> procedures, List<Int32> activeProcedureNumbers)
        {
            foreach (var procedure in procedures)
            {
                int procedureNumber = procedure.ProcedureIndex;
                // Linear lookup for each procedure, so the cost is procedures times enabled
                // numbers.
                if (activeProcedureNumbers.Exists(element => element == procedureNumber))
                {
                    procedure.Active = true;
                }
                else
                {
                    procedure.Active = false;
                }
            }
            // Active procedures come first, and each group is sorted by index. Example: active 7
            // and 3, inactive 5 and 1 give 3, 7, 1, 5. For an active p1 and an inactive p2,
            // false.CompareTo(true) is -1, so p1 sorts first.
            procedures.Sort((p1, p2) => p1.Active == p2.Active ? p1.ProcedureIndex.CompareTo(p2.ProcedureIndex) : p2.Active.CompareTo(p1.Active));

        }
        private void ProcessSelectedProcedure()
        {
            // An inactive procedure can still be selected in the list, but it keeps Next disabled.
            if (selectedProcedure != null && selectedProcedure.Active == true)
            {
                // The state machine receives the selection at once, not only when Next is pressed.
                SM.SelectedProcedure = selectedProcedure;
                CanGoNext = true;
            }
            else
            {
                CanGoNext = false;
            }
        }

        /// <summary>
        /// A double-click on the version unlocks the force-procedure option for the rest of this
        /// page's lifetime.
        /// </summary>
        public override void OnVersionDoubleClicked()
        {
            CanForceProcedure = true;
        }

        /// <summary>
        /// A double-click on the title unlocks the protected-procedures option in the same way.
        /// </summary>
        public override void OnTitleDoubleClicked()
        {
            CanShowProtectedProcedures = true;
        }

        private void GetProceduresFromDatabase()
        {
            // BackgroundWorker throws if RunWorkerAsync is called while it is busy, so busy
            // requests are only flagged instead.
            if (fillProcedureListworker.IsBusy)
            {
                relaunchFillProcedureListWorker = true;
            }
            else
            {
                fillProcedureListworker.RunWorkerAsync(GlobalObjects.forcedMode);
            }
        }

        /// <summary>
        /// Clearing the selection also sets CanGoNext to false through the SelectedProcedure setter
        /// while the ID scan runs.
        /// </summary>
        public override void OnIDScannerStarted()
        {
            ProcedureList = new ObservableCollection<UpdateProcedure>();
            SelectedProcedure = null;
        }
    }
}
