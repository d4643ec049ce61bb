/*
 * Runs EEPROM, flash, NVM, software and download procedures end to end against simulated
 * controllers, then checks the steps and the controllers' memory. Procedures come from temporary
 * DAT text, workbooks and an S-record file, or from a test database. The two paths are Load, which
 * builds an UpdateWindowRun from a factory, and FromProceduresPage, which goes through the shell,
 * procedures page and Next. Each builder method returns its jobs. Runs calls every builder, starts
 * all jobs together and waits for them once, on first use. Each test then looks up its own
 * builder's finished jobs through Ran.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using DataProtocol;
using Stubs.Controllers;
using UpdaterFacade;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Factory;
using UpdaterFacade.Model;
using UpdaterFacade.Updater;
using Xunit;
using ClosedXML.Excel;
using UpdaterFacade.Database;
using DataProtocol.Communication;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using UpdaterApp.GUI.ViewModel;
using UpdaterApp.GUI.ViewModel.Pages;
using UpdaterApp.GUI.ViewModel.Windows;
using Status = UpdaterFacade.Model.UpdateStep.UpdateStepStatus;

namespace UpdaterTests
{
    /// <summary>
    /// EEPROM, flash and NVM procedures from files and from the database, run through the program's
    /// update window against the controller stand-ins. The updaters' own waits
    /// (10 s power checks, 25 s write settling, the guided power cycle) make each run take up to a
    /// minute, so all runs go at once, on first use.
    /// </summary>
    public class DataUpdateTests
    {
        /// <summary>
        /// Guards the static GlobalObjects fields while one job's selector, reader and flags are
        /// set and used. Monitor locks are reentrant, so builders may hold it while calling Load.
        /// </summary>
        private static readonly object ProgramLock = new object();
        private static readonly Logger Log = new Logger(new CLogger(m => { }, false));

        /// <summary>One update window run against a unit, and the shell where the procedures page
        /// started it.</summary>
        private class Job
        {
            public ControllerPort Unit;
            /// <summary>
            /// For shell jobs this stays null until the shell switches to an update window.
            /// </summary>
            public UpdateWindowRun Run;
            /// <summary>
            /// Null for jobs made by Load. Run starts only those jobs, because shell jobs are
            /// started by the page's Next.
            /// </summary>
            public ShellWindowViewModel Shell;
            /// <summary>
            /// The output workbooks of a download job, in EEPROM, flash, NVM order.
            /// </summary>
            public string[] Files;
        }

        /// <summary>The updater database: schema.sql and the rows the procedures below need, built once;
        /// each load opens it anew, as other tests open theirs.</summary>
        private static readonly Lazy<string> Database = new Lazy<string>(() =>
        {
            // Traced through the tests below. Procedure 1's file writes 0xAA at 0x10 (compared
            // against the unit), 0x00 0x00 at 0x30, 0x00 at 0x40 (K, kept) and 0x12 0x34 at 0x60.
            // Procedure 2's file holds only K, so it writes nothing. 983040..987135 is
            // 0xF0000..0xF0FFF, where the M16 S-record program lands. Only procedures 1 and 2 are
            // enabled for UnitID. Procedure 3 belongs to another product.
            return TestDatabase.Create(TempFile(".db"),
                new object[] { "INSERT INTO flashBanks VALUES (?, ?, ?, ?)", "CPU1", "BankB", 0, 0x40 },
                new object[] { "INSERT INTO ProductMemoryMap VALUES ('M16', 983040, 987135, 1, 'CodeFlash', NULL), ('M16', 987136, 991231, 1, 'CodeFlash', NULL)" },
                // The software the stand-ins answer with, and the procedures it enables.
                new object[] { "INSERT INTO softwareIDs (SoftwareID, ProductID, EepromMapID, FlashMapID, NVMMapID) VALUES (?, ?, ?, ?, ?)", UnitID, "PR1", "E1", "F1", "N1" },
                // E1 to E2: C moves from 0x20 to 0x30 (backed up and restored), K stays at 0x40 (kept on
                // the unit), ID at 0x10 is compared first.
                new object[] { "INSERT INTO eeprom_MemoryMap VALUES ('E1', 'Eeprom', 'C', 32, 2, 255, 0, 0), ('E1', 'Eeprom', 'K', 64, 1, 255, 0, 0), " +
                    "('E2', 'Eeprom', 'C', 48, 2, 255, 0, 0), ('E2', 'Eeprom', 'K', 64, 1, 255, 0, 0), ('E2', 'Eeprom', 'ID', 16, 1, 255, 1, 0), " +
                    "('F1', 'Flash', 'W', 8, 4, 255, 0, 0), ('N1', 'NVM', 'N', 4, 2, 255, 0, 0)" },
                new object[] { "INSERT INTO updateProcedures (ProcedureKey, SoftwareID, ProductID, Models, CPUType, UpdateType, EEPROMProtocol, IsProtected, EepromMapID) " +
                    "VALUES (1, 'SW1', 'PR1', 'VRV 1', 'CPU1', 'EEPROM_Only', 'EEpromIndoorType2', 0, 'E2'), (2, 'SW2', 'PR1', 'SKY', 'CPU1', 'EEPROM_Only', 'EEpromIndoorType2', 0, 'E1'), " +
                    "(3, 'SW3', 'PR2', 'VRV 3', 'CPU1', 'EEPROM_Only', 'EEpromIndoorType2', 0, 'E1')" },
                // A flash procedure with no EEPROM protocol.
                new object[] { "INSERT INTO updateProcedures (ProcedureKey, ProductID, CPUType, UpdateType, FlashProtocol, IsProtected, FlashBank, FlashMapID) " +
                    "VALUES (4, 'PR9', 'CPU1', 'FLASH_Only', 'Flash', 0, 'BankB', 'F1')" },
                new object[] { "INSERT INTO eeprom_UpdateProcEnable VALUES (?, 1), (?, 2)", UnitID, UnitID },
                new object[] { "INSERT INTO memoryFiles VALUES (1, 'Eeprom', 'DAT', ?), (2, 'Eeprom', 'DAT', ?), (4, 'Flash', 'FLASH', '0008,0A')",
                    EepromText(new Dictionary<int, byte[]> { { 0x10, new byte[] { 0xAA } }, { 0x30, new byte[] { 0, 0 } }, { 0x40, new byte[] { 0 } }, { 0x60, new byte[] { 0x12, 0x34 } } }),
                    EepromText(new Dictionary<int, byte[]> { { 0x40, new byte[] { 0 } } }) });
        });

        /// <summary>The software ID the scanner reads from the RAM-monitor stand-ins.</summary>
        private const string UnitID = "ID10203";

        /// <summary>
        /// Builds one job. It points the global selector at this unit and opens the database, lets
        /// load build the UpdaterHolder, applies choose, and wraps the holder in an
        /// UpdateWindowRun. All of this happens under ProgramLock, so the load sees this job's
        /// globals and no other.
        /// </summary>
        private static Job Load(ControllerPort unit, UpdateProcedure procedure, Func<UpdateProcedureFactory, UpdaterHolder> load,
            Action<UpdaterHolder> choose = null)
        {
            lock (ProgramLock)
            {
                GlobalObjects.comObjectSelector = new ControllerComObjectSelector(unit);
                GlobalObjects.dbReader = new DatabaseReader(Database.Value, "");
                UpdaterHolder holder = load(new UpdateProcedureFactory());
                // choose runs before UpdateWindowRun.Of, so a chosen mode or bank is already in
                // the holder when the window is built.
                choose?.Invoke(holder);
                return new Job { Unit = unit, Run = UpdateWindowRun.Of(holder, procedure, Log, unit) };
            }
        }

        /// <summary>
        /// Loads build the updaters a procedure's parts need: a reboot EEPROM asks for the power
        /// cycle, flash or NVM with no data file leaves its verify file unread, and a database
        /// flash procedure needs no EEPROM protocol.
        /// </summary>
        [Fact]
        public void LoadsBuildThePartsAProcedureHas()
        {
            string eeprom = TempFile(".dat", EepromText(EepromRuns));
            // The workbook names constant W at address 8 with size 4, the same row F1 has in the
            // database.
            string verify = Workbook(new object[] { "Constant", "Address", "Size" }, new object[] { "W", 8.0, 4.0 });
            var reboot = Procedure(E_UpdateType.EEPROM_Only, EProtocolType.PGG12B068_EEPROM_REBOOT);
            var flash = Procedure(E_UpdateType.FLASH_Only, flash: EProtocolType.Flash, key: 4);
            var nvm = Procedure(E_UpdateType.NVM_ONLY, nvm: EProtocolType.NVM);
            lock (ProgramLock)
            {
                GlobalObjects.comObjectSelector = new ControllerComObjectSelector(new RamMonitorNordaviaController());
                GlobalObjects.dbReader = new DatabaseReader(Database.Value, "");
                var factory = new UpdateProcedureFactory();
                // Loading a REBOOT EEPROM procedure sets the global powerOffOn as a side effect.
                factory.loadProcedureDataFromFiles(reboot, Log, null, eeprom);
                Assert.True(GlobalObjects.powerOffOn);
                Assert.NotNull(factory.loadProcedureDataFromFiles(flash, Log, null, null, null, "", verify).FlashUpdater);
                Assert.NotNull(factory.loadProcedureDataFromFiles(nvm, Log, null, null, null, null, null, "", verify).NVMUpdater);
                // Key 4 matches the database row that has a flash protocol and no EEPROM protocol.
                // The holder built from it has a flash updater and no EEPROM updater.
                UpdaterHolder fromDatabase = factory.loadProcedureDataFromDatabase(flash, Log, UnitID);
                Assert.Equal((false, true), (fromDatabase.EepromUpdater != null, fromDatabase.FlashUpdater != null));
            }
        }

        /// <summary>Starts the update windows that are not running yet, all at once, and waits for
        /// the end of each.</summary>
        private static void Run(params Job[] jobs)
        {
            // All runs start before any wait, so their long built-in waits overlap instead of
            // adding up.
            foreach (Job job in jobs.Where(job => job.Shell == null))
            {
                job.Run.Start();
            }
            foreach (Job job in jobs)
            {
                job.Run.WaitForTheEnd();
            }
        }

        private static void AssertRan(Job job, params EUpdateStep[] types)
        {
            Assert.True(job.Run.Window.IsComplete);
            // Only finished steps that had actions are listed, in run order. The expected array
            // therefore leaves out steps without actions.
            Assert.Equal(types, job.Run.Steps.Where(s => s.Status == Status.Finished && s.StepActions.Count > 0).Select(s => s.UpdateStepType).ToArray());
        }

        private static UpdateProcedure Procedure(E_UpdateType type, EProtocolType eeprom = EProtocolType.None, EProtocolType flash = EProtocolType.None,
            EProtocolType nvm = EProtocolType.None, EProtocolType sw = EProtocolType.None, int key = 0, string cpu = "CPU1", bool powerOffOn = false)
        {
            // The name is "P" + key and the software "SW" + key. Passing key 4 makes the procedure
            // match the database's flash row. The boolean after sw is true only for PGG12B068_APP.
            return new UpdateProcedure("P" + key, key, 0, 0, "SW" + key, "", "", "", "", "", false, cpu, true, type, sw, eeprom, flash, nvm,
                sw == EProtocolType.PGG12B068_APP, powerOffOn, "PR1", false);
        }

        /// <summary>EEPROM text as the DAT/DUI parsers read it: one line per run, "AAAA,DD,...".</summary>
        private static string EepromText(IDictionary<int, byte[]> runs)
        {
            // For example {0x10: [0x11, 0x22]} becomes the line "0010,11,22" between the start and
            // end markers.
            return "[start of data]\r\n" + string.Join("\r\n", runs.Select(r => r.Key.ToString("X4") + "," +
                string.Join(",", r.Value.Select(b => b.ToString("X2"))))) + "\r\n[end of data]\r\n";
        }

        /// <summary>The tests' files, in one folder that goes when the test run ends.</summary>
        private static readonly Lazy<string> TempFolder = new Lazy<string>(() =>
        {
            // A GUID name keeps parallel or earlier test runs from sharing the folder.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            EventHandler delete = (sender, e) =>
            {
                // An IOException during delete leaves the folder in place rather than failing
                // shutdown. The handler is tied to both events, so whichever fires first cleans
                // up.
                try { Directory.Delete(folder, true); } catch (IOException) { }
            };
            AppDomain.CurrentDomain.DomainUnload += delete;
            AppDomain.CurrentDomain.ProcessExit += delete;
            return folder;
        });

        private static string TempFile(string ext, string text = null)
        {
            // Without text only a path is made. Download tests use such a path for the workbook
            // the code under test writes.
            string path = Path.Combine(TempFolder.Value, Guid.NewGuid().ToString("N") + ext);
            if (text != null)
            {
                File.WriteAllText(path, text);
            }
            return path;
        }

        /// <summary>A one-sheet workbook, first row the column names.</summary>
        private static string Workbook(params object[][] rows)
        {
            string path = TempFile(".xlsx");
            using (var book = new XLWorkbook())
            {
                var sheet = book.AddWorksheet("Data");
                for (int r = 0; r < rows.Length; r++)
                {
                    for (int c = 0; c < rows[r].Length; c++)
                    {
                        // Rows and columns are 1-based in ClosedXML. FromObject keeps a double
                        // such as 8.0 as a number cell and a string such as "010" as text.
                        sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
                    }
                }
                book.SaveAs(path);
            }
            return path;
        }

        private static void EngineeringPage(bool init)
        {
            // Custom mode is on, forced and backup modes are off, and both init flags follow init.
            // These globals are read when the next Load builds its updaters, so a builder sets
            // them under ProgramLock just before loading.
            CustomModeVars.active = true;
            GlobalObjects.forcedMode = false;
            GlobalObjects.BackupMode = false;
            GlobalObjects.eepromInitialization = init;
            GlobalObjects.nvmInitialization = init;
        }

        /// <summary>
        /// Four bytes at 0x10 and two at 0x100. The tests use them as the file content and as the
        /// bytes they expect on the unit.
        /// </summary>
        private static readonly Dictionary<int, byte[]> EepromRuns = new Dictionary<int, byte[]>
        {
            { 0x0010, new byte[] { 0x11, 0x22, 0x33, 0x44 } },
            { 0x0100, new byte[] { 0xA5, 0x5A } },
        };

        /// <summary>The scanner as the main window gives it the selected port's protocols.</summary>
        private static SoftwareIDDeterminator Scanner()
        {
            ICommunication line = GlobalObjects.comObjectSelector.getCommObject(Log.GetLogger());
            // Both RAM-monitor protocols go on the line that the current global selector hands
            // out, so the scanner has to be built after the selector is set.
            return new SoftwareIDDeterminator(GlobalObjects.dbReader)
            {
                Protocols = new List<IProtocol> { new CProtocolRamMonitorNordavia(line, Log.GetLogger()), new CProtocolRamMonitorShiga(line, Log.GetLogger()) }
            };
        }

        private static string Listed(ProceduresViewModel page)
        {
            // Lists each procedure as its index plus "+" when active or "-" when not, for example
            // "1+,2+". A null list counts as empty.
            return string.Join(",", (page.ProcedureList ?? new ObservableCollection<UpdateProcedure>()).Select(p => p.ProcedureIndex + (p.Active ? "+" : "-")));
        }

        /// <summary>A database procedure started as the program starts it: the procedures page's
        /// scan finds the unit's software, the page lists what it enables, the procedure is chosen
        /// and Next opens the update window through the shell.</summary>
        private static Job FromProceduresPage(ControllerPort unit, int key)
        {
            // The whole start runs under ProgramLock because the page's scan and list read the
            // global selector and reader set here.
            lock (ProgramLock)
            {
                GlobalObjects.comObjectSelector = new ControllerComObjectSelector(unit);
                GlobalObjects.dbReader = new DatabaseReader(Database.Value, "");
                var machine = new CStateMachine(Log);
                SoftwareIDDeterminator scanner = Scanner();
                var page = new ProceduresViewModel(machine, scanner);
                var job = new Job { Unit = unit };
                job.Shell = new ShellWindowViewModel(machine, new ArgsParser(new[] { "updater" }), new PageRepository(machine, scanner, page));
                // The handler wraps the update window as soon as the shell switches to one, which
                // is how the job gets its Run.
                job.Shell.PropertyChanged += (sender, e) =>
                {
                    if (job.Shell.CurrentWindowViewModel is UpdateWindowViewModel window)
                    {
                        job.Run = new UpdateWindowRun(window, unit);
                    }
                };
                ((MainWindowViewModel)job.Shell.CurrentWindowViewModel).ChangePageCommandWithString.Execute("ProceduresViewModel");
                // Selecting is only possible once the scan has found the unit and marked this
                // procedure active.
                Wait.Until(() => Listed(page).Contains(key + "+"));
                page.SelectedProcedure = page.ProcedureList.Single(p => p.ProcedureIndex == key);
                page.NextCommand.Execute(null);
                return job;
            }
        }

        private static string[] SheetValues(string path, string sheet)
        {
            using (var book = new XLWorkbook(path))
            {
                // The first row holds column names and is skipped. The value is the second column,
                // read as text.
                return book.Worksheet(sheet).RowsUsed().Skip(1).Select(r => r.Cell(2).GetString()).ToArray();
            }
        }

        /// <summary>The update window runs below, all at once on first use (their waits overlap), each
        /// test then checking its own; builders share ProgramLock with Load.</summary>
        private static readonly Lazy<Dictionary<string, Job[]>> Runs = new Lazy<Dictionary<string, Job[]>>(() =>
        {
            // Every builder runs in turn here, then Run starts and waits for all of their jobs at
            // once. Any test that calls Ran therefore pays for all the runs, and the later tests
            // find them finished.
            var builders = new Func<Job[]>[] { RamMonitorJobs, PggJobs, OutdoorJobs, FlashAndNvmJobs, EepromFlashJobs, SoftwareEepromJobs,
                BackupJobs, VerifyOnlyJobs, ErrorJobs, DownloadJobs };
            // The builder's method name is the key that Ran looks up.
            var runs = builders.ToDictionary(b => b.Method.Name, b => b());
            Run(runs.Values.SelectMany(jobs => jobs).ToArray());
            return runs;
        });

        private static Job[] Ran(Func<Job[]> builder)
        {
            return Runs.Value[builder.Method.Name];
        }

        private static readonly EProtocolType[] RamMonitorVariants = { EProtocolType.EEpromIndoorType2, EProtocolType.EEpromIndoor_UCMD,
            EProtocolType.EEpromIndoor_ACMD, EProtocolType.EEpromUIType1, EProtocolType.EEpromMiniVRV };

        private static Job[] RamMonitorJobs()
        {
            string file = TempFile(".dat", EepromText(EepromRuns));
            // Each protocol gets its own unit. 0x400 is set to 0x00 so that an init is visible in
            // that byte.
            return RamMonitorVariants.Select((protocol, i) =>
            {
                var unit = new RamMonitorNordaviaController();
                unit.Eeprom[0x400] = 0x00;
                var procedure = Procedure(E_UpdateType.EEPROM_Only, protocol);
                lock (ProgramLock)
                {
                    // Only the first variant, EEpromIndoorType2, is loaded with init.
                    EngineeringPage(init: i == 0);
                    return Load(unit, procedure, f => f.loadProcedureDataFromFiles(procedure, Log, null, file));
                }
            }).ToArray();
        }

        [Fact]
        public void RamMonitorEepromVariantsFromFilesWriteInitAndVerify()
        {
            foreach (var (job, protocol) in Ran(RamMonitorJobs).Zip(RamMonitorVariants, (j, p) => (j, p)))
            {
                var unit = (RamMonitorNordaviaController)job.Unit;
                // MiniVRV stores each byte at twice its address, so run byte i of 0x10 is checked
                // at (0x10 + i) * 2.
                int scale = protocol == EProtocolType.EEpromMiniVRV ? 2 : 1;
                AssertRan(job, EUpdateStep.EEPROM_DETECTPOWER, EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_VERIFY);
                foreach (var run in EepromRuns)
                {
                    for (int i = 0; i < run.Value.Length; i++)
                    {
                        Assert.Equal(run.Value[i], unit.Eeprom[(run.Key + i) * scale]);
                    }
                }
                // Init only where asked; U command, short A, or the long A that the others default to.
                bool u = protocol == EProtocolType.EEpromIndoor_UCMD, shortA = protocol == EProtocolType.EEpromIndoor_ACMD;
                // Traced per variant. Type2 is the only one with 0x400 at 0xFF. UCMD leaves the
                // unit suspended without checker mode or long A. ACMD uses checker mode with a
                // short A. UIType1, MiniVRV and Type2 get checker mode with long A.
                Assert.Equal((protocol == EProtocolType.EEpromIndoorType2 ? 0xFF : 0x00, u, !u, !u && !shortA),
                    ((int)unit.Eeprom[0x400], unit.Suspended, unit.CheckerMode, unit.LongA));
            }
        }

        private static Job[] PggJobs()
        {
            string file = TempFile(".dat", EepromText(EepromRuns));
            // The plain variant is loaded without init. The REBOOT variant is loaded with
            // powerOffOn and init.
            return new[] { EProtocolType.PGG12B068_EEPROM, EProtocolType.PGG12B068_EEPROM_REBOOT }.Select(protocol =>
            {
                var unit = new PGG12B068UnitController();
                unit.Eeprom[0x400] = 0x00;
                bool reboot = protocol == EProtocolType.PGG12B068_EEPROM_REBOOT;
                var procedure = Procedure(E_UpdateType.EEPROM_Only, protocol, powerOffOn: reboot);
                lock (ProgramLock)
                {
                    EngineeringPage(init: reboot);
                    return Load(unit, procedure, f => f.loadProcedureDataFromFiles(procedure, Log, null, file));
                }
            }).ToArray();
        }

        [Fact]
        public void PGG12B068EepromWritesAndVerifiesAndItsRebootVariantInitsAndVerifiesAfterPowerOffOn()
        {
            var jobs = Ran(PggJobs);
            AssertRan(jobs[0], EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_VERIFY);
            // The REBOOT run verifies twice, once after writing and again after init and the power
            // cycle.
            AssertRan(jobs[1], EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_VERIFY, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_VERIFY);
            foreach (var job in jobs)
            {
                var unit = (PGG12B068UnitController)job.Unit;
                Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, unit.Eeprom.Skip(0x10).Take(4));
                Assert.Equal(new byte[] { 0xA5, 0x5A }, unit.Eeprom.Skip(0x100).Take(2));
                Assert.True(unit.Pgg.CheckerMode);
            }
            // Only the REBOOT unit's 0x400 goes from 0x00 to 0xFF, because only it was loaded with
            // init.
            Assert.Equal(new byte[] { 0x00, 0xFF }, jobs.Select(j => ((PGG12B068UnitController)j.Unit).Eeprom[0x400]).ToArray());
        }

        [Fact]
        public void PGG12B068EepromReadsTheAskedBlockAfterTheUnitAnswersBusy()
        {
            var unit = new PGG12B068UnitController();
            unit.Eeprom[0x10] = 0x11;
            // The updater is built directly from the factory, without a window, so that one
            // buffered read can be checked on its own.
            var updater = (CUpdaterEeprom)new UpdateProcedureFactory().CreateUpdater(EProtocolType.PGG12B068_EEPROM,
                new ControllerComObjectSelector(unit).getCommObject(Log), Log, null);
            Assert.Equal(E_RESULT.OK, updater.Init());
            // The stand-in answers each block read busy once.
            updater.GetSmartBuffer().getValue(0x10, out byte value);
            // The read still returns the stored 0x11 although the first answer to the block read
            // was busy.
            Assert.Equal(0x11, value);
        }

        private static Job[] OutdoorJobs()
        {
            // Outdoor addresses are three characters, each one address byte: "010" is 0x303130.
            string book = Workbook(new object[] { "Address", "Value" }, new object[] { "010", "11" }, new object[] { "011", "22" },
                new object[] { "100", "A5" });
            // The zeroed array is large enough for the highest converted address, 0x313030 from
            // "100".
            var unit = new RamMonitorShigaController { Eeprom = Enumerable.Repeat((byte)0x00, 0x320000).ToArray() };
            var procedure = Procedure(E_UpdateType.EEPROM_Only, EProtocolType.EEpromOutdoor);
            lock (ProgramLock)
            {
                EngineeringPage(init: true);
                return new[] { Load(unit, procedure, f => f.loadProcedureDataFromFiles(procedure, Log, null, book)) };
            }
        }

        [Fact]
        public void OutdoorEepromFromWorkbookWritesInitsAndVerifies()
        {
            Job job = Ran(OutdoorJobs)[0];
            var unit = (RamMonitorShigaController)job.Unit;
            AssertRan(job, EUpdateStep.EEPROM_DETECTPOWER, EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_VERIFY);
            // 0x303132 ("012") is not in the workbook, yet it reads 0xFF instead of its starting
            // 0x00. That byte comes from the init.
            Assert.Equal(new byte[] { 0x11, 0x22, 0xFF }, new[] { unit.Eeprom[0x303130], unit.Eeprom[0x303131], unit.Eeprom[0x303132] });
            Assert.Equal(0xA5, unit.Eeprom[0x313030]);
        }

        private static Job[] FlashAndNvmJobs()
        {
            // Flash rows are (address, hex value), ending inside a word; the bank's other bytes are
            // read first and kept, and old bytes under the new ones are not programmed again.
            string flashBook = Workbook(new object[] { "Address", "Value" }, new object[] { 4.0, "01" }, new object[] { 5.0, "02" },
                new object[] { 6.0, "03" });
            string nvmBook = Workbook(new object[] { "Address", "Value" }, new object[] { 16.0, "C1" }, new object[] { 17.0, "C2" });
            var flashUnit = new RamMonitorNordaviaController();
            // Flash[1] is the bank written. 0x20 and 7 hold values the workbook does not cover,
            // and 5 holds 0x00 where the workbook puts 0x02.
            flashUnit.Flash[1][0x20] = 0x42;
            flashUnit.Flash[1][5] = 0x00;
            flashUnit.Flash[1][7] = 0x77;
            var nvmUnit = new RamMonitorNordaviaController();
            // 0x100 starts at 0x00 and is expected back as 0xFF after the init this NVM job is
            // loaded with.
            nvmUnit.Nvm[0x100] = 0x00;
            var flash = Procedure(E_UpdateType.FLASH_Only, flash: EProtocolType.Flash);
            var nvm = Procedure(E_UpdateType.NVM_ONLY, nvm: EProtocolType.NVM);
            lock (ProgramLock)
            {
                EngineeringPage(init: true);
                return new[]
                {
                    // The bank given to the load picks the addresses and the bank written.
                    Load(flashUnit, flash, f => f.loadProcedureDataFromFiles(flash, Log, null, null, null, flashBook, null, null, null, FlashBank.BankB)),
                    Load(nvmUnit, nvm, f => f.loadProcedureDataFromFiles(nvm, Log, null, null, null, null, null, nvmBook)),
                };
            }
        }

        [Fact]
        public void FlashInAChosenBankAndNvmThroughTheRamMonitorFromWorkbooks()
        {
            var jobs = Ran(FlashAndNvmJobs);
            var flashUnit = (RamMonitorNordaviaController)jobs[0].Unit;
            var nvmUnit = (RamMonitorNordaviaController)jobs[1].Unit;
            AssertRan(jobs[0], EUpdateStep.FLASH_DETECTPOWER, EUpdateStep.FLASH_UPDATE, EUpdateStep.FLASH_INITVERIFY, EUpdateStep.FLASH_VERIFY);
            AssertRan(jobs[1], EUpdateStep.NVM_DETECTPOWER, EUpdateStep.NVM_UPDATE, EUpdateStep.NVM_VERIFY);
            // The expected bank: 0xFF everywhere, the workbook's 1, 2, 3 at 4..6, and 0x77 at 7
            // and 0x42 at 0x20 kept from the read-back.
            byte[] bank = Enumerable.Repeat((byte)0xFF, flashUnit.Flash[1].Length).ToArray();
            new byte[] { 1, 2, 3, 0x77 }.CopyTo(bank, 4);
            bank[0x20] = 0x42;
            Assert.Equal(bank, flashUnit.Flash[1]);
            // Flash[0], the bank not chosen, stays untouched at 0xFF.
            Assert.All(flashUnit.Flash[0], b => Assert.Equal(0xFF, b));
            Assert.Equal(new byte[] { 0xC1, 0xC2 }, nvmUnit.Nvm.Skip(16).Take(2));
            Assert.Equal(0xFF, nvmUnit.Nvm[0x100]);
        }

        private static Job[] EepromFlashJobs()
        {
            string eeprom = TempFile(".dat", EepromText(EepromRuns));
            // No bank is given, so nothing is read back: the word at 8 is written blank but for these bytes.
            string flashBook = Workbook(new object[] { "Address", "Value" }, new object[] { 9.0, "0B" },
                new object[] { 10.0, "0C" }, new object[] { 11.0, "0D" });
            var procedure = Procedure(E_UpdateType.EEPROM_FLASH, EProtocolType.EEpromIndoorType2, EProtocolType.Flash);
            lock (ProgramLock)
            {
                EngineeringPage(init: false);
                // The bank is set on the holder through choose, not passed to the load.
                return new[] { Load(new RamMonitorNordaviaController(), procedure, f => f.loadProcedureDataFromFiles(procedure, Log, null, eeprom, null, flashBook),
                    holder => holder.ChosenFlashBank = FlashBank.BankB) };
            }
        }

        [Fact]
        public void EepromWithFlashWritesBothInOneStepAndVerifiesBoth()
        {
            Job job = Ran(EepromFlashJobs)[0];
            var unit = (RamMonitorNordaviaController)job.Unit;
            // EEPROM and flash go through one combined update step and one combined verify step.
            AssertRan(job, EUpdateStep.EEPROM_DETECTPOWER, EUpdateStep.EEPROM_FLASH_UPDATE, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_FLASH_VERIFY);
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, unit.Eeprom.Skip(0x10).Take(4));
            // Byte 8 comes out 0xFF because nothing was read back before the word was written.
            Assert.Equal(new byte[] { 0xFF, 0x0B, 0x0C, 0x0D }, unit.Flash[1].Skip(8).Take(4));
        }

        /// <summary>One S2 record: 16 bytes at 0x0F0000.</summary>
        private static readonly byte[] Program = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

        private static Job[] SoftwareEepromJobs()
        {
            // An S2 record: 0x14 = 20 = 3 address bytes + 16 data bytes + 1 checksum byte. The
            // checksum is the ones' complement of the low byte of the sum of count, address and
            // data bytes; of the address bytes only 0x0F is nonzero. The S8 record ends the file.
            string srec = TempFile(".mot", "S214" + "0F0000" + string.Concat(Program.Select(b => b.ToString("X2")))
                + ((byte)~(0x14 + 0x0F + Program.Sum(b => b))).ToString("X2") + "\r\nS804000000FB\r\n");
            string eeprom = TempFile(".dat", EepromText(EepromRuns));
            var procedure = Procedure(E_UpdateType.SW_EEPROM, EProtocolType.EEpromIndoorType2, sw: EProtocolType.Renesas, cpu: "M16");
            lock (ProgramLock)
            {
                EngineeringPage(init: false);
                // The combined controller serves the boot loader for the software and the RAM
                // monitor for the EEPROM.
                return new[] { Load(new BootAndRamMonitorController(new RenesasM16Controller()), procedure,
                    f => f.loadProcedureDataFromFiles(procedure, Log, srec, eeprom)) };
            }
        }

        [Fact]
        public void SoftwareThroughTheBootLoaderThenEepromThroughTheRamMonitor()
        {
            Job job = Ran(SoftwareEepromJobs)[0];
            var unit = (BootAndRamMonitorController)job.Unit;
            AssertRan(job, EUpdateStep.SW_UPDATEVERIFY, EUpdateStep.EEPROM_DETECTPOWER, EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_VERIFY);
            // The record's address 0x0F0000 is the start of M16's first map row, and the program
            // is found at the first 16 bytes of the boot controller's Flash.
            Assert.Equal(Program, ((RenesasM16Controller)unit.Boot).Flash.Take(16));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, unit.Monitor.Eeprom.Skip(0x10).Take(4));
        }

        private static Job[] BackupJobs()
        {
            var unit = new RamMonitorNordaviaController();
            // 0x10 = 0xAA matches the ID that procedure 1 compares. 0x5B 0x5C at 0x20 is C under
            // the old map. 0x77 at 0x40 is K.
            unit.Eeprom[0x10] = 0xAA;
            unit.Eeprom[0x20] = 0x5B;
            unit.Eeprom[0x21] = 0x5C;
            unit.Eeprom[0x40] = 0x77;
            return new[] { FromProceduresPage(unit, 1) };
        }

        [Fact]
        public void DatabaseProcedureChecksCompatibilityBacksUpAndRestoresSettingsOrFindsNoDataToWrite()
        {
            Job update = Ran(BackupJobs)[0];
            var unit = (RamMonitorNordaviaController)update.Unit;
            AssertRan(update, EUpdateStep.EEPROM_COMPAT, EUpdateStep.EEPROM_DETECTPOWER, EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_VERIFY);
            // C is moved from 0x20 to 0x30, K keeps 0x77 instead of the file's 0x00, and the
            // file's 0x12 0x34 lands at 0x60.
            Assert.Equal(new byte[] { 0xAA, 0x5B, 0x5C, 0x77, 0x12, 0x34 }, new[] { 0x10, 0x30, 0x31, 0x40, 0x60, 0x61 }.Select(a => unit.Eeprom[a]));
            // The shell returns to the main window after the run, and the second job needs the
            // shell's pages free again.
            Wait.Until(() => update.Shell.CurrentWindowViewModel is MainWindowViewModel);

            // A new program run, with the step flags that StepActionRepository keeps cleared (a flash
            // run above leaves "flash needed" set, and then no EEPROM data counts as written).
            foreach (var flag in typeof(StepActionRepository).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
            {
                // Every non-public static field of StepActionRepository is set to false, so all of
                // them have to be bools.
                flag.SetValue(null, false);
            }
            var idle = new RamMonitorNordaviaController();
            // Procedure 2's file holds only K, which stays on the unit, so no data is left to
            // write.
            Job nothing = FromProceduresPage(idle, 2);
            Run(nothing);
            // All that procedure 2 holds is kept on the unit: no data written, the rest skipped.
            Assert.Equal(new[] { Status.Finished, Status.Finished, Status.NoDataWritten, Status.Skipped, Status.Skipped },
                nothing.Run.Steps.Skip(1).Take(5).Select(s => s.Status).ToArray());
            // Nothing at all was written to this unit.
            Assert.All(idle.Eeprom, b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void ProceduresPageListsAModelsProceduresWithNoDeviceAndTheDevicesWithOne()
        {
            SoftwareIDDeterminator scanner;
            ProceduresViewModel page;
            lock (ProgramLock)
            {
                GlobalObjects.comObjectSelector = new ControllerComObjectSelector(new RamMonitorNordaviaController());
                GlobalObjects.dbReader = new DatabaseReader(Database.Value, "");
                scanner = Scanner();
                page = new ProceduresViewModel(new CStateMachine(Log), scanner);
                page.ModelFilter = "VRV";
                // No device: the procedures of the models named so, none enabled.
                Wait.Until(() => Listed(page) == "1-,3-");
                // The unit's software: its product's procedures, whatever the model, enabled ones first.
                scanner.Start();
                // After the scan finds UnitID, the list holds product PR1's procedures 1 and 2,
                // both enabled. Procedure 3 belongs to PR2 and drops out.
                Wait.Until(() => Listed(page) == "1+,2+");
                // A database that can't be read: nothing is listed.
                GlobalObjects.dbReader = new DatabaseReader(TestDatabase.Create(TempFile(".db"), new object[] { "DROP TABLE updateProcedures" }), "");
                // Changing the filter makes the page query again, now against a database without
                // updateProcedures.
                page.ModelFilter = "X";
                Wait.Until(() => Listed(page) == "");
            }
        }

        private static Job[] VerifyOnlyJobs()
        {
            string file = TempFile(".dat", EepromText(EepromRuns));
            return new[] { 0x44, 0x45 }.Select(last =>
            {
                var unit = new RamMonitorNordaviaController();
                // Both units match the file except the last of the four bytes at 0x10: 0x44
                // matches and 0x45 does not.
                new byte[] { 0x11, 0x22, 0x33, (byte)last }.CopyTo(unit.Eeprom, 0x10);
                new byte[] { 0xA5, 0x5A }.CopyTo(unit.Eeprom, 0x100);
                var procedure = Procedure(E_UpdateType.EEPROM_Only, EProtocolType.EEpromIndoorType2);
                lock (ProgramLock)
                {
                    EngineeringPage(init: false);
                    // VerifyOnly leaves only a verify step between the info step and the
                    // intervention step.
                    return Load(unit, procedure, f => f.loadProcedureDataFromFiles(procedure, Log, null, file),
                        holder => holder.ChosenEepromMode = EepromMode.VerifyOnly);
                }
            }).ToArray();
        }

        [Fact]
        public void VerifyOnlyPassesOnAMatchingUnitAndAbortsOnAMismatch()
        {
            var jobs = Ran(VerifyOnlyJobs);
            Assert.Equal(new[] { EUpdateStep.USER_INFO, EUpdateStep.EEPROM_VERIFY, EUpdateStep.USER_INTERV }, jobs[0].Run.Steps.Select(s => s.UpdateStepType).ToArray());
            Assert.Equal(new[] { Status.Finished, Status.Failure }, jobs.Select(j => j.Run.Steps[1].Status).ToArray());
            // The failed verify stops the run before the intervention step.
            Assert.Equal(Status.Pending, jobs[1].Run.Steps[2].Status);
            // The error handler closed the line; nothing was written.
            Assert.False(jobs[1].Unit.IsOpen);
            // The mismatching byte is still 0x45, so the verify-only run did not overwrite it.
            Assert.Equal(0x45, ((RamMonitorNordaviaController)jobs[1].Unit).Eeprom[0x13]);
        }

        private static Job[] ErrorJobs()
        {
            string file = TempFile(".dat", EepromText(EepromRuns));
            var procedure = Procedure(E_UpdateType.EEPROM_Only, EProtocolType.EEpromIndoorType2);
            Job timeOut;
            lock (ProgramLock)
            {
                EngineeringPage(init: false);
                // A Silent unit never answers, so the verify step cannot read anything.
                timeOut = Load(new RamMonitorNordaviaController { Silent = true }, procedure, f => f.loadProcedureDataFromFiles(procedure, Log, null, file),
                    holder => holder.ChosenEepromMode = EepromMode.VerifyOnly);
            }
            var other = new RamMonitorNordaviaController();
            // 0xAB differs from the 0xAA that procedure 1 expects at 0x10, so its compatibility
            // check fails.
            other.Eeprom[0x10] = 0xAB;
            // An outdoor unit whose EEPROM init stays busy past the updater's 30 polls.
            string book = Workbook(new object[] { "Address", "Value" }, new object[] { "010", "11" });
            // BusyPolls 100 keeps the unit busy past the updater's 30 polls.
            var busy = new RamMonitorShigaController { Eeprom = new byte[0x320000], BusyPolls = 100 };
            var outdoor = Procedure(E_UpdateType.EEPROM_Only, EProtocolType.EEpromOutdoor);
            Job initNeverEnds;
            lock (ProgramLock)
            {
                EngineeringPage(init: true);
                initNeverEnds = Load(busy, outdoor, f => f.loadProcedureDataFromFiles(outdoor, Log, null, book));
            }
            return new[] { timeOut, FromProceduresPage(other, 1), initNeverEnds };
        }

        [Fact]
        public void AUnitThatStopsAnsweringOrStaysBusyFailsItsStepAndAnIncompatibleUnitIsLeftAloneUntilAbort()
        {
            var jobs = Ran(ErrorJobs);
            Assert.Equal(Status.Failure, jobs[0].Run.Steps[1].Status);
            Assert.False(jobs[0].Unit.IsOpen);
            // An EEPROM init that never completes fails the update before anything is written.
            Assert.Equal(Status.Failure, jobs[2].Run.Steps.Single(s => s.UpdateStepType == EUpdateStep.EEPROM_UPDATE).Status);
            // 0x303130 holds 0xFF, not the workbook's 0x11.
            Assert.Equal(0xFF, ((RamMonitorShigaController)jobs[2].Unit).Eeprom[0x303130]);

            // The compatibility check fails again on Restart; Abort returns to the main window.
            Job incompatible = jobs[1];
            // Both presses face the same state: compatibility failed, the next step pending, and
            // only Restart and Abort offered. Restart runs the check again and it fails again;
            // Abort comes second.
            foreach (var press in new[] { incompatible.Run.Panel.RestartAction, incompatible.Run.Panel.AbortAction })
            {
                Assert.Equal(new[] { Status.CompatFailure, Status.Pending }, incompatible.Run.Steps.Skip(1).Take(2).Select(s => s.Status).ToArray());
                Assert.True(incompatible.Run.Panel.CanBeRestarted && incompatible.Run.Panel.CanBeAborted && !incompatible.Run.Panel.CanGoFurther);
                press.Execute(null);
                incompatible.Run.WaitForTheEnd();
            }
            // After Abort the compatibility step is marked Failure and the window never completes.
            Assert.Equal(Status.Failure, incompatible.Run.Steps[1].Status);
            Assert.False(incompatible.Run.Window.IsComplete);
            Wait.Until(() => incompatible.Shell.CurrentWindowViewModel is MainWindowViewModel);
            // 0x60 never receives procedure 1's 0x12, so nothing was written.
            Assert.Equal(0xFF, ((RamMonitorNordaviaController)incompatible.Unit).Eeprom[0x60]);
        }

        private static Job[] DownloadJobs()
        {
            var unit = new RamMonitorNordaviaController();
            // Under the database maps for UnitID, C is two bytes at 0x20, K one byte at 0x40 and W
            // four bytes at flash address 8. These are the bytes the download workbooks should
            // show.
            new byte[] { 0x5B, 0x5C }.CopyTo(unit.Eeprom, 0x20);
            unit.Eeprom[0x40] = 0x77;
            new byte[] { 1, 2, 3, 4 }.CopyTo(unit.Flash[1], 8);
            var nvmUnit = new RamMonitorNordaviaController();
            new byte[] { 0xD1, 0xD2 }.CopyTo(nvmUnit.Nvm, 4);
            string eepromOut = TempFile(".xlsx"), flashOut = TempFile(".xlsx"), nvmOut = TempFile(".xlsx");
            var procedure = Procedure(E_UpdateType.EEPROM_FLASH, EProtocolType.EEpromIndoorType2, EProtocolType.Flash, EProtocolType.NVM);
            lock (ProgramLock)
            {
                EngineeringPage(init: false);
                // The output paths are given to the load, and the downloaded values are written
                // into those workbooks.
                Job both = Load(unit, procedure, f => f.loadProcedureForDownloadFromDatabase(procedure, Log, UnitID, eepromOut, true, flashOut, true, null, false),
                    holder => { holder.ChosenEepromMode = EepromMode.Download; holder.ChosenFlashBank = FlashBank.BankB; });
                // NVM from the engineering page's files: the verify workbook names what to read.
                string verify = Workbook(new object[] { "Constant", "Address", "Size" }, new object[] { "N", 4.0, 2.0 });
                Job nvm = Load(nvmUnit, procedure, f => f.loadProcedureForDownloadFromFiles(procedure, Log, null, null, null, null, verify, nvmOut),
                    holder => holder.ChosenNVMMode = NVMMode.Download);
                // The NVM path is stored with the first job, so the test can read all three
                // workbooks through jobs[0].Files.
                both.Files = new[] { eepromOut, flashOut, nvmOut };
                return new[] { both, nvm };
            }
        }

        [Fact]
        public void DownloadOfEepromAndFlashFromTheDatabaseAndOfNvmFromFilesFillsWorkbooks()
        {
            var jobs = Ran(DownloadJobs);
            AssertRan(jobs[0], EUpdateStep.EEPROM_DOWNLOAD, EUpdateStep.FLASH_DOWNLOAD);
            AssertRan(jobs[1], EUpdateStep.NVM_DOWNLOAD);
            // The sheet is named "SW_" plus UnitID. The values are C's two bytes, then K.
            Assert.Equal(new[] { "5B", "5C", "77" }, SheetValues(jobs[0].Files[0], "SW_ID10203"));
            Assert.Equal(new[] { "01", "02", "03", "04" }, SheetValues(jobs[0].Files[1], "SW_ID10203"));
            // The NVM workbook, written by the second job, holds the two bytes at 4 that the
            // verify workbook names.
            Assert.Equal(new[] { "D1", "D2" }, SheetValues(jobs[0].Files[2], "SW_ID10203"));
        }
    }
}
