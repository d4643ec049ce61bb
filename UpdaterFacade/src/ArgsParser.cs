/*
 * Turns a command-line argument array into typed settings. The constructor first gives every
 * property a default, then ParseArguments collects option/value pairs. ParseArguments takes a
 * -database pair from anywhere, but reads other options only when the second argument is the
 * engineering word. The constructor then converts each found value, and a value that is not a
 * number gets a fixed fallback. Capturing any option also switches fastForwardMode on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdaterFacade
{
    public class ArgsParser
    {


        /// <summary>
        /// ENGINEERING and NOCOMP have no leading dash because they are matched by position, at
        /// args[1] and args[2], not looked up as options.
        /// </summary>
        private static string ENGINEERING = "engineering";
        private static string PROCEDURE = "-procedure";
	private static string SOFTWARE = "-software";
	private static string EEPROM = "-eeprom";
	private static string VERIFYMAP = "-verifyMap";

        private static string FLASH = "-flash";
        private static string VERIFYFLASHMAP = "-verifyFlashMap";
        private static string NVM = "-nvm";
        private static string VERIFYNVMMAP = "-verifyNVMMap";

        private static string CPU = "-cpu";
        private static string CPU_FLASH = "-cpu_flash";
        private static string CONFIGURATOR = "-configurator";
        private static string EEPROM_PROTOCOL = "-eeprom_protocol";
        private static string NVM_PROTOCOL = "-nvm_protocol";
        private static string INIT = "-init";
        private static string INIT_NVM = "-initNVM";
        private static string POWER_OFF_ON = "-powerOffOn";
	private static string NOCOMP = "no_comp";
        private static string EEPROM_MODE = "-eeprom_mode";
        private static string FLASH_MODE = "-flash_mode";
        private static string FLASH_BANK = "-flash_bank";
        private static string NVM_MODE = "-nvm_mode";
        private static string DATABASE = "-database";
        private static string DATA_MODE = "-data_mode";
	
        public string cpu { get; set; }
        public string cpuFlash { get; set; }
	
	public bool? Configurator { get; set; }
	public int procedure{ get; set; }
	public string eepromFile { get; set; }
	public string softwareFile { get; set; }
	public string verifyMapFile { get; set; }

        public string flashFile { get; set; }
        public string verifyFlashMapFile { get; set; }
        public string nvmFile { get; set; }
        public string verifyNVMMapFile { get; set; }

        public bool initEeprom { get; set; }
	public bool initNVM { get; set; }
        public bool powerOffOn { get; set; }

        public bool engineering { get; set; }
	public bool fastForwardMode { get; set; }
	public bool noComp { get; set; }

        public int EepromProtocol { get; set; }
        public int NVMProtocol { get; set; }

        public EepromMode eepromMode { get; set; }
        public FlashMode flashMode { get; set; }
        public FlashBank flashBank { get; set; }
        public NVMMode nvmMode { get; set; }

        public EDataMode dataMode { get; set; }

        public string database { get; set; }


        /// <summary>
        /// Only keys in this list are accepted as options by ParseArguments. DATABASE is listed
        /// here but is taken out of the arguments before the option scan runs.
        /// </summary>
        public List<string> options = new List<string> { PROCEDURE, SOFTWARE, EEPROM, VERIFYMAP, FLASH, VERIFYFLASHMAP, NVM, VERIFYNVMMAP, 
            CPU, CPU_FLASH, CONFIGURATOR, EEPROM_PROTOCOL, NVM_PROTOCOL, INIT, INIT_NVM, EEPROM_MODE,FLASH_MODE, FLASH_BANK, NVM_MODE, DATABASE, DATA_MODE, POWER_OFF_ON};

	public ArgsParser(string[] args)
	{
		// init default params not set
        cpu = "";
        cpuFlash = "";
		Configurator = null;
        EepromProtocol = -1;
        NVMProtocol = -1;
		procedure = -1;
		eepromFile = "";
		softwareFile = "";
		verifyMapFile = "";
        flashFile = "";
        verifyFlashMapFile = "";
        nvmFile = "";
        verifyNVMMapFile = "";
		initEeprom = false;
                initNVM = false;
                // powerOffOn defaults to true, unlike the other flags, yet an unparsable
                // -powerOffOn value sets it false.
                powerOffOn = true;
		engineering = false;
		fastForwardMode = false;
		noComp = false;
        eepromMode = EepromMode.Update;
        flashMode = FlashMode.Update;
        flashBank = FlashBank.BankA;
        nvmMode = NVMMode.Update;
        dataMode = EDataMode.EepromFlash;


		// Besides returning the pairs, ParseArguments sets database, engineering and noComp
		// directly.
		System.Collections.Generic.Dictionary<string, string> optiondict = ParseArguments(args);

		if (optiondict.Count > 0)
		{
			// This is true only when at least one option was captured, which needs the engineering
			// word. "x engineering -procedure 3" gives true, while "x -procedure 3" gives false.
			fastForwardMode = true;
			// process arguments
			if (optiondict.ContainsKey(PROCEDURE))
			{
				try
				{
					// Non-numeric text such as "abc" throws FormatException and leaves -1. A
					// number outside the int range throws OverflowException, which is not caught
					// here.
					this.procedure = Convert.ToInt32(optiondict[PROCEDURE]);
				}
				catch (FormatException)
				{
					this.procedure = -1;
				}
			}

			if (optiondict.ContainsKey(SOFTWARE))
			{
				softwareFile = optiondict[SOFTWARE];
			}
			if (optiondict.ContainsKey(EEPROM))
			{
				eepromFile = optiondict[EEPROM];

			}
			if (optiondict.ContainsKey(VERIFYMAP))
			{
				verifyMapFile = optiondict[VERIFYMAP];
			}
            if (optiondict.ContainsKey(FLASH))
            {
                flashFile = optiondict[FLASH];
            }
            if (optiondict.ContainsKey(VERIFYFLASHMAP))
            {
                verifyFlashMapFile = optiondict[VERIFYFLASHMAP];
            }


            if (optiondict.ContainsKey(NVM))
            {
                nvmFile = optiondict[NVM];
            }
            if (optiondict.ContainsKey(VERIFYNVMMAP))
            {
                verifyNVMMapFile = optiondict[VERIFYNVMMAP];
            }


			if (optiondict.ContainsKey(CPU))
			{
				cpu = optiondict[CPU];
			}
            if (optiondict.ContainsKey(CPU_FLASH))
            {
                cpuFlash = optiondict[CPU_FLASH];
            }
			if (optiondict.ContainsKey(CONFIGURATOR))
			{
				try
				{
					// Any positive number gives true, and zero, a negative number or non-numeric
					// text give false. Without the option, Configurator stays null, which is
					// distinct from false.
					Configurator = Convert.ToInt32(optiondict[CONFIGURATOR]) > 0;
				}
				catch (FormatException)
				{
					Configurator = false;
				}
			}
			if (optiondict.ContainsKey(EEPROM_PROTOCOL))
			{
				try
				{
					EepromProtocol = Convert.ToInt32(optiondict[EEPROM_PROTOCOL]);
				}
				catch (FormatException)
				{
					EepromProtocol = 0;
				}
			}
            if (optiondict.ContainsKey(NVM_PROTOCOL))
            {
                try
                {
                    NVMProtocol = Convert.ToInt32(optiondict[NVM_PROTOCOL]);
                }
                catch (FormatException)
                {
                    NVMProtocol = 0;
                }
            }

			if (optiondict.ContainsKey(INIT))
			{
				try
				{
					// Same greater-than-zero rule: "1" or "5" set initEeprom, while "0" or "-2"
					// clear it.
					initEeprom = Convert.ToInt32(optiondict[INIT]) > 0;
				}
				catch (FormatException)
				{
					initEeprom = false;
				}
			}

            if (optiondict.ContainsKey(INIT_NVM))
            {
                try
                {
                    initNVM = Convert.ToInt32(optiondict[INIT_NVM]) > 0;
                }
                catch (FormatException)
                {
                    initNVM = false;
                }
            }

            if (optiondict.ContainsKey(POWER_OFF_ON))
            {
                try
                {
                    powerOffOn = Convert.ToInt32(optiondict[POWER_OFF_ON]) > 0;
                }
                catch (FormatException)
                {
                    powerOffOn = false;
                }
            }
            if (optiondict.ContainsKey(EEPROM_MODE))
            {
                try
                {
                    // C# enum casts do not check the value, so 99 is stored even if no EepromMode
                    // member has it. Only non-numeric text falls back to Update.
                    eepromMode = (EepromMode) Convert.ToInt32(optiondict[EEPROM_MODE]);
                }
                catch (FormatException)
                {
                    eepromMode = EepromMode.Update;
                }
            }
            if (optiondict.ContainsKey(FLASH_MODE))
            {
                try
                {
                    flashMode = (FlashMode) Convert.ToInt32(optiondict[FLASH_MODE]);
                }
                catch (FormatException)
                {
                    flashMode = FlashMode.Update;
                }
            }
            if (optiondict.ContainsKey(FLASH_BANK))
            {
                try
                {
                    flashBank = (FlashBank)Convert.ToInt32(optiondict[FLASH_BANK]);
                }
                catch (FormatException)
                {
                    flashBank = FlashBank.BankA;
                }
            }
            if (optiondict.ContainsKey(NVM_MODE))
            {
                try
                {
                    nvmMode = (NVMMode) Convert.ToInt32(optiondict[NVM_MODE]);
                }
                catch (FormatException)
                {
                    nvmMode = NVMMode.Update;
                }
            }
            if (optiondict.ContainsKey(DATA_MODE))
            {
                try
                {
                    // The same unchecked cast applies to the data mode, and only non-numeric text
                    // falls back to EepromFlash.
                    dataMode = (EDataMode)Convert.ToInt32(optiondict[DATA_MODE]);
                    
                }
                catch (FormatException)
                {
                    dataMode = EDataMode.EepromFlash;
                }
            }
		}


	}

	/// <summary>
	/// Returns the known option/value pairs found after "engineering" (or after "engineering
	/// no_comp"). The local dictionary named options shadows the field of the same name, which is
	/// why the allowed list is read as this.options.
	/// </summary>
	private System.Collections.Generic.Dictionary<string, string> ParseArguments(string[] args)
	{
		System.Collections.Generic.Dictionary<string, string> options = new System.Collections.Generic.Dictionary<string, string>();
        //extract database if there is one
        if (args.Contains(DATABASE))
        {
            int index = Array.IndexOf(args, DATABASE);
            database = args[index + 1];
            System.Collections.Generic.List<string> templist = new List<string> (args);
            templist.RemoveAt(index);
            // Repeating RemoveAt at the same index removes the value, because the first removal
            // shifted it left into that slot.
            templist.RemoveAt(index);
            args = templist.ToArray();
        }


		// args[0] is never read as an option. With exactly one argument, the check short-circuits
		// before args[1]; an empty array reaches args[1] and throws.
		if ((args.Length == 1) || (args[1] != ENGINEERING))
		{
			engineering = false;
		}
		else
		{
			engineering = true;

            int startOptionIndex = 2;

            // no_comp is recognised only directly after the engineering word, and moves the start
            // of the option scan to index 3.
            if (args.Length > 2 && args[2] == NOCOMP)
            {
                noComp = true;
                startOptionIndex = 3;
            }
            for (int i = startOptionIndex; i < args.Length; ++i)
            {
                string key = args[i];
                // A key is taken only if it is a listed option starting with '-', is not the last
                // argument, and the next argument does not start with '-'. In "-init -cpu X",
                // -init is skipped and -cpu gets X. A repeated option makes Dictionary.Add throw
                // ArgumentException.
                if (this.options.Contains(key) && key[0] == '-' && i + 1 != args.Length && args[i + 1][0] != '-')
                {
                    string value = args[i + 1];
                    options.Add(key, value);
                }

            }

		}

		return options;
	}

	}
}
