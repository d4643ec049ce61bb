/*
 * These tests run the TX03 protocol against a simulated Toshiba controller behind a serial port
 * stub. They check that a refused command, a lost acknowledge and a silent device each raise their
 * own exception, and that the CRC-16 XMODEM routine gives its check value. Each protocol test
 * writes the RAM code files first, then opens communication and erases before it sends the RAM
 * program.
 */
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
        /// <summary>
        /// The logger's callback drops every message.
        /// </summary>
        private readonly CLogger logger = new CLogger(m => { }, false);

        [Fact]
        public void RefusalsAndSilenceRaiseExceptions()
        {
            RamCodeFiles.Write(0x20000010);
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

            // From here the controller sends no answers, so reading the checksum reply fails.
            controller.Silent = true;
            Assert.Throws<DUAGetResponseException>(() => protocol.GetRamChecksum());
        }

        /// <summary>A TX03 whose answers to the host's LostWrite-th write from now are lost on the line.</summary>
        private class LossyTX03 : ToshibaController
        {
            /// <summary>
            /// Counts down once per host write; only the write that brings it to zero goes
            /// unanswered.
            /// </summary>
            public int LostWrite;

            public LossyTX03() : base(0x3F800000, 0x1000, 0x20000000, 0x400) { }

            protected override void OnReceived()
            {
                // Example with 4: the writes leave 3, 2, 1 and 0, so only the fourth is silenced.
                // The fifth gives -1 and is answered again. Set before the base call so this
                // write's own answer is suppressed.
                Silent = --LostWrite == 0;
                base.OnReceived();
            }
        }

        [Fact]
        public void ALostDataBlockAcknowledgeRaisesAnException()
        {
            RamCodeFiles.Write(0x20000010);
            var controller = new LossyTX03();
            var protocol = new CProtocolToshibaTX03(new CSerialPort("COM1", logger, controller), logger);
            protocol.OpenCommunicationAndSetBaudrate();
            protocol.ChipErase();
            // The command, the fill block, the address and size block, then the code block.
            controller.LostWrite = 4;
            Assert.Throws<DUAGetResponseException>(() => protocol.TransferRamProgram());
        }

        [Fact]
        public void Crc16GivesTheCatalogueCheckValue()
        {
            // The ASCII digits one to nine are the usual check input for CRC-16/XMODEM.
            Assert.Equal(0x31C3, new Crc16(Crc16Mode.STANDARD_XMODEM).ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
