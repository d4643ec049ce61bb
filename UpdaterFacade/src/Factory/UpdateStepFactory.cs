/*
 * Builds the ordered list of steps that an update run shows and executes. The sequence depends on
 * which memory updaters are present, their chosen modes, the update type and the
 * configurator-protocol flags. GetListOfUpdateStep stores the holder and procedure in fields,
 * rebuilds one repository per updater, and picks a sequence key. CreateListOfUpdateStep then puts
 * one or two sub-lists between an opening attention step and a closing finish step. Every step
 * goes through CreateUpdateStep, which numbers titles per section using shared fields, attaches a
 * cleanup callback and gets its ordered action callbacks from GetStepActionList, while
 * HandleNoDataWritten later marks steps of a built list Skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Model;
using DataProtocol.Resource;
using UpdaterFacade.Updater;

namespace UpdaterFacade.Factory {
    /// <summary>
    /// All per-build state lives in the fields below. Each call to GetListOfUpdateStep overwrites
    /// it, so a second build on the same instance replaces the holder, procedure, repositories and
    /// numbering that an earlier build used.
    /// </summary>
    public class UpdateStepFactory : IUpdateStepFactory {

        /// <summary>
        /// Procedure options for the current build. It supplies the protocol and power off/on
        /// flags, the update type tested in GetStepActionList, and the LED and connection texts
        /// used by GetUserInfoText.
        /// </summary>
        private UpdateProcedure updateProcedure;
        /// <summary>
        /// Holder of the chosen updaters, their modes and the update type. Which of its updaters
        /// are null decides which step lists can be built and which cleanup callback each step
        /// receives.
        /// </summary>
        private UpdaterHolder updaterHolder;
        /// <summary>
        /// Running step number inside the current section. CreateUpdateStep restarts it at 1 when
        /// the section title changes and advances it only for steps that have a visible title.
        /// </summary>
        private int stepNumber;
        /// <summary>
        /// Section title of the previously created step. It is compared by string value to detect
        /// the start of a new section.
        /// </summary>
        private string lastSectionTitle;
        /// <summary>
        /// Negation of FallThroughDisabled, passed to most steps. The attention, finish and
        /// software start-prompt steps always receive false instead.
        /// </summary>
        private bool isFallThrough;
        /// <summary>
        /// Taken from the software updater's SkipSWFlash for update types that include software.
        /// When true, the software steps and every power-detection step are created with status
        /// Skipped.
        /// </summary>
        private bool hasToSkipSoftware;

        /// <summary>
        /// Handed to every StepActionRepository this class creates.
        /// </summary>
        private Logger logger;
        /// <summary>
        /// One repository per updater, rebuilt on each GetListOfUpdateStep call. They are used only
        /// for the CleanUp callback that CreateUpdateStep attaches; the action callbacks come from
        /// separate instances made in GetStepActionList.
        /// </summary>
        private StepActionRepository softwareRepo;
        private StepActionRepository eepromRepo;
        private StepActionRepository flashRepo;
        private StepActionRepository nvmRepo;

        /// <summary>
        /// Only the logger is fixed at construction. Holder, procedure, repositories and numbering
        /// are all set by GetListOfUpdateStep.
        /// </summary>
        public UpdateStepFactory(Logger logger) {
            this.logger = logger;
        }

        /**
         * Prepare a list of update step objects, depending on the update procedure
         * 
         * @param updater        Updater object
         * @param updateProcedure Object containing various information about how to proceed during the update procedure
         * @return Creates a list of all the update steps required for the current setup
         */
        public ObservableCollection<UpdateStep> GetListOfUpdateStep(UpdaterHolder updaterHolder, UpdateProcedure updateProcedure) {
            // Every helper below reads these fields, so they must be assigned before any step is
            // created.
            this.updateProcedure = updateProcedure;
            this.updaterHolder = updaterHolder;
            // Reset on each call so that a true value from an earlier build with software cannot
            // mark the power-detection steps of a later EEPROM-only, flash-only or NVM-only build
            // as Skipped.
            hasToSkipSoftware = false;

            // Created before any CreateUpdateStep call, because that method binds cleanup
            // callbacks to these instances. A null updater still gets a repository object here.
            softwareRepo = new StepActionRepository(logger, updaterHolder.SoftwareUpdater);
            eepromRepo = new StepActionRepository(logger, updaterHolder.EepromUpdater);
            flashRepo = new StepActionRepository(logger, updaterHolder.FlashUpdater);
            nvmRepo = new StepActionRepository(logger, updaterHolder.NVMUpdater);

            ObservableCollection<UpdateStep> steps = new ObservableCollection<UpdateStep>();
            // Computed once per build and then copied into each step by the sub-list builders.
            isFallThrough = !updaterHolder.FallThroughDisabled;

            
            // The download check runs before the update type and overrides it: if any present
            // updater has its mode set to Download, a download list is built. The inner choice
            // depends on which updaters exist, not on which one is in Download mode. For example,
            // EEPROM in Download mode with a flash updater present in any mode yields the combined
            // EEPROM and flash download.
            if ((updaterHolder.EepromUpdater != null && updaterHolder.ChosenEepromMode == EepromMode.Download)
                || (updaterHolder.FlashUpdater != null && updaterHolder.ChosenFlashMode == FlashMode.Download)
                || (updaterHolder.NVMUpdater != null && updaterHolder.ChosenNVMMode == NVMMode.Download))
            {
                // The order of these tests gives EEPROM and flash precedence over NVM. With both
                // an EEPROM and an NVM updater present, only the EEPROM download list is built,
                // even if only NVM is in Download mode.
                if (updaterHolder.EepromUpdater != null && updaterHolder.FlashUpdater != null) {
                    steps = CreateListOfUpdateStep(E_StepList.EEPROM_FLASH_DOWNLOAD);
                } else if (updaterHolder.EepromUpdater != null) {
                    steps = CreateListOfUpdateStep(E_StepList.EEPROM_DOWNLOAD);
                } else if (updaterHolder.FlashUpdater != null) {
                    steps = CreateListOfUpdateStep(E_StepList.FLASH_DOWNLOAD);
                }
                else if (updaterHolder.NVMUpdater != null) {
                    steps = CreateListOfUpdateStep(E_StepList.NVM_DOWNLOAD);
                } else {
                    throw new NoUpdaterSelectedException();
                }
            } else if (updaterHolder.UpdateType == E_UpdateType.SW_Only) {
                // The software update types read SkipSWFlash through this cast. SoftwareUpdater
                // must therefore be a non-null CUpdaterSoftware, otherwise the cast or the member
                // access throws before any list is built.
                hasToSkipSoftware = ((CUpdaterSoftware)updaterHolder.SoftwareUpdater).SkipSWFlash;
                // ConfiguratorProtocolSW selects the PGG list. That list runs the software write
                // as one checkpoint step, without the compatibility check and start prompt of the
                // plain list.
                if (!updateProcedure.ConfiguratorProtocolSW) {
                    steps = CreateListOfUpdateStep(E_StepList.SW_UPDATE);
                } else {
                    steps = CreateListOfUpdateStep(E_StepList.PGG_SW_UPDATE);
                }
            } else if (updaterHolder.UpdateType == E_UpdateType.EEPROM_Only) {
                if (!updateProcedure.ConfiguratorProtocolEEPROM) {
                    steps = CreateListOfUpdateStep(E_StepList.EEPROM_UPDATE);
                } else //eeprom pgg 
                {
                    // ConfiguratorPowerOffOn only matters on the protocol path. It inserts an
                    // extra verify and an intermediate step before the final verify.
                    if (updateProcedure.ConfiguratorPowerOffOn) {
                        steps = CreateListOfUpdateStep(E_StepList.PGG_EEPROM_POWEROFFON_UPDATE);
                    } else {
                        steps = CreateListOfUpdateStep(E_StepList.PGG_EEPROM_UPDATE);
                    }
                }
            } else if (updaterHolder.UpdateType == E_UpdateType.SW_EEPROM) {
                hasToSkipSoftware = ((CUpdaterSoftware)updaterHolder.SoftwareUpdater).SkipSWFlash;

                // Of the four combinations of the two protocol flags, neither flag set gives the
                // plain list. Both set gives PGG software followed by PGG EEPROM. EEPROM-only
                // gives plain software followed by PGG EEPROM. Software-only reaches the exception
                // below.
                if (!updateProcedure.ConfiguratorProtocolSW && !updateProcedure.ConfiguratorProtocolEEPROM) {
                    steps = CreateListOfUpdateStep(E_StepList.SW_EEPROM_UPDATE);
                } else if (updateProcedure.ConfiguratorProtocolSW && updateProcedure.ConfiguratorProtocolEEPROM) {
                    if (updateProcedure.ConfiguratorPowerOffOn) {
                        steps = CreateListOfUpdateStep(E_StepList.PGG_SW_EEPROM_POWEROFFON_UPDATE);
                    } else {
                        steps = CreateListOfUpdateStep(E_StepList.PGG_SW_EEPROM_UPDATE);
                    }
                } else if (!updateProcedure.ConfiguratorProtocolSW && updateProcedure.ConfiguratorProtocolEEPROM) {
                    if (updateProcedure.ConfiguratorPowerOffOn) {
                        steps = CreateListOfUpdateStep(E_StepList.SW_PGG_EEPROM_POWEROFFON_UPDATE);
                    } else {
                        steps = CreateListOfUpdateStep(E_StepList.SW_PGG_EEPROM_UPDATE);
                    }
                }
                else
                    throw new ProcedureNotExistsException(Strings.ENG_SWEepromNotAlignedProtocol);
                
            } else if (updaterHolder.UpdateType == E_UpdateType.FLASH_Only) {
                // Flash-only builds do not consult any protocol flag.
                steps = CreateListOfUpdateStep(E_StepList.FLASH_UPDATE);
            } else if (updaterHolder.UpdateType == E_UpdateType.SW_FLASH) {
                hasToSkipSoftware = ((CUpdaterSoftware)updaterHolder.SoftwareUpdater).SkipSWFlash;
                // Flash cannot be combined with the configurator protocol, so a
                // software-plus-flash run with the software protocol set throws instead of
                // building a list.
                if (!updateProcedure.ConfiguratorProtocolSW) {
                    steps = CreateListOfUpdateStep(E_StepList.SW_FLASH_UPDATE);
                } else {
                    throw new FlashWithConfiguratorProtocolException("No flash using configurator protocol");
                }
            } else if (updaterHolder.UpdateType == E_UpdateType.EEPROM_FLASH) {
                // This branch tests only the EEPROM protocol flag.
                if (!updateProcedure.ConfiguratorProtocolEEPROM) {
                    steps = CreateListOfUpdateStep(E_StepList.EEPROM_FLASH_UPDATE);
                } else {
                    throw new FlashWithConfiguratorProtocolException("Updating flash is only possible when the configuratorprotocol is not supported.");
                }
            } else if (updaterHolder.UpdateType == E_UpdateType.SW_EEPROM_FLASH) {
                hasToSkipSoftware = ((CUpdaterSoftware)updaterHolder.SoftwareUpdater).SkipSWFlash;
                // The combined type requires both protocol flags to be off; any other combination
                // throws.
                if (!updateProcedure.ConfiguratorProtocolSW && !updateProcedure.ConfiguratorProtocolEEPROM) {
                    steps = CreateListOfUpdateStep(E_StepList.SW_EEPROM_FLASH_UPDATE);
                } else {
                    throw new FlashWithConfiguratorProtocolException("Updating flash is only possible when the configuratorprotocol is not supported.");
                }
            }
            else if (updaterHolder.UpdateType == E_UpdateType.NVM_ONLY) {
                // The NVM types do not consult the protocol flags.
                steps = CreateListOfUpdateStep(E_StepList.NVM_UPDATE);
            }
            else if (updaterHolder.UpdateType == E_UpdateType.SW_NVM) {
                // Here SkipSWFlash also marks the NVM power-detection step Skipped, because
                // GetNVMUpdateList checks the same field.
                hasToSkipSoftware = ((CUpdaterSoftware)updaterHolder.SoftwareUpdater).SkipSWFlash;
                steps = CreateListOfUpdateStep(E_StepList.SW_NVM_UPDATE);
            }
            else {
                // Any update type not matched above throws.
                throw new NoUpdaterSelectedException();
            }

            return steps;
        }

        /**
         * Creates and returns the list of the update steps necessary for the update procedure (list = ObservableCollection of update step object)
         * 
         * @param listToCreate List to create (depends on the update procedure)
         * @return List of update step objects (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> CreateListOfUpdateStep(E_StepList listToCreate) {
            // Every list starts with this attention checkpoint. Its empty step title gives it no
            // step number, and its section title is stored in lastSectionTitle before the reset
            // below.
            ObservableCollection<UpdateStep> steps = new ObservableCollection<UpdateStep>() {
                CreateUpdateStep(EUpdateStep.USER_INFO, true, "", GetUserInfoText(E_UserTextType.AttentionMessage), Strings.GUI_AttentionMessageTitle, false, true, false)
            };

            // This reset runs after the attention step is created. Because lastSectionTitle is
            // then blank, any non-empty section title on the next step counts as a new section and
            // starts at Step 1.
            stepNumber = 1;
            lastSectionTitle = "";


            // Holds the memory sub-list in the combined cases so that its first entry can be
            // removed before appending.
            ObservableCollection<UpdateStep> memorySteps;
            // Each case appends to the attention step. Concat keeps sub-list order, so combined
            // cases run the software steps before the memory steps, and EEPROM download before
            // flash download.
            switch (listToCreate) {
                case E_StepList.EEPROM_DOWNLOAD:
                    // This case and the NVM download case use Union rather than Concat, so the
                    // result holds only distinct elements under UpdateStep's equality.
                    steps = new ObservableCollection<UpdateStep>(steps.Union(GetEepromDownloadList()));
                    break;
                case E_StepList.EEPROM_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetEepromUpdateList()));
                    break;
                case E_StepList.PGG_EEPROM_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetPGGEepromUpdateList()));
                    break;
                case E_StepList.PGG_EEPROM_POWEROFFON_UPDATE:
                    // Passing true selects the power off/on variant. skipInitialPowerOn keeps its
                    // default of true, so no power-detection step is added on this path.
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetPGGEepromUpdateList(true)));
                    break;
                case E_StepList.PGG_SW_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetPGGSoftwareUpdateList()));
                    break;
                case E_StepList.PGG_SW_EEPROM_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetPGGSoftwareEepromUpdateList()));
                    break;
                case E_StepList.PGG_SW_EEPROM_POWEROFFON_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetPGGSoftwareEepromUpdateList(true)));
                    break;
                case E_StepList.SW_PGG_EEPROM_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetSoftwarePGGEepromUpdateList()));
                    break;
                case E_StepList.SW_PGG_EEPROM_POWEROFFON_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetSoftwarePGGEepromUpdateList(true)));
                    break;
                case E_StepList.SW_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetSoftwareUpdateList()));
                    break;
                case E_StepList.SW_EEPROM_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetSoftwareUpdateList()));
                    // Kept separate so its leading compatibility step can be dropped before
                    // appending.
                    memorySteps = GetEepromUpdateList();
                    // Under this condition both sub-lists open with an EEPROM_COMPAT step. The
                    // software list adds one whenever custom and forced mode are off, and the
                    // EEPROM list adds one at index 0 when BackupMode is also on. Removing index 0
                    // leaves one check. Example: with backup on and the other two off, SW gives
                    // COMPAT, INTERV, UPDATEVERIFY and EEPROM gives COMPAT, DETECTPOWER, UPDATE,
                    // INITVERIFY, VERIFY. After RemoveAt the run holds one COMPAT.
                    if (GlobalObjects.BackupMode && !CustomModeVars.active && !GlobalObjects.forcedMode)
                        memorySteps.RemoveAt(0);
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(memorySteps));
                    break;
                case E_StepList.FLASH_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetFlashUpdateList()));
                    break;
                case E_StepList.FLASH_DOWNLOAD:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetFlashDownloadList()));
                    break;
                case E_StepList.FLASH_ERASE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetFlashEraseList()));
                    break;
                case E_StepList.EEPROM_FLASH_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetEepromFlashUpdateList()));
                    break;
                case E_StepList.EEPROM_FLASH_DOWNLOAD:
                    // Combined download: the EEPROM download step first, then the flash download
                    // step.
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetEepromDownloadList()));
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetFlashDownloadList()));
                    break;
                case E_StepList.SW_FLASH_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetSoftwareUpdateList()));
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetFlashUpdateList()));
                    break;
                case E_StepList.SW_EEPROM_FLASH_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetSoftwareUpdateList()));
                    memorySteps = GetEepromFlashUpdateList();
                    // The same removal applies here, because GetEepromFlashUpdateList also puts
                    // EEPROM_COMPAT at index 0 under this condition.
                    if (GlobalObjects.BackupMode && !CustomModeVars.active && !GlobalObjects.forcedMode)
                        memorySteps.RemoveAt(0);
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(memorySteps));
                    break;
                case E_StepList.NVM_DOWNLOAD:
                    steps = new ObservableCollection<UpdateStep>(steps.Union(GetNVMDownloadList()));
                    break;
                case E_StepList.NVM_UPDATE:
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetNVMUpdateList()));
                    break;
                case E_StepList.SW_NVM_UPDATE:
                    // The NVM variant of the software list is used here. It opens with NVM_COMPAT
                    // instead of EEPROM_COMPAT.
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(GetNVMSoftwareUpdateList()));
                    memorySteps = GetNVMUpdateList();
                    // GetNVMUpdateList places its NVM_COMPAT at index 0 under this same condition,
                    // so removing it leaves only the check from the software list.
                    if (GlobalObjects.BackupMode && !CustomModeVars.active && !GlobalObjects.forcedMode)
                        memorySteps.RemoveAt(0);
                    steps = new ObservableCollection<UpdateStep>(steps.Concat(memorySteps));
                    break;
            }

            // Every list ends with this non-checkpoint finish step. Its empty step title leaves it
            // unnumbered, and it never falls through.
            steps.Add(CreateUpdateStep(EUpdateStep.USER_INTERV, false, "", GetUserInfoText(E_UserTextType.UpdateFinish), Strings.GUI_FinishUpdate, true, true, false));

            return steps;
        }

        /**
         * End of list for: EEPROM DOWNLOAD
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetEepromDownloadList() {
            // A single checkpoint step whose actions prepare communication and then download the
            // EEPROM contents.
            return new ObservableCollection<UpdateStep>() {
                CreateUpdateStep(EUpdateStep.EEPROM_DOWNLOAD,true,Strings.GUI_DoEEPROMDownload,"",Strings.GUI_DoEEPROMDownloadTitle, true, true, isFallThrough)
            };
        }

        /**
         * End of list for: EEPROM UPDATE, SW EEPROM UPDATE
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetEepromUpdateList() {
            // When the mode is not VerifyOnly, the sequence is an optional compatibility check, a
            // power-detection checkpoint, the update, an intermediate verify and the final verify.
            // In VerifyOnly mode only the final verify is built, and it becomes the checkpoint
            // because its isCheckpoint argument is that same mode test.
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();


            // Unlike in the software list, this compatibility step also requires BackupMode.
            // CreateListOfUpdateStep relies on exactly this condition when it removes index 0.
            if (GlobalObjects.BackupMode && !CustomModeVars.active && !GlobalObjects.forcedMode) {
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_COMPAT, true, Strings.GUI_DoCompatCheck, "", Strings.GUI_EEPROMCompat_Check, true, true, isFallThrough));
            }

            if (updaterHolder.ChosenEepromMode != EepromMode.VerifyOnly) {
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_DETECTPOWER, true, Strings.GUI_StartEEPROMUpdate, GetUserInfoText(E_UserTextType.EEPROMUpdate_Startup), Strings.GUI_StartEEPROMUpdateTitle, true, true, isFallThrough));
                // The power detection step is marked Skipped when SkipSWFlash is set.
                if (hasToSkipSoftware) {
                    theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
                }
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_UPDATE, false, Strings.GUI_DoEEPROMUpdate, "", Strings.GUI_StartEEPROMUpdateTitle, true, true, isFallThrough));
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_INITVERIFY, false, Strings.GUI_IntermediateEEPROMUpdate, GetUserInfoText(E_UserTextType.EEPROMUpdate_UIIntermediate), Strings.GUI_StartEEPROMUpdateTitle, true, true, isFallThrough));
            }

            // Numbering example with backup off and mode not VerifyOnly: all four steps share one
            // section title. If that title differs from the previous step's, they read Step 1 to
            // Step 4.
            theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_VERIFY, updaterHolder.ChosenEepromMode == EepromMode.VerifyOnly, Strings.GUI_DoEEPROMVerification, "", Strings.GUI_StartEEPROMUpdateTitle, true, true, isFallThrough));

            return theList;
        }


        
        /**
         * End of list for: EEPROM FLASH UPDATE, SW EEPROM FLASH UPDATE
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetEepromFlashUpdateList() {
            // Same shape as the EEPROM list, but the write step is EEPROM_FLASH_UPDATE, which
            // writes both memories. The final step is EEPROM_FLASH_VERIFY, and the steps use the
            // EEPROM-and-flash section title.
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();

            if (GlobalObjects.BackupMode && !CustomModeVars.active && !GlobalObjects.forcedMode) {
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_COMPAT, true, Strings.GUI_DoCompatCheck, "", Strings.GUI_EEPROMCompat_Check, true, true, isFallThrough));
            }

            if (updaterHolder.ChosenEepromMode != EepromMode.VerifyOnly) {
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_DETECTPOWER, true, Strings.GUI_StartEEPROMUpdate, GetUserInfoText(E_UserTextType.EEPROMUpdate_Startup), Strings.GUI_StartEEPROMFLASHUpdateTitle, true, true, isFallThrough));
                if (hasToSkipSoftware) {
                    theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
                }
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_FLASH_UPDATE, false, Strings.GUI_DoEEPROMFLASHUpdate, "", Strings.GUI_StartEEPROMFLASHUpdateTitle, true, true, isFallThrough));
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_INITVERIFY, false, Strings.GUI_IntermediateEEPROMFLASHUpdate, GetUserInfoText(E_UserTextType.EEPROMFLASHUpdate_UIIntermediate), Strings.GUI_StartEEPROMFLASHUpdateTitle, true, true, isFallThrough));
            }

            theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_FLASH_VERIFY, updaterHolder.ChosenEepromMode == EepromMode.VerifyOnly, Strings.GUI_DoEEPROMVerification, "", Strings.GUI_StartEEPROMFLASHUpdateTitle, true, true, isFallThrough));

            return theList;
        }

        /**
         * End of list for: FLASH DOWNLOAD, EEPROM FLASH DOWNLOAD, SW FLASH DOWNLOAD, SW EEPROM FLASH DOWNLOAD
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetFlashDownloadList() {
            // A single flash download checkpoint. In the combined download it follows the EEPROM
            // download step.
            return new ObservableCollection<UpdateStep>() {
                CreateUpdateStep(EUpdateStep.FLASH_DOWNLOAD,true,Strings.GUI_DoFLASHDownload,"",Strings.GUI_DoFLASHDownloadTitle, true, true, isFallThrough)
            };
        }

            /**
         * End of list for: FLASH ERASE, SW FLASH ERASE
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetFlashEraseList() {
            // A single erase checkpoint. It is used only for the FLASH_ERASE sequence.
            return new ObservableCollection<UpdateStep>() {
                CreateUpdateStep(EUpdateStep.FLASH_ERASE,true,Strings.GUI_DoFLASHErase,"",Strings.GUI_DoFLASHEraseTitle, true, true, isFallThrough)
            };
        }

        /**
         * End of list for: FLASH UPDATE, SW FLASH
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetFlashUpdateList() {
            // Same shape as the EEPROM list without a compatibility step: power detection, update,
            // intermediate verify, then the final verify. The final verify is a checkpoint only in
            // VerifyOnly mode.
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();

            if (updaterHolder.ChosenFlashMode != FlashMode.VerifyOnly) {
                theList.Add(CreateUpdateStep(EUpdateStep.FLASH_DETECTPOWER, true, Strings.GUI_StartFLASHUpdate, GetUserInfoText(E_UserTextType.FLASHUpdate_Startup), Strings.GUI_StartFLASHUpdateTitle, true, true, isFallThrough));
                if (hasToSkipSoftware) {
                    theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
                }
                theList.Add(CreateUpdateStep(EUpdateStep.FLASH_UPDATE, false, Strings.GUI_DoFLASHUpdate, "", Strings.GUI_StartFLASHUpdateTitle, true, true, isFallThrough));
                theList.Add(CreateUpdateStep(EUpdateStep.FLASH_INITVERIFY, false, Strings.GUI_IntermediateFLASHUpdate, GetUserInfoText(E_UserTextType.FLASHUpdate_UIIntermediate), Strings.GUI_StartFLASHUpdateTitle, true, true, isFallThrough));
            }

            theList.Add(CreateUpdateStep(EUpdateStep.FLASH_VERIFY, updaterHolder.ChosenFlashMode == FlashMode.VerifyOnly, Strings.GUI_DoFLASHVerification, "", Strings.GUI_StartFLASHUpdateTitle, true, true, isFallThrough));

            return theList;
        }

        /**
         * End of list for: SW UPDATE, SW EEPROM UPDATE, SW EEPROM FLASH UPDATE, SW FLASH UPDATE
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetSoftwareUpdateList() {
            // Builds a compatibility check, a start prompt the user must confirm, then one step
            // that writes and verifies the software. The check is an EEPROM_COMPAT step, so its
            // actions run on the EEPROM updater.
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();

            // compatibility check for SW update
            if (!CustomModeVars.active && !GlobalObjects.forcedMode) {
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_COMPAT, true, Strings.GUI_DoCompatCheck, "", Strings.GUI_EEPROMCompat_Check, true, true, isFallThrough));
            }

            // The start prompt is a USER_INTERV checkpoint with no actions. It is given
            // isFallThrough false, so it waits for the user even when the other steps fall
            // through.
            theList.Add(CreateUpdateStep(EUpdateStep.USER_INTERV, true, Strings.GUI_StartSWUpdate, GetUserInfoText(E_UserTextType.SoftwareUpdate_Startup), Strings.GUI_StartSWUpdateTitle, true, true, false));
            if (hasToSkipSoftware) {
                theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
            }
            // Both software steps are marked Skipped when SkipSWFlash is set. The compatibility
            // step above keeps its status.
            theList.Add(CreateUpdateStep(EUpdateStep.SW_UPDATEVERIFY, false, Strings.GUI_DoSWUpdate, "", Strings.GUI_StartSWUpdateTitle, true, true, isFallThrough));
            if (hasToSkipSoftware) {
                theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
            }

            return theList;
        }


        private ObservableCollection<UpdateStep> GetNVMSoftwareUpdateList() {
            // Same as the software list, except the check is an NVM_COMPAT step, so the
            // compatibility test and any backup run on the NVM updater.
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();

            // compatibility check for SW update
            if (!CustomModeVars.active && !GlobalObjects.forcedMode) {
                theList.Add(CreateUpdateStep(EUpdateStep.NVM_COMPAT, true, Strings.GUI_DoCompatCheck, "", Strings.GUI_NVMCompat_Check, true, true, isFallThrough));
            }
            
            theList.Add(CreateUpdateStep(EUpdateStep.USER_INTERV, true, Strings.GUI_StartSWUpdate, GetUserInfoText(E_UserTextType.SoftwareUpdate_Startup), Strings.GUI_StartSWUpdateTitle, true, true, false));
            if (hasToSkipSoftware) {
                theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
            }
            theList.Add(CreateUpdateStep(EUpdateStep.SW_UPDATEVERIFY, false, Strings.GUI_DoSWUpdate, "", Strings.GUI_StartSWUpdateTitle, true, true, isFallThrough));
            if (hasToSkipSoftware) {
                theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
            }

            return theList;
        }

        /**
         * End of list for: PGG EEPROM UPDATE, PGG EEPROM POWEROFF-ON, PGG SW EEPROM UPDATE, PGG SW EEPROM POWEROFF-ON, SW PGG EEPROM UPDATE, SW PGG EEPROM POWEROFF-ON
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetPGGEepromUpdateList(bool isPoweroffOn = false, bool skipInitialPowerOn = true) {
            // isPoweroffOn inserts a verify and an intermediate step between the update and the
            // final verify. Power detection is added only when a caller also passes
            // skipInitialPowerOn false. Example: the power off/on variant called from the combined
            // lists gives DETECTPOWER, UPDATE, VERIFY, INITVERIFY, VERIFY. Here the update step is
            // itself a checkpoint, unlike in the plain EEPROM list.
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();

            if (updaterHolder.ChosenEepromMode != EepromMode.VerifyOnly) {
                if (isPoweroffOn && !skipInitialPowerOn) {
                    theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_DETECTPOWER, true, Strings.GUI_StartEEPROMUpdate, GetUserInfoText(E_UserTextType.EEPROMUpdate_Startup), Strings.GUI_StartEEPROMUpdateTitle, true, true, isFallThrough));
                }
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_UPDATE, true, Strings.GUI_DoEEPROMUpdate, "", Strings.GUI_DoPGGEEPROMUpdateTitle, true, true, isFallThrough));
                if (isPoweroffOn)
                {
                    theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_VERIFY, false, Strings.GUI_DoEEPROMVerification, "", Strings.GUI_DoPGGEEPROMUpdateTitle, true, true, isFallThrough));
                    theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_INITVERIFY, false, Strings.GUI_IntermediateEEPROMUpdate, GetUserInfoText(E_UserTextType.EEPROMUpdate_UIIntermediate), Strings.GUI_DoPGGEEPROMUpdateTitle, true, true, isFallThrough));
                }
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_VERIFY, false, Strings.GUI_DoEEPROMVerification, "", Strings.GUI_DoPGGEEPROMUpdateTitle, true, true, isFallThrough));
            } else {
                // This branch is reached only in VerifyOnly mode, so the checkpoint argument is
                // always true.
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_VERIFY, updaterHolder.ChosenEepromMode == EepromMode.VerifyOnly, Strings.GUI_DoEEPROMVerification, "", Strings.GUI_DoPGGEEPROMUpdateTitle, true, true, isFallThrough));
            }

            return theList;
        }

        /**
         * End of list for: PGG SW UPDATE
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetPGGSoftwareUpdateList() {
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();

            // One checkpoint step that inits, writes, verifies and cleans up the software updater.
            theList.Add(CreateUpdateStep(EUpdateStep.SW_UPDATEVERIFY, true, Strings.GUI_DoPGGSWUpdate, "", Strings.GUI_DoPGGSWUpdateTitle, true, true, isFallThrough));
            if (hasToSkipSoftware) {
                theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
            }

            return theList;
        }

        /**
         * End of list for: PGG SW EEPROM UPDATE, PGG SW EEPROM POWEROFF-ON, SW PGG EEPROM UPDATE, SW PGG EEPROM POWEROFF-ON
         * 
         * @param isPowerOffOn true for poweroff-on update, false for update
         * @return Sub-list of update steps (= ObservableCollection of update step object) 
         */
        private ObservableCollection<UpdateStep> GetPGGSoftwareEepromUpdateList(bool isPowerOffOn = false) {
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();

            // compatibility check for SW update
            if (!GlobalObjects.forcedMode && !CustomModeVars.active) {
                theList.Add(CreateUpdateStep(EUpdateStep.EEPROM_COMPAT, true, Strings.GUI_DoCompatCheck, "", Strings.GUI_EEPROMCompat_Check, true, true, isFallThrough));
            }


            // The software step comes first, so the software is written before the EEPROM.
            foreach (UpdateStep o in GetPGGSoftwareUpdateList()) {
                theList.Add(o);
            }

            // skipInitialPowerOn is false here, so the power off/on variant begins the EEPROM part
            // with a power-detection checkpoint. Without power off/on, that argument has no
            // effect.
            foreach (UpdateStep o in GetPGGEepromUpdateList(isPowerOffOn, false))
            {
                theList.Add(o);
            }

            return theList;
        }

        /**
         * End of list for: SW PGG EEPROM UPDATE, SW PGG EEPROM POWEROFF-ON
         * 
         * @param isPowerOffOn true for poweroff-on update, false for update
         * @return Sub-list of update steps (= ObservableCollection of update step object) 
         */
        private ObservableCollection<UpdateStep> GetSoftwarePGGEepromUpdateList(bool isPowerOffOn = false) {
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();


            // The plain software list, with its compatibility check and start prompt, comes first.
            // The PGG EEPROM part follows without a compatibility step of its own.
            foreach (UpdateStep o in GetSoftwareUpdateList()) {
                theList.Add(o);
            }

            foreach (UpdateStep o in GetPGGEepromUpdateList(isPowerOffOn, false))
            {
                theList.Add(o);
            }

            return theList;
        }

        /**
         * End of list for: NVM DOWNLOAD
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetNVMDownloadList() {
            // A single NVM download checkpoint. CreateListOfUpdateStep joins it with Union, as for
            // the EEPROM download.
            return new ObservableCollection<UpdateStep>() {
                CreateUpdateStep(EUpdateStep.NVM_DOWNLOAD,true,Strings.GUI_DoNVMDownload,"",Strings.GUI_DoNVMDownloadTitle, true, true, isFallThrough)
            };
        }

        /**
         * End of list for: NVM UPDATE, SW NVM UPDATE
         * 
         * @return Sub-list of update steps (= ObservableCollection of update step object)
         */
        private ObservableCollection<UpdateStep> GetNVMUpdateList() {
            // Same layout as the EEPROM list with NVM step types. Its NVM_COMPAT at index 0 is the
            // entry that the software-plus-NVM case removes.
            ObservableCollection<UpdateStep> theList = new ObservableCollection<UpdateStep>();


            if (GlobalObjects.BackupMode && !CustomModeVars.active && !GlobalObjects.forcedMode) {
                theList.Add(CreateUpdateStep(EUpdateStep.NVM_COMPAT, true, Strings.GUI_DoCompatCheck, "", Strings.GUI_NVMCompat_Check, true, true, isFallThrough));
            }

            if (updaterHolder.ChosenNVMMode != NVMMode.VerifyOnly) {
                theList.Add(CreateUpdateStep(EUpdateStep.NVM_DETECTPOWER, true, Strings.GUI_StartNVMUpdate, GetUserInfoText(E_UserTextType.NVMUpdate_Startup), Strings.GUI_StartNVMUpdateTitle, true, true, isFallThrough));
                if (hasToSkipSoftware) {
                    theList.Last().Status = UpdateStep.UpdateStepStatus.Skipped;
                }
                theList.Add(CreateUpdateStep(EUpdateStep.NVM_UPDATE, false, Strings.GUI_DoNVMUpdate, "", Strings.GUI_StartNVMUpdateTitle, true, true, isFallThrough));
                theList.Add(CreateUpdateStep(EUpdateStep.NVM_INITVERIFY, false, Strings.GUI_IntermediateNVMUpdate, GetUserInfoText(E_UserTextType.NVMUpdate_UIIntermediate), Strings.GUI_StartNVMUpdateTitle, true, true, isFallThrough));
            }

            theList.Add(CreateUpdateStep(EUpdateStep.NVM_VERIFY, updaterHolder.ChosenNVMMode == NVMMode.VerifyOnly, Strings.GUI_DoNVMVerification, "", Strings.GUI_StartNVMUpdateTitle, true, true, isFallThrough));

            return theList;
        }

        /**
         * Creates and returns an update step object
         * 
         * @param stepType       Type of that update step
         * @param isCheckPoint   Indication of a checkpoint (with pop up windows etc)
         * @param stepTitle     Title of the update step
         * @param textForUser   Additional text to be displayed to the user
         * @param sectionTitle  Title of the section
         * @param isStepCritical Is the step itself critical, i.e., if it fails, will the update procedure fail overall?
         * @param hasToClearLog  Does the logging in the text boxes / dialog have to be cleared before starting this update step?
         * @param isFallThrough Indicates if the update procedure is in 'automatic' mode (i.e., no user interaction needed)
         * @return An update step object
         */
        private UpdateStep CreateUpdateStep(EUpdateStep stepType, bool isCheckpoint, String stepTitle, String textForUser, String sectionTitle = null, bool isStepCritical = true, bool hasToClearLog = true, bool isFallThrough = false) {
            // A change of section title restarts numbering. Example: a step in section A becomes
            // Step 1, a following step in section B resets to Step 1, and the next step in B is
            // Step 2. A null sectionTitle compared with a blank last title also counts as a
            // change.
            if (sectionTitle != lastSectionTitle) {
                lastSectionTitle = sectionTitle;
                stepNumber = 1;
            }

            string numberedTitle = null;
            // A step whose title is empty or whitespace keeps a null title and does not use up a
            // number.
            if (!string.IsNullOrWhiteSpace(stepTitle)) {
                numberedTitle = Strings.GUI_Step + " " + stepNumber + ": " + stepTitle;
                stepNumber++;
            }

            StepActionCallback cleanupCallback;
            // A software-update step, or any step while a software updater is present, gets the
            // software repository's CleanUp. Otherwise the first present updater in the order
            // EEPROM, flash, NVM is used. So in a software-plus-EEPROM run, the EEPROM steps also
            // get the software cleanup, and a non-software step with no updater at all throws.
            if (stepType == EUpdateStep.SW_UPDATEVERIFY || updaterHolder.SoftwareUpdater != null) {
                cleanupCallback = new StepActionCallback(softwareRepo.CleanUp);
            } else if (updaterHolder.EepromUpdater != null) {
                cleanupCallback = new StepActionCallback(eepromRepo.CleanUp);
            } else if (updaterHolder.FlashUpdater != null) {
                cleanupCallback = new StepActionCallback(flashRepo.CleanUp);
            } else if (updaterHolder.NVMUpdater != null) {
                cleanupCallback = new StepActionCallback(nvmRepo.CleanUp);
            } else {
                throw new NoUpdaterSelectedException();
            }

            return new UpdateStep(stepType,
                GetStepActionList(stepType),
                cleanupCallback,
                isCheckpoint,
                numberedTitle,
                textForUser,
                sectionTitle,
                isStepCritical,
                hasToClearLog,
                isFallThrough);
        }


        /**
         * Creates a list of Callback objects which are the concrete methods doing the required actions there
         * The order of the sub step Callbacks is relevant for calling them in correct order
         * 
         * @param step The StepEnum to determine the content action that should be represented for this step
         * @return The list of all sub actions for this step
         */
        private List<StepActionCallback> GetStepActionList(EUpdateStep step) {
            // Each call builds new repositories over the current updaters, and the returned
            // callbacks belong to these instances. The add order is the run order, and every
            // non-empty sequence ends with a CleanUp. The local nvmRepo hides the field of the
            // same name inside this method.
            List<StepActionCallback> actionList = new List<StepActionCallback>();
            StepActionRepository swRepo = new StepActionRepository(logger, updaterHolder.SoftwareUpdater);
            StepActionRepository eeRepo = new StepActionRepository(logger, updaterHolder.EepromUpdater);
            StepActionRepository fRepo = new StepActionRepository(logger, updaterHolder.FlashUpdater);
            StepActionRepository nvmRepo = new StepActionRepository(logger, updaterHolder.NVMUpdater);

            switch (step) {
                case EUpdateStep.SW_UPDATEVERIFY:
                    actionList.Add(swRepo.Init);
                    actionList.Add(swRepo.WriteMemory);
                    actionList.Add(swRepo.VerifyMemory);
                    actionList.Add(swRepo.CleanUp);
                    break;
                case EUpdateStep.EEPROM_COMPAT:
                    // For a software-only run, the check first confirms that no remapping is
                    // needed and never backs up memory. For other types, a backup runs when
                    // BackupMode is set. This tests updateProcedure.UpdateType, whereas the list
                    // choice used updaterHolder.UpdateType.
                    if (updateProcedure.UpdateType == E_UpdateType.SW_Only) {
                        actionList.Add(eeRepo.CheckNoRemappingNeeded);
                    }
                    actionList.Add(eeRepo.PrepareCommunication);
                    actionList.Add(eeRepo.Init);
                    actionList.Add(eeRepo.PrepareWrite);
                    // The compatibility test is omitted in custom mode or when noComp is set. The
                    // same rule gates it in the update steps below.
                    if (!CustomModeVars.active && !CustomModeVars.noComp) {
                        actionList.Add(eeRepo.CheckCompatibility);
                    }
                    if (GlobalObjects.BackupMode && updateProcedure.UpdateType != E_UpdateType.SW_Only) // IMP: if BackupMode is false then No EEprom Backup activity will happen
                        actionList.Add(eeRepo.BackupMemory);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                case EUpdateStep.EEPROM_INITVERIFY:
                    actionList.Add(eeRepo.Init);
                    actionList.Add(eeRepo.PrepareVerify);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                case EUpdateStep.EEPROM_VERIFY:
                    actionList.Add(eeRepo.PrepareCommunication);
                    actionList.Add(eeRepo.Init);
                    // Final verify steps call setVerifyOnly before VerifyMemory. The intermediate
                    // INITVERIFY steps call PrepareVerify instead.
                    actionList.Add(eeRepo.setVerifyOnly);
                    actionList.Add(eeRepo.VerifyMemory);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                case EUpdateStep.EEPROM_DETECTPOWER:
                    actionList.Add(eeRepo.Init);
                    actionList.Add(eeRepo.CheckReadCable);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                // Combined write order: compatibility check, restore of both memories when
                // BackupMode is set, decision whether flash must be written, EEPROM write
                // preparation, optional initialisation and write. Then the flash data is backed
                // up, erased and written, and only the EEPROM repository's CleanUp is called.
                case EUpdateStep.EEPROM_FLASH_UPDATE:
                    actionList.Add(eeRepo.PrepareCommunication);
                    actionList.Add(eeRepo.Init);
                    if (!CustomModeVars.active && !CustomModeVars.noComp) {
                        actionList.Add(eeRepo.CheckCompatibility);
                    }
                    if (GlobalObjects.BackupMode) {
                        actionList.Add(eeRepo.RestoreMemory);
                        actionList.Add(fRepo.RestoreMemory);
                    }
                    actionList.Add(fRepo.CheckIfFlashIsToBeWritten);
                    actionList.Add(eeRepo.PrepareWrite);
                    if (GlobalObjects.eepromInitialization) {
                        actionList.Add(eeRepo.InitMemory);
                    }
                    actionList.Add(eeRepo.WriteMemoryWithoutDelay);
                    actionList.Add(fRepo.BackupData);
                    actionList.Add(fRepo.FlashErase);
                    actionList.Add(fRepo.WriteMemory);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                case EUpdateStep.EEPROM_FLASH_VERIFY:
                    actionList.Add(eeRepo.PrepareCommunication);
                    actionList.Add(eeRepo.Init);
                    actionList.Add(eeRepo.setVerifyOnly);
                    actionList.Add(eeRepo.VerifyMemory);
                    actionList.Add(fRepo.VerifyMemory);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                case EUpdateStep.EEPROM_UPDATE:
                    actionList.Add(eeRepo.PrepareCommunication);
                    actionList.Add(eeRepo.Init);
                    if (!CustomModeVars.active && !CustomModeVars.noComp) {
                        actionList.Add(eeRepo.CheckCompatibility);
                    }
                    if (GlobalObjects.BackupMode) {
                        actionList.Add(eeRepo.RestoreMemory);
                    }
                    
                    actionList.Add(eeRepo.PrepareWrite);
                    // When initialisation is on, the memory is initialised and PrepareWrite runs a
                    // second time before WriteMemory.
                    if (GlobalObjects.eepromInitialization) {
                        actionList.Add(eeRepo.InitMemory);
                        actionList.Add(eeRepo.PrepareWrite);
                    }
                    actionList.Add(eeRepo.WriteMemory);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                case EUpdateStep.EEPROM_DOWNLOAD:
                    actionList.Add(eeRepo.PrepareCommunication);
                    actionList.Add(eeRepo.Init);
                    actionList.Add(eeRepo.PrepareDownload);
                    actionList.Add(eeRepo.DownloadData);
                    actionList.Add(eeRepo.CleanUp);
                    break;

                case EUpdateStep.FLASH_DETECTPOWER:
                    actionList.Add(fRepo.Init);
                    actionList.Add(fRepo.CheckReadCable);
                    actionList.Add(fRepo.CleanUp);
                    break;

                case EUpdateStep.FLASH_ERASE:
                    actionList.Add(fRepo.Init);
                    actionList.Add(fRepo.CheckIfFlashIsToBeWritten);
                    actionList.Add(fRepo.FlashErase);
                    actionList.Add(fRepo.CleanUp);
                    break;

                case EUpdateStep.FLASH_DOWNLOAD:
                    actionList.Add(fRepo.Init);
                    actionList.Add(fRepo.DownloadData);
                    actionList.Add(fRepo.CleanUp);
                    break;

                case EUpdateStep.FLASH_UPDATE:
                    // Flash order: restore when BackupMode is set, decide whether to write, back
                    // up data, erase, then prepare and write. The erase always precedes the write.
                    actionList.Add(fRepo.PrepareCommunication);
                    actionList.Add(fRepo.Init);
                    if (GlobalObjects.BackupMode) {
                        actionList.Add(fRepo.RestoreMemory);
                    }
                    actionList.Add(fRepo.CheckIfFlashIsToBeWritten);
                    actionList.Add(fRepo.BackupData);
                    actionList.Add(fRepo.FlashErase);
                    actionList.Add(fRepo.PrepareWrite);
                    actionList.Add(fRepo.WriteMemory);
                    actionList.Add(fRepo.CleanUp);

                    break;

                case EUpdateStep.FLASH_INITVERIFY:
                    actionList.Add(fRepo.Init);
                    actionList.Add(fRepo.PrepareVerify);
                    actionList.Add(fRepo.CleanUp);
                    break;

                case EUpdateStep.FLASH_VERIFY:
                    actionList.Add(fRepo.PrepareCommunication);
                    actionList.Add(fRepo.Init);
                    actionList.Add(fRepo.setVerifyOnly);
                    actionList.Add(fRepo.VerifyMemory);
                    actionList.Add(fRepo.CleanUp);
                    break;

                case EUpdateStep.NVM_UPDATE:
                    // Same pattern as EEPROM_UPDATE on the NVM updater, gated by nvmInitialization
                    // instead of eepromInitialization.
                    actionList.Add(nvmRepo.PrepareCommunication);
                    actionList.Add(nvmRepo.Init);
                    if (!CustomModeVars.active && !CustomModeVars.noComp) {
                        actionList.Add(nvmRepo.CheckCompatibility);
                    }
                    if (GlobalObjects.BackupMode) {
                        actionList.Add(nvmRepo.RestoreMemory);
                    }
                    actionList.Add(nvmRepo.PrepareWrite);
                    if (GlobalObjects.nvmInitialization) { 
                        actionList.Add(nvmRepo.InitMemory);
                        actionList.Add(nvmRepo.PrepareWrite);
                    }
                    actionList.Add(nvmRepo.WriteMemory);
                    actionList.Add(nvmRepo.CleanUp);
                    break;

                case EUpdateStep.NVM_DOWNLOAD:
                    actionList.Add(nvmRepo.PrepareCommunication);
                    actionList.Add(nvmRepo.Init);
                    actionList.Add(nvmRepo.PrepareDownload);
                    actionList.Add(nvmRepo.DownloadData);
                    actionList.Add(nvmRepo.CleanUp);
                    break;

                case EUpdateStep.NVM_COMPAT:
                    // Mirrors EEPROM_COMPAT on the NVM updater, except that no PrepareWrite runs
                    // before the compatibility test.
                    if (updateProcedure.UpdateType == E_UpdateType.SW_Only) {
                        actionList.Add(nvmRepo.CheckNoRemappingNeeded);
                    }
                    actionList.Add(nvmRepo.PrepareCommunication);
                    actionList.Add(nvmRepo.Init);
                    if (!CustomModeVars.active && !CustomModeVars.noComp) {
                        actionList.Add(nvmRepo.CheckCompatibility);
                    }
                    if (GlobalObjects.BackupMode && updateProcedure.UpdateType != E_UpdateType.SW_Only) // IMP: if BackupMode is false then No NVM Backup activity will happen
                        actionList.Add(nvmRepo.BackupMemory);
                    actionList.Add(nvmRepo.CleanUp);
                    break;

                case EUpdateStep.NVM_DETECTPOWER:
                    actionList.Add(nvmRepo.Init);
                    actionList.Add(nvmRepo.CheckReadCable);
                    actionList.Add(nvmRepo.CleanUp);
                    break;

                case EUpdateStep.NVM_VERIFY:
                    actionList.Add(nvmRepo.PrepareCommunication);
                    actionList.Add(nvmRepo.Init);
                    actionList.Add(nvmRepo.setVerifyOnly);
                    actionList.Add(nvmRepo.VerifyMemory);
                    actionList.Add(nvmRepo.CleanUp);
                    break;

                case EUpdateStep.NVM_INITVERIFY:
                    // The NVM intermediate verify step carries no actions, unlike the EEPROM and
                    // flash ones.
                    break;

                case EUpdateStep.USER_INFO:
                    //the Callback List can be empty, as there is nothing to do in this step. 
                    //The step is only there for giving an info step on the GUI which is not necessary bound to a Action
                    break;

                case EUpdateStep.USER_INTERV:
                    //the Callback List can be empty, as there is nothing to do in this step. 
                    //The step is only there for giving an Condition-is-met-Message which waits for a user intervention step on the GUI which is not necessary bound to a Action
                    break;

                default:
                    // Any step type without a case here throws. A new EUpdateStep value therefore
                    // needs a case here before CreateUpdateStep can build it.
                    throw new ArgumentOutOfRangeException(nameof(step));
            }
            return actionList;
        }

        /**
         * Provides the textual message for every update step 
         * @param textType : The text Type as a parameter to create the right Text for showing in the GUI
         * @return: The user info text with the textType evaluated text as a value
         */
        private String GetUserInfoText(E_UserTextType textType) {
            // Text types without a case return this empty string.
            String userText = "";
            string ledText = "";
            switch (textType) {
                case E_UserTextType.AttentionMessage:
                    userText = Strings.GUI_AttentionMessage;
                    break;

                case E_UserTextType.EEPROMUpdate_Startup:
                    ledText = "";
                    // LedLocation must be non-null. An empty value leaves out the LED sentence;
                    // otherwise the location is formatted into it and passed as the second
                    // argument after the connections text.
                    if (updateProcedure.LedLocation.Length > 0)
                        ledText = string.Format(Strings.GUI_StartUpdateTextBlock_LEDBlinking, updateProcedure.LedLocation);
                    userText = string.Format(Strings.GUI_StartEEPROMUpdateTextBlock, updateProcedure.EepromProgrammingConnections, ledText);
                    break;

                case E_UserTextType.EEPROMUpdate_Intermediate:
                    userText = Strings.GUI_IntermediateEEPROMUpdateTextBlock;
                    break;

                case E_UserTextType.EEPROMUpdate_UIIntermediate:
                    userText = Strings.GUI_IntermediateEEPROMUpdateTextBlock;
                    break;

                case E_UserTextType.FLASHUpdate_Startup:
                    ledText = "";
                    if (updateProcedure.LedLocation.Length > 0)
                        ledText = string.Format(Strings.GUI_StartUpdateTextBlock_LEDBlinking, updateProcedure.LedLocation);
                    // The flash start text uses the EEPROM programming connections as its first
                    // argument, as the EEPROM and NVM texts do.
                    userText = string.Format(Strings.GUI_StartFLASHUpdateTextBlock, updateProcedure.EepromProgrammingConnections, ledText);
                    break;

                case E_UserTextType.FLASHUpdate_Intermediate:
                    userText = Strings.GUI_IntermediateFLASHUpdateTextBlock;
                    break;

                case E_UserTextType.FLASHUpdate_UIIntermediate:
                    userText = Strings.GUI_IntermediateFLASHUpdateTextBlock;
                    break;

                case E_UserTextType.EEPROMFLASHUpdate_UIIntermediate:
                    userText = Strings.GUI_IntermediateEEPROMFLASHUpdateTextBlock;
                    break;

                case E_UserTextType.SoftwareUpdate_Startup:
                    ledText = "";
                    if (updateProcedure.LedLocation.Length > 0)
                        ledText = string.Format(Strings.GUI_StartUpdateTextBlock_LEDNotBlinking, updateProcedure.LedLocation);
                    userText = string.Format(Strings.GUI_StartSWUpdateTextBlock, updateProcedure.UnitProgrammingConnections, ledText);
                    break;

                case E_UserTextType.UpdateFinish:
                    userText = Strings.GUI_FinishUpdateTextBlock;
                    break;
                case E_UserTextType.NVMUpdate_Startup:
                    ledText = "";
                    if (updateProcedure.LedLocation.Length > 0)
                        ledText = string.Format(Strings.GUI_StartUpdateTextBlock_LEDBlinking, updateProcedure.LedLocation);
                    userText = string.Format(Strings.GUI_StartNVMUpdateTextBlock, updateProcedure.EepromProgrammingConnections, ledText);
                    break;
                case E_UserTextType.NVMUpdate_UIIntermediate:
                    userText = Strings.GUI_IntermediateNVMUpdateTextBlock;
                    break;
            }

            return userText;
        }

        /**
         * Specific handling of 'no data written' case, i.e., marking all upcoming steps as skipped
         * 
         * @param listToProcess               List of steps to process
         * @param NoDataWrittenStartingIndex Index of current step (where we stopped)
         */
        public void HandleNoDataWritten(ref ObservableCollection<UpdateStep> listToProcess, int NoDataWrittenStartingIndex) {
            // The first pass marks steps Skipped from the given index up to the first EEPROM,
            // flash or EEPROM-and-flash verify step, and stops on it. If no such step exists, the
            // index ends at Count. NVM_VERIFY is not one of these types. The index is a by-value
            // parameter, so the caller's value is not changed.
            for (; NoDataWrittenStartingIndex < listToProcess.Count; NoDataWrittenStartingIndex++) {
                if ((listToProcess[NoDataWrittenStartingIndex].UpdateStepType == EUpdateStep.EEPROM_VERIFY) || (listToProcess[NoDataWrittenStartingIndex].UpdateStepType == EUpdateStep.FLASH_VERIFY) || (listToProcess[NoDataWrittenStartingIndex].UpdateStepType == EUpdateStep.EEPROM_FLASH_VERIFY))
                    break;

                listToProcess[NoDataWrittenStartingIndex].Status = UpdateStep.UpdateStepStatus.Skipped;
            }

            // When no verify step was found the index equals Count, and the loops below do
            // nothing.
            int lastVerifyIndex = NoDataWrittenStartingIndex;

            // Finds the last verify step after the first one. For verify steps at 6 and 9,
            // lastVerifyIndex ends at 9; with only one verify step it stays at 6.
            for (int i = NoDataWrittenStartingIndex + 1; i < listToProcess.Count; i++) {
                if ((listToProcess[i].UpdateStepType == EUpdateStep.EEPROM_VERIFY) || (listToProcess[i].UpdateStepType == EUpdateStep.FLASH_VERIFY) || listToProcess[i].UpdateStepType == EUpdateStep.EEPROM_FLASH_VERIFY) {
                    lastVerifyIndex = i;
                }
            }

            // Skips everything from the first verify step up to, but not including, the last one,
            // including the intermediate steps between two verify passes.
            for (int i = NoDataWrittenStartingIndex; i < lastVerifyIndex; i++) {
                listToProcess[i].Status = UpdateStep.UpdateStepStatus.Skipped;
            }

            // Example: start 3, verify steps at 6 and 9, eleven steps. Steps 3 to 5 are skipped in
            // the first pass, 6 to 8 in the loop above and 9 below, while step 10 keeps its
            // status.
            NoDataWrittenStartingIndex = lastVerifyIndex;

            // Handle eeprom verify:
            if (NoDataWrittenStartingIndex < listToProcess.Count)
                listToProcess[NoDataWrittenStartingIndex].Status = UpdateStep.UpdateStepStatus.Skipped;
        }


        /// <summary>
        /// Names the step sequences CreateListOfUpdateStep can build; each value has its own case
        /// in that switch.
        /// </summary>
        public enum E_StepList {
            EEPROM_DOWNLOAD, //EEPROM DOWNLOAD
            EEPROM_UPDATE, //EEPROM UPDATE
            FLASH_UPDATE, //FLASH UPDATE
            FLASH_DOWNLOAD, //FLASH DOWNLOAD
            EEPROM_FLASH_DOWNLOAD, //EEPROM FLASH DOWNLOAD
            FLASH_ERASE, //FLASH ERASE
            PGG_SW_UPDATE, //PGG SW UPDATE
            PGG_EEPROM_UPDATE, //PGG EEPROM UPDATE
            PGG_EEPROM_POWEROFFON_UPDATE, //PGG EEPROM POWEROFFON UPDATE
            PGG_SW_EEPROM_UPDATE, //PGG SW EEPROM UPDATE
            PGG_SW_EEPROM_POWEROFFON_UPDATE, //PGG SW EEPROM POWEROFFON UPDATE
            SW_PGG_EEPROM_UPDATE, //SW PGG EEPROM UPDATE
            SW_PGG_EEPROM_POWEROFFON_UPDATE, //SW PGG EEPROM POWEROFFON UPDATE
            SW_UPDATE, //SW UPDATE
            SW_EEPROM_UPDATE, //SW EEPROM UPDATE
            SW_EEPROM_FLASH_UPDATE, //SW EEPROM FLASH UPDATE
            SW_FLASH_UPDATE, //SW FLASH UPDATE
            EEPROM_FLASH_UPDATE, //EEPROM FLASH UPDATE
            NVM_UPDATE, // NVM UPDATE
            SW_NVM_UPDATE, // SW NVM UPDATE
            NVM_DOWNLOAD
        };

        /// <summary>
        /// Selects a text in GetUserInfoText. The Intermediate and UIIntermediate variants of
        /// EEPROM and of flash return the same string.
        /// </summary>
        public enum E_UserTextType {
            AttentionMessage,
            EEPROMUpdate_Startup,
            EEPROMUpdate_Intermediate,
            EEPROMUpdate_UIIntermediate,
            FLASHUpdate_Startup,
            FLASHUpdate_Intermediate,
            FLASHUpdate_UIIntermediate,
            NVMUpdate_Startup,
            NVMUpdate_UIIntermediate,
            EEPROMFLASHUpdate_UIIntermediate,
            SoftwareUpdate_Startup,
            UpdateFinish
        };
    }
}
