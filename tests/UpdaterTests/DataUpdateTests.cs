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
using Status = UpdaterFacade.Model.UpdateStep.UpdateStepStatus;

namespace UpdaterTests
{
    /// <summary>
    /// EEPROM, flash and NVM procedures from files and from the database, turned into steps and run
    /// as the update window runs them, against the controller stand-ins. The updaters' own waits
    /// (10 s power checks, 25 s write settling, the guided power cycle) make these slow, so the
    /// variants of one kind run side by side.
    /// </summary>
    public class DataUpdateTests
    {
        private static readonly object ProgramLock = new object();
        private static readonly Logger Log = new Logger(new CLogger(m => { }, false));

        /// <summary>One update window run: the procedure loaded and its steps built (one at a time, as
        /// they share the program's globals), then each step's actions in order.</summary>
        private class Job
        {
            public ControllerPort Unit;
            public UpdaterHolder Holder;
            public UpdateProcedure Procedure;
            public ObservableCollection<UpdateStep> Steps;
            public Exception Error;
        }

        private static Job Load(ControllerPort unit, UpdateProcedure procedure, Func<UpdateProcedureFactory, UpdaterHolder> load,
            Action<UpdaterHolder> choose = null)
        {
            lock (ProgramLock)
            {
                GlobalObjects.comObjectSelector = new ControllerComObjectSelector(unit);
                var job = new Job { Unit = unit, Procedure = procedure, Holder = load(new UpdateProcedureFactory()) };
                choose?.Invoke(job.Holder);
                job.Steps = new UpdateStepFactory(Log).GetListOfUpdateStep(job.Holder, procedure);
                return job;
            }
        }

        /// <summary>Runs the jobs' steps, each job on its own thread, as UpdateWindowViewModel goes
        /// through them: skipped steps are passed over, a failing step calls its error handler and
        /// ends the run, NoDataWritten skips what HandleNoDataWritten marks.</summary>
        private static void Run(params Job[] jobs)
        {
            var threads = jobs.Select(job => new Thread(() =>
            {
                try { RunSteps(job); } catch (Exception e) { job.Error = e; }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            foreach (Job job in jobs)
            {
                Assert.Null(job.Error);
            }
        }

        private static void RunSteps(Job job)
        {
            var steps = job.Steps;
            for (int i = 0; i < steps.Count; i++)
            {
                UpdateStep step = steps[i];
                if (step.Status == Status.Skipped)
                {
                    continue;
                }
                if (step.UpdateStepType == EUpdateStep.EEPROM_INITVERIFY || step.UpdateStepType == EUpdateStep.FLASH_INITVERIFY)
                {
                    PowerCycle(job.Unit);
                }
                step.Status = Status.InProgress;
                try
                {
                    foreach (StepActionCallback action in step.StepActions)
                    {
                        action.Invoke();
                    }
                    step.Status = Status.Finished;
                }
                catch (Exception e)
                {
                    step.ErrorActionHandler.Invoke();
                    E_RESULT result = (e as AbortException)?.rsltVal ?? E_RESULT.FALSE;
                    step.Status = result == E_RESULT.NO_DATA_WRITTEN ? Status.NoDataWritten
                        : result == E_RESULT.COMPAT_FAILED ? Status.CompatFailure : Status.Failure;
                    if (step.Status != Status.NoDataWritten)
                    {
                        return;
                    }
                    var list = steps;
                    new UpdateStepFactory(Log).HandleNoDataWritten(ref list, i + 1);
                }
            }
        }

        /// <summary>Two seconds into the step the technician switches the unit off for 12.5 s (the
        /// updater enforces 10 s off).</summary>
        private static void PowerCycle(ControllerPort unit)
        {
            new Thread(() =>
            {
                Thread.Sleep(2000);
                unit.Silent = true;
                Thread.Sleep(12500);
                unit.Silent = false;
            }).Start();
        }

        private static void AssertRan(Job job, params EUpdateStep[] types)
        {
            Assert.Equal(types, job.Steps.Where(s => s.Status == Status.Finished && s.StepActions.Count > 0).Select(s => s.UpdateStepType).ToArray());
        }

        private static UpdateProcedure Procedure(E_UpdateType type, EProtocolType eeprom = EProtocolType.None, EProtocolType flash = EProtocolType.None,
            EProtocolType nvm = EProtocolType.None, EProtocolType sw = EProtocolType.None, int key = 0, string cpu = "CPU1", bool powerOffOn = false)
        {
            return new UpdateProcedure("P" + key, key, 0, 0, "SW" + key, "", "", "", "", "", false, cpu, true, type, sw, eeprom, flash, nvm,
                sw == EProtocolType.PGG12B068_APP, powerOffOn, "PR1", false);
        }

        /// <summary>EEPROM text as the DAT/DUI parsers read it: one line per run, "AAAA,DD,...".</summary>
        private static string EepromText(IDictionary<int, byte[]> runs)
        {
            return "[start of data]\r\n" + string.Join("\r\n", runs.Select(r => r.Key.ToString("X4") + "," +
                string.Join(",", r.Value.Select(b => b.ToString("X2"))))) + "\r\n[end of data]\r\n";
        }

        private static string TempFile(string ext, string text = null)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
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
                        sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
                    }
                }
                book.SaveAs(path);
            }
            return path;
        }

        private static void EngineeringPage(bool init)
        {
            CustomModeVars.active = true;
            GlobalObjects.forcedMode = false;
            GlobalObjects.BackupMode = false;
            GlobalObjects.eepromInitialization = init;
            GlobalObjects.nvmInitialization = init;
        }

        private static readonly Dictionary<int, byte[]> EepromRuns = new Dictionary<int, byte[]>
        {
            { 0x0010, new byte[] { 0x11, 0x22, 0x33, 0x44 } },
            { 0x0100, new byte[] { 0xA5, 0x5A } },
        };

        [Fact]
        public void RamMonitorEepromVariantsFromFilesWriteInitAndVerify()
        {
            var variants = new[] { EProtocolType.EEpromIndoorType2, EProtocolType.EEpromIndoor_UCMD, EProtocolType.EEpromIndoor_ACMD,
                EProtocolType.EEpromUIType1, EProtocolType.EEpromMiniVRV };
            string file = TempFile(".dat", EepromText(EepromRuns));
            var jobs = variants.Select((protocol, i) =>
            {
                var unit = new RamMonitorNordaviaController();
                unit.Eeprom[0x400] = 0x00;
                lock (ProgramLock)
                {
                    EngineeringPage(init: i == 0);
                    return Load(unit, Procedure(E_UpdateType.EEPROM_Only, protocol),
                        f => f.loadProcedureDataFromFiles(Procedure(E_UpdateType.EEPROM_Only, protocol), Log, null, file));
                }
            }).ToArray();
            Run(jobs);

            foreach (var (job, protocol) in jobs.Zip(variants, (j, p) => (j, p)))
            {
                var unit = (RamMonitorNordaviaController)job.Unit;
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
                Assert.Equal((protocol == EProtocolType.EEpromIndoorType2 ? 0xFF : 0x00, u, !u, !u && !shortA),
                    ((int)unit.Eeprom[0x400], unit.Suspended, unit.CheckerMode, unit.LongA));
            }
        }
    
        [Fact]
        public void PGG12B068EepromWritesAndVerifiesAndItsRebootVariantInitsAndVerifiesAfterPowerOffOn()
        {
            string file = TempFile(".dat", EepromText(EepromRuns));
            var jobs = new[] { EProtocolType.PGG12B068_EEPROM, EProtocolType.PGG12B068_EEPROM_REBOOT }.Select(protocol =>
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
            Run(jobs);

            AssertRan(jobs[0], EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_VERIFY);
            AssertRan(jobs[1], EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_VERIFY, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_VERIFY);
            foreach (var job in jobs)
            {
                var unit = (PGG12B068UnitController)job.Unit;
                Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, unit.Eeprom.Skip(0x10).Take(4));
                Assert.Equal(new byte[] { 0xA5, 0x5A }, unit.Eeprom.Skip(0x100).Take(2));
                Assert.True(unit.Pgg.CheckerMode);
            }
            Assert.Equal((0x00, 0xFF), (unit0: ((PGG12B068UnitController)jobs[0].Unit).Eeprom[0x400], unit1: ((PGG12B068UnitController)jobs[1].Unit).Eeprom[0x400]));
        }

        [Fact]
        public void OutdoorEepromFromWorkbookWritesInitsAndVerifies()
        {
            // Outdoor addresses are three characters, each one address byte: "010" is 0x303130.
            string book = Workbook(new object[] { "Address", "Value" }, new object[] { "010", "11" }, new object[] { "011", "22" },
                new object[] { "100", "A5" });
            var unit = new RamMonitorShigaController { Eeprom = Enumerable.Repeat((byte)0x00, 0x320000).ToArray() };
            var procedure = Procedure(E_UpdateType.EEPROM_Only, EProtocolType.EEpromOutdoor);
            Job job;
            lock (ProgramLock)
            {
                EngineeringPage(init: true);
                job = Load(unit, procedure, f => f.loadProcedureDataFromFiles(procedure, Log, null, book));
            }
            Run(job);

            AssertRan(job, EUpdateStep.EEPROM_DETECTPOWER, EUpdateStep.EEPROM_UPDATE, EUpdateStep.EEPROM_INITVERIFY, EUpdateStep.EEPROM_VERIFY);
            Assert.Equal(new byte[] { 0x11, 0x22, 0xFF }, new[] { unit.Eeprom[0x303130], unit.Eeprom[0x303131], unit.Eeprom[0x303132] });
            Assert.Equal(0xA5, unit.Eeprom[0x313030]);
        }
    }
}
