using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Updater;
using Stubs.Controllers;
using Xunit;

namespace UpdaterTests
{
    [Collection("Settings")]
    public class ToshibaProtocolTests
    {
        private readonly CLogger logger = new CLogger(m => { }, false);

        /// <summary>Writes the RAM loader file the protocol reads: address, size, then the code.</summary>
        private static byte[] WriteLoader(uint address)
        {
            byte[] code = { 0x12, 0x34, 0x56, 0x78, 0x9A };
            byte[] head = { (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address, 0, (byte)code.Length };
            File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ToshibaRamCode.FileName), head.Concat(code).ToArray());
            return code;
        }

        // Remap offsets and page sizes as UpdateProcedureFactory passes them to CUpdaterToshiba.
        [Theory]
        [InlineData(false, -0xF70000, 0x400)]
        [InlineData(true, 0x3F800000, 0x200)]
        public void UpdaterSequenceWritesAndSumsTheFlash(bool tx03, int remap, int pageSize)
        {
            var controller = tx03 ? ToshibaController.TX03(0x1000, 0x400) : new ToshibaController(0, 0x1000, 0x1000, 0x400);
            byte[] code = WriteLoader(controller.RamStart + 0x10);
            controller.Flash[3] = 0x5A;
            var port = new CSerialPort("COM1", logger, controller);
            IProtocolToshiba protocol = tx03 ? new CProtocolToshibaTX03(port, logger) : new CProtocolToshiba(port, logger);
            var program = Enumerable.Range(0, 700).Select(i => (byte)i).ToList();
            var data = new List<Tuple<uint, List<byte>>> { Tuple.Create((uint)(controller.FlashStart - remap + 0x10), program) };
            var flash = new MemoryMap(controller.FlashStart, controller.FlashStart + 0xFFF, pageSize, false, MemoryType.CodeFlash);

            protocol.OpenCommunicationAndSetBaudrate();
            Assert.Equal((0xFFF * 0xFF + 0x5A) & 0xFFFF, protocol.GetRomChecksum());
            protocol.ChipErase();
            protocol.TransferRamProgram();
            Assert.Equal(code, controller.Ram.Skip(0x10).Take(code.Length));
            Assert.True(protocol.CheckBlank());
            var pages = new PageGenerator(data, flash, remap);
            for (Page page; (page = pages.GetNext(true)) != null;)
            {
                protocol.WritePage(page);
            }
            Assert.Equal(program, controller.Flash.Skip(0x10).Take(program.Count));
            // CUpdaterToshiba.UpdateChecksum: the sum of every page of the flash range.
            int sum = 0;
            pages = new PageGenerator(data, new MemoryMap(flash.GetPages().First().Start, flash.GetPages().Last().End, pageSize, false, MemoryType.CodeFlash), remap);
            for (Page page; (page = pages.GetNext(false)) != null;)
            {
                sum += page.Data.Take(pageSize).Sum(b => b);
            }
            Assert.Equal((ushort)sum, protocol.GetRamChecksum());

            // CUpdaterToshiba.DriverErase: 0x800 blocks, or the whole flash when the chip says so.
            if (protocol.CanEraseChip())
            {
                for (uint block = controller.FlashStart; block < controller.FlashStart + 0x1000; block += 0x800)
                {
                    protocol.EraseRamMemory(BitConverter.GetBytes(block).Reverse().ToArray(), new byte[] { 0x08, 0x00 });
                }
            }
            else
            {
                protocol.EraseRamMemory(null, null);
            }
            Assert.True(protocol.CheckBlank());
            protocol.CloseCommunication();
            Assert.False(controller.IsOpen);
        }

        [Fact]
        public void RefusalsAndSilenceRaiseExceptions()
        {
            WriteLoader(0x20000010);
            var controller = ToshibaController.TX03(0x1000, 0x400);
            controller.Flash[0] = 0;
            var protocol = new CProtocolToshibaTX03(new CSerialPort("COM1", logger, controller), logger);
            protocol.OpenCommunicationAndSetBaudrate();

            // The boot ROM takes the RAM program only after the chip erase.
            Assert.Throws<DUAChecksumException>(() => protocol.TransferRamProgram());
            protocol.ChipErase();
            protocol.TransferRamProgram();

            // A page over unerased flash fails the device's verify.
            var page = new Page(0x3F800000, 0x3F8001FF, 0, false, MemoryType.CodeFlash);
            page.Write(0x3F800000, new List<byte> { 0x5A });
            protocol.WritePage(page);
            Assert.False(protocol.CheckBlank());
            page.Write(0x3F800000, new List<byte> { 0xA5 });
            Assert.Throws<DUACommandException>(() => protocol.WritePage(page));

            controller.Silent = true;
            Assert.Throws<DUAGetResponseException>(() => protocol.GetRamChecksum());
        }

        [Fact]
        public void Crc16GivesTheCatalogueCheckValue()
        {
            Assert.Equal(0x31C3, new Crc16(Crc16Mode.STANDARD_XMODEM).ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
