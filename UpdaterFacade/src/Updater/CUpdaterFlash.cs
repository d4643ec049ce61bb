/*
 * Writes an update image to a device's flash through abstract driver hooks that subclasses
 * implement, and reads it back to check it. The device's power state is polled and timed between
 * steps. WriteUpdate overlays Data onto DownloadedData before writing, so memory captured by
 * BackupData or DownloadData is rewritten along with the new bytes; without a capture, the new
 * bytes are padded with blank bytes to whole words. Reads go through a SmartBuffer whose refill
 * callback, getBuffer, opens, reads and closes one word-aligned window per refill. Progress is
 * published through the observable Status property and the logger, and most public methods turn
 * exceptions into E_RESULT codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using DataProtocol;
using UpdaterFacade.Database;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Resource;
using DataProtocol.Resource;

namespace UpdaterFacade.Updater
{
    public abstract class CUpdaterFlash : ObservableObject, IUpdaterFlash
    {
        #region constants
      
        /// <summary>
        /// Milliseconds per second: turns second-based timeouts into timer milliseconds, and sets
        /// the tick length of the countdown shown in Status.
        /// </summary>
        protected const int logInterval = 1000;     // 1s

        /// <summary>
        /// Power timeouts are in seconds and are multiplied by logInterval in WaitForAliveStatus,
        /// so 180 here means a 180000 ms timer.
        /// </summary>
        protected const int powerOffTimeout = 180;  // in seconds
        protected const int powerOnTimeout = 60;    // in seconds
        protected const int enforcePowerCycleDelay = 10; // in seconds

        /// <summary>
        /// Flash word size: write addresses are aligned down to a multiple of 4, and read addresses
        /// are divided by 4 before DriverOpen.
        /// </summary>
        protected const int blockSize = 4;          // in bytes
        #endregion constants

        #region class members
        public CParsedData Data { get; set; }
        /// <summary>
        /// Memory captured by BackupData or DownloadData; WriteUpdate uses it as the base that Data
        /// is laid over, and a failed capture sets it to null so the next write starts from an
        /// empty base.
        /// </summary>
        private CParsedData DownloadedData { get; set; }

        public byte[] CRC { get; set; }
        /// <summary>
        /// Target of WriteToFile; it is null unless the constructor was given one, and DownloadData
        /// needs it set.
        /// </summary>
        protected IResource Writer { get; private set; }

        protected Logger logger { get; set; }
        protected int WriteDelay { get; set; }

        /// <summary>
        /// Kind of countdown reported by WaitForAliveStatus; EnforcePowerStatus sets it to
        /// COUNT_DOWN for the duration of its check and resets it to UNKNOWN afterwards.
        /// </summary>
        protected E_STATUS StatusType { get; set; }
        // this constant delay is used before the on deselect
        // to allow a cycle of ON -> OFF -> ON in a reasonable time
        protected int EnforceOnDelay { get; set; }

        /// <summary>
        /// Polling period of IsAlive in milliseconds, used as the sleep between polls in
        /// WaitForAliveStatus.
        /// </summary>
        private int isAliveInterval;

        public FlashBank FlashBank { get; set; }

        private UpdaterStatus status;
        /// <summary>
        /// Each assignment, even of an equal value, raises a change notification, which is why
        /// callers build a new UpdaterStatus for every countdown tick.
        /// </summary>
        public UpdaterStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }
        #endregion class members


        /// <summary>
        /// Exception types for subclass driver code; the public methods catch Exception in general,
        /// so these only reach the logger as messages.
        /// </summary>
        protected class DriverOpenException : Exception
        {
            public DriverOpenException(String message)
                : base(message)
            {
            }
        }

        protected class DriverWriteException : Exception
        {
            public DriverWriteException(String message)
                : base(message)
            {
            }

            public DriverWriteException(String message, Exception innerException)
                : base(message, innerException)
            {
            }
        }

        protected class DriverCloseException : Exception
        {
            public DriverCloseException(String message)
                : base(message)
            {
            }
        }
        protected class DriverVerifyException : Exception
        {
            public DriverVerifyException(String message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// EnforceOnDelay starts at 0, which turns every EnforcePowerStatus(ON, EnforceOnDelay)
        /// call into a no-op unless a subclass raises it.
        /// </summary>
        protected CUpdaterFlash(Logger logger, int isAliveInterval, CParsedData data, IResource writer = null)
        {
            this.logger = logger;
            this.isAliveInterval = isAliveInterval;
            this.EnforceOnDelay = 0;
            this.StatusType = E_STATUS.UNKNOWN;
            this.Status = new UpdaterStatus(StatusType, 0);
            this.Data = data;
            this.Writer = writer;
        }

        #region abstract methods

        protected abstract void DriverSetupCommunication();
        protected abstract void DriverTearDownCommunication();

        protected abstract Byte[] DriverRead();

        // resturns the real address shift of the returned Block according to the used protocol
        // type mode allows to open a write session with destinct flashes
        protected abstract int DriverOpen(UInt32 address, Mode mode);

        protected abstract void DriverWrite(DataProtocol.Parser.Block dataBlock);

        protected abstract void DriverErase();

        protected abstract Byte[] DriverReadCRC();

        protected abstract void DriverClose();
        protected abstract Boolean IsAlive();
        protected abstract E_RESULT ReadInfo(ref UInt16 readInfoData);
        protected abstract E_RESULT ReadInfoExt(ref UInt32 readInfoData);
        #endregion abstract methods

        #region virtual methods
        protected virtual void DriverPrepareWrite()
        {
        }

        protected virtual void DriverSuspendSoftware()
        {

        }

        #endregion virtual methods

        #region public methods

        /// <summary>
        /// A setup failure is logged and reported as FALSE, not rethrown.
        /// </summary>
        public E_RESULT Init()
        {
            try
            {
                DriverSetupCommunication();
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.Message);
                return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }

        /// <summary>
        /// Waits up to powerOnTimeout for the device to come up, then checks it stays up for
        /// EnforceOnDelay seconds. A second DUAPowerDelayException, or a DUATimeOutException from
        /// any wait, is not caught here and reaches the caller, so this method only returns OK.
        /// </summary>
        public E_RESULT DetectReadCable()
        {
            WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
            try
            {
                EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
            }
            catch (DUAPowerDelayException)
            {
                // this exception is thrown if it is to late for a reliable
                //Sync or to early to be detected by RamMon
                // since we do not try to communicate, we just wait
                WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
                EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
            }
            return E_RESULT.OK;
        }
        public E_RESULT PrepareCommunication()
        {
            return E_RESULT.OK;
        }


        public E_RESULT PrepareWrite()
        {
            E_RESULT result = E_RESULT.OK;
            try
            {
                DriverPrepareWrite();
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        /// <summary>
        /// Throws DUATimeOutException when the device does not reach the requested state within
        /// timeout seconds, so callers use it as a precondition rather than a result check.
        /// </summary>
        protected void WaitForPowerStatus(PowerStatus powerStatus, int timeout)
        {
            E_RESULT result;

            if (powerStatus == PowerStatus.ON)
            {
                logger.Log(this, "UPE_WaitPowerOn", E_DEBUG_LEVEL.INFO);
                result = WaitForAliveStatus(true, timeout);
            }
            else
            {
                logger.Log(this, "UPE_WaitPowerOff", E_DEBUG_LEVEL.INFO);
                result = WaitForAliveStatus(false, timeout);
            }

            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPE_TimeOut", E_DEBUG_LEVEL.INFO);
                throw new DUATimeOutException(this, "Waiting for the device until the power was " + powerStatus + " failed.");
            }
        }

        /// <summary>
        /// Checks that the device stays in powerStatus for minDelay seconds by waiting for the
        /// opposite alive state; seeing that state in time means the power changed too early, which
        /// throws DUAPowerDelayException. For OFF with minDelay 10, the device coming alive within
        /// 10 s throws; staying dead for the whole 10 s returns normally. A minDelay of 0 or less
        /// skips the check.
        /// </summary>
        protected void EnforcePowerStatus(PowerStatus powerStatus, int minDelay)
        {
            //we want to have it switching off
            if (minDelay > 0)
            {
                StatusType = E_STATUS.COUNT_DOWN;
                E_RESULT result;
                if (powerStatus == PowerStatus.OFF)
                {
                    logger.Log(this, String.Format(Strings.UPE_EnforcePowerOff, minDelay), E_DEBUG_LEVEL.INFO);
                    result = WaitForAliveStatus(true, minDelay);
                }
                else
                {
                    logger.Log(this, String.Format(Strings.UPE_EnforcePowerOn, minDelay), E_DEBUG_LEVEL.INFO);
                    result = WaitForAliveStatus(false, minDelay);
                }
                StatusType = E_STATUS.UNKNOWN;
                Status = new UpdaterStatus(StatusType, 0);
                // OK here means the opposite state was reached inside the window, which counts as
                // a failure of the enforced state.
                if (result == E_RESULT.OK)
                {
                    if (powerStatus == PowerStatus.OFF)
                    {
                        logger.Log(this, String.Format(Strings.UPE_EnforcePowerOffError, minDelay), true);
                    }
                    else
                    {
                        logger.Log(this, String.Format(Strings.UPE_EnforcePowerOnError, minDelay), true);
                    }
                    throw new DUAPowerDelayException("");
                }
            }
        }

        /// <summary>
        /// Polls IsAlive every isAliveInterval ms until it equals alive, returning OK, or until the
        /// one-shot timer of timeout seconds fires and sets finish, returning FALSE.
        /// remainingTimeout only feeds the countdown in Status. With timeout 60 it starts at 60000
        /// ms and drops by at least isAliveInterval per poll, so with a 500 ms interval the shown
        /// value falls by about one every two polls. The timer ends the loop, not remainingTimeout.
        /// </summary>
        protected E_RESULT WaitForAliveStatus(Boolean alive, int timeout)
        {
            Boolean finish = false;
            double remainingTimeout = timeout * logInterval;

            System.Timers.Timer timer = new System.Timers.Timer(remainingTimeout);
            timer.Elapsed += (source, evengArgs) => { finish = true; };
            timer.AutoReset = false;
            timer.Start();
            while (!finish)
            {
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                // The value shown is the remaining time rounded to whole seconds.
                Status = new UpdaterStatus(StatusType, (int)Math.Round(remainingTimeout / logInterval));
                logger.Log(this, ".", false);
                if (alive == IsAlive())
                {
                    return E_RESULT.OK;
                }
                stopWatch.Stop();
                var t = stopWatch.Elapsed;
                // Sleeps only the remainder of the interval, so a slow IsAlive call does not
                // stretch the polling period.
                Thread.Sleep(Math.Max(0, isAliveInterval - (int)t.TotalMilliseconds));
                remainingTimeout -= Math.Max(isAliveInterval, (int)t.TotalMilliseconds);
            }
            return E_RESULT.FALSE;
        }

        /// <summary>
        /// Both steps are attempted even when the first one throws, and either failure makes the
        /// result FALSE.
        /// </summary>
        public E_RESULT CleanUp()
        {
            E_RESULT result = E_RESULT.OK;

            try
            {
                DriverClose();
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.ToString(), E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }

            try
            {
                DriverTearDownCommunication();
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.ToString(), E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }

            return result;
        }

        /// <summary>
        /// Builds the image to write from a deep copy of DownloadedData, so the captured memory
        /// stays unchanged for another call. The merge expects Data.Data and DownloadedData to be
        /// sorted by ascending address, because the index i only moves forward.
        /// </summary>
        public E_RESULT WriteUpdate(Boolean withDelay = true)
        {
            E_RESULT result = E_RESULT.OK;
            if (DownloadedData == null)
            {
                DownloadedData = new CParsedData(new List<Tuple<UInt32, List<Byte>>>());
            }
            List<Tuple<UInt32, List<Byte>>> mergedData = DownloadedData.Data.Select(x => new Tuple<uint, List<byte>>(x.Item1, x.Item2.Select(y => y).ToList())).ToList();

            int i = 0;
            foreach (Tuple<UInt32, List<Byte>> item in Data.Data)
            {
                // For an item at 0x1006, adOffs is 2 and ad is 0x1004, so its first byte lands at
                // index 2 of the word entry based at 0x1004.
                UInt32 adOffs = item.Item1 % blockSize;
                UInt32 ad = item.Item1 - adOffs;

                // Skips merged entries below the aligned base; i is kept across items, so later
                // items continue from where this search stopped.
                while ((i < mergedData.Count()) && (ad > mergedData[i].Item1))
                {
                    ++i;
                }
                if ((i == mergedData.Count()) || (ad != mergedData[i].Item1))
                {
                    // With no entry at this base, a blank word is inserted there, and the copy
                    // below writes the item's bytes into it from its offset on.
                    mergedData.Insert(i, new Tuple<uint, List<byte>>(ad, Enumerable.Repeat(DataProtocol.Constants.BLANK, blockSize).ToList()));
                }

                for (int j = 0; j < item.Item2.Count(); ++j)
                {
                    // The target entry must hold at least adOffs plus the item's length bytes, or
                    // the List indexer throws before any write starts; an entry inserted above
                    // holds only blockSize bytes.
                    int newIndex = (j + (int)(adOffs));
                    mergedData[i].Item2[newIndex] = item.Item2[j];
                }
            }
            {
                try
                {
                    DataProtocol.Parser.BlockGenerator blockGenerator = new DataProtocol.Parser.BlockGenerator(mergedData);
                    // Opens one driver session per contiguous run of the merged data: DriverOpen
                    // is given the run's first address, and its returned shift is applied to every
                    // block in that run.
                    while (blockGenerator.HasMoreData)
                    {
                        UInt32 address = blockGenerator.PeekNextAddress();
                        int addressShift = DriverOpen(address, Mode.Write);

                        do
                        {
                            DataProtocol.Parser.Block dataBlock = blockGenerator.GetNext(addressShift);
                            logger.Log(this, "UPF_ProgrammingFLASHBlock",
                                dataBlock.Data.Length.ToString(),
                                "0x" + dataBlock.StartAddress.ToString("X6"));

                            DriverWrite(dataBlock);

                        } while (blockGenerator.HasMoreContiguousData);
                    }
                }
                catch (Exception exception)
                {
                    logger.Log(this, exception.Message, E_DEBUG_LEVEL.DEBUG);
                    result = E_RESULT.FALSE;
                }
                finally
                {
                    // Closes the session even after a failed write, and runs once after the last
                    // run as well.
                    DriverClose();
                }
            }

            if ((result == E_RESULT.OK) && withDelay)
            {
                // The post-write delay is skipped on failure or when withDelay is false;
                // WriteDelay is 0 unless a subclass sets it, and then this only sleeps 0 ms.
                DelayWithRegularLogInfo(WriteDelay, logInterval);
            }

            return result;
        }

        /// <summary>
        /// Sleeps totalTimeOut rounded down to whole sleepIntervals while counting down in Status:
        /// 3500 and 1000 give three ticks showing 3, 2 and 1 and a 3000 ms sleep, with the
        /// remaining 500 ms dropped. A total below one interval is slept in a single call with no
        /// countdown.
        /// </summary>
        protected void DelayWithRegularLogInfo(int totalTimeOut, int sleepInterval)
        {
            int intervals = totalTimeOut / sleepInterval;
            int i;
            if (intervals > 0)
            {
                logger.Log(this, "", true);
                for (i = 0; i < intervals; i++)
                {
                    Status = new UpdaterStatus(E_STATUS.COUNT_DOWN, (intervals - i));
                    logger.Log(this, ".", false);
                    Thread.Sleep(sleepInterval);
                }
            }
            else
            {
                Thread.Sleep(totalTimeOut);
            }
            StatusType = E_STATUS.UNKNOWN;
            Status = new UpdaterStatus(StatusType, null);
        }

        /// <summary>
        /// Runs a power cycle before verification: wait for off, require it to stay off for
        /// enforcePowerCycleDelay seconds, wait for on, suspend the software, then check it stays
        /// on. An early power change restarts the cycle, and the fifth one is rethrown and reported
        /// as FALSE; timeouts end it at once with FALSE.
        /// </summary>
        public E_RESULT PrepareVerify()
        {
            E_RESULT result = E_RESULT.OK;
            try
            {
                int counter = 0;

                Boolean goOn = true;
                while (goOn)
                {
                    try
                    {
                        WaitForPowerStatus(PowerStatus.OFF, powerOffTimeout);
                        EnforcePowerStatus(PowerStatus.OFF, enforcePowerCycleDelay);

                        WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);

                        DriverSuspendSoftware();

                        try
                        {
                            // A power-delay exception here is absorbed by waiting for power-on
                            // again and repeating the check once; a second exception leaves this
                            // block and counts as one failed cycle of the outer loop.
                            EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
                        }
                        catch (DUAPowerDelayException)
                        {
                            // this exception is thrown if it is to late for a reliable
                            //Sync or to early to be detected by RamMon
                            // since we do not try to communicate, we just wait
                            WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
                            DriverSuspendSoftware();
                            EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
                        }

                        goOn = false;
                    }
                    catch (DUAPowerDelayException)
                    {
                        counter++;
                        // Allows at most five attempts in total before giving up.
                        if (counter >= 5)
                        {
                            throw;
                        }
                    }
                }
                StatusType = E_STATUS.UNKNOWN;
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        /// <summary>
        /// Failures are reported as FLASH_FAILED, unlike the FALSE used by the other steps, so
        /// callers can tell an erase failure apart.
        /// </summary>
        public E_RESULT FlashErase()
        {
            E_RESULT result = E_RESULT.OK;

            try
            {
                logger.Log(this, "UPF_ErasingFlash", E_DEBUG_LEVEL.INFO);
                DriverErase();
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FLASH_FAILED;
            }

            return result;
        }

        /// <summary>
        /// Reads back each range of Data.GetDataToVerify and collects every differing address, so
        /// all mismatches are logged, not only the first. Any mismatch makes the result FALSE; an
        /// exception stops verification at that range and also gives FALSE.
        /// </summary>
        public E_RESULT VerifyUpdate()
        {
            E_RESULT result = E_RESULT.OK;

            List<UInt32> mismatchAddresses = new List<UInt32>();

            List<Tuple<UInt32, List<byte>>> verificationData = Data.GetDataToVerify();

            try
            {
                foreach (Tuple<UInt32, List<byte>> referenceBlock in verificationData)
                {
                    logger.Log(this, "UPF_VerifyingFLASHBlock", referenceBlock.Item2.Count.ToString(), "0x" + referenceBlock.Item1.ToString("X6"));

                    VerifyUpdateViaReadback(referenceBlock, mismatchAddresses);
                }

                if (mismatchAddresses.Count > 0)
                {
                    logger.Log(this, "UPF_FLASHVerificationResults");

                    foreach (UInt32 address in mismatchAddresses)
                    {
                        logger.Log(this, "UPF_DataMismatch", "0x" + address.ToString("X6"));

                        result = E_RESULT.FALSE;
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        /// <summary>
        /// Compares one reference range byte by byte through a SmartBuffer, which calls getBuffer
        /// whenever it needs new memory. A DUASpecialValueException for a byte counts as a mismatch
        /// at that address, and verification goes on with the next byte; other exceptions reach
        /// VerifyUpdate. Mismatches are reported only through the list, because this method returns
        /// OK in every case that does not throw.
        /// </summary>
        private E_RESULT VerifyUpdateViaReadback(Tuple<UInt32, List<Byte>> referenceBlock, List<UInt32> mismatchAddresses)
        {
            SmartBuffer sb = new SmartBuffer(new SmartBuffer.refreshBuffer(getBuffer));
            E_RESULT result = E_RESULT.OK;

            uint address = referenceBlock.Item1;

            foreach (Byte dataByte in referenceBlock.Item2)
            {
                try
                {
                    Byte readDataByte;

                    sb.getValue(address, out readDataByte);

                    if (readDataByte != dataByte)
                    {
                        mismatchAddresses.Add(address);
                        logger.Log(this, "UPF_DataMismatch", "0x" + address.ToString("X6"), E_DEBUG_LEVEL.INFO);
                    }
                    address++;
                }
                catch (DataProtocol.Exceptions.DUASpecialValueException)
                {
                    mismatchAddresses.Add(address);
                    address++;
                }
            }

            return result;
        }
        /// <summary>
        /// Refill callback for SmartBuffer: opens a read session at the word index (address divided
        /// by blockSize), reads, and drops the leading bytes so the buffer starts at the requested
        /// address. For 0x1006 it opens word 0x401 and skips 2 bytes. Read failures are thrown, not
        /// returned, and the session is closed even when the read fails.
        /// </summary>
        private E_RESULT getBuffer(UInt32 address, out Byte[] data)
        {
            uint addressOffset = address % blockSize;

            data = null;
            logger.Log(this, "UPF_ReadingFlashAddress", "0x" + address.ToString("X6"));

            DriverOpen(address / blockSize, Mode.Read);
            try
            {
                data = DriverRead();

                data = data.Skip((int)addressOffset).ToArray();
            }
            finally
            {
                DriverClose();
            }

            return E_RESULT.OK;
        }

        public E_RESULT PrepareDownload()
        {
            E_RESULT result = E_RESULT.OK;
            try
            {
                WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);

                EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
            }
            catch (Exception exception)
            {
                logger.Log(this, exception.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        /// <summary>
        /// Reads every range in Data.AddressesToBeDownloaded one byte at a time into
        /// DownloadedData, then saves it through WriteToFile. Any read failure clears
        /// DownloadedData, so a following WriteUpdate starts from an empty base, and a save failure
        /// also gives FALSE.
        /// </summary>
        public E_RESULT DownloadData()
        {
            List<Tuple<UInt32, List<byte>>> downloadedBlocks = new List<Tuple<UInt32, List<byte>>>();

            SmartBuffer sb = new SmartBuffer(new SmartBuffer.refreshBuffer(getBuffer));

            try
            {
                foreach (MemoryValue memory_element in this.Data.AddressesToBeDownloaded)
                {
                    Byte readData;
                    List<Byte> mem = new List<Byte>();

                    for (UInt32 i = 0; i < memory_element.size; i++)
                    {
                        sb.getValue(memory_element.address + i, out readData);

                        mem.Add(readData);
                    }
                    downloadedBlocks.Add(new Tuple<UInt32, List<byte>>(memory_element.address, mem));
                    mem = new List<Byte>();
                }
            }
            catch
            {
                DownloadedData = null;
                return E_RESULT.FALSE;
            }

            DownloadedData = new CParsedData(downloadedBlocks);

            if (WriteToFile() != E_RESULT.OK)
            {
                return E_RESULT.FALSE;
            }

            return E_RESULT.OK;
        }

        /// <summary>
        /// Captures, before writing, only those ranges that the new data does not replace in full.
        /// A range is skipped when Data.Data holds an entry with exactly the same start address and
        /// length; for an entry of 16 bytes at 0x2000, a range of 16 bytes at 0x2000 is skipped,
        /// while one of 32 bytes at 0x2000 is read. With no ranges listed, DownloadedData becomes
        /// empty.
        /// </summary>
        public E_RESULT BackupData()
        {
            List<Tuple<UInt32, List<byte>>> backupBlocks = new List<Tuple<UInt32, List<byte>>>();

            if (this.Data.AddressesToBeDownloaded != null)
            {
                SmartBuffer sb = new SmartBuffer(new SmartBuffer.refreshBuffer(getBuffer));

                try
                {
                    Byte readData;
                    List<Byte> mem = new List<Byte>();
                    int writingDataIndex = 0;
                    bool writingRegionIsBehindExistingData = false;
                    foreach (MemoryValue memory_element in this.Data.AddressesToBeDownloaded)
                    {
                        // Like the merge in WriteUpdate, this forward-only scan expects both lists
                        // sorted by ascending address.
                        while (!writingRegionIsBehindExistingData && (writingDataIndex < this.Data.Data.Count && this.Data.Data[writingDataIndex].Item1 < memory_element.address))
                        {
                            writingDataIndex++;
                        }

                        // Once every entry of Data.Data lies below the current range, all later
                        // ranges are read without further comparison.
                        if (writingDataIndex == this.Data.Data.Count)
                        {
                            writingRegionIsBehindExistingData = true;
                        }

                        if (writingRegionIsBehindExistingData ||
                            this.Data.Data[writingDataIndex].Item1 != memory_element.address ||
                            this.Data.Data[writingDataIndex].Item2.Count != memory_element.size) //new data has to be read
                        {
                            for (UInt32 i = 0; i < memory_element.size; i++)
                            {
                                sb.getValue(memory_element.address + i, out readData);

                                mem.Add(readData);
                            }
                            backupBlocks.Add(new Tuple<UInt32, List<byte>>(memory_element.address, mem));
                            mem = new List<Byte>();
                        }
                    }
                }
                catch (Exception)
                {
                    DownloadedData = null;
                    return E_RESULT.FALSE;
                }
            }
            DownloadedData = new CParsedData(backupBlocks);
            return E_RESULT.OK;
        }

        /// <summary>
        /// Names the saved image by the device ID, preferring the 32-bit ReadInfoExt value and
        /// falling back to the 16-bit ReadInfo value, in uppercase hex: 0x1A2B gives "ID1A2B". The
        /// verification maps are written only when the data was written successfully.
        /// </summary>
        private E_RESULT WriteToFile()
        {
            UInt16 readInfoData = 0;
            UInt32 readInfoData32 = 0;

            String filenameCore = "";

            if (ReadInfoExt(ref readInfoData32) == E_RESULT.OK)
            {
                filenameCore = "ID" + (String.Format("{0:X}", readInfoData32));
            }
            else if (ReadInfo(ref readInfoData) == E_RESULT.OK)
            {
                filenameCore = "ID" + (String.Format("{0:X}", readInfoData));
            }
            else
            {
                filenameCore = "IDUnknown";
            }

            logger.Log(this, Strings.UPT_Download_SW_ID, filenameCore, E_DEBUG_LEVEL.INFO);
            E_RESULT result = Writer.WriteData(DownloadedData.Data, filenameCore);

            if (result == E_RESULT.OK)
            {
                result = Writer.WriteMap(this.Data.VerificationMaps);
            }

            return result;
        }

        #endregion public methods
    }
}
