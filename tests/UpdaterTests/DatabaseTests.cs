/*
 * Tests a database reader and the Excel readers and writers against a database and workbooks that
 * each test instance builds itself. The constructor seeds an SQLite file in a fresh temporary
 * folder and opens one DatabaseReader on it. Every test then checks that reader's answers against
 * the seeded rows. Dispose removes the folder with the database and any workbooks. The Excel tests
 * write sheets with ClosedXML, read them back through CExcell and the parsers, and compare the
 * text and parsed blocks. xUnit builds a new instance per test, so no test sees another's files.
 */
using ClosedXML.Excel;
using DataProtocol;
using DataProtocol.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UpdaterFacade;
using UpdaterFacade.Database;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Model;
using UpdaterFacade.Parser;
using UpdaterFacade.Resource;
using Xunit;

namespace UpdaterTests
{
    /// <summary>
    /// The updater database (an SQLite file made from schema.sql, through the OLE DB stand-in) and
    /// the Excel files that CExcell and the verify-file readers read and write.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format, 32 hex digits without hyphens, gives every instance its own folder
        /// name.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dbtests" + Guid.NewGuid().ToString("N"));
        private readonly DatabaseReader reader;

        public DatabaseTests()
        {
            Directory.CreateDirectory(folder);
            // The explicit column list fixes the order of the fourteen values in each procedure
            // row below, which begins with ProcedureKey 7, 3 or 9.
            string procedure = "INSERT INTO updateProcedures (ProcedureKey, SoftwareID, ProductID, Models, LedLocation, UpdateType, SWProtocol, " +
                "EEPROMProtocol, FlashProtocol, IsProtected, FlashBank, EepromMapID, FlashMapID, NVMMapID) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
            // Memory map rows in column order are: map ID, data mode, constant name, address,
            // size, bitmask and two flags. The tests show that a 1 in the seventh value puts a row
            // in the compatibility list, and a 1 in the eighth value puts it in the addresses not
            // to verify.
            string constant = "INSERT INTO eeprom_MemoryMap VALUES (?, ?, ?, ?, ?, ?, ?, ?)";
            // Region rows are: processor, start, end, a flag, memory type and an excluded use.
            string region = "INSERT INTO ProductMemoryMap VALUES (?, ?, ?, ?, ?, ?)";
            // Each array after the path holds one SQL statement followed by its parameter values.
            // Software ID 1000000000000000001 owns maps E1, F1 and N1 and enables procedure 7.
            // Procedure 7 has its own maps E2, F2 and N2 and flash bank BankB. Addresses above int
            // range, such as 0xFFF80000, are passed as unchecked int casts.
            string file = TestDatabase.Create(Path.Combine(folder, "updater.db"),
                new object[] { "INSERT INTO dbVersion VALUES (?)", "2.4.1" },
                new object[] { "INSERT INTO softwareIDs (SoftwareID, ProductID, EepromMapID, FlashMapID, NVMMapID) VALUES (?, ?, ?, ?, ?)", "1000000000000000001", "UAB1W", "E1", "F1", "N1" },
                new object[] { procedure, 7, "2000000000000000002", "UAB1W", "CIVIC, JAZZ", "left", "SW_EEPROM", "Renesas", "PGG12B068_EEPROM", null, 0, "BankB", "E2", "F2", "N2" },
                new object[] { procedure, 3, "3000000000000000003", "UAB1W", "CIVIC", null, "EEPROM_FLASH", null, "EEpromOutdoor", "Flash", 1, null, "E1", null, null },
                new object[] { procedure, 9, "4000000000000000004", "UXY9W", "ACCORD", null, "SW_Only", "Toshiba", null, null, 0, null, null, null, null },
                new object[] { "INSERT INTO eeprom_UpdateProcEnable VALUES (?, ?)", "1000000000000000001", 7 },
                new object[] { "INSERT INTO firmware VALUES (?, ?, ?, ?)", 7, "2000000000000000002", "fw7.mot", "S00600004844521B\nS9030000FC" },
                new object[] { "INSERT INTO memoryFiles VALUES (?, ?, ?, ?)", 7, "Eeprom", "DAT", "eeprom 7 DAT" },
                new object[] { "INSERT INTO memoryFiles VALUES (?, ?, ?, ?)", 7, "Eeprom", "DUI", "eeprom 7 DUI" },
                new object[] { "INSERT INTO memoryFiles VALUES (?, ?, ?, ?)", 7, "Flash", "FLASH", "flash 7" },
                new object[] { "INSERT INTO memoryFiles VALUES (?, ?, ?, ?)", 7, "NVM", "DAT", "nvm 7" },
                new object[] { constant, "E1", "Eeprom", "Volume", 0x10, 1, 0xFF, 0, 0 },
                new object[] { constant, "E2", "Eeprom", "Volume", 0x10, 1, 0x0F, 1, 0 },
                new object[] { constant, "E1", "Eeprom", "Clock", 0x20, 2, 0xFF, 0, 0 },
                new object[] { constant, "E2", "Eeprom", "Clock", 0x24, 2, 0xFF, 0, 1 },
                new object[] { constant, "E2", "Eeprom", "Language", 0x30, 1, 0xFF, 0, 0 },
                new object[] { constant, "F2", "Eeprom", "Clock", 0x20, 2, 0xFF, 0, 0 },
                new object[] { constant, "F2", "Flash", "Calibration", 0x8000, 0x40, 0xFF, 0, 0 },
                new object[] { "INSERT INTO protocols VALUES (?, ?, ?)", "EEP", 2, "Outdoor" },
                new object[] { "INSERT INTO protocols VALUES (?, ?, ?)", "EEP", 1, "Indoor UCMD" },
                new object[] { "INSERT INTO protocols VALUES (?, ?, ?)", "NVM", 1, "NVM" },
                new object[] { "INSERT INTO protocols VALUES (?, ?, ?)", "SW", 4, "RX 634" },
                new object[] { "INSERT INTO processors VALUES (?, ?, ?)", "R5F563", 4, 1 },
                new object[] { "INSERT INTO processors VALUES (?, ?, ?)", "M16C", null, 0 },
                new object[] { "INSERT INTO flashBanks VALUES (?, ?, ?, ?)", "R5F563", "BankB", 0x100000, 0x8000 },
                new object[] { "INSERT INTO flashBanks VALUES (?, ?, ?, ?)", "R5F563", "BankA", 0x108000, 0x8000 },
                new object[] { region, "R5F563", unchecked((int)0xFFF80000), unchecked((int)0xFFFFFFFF), 1, "CodeFlash", "PGG_Firmware" },
                new object[] { region, "R5F563", 0x100000, 0x107FFF, 1, "DataFlash", null },
                new object[] { region, "M16C", 0xF000, 0xFFFF, 0, "CodeFlash", null });
            // All tests of this instance query this one reader.
            reader = new DatabaseReader(file, "secret");
        }

        public void Dispose()
        {
            // The recursive delete also removes the workbooks that the Excel tests write into the
            // folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MissingDatabaseFileIsADUAException()
        {
            // A missing database file raises DUAException instead of yielding an empty reader.
            Assert.Throws<DUAException>(() => new DatabaseReader(Path.Combine(folder, "none.db"), ""));
        }

        [Fact]
        public void ReadsTheVersion()
        {
            Assert.Equal("2.4.1", reader.GetVersion());
        }

        [Fact]
        public void ListsTheProceduresOfTheUnitsProductAndThoseToEnable()
        {
            // Procedure 9 names ACCORD but belongs to product UXY9W, so it is left out. Procedure
            // 7 is returned, the one that eeprom_UpdateProcEnable lists for this software ID.
            List<UpdateProcedure> procedures = reader.GetFilteredProcedures("1000000000000000001", "ACCORD", false);
            UpdateProcedure procedure = Assert.Single(procedures);
            Assert.Equal(7, procedure.ProcedureIndex);
            Assert.Equal(E_UpdateType.SW_EEPROM, procedure.UpdateType);
            Assert.Equal(EProtocolType.Renesas, procedure.SWProtocol);
            Assert.True(procedure.ConfiguratorProtocolEEPROM);
            // Procedure 7's FlashProtocol column is null, which is read as None.
            Assert.Equal(EProtocolType.None, procedure.FlashProtocol);
            Assert.Equal("2000000000000000002", procedure.SoftwareID);
            // With a null model and true, procedure 3 is among the results, and its null
            // LedLocation is read as an empty string.
            Assert.Equal("", Assert.Single(reader.GetFilteredProcedures("1000000000000000001", null, true), p => p.ProcedureIndex == 3).LedLocation);
            // The keys come from eeprom_UpdateProcEnable rows for the software ID.
            Assert.Equal(new[] { 7 }, reader.ProcedureNumbers2Enable("1000000000000000001"));
        }

        [Fact]
        public void ForcedProceduresGoByModel()
        {
            // Models is a comma-separated list: "CIVIC, JAZZ" matches JAZZ, so procedure 7 is the
            // only result.
            Assert.Equal(new[] { 7 }, reader.GetForcedProcedures("JAZZ", false).Select(p => p.ProcedureIndex));
            // CIVIC appears in procedures 3 and 7, and the keys come back in ascending order.
            Assert.Equal(new[] { 3, 7 }, reader.GetForcedProcedures("CIVIC", true).Select(p => p.ProcedureIndex));
            // An empty model with true returns all three seeded procedures.
            Assert.Equal(3, reader.GetForcedProcedures("", true).Count);
        }

        [Fact]
        public void TheEepromProtocolNumberOfAProcedureFollowsTheProtocolMapping()
        {
            // Get_EEP_Protocol_ID reads through the static GlobalObjects.dbReader, so it must
            // point at this reader first. The static is shared by every test that sets it.
            GlobalObjects.dbReader = reader;
            // The key "EEP_" plus the ID that Get_EEP_Protocol_ID returns for procedure 7 maps to
            // PGG12B068_EEPROM, the text in that procedure's EEPROMProtocol column.
            Assert.Equal(EProtocolType.PGG12B068_EEPROM, GlobalObjects.protocolMapping["EEP_" + GlobalObjects.Get_EEP_Protocol_ID(7)]);
            // Procedure 9 has a null EEPROMProtocol, which gives 0.
            Assert.Equal(0, GlobalObjects.Get_EEP_Protocol_ID(9));
            // Key 8 has no procedure row and raises KeyNotFoundException instead of returning a
            // default.
            Assert.Throws<KeyNotFoundException>(() => GlobalObjects.Get_EEP_Protocol_ID(8));
        }

        [Fact]
        public void ReadsTheFilesOfAProcedure()
        {
            // The firmware content column, the S-record text, is returned as stored.
            Assert.StartsWith("S006", reader.getFirmwareFromProcedureKey(7));
            Assert.Equal("eeprom 7 DUI", reader.getEepromFromProcedureKey(7, EParserType.DUI));
            // Procedure 7 has no Eeprom file for this parser type, so null is returned.
            Assert.Null(reader.getEepromFromProcedureKey(7, EParserType.EEPROM_OUTDOOR));
            Assert.Equal("flash 7", reader.getFlashFromProcedureKey(7, EParserType.FLASH));
            Assert.Equal("nvm 7", reader.getNVMFromProcedureKey(7, EParserType.DAT));
            // Looking up by software ID returns the file name column, not the content.
            Assert.Equal("fw7.mot", reader.getFirmwareFromSoftwareID("2000000000000000002"));
        }

        [Fact]
        public void ReadsTheMapIDs()
        {
            Assert.Equal("E1", reader.getEepromMapIDFromSoftwareID("1000000000000000001"));
            Assert.Equal("F1", reader.getFlashMapIDFromSoftwareID("1000000000000000001"));
            Assert.Equal("N1", reader.getNVMMapIDFromSoftwareID("1000000000000000001"));
            // An unknown software ID gives null.
            Assert.Null(reader.getEepromMapIDFromSoftwareID("9"));
            // Procedure-key lookups read the procedure row's own map IDs, not those of its
            // software ID.
            Assert.Equal("E2", reader.getEepromMapIDFromProcedureKey(7));
            Assert.Equal("F2", reader.getFlashMapIDFromProcedureKey(7));
            Assert.Equal("N2", reader.getNVMMapIDFromProcedureKey(7));
        }

        [Fact]
        public void SplitsTheCommonConstantsOfTwoMapsIntoKeptAndMoved()
        {
            // E1 and E2 share Volume and Clock; Language exists only in E2. Volume keeps address
            // 0x10 and size 1 in both maps, so it is in the intersect, with bitmask 0x0F taken
            // from the E2 row.
            MemoryMapValue kept = Assert.Single(reader.getMemoryMapListIntersect("E1", "E2", EDataMode.Eeprom));
            Assert.Equal(new object[] { 0x10u, 0x10u, 1, 1, (byte)0x0F }, new object[] { kept.OldAddress, kept.NewAddress, kept.OldSize, kept.NewSize, kept.Bitmask });
            // Clock moves from 0x20 in E1 to 0x24 in E2, so it is the only entry in the
            // difference.
            MemoryMapValue moved = Assert.Single(reader.getMemoryMapListDifference("E1", "E2", EDataMode.Eeprom));
            Assert.Equal(new object[] { 0x20u, 0x24u, 2, 2 }, new object[] { moved.OldAddress, moved.NewAddress, moved.OldSize, moved.NewSize });
            // E1 has no Flash rows, and F2's Calibration exists only in F2, so no common constant
            // is left.
            Assert.Empty(reader.getMemoryMapListDifference("E1", "F2", EDataMode.Flash));
            // A null map ID gives null rather than an empty list.
            Assert.Null(reader.getMemoryMapListIntersect(null, "E2", EDataMode.Eeprom));
        }

        [Fact]
        public void ReadsTheCompatibilityListAndTheAddressesNotToVerify()
        {
            // Only E2's Volume row has the seventh value set.
            MemoryMapValue compared = Assert.Single(reader.getCompatibilityList("E2", EDataMode.Eeprom));
            Assert.Equal(new object[] { 0x10u, 0x10u, 1 }, new object[] { compared.OldAddress, compared.NewAddress, compared.NewSize });
            // Only E2's Clock row has the eighth value set: address 0x24, size 2.
            MemoryValue skipped = Assert.Single(reader.getAddressesNotToVerify("E2", EDataMode.Eeprom));
            Assert.Equal(new[] { 0x24u, 2u }, new[] { skipped.address, skipped.size });
        }

        [Fact]
        public void ReadsTheAddressesToBackUpOrDownload()
        {
            // Procedure 7 uses map F2. Its Eeprom-mode Clock row is left out, leaving Calibration
            // at 0x8000 with size 0x40.
            MemoryValue flash = Assert.Single(reader.getAllFlashAddressesByProcedureKey(7));
            Assert.Equal(new[] { 0x8000u, 0x40u }, new[] { flash.address, flash.size });
            // The bank in flash words.
            List<MemoryValue> bank = reader.getAllFlashAddressesByCPUAndBank("R5F563", FlashBank.BankA);
            // BankA starts at 0x108000 with size 0x8000, giving 0x8000 / 4 = 0x2000 words at
            // 0x108000, 0x108004, and so on up to 0x10FFFC.
            Assert.Equal(Enumerable.Range(0, 0x2000).Select(word => 0x108000u + (uint)word * 4), bank.Select(word => word.address));
            Assert.All(bank, word => Assert.Equal(4u, word.size));
            // Software 1000000000000000001 uses E1: Volume at 0x10 with size 1, then Clock at 0x20
            // with size 2.
            Assert.Equal(new[] { 0x10u, 1u, 0x20u, 2u }, reader.getAllEepromAddressesFromSoftwareID("1000000000000000001").SelectMany(v => new[] { v.address, v.size }));
            // Map F1 has no rows, so the list is empty.
            Assert.Empty(reader.getAllFlashAddressesFromSoftwareID("1000000000000000001"));
        }

        [Fact]
        public void ReadsProcessorsFlashBanksAndProtocols()
        {
            // Processor names come back sorted.
            Assert.Equal(new[] { "M16C", "R5F563" }, reader.getAllProcessors());
            // Only R5F563 has 1 in the last processors column.
            Assert.Equal(new[] { "R5F563" }, reader.getAllFlashProcessors());
            Assert.Equal(new[] { "BankA", "BankB" }, reader.getAllFlashBanks());
            // The order of the reader's result is not fixed here, so the banks are sorted before
            // comparing.
            Assert.Equal(new[] { FlashBank.BankA, FlashBank.BankB }, reader.getFlashBanksFromCPU("R5F563").OrderBy(b => b).ToArray());
            // The FlashBank text "BankB" of procedure 7 is returned as the enum value.
            Assert.Equal(FlashBank.BankB, reader.getFlashBankFromProcedureKey(7));
            // The EEP names come back as "Indoor UCMD" then "Outdoor", the reverse of the order
            // they were inserted.
            Assert.Equal(new[] { "Indoor UCMD", "Outdoor" }, reader.getAllEepromProtocols());
            Assert.Equal(new[] { "NVM" }, reader.getAllNVMProtocols());
            // R5F563's SW protocol ID 4 selects the protocols row SW 4.
            Assert.Equal("RX 634", reader.GetSWProtocolFromCPU("R5F563"));
            Assert.Equal(4, reader.GetSWProtocolIDFromCPU("R5F563"));
            // M16C's SW protocol ID is null, so no name is found.
            Assert.Null(reader.GetSWProtocolFromCPU("M16C"));
        }

        [Fact]
        public void TheProcessorMemoryMapLeavesOutTheExcludedUse()
        {
            // A null excluded use keeps both R5F563 regions. The DataFlash region at 0x100000
            // comes first, and the region stored as a negative int comes second as 0xFFF80000.
            DataProtocol.Updater.MemMapEntry[] all = reader.getProcessorMemoryMap("R5F563", null);
            Assert.Equal(new[] { 0x100000u, 0xFFF80000u }, all.Select(e => e.Start));
            // The end value stored as unchecked -1 reads back as 0xFFFFFFFF.
            Assert.Equal(0xFFFFFFFFu, all[1].End);
            Assert.Equal(DataProtocol.Updater.MemoryType.DataFlash, all[0].Type);
            // The region whose use is PGG_Firmware is dropped, so only DataFlash remains.
            Assert.Equal(new[] { 0x100000u }, reader.getProcessorMemoryMap("R5F563", "PGG_Firmware").Select(e => e.Start));
        }

        /// <summary>
        /// An outdoor EEPROM sheet as a person writes it: three address characters and a hex value.
        /// </summary>
        [Fact]
        public void ReadsAnOutdoorEepromSheet()
        {
            string file = Path.Combine(folder, "outdoor.xlsx");
            using (XLWorkbook workbook = new XLWorkbook())
            {
                // The Notes sheet comes first, so the reader must reach the Data sheet past it.
                IXLWorksheet notes = workbook.AddWorksheet("Notes");
                notes.Cell(1, 1).Value = "text";
                IXLWorksheet sheet = workbook.AddWorksheet("Data");
                sheet.Cell(1, 1).Value = "Address";
                sheet.Cell(1, 2).Value = "Value";
                sheet.Cell(2, 1).Value = "AB1";
                sheet.Cell(2, 2).Value = "0f";
                // Row 3 is left empty and the header row is not data, so neither appears in the
                // content.
                sheet.Cell(4, 1).Value = "AB0";
                sheet.Cell(4, 2).Value = 12;
                workbook.SaveAs(file);
            }
            string content;
            // Each data row becomes "address value," in sheet order. The number 12 becomes the
            // text "12".
            Assert.Equal(E_RESULT.OK, new CExcell(file).GetData(out content, EParserType.EEPROM_OUTDOOR));
            Assert.Equal("AB1 0f,AB0 12,", content);
            // Without a parser type the reader's own is used.
            Assert.Equal(E_RESULT.OK, new CExcell(file, null, EParserType.EEPROM_OUTDOOR).GetData(out content));
            Assert.Equal("AB1 0f,AB0 12,", content);
            CParsedData data;
            // Each address is built from the ASCII codes of its three characters, so "AB0" is
            // 0x41, 0x42, 0x30, which gives 0x414230. Values are read as hex, so 12 becomes 0x12
            // and "0f" becomes 0x0F.
            Assert.Equal(E_RESULT.OK, new CParseEEPROMExcell().Parse(content, out data));
            // Blocks come out by address, so AB0 precedes AB1 although the sheet lists AB1 first.
            Assert.Equal(new uint[] { 0x414230, 0x414231 }, data.Data.Select(block => block.Item1));
            Assert.Equal(new byte[] { 0x12, 0x0F }, data.Data.Select(block => block.Item2.Single()));
        }

        [Fact]
        public void ReadsAFlashSheet()
        {
            string file = Path.Combine(folder, "flash.xlsx");
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet sheet = workbook.AddWorksheet("Flash");
                sheet.Cell(1, 1).Value = "Address";
                sheet.Cell(1, 2).Value = "Value (Hex)";
                int[] addresses = { 16, 17, 18, 19, 20, 32 };
                for (int i = 0; i < addresses.Length; i++)
                {
                    sheet.Cell(i + 2, 1).Value = addresses[i];
                    // The values are hex text "A0" through "A5".
                    sheet.Cell(i + 2, 2).Value = (i + 0xA0).ToString("X2");
                }
                workbook.SaveAs(file);
            }
            string content;
            Assert.Equal(E_RESULT.OK, new CExcell(file).GetData(out content, EParserType.FLASH));
            CParsedData data;
            Assert.Equal(E_RESULT.OK, new CParseFlash().Parse(content, out data));
            // Addresses 16 to 20 are contiguous, yet 16 to 19 form one four-byte block and 20
            // starts a new one. The gap to 32 starts a third block.
            Assert.Equal(new uint[] { 16, 20, 32 }, data.Data.Select(block => block.Item1));
            Assert.Equal(new byte[] { 0xA0, 0xA1, 0xA2, 0xA3 }, data.Data[0].Item2);
        }

        /// <summary>
        /// Downloaded data and its map written by CExcell, read back as EEPROM data and as a verify
        /// file.
        /// </summary>
        [Fact]
        public void WritesDownloadedDataAndAMapThatReadBack()
        {
            string file = Path.Combine(folder, "download");
            CExcell writer = new CExcell(file, null, EParserType.DAT);
            List<Tuple<uint, List<object>>> downloaded = new List<Tuple<uint, List<object>>>
            {
                new Tuple<uint, List<object>>(300, new List<object> { (byte)0x0A, (byte)0xFF }),
                new Tuple<uint, List<object>>(310, new List<object> { "CL" }),
            };
            // The software ID names the data sheet "SW_ID1234".
            Assert.Equal(E_RESULT.OK, writer.WriteData(downloaded, "ID1234"));
            // The double quotes in the constant name are written as single quotes in the
            // Eeprom_Map sheet.
            Assert.Equal(E_RESULT.OK, writer.WriteMap(new List<MapInfo> { new MapInfo(300, "Volume \"dB\"", 2, 0x0F) }));
            file += ".xlsx";
            using (XLWorkbook workbook = new XLWorkbook(file))
            {
                Assert.Equal(new[] { "SW_ID1234", "Eeprom_Map" }, workbook.Worksheets.Select(sheet => sheet.Name));
                // A string entry is written wrapped in angle brackets.
                Assert.Equal("<CL>", workbook.Worksheet("SW_ID1234").Cell(4, 2).GetString());
                Assert.Equal("Volume 'dB'", workbook.Worksheet("Eeprom_Map").Cell(2, 2).GetString());
            }
            // The verify reader takes the map sheet's address 300 and size 2.
            MemoryValue verified = Assert.Single(reader.getAllEEPROMAddressesFromVerifyExcelFile(file));
            Assert.Equal(new[] { 300u, 2u }, new[] { verified.address, verified.size });
            Assert.Single(reader.getAddressesNotToVerifyFromExcell(file));
            string content;
            Assert.Equal(E_RESULT.OK, new CExcell(file).GetData(out content, EParserType.DAT));
            // Only the byte entries are read back, as hex addresses: 300 becomes 012C and 301
            // becomes 012D. The "<CL>" entry at 310 does not appear.
            Assert.Equal("----[start of data]--------------------------------\n012C,0A\n012D,FF\n----[end of data]-----------------------------------", content);
        }

        [Fact]
        public void ASheetWithoutAddressesFailsAsVerifyFileAndAsDataFile()
        {
            string file = Path.Combine(folder, "verify.xlsx");
            using (XLWorkbook workbook = new XLWorkbook())
            {
                workbook.AddWorksheet("Map").Cell(1, 1).Value = "constant";
                workbook.SaveAs(file);
            }
            // With no address cells, the verify-file reader throws ParseFileException.
            Assert.Throws<ParseFileException>(() => reader.getAllFlashAddressesFromVerifyExcelFile(file));
            // The same workbook makes GetData return FALSE instead of throwing.
            Assert.Equal(E_RESULT.FALSE, new CExcell(file).GetData(out string content, EParserType.DAT));
        }
    }
}
