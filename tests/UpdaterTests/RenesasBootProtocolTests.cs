/*
 * Drives the M16C and SH7046 boot protocols against controller objects and checks that status
 * errors, busy answers, bad sums, lost echoes, stalled writes and silence raise DUA exceptions,
 * mostly with the exact messages. M16 and BootSH7046 bring a protocol to the point where flash
 * commands are accepted. The SH7046 path first writes the kernel files that LoadMicroKernel and
 * LoadMainKernel send.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Protocol;
using DataProtocol.Updater;
using Stubs.Controllers;
using Xunit;

namespace UpdaterTests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these do not overlap other
    /// Settings tests that rewrite the same RAM-code files.
    /// </summary>
    [Collection("Settings")]
    public class RenesasBootProtocolTests
    {
        /// <summary>
        /// Shared by all tests; its empty action drops every message.
        /// </summary>
        private static readonly CLogger Logger = new CLogger(m => { }, false);

        private static CProtocolRenesasM16 M16(RenesasM16Controller m16c)
        {
            // The baud-rate sync runs before the protocol is returned, so tests start at the ID
            // check.
            var protocol = new CProtocolRenesasM16(new CSerialPort("COM1", Logger, m16c), Logger);
            protocol.OpenCommunicationAndSyncBaudrate();
            return protocol;
        }

        /// <summary>The updater's open in programming mode, up to the main kernel.</summary>
        private static CProtocolRenesasSH7046 BootSH7046(RenesasSH7046Controller sh)
        {
            // Writes the kernel .bin files beside the program before they are loaded; loader
            // address 0 because only the Toshiba loader file uses it.
            RamCodeFiles.Write(0);
            var protocol = new CProtocolRenesasSH7046(new CSerialPort("COM2", Logger, sh), Logger);
            protocol.OpenCommunicationAndSyncBaudrate(9600);
            protocol.LoadMicroKernel();
            // This code must match the controller's DeviceCode; a controller with another code
            // fails here during boot.
            protocol.SelectDevice(new byte[] { 0x30, 0x34, 0x30, 0x37 });
            protocol.SelectClockMode(CProtocolRenesasSH7046.E_ClockMode.Mode3);
            // ChangeBaudRate reports success as a bool; the line moves from 9600 to 115200 before
            // the main kernel is loaded.
            Assert.True(protocol.ChangeBaudRate(115200));
            protocol.LoadMainKernel();
            return protocol;
        }

        [Fact]
        public void M16StatusErrorsAndBusyThrow()
        {
            var wrongId = new RenesasM16Controller { IdCode = new byte[] { 1, 2, 3, 4, 5, 6, 7 } };
            // A seven-byte ID that differs from the one the protocol sends ends the check with "ID
            // mismatched".
            Assert.Equal("ID mismatched", Assert.Throws<DUAException>(() => M16(wrongId).EnsureIDMatched()).Message);

            var m16c = new RenesasM16Controller(0xF0000, 0x1000, 0x800);
            m16c.LockedBlocks.Add(0xF0800);
            var protocol = M16(m16c);
            protocol.EnsureIDMatched();
            // 0xF08FF is not the listed 0xF0800 itself, yet it reports locked, and erasing through
            // the same address fails.
            Assert.True(protocol.CheckBlockLockStatus(0xF08FF));
            Assert.Equal("Erase Error", Assert.Throws<DUAException>(() => protocol.BlockErase(0xF08FF)).Message);

            var page = new MemoryMap(0xF0000, 0xF00FF, 256, true, MemoryType.CodeFlash).GetPages()[0];
            page.Write(0xF0000, new byte[] { 0x0F }.ToList());
            protocol.WritePage(page);
            // Flash programming can only clear bits. The byte now holds 0x0F, and 0xF0 needs its
            // upper four bits set back to 1 without an erase, so the second write fails with
            // "Program Error".
            page.Write(0xF0000, new byte[] { 0xF0 }.ToList());
            Assert.Equal("Program Error", Assert.Throws<DUAException>(() => protocol.WritePage(page)).Message);

            // The erase tolerates nine busy status reads; ten makes the same erase throw "CPU is
            // Busy".
            m16c.BusyReads = 9;
            protocol.BlockErase(0xF00FF);
            m16c.BusyReads = 10;
            Assert.Equal("CPU is Busy", Assert.Throws<DUAException>(() => protocol.BlockErase(0xF00FF)).Message);
        }

        [Fact]
        public void SH7046ErrorBusyAndBadSumAnswersThrow()
        {
            var other = new RenesasSH7046Controller(0x400) { DeviceCode = new byte[] { 0x30, 0x30, 0x30, 0x31 } };
            // The DeviceCode here differs from the one BootSH7046 selects, so the boot stops at
            // SelectDevice with this message.
            Assert.Equal("Error response Device code mismatch error", Assert.Throws<DUAGetResponseException>(() => BootSH7046(other)).Message);

            // With one erase inquiry pending, the first status check throws and the second, on the
            // same connection, passes.
            var sh = new RenesasSH7046Controller(0x400) { EraseInquiries = 1 };
            var protocol = BootSH7046(sh);
            Assert.Throws<DUAException>(() => protocol.EnsureBootStatusVerified());
            protocol.EnsureBootStatusVerified();

            // 0x3FF is the last byte of the 0x400-byte flash; one non-erased byte there is enough
            // for the blank check to fail.
            sh.Flash[0x3FF] = 0x7F;
            Assert.Equal("Device is not erased", Assert.Throws<DUAException>(() => protocol.EnsureDeviceBlank()).Message);

            sh.Noise = true;
            // A noisy answer to the checksum request fails with a response exception rather than a
            // wrong sum.
            Assert.Equal("Failed to get the checksum from the device", Assert.Throws<DUAGetResponseException>(() => protocol.GetDeviceCheckSum()).Message);
        }

        /// <summary>
        /// An SH7046 on a line that fails at the host's given write, counted from 1: the answers to
        /// it are lost, or it and every later write time out.
        /// </summary>
        private class FaultyLineSH7046 : RenesasSH7046Controller, ISerialPort
        {
            /// <summary>
            /// Writes counted from 1 across the whole connection, including the sync bytes.
            /// </summary>
            private int writes;
            public int LostWrite, StalledWrite;

            void ISerialPort.Write(byte[] buffer, int offset, int count)
            {
                // Once the count reaches StalledWrite, if it is above 0, this write and every
                // later one throw TimeoutException before reaching the controller.
                if (++writes >= StalledWrite && StalledWrite > 0) throw new TimeoutException();
                // Silent is true only for the write numbered LostWrite and is cleared on the next
                // write. With LostWrite 0 it is never set, since the count starts at 1.
                Silent = writes == LostWrite;
                Write(buffer, offset, count);
            }
        }

        /// <summary>Writes 1 to 4 are the sync, 0x55 and the size; 5 and 6 the micro kernel's 128-byte blocks.</summary>
        [Theory]
        [InlineData(5, 0)]
        [InlineData(0, 6)]
        public void SH7046MicroKernelFailsOnALostEchoOrAStalledWrite(int lostWrite, int stalledWrite)
        {
            RamCodeFiles.Write(0);
            var sh = new FaultyLineSH7046 { LostWrite = lostWrite, StalledWrite = stalledWrite };
            var protocol = new CProtocolRenesasSH7046(new CSerialPort("COM2", Logger, sh), Logger);
            protocol.OpenCommunicationAndSyncBaudrate(9600);
            // Run on a task with a 10 s limit, so a transfer that hangs fails the test instead of
            // blocking it.
            Task load = Task.Run(() => protocol.LoadMicroKernel());
            Assert.True(Task.WaitAny(new[] { load }, 10000) == 0, "the transfer hangs");
            // The task wraps the exception in an AggregateException, hence InnerException. A lost
            // echo and a port timeout both surface as "Failed to echo".
            Assert.Equal("Failed to echo", Assert.IsType<DUAGetResponseException>(load.Exception?.InnerException).Message);
        }

        [Fact]
        public void SilentControllersAreReported()
        {
            // The silent M16 fails three ways: the ID check throws, the blank check returns false,
            // and the checksum read throws a different exception type.
            var m16 = M16(new RenesasM16Controller { Silent = true });
            Assert.Throws<DUAGetResponseException>(() => m16.EnsureIDMatched());
            Assert.False(m16.CheckBlank(0xF0000, 0xF00FF));
            Assert.Throws<DUACanNotReadResponseException>(() => m16.GetChecksum(new MemoryMap(0xF0000, 0xF00FF, 256, true, MemoryType.CodeFlash)));

            var sh = new RenesasSH7046Controller(0x400);
            // Silence at the first sync throws from OpenCommunicationAndSyncBaudrate itself,
            // whereas silence after a full boot only shows at the next command.
            Assert.Throws<DUAGetResponseException>(() => new CProtocolRenesasSH7046(new CSerialPort("COM2", Logger, new RenesasSH7046Controller { Silent = true }), Logger).OpenCommunicationAndSyncBaudrate(9600));
            var protocol = BootSH7046(sh);
            sh.Silent = true;
            Assert.Throws<DUAGetResponseException>(() => protocol.GetDeviceCheckSum());
        }
    }
}
