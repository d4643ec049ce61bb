/*
 * Supplies the Toshiba-specific steps that the CUpdaterSoftware base calls while updating a device
 * over the Toshiba boot protocol. Opening in Write mode erases the chip, uploads a RAM program and
 * runs a blank check, once per communication session. Pages are written one at a time, and a
 * running byte sum of each page is later compared with a checksum read back from the device.
 * Reading memory and checking blank through this driver throw NotSupportedException.
 */
using System;
using System.Text;
using DataProtocol;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Parser;
using DataProtocol.Updater;

namespace UpdaterFacade.Updater
{
    public class CUpdaterToshiba : CUpdaterSoftware
    {
        IProtocolToshiba protocol;
        /// <summary>
        /// Set once the RAM program is loaded, so a second Write open skips the erase and upload.
        /// It also selects whether DriverVerify reads the RAM or the ROM checksum, and teardown
        /// clears it.
        /// </summary>
        bool isRamCodeLoaded;
        public const ushort ToshibaPageSize = 0x400;
        public const ushort ToshibaTX03PageSize = 0x200;
        public const int ToshibaRemappingOffset = -0xF70000;
        public const int ToshibaTX03RemappingOffset = 0x3F800000;
        public const string ExclusionFilter = null;

        public CUpdaterToshiba(IProtocolToshiba protocol, IMemoryMap memoryMap, Logger logger, CParsedData data, int remappingOffset, ushort pageSize)
           : base(memoryMap, logger, data)
        {
            this.isRamCodeLoaded = false;
            this.protocol = protocol;
            this.RemappingOffset = remappingOffset;
            this.PageSize = pageSize;
        }

        protected override bool DriverCheckBlank()
        {
            throw new NotSupportedException();
        }

        protected override void DriverPrepareWrite()
        {
        }

        protected override void DriverWrite(Page p)
        {
            this.protocol.WritePage(p);
        }

        protected override void DriverEndWrite()
        {
        }

        protected override bool DriverVerify(object checksum)
        {
            // The value arrives as a boxed int, so it is unboxed to int before being cut to 16
            // bits; unboxing straight to UInt16 would throw InvalidCastException. For example, a
            // sum of 0x12345 is compared as 0x2345.
            UInt16 calculatedChecksum = (UInt16)(int)checksum;
            UInt16 verifiedChecksum = 0;

            if (!this.isRamCodeLoaded)
            {
                verifiedChecksum = this.protocol.GetRomChecksum();
            }
            else
            {
                verifiedChecksum = this.protocol.GetRamChecksum();
            }

            Console.WriteLine("Calculated checksum: 0x" + calculatedChecksum.ToString("X") + " checksum read: 0x" + verifiedChecksum.ToString("X"));
            return (verifiedChecksum == calculatedChecksum);
        }

        protected override void DriverErase()
        {
            this.Logger.Log(this, "UPT_BlockEraseStart", E_DEBUG_LEVEL.INFO);

            if (this.protocol.CanEraseChip())
            {
                // Each memory-map page gets its own erase call with a fixed size of 0x800. The
                // address and size bytes are reversed on little-endian hosts so the most
                // significant byte is sent first, for example 0x800 is sent as 08 00.
                for (int page = 0; page < this.MemoryMap.GetPages().Count; page++)
                {
                    Byte[] address = System.BitConverter.GetBytes(this.MemoryMap.GetPages()[page].Start);

                    if (System.BitConverter.IsLittleEndian)
                    {
                        System.Array.Reverse(address);
                    }

                    Byte[] size = System.BitConverter.GetBytes((Int16)0x800);

                    if (System.BitConverter.IsLittleEndian)
                    {
                        System.Array.Reverse(size);
                    }

                    this.protocol.EraseRamMemory(address, size);
                }
            }
            else
            {
                this.protocol.EraseRamMemory(null, null);
            }
        }

        protected override void DriverSetupCommunication()
        {
            this.protocol.OpenCommunicationAndSetBaudrate();
        }

        protected override void DriverOpen(Mode mode)
        {
            // open driver for flashing mode only
            if (!this.isRamCodeLoaded && (mode == Mode.Write))
            {
                this.protocol.ChipErase();
                this.protocol.TransferRamProgram();
                this.protocol.CheckBlank();
                this.isRamCodeLoaded = true;
            }
        }

        protected override void DriverClose()
        {
        }

        /// <summary>
        /// The Toshiba boot protocol has no memory read, as with the PGG12B068 and SH7046 updaters.
        /// </summary>
        protected override byte[] DriverRead(uint startAddress)
        {
            throw new NotSupportedException();
        }

        protected override void DriverTearDownCommunication()
        {
            // The flag is cleared before closing, so it is reset even if CloseCommunication
            // throws. The next Write open then erases and uploads again.
            this.isRamCodeLoaded = false;
            this.protocol.CloseCommunication();
        }

        protected override void InitChecksum(out object checksum)
        {
            checksum = 0;
        }

        protected override void UpdateChecksum(Page p, ref object currentChecksum)
        {
            Int32 cs = (Int32)currentChecksum;

            // Sums exactly PageSize bytes of p.Data, so Data must hold at least that many bytes.
            // For example, 0x400 bytes of 0xFF add 0x3FC00, which is truncated to 16 bits only in
            // DriverVerify.
            for (int b = 0; b < this.PageSize; b++)
            {
                cs = cs + p.Data[b];
            }

            currentChecksum = cs;
        }
    }
}
