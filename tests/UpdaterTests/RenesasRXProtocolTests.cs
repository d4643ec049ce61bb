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
            public Func<byte[], byte[]> Line = d => d;
            public NoisyRX() : base("7003", 0xFFFF0000, 0x1000, 4) { }
            protected override void Reply(params byte[] data) { base.Reply(Line(data)); }
        }

        private static Page FilledPage(uint start, Func<int, byte> value)
        {
            var page = new Page(start, start + 255, 0, true, MemoryType.CodeFlash);
            page.Write(start, Enumerable.Range(0, 256).Select(value).ToList());
            return page;
        }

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
        public void RxErasesWritesChecksumsAndReadsTheUserArea()
        {
            var device = new RenesasRXController("7003", 0xFFFF0000, 0x1000, 16);
            device.Memory[0x1234] = 0x00;
            var rx = OpenRX(device, "7003", 115200, 12.5f, 8, 4);
            Assert.Equal(115200, device.BaudRate);

            var blocks = rx.ErasureBlockInformationInquiry();
            Assert.Equal(16, blocks.Count);
            Assert.Equal(15, blocks[Tuple.Create(0xFFFFF000u, 0xFFFFFFFFu)]);
            rx.PEStateTransition();
            Assert.Throws<DUAGetResponseException>(() => rx.CheckBlank());
            Assert.False(rx.CheckBlockLockStatus(0xFFFF1000));

            rx.BeginEraseMode();
            foreach (int id in blocks.Values) rx.BlockErase((uint)id);
            rx.EndEraseMode();
            rx.CheckBlank();

            var page = FilledPage(0xFFFF0100, i => (byte)i);
            rx.BeginWriteMode();
            rx.WritePage(page);
            rx.EndWriteMode();

            Assert.Equal(0xFFu * (0x10000 - 256) + 255 * 128, rx.GetChecksum());
            Assert.Equal(page.Data, rx.ReadBlock(0xFFFF0100));
            Assert.Equal(page.Data, device.Memory.Skip(0x100).Take(256));
            rx.CloseCommunication();
            Assert.False(device.IsOpen);
        }

        [Fact]
        public void RxRejectionsRaiseWhatTheUpdaterCatches()
        {
            var device = new RenesasRXController("8c0C", 0xFFFF0000, 0x1000, 4);
            device.LockedBlocks.Add(1);
            var rx = new CProtocolRenesasRX(new CSerialPort("COM1", logger, device), logger);
            rx.OpenCommunicationAndSyncBaudrate();
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.SelectDevice("7003"));
            rx.SelectDevice("8c0C");
            rx.SelectClockMode();
            // 15.97 MHz cannot make 115200 bps; the updater then tries the next lower rate.
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.SelectBaudRate(115200, 15.97f, 1, 1));
            rx.SelectBaudRate(57600, 15.97f, 1, 1);
            rx.PEStateTransition();

            Assert.True(rx.CheckBlockLockStatus(0xFFFF1000));
            rx.BeginEraseMode();
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.BlockErase(1));
            rx.EndEraseMode();

            rx.BeginWriteMode();
            Assert.Throws<DUAIncorrectAddressException>(() => rx.WritePage(FilledPage(0xFFFF0080, i => 0)));
            rx.WritePage(FilledPage(0xFFFF0000, i => 0));
            Assert.ThrowsAny<DUAGetResponseException>(() => rx.WritePage(FilledPage(0xFFFF0000, i => 1)));
            rx.EndWriteMode();

            device.IdProtection = true;
            Assert.Throws<DUAIDCodeNotComparedException>(() => rx.PEStateTransition());
        }

        [Fact]
        public void RxFaultyAnswersRaise()
        {
            var device = new NoisyRX();
            var rx = OpenRX(device, "7003", 38400, 12.5f, 8, 4);
            rx.PEStateTransition();

            device.Line = d => d.Take(d.Length - 1).ToArray();
            Assert.Throws<DUACanNotReadResponseException>(() => rx.GetChecksum());
            device.Line = d => d.Select((b, i) => i == d.Length - 1 ? (byte)(b ^ 1) : b).ToArray();
            Assert.Throws<DUAGetResponseException>(() => rx.GetChecksum());
            device.Line = d => d.Length == 1 ? new byte[] { 0x15 } : d;
            Assert.Throws<DUAGetUnknownResponseException>(() => rx.BeginWriteMode());

            var silent = new RenesasRXController("7003", 0xFFFF0000, 0x1000, 4) { Silent = true };
            Assert.Throws<DUAGetResponseException>(() => new CProtocolRenesasRX(new CSerialPort("COM2", logger, silent), logger).OpenCommunicationAndSyncBaudrate());
        }
    }
}
