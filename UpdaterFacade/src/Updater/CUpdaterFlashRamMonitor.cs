/*
 * Implements the transport steps that CUpdaterFlash sequences, on top of a RAM-monitor protocol
 * object. DriverOpen only records a start word and DriverClose does nothing, so each DriverRead or
 * DriverWrite is a self-contained send-and-result exchange for one word. Every request goes to the
 * protocol bank mapped from FlashBank. Power detection in the base class relies on IsAlive here,
 * and both software-suspend hooks are wired to a method with an empty body.
 */
using System;
using System.Linq;
using System.Threading;
using DataProtocol;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Exceptions;
using UpdaterFacade.Resource;
using DataProtocol.Resource;

namespace UpdaterFacade.Updater
{
    /// <summary>
    /// RAM-monitor driver that works in 4-byte words: addresses go to the protocol as word indices
    /// (byte address / 4), and writes and reads are retried.
    /// </summary>
    public class CUpdaterFlashRamMonitor : CUpdaterFlash
    {
        #region consants
        /// <summary>
        /// Word size in bytes for reads and writes; DriverOpen hands these to the base class, and
        /// they equal its blockSize of 4.
        /// </summary>
        private const int readSize = 4;
        private const int writeSize = 4;

        private const int maxWritingRetry = 5;
        private const int writingRetryDelay = 5;          // in seconds

        private const int maxReadingRetry = 10;

        /// <summary>
        /// Hooks run after power-on before writing and before read-back; the constructor points
        /// both at NoSuspendSW, so they do nothing in this class.
        /// </summary>
        private SuspendSW suspendSWForWrite;
        private SuspendSW suspendSWForRead;
        private readonly int suspendSWTimeout;
        /// <summary>
        /// Used as WriteDelay, the 25 s wait after a successful write.
        /// </summary>
        private const int writeDelay = 25000;             // milliseconds
        #endregion consants

        #region properties
        protected IProtocolRamMonitorNordavia Protocol { get; set; }

        /// <summary>
        /// Holds a word index, not a byte address: getBuffer passes byte address / 4 through
        /// DriverOpen, and DriverRead advances it by one word after each successful read.
        /// </summary>
        protected UInt32 NextReadAddress { get; set; }
        #endregion properties
        protected delegate void SuspendSW(int timeout);

        /// <summary>
        /// Passing logInterval as the alive interval makes WaitForAliveStatus poll IsAlive every
        /// 1000 ms.
        /// </summary>
        public CUpdaterFlashRamMonitor(IProtocolRamMonitorNordavia protocol, Logger logger, CParsedData data, IResource writer = null)
            : base(logger, logInterval, data, writer)
        {
            Protocol = protocol;
            // Every power-on must be held for 10 s; see EnforcePowerStatus.
            this.EnforceOnDelay = enforcePowerCycleDelay;     // at least 10s for Flash behavior
            this.WriteDelay = writeDelay;

            this.suspendSWForWrite = NoSuspendSW;
            this.suspendSWForRead = NoSuspendSW;

            this.suspendSWTimeout = 1;

            // FlashBank.None is the key that every read, write, erase and CRC request looks up in
            // FlashBankToProtocol unless a caller sets FlashBank.
            this.FlashBank = FlashBank.None;
        }

        /// <summary>
        /// Reads one word at NextReadAddress and advances it by one word, so repeated calls read
        /// consecutive words. A send error stops at once; a bad result is retried up to 5 times
        /// with 5 s between tries, then DriverWriteException is thrown.
        /// </summary>
        protected override Byte[] DriverRead()
        {
            Byte[] serialResponse = null;

            E_RESULT result;

            int counter = 0;
            do
            {
                // A failed send breaks out at once with no pause and no further try, unlike a
                // failed result.
                result = Protocol.ProtocolFlashRead_Send(NextReadAddress, GlobalObjects.FlashBankToProtocol[FlashBank], readSize);

                counter++;

                if (result != E_RESULT.OK)
                {
                    break;
                }

                // maxReadingRetry is handed to the protocol's result call; the loop's own try
                // limit is maxWritingRetry.
                result = Protocol.ProtocolFlashRead_Result(out serialResponse, readSize, maxReadingRetry);

                // No pause follows the last try: with 5 tries, tries 1 to 4 each wait 5 × 1000 ms,
                // 20 s in all, before the exception is thrown.
                if ((result != E_RESULT.OK) &&
                    (counter < maxWritingRetry))
                {
                    logger.Log(this, Strings.UPT_ReadingResultRetry, E_DEBUG_LEVEL.INFO);
                    for (int i = 0; i < maxWritingRetry; i++)
                    {
                        logger.Log(this, ".", E_DEBUG_LEVEL.INFO, false);
                        Thread.Sleep(logInterval);
                    }
                }

            } while ((result != E_RESULT.OK) && (counter < maxWritingRetry));


            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPERM_ReadFailed", NextReadAddress.ToString("X6"), E_DEBUG_LEVEL.INFO);
                throw new DriverWriteException("Could not read FLASH value at address " + NextReadAddress);
            }

            // Advances only on success, so after a failure NextReadAddress still names the word
            // that failed.
            NextReadAddress++;

            return serialResponse;
        }

        protected override void DriverErase()
        {
            // Only the bank is passed to the erase request, no address; the result call gets 1 as
            // its argument.
            E_RESULT result = Protocol.ProtocolFlashErase_Send(GlobalObjects.FlashBankToProtocol[FlashBank]);
            if (result == E_RESULT.OK)
            {
                result = Protocol.ProtocolFlashErase_Result(1);
            }

            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPERM_FlashEraseFailed", E_DEBUG_LEVEL.INFO);
                String flashBank = GlobalObjects.FlashBankToText[FlashBank];
                throw new EraseFlashException("Could not erase FLASH values at " + flashBank);
            }
        }

        protected override Byte[] DriverReadCRC()
        {
            Byte[] serialResponse = new Byte[0];

            E_RESULT result = Protocol.ProtocolFlashCRCRead_Send(GlobalObjects.FlashBankToProtocol[FlashBank]);
            if (result == E_RESULT.OK)
            {
                result = Protocol.ProtocolFlashCRCRead_Result(out serialResponse, 1);
            }

            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPERM_FlashCRCFailed", E_DEBUG_LEVEL.INFO);
                String flashBank = GlobalObjects.FlashBankToText[FlashBank];
                throw new EraseFlashException("Could not read the FLASH CRC at " + flashBank);
            }

            return serialResponse;
        }

        /// <summary>
        /// Nothing to close: the base class calls this in its finally blocks after every write
        /// session and every buffer refill.
        /// </summary>
        protected override void DriverClose()
        {
        }

        protected override void DriverSetupCommunication()
        {
            // Only a FALSE result throws; Init in the base class logs the exception and reports
            // FALSE.
            if (Protocol.ProtocolInit() == DataProtocol.E_RESULT.FALSE)
            {
                throw new DUAException("ProtocolInit failed");
            }
        }

        protected override void DriverTearDownCommunication()
        {
            if (Protocol.CleanUp() == DataProtocol.E_RESULT.FALSE)
            {
                throw new DUAException("Protocol cleanup failed");
            }
        }

        /// <summary>
        /// Takes only one 4-byte, 4-aligned block and sends its word index. Send errors are not
        /// retried; a bad acknowledge is retried up to 5 times with 5 s between tries.
        /// </summary>
        protected override void DriverWrite(DataProtocol.Parser.Block dataBlock)
        {
            if (dataBlock.Data.Count() != blockSize)
            {
                // WriteUpdate's block generator must deliver exactly one word per block, since
                // this driver has no multi-word write.
                throw new DUAException("Incorrect block size " + dataBlock.Data.Count().ToString());
            }

            if (dataBlock.StartAddress % blockSize != 0)
            {
                throw new DUAException("Incorrect start address " + dataBlock.StartAddress.ToString());
            }

            // The protocol takes word indices, so a block at byte address 0x1000 goes out as word
            // 0x400.
            UInt32 address = dataBlock.StartAddress / blockSize;
            int counter = 0;
            E_RESULT result;

            do
            {
                result = Protocol.ProtocolFlashWrite_Send(address, dataBlock.Data, GlobalObjects.FlashBankToProtocol[FlashBank]);

                counter++;

                if (result != E_RESULT.OK)
                {
                    break;
                }

                // The acknowledge decides the retry; a bad one leads to the 5 s pause below, then
                // a fresh send of the same word.
                result = Protocol.ProtocolFlashWrite_Result(maxReadingRetry);

                if ((result != E_RESULT.OK) &&
                    (counter < maxWritingRetry))
                {
                    logger.Log(this, Strings.UPT_WritingAckRetry, E_DEBUG_LEVEL.INFO);
                    for (int i = 0; i < maxWritingRetry; i++)
                    {
                        logger.Log(this, ".", E_DEBUG_LEVEL.INFO, false);
                        Thread.Sleep(logInterval);
                    }
                }

            } while ((result != E_RESULT.OK) && (counter < maxWritingRetry));

            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPERM_WriteFailed", dataBlock.StartAddress.ToString("X6"), E_DEBUG_LEVEL.INFO);
                throw new DriverWriteException("Could not write FLASH value at address " + dataBlock.StartAddress.ToString());
            }
        }

        /// <summary>
        /// The device counts as alive if either the 16-bit or the 32-bit info request answers.
        /// </summary>
        protected override Boolean IsAlive()
        {
            UInt16 readInfoData = 0;
            UInt32 readInfoData32=0;
            Boolean isAnswered;

            // ReadInfoExt is only tried when ReadInfo fails, so a device answering the 16-bit
            // request costs one exchange per poll.
            if (Protocol.ReadInfo(ref readInfoData) != DataProtocol.E_RESULT.OK)
            {
                if (Protocol.ReadInfoExt(ref readInfoData32) != DataProtocol.E_RESULT.OK)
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
        /// <summary>
        /// Only sets the next word to read; the return value is the block size the generator should
        /// use.
        /// </summary>
        protected override int DriverOpen(UInt32 address, Mode mode)
        {
            // Stored in both modes but only DriverRead uses it; DriverWrite takes its address from
            // the block itself.
            NextReadAddress = address;
            if (mode == Mode.Read)
            {
                return readSize;
            }
            else if (mode == Mode.Write)
            {
                return writeSize;
            }
            // Any mode other than Read or Write returns 0.
            return 0;
        }

        protected override void DriverPrepareWrite()
        {
            // PrepareWrite in the base class catches a power-on timeout here and reports FALSE.
            WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
            suspendSWForWrite(suspendSWTimeout);
        }

        /// <summary>
        /// Default for both suspend hooks; the timeout argument is ignored.
        /// </summary>
        protected void NoSuspendSW(int timeout = 1)
        {

        }

        protected override void DriverSuspendSoftware()
        {
            // PrepareVerify calls this after each power-on, including the repeat after a failed
            // hold check.
            suspendSWForRead(suspendSWTimeout);
        }

        protected override E_RESULT ReadInfo(ref UInt16 readInfoData)
        {
            return Protocol.ReadInfo(ref readInfoData);
        }
        protected override E_RESULT ReadInfoExt(ref UInt32 readInfoData)
        {
            return Protocol.ReadInfoExt(ref readInfoData);
        }
    }
}
