/*
 * Drives EEPROM updates over a RAM monitor protocol, reading and writing one address per call. The
 * constructor uses a parameter object to choose three things: how addresses are scaled, whether
 * reads use the 1-byte or 16-byte command, and which command suspends the target software. These
 * choices are stored as delegates that DriverRead, DriverWrite and the suspend hooks call.
 * DriverOpen only records the read start address and reports the transfer size, so no device
 * command runs on open or close. Writes and reads retry a failed acknowledge or result for up to
 * five attempts with logged pauses, and EEPROM initialisation polls for completion or falls back
 * to a fixed delay.
 */
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using System.Linq;
using UpdaterFacade.Model;

namespace UpdaterFacade.Updater
{
    public class CUpdaterEepromRamMonitor : CUpdaterEeprom
    {
        //Constate
        private const int writeSize = 1;
        /// <summary>
        /// Number of attempts per block in DriverWrite, counting the first try.
        /// </summary>
        private const int maxWritingRetry = 5;
        /// <summary>
        /// Number of logInterval sleeps between write attempts.
        /// </summary>
        private const int writingRetryDelay = 5;
        /// <summary>
        /// Passed as the retryTimeout argument of each read-result call, not used as an attempt
        /// count.
        /// </summary>
        private const int maxReadingRetry = 10;
        /// <summary>
        /// Used both as the base InitDelay and as the fixed wait when init completion reports
        /// ABNORMAL_END or FALSE.
        /// </summary>
        private const int initDelay = 40000;
        private const int writeDelay = 25000;

        /// <summary>
        /// Maps a logical EEPROM address to the address sent in read and write commands.
        /// </summary>
        protected delegate uint AddressModifier(uint addr);
        /// <summary>
        /// Fetches the bytes of a read started by ReadCommandSend; the int is passed through as the
        /// protocol's retry timeout.
        /// </summary>
        protected delegate E_RESULT ReadCommandResult(out byte[] Data, int retryTimeout);
        protected delegate E_RESULT ReadCommandSend(uint addr);
        protected delegate void SuspendSW(int timeout);

        private AddressModifier addressModifier;
        protected IProtocolRamMonitorNordavia Protocol { get; set; }
        private ReadCommandSend readCommandSend;
        private ReadCommandResult readCommandResult;
        private SuspendSW suspendSWForWrite;
        private SuspendSW suspendSWForRead;
        /// <summary>
        /// Address for the next DriverRead. DriverOpen sets it and each successful read raises it
        /// by one.
        /// </summary>
        protected uint NextReadAddress { get; set; }

        /// <summary>
        /// Transfer size that DriverOpen reports for read mode.
        /// </summary>
        readonly int readSize;
        readonly int suspendSWTimeout;

        /// <summary>
        /// Maps the parameter's variants onto the read command, the address scaling and the
        /// suspend command; the suspend timeout is the one each suspend command defaults to.
        /// </summary>
        public CUpdaterEepromRamMonitor(IProtocolRamMonitorNordavia protocol, Logger logger, CParsedData data, NordaviaParameter parameter, Resource.IResource writer = null)
            : base(logger, logInterval, data, writer)
        {
            Protocol = protocol;
            EnforceOnDelay = enforcePowerCycleDelay;
            WriteDelay = writeDelay;
            InitDelay = initDelay;

            // AddrMultBy2 doubles every address; any other variant sends addresses unchanged.
            if (parameter.AddressModifier == AddressModifierVariant.AddrMultBy2)
            {
                addressModifier = MultiplyAddressBy2;
            }
            else
            {
                addressModifier = MultiplyAddressBy1;
            }

            if (parameter.ReadCommand == ReadCommandVariant.Read16Byte)
            {
                // readSize takes the integer value of the chosen enum member. Any variant other
                // than Read16Byte selects the 1-byte commands.
                readSize = (int)ReadCommandVariant.Read16Byte;
                readCommandSend = protocol.Read16bCommand_Send;
                readCommandResult = protocol.Read16bCommand_Result;
            }
            else
            {
                readSize = (int)ReadCommandVariant.Read1Byte;
                readCommandSend = protocol.Read1bCommand_Send;
                readCommandResult = protocol.Read1bCommand_Result;
            }

            // The U command uses 140; the A commands and the no-op get 1, matching each method's
            // default argument.
            suspendSWTimeout = 1;
            switch (parameter.SuspendSW)
            {
                case SuspendSWVariant.UCommand:
                    suspendSWForWrite = SuspendSWWithUCmd;
                    suspendSWTimeout = 140;
                    break;
                case SuspendSWVariant.LongACommand:
                    suspendSWForWrite = SuspendSWWithLongACmd;
                    break;
                case SuspendSWVariant.ShortACommand:
                    suspendSWForWrite = SuspendSWWithShortACmd;
                    break;
                default:
                    // Any variant not listed gets a no-op suspend, so DriverPrepareWrite then only
                    // waits for power.
                    suspendSWForWrite = NoSuspendSW;
                    break;
            }
            // Reads and writes suspend the software with the same command.
            suspendSWForRead = suspendSWForWrite;
        }

        /// <summary>
        /// Setups the communication between the serach target and the Updater.
        /// </summary>
        /// <returns></returns>
        protected override E_RESULT DriverSetupCommunication()
        {
            E_RESULT ret = this.Protocol.ProtocolInit();
            // Only FALSE throws; any other result is returned to the caller.
            if (ret == E_RESULT.FALSE)
            {
                throw new DUAException("ProtocolInit failed");
            }
            return ret;
        }

        /// <summary>
        /// Tear downs the communication between the target device and the Updater.
        /// </summary>

        protected override void DriverTearDownCommunication()
        {
            if (this.Protocol.CleanUp() == E_RESULT.FALSE)
            {
                throw new DUAException("Protocol cleanup failed");
            }
        }

        protected override void DriverWrite(Block dataBlock)
        {
            E_RESULT ret;
            int cycle = 0;
            do
            {
                // Only the first byte of the block is written, which matches the write size of 1
                // that DriverOpen reports. The address is scaled, so StartAddress 0x10 goes out as
                // 0x20 under AddrMultBy2.
                ret = Protocol.ProtocolEEpromWrite(addressModifier(dataBlock.StartAddress), dataBlock.Data.First());
                ++cycle;
                if (ret != E_RESULT.OK)
                {
                    // If the write command cannot be sent, the loop ends at once without a retry.
                    break;
                }

                ret = Protocol.CheckWriteEepromAck(10);
                // A pause happens only when another attempt follows. If the ack fails four times
                // and succeeds on the fifth, there are four pauses of five logInterval sleeps
                // each. A fifth failure exits without pausing.
                if (ret != E_RESULT.OK && cycle < maxWritingRetry)
                {
                    
                    this.logger.Log(this, DataProtocol.Resource.Strings.UPT_WritingAckRetry, E_DEBUG_LEVEL.INFO);
                    for (int i = 0; i < writingRetryDelay; ++i)
                    {
                        this.logger.Log(this, ".", E_DEBUG_LEVEL.INFO, false);
                        System.Threading.Thread.Sleep(logInterval);
                    }
                }
            }
            while (ret != E_RESULT.OK && cycle < maxWritingRetry);

            if (ret != E_RESULT.OK)
            {
                // Messages show the unscaled StartAddress.
                this.logger.Log(this, "UPERM_WriteFailed", dataBlock.StartAddress.ToString("X6"), E_DEBUG_LEVEL.INFO);
                throw new DriverWriteException("Could not write EEPROM value at address " + dataBlock.StartAddress.ToString());
            }
        }

        protected override byte[] DriverRead()
        {
            byte[] byteData = null;
            E_RESULT ret;
            int cycle = 0;
            do
            {
                // Starts a read at the scaled NextReadAddress.
                ret = this.readCommandSend(addressModifier(NextReadAddress));
                ++cycle;
                if (ret != E_RESULT.OK)
                {
                    break;
                }

                ret = this.readCommandResult(out byteData, maxReadingRetry);
                // Same retry scheme as DriverWrite, with five attempts written as a literal.
                if (ret != E_RESULT.OK && cycle < 5)
                {
                    this.logger.Log(this, DataProtocol.Resource.Strings.UPT_ReadingResultRetry, E_DEBUG_LEVEL.INFO);
                    for (int i = 0; i < 5; ++i)
                    {
                        this.logger.Log(this, ".", E_DEBUG_LEVEL.INFO, false);
                        System.Threading.Thread.Sleep(logInterval);
                    }
                }
            }
            while (ret != E_RESULT.OK && cycle < 5);
            if (ret != E_RESULT.OK)
            {
                this.logger.Log(this, "UPERM_ReadFailed", NextReadAddress.ToString("X6"), E_DEBUG_LEVEL.INFO);
                // NextReadAddress stays unchanged on failure, so the caller can retry the same
                // address.
                throw new DriverWriteException("Could not read EEPROM value at address " + NextReadAddress.ToString());
            }
            // Advances by one logical address per call, whatever readSize is; scaling is applied
            // only when the command is sent.
            NextReadAddress++;
            return byteData;
        }

        protected override int DriverOpen(uint address, Mode mode)
        {
            // Recorded in both modes, though only DriverRead uses it.
            this.NextReadAddress = address;

            if (mode == Mode.Read)
            {
                return readSize;
            }
            else if(mode == Mode.Write)
            {
                return writeSize;
            }
            // Any mode other than Read or Write reports a size of 0.
            return 0;
        }

        /// <summary>
        /// Closes the driver and prepare for write/read.
        /// </summary>
        protected override void DriverClose()
        {
        }

        protected override void DriverInitMemory()
        {
            if (Protocol.ProtocolEEPROMWriteInitCommand(1) == E_RESULT.FALSE)
            {
                throw new DUAException("Initializing EEPROM failed");
            }

            // First completion query, with an argument of 1.
            INIT_STATUS ret = Protocol.ProtocolEEPROMInitCompletionCommand(1);

            if (ret == INIT_STATUS.BUSY || ret == INIT_STATUS.COMPLETE)
            {
                logger.Log(this, "UPE_WaitInitEepromComplete", E_DEBUG_LEVEL.INFO);
                // While the status is BUSY, polls at most 40 more times, each with logInterval. A
                // status still BUSY after 40 polls leads to the throw below, and a first COMPLETE
                // skips the loop.
                for (int i = 0; ret == INIT_STATUS.BUSY && i < 40; ++i)
                {
                    ret = Protocol.ProtocolEEPROMInitCompletionCommand(logInterval);
                    logger.Log(this, "UPE_WaitInitEepromComplete", E_DEBUG_LEVEL.INFO);
                }

                if (ret != INIT_STATUS.COMPLETE)
                {
                    throw new DUAException("Initializing EEPROM failed");
                }
            }
            else if (ret == INIT_STATUS.ABNORMAL_END || ret == INIT_STATUS.FALSE)
            {
                // ABNORMAL_END and FALSE do not fail the update; they are followed by a fixed wait
                // of initDelay with logging every logInterval.
                logger.Log(this, "UPE_WaitInitEepromComplete",  E_DEBUG_LEVEL.INFO);
                this.DelayWithRegularLogInfo(initDelay, logInterval);
            }
            else if (ret == INIT_STATUS.NOT_ENOUGH_SPACE)
            {
                // Any status not handled above returns without waiting.
                throw new DUAException("Initializing EEPROM failed");
            }
        }

        protected override bool IsAlive()
        {
            ushort readInfoData = 0x0000;
            uint readInfoExtData = 0x00000000;
            bool isAnswered = false;

            // True if either info read answers. Unlike the PGG12B068 updater, no baud-rate change
            // is tried.
            if (this.Protocol.ReadInfo(ref readInfoData) != DataProtocol.E_RESULT.OK)
            {
                if (this.Protocol.ReadInfoExt(ref readInfoExtData) != DataProtocol.E_RESULT.OK)
                {
                    isAnswered = false;
                }
                else
                {
                    isAnswered = true;
                }
            }
            else
            {
                isAnswered = true;
            }

            return isAnswered;
        }
        protected override E_RESULT ReadInfo(ref ushort readInfoData)
        {
            return (this.Protocol.ReadInfo(ref readInfoData));
        }

        protected override E_RESULT ReadInfoExt(ref uint readInfoData)
        {
            return (this.Protocol.ReadInfoExt(ref readInfoData));
        }

        protected override E_RESULT GetSWVersion(out byte[] Data)
        {
            return (this.Protocol.ReadSWVersion(out Data));
        }

        protected override void DriverPrepareWrite()
        {
            WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
            suspendSWForWrite(suspendSWTimeout);
        }

        protected override void DriverSuspendSoftware()
        {
            // Uses the same delegate and timeout as DriverPrepareWrite, but without the power
            // wait.
            suspendSWForRead(suspendSWTimeout);
        }

        protected void SuspendSWWithUCmd(int timeout = 140)
        {
            this.logger.Log(this, "UPE_ConfiguratorMode", E_DEBUG_LEVEL.INFO);
            // A failure throws without writing a failure log entry.
            if (Protocol.ProtocolEEPROMWriteUCommand(timeout) != DataProtocol.E_RESULT.OK)
            {
                throw new DUAException("Write U! command failed");
            }
        }
        protected void SuspendSWWithLongACmd(int timeout = 1)
        {
            // The long and short A commands log the failure first and then throw.
            if (Protocol.ProtocolEEPROMWriteLongACommand(timeout) != DataProtocol.E_RESULT.OK)
            {
                this.logger.Log(this, "UPE_CheckerModeFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAException("Enabling checker mode failed");
            }
        }

        protected void SuspendSWWithShortACmd(int timeout = 1)
        {
            if (Protocol.ProtocolEEPROMWriteShortACommand(timeout) != DataProtocol.E_RESULT.OK)
            {
                this.logger.Log(this, "UPE_CheckerModeFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAException("Enabling checker mode failed");
            }
        }

        /// <summary>
        /// Selected when the parameter names no suspend command.
        /// </summary>
        protected void NoSuspendSW(int timeout = 1)
        {
        }

        protected uint MultiplyAddressBy1(uint addr)
        {
            return addr;
        }

        protected uint MultiplyAddressBy2(uint addr)
        {
            return addr * 2;
        }
    }
}
