/*
 * Drives EEPROM updates on a PGG12B068 device by turning the base updater's driver hooks into
 * protocol commands. DriverOpen sends the O command, which returns the block size and resets the
 * block counter. DriverWrite and DriverRead then move one block per call and advance that counter.
 * DriverClose sends the C command only while the driver is open. DriverVerify checks a written
 * range by CRC16 through the c command and, once that command is rejected, switches for good to a
 * byte sum sent through the S command. Liveness checks, EEPROM initialisation and info reads go
 * through a separate RAM monitor protocol, and IsAlive may switch the shared connection to 9600
 * baud.
 */
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;

namespace UpdaterFacade.Updater
{
    public class CUpdaterEepromPGG12B068 : CUpdaterEeprom
    {
        /// <summary>
        /// Command channel for open, close, block read and write, verify, software suspend and
        /// cleanup.
        /// </summary>
        private DataProtocol.Protocol.ProtocolInterface.IProtocolPGG12B068 protocol;
        private ushort serialNumber;
        /// <summary>
        /// Second protocol, used for liveness checks, EEPROM initialisation, and info and
        /// software-version reads.
        /// </summary>
        private DataProtocol.Protocol.ProtocolInterface.IProtocolRamMonitorNordavia eepromRamMonitorProtocol;

        /// <summary>
        /// Start address given to the last successful DriverOpen; it is only used to build Address
        /// for log and exception text.
        /// </summary>
        private uint openAddress;
        /// <summary>
        /// Block size reported by the device when the driver is opened.
        /// </summary>
        private int rwSize;
        // Does driver is in open state or not
        private bool driverOpened;
        /// <summary>
        /// Passed to WaitForAliveStatus after the EEPROM init command. It is separate from the
        /// InitDelay property, which the constructor sets to 0.
        /// </summary>
        private const int initDelay = 40;

        /// <summary>
        /// Connection whose baud rate IsAlive changes while probing the device.
        /// </summary>
        private ICommunication commObj;
        /// <summary>
        /// Gets the next address
        /// </summary>
        private uint Address
        {
            // Address of the current block. Example: openAddress 0x1000, rwSize 16 and
            // serialNumber 3 give 0x1000 + 48 = 0x1030.
            get { return openAddress + (uint)(serialNumber * rwSize); }
        }

        /// <summary>
        /// Starts true. DriverVerify clears it the first time the c command returns neither OK nor
        /// MISMATCH, and from then on this instance verifies only through the S command.
        /// </summary>
        private bool supportscCommand = true;

        /// <summary>
        /// CUpdaterEepromPGG12B068 Constructor
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="eepromInitProtocol"></param>
        /// <param name="_Communication"></param>
        /// <param name="logger"></param>
        /// <param name="data"></param>
        /// <param name="writer"></param>
        public CUpdaterEepromPGG12B068(IProtocolPGG12B068 protocol,IProtocolRamMonitorNordavia eepromInitProtocol,  ICommunication _Communication,Logger logger, CParsedData data, UpdaterFacade.Resource.IResource writer = null) : base(logger, logInterval, data, writer)
        {
            this.logger = logger;
            this.protocol = protocol;
            this.eepromRamMonitorProtocol = eepromInitProtocol;
            this.driverOpened = false;
            // These delays replace the values set by the base constructor. The logInterval passed to the
            // base is not one of them.
            this.WriteDelay = 0;
            this.InitDelay = 0;
            this.EnforceOnDelay = enforcePowerCycleDelay;
            this.commObj = _Communication;
        }

        #region CUpdaterEeprom implementation

        /// <summary>
        /// Opens the PGG12B068 driver and prepare for read/write it.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        protected override int DriverOpen(uint address, Mode mode)
        {
            // Filled through WriteOCommand's out parameter; it is never used if the command fails.
            ushort maxRWSize = 0;
            // Enter configuration mode in the PGG12B068
            if (this.protocol.WriteOCommand(address, out maxRWSize, mode) != E_RESULT.OK)
            {
                logger.Log(this, "UPPGG_OCommandFailed", E_DEBUG_LEVEL.INFO);
                // The throw happens before any field is set, so openAddress, serialNumber and
                // driverOpened keep their earlier values.
                throw new DriverOpenException("WriteOCommand failed");
            }
            this.openAddress = address;
            // Each open restarts block counting at zero, so Address starts again at openAddress.
            this.serialNumber = 0;
            // The maximum read/write size reported by the device becomes the stride used by Address.
            this.rwSize = maxRWSize;
            this.driverOpened = true;
            // The device's block size is returned to the base updater as the size of one read or
            // write.
            return maxRWSize;
        }

        /// <summary>
        /// Closes the PGG12B068 driver and prepare for write/read.
        /// </summary>
        protected override void DriverClose()
        {
            // A close without a successful open sends nothing, and a second close is a no-op.
            if (this.driverOpened)
            {
                // Exit configuration mode
                if (this.protocol.WriteCCommand() != C_COMMAND_RESULT.OK)
                {
                    logger.Log(this, "UPPGG_CCommandFailed", E_DEBUG_LEVEL.INFO);
                    // driverOpened stays true on failure, so a later DriverClose sends the C
                    // command again.
                    throw new DriverCloseException("WriteCCommand failed");
                }
                this.driverOpened = false;
            }
        }

        /// <summary>
        /// Writes the data block into the PGG12B068.
        /// </summary>
        /// <param name="dataBlock"></param>
        protected override void DriverWrite(Block dataBlock)
        {
            W_COMMAND_RESULT ret;
            // BUSY is retried with no limit and no pause; any other result ends the loop.
            do
            {
                // The serial number sent comes from the block itself. The serialNumber field,
                // which only feeds Address in messages, advances separately below.
                ret = this.protocol.WriteWCommand((ushort)dataBlock.SerialNumber, dataBlock.Data);
            } while (ret == W_COMMAND_RESULT.BUSY);

            if (ret != W_COMMAND_RESULT.OK)
            {
                logger.Log(this, "UPGG_WCommandFailed", Address.ToString("X6"), E_DEBUG_LEVEL.INFO);
                throw new DriverWriteException("Could not write EEPROM value at address " + Address.ToString());
            }
            ++serialNumber;
        }

        protected override void DriverPrepareWrite()
        {
            // Waits up to powerOnTimeout for the device to be powered on before its software is suspended.
            this.WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
            // A failed a command is only logged by DriverSuspendSoftware, so write preparation
            // carries on.
            this.DriverSuspendSoftware();
        }

        /// <summary>
        /// Reads a specified number of blocks from a PGG12B068.
        /// </summary>
        /// <returns></returns>
        protected override byte[] DriverRead()
        {
            R_COMMAND_RESULT ret;
            byte[] rwData;
            do
            {
               // BUSY is retried without limit here too, as in DriverWrite.
               ret = this.protocol.WriteRCommand(this.serialNumber, out rwData);
            } while (ret == R_COMMAND_RESULT.BUSY);

            if (ret != R_COMMAND_RESULT.OK)
            {
                // A read failure throws without logging and leaves serialNumber unchanged.
                throw new DUAException("WriteRCommand failed in DriverRead of EEPROM PGG12B068");
            }
            // The counter advances once the block is read, so a busy retry asks for the same
            // serial number.
            ++this.serialNumber;
            return rwData;
        }

        /// <summary>
        /// Setups the communication between the PGG12B068 and the Updater.
        /// </summary>
        /// <returns></returns>
        protected override E_RESULT DriverSetupCommunication()
        {
            // Setup is delegated to the shared PGG helper, which receives this updater and its
            // protocol.
            return CPGGHelper.PGGSetUpCommunication(this,this.protocol, logger);
        }

        /// <summary>
        /// Tear downs the communication between the PGG12B068 and the Updater.
        /// </summary>
        protected override void DriverTearDownCommunication()
        {
            if (protocol.Cleanup() != E_RESULT.OK)
            {
                logger.Log(this, "UPPGG_ProtocolCleanupFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAException("Exception occured while closing the driver");
            }
        }

        protected override E_RESULT DriverVerify(uint address, byte[] data)
        {
            ushort crc16;
            c_COMMAND_RESULT ret;
            S_COMMAND_RESULT retstandard;

            // The CRC path is tried only while this instance has not yet seen the c command
            // rejected.
            if (this.supportscCommand)
            {
                logger.Log(this, "CP_VerifyingCRC16Checksum", E_DEBUG_LEVEL.INFO);
                // CRC16 in XMODEM mode, computed over the whole data buffer.
                crc16 = new Crc16(Crc16Mode.STANDARD_XMODEM).ComputeChecksum(data);
                do
                {
                    // The range end is inclusive, so 16 bytes at 0x100 cover 0x100 to 0x10F.
                    ret = this.protocol.WritecCommand(address, (uint)(address + data.Length - 1), crc16);
                } while (ret == c_COMMAND_RESULT.BUSY);

                if (ret == c_COMMAND_RESULT.OK)
                {
                    return E_RESULT.OK;
                }
                else if (ret == c_COMMAND_RESULT.MISMATCH || ret == c_COMMAND_RESULT.BUSY)
                {
                    return E_RESULT.FALSE;
                }
            }

            // Once cleared here, the flag is never set back to true.
            this.supportscCommand = false;

            logger.Log(this, "CP_VerifyingChecksum", E_DEBUG_LEVEL.INFO);
            uint checksum = 0;

            // Plain sum of the bytes into a uint. For example, {0x01, 0x02, 0xFF} gives 0x102,
            // with no reduction to 8 or 16 bits.
            foreach (byte datum in data)
            {
                checksum += datum;
            }

            do
            {
                // BUSY is again retried without limit.
                retstandard = protocol.WriteSCommand(address, (uint)(address + data.Length - 1), checksum);
            } while (retstandard == S_COMMAND_RESULT.BUSY);

            if (retstandard != S_COMMAND_RESULT.OK)
            {
                return E_RESULT.FALSE;
            }

            return E_RESULT.OK;
        }

        protected override bool IsAlive()
        {
            ushort readInfoData = 0x0000;
            uint readInfoExtData = 0x00000000;


            // The device counts as alive if ReadInfo or ReadInfoExt answers at the current baud
            // rate, or at 9600 baud.
            if (this.eepromRamMonitorProtocol.ReadInfo(ref readInfoData) != DataProtocol.E_RESULT.OK)
            {
                if (this.eepromRamMonitorProtocol.ReadInfoExt(ref readInfoExtData) != DataProtocol.E_RESULT.OK)
                {
                    // Logging is suppressed only around the baud-rate change itself.
                    this.commObj.SuppressLogMessage = true;
                    int iOriginalBaudRate = this.commObj.BaudRate;
                    // If either retry answers at 9600 baud, true is returned and the rate stays at
                    // 9600. The original rate is restored only when all four reads fail.
                    this.commObj.BaudRate = 9600;
                    this.commObj.SuppressLogMessage = false;
                    if (this.eepromRamMonitorProtocol.ReadInfo(ref readInfoData) != DataProtocol.E_RESULT.OK)
                    {
                        if (this.eepromRamMonitorProtocol.ReadInfoExt(ref readInfoExtData) != DataProtocol.E_RESULT.OK)
                        {
                            this.commObj.SuppressLogMessage = true;
                            this.commObj.BaudRate = iOriginalBaudRate;
                            this.commObj.SuppressLogMessage = false;
                            return false;
                        }
                    }
                }
            }

            return true;

        }

        protected override void DriverSuspendSoftware()
        {
            // A failure is only logged and never thrown.
            if (this.protocol.WriteaCommand() != DataProtocol.E_RESULT.OK)
            {
                logger.Log(this, "UPE_CheckerModeFailed", E_DEBUG_LEVEL.INFO);
            }
        }

        protected override void DriverInitMemory()
        {
            // Only E_RESULT.FALSE counts as failure; any other result goes on to the wait.
            if (this.eepromRamMonitorProtocol.ProtocolEEPROMWriteInitCommand(1) == E_RESULT.FALSE)
            {
                throw new DUAException("Initializing EEPROM failed");
            }
            logger.Log(this, "UPE_WaitInitEepromComplete", E_DEBUG_LEVEL.INFO);
            // Waits through the base class with alive status false and initDelay as the limit.
            this.WaitForAliveStatus(false, initDelay);
        }

        protected override E_RESULT ReadInfo(ref ushort readInfoData)
        {
            // ReadInfo, ReadInfoExt and GetSWVersion pass straight through to the RAM monitor
            // protocol.
            return this.eepromRamMonitorProtocol.ReadInfo(ref readInfoData);
        }

        protected override E_RESULT ReadInfoExt(ref uint readInfoData)
        {
            return (this.eepromRamMonitorProtocol.ReadInfoExt(ref readInfoData));
        }

        protected override E_RESULT GetSWVersion(out byte[] Data)
        {
            return (this.eepromRamMonitorProtocol.ReadSWVersion(out Data));
        }

        #endregion
    }
}
