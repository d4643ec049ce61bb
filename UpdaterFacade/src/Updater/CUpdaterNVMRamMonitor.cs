/*
 * Drives NVM updates through a RAM-monitor protocol object, supplying the driver hooks that the
 * CUpdaterNVM base calls to set up and tear down communication, initialise memory, open an
 * address, and write or read one block at a time. The constructor picks the read chunk size,
 * address scaling and suspend command from the parameter object, and binds the protocol's NVM read
 * request and response into delegates. DriverOpen seeds NextReadAddress, and each successful
 * DriverRead advances it by the chunk size that worked, so reads must follow an open and run in
 * address order. Writes are retried only when the acknowledgement fails, while reads are retried
 * and fall back to smaller chunk sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using DataProtocol;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Exceptions;

using UpdaterFacade.Model;
using UpdaterFacade.Helper;
using DataProtocol.Resource;
using UpdaterFacade.Updater;

/************************************************************************
 *
 * このクラスはNVMをアップデートするための実装を提供する
 *
 ************************************************************************/

namespace UpdaterFacade.Updater
{
    public class CUpdaterNVMRamMonitor : CUpdaterNVM
    {
        /// <summary>
        /// These signatures let the constructor bind the protocol read calls, the suspend command
        /// and the address scaling once, according to the parameter variants.
        /// </summary>
        protected delegate E_RESULT ReadCommandSend(uint addr, byte dataSize);
        protected delegate E_RESULT ReadCommandResult(byte dataSize, out byte[] Data, int retryTimeout);
        protected delegate void SuspendSW(int timeout);
        protected delegate uint AddressModifier(uint addr);

        private ReadCommandSend readCommandSend;
        private ReadCommandResult readCommandResult;
        private SuspendSW suspendSWForWrite;
        private SuspendSW suspendSWForRead;
        private AddressModifier addressModifier;

        /// <summary>
        /// The preferred read chunk; its numeric value is both the data size sent with the read
        /// command and the byte count NextReadAddress advances by.
        /// </summary>
        private readonly ReadCommandVariant readSize;
        /// <summary>
        /// Set to 140 when the U command variant is selected, otherwise 1.
        /// </summary>
        private readonly int suspendSWTimeout;
        /// <summary>
        /// Block size that DriverOpen reports in write mode.
        /// </summary>
        private const int writeSize = 16;
        /// <summary>
        /// Caps the total write attempts, and is also the number of logInterval sleeps made between
        /// acknowledgement retries.
        /// </summary>
        private const int maxWritingRetry = 5;
        private const int writingRetryDelay = 5; //sec
        /// <summary>
        /// Passed as the retry timeout to the read-response call.
        /// </summary>
        private const int maxReadingRetry = 10;
        private const int initDelay = 40000; // 40sec
        private const int writeDelay = 25000; // 25sec

        /// <summary>
        /// Maps the parameter's variants onto the read size, the address scaling and the suspend
        /// command, as the EEPROM RAM-monitor updater does; reads go through the NVM read command.
        /// </summary>
        public CUpdaterNVMRamMonitor(IProtocolRamMonitorNordavia protocol, Logger logger, CParsedData data, NordaviaParameter parameter, UpdaterFacade.Resource.IResource writer = null)
            : base(logger, logInterval, data, writer)
        {
            Protocol = protocol;
            // Hands the delay settings to the base-class properties.
            EnforceOnDelay = enforcePowerCycleDelay;
            WriteDelay = writeDelay;
            InitDelay = initDelay;

            readSize = parameter.ReadCommand;
            readCommandSend = protocol.NVMRead_Request;
            readCommandResult = protocol.NVMRead_Response;

            // AddrMultBy2 doubles addresses with a left shift; any other variant leaves them
            // unchanged.
            if (parameter.AddressModifier == AddressModifierVariant.AddrMultBy2)
            {
                addressModifier = MultiplyAddressBy2;
            }
            else
            {
                addressModifier = MultiplyAddressBy1;
            }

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
                    suspendSWForWrite = NoSuspendSW;
                    break;
            }
            // Reads use the same suspend command that was chosen for writing.
            suspendSWForRead = suspendSWForWrite;
        }

        protected IProtocolRamMonitorNordavia Protocol { get; set; }
        protected uint NextReadAddress { get; set; }

        protected override E_RESULT DriverSetupCommunication()
        {
            // A FALSE result aborts with DUAException, and any other result is returned to the
            // caller.
            E_RESULT result = Protocol.ProtocolInit();
            if (result == E_RESULT.FALSE)
            {
                throw new DUAException("ProtocolInit failed");
            }

            return result;
        }

        protected override void DriverTearDownCommunication()
        {
            if (Protocol.CleanUp() == E_RESULT.FALSE)
            {
                throw new DUAException("Protocol cleanup failed");
            }
        }

        protected override void DriverWrite(Block dataBlock)
        {
            E_RESULT result;
            int retryCount = 0;

            do
            {
                result = Protocol.NVMWrite(dataBlock.StartAddress, dataBlock.Data);
                retryCount++;
                if (result != E_RESULT.OK)
                {
                    // No acknowledgement check happens here, and result keeps the write's error
                    // for the failure check below.
                    break; // NOT retry, when the NVM write operation is failed
                }

                // A failed acknowledgement repeats both the write and the check, up to five
                // attempts in total; for example, fail, fail, OK stops after the third attempt.
                result = Protocol.CheckNVMWriteAck(10);
                if (result != E_RESULT.OK && retryCount < maxWritingRetry)
                {
                    logger.Log(this, Strings.UPT_WritingAckRetry, E_DEBUG_LEVEL.INFO);
                    // Wait 5 sec before retry
                    for (int i = 0; i < maxWritingRetry; i++)
                    {
                        logger.Log(this, ".", E_DEBUG_LEVEL.INFO, false);
                        Thread.Sleep(logInterval);
                    }
                }
            } while (result != E_RESULT.OK && retryCount < maxWritingRetry);

            // Reached with a non-OK result either after a rejected write or after five
            // unacknowledged attempts.
            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPERM_WriteFailed", dataBlock.StartAddress.ToString("X6"),
                    E_DEBUG_LEVEL.INFO);
                throw new DriverWriteException("Could not write NVM value at address " +
                                               dataBlock.StartAddress.ToString());
            }
        }

        protected override byte[] DriverRead()
        {
            byte[] bytesRead = null;
            E_RESULT result;
            ReadCommandVariant size = readSize;
            int readRetryCount = 0;

            // The outer loop makes up to five passes, and each pass restarts at the preferred
            // chunk size.
            do
            {
                size = readSize;
                readRetryCount++;
                bool isRetry = false;
                do
                {
                    // Each retry within a pass steps the size down with Enums.Prev before sending
                    // again.
                    if (isRetry)
                    {
                        size = (ReadCommandVariant)Enums.Prev(size);
                        isRetry = false;
                    }

                    // A rejected request skips the response and the wait, and goes straight to the
                    // next smaller size.
                    result = this.readCommandSend(NextReadAddress, (byte)size);
                    if (result == E_RESULT.OK)
                    {
                        result = this.readCommandResult((byte)size, out bytesRead, maxReadingRetry);
                        // On the fifth pass a failed response also ends the inner loop, skipping
                        // the wait and the smaller sizes.
                        if (result == E_RESULT.OK || readRetryCount >= 5)
                        {
                            break;
                        }
                        else
                        {
                            logger.Log(this, Strings.UPT_ReadingResultRetry, E_DEBUG_LEVEL.INFO);
                            for (int i = 0; i < 5; i++)
                            {
                                logger.Log(this, ".", E_DEBUG_LEVEL.INFO, false);
                                Thread.Sleep(logInterval);
                            }
                        }
                    }

                    // The size is tested before it is decremented, so every variant down to the
                    // one with no predecessor is tried; with three variants, a pass tries the
                    // third, then the second, then the first.
                    isRetry = true;
                } while (Enums.HasPrev(size));
            } while (result != E_RESULT.OK && readRetryCount < 5);

            // The exception thrown for a failed read is of the same type used for write failures.
            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPERM_ReadFailed", NextReadAddress.ToString("X6"), E_DEBUG_LEVEL.INFO);
                throw new DriverWriteException("Could not read NVM value at address " +
                                               NextReadAddress.ToString());
            }

            // Advances by the size that actually succeeded, which may be smaller than readSize, so
            // the next call continues right after the returned bytes.
            NextReadAddress += (uint)size;
            return bytesRead;
        }

        /// <summary>
        /// Returns the chunk size the caller should expect per block, and 0 for any other mode; the
        /// read cursor is set in every mode.
        /// </summary>
        protected override int DriverOpen(uint address, Mode mode)
        {
            NextReadAddress = address;
            switch (mode)
            {
                case Mode.Read:
                    return (int)readSize;
                case Mode.Write:
                    return writeSize;
            }

            return 0;
        }

        protected override void DriverClose()
        {
        }

        protected override void DriverInitMemory()
        {
            // A request for all regions that returns FALSE aborts before any status is read.
            if (Protocol.NVMInitCommand_Request(ENVMRegion.ALL, 1) ==
                E_RESULT.FALSE)
            {
                throw new DUAException("Initializing NVM failed");
            }

            Dictionary<ENVMRegion, INIT_STATUS> initStatus =
                Protocol.NVMInitCommand_Response(1);

            // The statuses are checked in priority order, and any region reporting FALSE fails the
            // whole initialisation.
            if (initStatus.Where(s => s.Value == INIT_STATUS.FALSE).Count() > 0)
            {
                throw new DUAException("Initializing EEPROM failed");
            }
            else if (initStatus.Where(s => (s.Value == INIT_STATUS.EEPROM_UNINIT || s.Value == INIT_STATUS.ABNORMAL_END)).Count() > 0)
            {
                logger.Log(this, "UPE_WaitInitEepromComplete", E_DEBUG_LEVEL.INFO);
                DelayWithRegularLogInfo(initDelay, logInterval);
                return;
            }
            else if (initStatus.Where(s => s.Value == INIT_STATUS.BUSY ||
                s.Value == INIT_STATUS.NORMAL).Count() > 0)
            {
                logger.Log(this, "UPE_WaitInitNVMComplete", E_DEBUG_LEVEL.INFO);
                int count = 0;
                while (initStatus.Where(s => s.Value == INIT_STATUS.BUSY).Count() > 0 &&
                    count < 40)
                {
                    Thread.Sleep(logInterval);
                    initStatus = Protocol.NVMInitCommand_Response(1);
                    logger.Log(this, "UPE_WaitInitNVMComplete", E_DEBUG_LEVEL.INFO);
                    count++;
                }

                // A region still BUSY after 40 polls also fails here, because only NORMAL passes.
                if (initStatus.Where(s => s.Value != INIT_STATUS.NORMAL).Count() > 0)
                {
                    throw new DUAException("Initializing NVM failed");
                }
            }
        }

        protected override bool IsAlive()
        {
            ushort readInfoData = 0;
            uint readInfoExtData = 0;
            bool result = false;
            // The device counts as alive if either the short or the extended info read succeeds;
            // the extended read is tried only after the short one fails.
            if (Protocol.ReadInfo(ref readInfoData) != E_RESULT.OK)
            {
                if (Protocol.ReadInfoExt(ref readInfoExtData) != E_RESULT.OK)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        protected override E_RESULT ReadInfo(ref ushort readInfoData)
        {
            return Protocol.ReadInfo(ref readInfoData);
        }

        protected override E_RESULT ReadInfoExt(ref uint readInfoData)
        {
            return Protocol.ReadInfoExt(ref readInfoData);
        }

        protected override E_RESULT GetSWVersion(out byte[] Data)
        {
            return Protocol.ReadSWVersion(out Data);
        }

        protected override void DriverPrepareWrite()
        {
            // Writing starts only after power status is ON. powerOnTimeout is the limit passed to
            // WaitForPowerStatus.
            WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
        }

        /// <summary>
        /// Left empty; the suspend delegates chosen in the constructor are separate methods.
        /// </summary>
        protected override void DriverSuspendSoftware()
        {
        }

        /// <summary>
        /// Logs a mode change, then sends the U command with the given timeout, throwing if the
        /// protocol does not return OK.
        /// </summary>
        protected void SuspendSWWithUCmd(int timeout = 140)
        {
            logger.Log(this, "UPE_ConfiguratorMode", E_DEBUG_LEVEL.INFO);
            if (Protocol.ProtocolEEPROMWriteUCommand(timeout) != E_RESULT.OK)
            {
                throw new DUAException("Write U! command failed");
            }
        }

        /// <summary>
        /// Throws after logging if the long A command is not acknowledged with OK.
        /// </summary>
        protected void SuspendSWWithLongACmd(int timeout = 1)
        {
            if (Protocol.ProtocolEEPROMWriteLongACommand(timeout) != E_RESULT.OK)
            {
                logger.Log(this, "UPE_CheckerModeFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAException("Enabling checker mode failed");
            }
        }

        protected void SuspendSWWithShortACmd(int timeout = 1)
        {
            if (Protocol.ProtocolEEPROMWriteShortACommand(timeout) != E_RESULT.OK)
            {
                logger.Log(this, "UPE_CheckerModeFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAException("Enabling checker mode failed");
            }
        }
        /// <summary>
        /// Selected when the parameter has no matching suspend variant, so suspending does nothing.
        /// </summary>
        protected void NoSuspendSW(int timeout = 1) { }

        protected uint MultiplyAddressBy1(uint addr)
        {
            return addr;
        }

        protected uint MultiplyAddressBy2(uint addr)
        {
            // Shifting left by one doubles the value; for example, 0x1000 becomes 0x2000, and the
            // top bit of a uint is lost.
            return addr << 1;
        }
    }
}
