/*
 * Tests of the updater facade that need no connected controller. The parsers read files written to
 * a temporary directory that is unique to each test instance. CParsedData block editing,
 * SmartBuffer caching and ArgsParser command lines are checked directly. The step-list helpers
 * build an UpdaterHolder and an UpdateProcedure from an update type's numeric value and a mode
 * letter, and set the global BackupMode and CustomModeVars flags that Dispose resets. The
 * ComSelector tests drive its thread with a scripted port checker and record each new ComPort
 * until every scripted list has been scanned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DataProtocol;
using DataProtocol.Exceptions;
using DataProtocol.Protocol;
using UpdaterFacade;
using UpdaterFacade.Database;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using UpdaterFacade.Parser;
using UpdaterFacade.Updater;
using Xunit;

namespace UpdaterTests
{
    /// <summary>
    /// The facade's own rules with no controller: parsers on files written here, the parsed data's
    /// block rules, the command line, the step lists and the COM port selection. The step lists read
    /// GlobalObjects, so this class runs in the collection of that name.
    /// </summary>
    [Collection("GlobalObjects")]
    public class FacadeTests : IDisposable
    {
        /// <summary>
        /// The lambda discards every message, so tests print nothing; Dispose closes this logger.
        /// </summary>
        private readonly CLogger clog = new CLogger(m => { }, false);
        /// <summary>
        /// Assigned in the constructor because a C# field initializer cannot read another instance
        /// field such as clog.
        /// </summary>
        private readonly Logger log;
        /// <summary>
        /// The "N" Guid format gives 32 hex digits without hyphens, so each test instance gets its
        /// own directory and tests cannot collide on file names.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "facade-" + Guid.NewGuid().ToString("N"));
        private readonly UpdateProcedureFactory files = new UpdateProcedureFactory();

        public FacadeTests()
        {
            log = new Logger(clog);
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Steps sets these globals; putting them back keeps one test's mode from leaking into
            // the next test of the GlobalObjects collection.
            GlobalObjects.BackupMode = false;
            CustomModeVars.active = false;
            CustomModeVars.noComp = false;
            clog.close();
            // A recursive delete removes every file that Write created.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each string becomes one line of the file; the returned full path feeds the factory's
        /// parse calls.
        /// </summary>
        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string Blocks(CParsedData data)
        {
            // Each block is shown as its start address in uppercase hex without leading zeros,
            // then its bytes, e.g. a block at 0x1000 holding AA BB gives "1000:AA-BB"; blocks are
            // joined by " | " in list order.
            return string.Join(" | ", data.Data.Select(b => b.Item1.ToString("X") + ":" + BitConverter.ToString(b.Item2.ToArray())));
        }

        private static CParsedData Data(params Tuple<uint, byte[]>[] blocks)
        {
            // Converts each byte array to the List<byte> that CParsedData holds for every block.
            return new CParsedData(blocks.Select(b => Tuple.Create(b.Item1, b.Item2.ToList())).ToList());
        }

        // ---- Parsers ----

        [Fact]
        public void MotorolaFileJoinsContiguousRecordsAndStopsAtTheEndRecord()
        {
            // The records AA BB at 1000 and cc dd at 1002 meet end to end, so they merge; the
            // lowercase record is accepted. The S2 record at 20000 and the S3 record at 20002 also
            // join across record types. Each count byte covers address, data and checksum, e.g. 05
            // = 2 + 2 + 1 for an S1 record. The S1 record after the S9 end record is never read.
            string path = Write("sw.mot",
                "S00600004844521B",
                "S1051000AABB85",
                "s1051002ccdd3f",
                "S206020000EEFF0A",
                "S307000200021122C1",
                "S9030000FC",
                "S1051100999999B7");

            CParsedData data = files.GetParsedDataSoftwareFromFile(path, EProtocolType.Renesas);

            Assert.Equal("1000:AA-BB-CC-DD | 20000:EE-FF-11-22", Blocks(data));
        }

        [Fact]
        public void MotorolaRejectsMalformedInput()
        {
            // Parse takes the record text itself rather than a path, and the records need no
            // separators between them.
            var parser = new CParseMotorola();
            CParsedData data;

            // The first character is not S, so the parser does not take the input as S-records at
            // all.
            Assert.Equal(E_RESULT.NO_MOTOROLA_FORMAT, parser.Parse("X1051000AABB00", out data));
            // A record whose length disagrees with its count stops parsing; earlier blocks stay.
            Assert.Equal(E_RESULT.FALSE, parser.Parse("S1051000AABB85S1061002CCDD00", out data));
            // The out data still holds the block parsed before the bad record.
            Assert.Equal("1000:AA-BB", Blocks(data));
            // An S followed by a character that is not a record type gives a parse error instead
            // of FALSE.
            Assert.Equal(E_RESULT.SREC_PARSE_ERROR, parser.Parse("S1051000AABB85SX", out data));
            // A byte changed in transit (BB to BC) no longer adds up with the checksum.
            Assert.Equal(E_RESULT.INCORRECT_CHECKSUM, parser.Parse("S1051000AABC85S9030000FC", out data));
            // No data: an end record makes it OK, reaching the end without one does not.
            Assert.Equal(E_RESULT.FALSE, parser.Parse("S00600004844521B", out data));
            Assert.Equal(E_RESULT.OK, parser.Parse("S00600004844521BS9030000FC", out data));

            // A missing file surfaces as an exception from the factory, not as a result code.
            Assert.Throws<FileNotFoundException>(() => files.GetParsedDataSoftwareFromFile(Path.Combine(dir, "none.mot"), EProtocolType.Renesas));
            // The length mismatch that Parse reports as FALSE becomes a ParseFileException when it
            // comes through the factory.
            Assert.Throws<ParseFileException>(() => files.GetParsedDataSoftwareFromFile(Write("bad.mot", "S1061002CCDD00"), EProtocolType.Toshiba));
        }

        [Fact]
        public void DatFileSplitsBlocksAtGapsAndAddressJumpsInEverySection()
        {
            // Only lines between the section markers count; the dash lines and the text between
            // sections are skipped. Each line is a hex address followed by hex bytes. "--" leaves
            // a gap at 0x05, which ends the first block after 04 and starts a new one at 0x06.
            // Address 0x10 jumps past 0x07, so it opens a third block, and the second section adds
            // 0x100. The lowercase aa is accepted.
            string path = Write("ee.dat",
                "[STARTOFDATA]", "----",
                "0000,00,01,02,03",
                "0004,04,--,06",
                "0010,10,11",
                "----", "[ENDOFDATA]",
                "comment",
                "[STARTOFDATA]", "0100,aa", "[ENDOFDATA]");

            CParsedData data = files.GetParsedEepromDataFromFile(path, EProtocolType.EEpromIndoorType2);

            Assert.Equal("0:00-01-02-03-04 | 6:06 | 10:10-11 | 100:AA", Blocks(data));
            // A file whose only line holds both markers yields no data, and that is an error
            // rather than an empty result.
            Assert.Throws<ParseFileException>(() => files.GetParsedEepromDataFromFile(Write("empty.dat", "[STARTOFDATA][ENDOFDATA]"), EProtocolType.EEpromIndoorType2));
        }

        [Fact]
        public void DuiDropsTheTwoCheckFieldsOfEachSixteenAndShiftsTheAddress()
        {
            // Fields 7 and 15 of each 16 are the DUI's check bytes (FF here); DAT keeps them.
            Func<int, string> line = a => a.ToString("X4") + "," + string.Join(",",
                Enumerable.Range(a, 16).Select(v => (v % 16 == 7 || v % 16 == 15) ? "FF" : v.ToString("X2")));
            // Two full lines at 0x00 and 0x10; every field holds its own offset, except fields 7
            // and 15, which hold FF.
            string path = Write("ui.dat", "[STARTOFDATA]", line(0), line(0x10), "[ENDOFDATA]");
            // 14 bytes per line are kept, 28 in total. The second line's bytes start at 14 rather
            // than 0x10, so the expected data is a single block at 0.
            byte[] expected = Enumerable.Range(0, 32).Where(v => v % 16 != 7 && v % 16 != 15).Select(v => (byte)v).ToArray();

            // The same file is read as DUI data here and as DAT data on the next line; only the
            // protocol type differs.
            CParsedData dui = files.GetParsedEepromDataFromFile(path, EProtocolType.EEpromUIType1);
            CParsedData dat = files.GetParsedEepromDataFromFile(path, EProtocolType.EEpromIndoorType2);

            Assert.Equal("0:" + BitConverter.ToString(expected), Blocks(dui));
            // The DAT reading keeps all 32 fields, checks included, in one block.
            Assert.Equal(32, dat.Data.Single().Item2.Count);
        }

        // ---- CParsedData ----

        [Fact]
        public void IgnoreAddressCutsBytesOutOfTheirBlocks()
        {
            // One six-byte block at 0x100 and a one-byte block at 0x200.
            CParsedData data = Data(Tuple.Create(0x100u, new byte[] { 0, 1, 2, 3, 4, 5 }), Tuple.Create(0x200u, new byte[] { 9 }));

            // Cutting 0x101 and 0x102 splits the block in two: 0x100 keeps one byte and a new
            // block starts at 0x103.
            data.ignoreAddress(0x101, 2);
            Assert.Equal("100:00 | 103:03-04-05 | 200:09", Blocks(data));
            // Cutting 0x105 trims the last byte off the block at 0x103.
            data.ignoreAddress(0x105, 1);
            // Cutting the only byte of the block at 0x200 drops the block instead of leaving it
            // empty.
            data.ignoreAddress(0x200, 1);
            // A range that touches no block changes nothing.
            data.ignoreAddress(0x300, 4);
            Assert.Equal("100:00 | 103:03-04", Blocks(data));
        }

        [Fact]
        public void RestoreBackupAppliesMaskedSettingsThenCutsIgnoredRanges()
        {
            // Four bytes of 0x34 at 0x10 to 0x13.
            CParsedData data = Data(Tuple.Create(0x10u, new byte[] { 0x34, 0x34, 0x34, 0x34 }));
            // Worked through the expected result: at 0x10, mask 0x0F takes the low nibble from
            // 0xAB and keeps the high nibble of 0x34, (0x34 & 0xF0) | (0xAB & 0x0F) = 0x3B. At
            // 0x11 mask 0xFF gives 0xAB. At 0x12 mask 0x00 leaves 0x34. The node at 0x50 lies
            // outside every block and adds nothing.
            data.MemoryBackup = new List<SettingNode>
            {
                new SettingNode(0x10, 0xAB, 0x0F),
                new SettingNode(0x11, 0xAB, 0xFF),
                new SettingNode(0x12, 0xAB, 0x00),
                new SettingNode(0x13, 0xAB, 0xFF),
                new SettingNode(0x50, 0xAB, 0xFF)
            };
            // This entry covers 0x13, so that byte is cut after the backup wrote 0xAB into it,
            // leaving three bytes.
            data.MemoryMapIgnore = new List<MemoryMapValue> { new MemoryMapValue(0, 0x13, 0, 1, 0) };

            data.RestoreBackup();

            // The result shows the masked write happening before the cut, and no new block for
            // 0x50.
            Assert.Equal("10:3B-AB-34", Blocks(data));
        }

        [Fact]
        public void CompatibilityFailsOnTheFirstDifferingByteAndSkipsMissingAddresses()
        {
            CParsedData data = Data(Tuple.Create(0x10u, new byte[] { 1, 2 }));
            // 0x10 and 0x11 match the data; 0x99 is in no block and does not cause a failure.
            var nodes = new List<SettingNode> { new SettingNode(0x10, 1, 0), new SettingNode(0x11, 2, 0), new SettingNode(0x99, 7, 0) };

            Assert.Equal(E_RESULT.OK, data.checkCompatibility(nodes));
            // A second node for 0x11 with a different value fails the check even though the
            // earlier node for 0x11 matched; the zero third argument does not exempt the byte from
            // comparison.
            nodes.Add(new SettingNode(0x11, 3, 0));
            Assert.Equal(E_RESULT.COMPAT_FAILED, data.checkCompatibility(nodes));
        }

        [Fact]
        public void DataToVerifyLeavesOutTheAddressesNotToVerify()
        {
            CParsedData data = Data(Tuple.Create(0x10u, new byte[] { 1, 2, 3 }));
            // Without exclusions the data to verify has the same blocks as the data.
            Assert.Equal("10:01-02-03", Blocks(new CParsedData(data.GetDataToVerify())));

            // Excluding one byte at 0x11 splits the verify data into the blocks at 0x10 and 0x12.
            data.MemoryValuesNotToVerify = new List<MemoryValue> { new MemoryValue(0x11, 1) };
            Assert.Equal("10:01 | 12:03", Blocks(new CParsedData(data.GetDataToVerify())));
            // The data to write keeps them.
            Assert.Equal("10:01-02-03", Blocks(data));
        }

        // ---- SmartBuffer ----

        [Fact]
        public void SmartBufferAnswersFromTheLastReadAndReadsAgainOutsideIt()
        {
            var reads = new List<uint>();
            // Each read returns four bytes starting at the asked address, and each byte equals its
            // own address, so a returned value shows which address answered. Every address that
            // reaches the callback is recorded.
            var buffer = new SmartBuffer((uint address, out byte[] bytes) =>
            {
                reads.Add(address);
                bytes = Enumerable.Range((int)address, 4).Select(v => (byte)v).ToArray();
                return E_RESULT.OK;
            });
            byte value;

            // Traced: 0x10 reads 0x10 to 0x13; 0x13 comes from that window; 0x14 lies past it and
            // reads 0x14 to 0x17; 0x12 lies before the new window and reads again. Only the latest
            // read is held.
            foreach (uint address in new uint[] { 0x10, 0x13, 0x14, 0x12 })
            {
                Assert.Equal(E_RESULT.OK, buffer.getValue(address, out value));
                Assert.Equal((byte)address, value);
            }
            // Three reads for four lookups: only 0x13 was answered from the buffer.
            Assert.Equal(new uint[] { 0x10, 0x14, 0x12 }, reads);
        }

        [Fact]
        public void SmartBufferFailedReadsGiveTheirResultAndLeaveNothingCached()
        {
            // Each read takes the next scripted answer; a null answer stands for a timed-out read.
            var answers = new Queue<Func<byte[]>>();
            int reads = 0;
            var buffer = new SmartBuffer((uint address, out byte[] bytes) =>
            {
                reads++;
                bytes = answers.Dequeue()();
                return bytes == null ? E_RESULT.TIMEOUT : E_RESULT.OK;
            });
            answers.Enqueue(() => new byte[] { 1, 2 });
            answers.Enqueue(() => null);
            answers.Enqueue(() => new byte[0]);
            answers.Enqueue(() => { throw new DUASpecialValueException("CL"); });
            answers.Enqueue(() => new byte[] { 5 });
            byte value;

            // The first read returns two bytes for addresses 0 and 1.
            Assert.Equal(E_RESULT.OK, buffer.getValue(0, out value));
            // Address 8 is outside the two-byte window, so it reads again; the TIMEOUT comes back
            // as is and value is 0.
            Assert.Equal(E_RESULT.TIMEOUT, buffer.getValue(8, out value));
            Assert.Equal(0, value);
            // Address 1 was in the first window, yet it is read again because the failed read left
            // nothing cached; an empty OK answer gives FALSE.
            Assert.Equal(E_RESULT.FALSE, buffer.getValue(1, out value));
            // An exception from the read callback reaches the caller unchanged.
            Assert.Throws<DUASpecialValueException>(() => buffer.getValue(1, out value));
            // This read succeeds, and its first byte answers the asked address.
            Assert.Equal(E_RESULT.OK, buffer.getValue(1, out value));
            Assert.Equal(5, value);
            // Five calls, five reads: none of them was answered from the buffer.
            Assert.Equal(5, reads);
        }

        // ---- ArgsParser ----

        private static ArgsParser Args(string line)
        {
            // Splits on single spaces; the first element plays the program name, as in a real
            // argument array.
            return new ArgsParser(line.Split(' '));
        }

        [Fact]
        public void OptionsAreReadOnlyInEngineeringMode()
        {
            // Without the engineering word, -procedure is ignored and keeps its default of -1.
            ArgsParser plain = Args("app.exe -procedure 5");
            Assert.False(plain.engineering);
            Assert.False(plain.fastForwardMode);
            Assert.Equal(-1, plain.procedure);

            // Engineering mode also turns on fast-forward mode. The unknown option is passed over
            // without an error.
            ArgsParser eng = Args("app.exe engineering -procedure 5 -software a.mot -cpu R5F -configurator 1 -eeprom_protocol 3 "
                + "-init 1 -powerOffOn 0 -eeprom_mode 2 -flash_bank 2 -data_mode 2 -verifyMap -flash f.xlsx -unknown x");
            Assert.True(eng.engineering);
            Assert.True(eng.fastForwardMode);
            Assert.False(eng.noComp);
            Assert.Equal(5, eng.procedure);
            Assert.Equal("a.mot", eng.softwareFile);
            Assert.Equal("R5F", eng.cpu);
            // Shows the numeric options mapping to flags and modes: configurator 1 and init 1 give
            // true, powerOffOn 0 gives false, eeprom_mode 2 gives VerifyOnly, flash_bank 2 gives
            // BankB and data_mode 2 gives Eeprom.
            Assert.True(eng.Configurator);
            Assert.Equal(3, eng.EepromProtocol);
            Assert.True(eng.initEeprom);
            Assert.False(eng.powerOffOn);
            Assert.Equal(EepromMode.VerifyOnly, eng.eepromMode);
            Assert.Equal(FlashBank.BankB, eng.flashBank);
            Assert.Equal(EDataMode.Eeprom, eng.dataMode);
            // A key followed by another option has no value and is skipped.
            Assert.Equal("", eng.verifyMapFile);
            // The option after the valueless -verifyMap is still read with its own value.
            Assert.Equal("f.xlsx", eng.flashFile);
        }

        [Fact]
        public void NoCompCountsOnlyRightAfterEngineering()
        {
            // no_comp directly after engineering sets noComp, and the options after it are still
            // parsed.
            ArgsParser first = Args("app.exe engineering no_comp -cpu A");
            Assert.True(first.noComp);
            Assert.Equal("A", first.cpu);
            // The same word in a later position has no effect.
            Assert.False(Args("app.exe engineering -cpu A no_comp").noComp);
        }

        [Theory]
        [InlineData("app.exe -database d.accdb", false, -1)]
        [InlineData("app.exe -database d.accdb engineering -procedure 3", true, 3)]
        [InlineData("app.exe engineering -procedure 3 -database d.accdb", true, 3)]
        public void DatabaseIsTakenFromAnywhere(string line, bool engineering, int procedure)
        {
            // The three lines cover no engineering, engineering after -database and engineering
            // before it; the database path is read in every case.
            ArgsParser args = Args(line);

            Assert.Equal("d.accdb", args.database);
            Assert.Equal(engineering, args.engineering);
            Assert.Equal(procedure, args.procedure);
        }

        [Fact]
        public void ValuesThatFailToParseFallBack()
        {
            // Every value here fails to parse; each option keeps its default rather than throwing.
            ArgsParser args = Args("app.exe engineering -procedure x -configurator yes -eeprom_protocol x -nvm_protocol x -init x "
                + "-initNVM x -powerOffOn no -eeprom_mode x -flash_mode x -flash_bank x -nvm_mode x -data_mode x");

            // fastForwardMode comes from the engineering word alone, so the bad values do not turn
            // it off.
            Assert.True(args.fastForwardMode);
            Assert.Equal(-1, args.procedure);
            Assert.False(args.Configurator);
            Assert.Equal(0, args.EepromProtocol);
            Assert.Equal(0, args.NVMProtocol);
            Assert.False(args.initEeprom);
            Assert.False(args.initNVM);
            Assert.False(args.powerOffOn);
            Assert.Equal(EepromMode.Update, args.eepromMode);
            Assert.Equal(FlashMode.Update, args.flashMode);
            Assert.Equal(FlashBank.BankA, args.flashBank);
            Assert.Equal(NVMMode.Update, args.nvmMode);
            Assert.Equal(EDataMode.EepromFlash, args.dataMode);
        }

        // ---- UpdateStepFactory ----

        private UpdaterHolder Holder(E_UpdateType type, char mode, bool skipSW = false)
        {
            // The updaters present follow the numeric value of the update type. An odd value adds
            // a Toshiba software updater. Values below 8 add an EEPROM updater when bit 1 is set
            // and a flash updater when bit 2 is set. Values of 8 or more add an NVM updater. For
            // example, 3 gives software and EEPROM updaters, and 8 gives only NVM.
            int t = (int)type;
            // One Nordavia protocol object, built without a port, is shared by every RAM-monitor
            // updater in the holder.
            var nordavia = new CProtocolRamMonitorNordavia(null, clog);
            var holder = new UpdaterHolder(
                t % 2 == 1 ? new CUpdaterToshiba(null, null, log, null, 0, CUpdaterToshiba.ToshibaPageSize) { SkipSWFlash = skipSW } : null,
                t < 8 && (t & 2) != 0 ? new CUpdaterEepromRamMonitor(nordavia, log, null, new NordaviaParameter()) : null,
                t < 8 && (t & 4) != 0 ? new CUpdaterFlashRamMonitor(nordavia, log, null) : null,
                t >= 8 ? new CUpdaterNVMRamMonitor(nordavia, log, null, new NordaviaParameter()) : null,
                type);
            // The mode letter maps to a number: D gives 3, V gives 2, any other letter gives 1.
            // The same number is cast into all three mode enums, so this relies on them numbering
            // alike.
            int m = mode == 'D' ? 3 : mode == 'V' ? 2 : 1;
            holder.ChosenEepromMode = (EepromMode)m;
            holder.ChosenFlashMode = (FlashMode)m;
            holder.ChosenNVMMode = (NVMMode)m;
            return holder;
        }

        private static UpdateProcedure Procedure(E_UpdateType type, bool configuratorSW, bool pggEeprom, bool powerOffOn)
        {
            // Every argument here is fixed except the update type, the EEPROM protocol, the
            // configurator-software flag and the power-off-on flag, which are the inputs the step
            // lists are tested on.
            return new UpdateProcedure("p", 1, 1, 1, "SW", "", "", "", "", "", false, "CPU", true, type,
                EProtocolType.Toshiba, pggEeprom ? EProtocolType.PGG12B068_EEPROM : EProtocolType.EEpromIndoorType2,
                EProtocolType.Flash, EProtocolType.NVM, configuratorSW, powerOffOn, "", false);
        }

        private List<UpdateStep> Steps(E_UpdateType type, bool configuratorSW = false, bool pggEeprom = false, bool powerOffOn = false, char mode = 'U', bool skipSW = false,
            UpdateStepFactory factory = null)
        {
            // Backup mode is on for every letter except N, and custom mode only for C; Dispose
            // turns both off again.
            GlobalObjects.BackupMode = mode != 'N';
            CustomModeVars.active = mode == 'C';
            // A caller may pass its own factory so that two lists come from one instance;
            // otherwise each call makes a new one.
            return (factory ?? new UpdateStepFactory(log)).GetListOfUpdateStep(Holder(type, mode, skipSW), Procedure(type, configuratorSW, pggEeprom, powerOffOn)).ToList();
        }

        /// <summary>
        /// Modes: U update, D download, V verify only, C custom mode, N backup off. A star marks a
        /// checkpoint; the opening info step and the closing intervention step are left out.
        /// </summary>
        [Theory]
        [InlineData(E_UpdateType.SW_Only, false, false, false, 'U', "EEPROM_COMPAT* USER_INTERV* SW_UPDATEVERIFY")]
        [InlineData(E_UpdateType.SW_Only, true, false, false, 'U', "SW_UPDATEVERIFY*")]
        [InlineData(E_UpdateType.EEPROM_Only, false, false, false, 'U', "EEPROM_COMPAT* EEPROM_DETECTPOWER* EEPROM_UPDATE EEPROM_INITVERIFY EEPROM_VERIFY")]
        [InlineData(E_UpdateType.EEPROM_Only, false, true, false, 'U', "EEPROM_UPDATE* EEPROM_VERIFY")]
        [InlineData(E_UpdateType.EEPROM_Only, false, true, true, 'U', "EEPROM_UPDATE* EEPROM_VERIFY EEPROM_INITVERIFY EEPROM_VERIFY")]
        [InlineData(E_UpdateType.SW_EEPROM, false, false, false, 'U', "EEPROM_COMPAT* USER_INTERV* SW_UPDATEVERIFY EEPROM_DETECTPOWER* EEPROM_UPDATE EEPROM_INITVERIFY EEPROM_VERIFY")]
        [InlineData(E_UpdateType.SW_EEPROM, true, true, false, 'U', "EEPROM_COMPAT* SW_UPDATEVERIFY* EEPROM_UPDATE* EEPROM_VERIFY")]
        [InlineData(E_UpdateType.SW_EEPROM, true, true, true, 'U', "EEPROM_COMPAT* SW_UPDATEVERIFY* EEPROM_DETECTPOWER* EEPROM_UPDATE* EEPROM_VERIFY EEPROM_INITVERIFY EEPROM_VERIFY")]
        [InlineData(E_UpdateType.SW_EEPROM, false, true, false, 'U', "EEPROM_COMPAT* USER_INTERV* SW_UPDATEVERIFY EEPROM_UPDATE* EEPROM_VERIFY")]
        [InlineData(E_UpdateType.SW_EEPROM, false, true, true, 'U', "EEPROM_COMPAT* USER_INTERV* SW_UPDATEVERIFY EEPROM_DETECTPOWER* EEPROM_UPDATE* EEPROM_VERIFY EEPROM_INITVERIFY EEPROM_VERIFY")]
        [InlineData(E_UpdateType.FLASH_Only, false, false, false, 'U', "FLASH_DETECTPOWER* FLASH_UPDATE FLASH_INITVERIFY FLASH_VERIFY")]
        [InlineData(E_UpdateType.SW_FLASH, false, false, false, 'U', "EEPROM_COMPAT* USER_INTERV* SW_UPDATEVERIFY FLASH_DETECTPOWER* FLASH_UPDATE FLASH_INITVERIFY FLASH_VERIFY")]
        [InlineData(E_UpdateType.EEPROM_FLASH, false, false, false, 'U', "EEPROM_COMPAT* EEPROM_DETECTPOWER* EEPROM_FLASH_UPDATE EEPROM_INITVERIFY EEPROM_FLASH_VERIFY")]
        [InlineData(E_UpdateType.SW_EEPROM_FLASH, false, false, false, 'U', "EEPROM_COMPAT* USER_INTERV* SW_UPDATEVERIFY EEPROM_DETECTPOWER* EEPROM_FLASH_UPDATE EEPROM_INITVERIFY EEPROM_FLASH_VERIFY")]
        [InlineData(E_UpdateType.NVM_ONLY, false, false, false, 'U', "NVM_COMPAT* NVM_DETECTPOWER* NVM_UPDATE NVM_INITVERIFY NVM_VERIFY")]
        [InlineData(E_UpdateType.SW_NVM, false, false, false, 'U', "NVM_COMPAT* USER_INTERV* SW_UPDATEVERIFY NVM_DETECTPOWER* NVM_UPDATE NVM_INITVERIFY NVM_VERIFY")]
        [InlineData(E_UpdateType.EEPROM_Only, false, false, false, 'D', "EEPROM_DOWNLOAD*")]
        [InlineData(E_UpdateType.EEPROM_FLASH, false, false, false, 'D', "EEPROM_DOWNLOAD* FLASH_DOWNLOAD*")]
        [InlineData(E_UpdateType.FLASH_Only, false, false, false, 'D', "FLASH_DOWNLOAD*")]
        [InlineData(E_UpdateType.NVM_ONLY, false, false, false, 'D', "NVM_DOWNLOAD*")]
        [InlineData(E_UpdateType.EEPROM_Only, false, false, false, 'V', "EEPROM_COMPAT* EEPROM_VERIFY*")]
        [InlineData(E_UpdateType.EEPROM_Only, false, true, false, 'V', "EEPROM_VERIFY*")]
        [InlineData(E_UpdateType.FLASH_Only, false, false, false, 'V', "FLASH_VERIFY*")]
        [InlineData(E_UpdateType.NVM_ONLY, false, false, false, 'V', "NVM_COMPAT* NVM_VERIFY*")]
        [InlineData(E_UpdateType.SW_EEPROM, false, false, false, 'C', "USER_INTERV* SW_UPDATEVERIFY EEPROM_DETECTPOWER* EEPROM_UPDATE EEPROM_INITVERIFY EEPROM_VERIFY")]
        [InlineData(E_UpdateType.SW_EEPROM, false, false, false, 'N', "EEPROM_COMPAT* USER_INTERV* SW_UPDATEVERIFY EEPROM_DETECTPOWER* EEPROM_UPDATE EEPROM_INITVERIFY EEPROM_VERIFY")]
        public void StepListForEachUpdateTypeAndMode(E_UpdateType type, bool configuratorSW, bool pggEeprom, bool powerOffOn, char mode, string expected)
        {
            // The theory rows cover each update type with its protocol flags, then the download,
            // verify-only, custom and backup-off modes.
            List<UpdateStep> steps = Steps(type, configuratorSW, pggEeprom, powerOffOn, mode);

            Assert.Equal(EUpdateStep.USER_INFO, steps.First().UpdateStepType);
            Assert.Equal(EUpdateStep.USER_INTERV, steps.Last().UpdateStepType);
            // The middle steps are joined with a star after each checkpoint, giving the form used
            // in the InlineData rows.
            Assert.Equal(expected, string.Join(" ", steps.Skip(1).Take(steps.Count - 2).Select(s => s.UpdateStepType + (s.IsCheckpoint ? "*" : ""))));
        }

        [Fact]
        public void ConfiguratorProtocolsThatCannotGoTogetherThrow()
        {
            // Flash together with configurator software, or with the PGG EEPROM protocol, throws
            // while the list is being built.
            Assert.Throws<FlashWithConfiguratorProtocolException>(() => Steps(E_UpdateType.SW_FLASH, configuratorSW: true));
            Assert.Throws<FlashWithConfiguratorProtocolException>(() => Steps(E_UpdateType.EEPROM_FLASH, pggEeprom: true));
            Assert.Throws<FlashWithConfiguratorProtocolException>(() => Steps(E_UpdateType.SW_EEPROM_FLASH, pggEeprom: true));
            // SW_EEPROM with configurator software but a non-PGG EEPROM protocol has no procedure
            // and throws its own exception.
            Assert.Throws<ProcedureNotExistsException>(() => Steps(E_UpdateType.SW_EEPROM, configuratorSW: true));
        }

        [Fact]
        public void SkippedSoftwareMarksItsStepsAndThePowerDetection()
        {
            var factory = new UpdateStepFactory(log);
            List<UpdateStep> steps = Steps(E_UpdateType.SW_EEPROM, skipSW: true, factory: factory);

            // With SkipSWFlash on the Toshiba updater, exactly these three steps are marked
            // Skipped: the intervention before the software, the software step and the EEPROM
            // power detection.
            Assert.Equal("USER_INTERV SW_UPDATEVERIFY EEPROM_DETECTPOWER", string.Join(" ",
                steps.Where(s => s.Status == UpdateStep.UpdateStepStatus.Skipped).Select(s => s.UpdateStepType)));
            // The next list of the same factory has no software to skip.
            Assert.DoesNotContain(Steps(E_UpdateType.EEPROM_Only, factory: factory), s => s.Status == UpdateStep.UpdateStepStatus.Skipped);
        }

        [Fact]
        public void CompatibilityStepActionsFollowUpdateTypeAndNoComp()
        {
            // Lists the method names of the delegates in the EEPROM_COMPAT step, in their order of
            // execution.
            Func<List<UpdateStep>, string> compat = steps => string.Join(" ",
                steps.Single(s => s.UpdateStepType == EUpdateStep.EEPROM_COMPAT).StepActions.Select(a => a.Method.Name));

            // For SW_Only the step starts with the remapping check and compares compatibility.
            Assert.Equal("CheckNoRemappingNeeded PrepareCommunication Init PrepareWrite CheckCompatibility CleanUp", compat(Steps(E_UpdateType.SW_Only)));
            // Reset in Dispose along with the other globals.
            CustomModeVars.noComp = true;
            // With noComp set and EEPROM_Only, the compatibility check is replaced by BackupMemory
            // and the remapping check is absent.
            Assert.Equal("PrepareCommunication Init PrepareWrite BackupMemory CleanUp", compat(Steps(E_UpdateType.EEPROM_Only)));
        }

        // ---- ComSelector ----

        private const string Com1 = "Communications Port (COM1)";
        /// <summary>
        /// The selector tests tell USB ports from others by these display names with the COM number
        /// in parentheses.
        /// </summary>
        private const string Usb3 = "USB Serial Port (COM3)";
        private const string Usb7 = "USB Serial Port (COM7)";

        /// <summary>
        /// Hands out one list per scan, the last one again and again, and tells when the scan after
        /// the last list has begun, that is, when every list has been through the selection.
        /// </summary>
        private class PortChecker : IComPortChecker
        {
            /// <summary>
            /// The scripted port lists, one per scan; an entry may be null, and it is then returned
            /// as null.
            /// </summary>
            private readonly List<string>[] lists;
            /// <summary>
            /// Scan counter; the selector calls from its own thread, hence the interlocked
            /// increment.
            /// </summary>
            private int calls;
            /// <summary>
            /// Set once the scan after the last list has begun, which means the selector has
            /// handled the last list.
            /// </summary>
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

            public PortChecker(List<string>[] lists)
            {
                this.lists = lists;
            }

            public List<string> UpdateComportList()
            {
                int call = Interlocked.Increment(ref calls);
                // With three lists, the fourth call sets Done.
                if (call > lists.Length)
                {
                    Done.Set();
                }
                // Calls beyond the list count keep returning the last list, e.g. with three lists
                // call 5 returns index 2.
                return lists[Math.Min(call, lists.Length) - 1];
            }
        }

        /// <summary>
        /// Runs the selector's thread over the lists and gives each new ComPort it chose.
        /// </summary>
        private static List<string> Selections(bool auto, string preferred, params List<string>[] lists)
        {
            var checker = new PortChecker(lists);
            var selector = new ComSelector(preferred, checker, auto);
            var chosen = new List<string>();
            // The handler runs on the selector's thread, so chosen is locked both here and when it
            // is read at the end.
            selector.PropertyChanged += (s, e) =>
            {
                lock (chosen)
                {
                    // Only ComPort changes whose value differs from the last recorded one are
                    // kept, so repeated notifications with the same port count once.
                    if (e.PropertyName == "ComPort" && (chosen.Count == 0 || chosen.Last() != selector.ComPort))
                    {
                        chosen.Add(selector.ComPort);
                    }
                }
            };
            selector.start();
            // Waits up to ten seconds for every list to be scanned.
            bool done = checker.Done.Wait(10000);
            // Stopped before the asserts so the thread ends even when the wait timed out.
            selector.stop();
            Assert.True(done);
            Assert.False(selector.isRunning());
            lock (chosen)
            {
                return chosen.ToList();
            }
        }

        private static List<string> Ports(params string[] ports)
        {
            return ports.ToList();
        }

        [Fact]
        public void AutoSelectTakesTheFirstUsbPortAndKeepsItWhileItIsListed()
        {
            // Auto mode picks the first USB port over the preferred COM1, and it is reported once.
            Assert.Equal(new[] { Usb3 }, Selections(true, Com1, Ports(Com1, Usb3, Usb7)));
            // Traced: [COM1, USB7] picks USB7; [USB3, USB7] keeps USB7 although USB3 comes first;
            // [USB7] keeps it; [COM1, USB3] loses USB7 and takes USB3; [COM1] has no USB port and
            // gives null.
            Assert.Equal(new[] { Usb7, Usb3, null }, Selections(true, null,
                Ports(Com1, Usb7), Ports(Usb3, Usb7), Ports(Usb7), Ports(Com1, Usb3), Ports(Com1)));
        }

        [Fact]
        public void ManualSelectionKeepsThePreferredPortOnlyWhileItIsListed()
        {
            // Traced: [USB3, COM1] picks the preferred COM1; the null list gives null; [COM1]
            // brings COM1 back; [USB3] lacks COM1 and gives null. No USB port is taken in manual
            // mode.
            Assert.Equal(new[] { Com1, null, Com1, null }, Selections(false, Com1,
                Ports(Usb3, Com1), null, Ports(Com1), Ports(Usb3)));
        }

        [Fact]
        public void ShortNameIsTheComNumberOfTheSelectedPort()
        {
            // The selector is never started; only the ComPort property is used.
            var selector = new ComSelector(null, new PortChecker(new[] { Ports() }), true);
            // With no port chosen the short name is null.
            Assert.Null(selector.GetShortSelectedComPort());
            selector.ComPort = "USB Serial Port (COM12)";
            // The short name is the COM number taken from inside the parentheses.
            Assert.Equal("COM12", selector.GetShortSelectedComPort());
        }
    }
}
