/*
 * Holds the four updaters and the update type given to the constructor, together with mode choices
 * that callers set later. The updater references can be set only at construction. Null mode values
 * mean that no mode has been chosen. ChosenFlashBank stores nothing itself: it passes the bank to
 * FlashUpdater, and the value is lost when there is no flash updater.
 */
using DataProtocol;
using System;
using UpdaterFacade.Model;
using UpdaterFacade.Updater;

namespace UpdaterFacade.Updater {
    public class UpdaterHolder {

        public IUpdaterEeprom EepromUpdater { get; private set; }

        public IUpdaterSoftware SoftwareUpdater { get; private set; }

        public IUpdaterFlash FlashUpdater { get; private set; }

        public IUpdaterNVM NVMUpdater { get; private set; }

        public EepromMode? ChosenEepromMode { get; set; }
        public FlashMode? ChosenFlashMode { get; set; }
        /// <summary>
        /// Write-only; reading the bank back requires FlashUpdater.FlashBank.
        /// </summary>
        public FlashBank ChosenFlashBank { set {
                if (FlashUpdater != null) {
                    FlashUpdater.FlashBank = value;
                }
            } }
        public Boolean FallThroughDisabled { get; set; }
        public E_UpdateType UpdateType { get; set; }
        public NVMMode? ChosenNVMMode { get; set; }

        /// <summary>
        /// Null updaters are accepted without any check; callers must test each property before
        /// using it.
        /// </summary>
        public UpdaterHolder(IUpdaterSoftware softwareUpdater, IUpdaterEeprom eepromUpdater, IUpdaterFlash flashUpdater, IUpdaterNVM nvmUpdater, E_UpdateType updateType) {
            this.SoftwareUpdater = softwareUpdater;
            this.EepromUpdater = eepromUpdater;
            this.FlashUpdater = flashUpdater;
            this.NVMUpdater = nvmUpdater;
            this.UpdateType = updateType;
        }
    }
}
