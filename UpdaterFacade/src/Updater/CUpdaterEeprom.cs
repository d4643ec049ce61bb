/*
 * Drives an EEPROM update of a powered unit through public steps that catch failures and report
 * them as E_RESULT values: communication setup, power-cycle preparation, writing, verifying,
 * compatibility checks, backup, download and clean-up. Hardware access goes through the abstract
 * Driver methods, which subclasses implement. Reads pass through a SmartBuffer whose fetch
 * callback opens, reads and closes one address at a time. Power state is judged only by polling
 * IsAlive, with a timer bounding each wait in seconds and the Status property publishing the
 * remaining countdown to observers. The parsed image in Data supplies the bytes to write and
 * verify and receives backed-up settings, while downloaded bytes are kept in a private list and
 * then handed to the Writer resource.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Exceptions = DataProtocol.Exceptions;
using Parser = DataProtocol.Parser;
using Mode = DataProtocol.Mode;
using System;
using UpdaterFacade.Database;
using UpdaterFacade.Model;
using UpdaterFacade.Resource;
using UpdaterFacade.Helper;
using System.Threading;
using System.Linq.Expressions;
using System.Timers;
using DataProtocol;

namespace UpdaterFacade.Updater
{
    /* Class for EEPROM Update. Implements all common parts. Hardware specific functionality within protected pure virtual functions */
    public abstract class CUpdaterEeprom : ObservableObject, IUpdaterEeprom
    {
        protected class DriverOpenException : System.Exception
        {
            public DriverOpenException(string message) : base(message) { }
        }

        /// <summary>
        /// Thrown by subclasses when a device write fails; the outdoor driver also uses it for
        /// failed reads, wrapping the underlying exception through the second constructor.
        /// </summary>
        protected class DriverWriteException : System.Exception
        {
            public DriverWriteException(string message) : base(message) { }

            public DriverWriteException(string message, System.Exception innerException)
                : base(message, innerException)
            {
            }

        }
        protected class DriverCloseException : System.Exception
        {
            public DriverCloseException(string message) : base(message) { }
        }

        protected class DriverVerifyException : System.Exception
        {
            public DriverVerifyException(string message) : base(message) { }
        }

        /// <summary>
        /// This nested type hides System.NotSupportedException inside this class, so the catch in
        /// VerifyUpdateWithDriverChecksumCommand handles the one thrown by the base DriverVerify
        /// and GetSWVersion.
        /// </summary>
        protected class NotSupportedException : System.Exception
        {
            public NotSupportedException() { }
        }

        /// <summary>
        /// Parsed update image: it is the source of the blocks written and verified, of the memory
        /// maps, compatibility values and download addresses, and the target of BackupMemory.
        /// </summary>
        public CParsedData Data { get; set; }
        /// <summary>
        /// Destination for DownloadData's results through WriteToFile, so a download needs a writer
        /// passed to the constructor instead of the null default.
        /// </summary>
        protected Resource.IResource Writer { get; private set; }
        /// <summary>
        /// Result of the last DownloadData run: one entry per address holding either a single byte
        /// or a special-value marker string; reset to null when reading fails.
        /// </summary>
        private List<Tuple<UInt32, List<object>>> downloadedData = null;


        protected Logger logger { get; set; }
        /// <summary>
        /// Milliseconds per second of countdown: timeouts and delays given in seconds are
        /// multiplied by it, and it is the sleep step for logged delays.
        /// </summary>
        protected const int logInterval = 1000;

        /// <summary>
        /// Seconds, used as WaitForPowerStatus timeouts; exceeding one raises DUATimeOutException.
        /// </summary>
        protected const int powerOffTimeout = 180;
        protected const int powerOnTimeout = 60;
        /// <summary>
        /// Seconds a power state must hold without change; an EnforceOnDelay of 0 disables the
        /// on-state hold.
        /// </summary>
        protected const int enforcePowerCycleDelay = 10;
        protected int EnforceOnDelay { get; set; }
        /// <summary>
        /// Milliseconds to wait after a successful WriteUpdate; stays 0 unless a subclass sets it.
        /// </summary>
        protected int WriteDelay { get; set; }
        protected int InitDelay { get; set; }
        /// <summary>
        /// Milliseconds between IsAlive probes in WaitForAliveStatus.
        /// </summary>
        private int isAliveInterval;

        private UpdaterFacade.Model.UpdaterStatus status;
        /// <summary>
        /// Status kind reported with each countdown value; EnforcePowerStatus sets COUNT_DOWN while
        /// it watches and resets it to UNKNOWN afterwards.
        /// </summary>
        protected Model.E_STATUS StatusType { get; set; }
        /// <summary>
        /// Each assignment replaces the status object and raises PropertyChanged, so observers see
        /// every countdown tick.
        /// </summary>
        public Model.UpdaterStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }

        // Functions to be implemented by specialized implementations for in-/outdoor 

        // init communicationint
        protected abstract E_RESULT DriverSetupCommunication();

        // deinit communication
        protected abstract void DriverTearDownCommunication();

        // write a block of data to the device
        protected abstract void DriverWrite(DataProtocol.Parser.Block dataBlock);

        // read the next chunk of data provided by the driver
        protected abstract Byte[] DriverRead();

        // open an address to accept read or write operations. The return value refers to the number of read or write operations until it has to be closed again
        protected abstract int DriverOpen(UInt32 address, Mode mode);

        // close the address to stop read or write operations
        protected abstract void DriverClose();

        /* software command to set cells to initial value */
        protected abstract void DriverInitMemory();

        /* return, whether the unit is currently powered and communication is possible */
        protected abstract bool IsAlive();

        /// <summary>
        /// Both info reads return OK on success and fill the ref value; WriteToFile uses them to
        /// name the download file, trying ReadInfoExt first.
        /// </summary>
        protected abstract E_RESULT ReadInfo(ref ushort readInfoData);

        protected abstract E_RESULT ReadInfoExt(ref uint readInfoData);

        protected void DriverPrepareCommunication()
        {

        }

        /// <summary>
        /// The default signals that the device has no checksum command, which makes VerifyUpdate
        /// fall back to reading bytes back.
        /// </summary>
        protected virtual E_RESULT DriverVerify(UInt32 address, Byte[] data)
        {
            throw new NotSupportedException();
        }
        protected virtual void DriverPrepareWrite()
        {

        }

        protected virtual void DriverSuspendSoftware()
        {

        }

        /// <summary>
        /// The default makes ReadSWVersion throw the nested NotSupportedException to its caller.
        /// </summary>
        protected virtual E_RESULT GetSWVersion(out Byte[] Data)
        {
            throw new NotSupportedException();
        }
        /* constructor called from specialized implementations for in-/outdoor (constructor chain) */
        protected CUpdaterEeprom(Logger logger, int isAliveInterval, CParsedData data, Resource.IResource writer = null)
        {
            this.logger = logger;
            this.isAliveInterval = isAliveInterval;

            // With 0, EnforcePowerStatus(ON, EnforceOnDelay) returns at once unless a subclass
            // sets a delay.
            EnforceOnDelay = 0;
            StatusType = E_STATUS.UNKNOWN;
            Status = new UpdaterStatus(StatusType, 0);

            Data = data;
            Writer = writer;
        }

        /* init the communication resource, e.g. the serial port */
        public E_RESULT Init()
        {
            // Exceptions from the driver setup are logged and become FALSE; a non-OK result
            // returned without throwing is passed through unchanged.
            try
            {
                return DriverSetupCommunication();
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message);
                return E_RESULT.FALSE;
            }
        }

        public virtual E_RESULT PrepareCommunication()
        {
            return E_RESULT.OK;
        }

        public E_RESULT PrepareWrite()
        {
            E_RESULT result = E_RESULT.OK;
            try
            {
                // Driver errors are logged at debug level only and reported as FALSE.
                DriverPrepareWrite();
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        public E_RESULT PrepareVerify()
        {

            E_RESULT result = E_RESULT.OK;
            try
            {
                // Counts power-cycle attempts that ended in DUAPowerDelayException; the fifth is
                // rethrown to the outer catch, so at most five attempts run before FALSE.
                var counter = 0;

                var goOn = true;
                while (goOn)
                {
                    try
                    {
                        // One attempt: wait up to 180 s for the unit to go off, require it to stay
                        // off for 10 s, wait up to 60 s for it to come back, then suspend its
                        // software and require it to stay on for EnforceOnDelay seconds.
                        WaitForPowerStatus(PowerStatus.OFF, powerOffTimeout);
                        EnforcePowerStatus(PowerStatus.OFF, enforcePowerCycleDelay);
                        WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
                        DriverSuspendSoftware();
                        try
                        {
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
                        counter += 1;
                        if (counter >= 5)
                        {
                            throw;
                        }
                    }
                }

                StatusType = E_STATUS.UNKNOWN;
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }

            return result;
        }

        public E_RESULT PrepareDownload()
        {
            E_RESULT result = E_RESULT.OK;

            //if device is detected switch it on
            try
            {
                // A timeout or a drop during the on-hold is logged and becomes FALSE, with no
                // retry.
                WaitForPowerStatus(PowerStatus.ON, powerOnTimeout);
                EnforcePowerStatus(PowerStatus.ON, EnforceOnDelay);
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        public E_RESULT DetectReadCable()
        {
            // This wait is outside any try, so a DUATimeOutException reaches the caller; a
            // DUAPowerDelayException gets one retry, and a second one propagates as well.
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

        /* Wait unless device is powered or not powered up to a defined timeout */
        protected void WaitForPowerStatus(PowerStatus powerStatus, int timeout)
        {
            E_RESULT result;
            //Wait for power on
            if (powerStatus == PowerStatus.ON)
            {
                logger.Log(this, "UPE_WaitPowerOn", E_DEBUG_LEVEL.INFO);
                //keep in mind, until device is still not working the interface may not be availbabe
                result = WaitForAliveStatus(true, timeout);
            }
            //Wait for power off
            else
            {
                logger.Log(this, "UPE_WaitPowerOff", E_DEBUG_LEVEL.INFO);
                //keep in mind, until device is still not working the interface may not be availbabe
                result = WaitForAliveStatus(false, timeout);
            }

            // The timeout is in seconds; a FALSE from the wait becomes a DUATimeOutException
            // naming the awaited state.
            if (result != E_RESULT.OK)
            {
                logger.Log(this, "UPE_TimeOut", E_DEBUG_LEVEL.INFO);
                throw new Exceptions.DUATimeOutException(this, "Waiting for the device until the power was " + powerStatus.ToString() + " failed.");
            }
        }

        /* Enforce a device to be switch off or on for at least a defined minDelay */
        protected void EnforcePowerStatus(PowerStatus powerStatus, int minDelay)
        {
            // Watches for the opposite alive state: if the unit changes state within minDelay
            // seconds, the wait returns OK, and that counts as a failure. Example: OFF with
            // minDelay 10 waits up to 10 s for IsAlive to become true; if it stays false, the wait
            // times out with FALSE and the method returns normally. A minDelay of 0 or less skips
            // the check.
            if (minDelay > 0)
            {

                StatusType = E_STATUS.COUNT_DOWN;
                //If device should off enforce the off status for a minimum delay
                E_RESULT result;
                if (powerStatus == PowerStatus.OFF)
                {
                    logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOff, minDelay), E_DEBUG_LEVEL.INFO);
                    //during above time, also interface should be not available
                    result = WaitForAliveStatus(true, minDelay);
                }
                //If device should on enforce the on status for a minimum delay
                else
                {
                    logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOn, minDelay), E_DEBUG_LEVEL.INFO);
                    //during above time, interface should be available
                    result = WaitForAliveStatus(false, minDelay);
                }

                // Status is reset before the outcome is judged, so observers see the countdown end
                // in both cases.
                StatusType = E_STATUS.UNKNOWN;
                Status = new UpdaterStatus(StatusType, 0);
                if (result == E_RESULT.OK)
                {
                    if (powerStatus == PowerStatus.OFF)
                    {
                        logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOffError, minDelay), true);
                    }
                    else
                    {
                        logger.Log(this, string.Format(DataProtocol.Resource.Strings.UPE_EnforcePowerOnError, minDelay), true);
                    }
                    // PrepareVerify and DetectReadCable catch this type to retry.
                    throw (new Exceptions.DUAPowerDelayException(""));
                }
            }
        }

        /* Timeout loop util the interface returns a defined status between power on and power off */
        protected E_RESULT WaitForAliveStatus(bool alive, int timeout)
        {

            var finish = false;
            // Timer length in milliseconds; the loop also counts this value down to show the
            // remaining seconds in Status. Example: timeout 60 with isAliveInterval 1000 gives
            // 60000 ms, so Status shows 60, then 59, one step per probe.
            double totalTimeOut = timeout * logInterval;
            //keep in mind, until device is still not working the interface may not be availbabe
            var timer = new System.Timers.Timer(totalTimeOut);
            // The handler runs on a timer thread and only sets the flag; the loop notices it at
            // its next check, after the probe and sleep in progress.
            timer.Elapsed += (object source, ElapsedEventArgs evengArgs) =>
            {
                finish = true;
            };
            timer.AutoReset = false;
            timer.Start();

            while (!finish)
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();

                Status = new UpdaterStatus(StatusType, (int)Math.Round(totalTimeOut / logInterval));
                logger.Log(this, ".", false);

                // The probe runs before the first sleep, so an already matching state returns at
                // once.
                if (alive == IsAlive())
                {
                    return E_RESULT.OK;
                }

                //Execution duration for the statements above, which must be substrated from isAliveInterval to let the while loop determine approx every isAliveInterval milliseconds
                stopwatch.Stop();
                var executionDuration = stopwatch.Elapsed;

                // Sleep is shortened by the probe's own duration so probes start about every
                // isAliveInterval ms; a probe longer than the interval means no sleep, and the
                // countdown then drops by the probe's duration instead.
                Thread.Sleep(Math.Max(0, isAliveInterval - (int)executionDuration.TotalMilliseconds));
                totalTimeOut -= Math.Max(isAliveInterval, (int)executionDuration.TotalMilliseconds);
            }

            // Reached only when the timer fired before IsAlive matched.
            return E_RESULT.FALSE;
        }


        public E_RESULT WriteUpdate(bool withDelay = true)
        {
            E_RESULT result = E_RESULT.OK;
            try
            {
                // BlockGenerator walks Data.Data; DriverOpen is called once per contiguous run and
                // returns the block size that each GetNext in that run uses, and the address is
                // closed when the run ends.
                DataProtocol.Parser.BlockGenerator blockGenerator = new DataProtocol.Parser.BlockGenerator(this.Data.Data);
                while (blockGenerator.HasMoreData)
                {
                    UInt32 address = blockGenerator.PeekNextAddress();
                    int count = DriverOpen(address, Mode.Write); // may depend on implementation
                    // Example: with an open count of 1, a run of three contiguous bytes gives
                    // three single-byte blocks between one open and one close.
                    do
                    {
                        DataProtocol.Parser.Block block = blockGenerator.GetNext(count);
                        logger.Log(this, "UPE_ProgrammingEepromBlock", block.Data.Length.ToString(), "0x" + block.StartAddress.ToString("X6"));
                        DriverWrite(block);
                    } while (blockGenerator.HasMoreContiguousData);
                    DriverClose();
                }
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            // The post-write delay runs only on success; WriteDelay is in milliseconds and is
            // shown as a countdown in whole seconds.
            if (result == E_RESULT.OK && withDelay == true)
            {
                DelayWithRegularLogInfo(WriteDelay, logInterval);
            }
            return result;
        }

        public E_RESULT VerifyUpdate()
        {
            E_RESULT result = E_RESULT.OK;

            List<UInt32> mismatchAddresses = new List<uint>();

            List<Tuple<UInt32, List<Byte>>> blocksToVerify = Data.GetDataToVerify();

            try
            {
                foreach (Tuple<UInt32, List<Byte>> block in blocksToVerify)
                {
                    logger.Log(this, "UPE_VerifyingEepromBlock", block.Item2.Count.ToString(), "0x" + block.Item1.ToString("X6"));
                    // A block that fails or cannot use the driver's checksum check is compared
                    // byte by byte; mismatches from all blocks are collected and logged together.
                    if (VerifyUpdateWithDriverChecksumCommand(block) != E_RESULT.OK)
                    {
                        VerifyUpdateViaReadback(block, mismatchAddresses);
                    }
                }
                if (mismatchAddresses.Count > 0)
                {
                    logger.Log(this, "UPE_EepromVerificationResults");
                    foreach (UInt32 b in mismatchAddresses)
                    {
                        logger.Log(this, "UPE_DataMismatch", "0x" + b.ToString("X6"));
                        // Any mismatch makes the result FALSE; an exception during reading also
                        // gives FALSE and skips this summary.
                        result = E_RESULT.FALSE;
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        private E_RESULT VerifyUpdateWithDriverChecksumCommand(Tuple<UInt32, List<Byte>> dataBlock)
        {
            E_RESULT result = E_RESULT.OK;
            try
            {
                // Other exceptions than NotSupportedException propagate to VerifyUpdate after the
                // close.
                DriverOpen(dataBlock.Item1, Mode.Read);
                result = DriverVerify(dataBlock.Item1, dataBlock.Item2.ToArray());
            }
            catch (NotSupportedException)
            {
                // Only the nested NotSupportedException is mapped to FALSE; DriverClose runs in
                // every case.
                result = E_RESULT.FALSE;
            }
            finally
            {
                DriverClose();
            }

            return result;
        }

        private E_RESULT VerifyUpdateViaReadback(Tuple<UInt32, List<Byte>> referenceBlock, List<UInt32> mismatchAddresses)
        {
            // Each getValue asks the buffer for one address; the buffer gets device data through
            // getBuffer.
            SmartBuffer source = new SmartBuffer(getBuffer);
            E_RESULT result = E_RESULT.OK;

            // The address advances by one per reference byte, so block bytes map to consecutive
            // device addresses starting at Item1.
            uint address = referenceBlock.Item1;
            foreach (Byte value in referenceBlock.Item2)
            {
                try
                {
                    Byte actualValue;
                    source.getValue(address, out actualValue);
                    if (actualValue != value)
                    {
                        mismatchAddresses.Add(address);
                        logger.Log(this, "UPE_DataMismatch", "0x" + address.ToString("X6"), E_DEBUG_LEVEL.INFO);
                    }
                }
                catch (DataProtocol.Exceptions.DUASpecialValueException)
                {
                    // A special value read from the device counts as a mismatch without its own
                    // log line.
                    mismatchAddresses.Add(address);
                }
                ++address;
            }

            // Returns OK; results reach the caller only through mismatchAddresses.
            return result;
        }

        /* initialize all memory cells to their defailt value by writing specific software command */
        public E_RESULT InitMemory()
        {
            try
            {
                logger.Log(this, "UPE_RequestInitEeprom", E_DEBUG_LEVEL.INFO);
                // CUpdaterEepromOutdoor blocks here, polling until the device reports completion.
                DriverInitMemory();
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }

        /* read a defined backup memory list of addresses and update their value in the CParsedData file */
        public E_RESULT BackupMemory()
        {
            E_RESULT result = E_RESULT.OK;

            SmartBuffer source = new SmartBuffer(getBuffer);
            try
            {
                // backup readable settings at the new target locations
                foreach (MemoryMapValue memory in Data.MemoryMap)
                {
                    // Example: OldAddress 0x100, NewAddress 0x200, OldSize 2 reads device bytes
                    // 0x100 and 0x101 and records them for 0x200 and 0x201 with the entry's
                    // Bitmask.
                    for (int i = 0; i < memory.OldSize; ++i)
                    {
                        try
                        {
                            Byte value;
                            //Apply new memory map
                            source.getValue(memory.OldAddress + (UInt32)i, out value);
                            Data.MemoryBackup.Add(new SettingNode(memory.NewAddress + (UInt32)i, value, memory.Bitmask));
                        }
                        catch (DataProtocol.Exceptions.DUASpecialValueException)
                        {
                            // A special value skips that byte, marks the backup FALSE and
                            // continues with the rest.
                            result = E_RESULT.FALSE;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                // Any other exception ends the backup; nodes already added stay in
                // Data.MemoryBackup.
                result = E_RESULT.FALSE;
            }
            return result;
        }

        private E_RESULT getBuffer(UInt32 address, out Byte[] data)
        {
            data = null;
            logger.Log(this, "UPE_ReadingAddress", "0x" + address.ToString("X6"));
            // The address is opened for reading, one chunk is taken from DriverRead, and the
            // address is closed even when the read throws, so exceptions from DriverRead propagate
            // after the close.
            DriverOpen(address, Mode.Read);
            try
            {
                data = DriverRead();
            }
            finally
            {
                DriverClose();
            }

            // Returns OK whenever no exception is thrown.
            return E_RESULT.OK;
        }

        public E_RESULT CleanUp()
        {
            E_RESULT result = E_RESULT.OK;
            try
            {
                DriverClose();
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.ToString(), E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            try
            {
                this.DriverTearDownCommunication();
            }
            catch (System.Exception e)
            {
                logger.Log(this, e.ToString(), E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            return result;
        }

        public E_RESULT CheckCompatibility()
        {
            SmartBuffer source = new SmartBuffer(getBuffer);
            CParsedData destination = new CParsedData(new List<Tuple<UInt32, List<Byte>>>());
            List<UInt32> mismatchAddresses = new List<UInt32>();
            uint address;
            E_RESULT result = E_RESULT.OK;
            try
            {
                foreach (MemoryMapValue memory in Data.CompatibilityValues)
                {
                    for (int i = 0; i < memory.OldSize; ++i)
                    {
                        Byte intendedValue, actualValue;
                        try
                        {
                            // The intended value comes from the parsed image at NewAddress and is
                            // compared with the device at OldAddress; a byte the image cannot
                            // supply is skipped rather than counted.
                            intendedValue = Data.GetByte(memory.NewAddress + (UInt32)i);
                            address = memory.OldAddress + (UInt32)i;
                        }
                        catch (System.Exception)
                        {
                            continue;
                        }
                        try
                        {
                            source.getValue(address, out actualValue);
                            if (actualValue != intendedValue)
                            {
                                logger.Log(this, "UPE_DataMismatch", "0x" + address.ToString("X6"), E_DEBUG_LEVEL.DEBUG);
                                mismatchAddresses.Add(address);
                            }
                        }
                        catch (DataProtocol.Exceptions.DUASpecialValueException)
                        {
                            //In case of a special value we mark the hardware as not compatible
                            mismatchAddresses.Add(address);
                        }

                    }
                }
                if (mismatchAddresses.Count > 0)
                {
                    logger.Log(this, "UPE_EepromVerificationResults", E_DEBUG_LEVEL.DEBUG);
                    foreach (UInt32 b in mismatchAddresses)
                    {
                        logger.Log(this, "UPE_DataMismatch", "0x" + b.ToString("X6"), E_DEBUG_LEVEL.DEBUG);
                        // Mismatches give COMPAT_FAILED, distinct from FALSE, which marks an
                        // exception.
                        result = E_RESULT.COMPAT_FAILED;
                    }

                }

            }
            catch (System.Exception e)
            {
                logger.Log(this, e.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }

            return result;

        }

        // Download data from EEPROM in an intermediate structure and push it to Resource
        public E_RESULT DownloadData()
        {
            List<Tuple<UInt32, List<object>>> downloaded = new List<Tuple<uint, List<object>>>();
            SmartBuffer source = new SmartBuffer(getBuffer);
            try
            {
                foreach (MemoryValue position in this.Data.AddressesToBeDownloaded)
                {
                    // The range is half-open: address 0x10 with size 3 reads 0x10, 0x11 and 0x12.
                    for (uint address = position.address; address < position.address + position.size; address++)
                    {
                        try
                        {
                            Byte b;
                            source.getValue(address, out b);
                            List<object> values = new List<object>();
                            // Normal bytes are stored as a one-item list holding the Byte.
                            values.Add(b);
                            downloaded.Add(new Tuple<UInt32, List<object>>(address, values));
                        }
                        catch (DataProtocol.Exceptions.DUASpecialValueException e)
                        {
                            List<object> values = new List<object>();
                            // Special values are stored by the marker found in the exception
                            // message, with CL checked before NG; a message with neither leaves an
                            // empty list for that address.
                            if (e.Message.Contains("CL")) { values.Add("CL"); }
                            else if (e.Message.Contains("NG")) { values.Add("NG"); }
                            downloaded.Add(new Tuple<UInt32, List<object>>(address, values));
                        }
                    }
                }
            }
            catch
            {
                // Any other failure discards the partial result.
                this.downloadedData = null;
                return E_RESULT.FALSE;
            }

            this.downloadedData = downloaded;
            // The data is kept even when writing it out fails.
            if (this.WriteToFile() != E_RESULT.OK)
            {
                return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }

        public SmartBuffer GetSmartBuffer()
        {
            // Each call returns a new buffer backed by the same getBuffer device reads.
            return new SmartBuffer(getBuffer);
        }

        public E_RESULT ReadSWVersion(out Byte[] Data)
        {
            return GetSWVersion(out Data);
        }

        protected void DelayWithRegularLogInfo(int totalTimeOut, int sleepInterval)
        {
            // Example: 15000 ms with a 1000 ms interval gives 15 sleeps, with Status counting 15
            // down to 1; a remainder below one interval is dropped, and a total shorter than one
            // interval is slept in one go.
            int numberSleeps = totalTimeOut / sleepInterval;
            int i = 0;

            if (numberSleeps > 0)
            {
                logger.Log(this, "", true);
                for (i = 0; i < numberSleeps; ++i)
                {
                    Status = new UpdaterStatus(E_STATUS.COUNT_DOWN, numberSleeps - i);
                    logger.Log(this, ".", false);
                    Thread.Sleep(sleepInterval);
                }
            }
            else
            {
                Thread.Sleep(totalTimeOut);
            }

            StatusType = E_STATUS.UNKNOWN;
            // The countdown is cleared with a null value.
            Status = new UpdaterStatus(StatusType, null);
        }

        // Push the intermediate structure containing data to Resource
        private E_RESULT WriteToFile()
        {
            ushort readInfoData = 0;
            uint readInfoDataExt = 0;
            string fileName = "";
            //First try to read extended version info from unit    
            if (E_RESULT.OK == ReadInfoExt(ref readInfoDataExt))
            {
                fileName = "ID" + string.Format("{0:X}", readInfoDataExt);
            }
            //If above fails try to read standard version info from unit
            else if (E_RESULT.OK == ReadInfo(ref readInfoData))
            {
                fileName = "ID" + string.Format("{0:X}", readInfoData);
            }
            //If both not worked, use a fixed file name
            else
            {
                fileName = "IDUnknown";
            }

            logger.Log(this, DataProtocol.Resource.Strings.UPT_Download_SW_ID,fileName, E_DEBUG_LEVEL.INFO);
          
            // The verification maps are written only after the data write succeeded; the first
            // non-OK result is returned.
            E_RESULT writeresults = Writer.WriteData(this.downloadedData,fileName);
            if (writeresults == E_RESULT.OK)
            {
                writeresults = Writer.WriteMap(Data.VerificationMaps);
            }
            return writeresults;
        }
    }
}
