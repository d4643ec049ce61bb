/*
 * Runs single steps of a memory update (init, backup, compatibility check, communication setup,
 * write, verify, download, erase and clean-up) against one injected updater, choosing the typed
 * interface call by runtime type checks. Almost every step follows one pattern: log a start key,
 * call the updater, and on a result other than OK log an error key and throw AbortException, or
 * else log a success key. Four static flags carry write decisions between steps and between
 * repository instances, so the order of calls matters. CheckIfFlashIsToBeWritten should run before
 * the EEPROM write, because an EEPROM write with no data only continues when flash is needed.
 * VerifyMemory, BackupData and FlashErase read the flags that CheckIfFlashIsToBeWritten,
 * setVerifyOnly and WriteMemory set.
 */
#region

using DataProtocol;
using System.Collections.Generic;
using UpdaterFacade.Database;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Updater;

#endregion

namespace UpdaterFacade.Factory
{
    /// <summary>
    /// Wraps one updater and turns each of its result codes into logging plus exceptions, so a
    /// caller can chain steps and stop at the first failure.
    /// </summary>
    public class StepActionRepository
    {
        /// <summary>
        /// Static, so an EEPROM repository and a flash repository in the same process see each
        /// other's value; a flash write with no data reads it to decide whether to abort.
        /// </summary>
        private static bool isEepromWritten;

        /// <summary>
        /// Set only by CheckIfFlashIsToBeWritten; it gates BackupData and FlashErase and lets an
        /// EEPROM write with no data go on.
        /// </summary>
        private static bool isFlashNeeded;

        /// <summary>
        /// These two and isEepromWritten are set by WriteMemory or setVerifyOnly; VerifyMemory
        /// returns without verifying for a type whose flag is false.
        /// </summary>
        private static bool isFlashWritten;
        private static bool isNVMWritten;

        /// <summary>
        /// Receives every start, error and success key logged by the steps.
        /// </summary>
        private readonly Logger logger;
        private readonly IUpdater updaterObj;

        /// <summary>
        /// Both arguments are stored as given; every step dispatches on the runtime type of the
        /// updater.
        /// </summary>
        public StepActionRepository(Logger logger, IUpdater updater)
        {
            this.logger = logger;
            this.updaterObj = updater;
        }

        /// <summary>
        ///     Clears and initializes the data member of the IUpdater.
        /// </summary>
        public void InitMemory()
        {
            var errorMsg = "";
            var successMsg = "";
            var rsltVal = E_RESULT.FALSE;

            // Only the EEPROM and NVM interfaces support this step; any other updater throws
            // NoUpdaterSelectedException before anything is logged.
            if (updaterObj is IUpdaterEeprom)
            {
                errorMsg = "CON_InitEepromError";
                successMsg = "CON_InitEepromSuccess";
                logger.Log(this, "CON_InitEeprom", E_DEBUG_LEVEL.INFO);
                rsltVal = ((IUpdaterEeprom) updaterObj).InitMemory();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                errorMsg = "CON_InitNVMError";
                successMsg = "CON_InitNVMSuccess";
                logger.Log(this, "CON_InitNVM", E_DEBUG_LEVEL.INFO);
                rsltVal = ((IUpdaterNVM) updaterObj).InitMemory();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            // Keys chosen in the matching branch above make the error or success log name the
            // memory type that was initialised.
            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, errorMsg, E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, successMsg, E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Clears and fills the backup data member of the IUpdater.
        /// </summary>
        public void BackupMemory()
        {
            // Same dispatch as InitMemory, but the updater call fills the backup member instead.
            var rsltVal = E_RESULT.FALSE;
            var errorMsg = "";
            var successMsg = "";

            if (updaterObj is IUpdaterEeprom)
            {
                errorMsg = "CON_BackupEepromError";
                successMsg = "CON_BackupEepromSuccess";
                logger.Log(this, "CON_BackupEeprom", E_DEBUG_LEVEL.INFO);
                rsltVal = ((IUpdaterEeprom) updaterObj).BackupMemory();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                errorMsg = "CON_BackupNVMError";
                successMsg = "CON_BackupNVMSuccess";
                logger.Log(this, "CON_BackupNVM", E_DEBUG_LEVEL.INFO);
                rsltVal = ((IUpdaterNVM) updaterObj).BackupMemory();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, errorMsg, E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, successMsg, E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Restores the data member of the IUpdater with the contents of the backup from the data
        ///     member.
        /// </summary>
        public void RestoreMemory()
        {
            // Checks concrete classes rather than interfaces and covers flash as well; an updater
            // of any other type is ignored, with no log and no exception.
            if (updaterObj is CUpdaterEeprom)
            {
                ((CUpdaterEeprom) updaterObj).Data.RestoreBackup();
            }
            else if (updaterObj is CUpdaterFlash)
            {
                ((CUpdaterFlash) updaterObj).Data.RestoreBackup();
            }
            else if (updaterObj is CUpdaterNVM)
            {
                ((CUpdaterNVM) updaterObj).Data.RestoreBackup();
            }
        }

        /// <summary>
        ///     Checks the compatibility of the serial data with the IUpdater.
        /// </summary>
        public void CheckCompatibility()
        {
            // Starting at FALSE matters: with no else branch below, an updater that is neither
            // EEPROM nor NVM keeps FALSE and ends in the generic error abort.
            var rsltVal = E_RESULT.FALSE;

            logger.Log(this, "CON_CompatCheck", E_DEBUG_LEVEL.INFO);

            if (updaterObj is IUpdaterEeprom)
            {
                rsltVal = ((IUpdaterEeprom) updaterObj).CheckCompatibility();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                rsltVal = ((IUpdaterNVM) updaterObj).CheckCompatibility();
            }

            if (rsltVal != E_RESULT.OK)
            {
                // Only COMPAT_FAILED is copied into the exception's rsltVal, so callers can tell
                // an incompatible data set from a communication or other error, which leaves
                // rsltVal unset.
                if (rsltVal == E_RESULT.COMPAT_FAILED)
                {
                    logger.Log(this, "CON_CompatCheck_Failed", E_DEBUG_LEVEL.INFO);
                    throw new AbortException(updaterObj) {rsltVal = rsltVal};
                }
                logger.Log(this, "CON_CompatCheck_Error", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }
            logger.Log(this, "CON_CompatCheck_Success", E_DEBUG_LEVEL.INFO);

        }

        /// <summary>
        /// Aborts when the data carries any memory map entries, meaning it would need remapping; a
        /// null or empty list passes.
        /// </summary>
        public void CheckNoRemappingNeeded()
        {
            List<MemoryMapValue> memoryMaps = null;

            // Each branch tests the interface but then casts to the concrete class, so the updater
            // has to be that class for the cast to succeed.
            if (updaterObj is IUpdaterEeprom)
            {
                logger.Log(this, "CON_NoRemapCheck", E_DEBUG_LEVEL.INFO);
                memoryMaps = ((CUpdaterEeprom) updaterObj).Data.MemoryMap;
            }
            else if (updaterObj is IUpdaterNVM)
            {
                logger.Log(this, "CON_NoNVMRemapCheck", E_DEBUG_LEVEL.INFO);
                memoryMaps = ((CUpdaterNVM) updaterObj).Data.MemoryMap;
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            // For example, a map list with 2 entries logs the failure key and aborts; 0 entries,
            // or a null list, logs success.
            if (memoryMaps != null && memoryMaps.Count > 0)
            {
                logger.Log(this, "CON_NoRemapCheck_Failed", E_DEBUG_LEVEL.INFO);
                // Reports COMPAT_FAILED, the same code CheckCompatibility uses for an incompatible
                // data set.
                throw new AbortException(updaterObj) {rsltVal = E_RESULT.COMPAT_FAILED};
            }

            logger.Log(this, "CON_NoRemapCheck_Success", E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Prepares the serial communication with the infotainment system for a data transfer.
        /// </summary>
        /// <remarks>To be used before WriteMemory() and after CheckCompatibility()</remarks>
        public void PrepareCommunication()
        {
            var rsltVal = E_RESULT.FALSE;
            logger.Log(this, "CON_InitComm", E_DEBUG_LEVEL.INFO);

            // Flash is tested first here, unlike the EEPROM-first order of InitMemory; if an
            // updater matched more than one interface, only the first matching branch would run.
            if (updaterObj is IUpdaterFlash)
            {
                rsltVal = ((IUpdaterFlash) updaterObj).PrepareCommunication();
            }
            else if (updaterObj is IUpdaterEeprom)
            {
                rsltVal = ((IUpdaterEeprom) updaterObj).PrepareCommunication();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                rsltVal = ((IUpdaterNVM) updaterObj).PrepareCommunication();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, "CON_InitCommError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, "CON_InitCommSuccess", E_DEBUG_LEVEL.INFO);
        }


        /// <summary>
        /// Works on the base IUpdater, so any updater type is accepted, but it logs the same keys
        /// as PrepareCommunication.
        /// </summary>
        public void Init()
        {
            logger.Log(this, "CON_InitComm", E_DEBUG_LEVEL.INFO);

            if (updaterObj.Init() != E_RESULT.OK)
            {
                logger.Log(this, "CON_InitCommError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, "CON_InitCommSuccess", E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Issues the serial commands needed for the write process.
        /// </summary>
        /// <remarks>
        ///     To be used before WriteMemory() and after CheckCompatibility(), after
        ///     PrepareCommunication()
        /// </remarks>
        public void PrepareWrite()
        {
            // Like PrepareCommunication, this dispatches flash, then EEPROM, then NVM, and throws
            // NoUpdaterSelectedException for any other updater.
            var rsltVal = E_RESULT.FALSE;
            logger.Log(this, "CON_PrepWrite", E_DEBUG_LEVEL.INFO);

            if (updaterObj is IUpdaterFlash)
            {
                rsltVal = ((IUpdaterFlash) updaterObj).PrepareWrite();
            }
            else if (updaterObj is IUpdaterEeprom)
            {
                rsltVal = ((IUpdaterEeprom) updaterObj).PrepareWrite();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                rsltVal = ((IUpdaterNVM) updaterObj).PrepareWrite();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, "CON_PrepWriteError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, "CON_PrepWriteSuccess", E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Issues the serial commands needed to end a serial communication with the infotainment
        ///     system
        /// </summary>
        /// <remarks>To be used after PrepareWrite() and after WriteMemory()</remarks>
        public void CleanUp()
        {
            // Calls the base IUpdater, so it needs no type dispatch and works for every updater.
            logger.Log(this, "CON_CloseComm", E_DEBUG_LEVEL.INFO);

            if (updaterObj.CleanUp() != E_RESULT.OK)
            {
                logger.Log(this, "CON_CloseCommError", E_DEBUG_LEVEL.INFO);
                // Passes null rather than the updater to the exception.
                throw new AbortException(null);
            }

            logger.Log(this, "CON_CloseCommSuccess", E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Issues the serial commands needed for the verify process.
        /// </summary>
        /// <remarks>To be used before VerifyMemory() and after CompatibilityCheck()</remarks>
        public void PrepareVerify()
        {
            // Same three-way dispatch and abort pattern as PrepareWrite, using the verify
            // preparation call of each interface.
            var rsltVal = E_RESULT.FALSE;
            logger.Log(this, "CON_PrepVerify", E_DEBUG_LEVEL.INFO);

            if (updaterObj is IUpdaterFlash)
            {
                rsltVal = ((IUpdaterFlash) updaterObj).PrepareVerify();
            }
            else if (updaterObj is IUpdaterEeprom)
            {
                rsltVal = ((IUpdaterEeprom) updaterObj).PrepareVerify();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                rsltVal = ((IUpdaterNVM) updaterObj).PrepareVerify();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, "CON_PrepVerifyError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, "CON_PrepVerifySuccess", E_DEBUG_LEVEL.INFO);
        }
        /// <summary>
        /// Casts straight to CUpdaterFlash, so calling it with any other updater throws
        /// InvalidCastException; a flash data count above 0 sets the static flag to true.
        /// </summary>
        public void CheckIfFlashIsToBeWritten()
        {
            isFlashNeeded = ((CUpdaterFlash)updaterObj).Data.Data.Count > 0;
        }
        /// <summary>
        /// Marks all three memory types as written, so VerifyMemory verifies whatever updater it
        /// gets even when WriteMemory has not run.
        /// </summary>
        public void setVerifyOnly()
        {
            isEepromWritten = true;
            isFlashWritten = true;
            isNVMWritten = true;
        }
        /// <summary>
        ///     Transmits the Flash/nvram/eeprom data from the data member via serial communication to the
        ///     infotainment system.
        /// </summary>
        /// <remarks>To be used after PrepareWrite()</remarks>
        public void WriteMemory()
        {
            // Passes true to the private overload, which forwards it to WriteUpdate;
            // WriteMemoryWithoutDelay passes false.
            WriteMemory(true);
        }
        public void WriteMemoryWithoutDelay()
        {
            WriteMemory(false);
        }

        /// <summary>
        /// Checks that data exists before sending it, records the result in the static flags for
        /// VerifyMemory, and then turns the updater's write result into a log entry or an
        /// exception.
        /// </summary>
        private void WriteMemory(bool withDelay)
        {
            E_RESULT rsltVal = E_RESULT.FALSE;
            logger.Log(this, "CON_WriteData", E_DEBUG_LEVEL.INFO);

            // Updaters that are none of the three concrete classes skip these checks and go
            // straight to WriteUpdate.
            if (updaterObj is CUpdaterEeprom)
            {
                isEepromWritten = ((CUpdaterEeprom)updaterObj).Data.Data.Count > 0;
                if (isEepromWritten == false)
                {
                    logger.Log(this, "CON_NoDataWritten", E_DEBUG_LEVEL.INFO);
                    // An empty EEPROM set is tolerated when flash is needed: with count 0 and
                    // isFlashNeeded true, only the no-data key is logged and WriteUpdate still
                    // runs.
                    if (!isFlashNeeded)
                        throw new AbortException(updaterObj, E_RESULT.NO_DATA_WRITTEN);
                }
            }
            else if (updaterObj is CUpdaterFlash)
            {
                isFlashWritten = ((CUpdaterFlash)updaterObj).Data.Data.Count > 0;
                if (isFlashWritten == false)
                {
                    logger.Log(this, "CON_NoDataWritten", E_DEBUG_LEVEL.INFO);
                    // An empty flash set is tolerated only if an EEPROM write earlier in the
                    // process set isEepromWritten to true; otherwise it aborts with
                    // NO_DATA_WRITTEN.
                    if (!isEepromWritten)
                        throw new AbortException(updaterObj, E_RESULT.NO_DATA_WRITTEN);
                }
            }
            else if (updaterObj is CUpdaterNVM)
            {
                // An empty NVM set always aborts and, unlike the other two types, logs nothing
                // first.
                isNVMWritten = ((CUpdaterNVM)updaterObj).Data.Data.Count > 0;
                if (isNVMWritten == false)
                {
                    throw new AbortException(updaterObj, E_RESULT.NO_DATA_WRITTEN);
                }
            }

            rsltVal = updaterObj.WriteUpdate(withDelay);


            // Only FALSE counts as a write error here; apart from NO_DATA_WRITTEN below, any other
            // result value reaches the success log.
            if (rsltVal == E_RESULT.FALSE)
            {
                logger.Log(this, "CON_WriteDataError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            // A separate exception type is used, so callers can treat an update that was not
            // needed apart from a failed write.
            if (rsltVal == E_RESULT.NO_DATA_WRITTEN)
            {
                logger.Log(this, "CON_NoSWUpdateNeeded", E_DEBUG_LEVEL.INFO);
                throw new NoSWUpdateNeededException(updaterObj, E_RESULT.NO_DATA_WRITTEN);
            }

            logger.Log(this, "CON_WriteDataSuccess", E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Issues the VERIFY command to let the infotainment system verify its flash/nvram/eeprom data.
        /// </summary>
        /// <remarks>To be used after PrepareVerify()</remarks>
        public void VerifyMemory()
        {
            // Returns without logging when the flag for this updater's type is false, so a memory
            // type that had no data is never verified; an updater of any other type is always
            // verified.
            if ((updaterObj is CUpdaterEeprom && isEepromWritten == false) ||
                (updaterObj is CUpdaterFlash && isFlashWritten == false) ||
                (updaterObj is CUpdaterNVM && isNVMWritten == false)) return;


            logger.Log(this, "CON_VerifyData", E_DEBUG_LEVEL.INFO);

            if (updaterObj.VerifyUpdate() != E_RESULT.OK)
            {
                logger.Log(this, "CON_VerifyDataError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, "CON_VerifyDataSuccess", E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Check the if an android cable could be detected
        /// </summary>
        public void CheckReadCable()
        {
            // Unlike the other steps, this logs nothing at the start or on success, and on failure
            // it reuses the communication-init error key.
            var rsltVal = E_RESULT.FALSE;

            if (updaterObj is IUpdaterEeprom)
            {
                rsltVal = ((IUpdaterEeprom) updaterObj).DetectReadCable();
            }
            else if (updaterObj is IUpdaterFlash)
            {
                rsltVal = ((IUpdaterFlash) updaterObj).DetectReadCable();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                rsltVal = ((IUpdaterNVM) updaterObj).DetectReadCable();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            // Any result other than OK, including the FALSE start value, aborts.
            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, "CON_InitCommError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }
        }
        /// <summary>
        /// Backs up flash only when CheckIfFlashIsToBeWritten found flash data; otherwise it does
        /// nothing at all.
        /// </summary>
        public void BackupData()
        {
            if (isFlashNeeded)
            {
                var rsltVal = E_RESULT.FALSE;
                logger.Log(this, "CON_BackupFlash", E_DEBUG_LEVEL.INFO);

                // Without an else branch, a non-flash updater keeps FALSE and so takes the error
                // abort below whenever flash is needed.
                if (updaterObj is IUpdaterFlash)
                {
                    rsltVal = ((IUpdaterFlash)updaterObj).BackupData();
                }

                if (rsltVal != E_RESULT.OK)
                {
                    logger.Log(this, "CON_BackupFlashError", E_DEBUG_LEVEL.INFO);
                    throw new AbortException(updaterObj);
                }

                logger.Log(this, "CON_BackupFlashSuccess", E_DEBUG_LEVEL.INFO);
            }
            

        }

        /// <summary>
        ///     Issues the serial commands needed to prepare the download of data from the memory of infotainment system.
        /// </summary>
        public void PrepareDownload()
        {
            // Dispatches flash, then EEPROM, then NVM, like PrepareWrite, with
            // NoUpdaterSelectedException for any other updater.
            var rsltVal = E_RESULT.FALSE;
            logger.Log(this, "CON_PrepDownload", E_DEBUG_LEVEL.INFO);

            if (updaterObj is IUpdaterFlash)
            {
                rsltVal = ((IUpdaterFlash) updaterObj).PrepareDownload();
            }
            else if (updaterObj is IUpdaterEeprom)
            {
                rsltVal = ((IUpdaterEeprom) updaterObj).PrepareDownload();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                rsltVal = ((IUpdaterNVM) updaterObj).PrepareDownload();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, "CON_PrepDownloadError", E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, "CON_PrepDownloadSuccess", E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Transmits the Flash/nvram/eeprom data from the infotainment system.
        /// </summary>
        /// <remarks>To be used after PrepareDownload()</remarks>
        public void DownloadData()
        {
            var rsltVal = E_RESULT.FALSE;
            var errorMsg = "";
            var successMsg = "";

            // Each branch picks its own error and success keys, so the result check below logs the
            // memory type that was downloaded.
            if (updaterObj is IUpdaterFlash)
            {
                errorMsg = "CON_DownloadFlashError";
                successMsg = "CON_DownloadFlashSuccess";
                logger.Log(this, "CON_DownloadFlash", E_DEBUG_LEVEL.INFO);
                rsltVal = ((IUpdaterFlash) updaterObj).DownloadData();
            }
            else if (updaterObj is IUpdaterEeprom)
            {
                errorMsg = "CON_DownloadEepromError";
                successMsg = "CON_DownloadEepromSuccess";
                logger.Log(this, "CON_DownloadEeprom", E_DEBUG_LEVEL.INFO);
                rsltVal = ((IUpdaterEeprom) updaterObj).DownloadData();
            }
            else if (updaterObj is IUpdaterNVM)
            {
                errorMsg = "CON_DownloadNVMError";
                successMsg = "CON_DownloadNVMSuccess";
                logger.Log(this, "CON_DownloadNVM", E_DEBUG_LEVEL.INFO);
                rsltVal = ((IUpdaterNVM) updaterObj).DownloadData();
            }
            else
            {
                throw new NoUpdaterSelectedException();
            }

            if (rsltVal != E_RESULT.OK)
            {
                logger.Log(this, errorMsg, E_DEBUG_LEVEL.INFO);
                throw new AbortException(updaterObj);
            }

            logger.Log(this, successMsg, E_DEBUG_LEVEL.INFO);
        }

        /// <summary>
        ///     Issues serial command for erasing the flash memory
        /// </summary>
        /// <remarks>To be used after PrepareWrite()</remarks>
        public void FlashErase()
        {
            // Skipped entirely when no flash data was found; when the flag is set, the cast below
            // needs an IUpdaterFlash or it throws InvalidCastException.
            if(isFlashNeeded)
            { 
                logger.Log(this, "CON_FlashErase", E_DEBUG_LEVEL.INFO);

                if (((IUpdaterFlash) updaterObj).FlashErase() != E_RESULT.OK)
                {
                    logger.Log(this, "CON_FlashEraseError", E_DEBUG_LEVEL.INFO);
                    throw new AbortException(updaterObj);
                }

                logger.Log(this, "CON_FlashEraseSucces", E_DEBUG_LEVEL.INFO);
            }
        }
    }
}
