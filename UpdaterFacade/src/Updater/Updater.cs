using DataProtocol;
using DataProtocol.Updater;
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UpdaterFacade.Helper;
using UpdaterFacade.Resource;
using DP = DataProtocol.Updater;

namespace UpdaterFacade.Updater
{
    /// <summary>
    /// Shared sequence for every updater: Init, WriteUpdate, VerifyUpdate, then CleanUp after the
    /// task sequence ends.
    /// </summary>
    public interface IUpdater
    {
        /// <summary>
        /// Initialize updater task sequence
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT Init();

        /// <summary>
        /// Write update to memory.
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT WriteUpdate(bool withDelay = true);

        /// <summary>
        /// Verify update in memory.
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT VerifyUpdate();

        /// <summary>
        /// Clean up updater after task sequence has ended
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT CleanUp();
    }


    /// <summary>
    /// Software (firmware) updater: the base sequence alone.
    /// </summary>
    public interface IUpdaterSoftware : IUpdater
    {
    }

    /// <summary>
    /// EEPROM updater adds preparation, backup, compatibility and download steps around the base
    /// sequence.
    /// </summary>
    public interface IUpdaterEeprom : IUpdater
    {
        /// <summary>
        /// Integrated group of sub-methods for communication to ECU
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareCommunication();

        /// <summary>
        /// Integrated group of sub-methods for writing update
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareWrite();

        /// <summary>
        /// Integrated group of sub-methods for verifying update
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareVerify();

        /// <summary>
        /// Integrated group of sub-methods for downloading data
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareDownload();

        /// <summary>
        /// Initialize memory sequence
        /// </summary>
        /// <returns></returns>
        E_RESULT InitMemory();

        /// <summary>
        /// Detect read cable during memory initialization
        /// </summary>
        /// <returns></returns>
        E_RESULT DetectReadCable();

        /// <summary>
        /// Backup server data to eeprom file
        /// </summary>
        /// <returns></returns>
        E_RESULT BackupMemory();

        /// <summary>
        /// Check compatibility of software and server data
        /// </summary>
        /// <returns></returns>
        E_RESULT CheckCompatibility();

        /// <summary>
        /// Download data from eeprom to file
        /// </summary>
        /// <returns></returns>
        E_RESULT DownloadData();

        /// <summary>
        /// Gives access to the buffer the updater uses for its data.
        /// </summary>
        SmartBuffer GetSmartBuffer();

        /// <summary>
        /// Returns the read bytes through Data; the result code tells whether they are valid.
        /// </summary>
        E_RESULT ReadSWVersion(out byte[] Data);
    }


    /// <summary>
    /// Flash updater; FlashBank selects the bank the operations act on and can be changed between
    /// calls.
    /// </summary>
    public interface IUpdaterFlash : IUpdater
    {
        FlashBank FlashBank
        {
            get;
            set;
        }


        /// <summary>
        /// Integrated group of sub-methods for communication to DP
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareCommunication();

        /// <summary>
        /// Integrated group of sub-methods for writing update
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareWrite();

        /// <summary>
        /// Integrated group of sub-methods for verifying update
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareVerify();

        /// <summary>
        /// Integrated group of sub-methods for downloading data
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareDownload();

        /// <summary>
        /// Erase the DP Memory
        /// </summary>
        /// <returns></returns>
        E_RESULT FlashErase();

        /// <summary>
        /// Download data from flash to file
        /// </summary>
        /// <returns></returns>
        E_RESULT DownloadData();

        /// <summary>
        /// Backup all relevant memory data
        /// </summary>
        /// <returns></returns>
        E_RESULT BackupData();

        /// <summary>
        /// Detect read cable during memory initialization
        /// </summary>
        /// <returns></returns>
        E_RESULT DetectReadCable();
    }

    /// <summary>
    /// NVM updater has the same set of steps as the EEPROM updater.
    /// </summary>
    public interface IUpdaterNVM : IUpdater
    {
        /// <summary>
        /// Integrated group of sub-methods for communication to ECU
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareCommunication();

        /// <summary>
        /// Integrated group of sub-methods for writing update
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareWrite();

        /// <summary>
        /// Integrated group of sub-methods for verifying update
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareVerify();

        /// <summary>
        /// Integrated group of sub-methods for downloading data
        /// </summary>
        /// <returns>returns final result</returns>
        E_RESULT PrepareDownload();

        /// <summary>
        /// Initialize memory sequence
        /// </summary>
        /// <returns></returns>
        E_RESULT InitMemory();

        /// <summary>
        /// Detect read cable during memory initialization
        /// </summary>
        /// <returns></returns>
        E_RESULT DetectReadCable();

        /// <summary>
        /// Backup server data to NVM file
        /// </summary>
        /// <returns></returns>
        E_RESULT BackupMemory();

        /// <summary>
        /// Check compatibility of software and server data
        /// </summary>
        /// <returns></returns>
        E_RESULT CheckCompatibility();

        /// <summary>
        /// Download data from NVM to file
        /// </summary>
        /// <returns></returns>
        E_RESULT DownloadData();

        SmartBuffer GetSmartBuffer();

        E_RESULT ReadSWVersion(out byte[] Data);
    }
}
