/*
 * Runs software updates end to end. Each test builds an updater database and S-record firmware,
 * binds the program's COM selector to a controller object, runs the program's update window until
 * it asks for the main window, and compares the controller's memory with the firmware. The theory
 * covers seven protocol kinds, each with its own memory layout, starting from a file. The other
 * test picks a procedure from the database and runs it twice; the second run finds the sum
 * matching and writes nothing. Both set GlobalObjects and CustomModeVars before the procedure is
 * loaded and the window made.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DataProtocol;
using Stubs.Controllers;
using UpdaterFacade;
using UpdaterFacade.Database;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Factory;
using UpdaterFacade.Model;
using UpdaterFacade.Updater;
using Xunit;

namespace UpdaterTests
{
    /// <summary>
    /// Software procedures, from the engineering page's S-record file or from the database, made
    /// into an UpdaterHolder and run through the program's update window, against a controller
    /// stand-in. They run apart from the other tests that set the program's globals or write its
    /// RAM-code files.
    /// </summary>
    [Collection("Settings")]
    public class SoftwareUpdateTests
    {
        /// <summary>
        /// The build output folder, where schema.sql, the kernel files, software.db and
        /// software.mot all live.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The database with the processor's program memory, one row per region, and more rows.</summary>
        private static void Database(string cpu, (uint Start, uint End)[] regions, params object[][] more)
        {
            // Each region becomes a ProductMemoryMap row for cpu, with start and end passed as
            // long. The extra statements follow the regions and run in the order given.
            string path = TestDatabase.Create(Path.Combine(Dir, "software.db"), regions
                .Select(region => new object[] { "INSERT INTO ProductMemoryMap VALUES (?, ?, ?, 1, 'CodeFlash', NULL)", cpu, (long)region.Start, (long)region.End })
                .Concat(more).ToArray());
            // Later reads, GetFilteredProcedures among them, go through this reader on the new
            // file.
            GlobalObjects.dbReader = new DatabaseReader(path, "");
        }

        /// <summary>S-records, S3 lines of 32 bytes, holding data at address.</summary>
        private static string SRecords(uint address, byte[] data)
        {
            // Lines hold up to 32 data bytes: 700 bytes give 21 full lines and one of 28 (21 × 32
            // + 28 = 700).
            var text = new StringBuilder();
            for (int i = 0; i < data.Length; i += 32)
            {
                // BitConverter gives the address in the machine's byte order; Reverse puts it most
                // significant byte first on a little-endian machine, as S-records need.
                byte[] line = BitConverter.GetBytes(address + (uint)i).Reverse().Concat(data.Skip(i).Take(32)).ToArray();
                // The count byte covers the 4 address bytes, the data and the checksum: 4 + 32 + 1
                // = 37 (0x25) for a full line.
                byte[] record = new[] { (byte)(line.Length + 1) }.Concat(line).ToArray();
                // The checksum is the ones' complement of the low byte of the sum over count,
                // address and data; the byte cast drops the higher bits of the int sum.
                text.AppendLine("S3" + BitConverter.ToString(record).Replace("-", "") + ((byte)~record.Sum(b => b)).ToString("X2"));
            }
            // An S7 termination record with start address 0; its checksum FA is the complement of
            // the count 05.
            return text + "S70500000000FA\r\n";
        }

        [Theory]
        [InlineData(EProtocolType.Renesas)]
        [InlineData(EProtocolType.Renesas_SH7046)]
        [InlineData(EProtocolType.Renesas_RX_634)]
        [InlineData(EProtocolType.Renesas_RX_66T)]
        [InlineData(EProtocolType.Toshiba)]
        [InlineData(EProtocolType.ToshibaTX03)]
        [InlineData(EProtocolType.PGG12B068_APP)]
        public void SoftwareFileEndsInTheControllersFlash(EProtocolType kind)
        {
            // The controller, its flash image and address, the regions of the processor's map,
            // and how far the S-record addresses stand from the flash addresses.
            ControllerPort controller;
            byte[] flash;
            uint start;
            long fileOffset = 0;
            // Stays 0 except for the Toshiba kinds, where the loader runs at RamStart + 0x10.
            uint loader = 0;
            (uint, uint)[] regions;
            switch (kind)
            {
                case EProtocolType.Renesas:
                    var m16 = new RenesasM16Controller(0xF0000, 0x1000, 0x800);
                    (controller, flash, start) = (m16, m16.Flash, m16.FlashStart);
                    // Two 0x800 regions, together the 0x1000 bytes from FlashStart.
                    regions = new[] { (0xF0000u, 0xF07FFu), (0xF0800u, 0xF0FFFu) };
                    break;
                case EProtocolType.Renesas_SH7046:
                    var sh = new RenesasSH7046Controller(0x1000);
                    (controller, flash, start) = (sh, sh.Flash, 0u);
                    regions = new[] { (0u, 0xFFFu) };
                    break;
                case EProtocolType.Renesas_RX_66T:
                    var rx66t = new RenesasRX66TController(0xFFFF0000, 0x10000, 0x00100000, 0x800);
                    (controller, flash, start) = (rx66t, rx66t.CodeFlash, rx66t.CodeFlashStart);
                    // One region of 0x10000 bytes, the code-flash size given to the constructor.
                    regions = new[] { (0xFFFF0000u, 0xFFFFFFFFu) };
                    break;
                case EProtocolType.Toshiba:
                case EProtocolType.ToshibaTX03:
                    var toshiba = kind == EProtocolType.Toshiba ? new ToshibaController(0, 0x80000, 0x1000, 0x400) : ToshibaController.TX03(0x80000, 0x400);
                    (controller, flash, start) = (toshiba, toshiba.Flash, toshiba.FlashStart);
                    // One row per 2 KB erase block, 256 of them.
                    regions = Enumerable.Range(0, 256).Select(i => (start + (uint)i * 0x800, start + (uint)i * 0x800 + 0x7FF)).ToArray();
                    // Added to the flash address when the file is written, so the file's addresses
                    // differ from the flash addresses by this much.
                    fileOffset = kind == EProtocolType.Toshiba ? 0xF70000 : -0x3F800000;
                    loader = toshiba.RamStart + 0x10;
                    break;
                case EProtocolType.PGG12B068_APP:
                    var pgg = new PGG12B068Controller();
                    (controller, flash, start) = (pgg, pgg.ProgramMemory, 0u);
                    regions = new[] { (0x4000u, 0x7FFFu) };
                    break;
                default:
                    var rx = new RenesasRXController("8c0C", 0xFFFF0000, 0x1000, 4);
                    (controller, flash, start) = (rx, rx.Memory, rx.Start);
                    // Four 0x1000 regions from 0xFFFF0000, one per block.
                    regions = Enumerable.Range(0, 4).Select(i => (0xFFFF0000u + (uint)i * 0x1000, 0xFFFF0FFFu + (uint)i * 0x1000)).ToArray();
                    break;
            }
            RamCodeFiles.Write(loader);
            Database("CPU", regions);
            // The program's ports are obtained through this selector, so they talk to this
            // controller.
            GlobalObjects.comObjectSelector = new ControllerComObjectSelector(controller);
            CustomModeVars.active = true;
            GlobalObjects.forcedMode = false;
            var logger = new Logger(new CLogger(m => { }, false));

            // The old software fills the map; the new one must replace it, the rest erased.
            int from = (int)(regions[0].Item1 - start), length = (int)(regions.Last().Item2 - regions[0].Item1 + 1);
            // from is the first region's offset into the flash array and length spans all regions:
            // for the M16, 0 and 0xF0FFF − 0xF0000 + 1 = 0x1000; for the PGG, 0x4000 and 0x4000.
            // Zeroing makes the old contents differ from both the new data and erased 0xFF.
            Array.Clear(flash, from, length);
            byte[] program = Enumerable.Range(0, 700).Select(i => (byte)(i * 13 + 1)).ToArray();
            byte[] expected = Enumerable.Repeat((byte)0xFF, length).ToArray();
            // The 700 bytes land at offsets 0x10 through 0x2CB, and every other byte in the range
            // must read as erased 0xFF.
            program.CopyTo(expected, 0x10);
            // The chosen kind is the only protocol given; the three others are None.
            var procedure = new UpdateProcedure("SW", 0, 0, 0, "***", "***", "***", "***", "***", "", false, "CPU", false,
                E_UpdateType.SW_Only, kind, EProtocolType.None, EProtocolType.None, EProtocolType.None, kind == EProtocolType.PGG12B068_APP, false, "", false);
            string file = Path.Combine(Dir, "software.mot");
            // The address is summed as a long and cast to uint, so a negative total wraps modulo
            // 2^32.
            File.WriteAllText(file, SRecords((uint)(regions[0].Item1 + 0x10 + fileOffset), program));
            var holder = new UpdateProcedureFactory().loadProcedureDataFromFiles(procedure, logger, file);
            var run = UpdateWindowRun.Of(holder, procedure, logger, controller).Start();
            run.WaitForTheEnd();

            Assert.True(run.Window.IsComplete);
            // Every byte of the map range is compared, so a stray write or a missed erase anywhere
            // in it fails the test.
            Assert.Equal(expected, flash.Skip(from).Take(length));
        }

        /// <summary>
        /// A configurator procedure of the database, chosen on the procedure page for a unit with
        /// older software: its firmware comes from the database, written and verified.
        /// </summary>
        [Fact]
        public void SoftwareOfADatabaseProcedureEndsInTheControllersFlash()
        {
            var pgg = new PGG12B068Controller();
            byte[] program = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 3)).ToArray();
            // The unit reports software OLD of product P, and procedure 1 updates P on the CPU to
            // NEW. That firmware's S-records hold the 300 bytes at 0x4000.
            Database("CPU", new[] { (0x4000u, 0x7FFFu) },
                new object[] { "INSERT INTO softwareIDs (SoftwareID, ProductID) VALUES ('OLD', 'P')" },
                new object[] { "INSERT INTO firmware VALUES (1, 'NEW', 'fw', ?)", SRecords(0x4000, program) },
                new object[] { "INSERT INTO memoryFiles VALUES (1, 'Eeprom', 'DAT', '[STARTOFDATA]0000,12,34[ENDOFDATA]')" },
                new object[] { "INSERT INTO updateProcedures (ProcedureKey, SoftwareID, ProductID, CPUType, UpdateType, SWProtocol, EEPROMProtocol, ConfiguratorProtocol, IsProtected) " +
                    "VALUES (1, 'NEW', 'P', 'CPU', 'SW_Only', 'PGG12B068_APP', 'PGG12B068_EEPROM', 1, 0)" });
            GlobalObjects.comObjectSelector = new ControllerComObjectSelector(pgg);
            CustomModeVars.active = false;
            GlobalObjects.forcedMode = false;
            GlobalObjects.BackupMode = true;
            var logger = new Logger(new CLogger(m => { }, false));

            // Exactly one procedure must match software OLD.
            UpdateProcedure procedure = GlobalObjects.dbReader.GetFilteredProcedures("OLD", null, false).Single();
            var run = UpdateWindowRun.Of(new UpdateProcedureFactory().loadProcedureDataFromDatabase(procedure, logger, "OLD"), procedure, logger, pgg).Start();
            run.WaitForTheEnd();

            Assert.True(run.Window.IsComplete);
            // Only the 300 written bytes at 0x4000 are compared.
            Assert.Equal(program, pgg.ProgramMemory.Skip(0x4000).Take(program.Length));

            // Once more: the unit's sum already matches, so the write is left out and the step
            // ends as "no data written".
            run = UpdateWindowRun.Of(new UpdateProcedureFactory().loadProcedureDataFromDatabase(procedure, logger, "OLD"), procedure, logger, pgg).Start();
            run.WaitForTheEnd();
            // The software update-and-verify step must end as NoDataWritten, and there is exactly
            // one such step in the list.
            Assert.Equal(UpdateStep.UpdateStepStatus.NoDataWritten, run.Steps.Single(step => step.UpdateStepType == EUpdateStep.SW_UPDATEVERIFY).Status);
        }
    }
}
