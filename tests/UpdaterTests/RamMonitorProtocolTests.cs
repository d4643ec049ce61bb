using System.IO.Ports;
using System.Linq;
using System.Text;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using Stubs.Controllers;
using Xunit;

namespace UpdaterTests
{
    /// <summary>
    /// The RAM monitor and PGG12B068 protocols over their controller stand-ins, in the order the facade's
    /// updaters call them.
    /// </summary>
    public class RamMonitorProtocolTests
    {
        private readonly CLogger logger = new CLogger(m => { }, false);
        private static readonly byte[] CheckText = Encoding.ASCII.GetBytes("123456789");

        private CSerialPort Line(ControllerPort controller)
        {
            return new CSerialPort("COM9", logger, controller);
        }

        private CProtocolPGG12B068 PggAt9600(PGG12B068Controller unit, DATA_OBJECT_CODE code)
        {
            var line = new CSerialPort("COM9", new CSerialPortSettings(9600, 8, StopBits.One, Parity.Even, Handshake.None), logger, unit);
            line.Open();
            return new CProtocolPGG12B068(line, logger, code, TARGET.MAIN_REMOTE_CONTROLLER);
        }

        [Fact]
        public void NordaviaEepromUpdateIdentifiesSuspendsInitsWritesAndReadsBack()
        {
            var unit = new RamMonitorNordaviaController { SoftwareId = 0x1234, SoftwareIdExt = 0x89ABCDEF };
            var protocol = new CProtocolRamMonitorNordavia(Line(unit), logger);
            ushort id = 0;
            uint ext = 0;
            byte[] image = Enumerable.Range(0, 16).Select(i => (byte)(0xA0 + i)).ToArray();
            unit.Eeprom[0x10] = 0x55;

            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());
            Assert.Equal(E_RESULT.OK, protocol.ReadInfo(ref id));
            Assert.Equal(E_RESULT.OK, protocol.ReadInfoExt(ref ext));
            Assert.Equal(E_RESULT.OK, protocol.ReadSWVersion(out byte[] version));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEPROMWriteUCommand(140));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEPROMWriteLongACommand(1));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEPROMWriteInitCommand(1));
            Assert.Equal(INIT_STATUS.BUSY, protocol.ProtocolEEPROMInitCompletionCommand(1));
            Assert.Equal(INIT_STATUS.COMPLETE, protocol.ProtocolEEPROMInitCompletionCommand(1000));
            for (uint i = 0; i < image.Length; i++)
            {
                Assert.Equal(E_RESULT.OK, protocol.ProtocolEEpromWrite(0x100 + i, image[i]));
                Assert.Equal(E_RESULT.OK, protocol.CheckWriteEepromAck(10));
            }
            Assert.Equal(E_RESULT.OK, protocol.Read1bCommand_Send(0x105));
            Assert.Equal(E_RESULT.OK, protocol.Read1bCommand_Result(out byte[] one, 10));
            Assert.Equal(E_RESULT.OK, protocol.Read16bCommand_Send(0x100));
            Assert.Equal(E_RESULT.OK, protocol.Read16bCommand_Result(out byte[] sixteen, 10));
            Assert.Equal(E_RESULT.OK, protocol.CleanUp());

            Assert.Equal(0x1234, id);
            Assert.Equal(0x89ABCDEFu, ext);
            Assert.Equal(unit.SoftwareVersion, version);
            Assert.True(unit.Suspended && unit.CheckerMode && unit.LongA);
            Assert.Equal(0xFF, unit.Eeprom[0x10]);
            Assert.Equal(image[5], one.Single());
            Assert.Equal(image, sixteen);
            Assert.False(unit.IsOpen);
        }

        [Fact]
        public void NordaviaFlashUpdateErasesWritesWordsReadsBackAndReadsBankCrc()
        {
            var unit = new RamMonitorNordaviaController();
            var protocol = new CProtocolRamMonitorNordavia(Line(unit), logger);
            byte[] words = { 1, 2, 3, 4, 5, 6, 7, 8 };
            unit.Flash[1][9] = 0;
            unit.Flash[2] = CheckText.ToArray();

            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashErase_Send(FLASH_BANK.BANKB));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashErase_Result(1));
            for (uint w = 0; w < 2; w++)
            {
                // The updater sends word indices: byte address 0x1008 is word 0x402.
                Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashWrite_Send(0x402 + w, words.Skip(4 * (int)w).Take(4).ToArray(), FLASH_BANK.BANKB));
                Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashWrite_Result(10));
            }
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashRead_Send(0x403, FLASH_BANK.BANKB, 4));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashRead_Result(out byte[] read, 4, 10));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashCRCRead_Send(FLASH_BANK.ROM2));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashCRCRead_Result(out byte[] crc, 1));

            Assert.Equal(words, unit.Flash[1].Skip(0x1008).Take(8));
            Assert.Equal(0xFF, unit.Flash[1][9]);
            Assert.Equal(words.Skip(4), read);
            Assert.Equal(new byte[] { 0x26, 0x39, 0xF4, 0xCB }, crc);   // CRC-32 of "123456789"
        }

        [Fact]
        public void NordaviaNvmUpdateInitsWritesReadsBackAndReadsRangeCrc()
        {
            var unit = new RamMonitorNordaviaController();
            var protocol = new CProtocolRamMonitorNordavia(Line(unit), logger);
            unit.Nvm[0x10] = 0;

            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());
            Assert.Equal(E_RESULT.OK, protocol.NVMInitCommand_Request(ENVMRegion.ALL, 1));
            Assert.Equal(INIT_STATUS.BUSY, protocol.NVMInitCommand_Response(1)[ENVMRegion.EEPROM]);
            Assert.Equal(new[] { INIT_STATUS.NORMAL, INIT_STATUS.NORMAL }, protocol.NVMInitCommand_Response(1).Values.ToArray());
            Assert.Equal(E_RESULT.OK, protocol.NVMWrite(0x140, CheckText));
            Assert.Equal(E_RESULT.OK, protocol.CheckNVMWriteAck(10));
            Assert.Equal(E_RESULT.OK, protocol.NVMRead_Request(0x140, 9));
            Assert.Equal(E_RESULT.OK, protocol.NVMRead_Response(9, out byte[] read, 10));
            Assert.Equal(E_RESULT.OK, protocol.NVMWriteCRCCommand(1));
            Assert.Equal(CRC_STATUS.BUSY, protocol.NVMReadCRCCommand(0x140, 0x148, out byte[] crc, 1));
            Assert.Equal(CRC_STATUS.OK, protocol.NVMReadCRCCommand(0x140, 0x148, out crc, 1));

            Assert.Equal(0xFF, unit.Nvm[0x10]);
            Assert.Equal(CheckText, read);
            Assert.Equal(new byte[] { 0xC3, 0x31 }, crc);   // CRC-16/XMODEM of "123456789"
        }

        [Fact]
        public void NordaviaFailsOnErrorStatusBadReplyChecksumAndSilence()
        {
            var unit = new RamMonitorNordaviaController { Flash = new[] { new byte[16] } };
            var protocol = new CProtocolRamMonitorNordavia(Line(unit), logger);
            ushort id = 0;
            uint ext = 0;
            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());

            // Error status: an erase of a bank the unit lacks; a CRC over a range past the NVM.
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashErase_Send(FLASH_BANK.BANKB));
            Assert.Equal(E_RESULT.FALSE, protocol.ProtocolFlashErase_Result(1));
            unit.BusyPolls = 0;
            Assert.Equal(E_RESULT.OK, protocol.NVMWriteCRCCommand(1));
            Assert.Equal(CRC_STATUS.ABNORMAL_END, protocol.NVMReadCRCCommand(0, 0x10000, out byte[] crc, 1));
            Assert.Empty(crc);

            // A bad checksum fails the ack; the updater's resend then succeeds.
            unit.CorruptReplies = 1;
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEpromWrite(0x20, 0x42));
            Assert.Equal(E_RESULT.FALSE, protocol.CheckWriteEepromAck(10));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEpromWrite(0x20, 0x42));
            Assert.Equal(E_RESULT.OK, protocol.CheckWriteEepromAck(10));

            unit.Silent = true;
            Assert.Equal(E_RESULT.FALSE, protocol.ReadInfo(ref id));
            Assert.Equal(E_RESULT.FALSE, protocol.ReadInfoExt(ref ext));
        }

        [Fact]
        public void ShigaEepromUpdateIdentifiesInitsPollsWritesAndReadsBack()
        {
            var unit = new RamMonitorShigaController { SoftwareId = 0x0C12, SoftwareIdExt = 0x8001A0B2 };
            var protocol = new CProtocolRamMonitorShiga(Line(unit), logger);
            ushort id = 0;
            uint ext = 0;
            byte[] image = { 0x00, 0x3A, 0x9F, 0xFF };
            unit.Eeprom[0x20] = 0;

            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());
            Assert.Equal(E_RESULT.OK, protocol.ReadInfoExt(ref ext));
            Assert.Equal(E_RESULT.OK, protocol.ReadInfo(ref id));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEPROMWriteInitCommand());
            Assert.False(protocol.ProtocolInitCompleteCommand());
            Assert.True(protocol.ProtocolInitCompleteCommand());
            for (uint i = 0; i < image.Length; i++)
            {
                Assert.Equal(E_RESULT.OK, protocol.ProtocolEEpromWrite(0x100 + i, image[i]));
            }
            byte[] read = Enumerable.Range(0, image.Length).SelectMany(i => protocol.ProtocolEEPROMRead(0x100 + (uint)i)).ToArray();
            Assert.Equal(E_RESULT.OK, protocol.CleanUp());

            Assert.Equal(0x0C12, id);
            Assert.Equal(0x8001A0B2u, ext);
            Assert.Equal(0xFF, unit.Eeprom[0x20]);
            Assert.Equal(image, read);
        }

        [Fact]
        public void ShigaFailsOnNakBadReplyChecksumAndSilence()
        {
            var unit = new RamMonitorShigaController { Eeprom = new byte[0x100] };
            var protocol = new CProtocolRamMonitorShiga(Line(unit), logger);
            ushort id = 0;
            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());

            Assert.Equal(E_RESULT.FALSE, protocol.ProtocolEEpromWrite(0x100, 1));
            unit.CorruptReplies = 1;
            Assert.Throws<DUAGetResponseException>(() => protocol.ProtocolEEPROMRead(0x10));

            unit.Silent = true;
            Assert.Equal(E_RESULT.FALSE, protocol.ReadInfo(ref id));
            Assert.Throws<DUAException>(() => protocol.ProtocolInitCompleteCommand());
        }

        [Fact]
        public void PggFirmwareUpdateNegotiatesBaudErasesWritesAndChecksSum()
        {
            var unit = new PGG12B068Controller { MaxBaudRate = 19200, BlockSize = 32 };
            var line = Line(unit);
            var protocol = new CProtocolPGG12B068(line, logger, DATA_OBJECT_CODE.FIRMWARE, TARGET.MAIN_REMOTE_CONTROLLER);
            byte[] image = Enumerable.Range(0, 64).Select(i => (byte)(i * 7)).ToArray();
            uint sum = (uint)image.Sum(b => (int)b);
            unit.ProgramMemory[0x1010] = 0;

            Assert.Equal(E_RESULT.OK, protocol.Init());
            Assert.Equal(E_RESULT.OK, protocol.WriteBreakCommand());
            Assert.Equal(E_RESULT.OK, protocol.WriteUCommand(2));
            Assert.Equal(19200, line.BaudRate);
            Assert.Equal(E_RESULT.OK, protocol.WriteOCommand(0x1000, out ushort size, Mode.Write));
            Assert.Equal(32, size);
            Assert.Equal(E_COMMAND_RESULT.BUSY, protocol.WriteECommand(0x1000, 0x103F));
            Assert.Equal(E_COMMAND_RESULT.OK, protocol.WriteECommand(0x1000, 0x103F));
            for (ushort n = 0; n < 2; n++)
            {
                Assert.Equal(W_COMMAND_RESULT.OK, protocol.WriteWCommand(n, image.Skip(32 * n).Take(32).ToArray()));
            }
            Assert.Equal(S_COMMAND_RESULT.BUSY, protocol.WriteSCommand(0x1000, 0x103F, sum));
            Assert.Equal(S_COMMAND_RESULT.OK, protocol.WriteSCommand(0x1000, 0x103F, sum));
            Assert.Equal(C_COMMAND_RESULT.OK, protocol.WriteCCommand());
            Assert.Equal(E_RESULT.OK, protocol.Cleanup());

            Assert.Equal(image, unit.ProgramMemory.Skip(0x1000).Take(64));
        }

        [Fact]
        public void PggEepromUpdateWritesInCheckerModeAndVerifiesByCrcAndReadBack()
        {
            var unit = new PGG12B068Controller { BusyPolls = 0, BlockSize = 16 };
            var protocol = PggAt9600(unit, DATA_OBJECT_CODE.EEPROM);
            byte[] image = CheckText.Concat(new byte[23]).ToArray();

            Assert.Equal(E_RESULT.OK, protocol.WriteaCommand());
            Assert.Equal(E_RESULT.OK, protocol.WriteOCommand(0x200, out ushort size, Mode.Write));
            Assert.Equal(W_COMMAND_RESULT.OK, protocol.WriteWCommand(0, image.Take(16).ToArray()));
            Assert.Equal(W_COMMAND_RESULT.OK, protocol.WriteWCommand(1, image.Skip(16).ToArray()));
            Assert.Equal(C_COMMAND_RESULT.OK, protocol.WriteCCommand());
            Assert.Equal(E_RESULT.OK, protocol.WriteOCommand(0x200, out size, Mode.Read));
            Assert.Equal(c_COMMAND_RESULT.OK, protocol.WritecCommand(0x200, 0x208, 0x31C3));
            Assert.Equal(c_COMMAND_RESULT.MISMATCH, protocol.WritecCommand(0x200, 0x208, 0x31C4));
            Assert.Equal(R_COMMAND_RESULT.OK, protocol.WriteRCommand(1, out byte[] read));
            Assert.Equal(C_COMMAND_RESULT.OK, protocol.WriteCCommand());

            Assert.True(unit.CheckerMode);
            Assert.Equal(image, unit.Eeprom.Skip(0x200).Take(32));
            Assert.Equal(image.Skip(16), read);
        }

        [Fact]
        public void PggFailsOnErrorStatusBadChecksumsAndSilence()
        {
            var unit = new PGG12B068Controller { BusyPolls = 0 };
            var protocol = PggAt9600(unit, DATA_OBJECT_CODE.FIRMWARE);
            unit.ProgramMemory[0] = 0;
            Assert.Equal(E_RESULT.OK, protocol.WriteOCommand(0, out ushort size, Mode.Write));

            // Error status: a second start without C; a write into flash that is not erased.
            Assert.Equal(E_RESULT.FALSE, protocol.WriteOCommand(0, out size, Mode.Write));
            Assert.Equal(W_COMMAND_RESULT.ERROR, protocol.WriteWCommand(0, new byte[] { 1 }));

            // Checksums: a sum the memory does not hold; a corrupted reply, which E resends and a reports.
            Assert.Equal(S_COMMAND_RESULT.MISMATCH, protocol.WriteSCommand(0, 0x3F, 0));
            unit.CorruptReplies = 1;
            Assert.Equal(E_COMMAND_RESULT.OK, protocol.WriteECommand(0, 0x3F));
            unit.CorruptReplies = 1;
            Assert.Equal(E_RESULT.FALSE_CHECKSUM, protocol.WriteaCommand());

            unit.Silent = true;
            Assert.Equal(W_COMMAND_RESULT.ERROR, protocol.WriteWCommand(1, new byte[] { 1 }));
            Assert.Equal(C_COMMAND_RESULT.ERROR, protocol.WriteCCommand());
        }
    }
}
