/*
 * Drives the Nordavia and Shiga RAM monitor protocols and the PGG12B068 protocol against
 * controller objects reached through CSerialPort. Each test builds a fresh controller and its
 * protocol, then flips the controller's fault switches (BusyPolls, CorruptReplies, Silent, a stray
 * byte) between calls on the same connection. It checks how each fault comes back: a FALSE result,
 * an ERROR, MISMATCH or ABNORMAL_END code, or a DUA exception.
 */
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
        /// <summary>
        /// One logger with an empty message action, shared by every port and protocol the tests
        /// build.
        /// </summary>
        private readonly CLogger logger = new CLogger(m => { }, false);

        /// <summary>
        /// Unlike PggAt9600, this neither passes line settings nor opens the port, so the tests
        /// that use it call ProtocolInit or Init before any other command.
        /// </summary>
        private CSerialPort Line(ControllerPort controller)
        {
            return new CSerialPort("COM9", logger, controller);
        }

        /// <summary>
        /// The port opens at 9600 baud, 8 data bits, even parity, one stop bit and no handshake, so
        /// the test that uses it goes straight to the O command without calling Init.
        /// </summary>
        private CProtocolPGG12B068 PggAt9600(PGG12B068Controller unit, DATA_OBJECT_CODE code)
        {
            var line = new CSerialPort("COM9", new CSerialPortSettings(9600, 8, StopBits.One, Parity.Even, Handshake.None), logger, unit);
            line.Open();
            return new CProtocolPGG12B068(line, logger, code, TARGET.MAIN_REMOTE_CONTROLLER);
        }

        [Fact]
        public void NordaviaFailsOnErrorStatusBadReplyChecksumAndSilence()
        {
            var unit = new RamMonitorNordaviaController { Flash = new[] { new byte[16] } };
            var protocol = new CProtocolRamMonitorNordavia(Line(unit), logger);
            // ReadInfo and ReadInfoExt fill these by ref; only their FALSE results are checked,
            // once the unit is silent.
            ushort id = 0;
            uint ext = 0;
            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());

            // Error status: an erase of a bank the unit lacks; a CRC over a range past the NVM.
            Assert.Equal(E_RESULT.OK, protocol.ProtocolFlashErase_Send(FLASH_BANK.BANKB));
            // Sending the erase returns OK because only the request goes out; the error status
            // shows up when the result is polled.
            Assert.Equal(E_RESULT.FALSE, protocol.ProtocolFlashErase_Result(1));
            unit.BusyPolls = 0;
            Assert.Equal(E_RESULT.OK, protocol.NVMWriteCRCCommand(1));
            // On ABNORMAL_END no CRC bytes come back, so the out array is empty rather than null.
            Assert.Equal(CRC_STATUS.ABNORMAL_END, protocol.NVMReadCRCCommand(0, 0x10000, out byte[] crc, 1));
            Assert.Empty(crc);

            // A bad checksum fails the ack; the updater's resend then succeeds.
            unit.CorruptReplies = 1;
            // CorruptReplies = 1 spoils a single reply. The write returns OK, the ack check
            // catches the bad checksum and reports FALSE, and the repeated write and check both
            // pass.
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEpromWrite(0x20, 0x42));
            Assert.Equal(E_RESULT.FALSE, protocol.CheckWriteEepromAck(10));
            Assert.Equal(E_RESULT.OK, protocol.ProtocolEEpromWrite(0x20, 0x42));
            Assert.Equal(E_RESULT.OK, protocol.CheckWriteEepromAck(10));

            // With the unit silent, both info reads report FALSE rather than throwing.
            unit.Silent = true;
            Assert.Equal(E_RESULT.FALSE, protocol.ReadInfo(ref id));
            Assert.Equal(E_RESULT.FALSE, protocol.ReadInfoExt(ref ext));
        }

        [Fact]
        public void NordaviaNvmCrcComesAsAStatusAndThreeBytes()
        {
            var unit = new RamMonitorNordaviaController { BusyPolls = 0 };
            Encoding.ASCII.GetBytes("123456789").CopyTo(unit.Nvm, 0x100);
            var protocol = new CProtocolRamMonitorNordavia(Line(unit), logger);
            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());
            Assert.Equal(E_RESULT.OK, protocol.NVMWriteCRCCommand(1));
            // The nine ASCII digits copied above sit at 0x100 through 0x108, the range the CRC is
            // asked for.
            Assert.Equal(CRC_STATUS.OK, protocol.NVMReadCRCCommand(0x100, 0x108, out byte[] crc, 1));
            // The status comes back as the return value and the three CRC bytes in the out array.
            Assert.Equal(new byte[] { 0x02, 0xCF, 0x21 }, crc);
        }

        [Fact]
        public void ShigaFailsOnNakBadReplyChecksumAndSilence()
        {
            // A 0x100-byte EEPROM, so the write to address 0x100 is one past its end and is
            // refused with FALSE.
            var unit = new RamMonitorShigaController { Eeprom = new byte[0x100] };
            var protocol = new CProtocolRamMonitorShiga(Line(unit), logger);
            ushort id = 0;
            Assert.Equal(E_RESULT.OK, protocol.ProtocolInit());

            Assert.Equal(E_RESULT.FALSE, protocol.ProtocolEEpromWrite(0x100, 1));
            unit.CorruptReplies = 1;
            // Unlike Nordavia, where a bad checksum is reported as FALSE, a corrupted Shiga reply
            // to a read throws.
            Assert.Throws<DUAGetResponseException>(() => protocol.ProtocolEEPROMRead(0x10));

            unit.Silent = true;
            Assert.Equal(E_RESULT.FALSE, protocol.ReadInfo(ref id));
            // On silence ReadInfo still reports FALSE, while the init-complete command throws.
            Assert.Throws<DUAException>(() => protocol.ProtocolInitCompleteCommand());
        }

        /// <summary>A PGG12B068 on a line that puts a stray '!' ahead of the answers to the host's next write.</summary>
        private class StrayBytePgg : PGG12B068Controller
        {
            public bool Stray;

            protected override void OnReceived()
            {
                // Stray works once: the '!' is queued before the base handling of the received
                // write, then cleared, so only that write's answers are preceded by it.
                if (Stray) Answer((byte)'!');
                Stray = false;
                base.OnReceived();
            }
        }

        [Fact]
        public void PggNegotiationFallsBackToALowerRateAfterAStrayByte()
        {
            var unit = new StrayBytePgg { MaxBaudRate = 38400 };
            var protocol = new CProtocolPGG12B068(Line(unit), logger, DATA_OBJECT_CODE.FIRMWARE, TARGET.MAIN_REMOTE_CONTROLLER);
            Assert.Equal(E_RESULT.OK, protocol.Init());
            Assert.Equal(E_RESULT.OK, protocol.WriteBreakCommand());
            unit.Stray = true;
            // The stray byte lands ahead of the answers to the U command's first write, yet U
            // returns OK and the line ends at the unit's MaxBaudRate of 38400.
            Assert.Equal(E_RESULT.OK, protocol.WriteUCommand(1));
            Assert.Equal(38400, unit.LineRate);
        }

        [Fact]
        public void PggFailsOnErrorStatusBadChecksumsAndSilence()
        {
            var unit = new PGG12B068Controller { BusyPolls = 0 };
            var protocol = PggAt9600(unit, DATA_OBJECT_CODE.FIRMWARE);
            // Address 0 holds 0 rather than an erased value, so the W write of one byte there is
            // refused.
            unit.ProgramMemory[0] = 0;
            // A start in write mode at address 0; the returned size is not checked here.
            Assert.Equal(E_RESULT.OK, protocol.WriteOCommand(0, out ushort size, Mode.Write));

            // Error status: a second start without C; a write into flash that is not erased.
            Assert.Equal(E_RESULT.FALSE, protocol.WriteOCommand(0, out size, Mode.Write));
            Assert.Equal(W_COMMAND_RESULT.ERROR, protocol.WriteWCommand(0, new byte[] { 1 }));

            // Checksums: a sum the memory does not hold; a corrupted reply, which E resends and a reports.
            Assert.Equal(S_COMMAND_RESULT.MISMATCH, protocol.WriteSCommand(0, 0x3F, 0));
            unit.CorruptReplies = 1;
            Assert.Equal(E_COMMAND_RESULT.OK, protocol.WriteECommand(0, 0x3F));
            // Set again because the corrupted reply that E resent has used up the previous count.
            unit.CorruptReplies = 1;
            Assert.Equal(E_RESULT.FALSE_CHECKSUM, protocol.WriteaCommand());

            unit.Silent = true;
            // On silence W and C return their ERROR codes instead of throwing.
            Assert.Equal(W_COMMAND_RESULT.ERROR, protocol.WriteWCommand(1, new byte[] { 1 }));
            Assert.Equal(C_COMMAND_RESULT.ERROR, protocol.WriteCCommand());
        }
    }
}
