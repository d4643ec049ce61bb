/*
 * Drives CProtocolRenesasRX and CProtocolRenesasRX66T against RX controller objects. It covers
 * device rejections: a wrong device code, an unreachable baud rate, locked blocks, misaligned or
 * repeated writes, ID protection and error codes. It also covers faulty answers: truncated, wrong
 * checksum, unknown code and silence. NoisyRX and NoisyRX66T pass every reply through a Line
 * function the test swaps between calls, so one connection meets each fault in turn. OpenRX and
 * OpenRX66T run the opening sequence up to where memory commands are accepted.
 */
using System;
using System.Linq;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Updater;
using Stubs.Controllers;
using Xunit;

namespace UpdaterTests
{
    public class RenesasRXProtocolTests
    {
        private readonly CLogger logger = new CLogger(m => { }, false);

        /// <summary>An RX controller whose answers pass through a faulty line.</summary>
        private class NoisyRX : RenesasRXController
        {
            /// <summary>
            /// Starts as identity so the opening sequence sees clean replies; the test replaces it
            /// only afterwards.
            /// </summary>
            public Func<byte[], byte[]> Line = d => d;
            public NoisyRX() : base("7003", 0xFFFF0000, 0x1000, 4) { }
            /// <summary>
            /// Every reply the base controller would send is rewritten by Line first, so faults
            /// apply only to answers, never to what the host sends.
            /// </summary>
            protected override void Reply(params byte[] data) { base.Reply(Line(data)); }
        }

        /// <summary>
        /// A 256-byte page from start through start + 255, byte i set to value(i).
        /// </summary>
        private static Page FilledPage(uint start, Func<int, byte> value)
        {
            var page = new Page(start, start + 255, 0, true, MemoryType.CodeFlash);
            page.Write(start, Enumerable.Range(0, 256).Select(value).ToList());
            return page;
        }

        /// <summary>
        /// The order matters: sync, device, clock mode, baud rate. PEStateTransition is left to the
        /// caller.
        /// </summary>
        private CProtocolRenesasRX OpenRX(RenesasRXController device, string code, int rate, float clock, sbyte sys, sbyte per)
        {
            var rx = new CProtocolRenesasRX(new CSerialPort("COM1", logger, device), logger);
            rx.OpenCommunicationAndSyncBaudrate();
            rx.SelectDevice(code);
            rx.SelectClockMode();
            rx.SelectBaudRate(rate, clock, sys, per);
            return rx;
        }

        [Fact]
        public void RxRejectionsRaiseWhatTheUpdaterCatches()
        {
            var device = new RenesasRXController("8c0C", 0xFFFF0000, 0x1000, 4);
            device.LockedBlocks.Add(1);
            var rx = new CProtocolRenesasRX(new CSerialPort("COM1", logger, device), logger);
            rx.OpenCommunicationAndSyncBaudrate();
            // The wrong device code is refused, and the right one is still accepted on the same
            // connection.
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.SelectDevice("7003"));
            rx.SelectDevice("8c0C");
            rx.SelectClockMode();
            // 15.97 MHz cannot make 115200 bps; the updater then tries the next lower rate.
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.SelectBaudRate(115200, 15.97f, 1, 1));
            rx.SelectBaudRate(57600, 15.97f, 1, 1);
            rx.PEStateTransition();

            // 0xFFFF1000 is 0x1000 past the start, in block 1, the block marked locked above.
            Assert.True(rx.CheckBlockLockStatus(0xFFFF1000));
            rx.BeginEraseMode();
            // BlockErase takes a block number, not an address; block 1 is locked, so the erase is
            // refused.
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.BlockErase(1));
            rx.EndEraseMode();

            rx.BeginWriteMode();
            // 0xFFFF0080 is 128 bytes into a 256-byte page, so the write is refused as a wrong
            // address.
            Assert.Throws<DUAIncorrectAddressException>(() => rx.WritePage(FilledPage(0xFFFF0080, i => 0)));
            rx.WritePage(FilledPage(0xFFFF0000, i => 0));
            // Writing ones over bytes just written as zeros, with no erase between, is refused.
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.WritePage(FilledPage(0xFFFF0000, i => 1)));
            rx.EndWriteMode();

            device.IdProtection = true;
            // With ID protection switched on, entering the programming state throws its own
            // exception type.
            Assert.Throws<DUAIDCodeNotComparedException>(() => rx.PEStateTransition());
        }

        [Fact]
        public void RxFaultyAnswersRaise()
        {
            var device = new NoisyRX();
            var rx = OpenRX(device, "7003", 38400, 12.5f, 8, 4);
            rx.PEStateTransition();

            // Drops the last byte of every reply, so the checksum answer is too short to read.
            device.Line = d => d.Take(d.Length - 1).ToArray();
            Assert.Throws<DUACanNotReadResponseException>(() => rx.GetChecksum());
            // Flips the low bit of the last byte, so the reply is complete but fails its check.
            device.Line = d => d.Select((b, i) => i == d.Length - 1 ? (byte)(b ^ 1) : b).ToArray();
            Assert.Throws<DUAGetResponseException>(() => rx.GetChecksum());
            // Every one-byte reply becomes 0x15, which BeginWriteMode does not recognize.
            device.Line = d => d.Length == 1 ? new byte[] { 0x15 } : d;
            Assert.Throws<DUAGetUnknownResponseException>(() => rx.BeginWriteMode());

            var silent = new RenesasRXController("7003", 0xFFFF0000, 0x1000, 4) { Silent = true };
            // Silence on a fresh connection fails already at the first sync.
            Assert.Throws<DUAGetResponseException>(() => new CProtocolRenesasRX(new CSerialPort("COM2", logger, silent), logger).OpenCommunicationAndSyncBaudrate());
        }
    

        private class NoisyRX66T : RenesasRX66TController
        {
            public Func<byte[], byte[]> Line = d => d;
            /// <summary>
            /// Same layout as the device in Rx66tRejectionsRaiseOrReturnWhatTheUpdaterChecks, so
            /// OpenRX66T opens both the same way.
            /// </summary>
            public NoisyRX66T() : base(0xFFFF0000, 0x10000, 0x00100000, 0x800) { }
            protected override void Reply(params byte[] data) { base.Reply(Line(data)); }
        }

        private CProtocolRenesasRX66T OpenRX66T(RenesasRX66TController device)
        {
            var rx = new CProtocolRenesasRX66T(new CSerialPort("COM1", logger, device), logger);
            rx.OpenCommunicationAndSyncBaudrate();
            // The device type answer is 24 bytes long.
            Assert.Equal(24, rx.GetDeviceType().Length);
            rx.SetEndianNotation();
            // Clock frequencies must be set before the baud rate of 38400 that follows.
            rx.SetClockFrequencies(16, 7.5f, 3.75f);
            rx.SetBaudRate(38400);
            return rx;
        }

        [Fact]
        public void Rx66tRejectionsRaiseOrReturnWhatTheUpdaterChecks()
        {
            // ID authentication on, with an ID of sixteen 0x42 bytes.
            var device = new RenesasRX66TController(0xFFFF0000, 0x10000, 0x00100000, 0x800)
            {
                IdAuthentication = true,
                Id = Enumerable.Repeat((byte)0x42, 16).ToArray()
            };
            var rx = OpenRX66T(device);
            // A rejected rate throws with the device's error code, and the connection stays usable
            // for the next calls.
            Assert.Equal(0xD4, Assert.Throws<DUARX66TGetResponseException>(() => rx.SetBaudRate(1000000)).ErrorCode);
            Assert.True(rx.IsIDAuthenticationModeEnabled());
            Assert.Throws<DUARX66TGetResponseException>(() => rx.EraseData());
            // A mismatching ID gives false instead of an exception; with the device ID changed to
            // sixteen 0xFF bytes the same call gives true.
            Assert.False(rx.SetSerialProgrammingID());
            device.Id = Enumerable.Repeat((byte)0xFF, 16).ToArray();
            Assert.True(rx.SetSerialProgrammingID());

            device.Locked = true;
            // A locked device raises LockStatusException, a separate type from the response
            // exceptions.
            Assert.Throws<LockStatusException>(() => rx.EraseData());
            device.Locked = false;
            rx.EraseData();
            rx.WritePage(FilledPage(0xFFFF0000, i => 0));
            // The second write of ones over the zeros just written is refused with error code
            // 0xE2.
            Assert.Equal(0xE2, Assert.Throws<DUARX66TGetResponseException>(() => rx.WritePage(FilledPage(0xFFFF0000, i => 1))).ErrorCode);
            // 0xFFFE0000 lies below the code flash start of 0xFFFF0000; the read is refused with
            // 0xD0.
            Assert.Equal(0xD0, Assert.Throws<DUARX66TGetResponseException>(() => rx.ReadBlock(0xFFFE0000)).ErrorCode);
        }

        [Fact]
        public void Rx66tFaultyAnswersRaise()
        {
            var device = new NoisyRX66T();
            var rx = OpenRX66T(device);

            device.Line = d => d.Take(d.Length - 1).ToArray();
            Assert.Throws<DUACanNotReadResponseException>(() => rx.GetChecksum());
            // Flips the byte before the last one, where the RX test flipped the last byte itself.
            device.Line = d => d.Select((b, i) => i == d.Length - 2 ? (byte)(b ^ 1) : b).ToArray();
            Assert.Throws<DUAGetResponseException>(() => rx.GetChecksum());
            // Replaces the last byte of every reply with 0x04, an answer IsBlank does not
            // recognize.
            device.Line = d => d.Select((b, i) => i == d.Length - 1 ? (byte)0x04 : b).ToArray();
            Assert.Throws<DUAGetUnknownResponseException>(() => rx.IsBlank(0xFFFF0000, 0xFFFF00FF));

            var silent = new RenesasRX66TController(0xFFFF0000, 0x100, 0x00100000, 0x100) { Silent = true };
            Assert.Throws<DUAGetResponseException>(() => new CProtocolRenesasRX66T(new CSerialPort("COM2", logger, silent), logger).OpenCommunicationAndSyncBaudrate());
        }
    }
}
