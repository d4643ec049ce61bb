/*
 * Backs the engineering page where the user picks a CPU with a software file, EEPROM, flash or NVM
 * protocols, modes, banks and files, and turns those picks into an update procedure. The
 * constructor fills the combo lists from the database, puts a blank first entry in every list
 * except the flash bank list, then applies command-line arguments and lists any it cannot map in a
 * warning box. Almost every setter reruns SetNextButtonStatus, which decides whether Next and
 * Export are allowed. Next and Export both call ValidateFieldContent, which builds an
 * UpdaterHolder through UpdateProcedureFactory and stores it, with the procedure row, on the state
 * machine. Export then asks for a file name and writes a batch file that replays the current
 * choices as arguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using UpdaterFacade.Exceptions;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using DataProtocol.Resource;
using UpdaterFacade.Updater;

namespace UpdaterApp.GUI.ViewModel.Pages
{

    /// <summary>
    /// This class provides method and parameter bindings for the xaml file.
    /// </summary>
    public class CustomPageViewModel : StaticUserControlBaseViewModel
    {
        /// <summary>
        /// The order of steps matters. Translate must build the mode lists before the arguments
        /// index them. The CPU and protocol setters must run before the file boxes are filled,
        /// because those setters blank the software file and verify texts. The scanner event is
        /// hooked only after all initial values are set.
        /// </summary>
        public CustomPageViewModel(CStateMachine stateMachine, SoftwareIDDeterminator sWIdScanner, ArgsParser argsParser)
        {
            _stateMachine = stateMachine;
            procedureIndex = argsParser.procedure;
            // The selector is used later only by Button_Click_Next, which refuses to continue when
            // no COM port is selected.
            comSelector = GlobalObjects.comObjectSelector.getComSelector();

            softwareIdScanner = sWIdScanner;

            // get CPU type list from DB
            List<string> _CPUTypeList = GlobalObjects.dbReader.getAllProcessors().ToList();
            // The blank first entry means "nothing selected". SetNextButtonStatus and
            // ValidateFieldContent treat a selected index above 0 as a real choice, so the first
            // database processor sits at index 1.
            _CPUTypeList.Insert(0, "");
            CPUTypeList = _CPUTypeList;

            // get EEP protocol list from DB
            List<string> _EEPProtocolList = GlobalObjects.dbReader.getAllEepromProtocols().ToList();
            // Because of the blank at index 0, an EEPROM protocol number from the arguments or
            // from a procedure is used directly as a list index. ValidateFieldContent later looks
            // up the protocol type under "EEP_" followed by that same index.
            _EEPProtocolList.Insert(0, "");
            EEPProtocolList = _EEPProtocolList;

            //get NVM protocol list from DB
            List<string> _NVMProtocolList = GlobalObjects.dbReader.getAllNVMProtocols().ToList();
            // The same blank-first layout applies to NVM protocols. Their protocol type is looked
            // up under "NVM_" plus the selected index.
            _NVMProtocolList.Insert(0, "");
            NVMProtocolList = _NVMProtocolList;

            // get FLASH CPU list
            List<string> _FlashCPUTypeList = GlobalObjects.dbReader.getAllFlashProcessors().ToList();
            // With the blank at index 0, SelectedIndexFlashCPU above 0 is what SetNextButtonStatus
            // counts as flash being selected.
            _FlashCPUTypeList.Insert(0, "");
            FlashCPUTypeList = _FlashCPUTypeList;

            // get FlashBank list
            // This list has no empty entry, so -flash_bank 1 selects the first bank.
            FlashBankList = GlobalObjects.dbReader.getAllFlashBanks().ToList();

            // Both mode combos start enabled. Choosing a CPU later forces them to their first
            // entry and locks them.
            EepromModeEnabled = true;
            FlashModeEnabled = true;

            // Translate creates EepromActionList, FlashActionList and NVMActionList. The argument
            // lookups below index these lists, so they would still be null if this call came
            // later.
            Translate();

            // Collects the names of arguments whose values could not be mapped onto a list entry.
            // The whole list is shown in one warning box at the end.
            List<string> changedPropertyList = new List<string>();

            // Set text boxes from args
            try { SelectedValueEepromMode = EepromActionList[(int)argsParser.eepromMode - 1]; }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-eeprom_mode"); }

            // Mode arguments are 1-based, like the EEPROM mode above: a value of 1 picks the first
            // of the three entries. A value of 0 gives index -1 and a value of 4 gives index 3. In
            // both cases the List indexer throws ArgumentOutOfRangeException, so the argument is
            // reported and that selection stays unset.
            try { SelectedValueFlashMode = FlashActionList[(int)argsParser.flashMode - 1]; }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-flash_mode"); }
            // '- 1' for array offset
            try { SelectedValueFlashBank = FlashBankList[(int)argsParser.flashBank - 1]; }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-flash_bank"); }

            // The NVM mode follows the same 1-based rule against its own three-entry list.
            try { SelectedValueNVMMode = NVMActionList[(int)argsParser.nvmMode - 1]; }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-nvm_mode"); }

            // Only a non-empty name reaches the setter. With no -cpu argument, the software file
            // box stays disabled and both mode combos stay enabled as set above.
            try {if (!string.IsNullOrEmpty(argsParser.cpu))
                    SelectedValueCPU = argsParser.cpu;
            }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-cpu"); }

            try
            {
                // A non-empty flash CPU goes through SelectedValueFlashCPU. That setter enables
                // the flash file and verify boxes and rechecks the Next button.
                if (!string.IsNullOrEmpty(argsParser.cpuFlash))
                    SelectedValueFlashCPU = argsParser.cpuFlash;
            }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-cpu_flash"); }

            // eep_protocol defaults to 0, the blank entry. Without -procedure or -eeprom_protocol,
            // no EEPROM protocol is chosen and the EEPROM boxes end up disabled.
            int eep_protocol = 0;
            bool PGGMode = false;
            // Get procedure from list
            try
            {
                // A negative procedureIndex means no procedure was given. Otherwise the
                // procedure's EEPROM protocol ID comes from Get_EEP_Protocol_ID, which reports
                // -procedure if it throws KeyNotFoundException. Procedures 14 and 16 also turn PGG
                // mode on. The -configurator and -eeprom_protocol arguments, when present,
                // override what the procedure yields.
                if (procedureIndex >= 0)
                {
                    eep_protocol = GlobalObjects.Get_EEP_Protocol_ID(procedureIndex);
                    if (procedureIndex == 14 || procedureIndex == 16)
                        PGGMode = true;
                }
            }
            catch (KeyNotFoundException) { changedPropertyList.Add("-procedure"); }

            // Configurator Mode
            if (argsParser.Configurator != null)
            {
                // A given -configurator value replaces the procedure-derived flag in either
                // direction, so it can also switch PGG mode off for procedures 14 and 16.
                PGGMode = (bool)argsParser.Configurator;
            }

            // EEProtocol via args
            if (argsParser.EepromProtocol >= 0)
                eep_protocol = argsParser.EepromProtocol;

            // The NVM protocol has no procedure source. It comes only from -nvm_protocol and
            // otherwise stays at the blank entry 0.
            int nvm_protocol = 0;
            // NVM protocol via args
            if (argsParser.NVMProtocol >= 0)
                nvm_protocol = argsParser.NVMProtocol;

            // Only the checked state is restored here. Whether the checkbox is enabled comes from
            // SetPGGEnabledStatus, which the CPU setter calls.
            PGGChecked = PGGMode;

            try
            {
                // A negative index, or one at or beyond the list count, reports -eeprom_protocol.
                // Setting the value enables the EEPROM boxes, or disables them for index 0 and
                // clears the verify path.
                SelectedValueEEPProtocol = EEPProtocolList[eep_protocol];

            }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-eeprom_protocol"); }

            try
            {

                // The same rule applies to NVM: an out-of-range index reports -nvm_protocol, and
                // the blank entry disables the NVM boxes.
                SelectedValueNVMProtocol = NVMProtocolList[nvm_protocol];

            }
            catch (ArgumentOutOfRangeException) { changedPropertyList.Add("-nvm_protocol"); }

            // Overwrite file names if set in args
            this.UpdateFileBoxText = argsParser.softwareFile != null ? argsParser.softwareFile : "";
            // The file texts are filled only now, after the CPU and protocol setters have run,
            // because those setters blank some of them. A missing argument becomes "", which
            // SetNextButtonStatus treats as empty. Each assignment also reruns
            // SetNextButtonStatus.
            this.EepromFileBoxText = argsParser.eepromFile != null ? argsParser.eepromFile : "";
            this.VerifyFileBoxText = argsParser.verifyMapFile != null ? argsParser.verifyMapFile : "";
            this.FlashFileBoxText = argsParser.flashFile != null ? argsParser.flashFile : "";
            this.VerifyFlashFileBoxText = argsParser.verifyFlashMapFile != null ? argsParser.verifyFlashMapFile : "";
            this.NVMFileBoxText = argsParser.nvmFile != null ? argsParser.nvmFile : "";
            this.VerifyNVMFileBoxText = argsParser.verifyNVMMapFile != null ? argsParser.verifyNVMMapFile : "";
            
            // Overwrite checkboxes if set in args
            EepromInitChecked = argsParser.initEeprom; ;
            // These setters also copy each value straight into the matching GlobalObjects flag.
            NVMInitCheck = argsParser.initNVM;
            PowerOffOnChecked = argsParser.powerOffOn;
            // The int cast mirrors the -data_mode number written by CopyAndWriteIntoBatchFile. The
            // setter also writes GlobalObjects.dataMode.
            SelectedDataMode = (int)argsParser.dataMode;

            // The EEPROM power-off/on visibility depends on the mode and protocol chosen above.
            // The NVM variant always ends up hidden.
            setPowerOffOnVisibility();
            setPowerOffOnNVMVisibility();

            // get PropertyChanged events from scanner id
            sWIdScanner.PropertyChanged += new PropertyChangedEventHandler(sWIdScanner_PropertyChanged);

            // The batch-name input area stays hidden until Button_Export has validated the fields.
            InputVisibility = false;

            // List all properties that changed because of an unknown value
            if (changedPropertyList.Count > 0)
            {
                // For example, with -eeprom_mode 0 and -nvm_protocol 99 on a shorter list, the box
                // lists both names, one per indented line. Those selections keep whatever the
                // earlier steps left.
                string text = "The following arguments have unknown values and will be ignored:\n";
                foreach (string arg in changedPropertyList)
                {
                    text += "   " + arg + "\n";
                }
                // MessageBox.Show is modal, so the constructor returns only after the user closes
                // the warning.
                System.Windows.MessageBox.Show(text ,"Updater", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Override from base
        public override void Translate()
        {
            // Each mode list keeps a fixed order. Entry index plus one is the mode number used by
            // the EepromMode, FlashMode and NVMMode comparisons. Assigning new lists raises change
            // notifications, so bound combos reload.
            EepromActionList = new List<string>() { DataProtocol.Resource.Strings.ENG_EepromMode1, DataProtocol.Resource.Strings.ENG_EepromMode2, DataProtocol.Resource.Strings.ENG_EepromMode3 };
            FlashActionList = new List<string>() { DataProtocol.Resource.Strings.ENG_FLASHMode1, DataProtocol.Resource.Strings.ENG_FLASHMode2, DataProtocol.Resource.Strings.ENG_FLASHMode3 };
            NVMActionList = new List<string>() { DataProtocol.Resource.Strings.ENG_NVMMode1, DataProtocol.Resource.Strings.ENG_NVMMode2, DataProtocol.Resource.Strings.ENG_NVMMode3 };
            MainTitle = DataProtocol.Resource.Strings.ENG_EngineeringModeTitle;
            DisableFallThroughText = Strings.GUI_DisableFallThroughCbText;
            // The file and verify labels depend on the current mode indices. They are recomputed
            // here so they come out in the freshly loaded texts.
            setEEPROMFileMapLanguage();
            setFlashFileMapLanguage();
            setNVMFileMapLanguage();
        }

        /// <summary>
        /// The download-from-software checks in SetNextButtonStatus read
        /// softwareIdScanner.SoftwareID. Any scanner property change therefore reruns them so the
        /// Next and Export states follow the scanned ID.
        /// </summary>
        private void sWIdScanner_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SetNextButtonStatus();
        }

        private List<string> cpuTypeList;

        /// <summary>
        /// Items for the software CPU combo. Index 0 is the blank "no CPU" entry added by the
        /// constructor.
        /// </summary>
        public List<string> CPUTypeList
        {
            get { return cpuTypeList; }
            set
            {
                cpuTypeList = value;
                OnPropertyChanged("CPUTypeList");
            }
        }

        private List<string> flashcpuTypeList;

        public List<string> FlashCPUTypeList
        {
            get { return flashcpuTypeList; }
            set
            {
                flashcpuTypeList = value;
                OnPropertyChanged("FlashCPUTypeList");
            }
        }

        private List<string> flashBankList;

        /// <summary>
        /// Bank entries start at index 0 with no blank entry. ValidateFieldContent turns index i
        /// into FlashBank value i + 1, so index 0 becomes bank value 1.
        /// </summary>
        public List<string> FlashBankList
        {
            get { return flashBankList; }
            set
            {
                flashBankList = value;
                OnPropertyChanged("FlashBankList");
            }
        }


        private List<string> eepProtocolList;

        /// <summary>
        /// Items for the EEPROM protocol combo. A position above 0 is also the numeric suffix of
        /// its "EEP_" key in GlobalObjects.protocolMapping.
        /// </summary>
        public List<string> EEPProtocolList
        {
            get { return eepProtocolList; }
            set
            {
                eepProtocolList = value;
                OnPropertyChanged("EEPProtocolList");
            }
        }

        private List<string> nvmProtocolList;

        public List<string> NVMProtocolList
        {
            get { return nvmProtocolList; }
            set
            {
                nvmProtocolList = value;
                OnPropertyChanged("NVMProtocolList");
            }
        }

        private List<string> eepromActionList;
        public List<string> EepromActionList
        {
            get { return eepromActionList; }
            set
            {
                eepromActionList = value;
                OnPropertyChanged("EepromActionList");
            }
        }

        private List<string> nvmActionList;
        public List<string> NVMActionList
        {
            get { return nvmActionList; }
            set
            {
                nvmActionList = value;
                OnPropertyChanged("NVMActionList");
            }
        }

        private List<string> flashActionList;
        public List<string> FlashActionList
        {
            get { return flashActionList; }
            set
            {
                flashActionList = value;
                OnPropertyChanged("FlashActionList");
            }
        }

        /// <summary>
        /// All four protocol fields are reset to None at the start of each ValidateFieldContent
        /// call and then refilled from the selections. Their values are passed into the
        /// UpdateProcedure row.
        /// </summary>
        private EProtocolType swProtocol;
        private EProtocolType eepromProtocol;
        private EProtocolType flashProtocol;
        private EProtocolType nvmProtocol;

        private EDataMode selectedDataMode;

        /// <summary>
        /// The value is exposed as int for binding, and any int is cast to EDataMode without a
        /// range check. SetNextButtonStatus acts only on EepromFlash and NVM, so any other value
        /// leaves Next and Export disabled.
        /// </summary>
        public int SelectedDataMode
        {
            get { return (int)selectedDataMode; }
            set
            {
                selectedDataMode = (EDataMode)value;

                OnPropertyChanged("SelectedDataMode");

                GlobalObjects.dataMode = selectedDataMode;
                SetNextButtonStatus();
            }
        }

        private string selectedValueEEPProtocol;

        /// <summary>
        /// Written by SetNextButtonStatus. Button_Click_Next also clears it after a database
        /// download is loaded.
        /// </summary>
        private bool canGoFurther;

        /// <summary>
        /// Written only by SetNextButtonStatus. It is true only when the current selection could
        /// also be replayed through an exported batch file.
        /// </summary>
        private bool canExport;

        private bool eepromInitChecked;

        /// <summary>
        /// Each change is pushed to GlobalObjects.eepromInitialization at once. Button_Click_Next
        /// writes the same value again before navigating.
        /// </summary>
        public bool EepromInitChecked
        {
            get { return eepromInitChecked; }
            set
            {
                eepromInitChecked = value;
                OnPropertyChanged("EepromInitChecked");
                GlobalObjects.eepromInitialization = eepromInitChecked;
            }
        }

        private bool nvmInitChecked;
        /// <summary>
        /// The NVM counterpart: pushed to GlobalObjects.nvmInitialization on each change and again
        /// by Button_Click_Next.
        /// </summary>
        public bool NVMInitCheck
        {
            get { return nvmInitChecked; }
            set
            {
                nvmInitChecked = value;
                OnPropertyChanged("NVMInitCheck");
                GlobalObjects.nvmInitialization = nvmInitChecked;
            }
        }

        private bool powerOffOnChecked;
        /// <summary>
        /// Pushed to GlobalObjects.powerOffOn. CopyAndWriteIntoBatchFile always writes it as
        /// -powerOffOn 1 or 0.
        /// </summary>
        public bool PowerOffOnChecked
        {
            get { return powerOffOnChecked; }
            set
            {
                powerOffOnChecked = value;
                OnPropertyChanged("PowerOffOnChecked");
                GlobalObjects.powerOffOn = powerOffOnChecked;
            }
        }

        private bool nvmPowerOffOnChecked;
        /// <summary>
        /// Button_Click_Next copies the backing field to GlobalObjects.nvmPowerOffOn again before
        /// navigating.
        /// </summary>
        public bool NVMPowerOffOnChecked
        {
            get { return nvmPowerOffOnChecked; }
            set
            {
                nvmPowerOffOnChecked = value;
                OnPropertyChanged("NVMPowerOffOnChecked");
                GlobalObjects.nvmPowerOffOn = nvmPowerOffOnChecked;
            }
        }


        /// <summary>
        /// These are the bound combo positions. For CPU, flash CPU and the protocols, 0 is the
        /// blank entry. For the three modes, index plus one is the mode number. For banks, index
        /// plus one is the bank value.
        /// </summary>
        private int selectedIndexEepromMode;
        private int selectedIndexCPU;
        private int selectedIndexEEPProtocol;

        private int selectedIndexFlashCPU;

        private int selectedIndexNVMProtocol;
        private int selectedIndexFlashBank;
        private int selectedIndexFlashMode;

        private int selectedIndexNVMMode;

        /// <summary>
        /// Only the Next and Export state is rechecked here. Labels and init availability follow
        /// when SelectedValueEepromMode is set.
        /// </summary>
        public int SelectedIndexEepromMode
        {
            get { return selectedIndexEepromMode; }
            set
            {
                selectedIndexEepromMode = value;
                OnPropertyChanged("SelectedIndexEepromMode");

                SetNextButtonStatus();
            }
        }

        public int SelectedIndexFlashMode
        {
            get { return selectedIndexFlashMode; }
            set
            {
                selectedIndexFlashMode = value;
                OnPropertyChanged("SelectedIndexFlashMode");

                SetNextButtonStatus();
            }
        }

        public int SelectedIndexNVMMode
        {
            get { return selectedIndexNVMMode; }
            set
            {
                selectedIndexNVMMode = value;
                OnPropertyChanged("SelectedIndexNVMMode");

                SetNextButtonStatus();
            }
        }

        /// <summary>
        /// The option is shown only when the EEPROM mode index plus one equals EepromMode.Update
        /// and the protocol mapped for the current index is PGG12B068_EEPROM. For example, index 2
        /// is checked under key "EEP_2". The ContainsKey test keeps the blank index 0, or any
        /// unmapped index, from throwing KeyNotFoundException.
        /// </summary>
        private void setPowerOffOnVisibility()
        {
            PowerOffOnVisibility = Visibility.Hidden;
            if (this.SelectedIndexEepromMode + 1 == (int)EepromMode.Update &&
                GlobalObjects.protocolMapping.ContainsKey($"EEP_{this.SelectedIndexEEPProtocol}") &&
                EProtocolType.PGG12B068_EEPROM == GlobalObjects.protocolMapping[$"EEP_{this.SelectedIndexEEPProtocol}"])
            {
                PowerOffOnVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The NVM power-off/on option is always hidden, whatever protocol is chosen. It is called
        /// from the constructor and the NVM protocol setter.
        /// </summary>
        private void setPowerOffOnNVMVisibility()
        {
            PowerOffOnNVMVisibility = Visibility.Hidden;
        }

        public int SelectedIndexCPU
        {
            get { return selectedIndexCPU; }
            set
            {
                selectedIndexCPU = value;
                OnPropertyChanged("SelectedIndexCPU");

                SetNextButtonStatus();
            }
        }

        public int SelectedIndexFlashCPU
        {
            get { return selectedIndexFlashCPU; }
            set
            {
                selectedIndexFlashCPU = value;
                OnPropertyChanged("SelectedIndexFlashCPU");

                SetNextButtonStatus();
            }
        }

        public int SelectedIndexFlashBank
        {
            get { return selectedIndexFlashBank; }
            set
            {
                selectedIndexFlashBank = value;
                OnPropertyChanged("SelectedIndexFlashBank");

                SetNextButtonStatus();
            }
        }

        /// <summary>
        /// The field is stored before setPowerOffOnVisibility runs, because that method reads this
        /// property to build its lookup key.
        /// </summary>
        public int SelectedIndexEEPProtocol
        {
            get { return selectedIndexEEPProtocol; }
            set
            {
                selectedIndexEEPProtocol = value;
                setPowerOffOnVisibility();
                OnPropertyChanged("SelectedIndexEEPProtocol");

                SetNextButtonStatus();
            }
        }

        /// <summary>
        /// The field is stored before the visibility update and the Next and Export recheck, so
        /// both see the new protocol.
        /// </summary>
        public int SelectedIndexNVMProtocol
        {
            get { return selectedIndexNVMProtocol; }
            set
            {
                selectedIndexNVMProtocol = value;
                setPowerOffOnNVMVisibility();
                OnPropertyChanged("SelectedIndexNVMProtocol");

                SetNextButtonStatus();
            }
        }

        private bool eepromModeEnabled;

        /// <summary>
        /// Turned off while a CPU is chosen, which locks the EEPROM mode at its first entry. It is
        /// turned back on when the CPU is cleared.
        /// </summary>
        public bool EepromModeEnabled
        {
            get { return eepromModeEnabled; }
            set
            {
                eepromModeEnabled = value;
                OnPropertyChanged("EepromModeEnabled");
            }
        }

        private bool flashModeEnabled;

        public bool FlashModeEnabled
        {
            get { return flashModeEnabled; }
            set
            {
                flashModeEnabled = value;
                OnPropertyChanged("FlashModeEnabled");
            }
        }

        private bool eepromFileBoxEnabled;

        /// <summary>
        /// Toggled together with BtnEepromFileBoxEnabled and the verify flags by EnableEEPROMBox
        /// and DisableEEPROMBox.
        /// </summary>
        public bool EepromFileBoxEnabled
        {
            get { return eepromFileBoxEnabled; }
            set
            {
                eepromFileBoxEnabled = value;
                OnPropertyChanged("EepromFileBoxEnabled");
            }
        }

        private bool btnEepromFileBoxEnabled;

        public bool BtnEepromFileBoxEnabled
        {
            get { return btnEepromFileBoxEnabled; }
            set
            {
                btnEepromFileBoxEnabled = value;
                OnPropertyChanged("BtnEepromFileBoxEnabled");
            }
        }

        private bool nvmFileBoxEnabled;

        /// <summary>
        /// Toggled together with its button and verify flags by EnableNVMBox and DisableNVMBox.
        /// </summary>
        public bool NVMFileBoxEnabled
        {
            get { return nvmFileBoxEnabled; }
            set
            {
                nvmFileBoxEnabled = value;
                OnPropertyChanged("NVMFileBoxEnabled");
            }
        }

        private bool btnNVMFileBoxEnabled;

        public bool BtnNVMFileBoxEnabled
        {
            get { return btnNVMFileBoxEnabled; }
            set
            {
                btnNVMFileBoxEnabled = value;
                OnPropertyChanged("BtnNVMFileBoxEnabled");
            }
        }

        private bool flashFileBoxEnabled;

        /// <summary>
        /// Toggled together with its button and verify flags by EnableFlash and DisableFlash.
        /// </summary>
        public bool FlashFileBoxEnabled
        {
            get { return flashFileBoxEnabled; }
            set
            {
                flashFileBoxEnabled = value;
                OnPropertyChanged("FlashFileBoxEnabled");
            }
        }

        private bool btnFlashFileBoxEnabled;

        public bool BtnFlashFileBoxEnabled
        {
            get { return btnFlashFileBoxEnabled; }
            set
            {
                btnFlashFileBoxEnabled = value;
                OnPropertyChanged("BtnFlashFileBoxEnabled");
            }
        }

        /// <summary>
        /// A null or empty value, the blank first entry, disables the EEPROM file and verify boxes
        /// and clears the verify path. Any protocol name enables them.
        /// </summary>
        public string SelectedValueEEPProtocol
        {
            get { return selectedValueEEPProtocol; }
            set
            {
                selectedValueEEPProtocol = value;
                if (value == null || value == string.Empty)
                {
                    DisableEEPROMBox();
                }
                else
                {
                    EnableEEPROMBox();
                }
                OnPropertyChanged("SelectedValueEEPProtocol");
            }
        }

        private string selectedValueNVMProtocol;
        /// <summary>
        /// Same rule as the EEPROM protocol: a blank value disables the NVM boxes and clears the
        /// NVM verify path.
        /// </summary>
        public string SelectedValueNVMProtocol
        {
            get { return selectedValueNVMProtocol; }
            set
            {
                selectedValueNVMProtocol = value;
                if (value == null || value == string.Empty)
                {
                    DisableNVMBox();
                }
                else
                {
                    EnableNVMBox();
                }
                OnPropertyChanged("SelectedValueNVMProtocol");
            }
        }

        private bool updateSWTextEnabled;

        /// <summary>
        /// Enabled only while a CPU is chosen. The CPU setter switches it together with
        /// BtnSwUpdateFileEnabled.
        /// </summary>
        public bool UpdateSWTextEnabled
        {
            get { return updateSWTextEnabled; }
            set
            {
                updateSWTextEnabled = value;
                OnPropertyChanged("UpdateSWTextEnabled");
            }
        }

        private bool btnSwUpdateFileEnabled;

        public bool BtnSwUpdateFileEnabled
        {
            get { return btnSwUpdateFileEnabled; }
            set
            {
                btnSwUpdateFileEnabled = value;
                OnPropertyChanged("BtnSwUpdateFileEnabled");
            }
        }

        private string selectedValueCPU;
        private string selectedValueFlashCPU;

        private string selectedValueFlashBank;


        /// <summary>
        /// Choosing or clearing a CPU resets the software side. Both branches blank the software
        /// file path, so a path never outlives the CPU it was chosen for. Any mode index change
        /// here reruns SetNextButtonStatus through that property's setter.
        /// </summary>
        public string SelectedValueCPU
        {
            get { return selectedValueCPU; }
            set
            {
                selectedValueCPU = value;
                OnPropertyChanged("SelectedValueCPU");

                if (value == null || value == string.Empty)
                {
                    // sW_Protocol is cleared so the next procedure name does not carry the
                    // previous CPU's protocol. The mode combos are unlocked, and PGG is switched
                    // off and made unavailable.
                    sW_Protocol = "";
                    BtnSwUpdateFileEnabled = false;
                    UpdateSWTextEnabled = false;
                    EepromModeEnabled = true;
                    FlashModeEnabled = true;
                    UpdateFileBoxText = "";
                    PGGEnabled = false;
                    PGGChecked = false;
                }
                else
                {
                    UpdateSWTextEnabled = true;
                    BtnSwUpdateFileEnabled = true;
                    // While a CPU is chosen, the EEPROM and flash mode indices are forced to the
                    // first entry, and their combos are locked.
                    SelectedIndexEepromMode = 0;
                    SelectedIndexFlashMode = 0;
                    FlashModeEnabled = false;
                    EepromModeEnabled = false;
                    UpdateFileBoxText = "";
                    // PGG availability and sW_Protocol are then derived from the newly chosen CPU.
                    SetPGGEnabledStatus();
                }
            }
        }

        /// <summary>
        /// A blank value clears and disables the flash file and verify boxes. A name enables them.
        /// Next and Export are rechecked either way.
        /// </summary>
        public string SelectedValueFlashCPU
        {
            get { return selectedValueFlashCPU; }
            set
            {
                selectedValueFlashCPU = value;
                OnPropertyChanged("SelectedValueFlashCPU");
                if (value == null || value == string.Empty)
                {
                    DisableFlash();             
                }
                else
                {
                    EnableFlash();             
                }
                SetNextButtonStatus();
            }
        }

        /// <summary>
        /// Unlike the index setter, storing the bank value does not recheck Next and Export.
        /// ValidateFieldContent reads SelectedIndexFlashBank, not this value.
        /// </summary>
        public string SelectedValueFlashBank
        {
            get { return selectedValueFlashBank; }
            set
            {
                selectedValueFlashBank = value;
                OnPropertyChanged("SelectedValueFlashBank");
            }
        }

        /// <summary>
        /// Looks up the software protocol name for the chosen CPU and keeps it in sW_Protocol,
        /// which becomes the first part of the procedure name. PGG can be ticked only if that name
        /// is non-blank. With no CPU, both stay unchanged.
        /// </summary>
        private void SetPGGEnabledStatus()
        {
            if (!String.IsNullOrEmpty(SelectedValueCPU))
            {
                sW_Protocol = GlobalObjects.dbReader.GetSWProtocolFromCPU(SelectedValueCPU);
                if (String.IsNullOrWhiteSpace(sW_Protocol))
                {
                    PGGEnabled = false;
                }
                else
                {
                    PGGEnabled = true;
                }
            }
        }

        private string updateFileBoxText;
        private string eepromFileBoxText;
        private string verifyFileBoxText;
        private string flashFileBoxText;
        private string verifyFlashFileBoxText;
        private string nvmFileBoxText;
        private string verifyNVMFileBoxText;

        /// <summary>
        /// Every file and verify path setter reruns SetNextButtonStatus, because path content is
        /// part of each completeness test.
        /// </summary>
        public string UpdateFileBoxText
        {
            get { return updateFileBoxText; }
            set
            {
                updateFileBoxText = value;
                OnPropertyChanged("UpdateFileBoxText");

                SetNextButtonStatus();
            }
        }

        public string EepromFileBoxText
        {
            get { return eepromFileBoxText; }
            set
            {
                eepromFileBoxText = value;
                OnPropertyChanged("EepromFileBoxText");

                SetNextButtonStatus();
            }
        }

        public string FlashFileBoxText
        {
            get { return flashFileBoxText; }
            set
            {
                flashFileBoxText = value;
                OnPropertyChanged("FlashFileBoxText");

                SetNextButtonStatus();
            }
        }

        public string VerifyFileBoxText
        {
            get { return verifyFileBoxText; }
            set
            {
                verifyFileBoxText = value;
                OnPropertyChanged("VerifyFileBoxText");

                SetNextButtonStatus();
            }
        }

        public string VerifyFlashFileBoxText
        {
            get { return verifyFlashFileBoxText; }
            set
            {
                verifyFlashFileBoxText = value;
                OnPropertyChanged("VerifyFlashFileBoxText");

                SetNextButtonStatus();
            }
        }

        public string NVMFileBoxText
        {
            get { return nvmFileBoxText; }
            set
            {
                nvmFileBoxText = value;
                OnPropertyChanged("NVMFileBoxText");

                SetNextButtonStatus();
            }
        }

        public string VerifyNVMFileBoxText
        {
            get { return verifyNVMFileBoxText; }
            set
            {
                verifyNVMFileBoxText = value;
                OnPropertyChanged("VerifyNVMFileBoxText");

                SetNextButtonStatus();
            }
        }

        private bool verifyFileTextEnabled;

        /// <summary>
        /// The verify text-box flags are switched in pairs with the matching button flags by the
        /// Enable and Disable helpers.
        /// </summary>
        public bool VerifyFileTextEnabled
        {
            get { return verifyFileTextEnabled; }
            set
            {
                verifyFileTextEnabled = value;
                OnPropertyChanged("VerifyFileTextEnabled");
            }
        }

        private bool verifyFlashFileTextEnabled;

        public bool VerifyFlashFileTextEnabled
        {
            get { return verifyFlashFileTextEnabled; }
            set
            {
                verifyFlashFileTextEnabled = value;
                OnPropertyChanged("VerifyFlashFileTextEnabled");
            }
        }


        private bool verifyNVMFileTextEnabled;

        public bool VerifyNVMFileTextEnabled
        {
            get { return verifyNVMFileTextEnabled; }
            set
            {
                verifyNVMFileTextEnabled = value;
                OnPropertyChanged("VerifyNVMFileTextEnabled");
            }
        }


        private bool btnVerifyFileTextEnabled;

        public bool BtnVerifyFileTextEnabled
        {
            get { return btnVerifyFileTextEnabled; }
            set
            {
                btnVerifyFileTextEnabled = value;
                OnPropertyChanged("BtnVerifyFileTextEnabled");
            }
        }

        private bool btnVerifyFlashFileTextEnabled;

        public bool BtnVerifyFlashFileTextEnabled
        {
            get { return btnVerifyFlashFileTextEnabled; }
            set
            {
                btnVerifyFlashFileTextEnabled = value;
                OnPropertyChanged("BtnVerifyFlashFileTextEnabled");
            }
        }

        private bool btnVerifyNVMFileTextEnabled;

        public bool BtnVerifyNVMFileTextEnabled
        {
            get { return btnVerifyNVMFileTextEnabled; }
            set
            {
                btnVerifyNVMFileTextEnabled = value;
                OnPropertyChanged("BtnVerifyNVMFileTextEnabled");
            }
        }

        private string noComPortErrorText;

        /// <summary>
        /// Set by Button_Click_Next when no COM port is chosen. Cleared with the other error texts
        /// by HideErrorMessages.
        /// </summary>
        public string NoComPortErrorText
        {
            get { return noComPortErrorText; }
            set
            {
                noComPortErrorText = value;
                OnPropertyChanged("NoComPortErrorText");
            }
        }

        private string sWFileErrorText;

        /// <summary>
        /// The per-file error texts are filled by HandleLoadProcedureDataExceptions from the
        /// exception's FileName. HideErrorMessages clears them together.
        /// </summary>
        public string SWFileErrorText
        {
            get { return sWFileErrorText; }
            set
            {
                sWFileErrorText = value;
                OnPropertyChanged("SWFileErrorText");
            }
        }

        private string generalErrorText;

        /// <summary>
        /// Holds messages not tied to one file: the configurator combination text, or the message
        /// of a CPU, protocol, mode or bank exception.
        /// </summary>
        public string GeneralErrorText
        {
            get { return generalErrorText; }
            set
            {
                generalErrorText = value;
                OnPropertyChanged("GeneralErrorText");
            }
        }

        private string swFlashCpuErrorText;

        public string SwFlashCpuErrorText
        {
            get { return swFlashCpuErrorText; }
            set
            {
                swFlashCpuErrorText = value;
                OnPropertyChanged("SwFlashCpuErrorText");
            }
        }

        private string eepromFileErrorText;

        public string EepromFileErrorText
        {
            get { return eepromFileErrorText; }
            set
            {
                eepromFileErrorText = value;
                OnPropertyChanged("EepromFileErrorText");
            }
        }

        private string flashFileErrorText;

        public string FlashFileErrorText
        {
            get { return flashFileErrorText; }
            set
            {
                flashFileErrorText = value;
                OnPropertyChanged("FlashFileErrorText");
            }
        }

        private string verifyFileErrorText;

        public string VerifyFileErrorText
        {
            get { return verifyFileErrorText; }
            set
            {
                verifyFileErrorText = value;
                OnPropertyChanged("VerifyFileErrorText");
            }
        }

        private string verifyFlashFileErrorText;

        public string VerifyFlashFileErrorText
        {
            get { return verifyFlashFileErrorText; }
            set
            {
                verifyFlashFileErrorText = value;
                OnPropertyChanged("VerifyFlashFileErrorText");
            }
        }

        private string nvmFileErrorText;

        public string NVMFileErrorText
        {
            get { return nvmFileErrorText; }
            set
            {
                nvmFileErrorText = value;
                OnPropertyChanged("NVMFileErrorText");
            }
        }

        private string verifyNVMFileErrorText;

        public string VerifyNVMFileErrorText
        {
            get { return verifyNVMFileErrorText; }
            set
            {
                verifyNVMFileErrorText = value;
                OnPropertyChanged("VerifyNVMFileErrorText");
            }
        }

        /// <summary>
        /// Bound to the Next button. SetNextButtonStatus recomputes it, and Button_Click_Next
        /// clears it after a database download is loaded.
        /// </summary>
        public bool CanGoFurther
        {
            get { return canGoFurther; }
            set
            {
                canGoFurther = value;
                OnPropertyChanged("CanGoFurther");
            }
        }

        /// <summary>
        /// Bound to the Export button. It is only true when CanGoFurther is true and every selected
        /// part is in its first mode.
        /// </summary>
        public bool CanExport
        {
            get { return canExport; }
            set
            {
                canExport = value;
                OnPropertyChanged("CanExport");
            }
        }

        private string eepromModeText;

        public string EepromModeText
        {
            get { return eepromModeText; }
            set { eepromModeText = value; OnPropertyChanged("EepromModeText"); }
        }

        private string eepromFileLabelText;

        public string EepromFileLabelText
        {
            get { return eepromFileLabelText; }
            set { eepromFileLabelText = value; OnPropertyChanged("EepromFileLabelText"); }
        }

        private string flashFileLabelText;

        public string FlashFileLabelText
        {
            get { return flashFileLabelText; }
            set { flashFileLabelText = value; OnPropertyChanged("FlashFileLabelText"); }
        }

        private string nvmFileLabelText;

        public string NVMFileLabelText
        {
            get { return nvmFileLabelText; }
            set { nvmFileLabelText = value; OnPropertyChanged("NVMFileLabelText"); }
        }


        private string eepromVerifyLabelText;

        public string EepromVerifyLabelText
        {
            get { return eepromVerifyLabelText; }
            set { eepromVerifyLabelText = value; OnPropertyChanged("EepromVerifyLabelText"); }
        }

        private string flashVerifyLabelText;

        public string FlashVerifyLabelText
        {
            get { return flashVerifyLabelText; }
            set { flashVerifyLabelText = value; OnPropertyChanged("FlashVerifyLabelText"); }
        }

        private string nvmVerifyLabelText;

        public string NVMVerifyLabelText
        {
            get { return nvmVerifyLabelText; }
            set { nvmVerifyLabelText = value; OnPropertyChanged("NVMVerifyLabelText"); }
        }

        /// <summary>
        /// Picks the download wording when the EEPROM mode index plus one equals
        /// EepromMode.Download, and the normal wording otherwise. It reads the index, not the
        /// selected string.
        /// </summary>
        private void setEEPROMFileMapLanguage()
        {
            if (this.SelectedIndexEepromMode + 1 == (int)EepromMode.Download)
            {
                EepromFileLabelText = DataProtocol.Resource.Strings.ENG_EepromFileTextDownload;
                EepromVerifyLabelText = DataProtocol.Resource.Strings.ENG_EepromVerifyMapDownload;
            }
            else
            {
                EepromFileLabelText = DataProtocol.Resource.Strings.ENG_EepromFileText;
                EepromVerifyLabelText = DataProtocol.Resource.Strings.ENG_EepromVerifyMap;
            }
        }

        /// <summary>
        /// Both visibilities start Hidden. Only setPowerOffOnVisibility can make the EEPROM one
        /// Visible.
        /// </summary>
        private Visibility powerOffOnVisibility = Visibility.Hidden;
        public Visibility PowerOffOnVisibility
        {
            get { return powerOffOnVisibility; }
            set { powerOffOnVisibility = value; OnPropertyChanged("PowerOffOnVisibility"); }
        }

        private Visibility powerOffOnNVMVisibility = Visibility.Hidden;
        public Visibility PowerOffOnNVMVisibility
        {
            get { return powerOffOnNVMVisibility; }
            set { powerOffOnNVMVisibility = value; OnPropertyChanged("PowerOffOnNVMVisibility"); }
        }

        private bool eepromInitEnabled;

        /// <summary>
        /// True only while the EEPROM mode is Update. SelectedValueEepromMode sets it.
        /// </summary>
        public bool EepromInitEnabled
        {
            get { return eepromInitEnabled; }
            set
            {
                eepromInitEnabled = value;
                OnPropertyChanged("EepromInitEnabled");
            }
        }

        private bool flashInitEnabled;

        /// <summary>
        /// True only while the flash mode is Update. SelectedValueFlashMode sets it.
        /// </summary>
        public bool FlashInitEnabled
        {
            get { return flashInitEnabled; }
            set
            {
                flashInitEnabled = value;
                OnPropertyChanged("FlashInitEnabled");
            }
        }

        private bool nvmInitEnabled;
        public bool NVMInitEnabled
        {
            get { return nvmInitEnabled; }
            set
            {
                nvmInitEnabled = value;
                OnPropertyChanged("NVMInitEnabled");
            }
        }

        private bool pGGEnabled;

        /// <summary>
        /// PGGEnabled only decides whether the box can be ticked. PGGChecked is what
        /// ValidateFieldContent reads to switch to the configurator protocol.
        /// </summary>
        public bool PGGEnabled
        {
            get { return pGGEnabled; }
            set
            {
                pGGEnabled = value;
                OnPropertyChanged("PGGEnabled");
            }
        }

        private bool pGGChecked;

        public bool PGGChecked
        {
            get { return pGGChecked; }
            set
            {
                pGGChecked = value;
                OnPropertyChanged("PGGChecked");
            }
        }

        private string selectedValueEepromMode;

        /// <summary>
        /// All decisions here read SelectedIndexEepromMode, not the string just stored. They
        /// refresh the labels, allow initialization only in Update mode, update the power-off/on
        /// visibility, clear stale errors and recheck Next and Export. The change notification is
        /// raised last.
        /// </summary>
        public string SelectedValueEepromMode
        {
            get { return selectedValueEepromMode; }
            set
            {
                selectedValueEepromMode = value;

                setEEPROMFileMapLanguage();

                if (this.SelectedIndexEepromMode + 1 == (int)EepromMode.Update)
                {
                    EepromInitEnabled = true;
                }
                else
                {
                    EepromInitEnabled = false;
                }
                setPowerOffOnVisibility();
                HideErrorMessages();
                SetNextButtonStatus();
                OnPropertyChanged("SelectedValueEepromMode");
            }
        }

        /// <summary>
        /// Flash counterpart of setEEPROMFileMapLanguage, keyed on FlashMode.Download.
        /// </summary>
        private void setFlashFileMapLanguage()
        {
            if (this.SelectedIndexFlashMode + 1 == (int)FlashMode.Download)
            {
                FlashFileLabelText = DataProtocol.Resource.Strings.ENG_FLASHFileTextDownload;
                FlashVerifyLabelText = DataProtocol.Resource.Strings.ENG_FLASHVerifyMapDownload;
            }
            else
            {
                FlashFileLabelText = DataProtocol.Resource.Strings.ENG_FLASHFileText;
                FlashVerifyLabelText = DataProtocol.Resource.Strings.ENG_FLASHVerifyMap;
            }
        }

        private string selectedValueFlashMode;

        /// <summary>
        /// As with the EEPROM mode, the index decides the labels and whether flash initialization
        /// is available. Errors are cleared and Next and Export are rechecked.
        /// </summary>
        public string SelectedValueFlashMode
        {
            get { return selectedValueFlashMode; }
            set
            {
                selectedValueFlashMode = value;

                setFlashFileMapLanguage();

                //flash init
                if (this.SelectedIndexFlashMode + 1 == (int)FlashMode.Update)
                {
                    //flash init
                    FlashInitEnabled = true;
                }
                else
                {
                    FlashInitEnabled = false;
                }
                HideErrorMessages();
                SetNextButtonStatus();
                OnPropertyChanged("SelectedValueFlashMode");
            }
        }

        /// <summary>
        /// NVM counterpart, keyed on NVMMode.Download.
        /// </summary>
        private void setNVMFileMapLanguage()
        {
            if (this.SelectedIndexNVMMode + 1 == (int)NVMMode.Download)
            {
                NVMFileLabelText = DataProtocol.Resource.Strings.ENG_NVMFileTextDownload;
                NVMVerifyLabelText = DataProtocol.Resource.Strings.ENG_NVMVerifyMapDownload;
            }
            else
            {
                NVMFileLabelText = DataProtocol.Resource.Strings.ENG_NVMFileText;
                NVMVerifyLabelText = DataProtocol.Resource.Strings.ENG_NVMVerifyMap;
            }
        }

        private string selectedValueNVMMode;

        /// <summary>
        /// Allows NVM initialization only in Update mode, then clears errors and rechecks the
        /// buttons like the other mode setters.
        /// </summary>
        public string SelectedValueNVMMode
        {
            get { return selectedValueNVMMode; }
            set
            {
                selectedValueNVMMode = value;

                setNVMFileMapLanguage();

                if (this.SelectedIndexNVMMode + 1 == (int)NVMMode.Update)
                {
                    NVMInitEnabled = true;
                }
                else
                {
                    NVMInitEnabled = false;
                }
                HideErrorMessages();
                SetNextButtonStatus();
                OnPropertyChanged("SelectedValueNVMMode");
            }
        }

        /// <summary>
        /// Overwritten by the constructor from the arguments. A negative value means no procedure
        /// was passed.
        /// </summary>
        private int procedureIndex = -1;
        private CStateMachine _stateMachine;
        private ComSelector comSelector;
        private SoftwareIDDeterminator softwareIdScanner;
        /// <summary>
        /// Software protocol name for the chosen CPU, filled by SetPGGEnabledStatus.
        /// ValidateFieldContent adds it to the procedure name.
        /// </summary>
        private string sW_Protocol = "";
        /// <summary>
        /// Used only for the executable name suffix in the exported batch file.
        /// </summary>
        private ApplicationInfo applicationInfo = new ApplicationInfo();
        /// <summary>
        /// Clears every error text the page shows, including the batch-name error. It is called
        /// before each validation and on every mode change.
        /// </summary>
        private void HideErrorMessages()
        {
            SWFileErrorText = "";
            EepromFileErrorText = "";
            VerifyFileErrorText = "";
            FlashFileErrorText = "";
            VerifyFlashFileErrorText = "";
            NVMFileErrorText = "";
            VerifyNVMFileErrorText = "";
            NoComPortErrorText = "";
            InputFileErrorMsg = "";
            GeneralErrorText = "";
        }

        private bool disableFallThroughChecked;

        /// <summary>
        /// Copied into UpdaterHolder.FallThroughDisabled at the end of ValidateFieldContent.
        /// </summary>
        public bool DisableFallThroughChecked
        {
            get { return disableFallThroughChecked; }
            set
            {
                disableFallThroughChecked = value;
                OnPropertyChanged("DisableFallThroughChecked");
            }
        }

        private string disableFallThroughText;

        public string DisableFallThroughText
        {
            get { return disableFallThroughText; }
            set
            {
                disableFallThroughText = value;
                OnPropertyChanged("DisableFallThroughText");
            }
        }

        /// <summary>
        /// Set by Button_Export to the application base directory. ExecuteExport appends
        /// "GeneratedBatchFiles" to it, so Export must run before the confirm command.
        /// </summary>
        private string assemblyPath;

        private string inputBatchFileNameText;

        /// <summary>
        /// The confirm button is enabled only for a non-blank name. The name's format is checked
        /// later by ExecuteExport.
        /// </summary>
        public string InputFileNameText
        {
            get { return inputBatchFileNameText; }
            set
            {
                inputBatchFileNameText = value;

                if (string.IsNullOrWhiteSpace(inputBatchFileNameText))
                {
                    ConfirmButtonEnabled = false;
                }
                else
                {
                    ConfirmButtonEnabled = true;
                }

                OnPropertyChanged("InputFileNameText");
            }
        }

        private string confirmButtonText;
        private string cancelButtonText;
        private bool inputVisibility;
        private bool confirmbuttonEnabled;
        private string inputFileErrorMsg;

        public string ConfirmButtonText
        {
            get { return confirmButtonText; }
            set
            {
                confirmButtonText = value;
                OnPropertyChanged(nameof(ConfirmButtonText));
            }
        }

        public string CancelButtonText
        {
            get { return cancelButtonText; }
            set
            {
                cancelButtonText = value;
                OnPropertyChanged(nameof(CancelButtonText));
            }
        }

        /// <summary>
        /// Shows or hides the batch-name input area. Button_Export opens it; a successful export or
        /// the cancel command closes it.
        /// </summary>
        public bool InputVisibility
        {
            get { return inputVisibility; }
            set
            {
                inputVisibility = value;
                OnPropertyChanged(nameof(InputVisibility));
            }
        }

        public bool ConfirmButtonEnabled
        {
            get { return confirmbuttonEnabled; }
            set
            {
                confirmbuttonEnabled = value;
                OnPropertyChanged(nameof(ConfirmButtonEnabled));
            }
        }

        public string InputFileErrorMsg
        {
            get { return inputFileErrorMsg; }
            set
            {
                inputFileErrorMsg = value;
                OnPropertyChanged(nameof(InputFileErrorMsg));
            }
        }


        /// <summary>
        /// checks if the fileBoxes have inputs from the user
        /// </summary>
        private void SetNextButtonStatus()
        {

            // Both flags start false, so any selection that matches no rule below leaves Next and
            // Export disabled.
            CanGoFurther = false;
            CanExport = false;

            // is a cpu selected?
            bool CPUSelected = false, fileBoxHavingContent = false, eepromSelected = false,
                EepromFileBoxHavingContent = false, EepromVerifyFileBoxHavingContent = false,
                flashSelected = false, FlashFileBoxHavingContent = false, FlashVerifyFileBoxHavingContent = false,
                NVMSelected = false, NVMFileBoxHavingContent = false, NVMVerifyFileBoxHavingContent = false,
                eepromComplete = false, flashComplete = false, nvmComplete = false;

            // Index 0 is the blank entry, so only a real processor counts as a chosen CPU.
            if (SelectedIndexCPU > 0)
            {
                CPUSelected = true;
            }

            // The software file counts only together with a chosen CPU.
            if (CPUSelected && (!string.IsNullOrWhiteSpace(this.UpdateFileBoxText)))
            {
                fileBoxHavingContent = true;
            }

            if (this.SelectedDataMode == (int)EDataMode.EepromFlash)
            {
                // The EEPROM part counts as selected only for a non-blank protocol entry.
                if (this.SelectedIndexEEPProtocol > 0)
                {
                    eepromSelected = true;
                }

                // check eeprom mode
                string eepromMode = "";
                if (eepromSelected)
                {
                    eepromMode = this.SelectedValueEepromMode;
                    // Only a non-blank EEPROM data file sets EepromFileBoxHavingContent. A verify
                    // path alone does not count.
                    if (!string.IsNullOrWhiteSpace(this.eepromFileBoxText) || !string.IsNullOrWhiteSpace(this.verifyFileBoxText))
                    {
                        if (!string.IsNullOrWhiteSpace(this.eepromFileBoxText))
                            EepromFileBoxHavingContent = true;

                    }
                    // In the third mode, the verify requirement is met by a verify path or by a
                    // non-blank EEPROM map ID stored for the scanned software ID. In every other
                    // mode, it is met without a verify file.
                    if (eepromMode == Strings.ENG_EepromMode3)//Download from SW
                    {
                        string softwareID = softwareIdScanner.SoftwareID;
                        if (!string.IsNullOrWhiteSpace(VerifyFileBoxText) || !string.IsNullOrWhiteSpace(GlobalObjects.dbReader.getEepromMapIDFromSoftwareID(softwareID)))
                        { EepromVerifyFileBoxHavingContent = true; }
                    }
                    else
                        EepromVerifyFileBoxHavingContent = true;

                }
                string flashMode = "";
                // With EEPROM protocol index 6 or 7, flash stays unselected here whatever flash
                // CPU is chosen. ValidateFieldContent rejects a flash file for the same two
                // indices.
                if (this.selectedIndexEEPProtocol != 6 && this.selectedIndexEEPProtocol != 7)
                {
                    if (this.SelectedIndexFlashCPU > 0)
                    {
                        flashSelected = true;
                    }

                    // check flash mode
                    if (flashSelected)
                    {
                        flashMode = this.selectedValueFlashMode;
                        if (!string.IsNullOrWhiteSpace(this.flashFileBoxText) || !string.IsNullOrWhiteSpace(this.verifyFlashFileBoxText))
                        {
                            if (!string.IsNullOrWhiteSpace(this.flashFileBoxText))
                                FlashFileBoxHavingContent = true;

                        }

                        // If the database lookup throws NotImplementedException,
                        // FlashVerifyFileBoxHavingContent stays false, so flash cannot become
                        // complete.
                        try
                        {
                            if (flashMode == Strings.ENG_FLASHMode3)//Download from SW
                            {
                                if (!string.IsNullOrWhiteSpace(VerifyFlashFileBoxText) || !string.IsNullOrWhiteSpace(GlobalObjects.dbReader.getFlashMapIDFromSoftwareID(softwareIdScanner.SoftwareID)))
                                { FlashVerifyFileBoxHavingContent = true; }
                            }
                            else
                                FlashVerifyFileBoxHavingContent = true;
                        }
                        catch (NotImplementedException)
                        {
                            // not active in the configuration
                        }
                    }
                }

                // Set 'ok' variables
                if (eepromSelected && EepromFileBoxHavingContent && EepromVerifyFileBoxHavingContent)
                    eepromComplete = true;
                // A part is complete when it is selected, its data file is non-blank and its
                // verify rule is met. The test below allows Next when every selected part is
                // complete, a chosen CPU has a software file, and at least one part is chosen. For
                // example, a CPU with a file plus an EEPROM protocol but no EEPROM file fails. A
                // complete EEPROM part alone passes.
                if (flashSelected && FlashFileBoxHavingContent && FlashVerifyFileBoxHavingContent)
                    flashComplete = true;

                // flash EEPROM and/or FLASH
                if ((CPUSelected && fileBoxHavingContent && eepromComplete && flashComplete) ||(CPUSelected && fileBoxHavingContent && eepromComplete && !flashSelected) //fileBox&&eepromMode&&flashMOde
                    || (!CPUSelected && eepromComplete && flashComplete) || (!CPUSelected && eepromComplete && !flashSelected)//!fileBox&&eepromMode&&flashMOde
                    || (CPUSelected && fileBoxHavingContent && !eepromSelected && flashComplete || (CPUSelected && fileBoxHavingContent && !eepromSelected && !flashSelected))//fileBox&&!eepromMode&&flashMOde
                    || (!CPUSelected && !eepromSelected && flashComplete))
                {
                    CanGoFurther = true;
                    // Export needs each selected part to be in its first mode. For example,
                    // complete EEPROM data in the second mode allows Next but not Export.
                    if (!eepromSelected || eepromMode == Strings.ENG_EepromMode1)
                    {

                        if (!flashSelected || flashMode == Strings.ENG_FLASHMode1)
                        {
                            CanExport = true;
                        }
                        else
                            CanExport = false;
                    }
                    else
                        CanExport = false;

                }
            }
            else if (this.selectedDataMode == EDataMode.NVM)
            {
                // The NVM branch mirrors the EEPROM one, using the NVM protocol, file, verify path
                // and NVM map ID.
                if (this.SelectedIndexNVMProtocol > 0)
                {
                    NVMSelected = true;
                }
                string nvmMode = "";
                if (NVMSelected)
                {
                    nvmMode = this.SelectedValueNVMMode;
                    if (!string.IsNullOrWhiteSpace(this.nvmFileBoxText) || !string.IsNullOrWhiteSpace(this.verifyNVMFileBoxText))
                    {
                        if (!string.IsNullOrWhiteSpace(this.nvmFileBoxText))
                            NVMFileBoxHavingContent = true;

                    }
                    if (nvmMode == Strings.ENG_NVMMode3)//Download from SW
                    {
                        string softwareID = softwareIdScanner.SoftwareID;
                        if (!string.IsNullOrWhiteSpace(VerifyNVMFileBoxText) || !string.IsNullOrWhiteSpace(GlobalObjects.dbReader.getNVMMapIDFromSoftwareID(softwareID)))
                        {
                            NVMVerifyFileBoxHavingContent = true;
                        }
                    }
                    else
                        NVMVerifyFileBoxHavingContent = true;
                }
                if (NVMSelected && NVMFileBoxHavingContent && NVMVerifyFileBoxHavingContent)
                    nvmComplete = true;

                // Next is allowed for a CPU with a software file plus complete or unselected NVM,
                // or for complete NVM alone. A selected but incomplete NVM part always blocks it.
                if ((CPUSelected && fileBoxHavingContent && nvmComplete) || (CPUSelected && fileBoxHavingContent && !NVMSelected) || (!CPUSelected && nvmComplete))
                {
                    CanGoFurther = true;
                    if (!NVMSelected || nvmMode == Strings.ENG_NVMMode1)
                    {
                        CanExport = true;
                    }
                    else
                        CanExport = false;
                }
            }
        }




        #region Buttons

        /// <summary>
        /// Each command is created on first access and then reused.
        /// </summary>
        private ICommand nextAction;
        private ICommand confirmExport;
        private ICommand exportAction;
        private ICommand cancelExport;

        public ICommand NextAction
        {
            get
            {
                if (nextAction == null)
                {
                    nextAction = new RelayCommand(p => this.Button_Click_Next());
                }

                return nextAction;
            }
        }

        public ICommand ExportAction
        {
            get
            {
                if (exportAction == null)
                {
                    exportAction = new RelayCommand(p => this.Button_Export());
                }

                return exportAction;
            }
        }

        public ICommand ConfirmExport
        {
            get
            {
                if (confirmExport == null)
                {
                    confirmExport = new RelayCommand(p => this.ExecuteExport());
                }

                return confirmExport;
            }
        }
        public ICommand CancelExport
        {
            get
            {
                if (cancelExport == null)
                {
                    // Cancel only hides the input area. The typed name is reset the next time
                    // Button_Export runs.
                    cancelExport = new RelayCommand(p => this.InputVisibility = false);
                }

                return cancelExport;
            }
        }

        /// <summary>
        /// Validates the fields and opens the input area for the batch file name.
        /// </summary>
        private void Button_Export()
        {
            // Old errors and the previous name are cleared first. The base directory is captured
            // here for ExecuteExport.
            HideErrorMessages();
            InputFileNameText = "";
            assemblyPath = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                // Validation fully builds the procedure and stores the holder and row on the state
                // machine, even though export does not navigate. Only a successful build opens the
                // name input.
                ValidateFieldContent();
                InputVisibility = true;
            }
            catch (Exception exception)
            {
                // Handled exceptions become error texts and the input area stays closed. Unhandled
                // ones are rethrown by the handler.
                HandleLoadProcedureDataExceptions(exception);
                return;
            }
        }


        /// <summary>
        /// Logic for "Next" button
        /// </summary>
        private void Button_Click_Next()
        {
            // Clicks are ignored unless SetNextButtonStatus has allowed Next.
            if (this.CanGoFurther)
            {
                // Custom mode is flagged on the global variables and the state machine, and forced
                // and backup modes are switched off, before the COM port check.
                CustomModeVars.active = true;
                this._stateMachine.CustomMode = true;
                GlobalObjects.forcedMode = false;
                GlobalObjects.BackupMode = false;

                #region something else
                //checks if valid com port has been chosen.
                if (string.IsNullOrWhiteSpace(comSelector.GetShortSelectedComPort()))
                {
                    // With no COM port, the message is shown and nothing is validated or stored.
                    NoComPortErrorText = Strings.ENG_ComPortError;
                    return;
                }
                // Clears the COM port error and any file errors from an earlier attempt before
                // validating again.
                HideErrorMessages(); 
                #endregion

                bool isDownloadFromDb;
                try
                {
                    // isDownloadFromDb reports whether the database download path was chosen. It
                    // disables Next after a successful load.
                    ValidateFieldContent(out isDownloadFromDb);

                }
                catch (Exception exception)
                {
                    HandleLoadProcedureDataExceptions(exception);
                    return;
                }
                // The checkbox states are pushed to the globals once more, right before leaving
                // the page.
                GlobalObjects.eepromInitialization = EepromInitChecked;
                GlobalObjects.nvmInitialization = NVMInitCheck;
                // After a database download is loaded, Next stays disabled until a later selection
                // change reruns SetNextButtonStatus.
                this.CanGoFurther = !isDownloadFromDb;
                GlobalObjects.powerOffOn = PowerOffOnChecked;
                GlobalObjects.nvmPowerOffOn = nvmPowerOffOnChecked;
                // Navigation is requested by assigning the target view-model type, after the
                // holder and procedure are already on the state machine.
                this.NavigateTo = typeof(UpdaterApp.Helper.UpdateBaseViewModel);
            }
        }
        #endregion

        /// <summary>
        /// Overload for callers that only need validation and the stored procedure, such as
        /// Button_Export. It discards the download flag.
        /// </summary>
        private void ValidateFieldContent()
        {
            bool isDownloadFromDb;
            ValidateFieldContent(out isDownloadFromDb);
        }
        /// <summary>
        /// Builds the update procedure from the current selections and stores it on the state
        /// machine. updateType collects the chosen parts as bits: 1 for software, 2 for an EEPROM file, 4
        /// for a flash file and 8 for an NVM file. The sum is cast to E_UpdateType. For example,
        /// software plus EEPROM gives 3, and EEPROM plus flash gives 6. Every failed check is
        /// thrown as an exception, so the state machine is only updated when all checks pass.
        /// </summary>
        private void ValidateFieldContent(out bool isDownloadFromDb)
        {
            // Stays false unless a database download branch below is taken.
            isDownloadFromDb = false;
            UpdateProcedureFactory fac = new UpdateProcedureFactory();

            int updateType = 0;

            // Each call starts from None, so protocols from an earlier validation do not carry
            // over into this row.
            this.swProtocol = EProtocolType.None;
            this.eepromProtocol = EProtocolType.None;
            this.flashProtocol = EProtocolType.None;
            this.nvmProtocol = EProtocolType.None;


            string cpuName = string.Empty;
            bool isConfigurator = false;

            // Collects display names that are joined with "+" into the procedure name.
            List<string> protocolList = new List<string>();

            //Software protocol
            if (this.SelectedIndexCPU > 0)
            {
                cpuName = this.SelectedValueCPU;
                // A ticked PGG box replaces the database software protocol with PGG12B068_APP and
                // marks the procedure as a configurator.
                if (PGGChecked)
                {
                    this.swProtocol = EProtocolType.PGG12B068_APP;
                    isConfigurator = true;
                }
                else
                {
                    // The key is "SW_" followed by the database protocol ID, so ID 4 is looked up
                    // as "SW_4". A missing key throws KeyNotFoundException, which
                    // HandleLoadProcedureDataExceptions does not handle and rethrows.
                    int swProtocolID = GlobalObjects.dbReader.GetSWProtocolIDFromCPU(SelectedValueCPU);
                    this.swProtocol = GlobalObjects.protocolMapping["SW_" + swProtocolID.ToString()];
                }
                // Adds the CPU's protocol name found by SetPGGEnabledStatus, whether or not PGG is
                // ticked.
                protocolList.Add(sW_Protocol);

                updateType += (int)E_UpdateType.SW_Only;
            }

            EepromMode? eepromMode = null;
            FlashMode? flashMode = null;
            FlashBank flashBank = FlashBank.None;
            NVMMode? nvmMode = null;

            if (this.SelectedDataMode == (int)EDataMode.EepromFlash)
            {
                if (this.SelectedIndexEEPProtocol > 0)
                {
                    // The EEPROM protocol type is set whenever a protocol is chosen. The
                    // update-type bit, however, is added only when an EEPROM data file is given.
                    this.eepromProtocol = GlobalObjects.protocolMapping["EEP_" + SelectedIndexEEPProtocol.ToString()];
                    if (!String.IsNullOrWhiteSpace(eepromFileBoxText))
                    {
                        updateType += (int)E_UpdateType.EEPROM_Only;
                    }
                    protocolList.Add(SelectedValueEEPProtocol);
                }

                // The cast binds before the addition, so index 0 yields EepromMode value 1, the
                // first mode.
                eepromMode = (EepromMode)SelectedIndexEepromMode + 1;
                // updateType is compared to exactly 3 here, before the flash bit can be added, so it means
                // software plus an EEPROM file. With PGG checked the software protocol is
                // PGG12B068_APP, and any EEPROM protocol other than PGG12B068_EEPROM is rejected.
                if (updateType == (int)E_UpdateType.SW_EEPROM && eepromProtocol != EProtocolType.PGG12B068_EEPROM && swProtocol == EProtocolType.PGG12B068_APP)
                {
                    throw new ProcedureNotExistsException(Strings.ENG_SWEepromNotAlignedProtocol);
                }
                // Flash mode and bank use the same index plus one mapping. For example, bank index
                // 1 becomes FlashBank value 2.
                flashMode = (FlashMode)SelectedIndexFlashMode + 1;
                flashBank = (FlashBank)SelectedIndexFlashBank + 1;

                // All flash checks below run only when a flash file path is given. They run in a
                // fixed order, and the first failure throws.
                if (!string.IsNullOrWhiteSpace(flashFileBoxText))
                {
                    // When a software protocol is chosen, the flash CPU must be the same as the
                    // software CPU.
                    if (swProtocol != EProtocolType.None && this.selectedValueCPU != this.SelectedValueFlashCPU)
                    {
                        throw new CPUIncorrectException(Strings.ENG_SWFlashDifferentCPU);
                    }
                    // The bank check uses the flash CPU if one is set, and otherwise the software
                    // CPU name.
                    if (SelectedValueFlashCPU != null)
                    {
                        cpuName = this.SelectedValueFlashCPU;
                    }

                    // The bank must be among those stored for that CPU in the database.
                    if (!GlobalObjects.dbReader.getFlashBanksFromCPU(cpuName).Contains(flashBank))
                    {
                        throw new FlashBankIncorrectException(Strings.ENG_FlashBankIncorrect);
                    }
                    // With an EEPROM protocol also chosen, the EEPROM and flash mode numbers must
                    // be equal, for example both 2.
                    if (eepromProtocol != EProtocolType.None && (int)eepromMode.Value != (int)flashMode.Value)
                    {
                        throw new ModeIncorrectException(Strings.ENG_EepromFlashIncorrectModes);
                    }
                    // Flash data cannot be combined with EEPROM protocol index 6 or 7, matching
                    // the exclusion in SetNextButtonStatus.
                    if (this.SelectedIndexEEPProtocol == 6 || this.SelectedIndexEEPProtocol == 7)
                    {
                        throw new EEPProtocolIncorrectException(Strings.ENG_EepromFlashIncorrectProtocol);
                    }
                    updateType += (int)E_UpdateType.FLASH_Only;
                    // Only past every check is flash added to the type, the protocols and the
                    // name.
                    this.flashProtocol = EProtocolType.Flash;
                    protocolList.Add("Flash data");
                }
            }
            else if (this.selectedDataMode == EDataMode.NVM)
            {
                if (this.SelectedIndexNVMProtocol > 0)
                {
                    // The NVM protocol is looked up under "NVM_" plus its index. As with EEPROM,
                    // the NVM_ONLY bit needs a non-blank NVM file.
                    this.nvmProtocol = GlobalObjects.protocolMapping["NVM_" + SelectedIndexNVMProtocol.ToString()];
                    if (!String.IsNullOrWhiteSpace(nvmFileBoxText))
                    {
                        updateType += (int)E_UpdateType.NVM_ONLY;
                    }
                    protocolList.Add(SelectedValueNVMProtocol);
                }


                // Index plus one gives the NVM mode, so index 0 is the first mode.
                nvmMode = (NVMMode)SelectedIndexNVMMode + 1;
            }

            // For example, a CPU protocol name followed by an EEPROM protocol and a flash file
            // gives "<cpu protocol>+<eeprom protocol>+Flash data".
            var procedureName = string.Join("+", protocolList);
            // In PGG mode, the joined name is replaced by "Configurator".
            if (isConfigurator) procedureName = "Configurator";



            // The row carries the procedure name, CPU name, combined update type, the four
            // protocols, the configurator flag and the power-off/on choice.
            var row = new UpdateProcedure(procedureName, 0, 0, 0, "***", "***", "***", "***", "***", "", false, cpuName, false,
                (E_UpdateType)updateType, swProtocol, eepromProtocol, flashProtocol, nvmProtocol, isConfigurator, PowerOffOnChecked, "", false);

            UpdaterHolder updaterHolder;

            // In EEPROM/flash mode, a Download in either EEPROM or flash mode picks a download
            // loader. It loads from the database only when no EEPROM verify path is given and a
            // non-blank EEPROM map ID exists for the scanned software ID.
            if (this.SelectedDataMode == (int)EDataMode.EepromFlash && (eepromMode == EepromMode.Download || flashMode == FlashMode.Download))
            {
                if (string.IsNullOrWhiteSpace(VerifyFileBoxText) && 
                    !string.IsNullOrWhiteSpace(GlobalObjects.dbReader.getEepromMapIDFromSoftwareID(softwareIdScanner.SoftwareID)))
                {
                    isDownloadFromDb = true;
                    // The last three flags tell the factory which parts are present, derived from
                    // updateType: 2 or 6 includes EEPROM, 4 or 6 includes flash, and 8 is NVM. Any updateType with
                    // the software bit set, such as 3 or 7, passes false for all of them.
                    updaterHolder = fac.loadProcedureForDownloadFromDatabase(row, this._stateMachine.Logger, softwareIdScanner.SoftwareID,
                        this.EepromFileBoxText, updateType == (int)E_UpdateType.EEPROM_Only || updateType == (int)E_UpdateType.EEPROM_FLASH,
                        this.FlashFileBoxText, updateType == (int)E_UpdateType.FLASH_Only || updateType == (int)E_UpdateType.EEPROM_FLASH, this.NVMFileBoxText, updateType == (int)E_UpdateType.NVM_ONLY);
                }
                else
                {
                    // Otherwise, the download is built from the verify paths and data paths the
                    // user entered.
                    updaterHolder = fac.loadProcedureForDownloadFromFiles(row, this._stateMachine.Logger, this.VerifyFileBoxText, 
                        this.EepromFileBoxText, this.VerifyFlashFileBoxText, this.FlashFileBoxText,
                        this.VerifyNVMFileBoxText, this.NVMFileBoxText);
                }
            }
            else if (selectedDataMode == EDataMode.NVM && nvmMode == NVMMode.Download)
            {
                // The NVM download follows the same choice, using the NVM verify path and the NVM
                // map ID for the scanned software ID.
                if (string.IsNullOrWhiteSpace(VerifyNVMFileBoxText) && !string.IsNullOrWhiteSpace(GlobalObjects.dbReader.getNVMMapIDFromSoftwareID(softwareIdScanner.SoftwareID)))
                {
                    isDownloadFromDb = true;
                    updaterHolder = fac.loadProcedureForDownloadFromDatabase(row, this._stateMachine.Logger, softwareIdScanner.SoftwareID, 
                        this.EepromFileBoxText, updateType == (int)E_UpdateType.EEPROM_Only || updateType == (int)E_UpdateType.EEPROM_FLASH,
                        this.FlashFileBoxText, updateType == (int)E_UpdateType.FLASH_Only || updateType == (int)E_UpdateType.EEPROM_FLASH, this.NVMFileBoxText, updateType == (int)E_UpdateType.NVM_ONLY);

                }
                else
                {
                    // Without a stored NVM map, or with a verify path given, the NVM download uses
                    // the entered files.
                    updaterHolder = fac.loadProcedureForDownloadFromFiles(row, this._stateMachine.Logger, this.VerifyFileBoxText, 
                        this.EepromFileBoxText, this.VerifyFlashFileBoxText, this.FlashFileBoxText,
                        this.VerifyNVMFileBoxText, this.NVMFileBoxText);
                }
            }
            else//the data are not done by downloading them but updating is done with given files
            {
                // Non-download cases load the data from the given files. This branch alone passes
                // the flash bank to the factory.
                updaterHolder = fac.loadProcedureDataFromFiles(row, this._stateMachine.Logger, this.UpdateFileBoxText, 
                    this.EepromFileBoxText, this.VerifyFileBoxText, this.FlashFileBoxText,
                    this.VerifyFlashFileBoxText, this.NVMFileBoxText, this.VerifyNVMFileBoxText, flashBank);
            }

            // Set fall through
            updaterHolder.FallThroughDisabled = DisableFallThroughChecked; 
            
            // Set modes and banks
            updaterHolder.ChosenEepromMode = eepromMode;
            // The chosen modes and bank stay null or None for parts outside the active data mode.
            updaterHolder.ChosenFlashMode = flashMode;
            updaterHolder.ChosenFlashBank = flashBank;
            updaterHolder.ChosenNVMMode = nvmMode;
            // The holder and procedure are stored only after everything above has passed.
            _stateMachine.UpdaterHolder = updaterHolder;
            _stateMachine.SelectedProcedure = row;
        }

        /// <summary>
        /// Turns known exceptions into on-page messages. File errors are matched to one box by the
        /// exception's FileName, while validation errors go to GeneralErrorText. Exceptions of any
        /// other type are rethrown, so they propagate past Button_Export and Button_Click_Next.
        /// </summary>
        private void HandleLoadProcedureDataExceptions(Exception ex)
        {
            string fileWithIssues = "";
            string errorText = "";

            if (ex is FileNotFoundException)
            {
                fileWithIssues = ((FileNotFoundException)ex).FileName;
                errorText = DataProtocol.Resource.Strings.ENG_FileNotFound;
            }

            else if (ex is ParseFileException)
            {
                fileWithIssues = ((ParseFileException)ex).FileName;
                errorText = DataProtocol.Resource.Strings.CON_ParseFileError;
            }
            else if (ex is ProcedureNotExistsException)
            {
                // The generic configurator-combination text is shown, not the exception's own
                // message.
                GeneralErrorText = DataProtocol.Resource.Strings.GUI_ConfiguratorWrongCombination;
            }
            else if (ex is CPUIncorrectException || ex is EEPProtocolIncorrectException || ex is ModeIncorrectException ||
                ex is FlashBankIncorrectException)
            {
                GeneralErrorText = ex.Message;
            }
            else
            {
                throw ex;
            }

            // FileName is compared with the enum member names. For non-file exceptions,
            // fileWithIssues stays "", so none of these boxes change.
            if (E_ExceptionFiles.SW_File.ToString() == fileWithIssues)
            {
                SWFileErrorText = errorText;
            }
            else if (E_ExceptionFiles.EEPROM_File.ToString() == fileWithIssues)
            {
                EepromFileErrorText = errorText;
            }
            else if (E_ExceptionFiles.VERIFY_EEPROM_File.ToString() == fileWithIssues)
            {
                VerifyFileErrorText = errorText;
            }
            else if (E_ExceptionFiles.FLASH_File.ToString() == fileWithIssues)
            {
                FlashFileErrorText = errorText;
            }
            else if (E_ExceptionFiles.VERIFY_FLASH_File.ToString() == fileWithIssues)
            {
                VerifyFlashFileErrorText = errorText;
            }
            else if (E_ExceptionFiles.NVM_File.ToString() == fileWithIssues)
            {
                NVMFileErrorText = errorText;
            }
            else if (E_ExceptionFiles.VERIFY_NVM_File.ToString() == fileWithIssues)
            {
                VerifyNVMFileErrorText = errorText;
            }
        }

        private void UpdateProtocolList(string CPU_ID)
        {

        }

        /// <summary>
        /// Enables the EEPROM data box and the verify box, each with its browse button.
        /// </summary>
        private void EnableEEPROMBox()
        {
            EepromFileBoxEnabled = true;
            BtnEepromFileBoxEnabled = true;
            VerifyFileTextEnabled = true;
            BtnVerifyFileTextEnabled = true;
        }

        /// <summary>
        /// Only the verify path is cleared here. The EEPROM data path keeps its text while
        /// disabled.
        /// </summary>
        private void DisableEEPROMBox()
        {
            VerifyFileBoxText = "";
            EepromFileBoxEnabled = false;
            BtnEepromFileBoxEnabled = false;
            VerifyFileTextEnabled = false;
            BtnVerifyFileTextEnabled = false;
        }

        private void EnableFlash()
        {
            FlashFileBoxEnabled = true;
            BtnFlashFileBoxEnabled = true;
            VerifyFlashFileTextEnabled = true;
            BtnVerifyFlashFileTextEnabled = true;
        }

        /// <summary>
        /// Disabling flash clears both the flash data path and the flash verify path.
        /// </summary>
        private void DisableFlash()
        {
            FlashFileBoxText = "";
            VerifyFlashFileBoxText = "";
            FlashFileBoxEnabled = false;
            BtnFlashFileBoxEnabled = false;
            VerifyFlashFileTextEnabled = false;
            BtnVerifyFlashFileTextEnabled = false;
        }

        private void EnableNVMBox()
        {
            NVMFileBoxEnabled = true;
            BtnNVMFileBoxEnabled = true;
            VerifyNVMFileTextEnabled = true;
            BtnVerifyNVMFileTextEnabled = true;
        }

        /// <summary>
        /// As with EEPROM, only the NVM verify path is cleared. The NVM data path keeps its text.
        /// </summary>
        private void DisableNVMBox()
        {
            VerifyNVMFileBoxText = "";
            NVMFileBoxEnabled = false;
            BtnNVMFileBoxEnabled = false;
            VerifyNVMFileTextEnabled = false;
            BtnVerifyNVMFileTextEnabled = false;
        }

        /// <summary>
        /// Copies the chosen files into a folder and writes the user's inputs into a batch file there.
        /// </summary>
        private void CopyAndWriteIntoBatchFile(string path, string batchFileName, int procID)
        {
            // define filenames
            string swFile = Path.GetFileName(this.UpdateFileBoxText);
            // The batch file refers to bare file names only, so each file must sit in the export
            // folder next to it.
            string eepFile = Path.GetFileName(this.EepromFileBoxText);
            string eepVeriFile = Path.GetFileName(this.VerifyFileBoxText);
            string flashFile = Path.GetFileName(this.FlashFileBoxText);
            string flashVeriFile = Path.GetFileName(this.VerifyFlashFileBoxText);
            string nvmFile = Path.GetFileName(this.NVMFileBoxText);
            string nvmVeriFile = Path.GetFileName(this.VerifyNVMFileBoxText);

            // init filename strings
            string dataModeText = "";
            string cpuText = "";
            string cpuFlashText = "";
            string pggText = "";
            string eepProtoText = "";
            string nvmProtoText = "";
            string swText = "";
            string eepText = "";
            string eepVeriText = "";
            string flashText = "";
            string flashVeriText = "";
            string nvmText = "";
            string nvmVeriText = "";
            string eepromInit = "";
            string nvmInit = "";
            string powerOffOnText = "";

            // check, set filename
            // get CPU
            if (!String.IsNullOrEmpty(SelectedValueCPU))
                cpuText = " -cpu " + SelectedValueCPU;

            // check config mode
            if (PGGChecked)
                pggText = " -configurator 1 ";

            // check eep protocol 
            if (!String.IsNullOrEmpty(SelectedValueEEPProtocol))
                eepProtoText = " -eeprom_protocol " + SelectedIndexEEPProtocol.ToString();

            if (!String.IsNullOrEmpty(SelectedValueNVMProtocol))
                nvmProtoText = " -nvm_protocol " + SelectedIndexNVMProtocol.ToString();

            // check software file
            if (!String.IsNullOrEmpty(swFile))
            {
                // A file is copied, overwriting any copy already there, unless it is already in
                // the export folder or its path has no directory part. In both of those cases, the
                // bare name is still written.
                if (Path.GetDirectoryName(UpdateFileBoxText) != "" && Path.GetDirectoryName(UpdateFileBoxText) != path)
                {
                    File.Copy(UpdateFileBoxText, Path.Combine(path, swFile), true);
                }
                // File names are quoted so names with spaces stay a single argument. CPU names are
                // written unquoted.
                swText = " -software \"" + swFile + "\"";
            }

            // check eeprom file
            if (!String.IsNullOrEmpty(eepFile))
            {
                if (Path.GetDirectoryName(EepromFileBoxText) != "" && Path.GetDirectoryName(EepromFileBoxText) != path)
                {
                    File.Copy(EepromFileBoxText, Path.Combine(path, eepFile), true);
                }
                eepText = " -eeprom \"" + eepFile + "\"";
            }

            // check eeprom verify file
            if (!String.IsNullOrEmpty(eepVeriFile))
            {
                if (Path.GetDirectoryName(VerifyFileBoxText) != "" && Path.GetDirectoryName(VerifyFileBoxText) != path)
                {
                    File.Copy(VerifyFileBoxText, Path.Combine(path, eepVeriFile), true);
                }
                eepVeriText = " -verifyMap \"" + eepVeriFile + "\"";
            }

            // get flash cpu and bank (the bank list has no empty entry: index 0 is bank 1)
            if (!String.IsNullOrEmpty(SelectedValueFlashCPU))
                cpuFlashText = " -cpu_flash " + SelectedValueFlashCPU + " -flash_bank " + (SelectedIndexFlashBank + 1);

            // check flash file
            if (!String.IsNullOrEmpty(flashFile))
            {
                if (Path.GetDirectoryName(FlashFileBoxText) != "" && Path.GetDirectoryName(FlashFileBoxText) != path)
                {
                    File.Copy(FlashFileBoxText, Path.Combine(path, flashFile), true);
                }
                flashText = " -flash \"" + flashFile + "\"";
            }

            // check flash verify file
            if (!String.IsNullOrEmpty(flashVeriFile))
            {
                if (Path.GetDirectoryName(VerifyFlashFileBoxText) != "" && Path.GetDirectoryName(VerifyFlashFileBoxText) != path)
                {
                    File.Copy(VerifyFlashFileBoxText, Path.Combine(path, flashVeriFile), true);
                }
                flashVeriText = " -verifyFlashMap \"" + flashVeriFile + "\"";
            }

            // check nvm file
            if (!String.IsNullOrEmpty(nvmFile))
            {
                if (Path.GetDirectoryName(NVMFileBoxText) != "" && Path.GetDirectoryName(NVMFileBoxText) != path)
                {
                    File.Copy(NVMFileBoxText, Path.Combine(path, nvmFile), true);
                }
                nvmText = " -nvm \"" + nvmFile + "\"";
            }

            // check nvm verify file
            if (!String.IsNullOrEmpty(nvmVeriFile))
            {
                if (Path.GetDirectoryName(VerifyNVMFileBoxText) != "" && Path.GetDirectoryName(VerifyNVMFileBoxText) != path)
                {
                    File.Copy(VerifyNVMFileBoxText, Path.Combine(path, nvmVeriFile), true);
                }
                nvmVeriText = " -verifyNVMMap \"" + nvmVeriFile + "\"";
            }

            // check eepInit
            if (this.EepromInitChecked)
            {
                eepromInit = " -init 1 ";
                eepromInit = " -init 1 ";
            }

            // check nvmInit
            if (this.NVMInitCheck)
            {
                nvmInit = " -initNVM 1 ";
            }

            // check data mode
            dataModeText = " -data_mode " + ((int)this.selectedDataMode) + " ";


            // No -eeprom_mode, -flash_mode or -nvm_mode argument is written; CanExport is only
            // true when each selected part is in its first mode. The command launches updater plus
            // the bit suffix, in engineering mode, from the folder above the working directory,
            // followed by every fragment in a fixed order.
            if (PowerOffOnChecked)
                powerOffOnText = " -powerOffOn 1 ";
            else
                powerOffOnText = " -powerOffOn 0 ";
            // export batch file
            File.WriteAllText(Path.Combine(path, batchFileName), "@echo off\r\nstart ..\\updater" + applicationInfo.GetBitVariantSuffix() + ".exe engineering" + cpuText + cpuFlashText + pggText + eepProtoText
                + nvmProtoText + swText + eepText + eepVeriText + flashText + flashVeriText
                + nvmText + nvmVeriText + eepromInit + nvmInit + dataModeText + powerOffOnText);
        }

        /// <summary>
        /// Validates name of batch file.
        /// </summary>
        private void ExecuteExport()
        {
            // Old errors, including an earlier name error, are cleared before the new name is
            // checked.
            HideErrorMessages();

            #region check filename

            // The folder is created if needed. Directory.CreateDirectory does nothing when it
            // already exists.
            string path = assemblyPath + "GeneratedBatchFiles";
            Directory.CreateDirectory(path);
            // ".bat" is appended unless the name already ends with it, matched case-sensitively.
            // For example, "run 1" becomes "run 1.bat".
            string batchFileName = InputFileNameText.EndsWith(".bat") ? InputFileNameText : InputFileNameText + ".bat";

            // the name may only contain word characters, '-', '.' and spaces
            if (!Regex.IsMatch(InputFileNameText, @"^[\w\-. ]+$"))
            {
                InputFileErrorMsg = Strings.GUI_NotAValidFileName;
                return;
            }
            // An existing batch file is never overwritten. The user must choose another name.
            if (File.Exists(Path.Combine(path, batchFileName)))
            {
                InputFileErrorMsg = Strings.GUI_FileAlreadyExists;
                return;
            }

            #endregion

            // Done, execute exportation, close input area
            this.CopyAndWriteIntoBatchFile(path, batchFileName, 1);
            // The input area closes only after the files are copied and the batch file is written.
            // Any I/O exception from that step leaves it open.
            InputVisibility = false;
        }
    }
}
