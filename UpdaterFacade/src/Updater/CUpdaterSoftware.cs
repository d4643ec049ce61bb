/*
 * Drives a flash update through abstract driver hooks that each subclass implements for its own
 * device protocol. WriteUpdate asks the device whether it is blank. If not, it checksums the
 * parsed data and has the device compare it, returning NO_DATA_WRITTEN on a match; otherwise it
 * erases, prepares and writes the data page by page. VerifyUpdate repeats the checksum comparison
 * and falls back to reading pages back if that comparison throws. Every device access is wrapped
 * in DriverOpen and DriverClose, and Init must run first because one subclass sets PageSize during
 * communication setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataProtocol;
using DataProtocol.Exceptions;
using DataProtocol.Updater;
using DataProtocol.Parser;

namespace UpdaterFacade.Updater
{
    public abstract class CUpdaterSoftware : IUpdaterSoftware, IUpdater
    {
        public bool SkipSWFlash
        {
            get; set;
        }

        protected Logger Logger
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the parsed image as (start address, bytes) tuples; every filtering step below
        /// works on a new list, so this list is not modified here.
        /// </summary>
        public CParsedData Data
        {
            get;
            set;
        }

        protected IMemoryMap MemoryMap
        {
            get;
            set;
        }

        /// <summary>
        /// Page size given to every MemoryMap built in this class, so it controls how the data is
        /// cut into pages; subclasses set it.
        /// </summary>
        protected UInt16 PageSize
        {
            get;
            set;
        }

        /// <summary>
        /// Passed unchanged to every PageGenerator; it is 0 unless a subclass changes it.
        /// </summary>
        protected int RemappingOffset
        {
            get;
            set;
        }

        protected CUpdaterSoftware(IMemoryMap memoryMap, Logger logger, CParsedData data)
        {
            MemoryMap = memoryMap;
            Logger = logger;
            RemappingOffset = 0;
            Data = data;
        }

        /// <summary>
        /// Exceptions from setup are logged at debug level and reported as FALSE instead of
        /// propagating.
        /// </summary>
        public E_RESULT Init()
        {
            try
            {
                DriverSetupCommunication();
            }
            catch (Exception e)
            {
                Logger.Log(this, e.ToString(), E_DEBUG_LEVEL.DEBUG);
                return E_RESULT.FALSE;
            }

            return E_RESULT.OK;
        }

        public E_RESULT WriteUpdate(bool withDelay = true)
        {
            Page page;
            bool firstTry = true;
            var result = E_RESULT.OK;
            try
            {
                // A device whose blank check throws NotSupportedException counts as not blank, so
                // it always gets the checksum comparison and the erase.
                var memoryIsBlank = CheckIfMemoryBlank();

                if (!memoryIsBlank) // skip SW Check when memory is blank
                {
                    // CheckIfSWUpdateSkipped opens and closes the driver itself, so the early
                    // NO_DATA_WRITTEN return leaves nothing open.
                    Logger.Log(this, "CON_CheckingSWVersion", E_DEBUG_LEVEL.INFO);

                    // UPS-024 Do not do SW update command when the data did not changed
                    if (CheckIfSWUpdateSkipped() == E_RESULT.OK)
                    {
                        return E_RESULT.NO_DATA_WRITTEN;
                    }
                }
                else
                {
                    Logger.Log(this, "UPS_MemoryIsBlank", E_DEBUG_LEVEL.INFO);
                }

                Logger.Log(this, "CON_SWUpdateNeeded", E_DEBUG_LEVEL.INFO);

                // Write mode is opened only after the read-mode checks above have closed the
                // driver again.
                DriverOpen(Mode.Write);

                if (!memoryIsBlank)
                {
                    Logger.Log(this, "CON_EraseMem", E_DEBUG_LEVEL.INFO);

                    // Skipped for blank memory; a device that cannot report blankness is always
                    // erased.
                    DriverErase();

                    Logger.Log(this, "CON_EraseMemSuccess", E_DEBUG_LEVEL.INFO);
                }

                DriverPrepareWrite();

                var pages = MemoryMap.GetPages().OrderBy(p => p.Start).ToList();
                var groupped = MemoryMap.GetMemoryMapGroups(pages);

                // With more than one group, each group is written as its own region with its own
                // memory type and its own DriverEndWrite. With a null or single-entry group list,
                // the whole map is written as one CodeFlash region.
                if (groupped != null && groupped.Count > 1)
                {
                    foreach (var group in groupped)
                    {
                        var memtype = new MemoryMap(group.Start, group.End, PageSize, false, group.Type);

                        // Only a tuple's start address is tested, so a tuple starting at group.End
                        // belongs to that group even if its bytes run past it. A group with no
                        // tuples is skipped, including its DriverEndWrite.
                        var _data = Data.Data.Where(obj => obj.Item1 >= group.Start && obj.Item1 <= group.End).ToList();
                        if (_data.Count > 0)
                        {
                            var pageGen = new PageGenerator(_data, memtype, RemappingOffset);
                            int idx = 0;
                            // GetNext returns null when no pages remain; firstTry is true for
                            // every call here.
                            while ((page = pageGen.GetNext(firstTry)) != null)
                            {
                                idx++;
                                Logger.Log(this, "UPT_ProgrammingBlock", page.Start.ToString("X"));
                                DriverWrite(page);
                            }

                            DriverEndWrite();
                        }
                    }
                }
                else
                {
                    // Spans from the Start of the first page to the End of the last page, in the
                    // order GetPages returns them, and is typed CodeFlash whatever the pages' own
                    // types are.
                    var memtype = new MemoryMap(MemoryMap.GetPages().First().Start, MemoryMap.GetPages().Last().End,
                        PageSize, false, MemoryType.CodeFlash);

                    var pageGen = new PageGenerator(Data.Data, memtype, RemappingOffset);
                    int idx = 0;
                    while ((page = pageGen.GetNext(firstTry)) != null)
                    {
                        idx++;
                        Logger.Log(this, "UPT_ProgrammingBlock", page.Start.ToString("X"));
                        DriverWrite(page);
                    }

                    DriverEndWrite();
                }
            }
            catch (AddressNotInRangeException)
            {
                Logger.Log(this, "UPT_AddressNotInRange");
                DriverClose();
                throw;
            }
            catch (BlankCheckException ex)
            {
                Logger.Log(this, ex.Message, E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }
            catch (Exception e)
            {
                Logger.Log(this, e.ToString(), E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }

            // Reached on every path except a rethrown AddressNotInRangeException (closed before
            // the rethrow) and the early NO_DATA_WRITTEN return.
            DriverClose();

            return result;
        }

        public E_RESULT VerifyUpdate()
        {
            E_RESULT result = E_RESULT.OK;

            DriverOpen(Mode.Read);
            try
            {
                // Only an exception leads to the read-back path; a plain FALSE from the device
                // comparison is returned as is.
                result = VerifyDriverChecksum(Data.Data);
            }
            catch
            {
                // verify using !S command throws exception because this feature is not implemented
                // if verify using !S failed, verify by reading the memory
                Logger.Log(this, "UPR_CRCCalculationNotSupported", E_DEBUG_LEVEL.INFO);
                Logger.Log(this, "UPR_VerificationReadEntireMem", E_DEBUG_LEVEL.INFO);

                Page page;
                var _data = Data.Data.ToList();

                var pages = MemoryMap.GetPages()
                    .Where(p => p.Type == MemoryType.OptionSettings)
                    .OrderBy(p => p.Start)
                    .ToList();

                if (pages.Count > 0)
                {
                    // A tuple is dropped only when both its first and last byte addresses lie
                    // inside the option-settings span. For example, with the span 0x100–0x1FF, a
                    // 16-byte tuple at 0x1F0 (ending 0x1FF) is dropped, while a 32-byte one at
                    // 0x1F0 (ending 0x20F) is kept and read back.
                    _data.RemoveAll(item =>
                        item.Item1 >= pages.First().Start && item.Item1 <= pages.Last().End &&
                        (uint)(item.Item1 + (item.Item2.Count - 1)) >= pages.First().Start &&
                        (uint)(item.Item1 + (item.Item2.Count - 1)) <= pages.Last().End);
                }

                // The region spans the CodeFlash pages as GetPages lists them, but its erase flag
                // and type come from the map's last page; First throws InvalidOperationException
                // if there is no CodeFlash page.
                var pageGen = new PageGenerator(_data, new MemoryMap(MemoryMap.GetPages().Where(p => p.Type == MemoryType.CodeFlash).First().Start, MemoryMap.GetPages().Where(p => p.Type == MemoryType.CodeFlash).Last().End, PageSize, MemoryMap.GetPages().Last().Erase, MemoryMap.GetPages().Last().Type), RemappingOffset);
                while ((page = pageGen.GetNext(false)) != null)
                {
                    Logger.Log(this, "UPR_ReadingFlash", page.Start.ToString("X4"), E_DEBUG_LEVEL.INFO);
                    // Fills a copy of the expected page with the bytes DriverRead returns from its
                    // start and compares the two with Page's inequality operator; the first
                    // mismatch ends the loop with FALSE.
                    Page dataReadFromFlash = new Page(page);
                    dataReadFromFlash.Write(dataReadFromFlash.Start, DriverRead(dataReadFromFlash.Start).ToList());
                    if (page != dataReadFromFlash)
                    {
                        Logger.Log(this, "UPR_VerifyPageFail", page.Start.ToString("X6"), E_DEBUG_LEVEL.INFO);
                        result = E_RESULT.FALSE;
                        break;
                    }
                }
            }
            finally
            {
                DriverClose();
            }

            return result;
        }

        /// <summary>
        /// Opens read mode just for the DriverCheckBlank query; NotSupportedException means the
        /// device cannot tell, and is treated as not blank.
        /// </summary>
        private bool CheckIfMemoryBlank()
        {
            DriverOpen(Mode.Read);
            bool isBlank;
            try
            {
                isBlank = DriverCheckBlank();
            }
            catch (NotSupportedException)
            {
                isBlank = false;
            }

            DriverClose();

            return isBlank;
        }

        /// <summary>
        /// Returns OK only when the device confirms the checksum, meaning the write can be skipped.
        /// Any other failure, including a device that cannot verify, gives FALSE so the update goes
        /// ahead. AddressNotInRangeException closes the driver and is rethrown to WriteUpdate.
        /// </summary>
        private E_RESULT CheckIfSWUpdateSkipped()
        {
            E_RESULT result = E_RESULT.FALSE;

            DriverOpen(Mode.Read);
            try
            {
                result = VerifyDriverChecksum(Data.Data);
            }
            catch (AddressNotInRangeException)
            {
                Logger.Log(this, "UPT_AddressNotInRange");
                DriverClose();
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(this, e.ToString(), E_DEBUG_LEVEL.DEBUG);
                Logger.Log(this, "UPR_CRCCalculationNotSupported", E_DEBUG_LEVEL.INFO);
                result = E_RESULT.FALSE;
            }

            DriverClose();

            return result;
        }

        /// <summary>
        /// Calculates own checksum and compares it with those from Driver.
        /// 
        /// Advantage: if verify fail the first time update is run, then the additional
        ///            update run will detect if SW is overwritten and will RewriteSW
        /// </summary>
        private E_RESULT VerifyDriverChecksum(List<Tuple<uint, List<byte>>> _Data)
        {
            object checksum;
            // The checksum is an opaque boxed value that the subclass creates, folds and compares,
            // so this method never needs its type.
            InitChecksum(out checksum);

            Page page;
            var pages = MemoryMap.GetPages()
                .Where(p => p.Type == MemoryType.CodeFlash)
                .OrderBy(p => p.Start)
                .ToList();

            // Works on a copy, so removing option-settings tuples leaves the caller's list
            // untouched.
            var _data = _Data.ToList();

            var optionSettingMem = MemoryMap.GetPages()
                .Where(p => p.Type == MemoryType.OptionSettings)
                .OrderBy(p => p.Start)
                .ToList();

            if (optionSettingMem.Count > 0)
            {
                _data.RemoveAll(item =>
                    item.Item1 >= optionSettingMem.First().Start && item.Item1 <= optionSettingMem.Last().End &&
                    (uint)(item.Item1 + (item.Item2.Count - 1)) >= optionSettingMem.First().Start &&
                    (uint)(item.Item1 + (item.Item2.Count - 1)) <= optionSettingMem.Last().End);
            }

            // The region runs from the Start of the lowest-starting CodeFlash page to the End of
            // the highest-starting one; with no CodeFlash pages, First throws, and both callers
            // catch that.
            var pageGenerator = new PageGenerator(_data, new MemoryMap(pages.First().Start, pages.Last().End, PageSize, false, MemoryType.CodeFlash), RemappingOffset);

            while ((page = pageGenerator.GetNext(false)) != null)
            {
                UpdateChecksum(page, ref checksum);
            }

            // The device compares the final value; a false result gives FALSE, while an exception
            // from DriverVerify passes to the caller.
            if (DriverVerify(checksum) == false)
            {
                return E_RESULT.FALSE;
            }

            return E_RESULT.OK;
        }

        /// <summary>
        /// Always returns OK and leaves readInfoData unchanged.
        /// </summary>
        public E_RESULT ReadInfo(ref ushort readInfoData)
        {
            return E_RESULT.OK;
        }

        /// <summary>
        /// Call whenever programming is finished
        /// </summary>
        public E_RESULT CleanUp()
        {
            // Teardown errors are logged and reported as FALSE rather than thrown.
            var result = E_RESULT.OK;

            try
            {
                DriverTearDownCommunication();
            }
            catch (Exception e)
            {
                Logger.Log(this, e.ToString(), E_DEBUG_LEVEL.DEBUG);
                result = E_RESULT.FALSE;
            }

            return result;
        }

        /// <summary>
        /// Open Driver IO object. Must test driver call.
        /// </summary>
        protected abstract void DriverOpen(Mode mode);

        /// <summary>
        /// Check blank status of the flash
        /// </summary>
        protected abstract bool DriverCheckBlank();

        /// <summary>
        /// Erase the flash
        /// </summary>
        protected abstract void DriverErase();

        /// <summary>
        /// Prepare for flashing
        /// </summary>
        protected abstract void DriverPrepareWrite();

        /// <summary>
        /// Send data to be flashed
        /// </summary>
        protected abstract void DriverWrite(Page page);

        /// <summary>
        /// signal end of write
        /// </summary>
        protected abstract void DriverEndWrite();

        /// <summary>
        /// Close driver IO object. Must test driver call.
        /// </summary>
        protected abstract void DriverClose();

        /// <summary>
        /// Setup communications with device to be flashed
        /// </summary>
        protected abstract void DriverSetupCommunication();

        /// <summary>
        /// Tear down communications with device to be flashed
        /// </summary>
        protected abstract void DriverTearDownCommunication();

        /// <summary>
        /// Creates the starting value; its boxed type must match what UpdateChecksum and
        /// DriverVerify cast it to.
        /// </summary>
        protected abstract void InitChecksum(out object checksum);

        /// <summary>
        /// Passed by ref because a boxed value has to be replaced with a new box rather than
        /// changed in place.
        /// </summary>
        protected abstract void UpdateChecksum(Page page, ref object checksum);

        /// <summary>
        /// True on a device match, false on a mismatch; VerifyUpdate treats any exception as
        /// unsupported and switches to read-back.
        /// </summary>
        protected abstract bool DriverVerify(object checksum);

        /// <summary>
        /// Returns device bytes from startAddress onward; VerifyUpdate writes them into a copy of
        /// the expected page at that page's start.
        /// </summary>
        protected abstract byte[] DriverRead(uint startAddress);
    }
}
