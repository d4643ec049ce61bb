/*
 * Drives a non-volatile memory update on a device through abstract driver hooks that subclasses
 * implement (open, read, write, verify, close, setup, teardown, alive check). The public steps are
 * meant to run in order: set up communication, bring the device to a stable powered state, write
 * the parsed data block by block, then verify it by driver checksum or by byte readback. Power
 * handling polls IsAlive at a fixed interval and publishes a countdown through Status, which
 * raises property change notifications. Backup, compatibility check and download reuse one read
 * path, getBuffer, wrapped in a SmartBuffer. Download results are kept in a field until
 * WriteToFile hands them to the Writer resource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Helper;
using UpdaterFacade.Resource;
using System.Timers;
using DataProtocol;
using DataProtocol.Parser;
using DataProtocol.Exceptions;
using UpdaterFacade.Model;
using UpdaterFacade.Database;

namespace UpdaterFacade.Updater
{
    public abstract class CUpdaterNVM : ObservableObject, IUpdaterNVM
    {
        protected class DriverOpenException : Exception
        {
            public DriverOpenException(string message) : base(message)
            {
            }
        }

        protected class DriverWriteException : Exception
        {
            public DriverWriteException(string message) : base(message)
            {
            }

            public DriverWriteException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        protected class DriverCloseException : Exception
        {
            public DriverCloseException(string message) : base(message)
            {
            }
        }

        protected class DriverVerifyException : Exception
        {
            public DriverVerifyException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// This nested type hides System.NotSupportedException everywhere inside this class, so a
        /// subclass signalling an unsupported driver command must throw this type for the checksum
        /// fallback to catch it.
        /// </summary>
        protected class NotSupportedException : Exception
        {
            public NotSupportedException()
            {
            }
        }
        /// <summary>
        /// Filled by DownloadData and read by WriteToFile; it is set to null when a download fails.
        /// </summary>
        private List<Tuple<uint, List<object>>> downloadedData;
        public CParsedData Data { get; set; }
        protected Resource.IResource Writer { get; private set; }
        protected Logger logger { get; set; }
        /// <summary>
        /// Minimum time, in seconds, that the device must hold its power state in
        /// EnforcePowerStatus. The constructor sets it to 0, which turns enforcement into a no-op
        /// until a subclass changes it.
        /// </summary>
        protected int EnforceOnDelay { get; set; }
        /// <summary>
        /// Post-write settle time in milliseconds, passed to DelayWithRegularLogInfo with
        /// logInterval as the step.
        /// </summary>
        protected int WriteDelay { get; set; }
        protected int InitDelay { get; set; }
        /// <summary>
        /// Status kind that WaitForAliveStatus copies into each countdown update;
        /// EnforcePowerStatus switches it to COUNT_DOWN while waiting.
        /// </summary>
        protected Model.E_STATUS StatusType { get; set; }

        /// <summary>
        /// Milliseconds per second. It converts the second-based timeouts into timer milliseconds
        /// and serves as the countdown step.
        /// </summary>
        protected const int logInterval = 1000;
        protected const int powerOffTimeout = 180;
        /// <summary>
        /// Seconds to wait for the device to report alive, passed as the timeout of
        /// WaitForAliveStatus.
        /// </summary>
        protected const int powerOnTimeout = 60;
        protected const int enforcePowerCycleDelay = 10;

        private int isAliveInterval;
        private Model.UpdaterStatus status;

        public Model.UpdaterStatus Status
        {
            get => status;
            set
            {
                // Every assignment raises a change notification, even when the same value is set
                // again, so each poll loop iteration refreshes observers.
                status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        protected void DriverPrepareCommunication()
        {
        }

        protected abstract E_RESULT DriverSetupCommunication();

        protected abstract void DriverTearDownCommunication();

        protected abstract void DriverWrite(Block dataBlock);

        protected abstract byte[] DriverRead();

        protected virtual E_RESULT DriverVerify(uint address, byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the block size the driver accepts from this address. WriteUpdate uses it to cut
        /// blocks, while read and verify callers ignore it.
        /// </summary>
        protected abstract int DriverOpen(uint address, Mode mode);

        protected abstract void DriverClose();

        protected virtual void DriverPrepareWrite()
        {
        }

        protected abstract void DriverInitMemory();

        protected virtual void DriverSuspendSoftware()
        {
        }

        protected abstract bool IsAlive();

        protected abstract E_RESULT ReadInfo(ref UInt16 readInfoData);
        protected abstract E_RESULT ReadInfoExt(ref UInt32 readInfoData);

        protected virtual E_RESULT GetSWVersion(out Byte[] Data)
        {
            throw new NotSupportedException();
        }

        protected CUpdaterNVM(Logger logger, int isAliveInterval, CParsedData data, Resource.IResource writer = null)
        {
            this.logger = logger;
            this.isAliveInterval = isAliveInterval;
            EnforceOnDelay = 0;
            StatusType = Model.E_STATUS.UNKNOWN;
            Status = new Model.UpdaterStatus(StatusType, 0);
            Data = data;
            Writer = writer;
        }

        /// <summary>
        /// Any setup exception is logged and turned into FALSE, so callers see a result code, never
        /// a throw.
        /// </summary>
        public E_RESULT Init()
        {
            try
            {
                return DriverSetupCommunication();
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message);
                return E_RESULT.FALSE;
            }
        }

        public virtual E_RESULT PrepareCommunication()
        {
            return E_RESULT.OK;
        }

        public E_RESULT PrepareWrite()
        {
            E_RESULT res = E_RESULT.OK;

            try
            {
                DriverPrepareWrite();
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }
            return res;
        }

        /// <summary>
        /// Tries up to five times to get the device to hold power ON for EnforceOnDelay. A timeout
        /// from WaitForPowerStatus ends the attempt at once with FALSE.
        /// </summary>
        public E_RESULT PrepareVerify()
        {
            E_RESULT res = E_RESULT.OK;

            try
            {
                int delayCounter = 0;
                bool goOn = true;
                while (goOn)
                {
                    try
                    {
                        try
                        {
                            // If the device drops power during the enforce window, the inner
                            // handler waits for it to come back, suspends its software and
                            // enforces again. Only a second failure counts as a retry.
                            EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
                        }
                        catch (Exceptions.DUAPowerDelayException)
                        {
                            WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
                            DriverSuspendSoftware();
                            EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
                        }
                        goOn = false;
                    }
                    catch (Exceptions.DUAPowerDelayException)
                    {
                        delayCounter++;
                        // Example trace: five consecutive rounds in which both enforce calls throw
                        // push delayCounter to 5. The rethrow then reaches the outer catch and the
                        // method returns FALSE.
                        if (delayCounter >= 5)
                        {
                            throw;
                        }
                    }
                }

                StatusType = Model.E_STATUS.UNKNOWN; // it was hold by  enforce power
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }

            return res;
        }

        public E_RESULT PrepareDownload()
        {
            E_RESULT res = E_RESULT.OK;

            try
            {
                // Waiting for power first means EnforcePowerStatus starts its hold window on a
                // running device. A DUATimeOutException or DUAPowerDelayException is logged and
                // mapped to FALSE.
                WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
                EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }

            return res;
        }

        /// <summary>
        /// Unlike the Prepare methods, exceptions are not caught here. A timeout or a repeated
        /// power-delay failure propagates to the caller, and OK is returned only when both waits
        /// succeed.
        /// </summary>
        public E_RESULT DetectReadCable()
        {
            WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);

            try
            {
                EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
            }
            catch (Exceptions.DUAPowerDelayException)
            {
                WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
                EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
            }

            return E_RESULT.OK;
        }

        /// <summary>
        /// The timeout is in seconds. Any result other than OK from the alive poll becomes a
        /// DUATimeOutException that carries the requested state in its message.
        /// </summary>
        protected void WaitForPowerStatus(PowerStatus powerStatus, int timeout)
        {
            E_RESULT result;

            if (powerStatus == PowerStatus.ON)
            {
                logger.Log(this, "UPE_WaitPowerOn", E_DEBUG_LEVEL.INFO);
                result = WaitForAliveStatus(true, timeout); // alive = true = power on
            }
            else
            {
                logger.Log(this, "UPE_WaitPowerOff", E_DEBUG_LEVEL.INFO);
                result = WaitForAliveStatus(false, timeout); // alive = false = power off
            }
            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPE_TimeOut", E_DEBUG_LEVEL.INFO);
                throw new Exceptions.DUATimeOutException(this, "Waiting for the device until the power was " + powerStatus.ToString() + " failed.");
            }
        }

        /// <summary>
        /// Holds the device in the requested state for minDelay seconds by waiting for the opposite
        /// alive state. Timing out means the state held, and the method returns normally. Seeing
        /// the opposite state means the state was lost, so it logs an error and throws
        /// DUAPowerDelayException.
        /// </summary>
        protected void EnforcePowerStatus(PowerStatus powerStatus, int minDelay)
        {
            // wait for at least define programming power delay for DUA programming mode
            if (minDelay > 0)
            {
                StatusType = Model.E_STATUS.COUNT_DOWN;
                E_RESULT res;
                if (powerStatus == PowerStatus.OFF)
                {
                    logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOff, minDelay), E_DEBUG_LEVEL.INFO);
                    res = WaitForAliveStatus(true, minDelay);
                }
                else
                {
                    logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOn, minDelay), E_DEBUG_LEVEL.INFO);
                    res = WaitForAliveStatus(false, minDelay); // alive = false = power off
                }
         
                // Resets the countdown shown to observers before deciding the outcome, so the
                // status is cleared on both the success and the throw path.
                StatusType = Model.E_STATUS.UNKNOWN;
                Status = new Model.UpdaterStatus(StatusType, 0);
                // when board is still on, the wait should have failed
                if (res == E_RESULT.OK)
                {
                    if (powerStatus == PowerStatus.OFF)
                    {
                        // dua is to be switched off but reports otherwise -> error
                        logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOffError, minDelay), true);
                    }
                    else
                    {
                        // dua is to be switched on but reports otherwise -> error
                        logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOnError, minDelay), true);
                    }
                    throw new Exceptions.DUAPowerDelayException("");
                }
            }
        }

        /// <summary>
        /// Polls IsAlive roughly every isAliveInterval ms until it equals alive (OK) or the
        /// one-shot timer, set to timeout seconds, raises finish (FALSE).
        /// </summary>
        protected E_RESULT WaitForAliveStatus(bool alive, int timeout)
        {
            bool finish = false;

            // This value also serves as the countdown shown in Status. Each loop iteration lowers
            // it by the longer of the poll interval and the time the poll took.
            Double enterTimeout = timeout * logInterval;
            System.Timers.Timer enterTimer = new System.Timers.Timer(enterTimeout);

            //The timer is made to stop the loop when a timeout occures
            enterTimer.Elapsed += (object source, ElapsedEventArgs evengArgs) =>
            {
                // Runs on a timer thread. The loop only notices the change at its next check, so
                // the method can overrun the timeout by up to one poll.
                finish = true;
            };
            enterTimer.AutoReset = false;
            enterTimer.Start();

            while (!finish)
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();

                // Example: with timeout 60 and isAliveInterval 1000, where each poll takes 200 ms,
                // the loop sleeps 800 ms and subtracts 1000 each time, so Status shows 60, 59, 58
                // and so on.
                Status = new Model.UpdaterStatus(StatusType, (int)Math.Round(enterTimeout / logInterval));

                logger.Log(this, ".", false);
                if (alive == IsAlive())
                {
                    // alive check
                    return E_RESULT.OK;
                }

                timer.Stop();

                TimeSpan timeTaken = timer.Elapsed;

                // Sleeps only for the rest of the interval after the IsAlive call. A poll slower
                // than the interval leads straight to the next poll with no sleep.
                System.Threading.Thread.Sleep(Math.Max(0, isAliveInterval - (int)timeTaken.TotalMilliseconds));
                enterTimeout -= Math.Max(isAliveInterval, (int)timeTaken.TotalMilliseconds);
            }

            return E_RESULT.FALSE;
        }

        /// <summary>
        /// Writes all parsed data and returns FALSE on the first driver failure. The settle delay
        /// runs only after a successful write and only when withDelay is true.
        /// </summary>
        public E_RESULT WriteUpdate(bool withDelay = true)
        {
            E_RESULT res = E_RESULT.OK;
            try
            {
                BlockGenerator blockGenerator = new BlockGenerator(Data.Data);
                // Each outer pass opens the driver at the next address, and the inner loop writes
                // blocks of the driver-given size until the data stops being contiguous. Every
                // contiguous region therefore gets its own open and close.
                while (blockGenerator.HasMoreData)
                {
                    uint nexAddr = blockGenerator.PeekNextAddress();
                    int blockSize = DriverOpen(nexAddr, Mode.Write);
                    do
                    {
                        Block block = blockGenerator.GetNext(blockSize);
                        logger.Log(this, "UPE_ProgrammingEepromBlock", block.Data.Length.ToString(), "0x" + block.StartAddress.ToString("X6"));
                        DriverWrite(block);
                    } while (blockGenerator.HasMoreContiguousData);
                    DriverClose();
                }
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
                // Runs outside any try, so an exception thrown by DriverClose here leaves the
                // method instead of producing FALSE.
                DriverClose();
            }

            if (res == E_RESULT.OK && withDelay)
            {
                DelayWithRegularLogInfo(WriteDelay, logInterval);
            }

            return res;
        }

        /// <summary>
        /// A block that the driver checksum does not confirm is re-checked byte by byte. The
        /// readback result, not the checksum result, decides whether its addresses count as
        /// mismatches.
        /// </summary>
        public E_RESULT VerifyUpdate()
        {
            E_RESULT res = E_RESULT.OK;
            List<uint> mismatchAddresses = new List<uint>();

            List<Tuple<uint, List<byte>>> verificationBlocks = Data.GetDataToVerify();

            try
            {
                foreach (var verificationBlock in verificationBlocks)
                {
                    logger.Log(this, "UPE_VerifyingEepromBlock", verificationBlock.Item2.Count.ToString(), "0x" + verificationBlock.Item1.ToString("X6"));
                    if (VerifyUpdateWithDriverChecksumCommand(verificationBlock) != E_RESULT.OK)
                    {
                        VerifyUpdateViaReadback(verificationBlock, mismatchAddresses);
                    }
                }

                // Any collected mismatch makes the result FALSE after every address is logged. An
                // exception from the driver path also yields FALSE.
                if (mismatchAddresses.Count > 0)
                {
                    logger.Log(this, "UPE_EepromVerificationResults");

                    foreach (var address in mismatchAddresses)
                    {
                        logger.Log(this, "UPE_DataMismatch", "0x" + address.ToString("X6"));
                        res = E_RESULT.FALSE;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }

            return res;
        }

        /// <summary>
        /// The base DriverVerify throws NotSupportedException, which is mapped to FALSE so the
        /// caller falls back to readback. Any other exception propagates after DriverClose.
        /// </summary>
        private E_RESULT VerifyUpdateWithDriverChecksumCommand(Tuple<uint, List<byte>> dataBlock)
        {
            E_RESULT res = E_RESULT.OK;
            try
            {
                // The block size returned here is ignored. The open only positions the driver for
                // DriverVerify.
                DriverOpen(dataBlock.Item1, Mode.Read);
                res = DriverVerify(dataBlock.Item1, dataBlock.Item2.ToArray());
            }
            catch (NotSupportedException)
            {
                // Command not supported by driver
                res = E_RESULT.FALSE;
            }
            finally
            {
                DriverClose();
            }

            return res;
        }

        /// <summary>
        /// Compares each reference byte with the device byte at consecutive addresses starting at
        /// Item1. Differences are reported only by appending to mismatchAddresses, and the return
        /// value is OK on every path.
        /// </summary>
        private E_RESULT VerifyUpdateViaReadback(Tuple<uint, List<byte>> referenceBlock, List<uint> mismatchAddresses)
        {
            // The SmartBuffer pulls device data through getBuffer, which opens, reads and closes
            // the driver for each fetch.
            SmartBuffer buffer = new SmartBuffer(getBuffer);

            E_RESULT res = E_RESULT.OK;
            uint address = referenceBlock.Item1;
            foreach (var value in referenceBlock.Item2)
            {
                try
                {
                    byte valueFromDriver;
                    buffer.getValue(address, out valueFromDriver);

                    if (valueFromDriver != value)
                    {
                        // mismatched values
                        mismatchAddresses.Add(address);
                        logger.Log(this, "UPE_DataMismatch", "0x" + address.ToString("X6"), E_DEBUG_LEVEL.INFO);
                    }
                    address++;
                }
                catch (DataProtocol.Exceptions.DUASpecialValueException)
                {
                    // mismatched values
                    mismatchAddresses.Add(address);
                    // A special-value read counts as a mismatch, and the address still advances so
                    // later bytes stay aligned with the reference list.
                    address++;
                }
            }

            return res;
        }

        /// <summary>
        /// Delegates to the driver's memory initialization and maps any exception to FALSE after
        /// logging it.
        /// </summary>
        public E_RESULT InitMemory()
        {
            try
            {
                logger.Log(this, "UPE_RequestInitEeprom", E_DEBUG_LEVEL.INFO);
                DriverInitMemory();
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }

        /// <summary>
        /// Copies device bytes from each map entry's old range into Data.MemoryBackup, placed at
        /// the new address with the entry's bitmask.
        /// </summary>
        public E_RESULT BackupMemory()
        {
            E_RESULT res = E_RESULT.OK;
            SmartBuffer buffer = new SmartBuffer(getBuffer);
            try
            {
                foreach (var memory in Data.MemoryMap)
                {
                    for (int i = 0; i < memory.OldSize; i++)
                    {
                        try
                        {
                            byte value;
                            // Example: an entry with OldAddress 0x100, NewAddress 0x200 and
                            // OldSize 2 reads 0x100 and 0x101 and stores nodes at 0x200 and 0x201.
                            buffer.getValue(memory.OldAddress + (uint)i, out value);
                            Data.MemoryBackup.Add(new SettingNode(memory.NewAddress + (uint)i, value, memory.Bitmask));
                        }
                        catch (DUASpecialValueException)
                        {
                            // A special value makes the result FALSE but does not stop the loop,
                            // so the backup keeps every byte that could be read.
                            res = E_RESULT.FALSE;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }
            return res;
        }

        /// <summary>
        /// SmartBuffer callback that reads one driver chunk starting at address. The finally closes
        /// the driver even when DriverRead throws, and that exception still propagates to the
        /// SmartBuffer caller.
        /// </summary>
        private E_RESULT getBuffer(uint address, out byte[] data)
        {
            data = null;
            logger.Log(this, "UPE_ReadingAddress", "0x" + address.ToString("X6"));
            this.DriverOpen(address, Mode.Read);
            try
            {
                data = DriverRead();
            }
            finally
            {
                this.DriverClose();
            }
            return E_RESULT.OK;
        }

        /// <summary>
        /// Closes the driver and tears down communication as two independent attempts. The second
        /// runs even if the first fails, and either failure yields FALSE.
        /// </summary>
        public E_RESULT CleanUp()
        {
            E_RESULT res = E_RESULT.OK;
            try
            {
                DriverClose();
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.ToString(), E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }

            try
            {
                DriverTearDownCommunication();
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.ToString(), E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }

            return res;
        }

        /// <summary>
        /// Compares device bytes at each entry's old addresses with the parsed bytes at its new
        /// addresses. It returns COMPAT_FAILED on any difference, FALSE on an unexpected error, and
        /// OK otherwise.
        /// </summary>
        public E_RESULT CheckCompatibility()
        {
            SmartBuffer buffer = new SmartBuffer(getBuffer);
            CParsedData parsedData = new CParsedData(new List<Tuple<uint, List<byte>>>());
            List<uint> mismatchAddresses = new List<uint>();
            E_RESULT res = E_RESULT.OK;

            uint address;
            try
            {
                byte driverValue;
                byte intendedValue;
                foreach (var memory in Data.CompatibilityValues)
                {
                    for (int i = 0; i < memory.OldSize; i++)
                    {
                        try
                        {
                            // If the parsed data has no byte at the new address, GetByte's
                            // exception skips that position entirely. This also guarantees that
                            // address is assigned before it is read below.
                            intendedValue = Data.GetByte(memory.NewAddress + (uint)i);
                            address = memory.OldAddress + (uint)i;
                        }
                        catch
                        {
                            continue;
                        }
                        try
                        {
                            buffer.getValue(address, out driverValue);

                            if (driverValue != intendedValue)
                            {
                                // mismatched values
                                logger.Log(this, "UPE_DataMismatch", "0x" + address.ToString("X6"), E_DEBUG_LEVEL.DEBUG);
                                mismatchAddresses.Add(address);
                            }
                        }
                        catch (DataProtocol.Exceptions.DUASpecialValueException)
                        {
                            // mismatched values
                            mismatchAddresses.Add(address);
                        }
                    }
                }

                if (mismatchAddresses.Count > 0)
                {
                    logger.Log(this, "UPE_EepromVerificationResults", E_DEBUG_LEVEL.DEBUG);
                    foreach (var addr in mismatchAddresses)
                    {
                        logger.Log(this, "UPE_DataMismatch", "0x" + addr.ToString("X6"), E_DEBUG_LEVEL.DEBUG);
                        res = E_RESULT.COMPAT_FAILED;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                res = E_RESULT.FALSE;
            }

            return res;
        }

        /// <summary>
        /// Reads each requested address range into a list of bytes and stores the whole set in
        /// downloadedData before writing it out through WriteToFile.
        /// </summary>
        public E_RESULT DownloadData()
        {
            List<Tuple<uint, List<object>>> downloadedInfo = new List<Tuple<uint, List<object>>>();
            SmartBuffer buffer = new SmartBuffer(getBuffer);
            try
            {
                foreach (var memoryvalue in Data.AddressesToBeDownloaded)
                {
                    try
                    {
                        List<object> values = new List<object>();
                        byte value;
                        for (uint i = 0; i < memoryvalue.size; i++)
                        {
                            buffer.getValue(memoryvalue.address + i, out value);
                            values.Add(value);
                        }

                        downloadedInfo.Add(new Tuple<uint, List<object>>(memoryvalue.address, values));
                    }
                    catch (DUASpecialValueException dUASV)
                    {
                        List<object> values = new List<object>();
                        if (dUASV.Message.Contains("CL"))
                        {
                            values.Add("CL");
                        }
                        else if (dUASV.Message.Contains("NG"))
                        {
                            values.Add("NG");
                        }
                        downloadedInfo.Add(new Tuple<uint, List<object>>(memoryvalue.address, values));
                    }
                }
            } catch 
            {
                // Any other failure drops all results gathered so far, so WriteToFile never sees a
                // partial download.
                downloadedData = null;
                return E_RESULT.FALSE;
            }

            downloadedData = downloadedInfo;
            if(WriteToFile() != E_RESULT.OK)
            {
                return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }

        public SmartBuffer GetSmartBuffer()
        {
            return new SmartBuffer(getBuffer);
        }

        /// <summary>
        /// The base GetSWVersion throws the nested NotSupportedException, which is not caught here,
        /// so callers must handle it when the subclass does not override it.
        /// </summary>
        public E_RESULT ReadSWVersion(out Byte[] Data)
        {
            return GetSWVersion(out Data);
        }

        /// <summary>
        /// Sleeps in whole sleepInterval steps and counts down the remaining steps in Status.
        /// Example: a total of 3500 with an interval of 1000 gives three 1000 ms sleeps with the
        /// countdown showing 3, 2 and 1, and the 500 ms remainder is not slept.
        /// </summary>
        protected void DelayWithRegularLogInfo(int totalTimeOut, int sleepInterval)
        {
            int cycleSteps = totalTimeOut / sleepInterval;
            int i = 0;

            if (cycleSteps > 0)
            {
                logger.Log(this, "", true);
                for (i = 0; i < cycleSteps; i++)
                {
                    Status = new Model.UpdaterStatus(Model.E_STATUS.COUNT_DOWN, cycleSteps - i);
                    logger.Log(this, ".", false);
                    System.Threading.Thread.Sleep(sleepInterval);
                }
            }
            else
            {
                // A total shorter than one interval, including the default WriteDelay of 0, is
                // slept in one call with no countdown.
                System.Threading.Thread.Sleep(totalTimeOut);
            }

            StatusType = Model.E_STATUS.UNKNOWN;
            Status = new Model.UpdaterStatus(StatusType, null);
        }

        /// <summary>
        /// Names the output after the device ID in uppercase hex without padding, preferring the
        /// extended ID, so 0x1A2B becomes "ID1A2B", with "IDUnknown" as the fallback. The
        /// verification maps are written only after the data write succeeds.
        /// </summary>
        private E_RESULT WriteToFile()
        {
            ushort readInfoData = 0;
            uint readInfoDataExt = 0x0;

            string filename = "";
            if (ReadInfoExt(ref readInfoDataExt) == E_RESULT.OK)
            {
                filename = "ID" + string.Format("{0:X}", readInfoDataExt);
            }
            else if(ReadInfo(ref readInfoData) == E_RESULT.OK)
            {
                filename = "ID" + string.Format("{0:X}",readInfoData);
            }
            else
            {
                filename = "IDUnknown";
            }

            logger.Log(this, DataProtocol.Resource.Strings.UPT_Download_SW_ID, filename, E_DEBUG_LEVEL.INFO);
            var result = Writer.WriteData(downloadedData, filename);
            if(result == E_RESULT.OK)
            {
                result = Writer.WriteMap(Data.VerificationMaps);
            }
            return result;
        }
    }
}
