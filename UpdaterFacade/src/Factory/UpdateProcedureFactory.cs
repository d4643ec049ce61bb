/*
 * Builds an UpdaterHolder with up to four updaters, for software, EEPROM, flash and NVM, from an
 * UpdateProcedure. The memory images are parsed either from files on disk or from records read
 * through GlobalObjects.dbReader. The four load methods share one pattern: clear
 * GlobalObjects.powerOffOn, take one communication object from GlobalObjects.comObjectSelector,
 * pick the kinds to build from the update type or from caller paths and flags, fill each
 * CParsedData with address and verify lists, then hand it to CreateUpdater. CreateUpdater switches
 * on the protocol type to pair an updater class with its protocol class. GetParser and
 * GetParserType map the same protocol type to the parser and data format used to read the image.
 */
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Logger;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Resource;
using DataProtocol.Updater;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using UpdaterFacade.Exceptions;
using UpdaterFacade.Model;
using UpdaterFacade.Parser;
using UpdaterFacade.Resource;
using UpdaterFacade.Updater;
using Strings = DataProtocol.Resource.Strings;

namespace UpdaterFacade.Factory
{
    

    /// <summary>
    /// Has no fields. The state it reads and writes is global (GlobalObjects.dbReader,
    /// comObjectSelector and powerOffOn), so each call works with whatever those hold at that
    /// moment.
    /// </summary>
    public class UpdateProcedureFactory
    {
        /// <summary>
        /// Does nothing, and with no instance state one factory can be reused across loads.
        /// </summary>
        public UpdateProcedureFactory()
        {

        }


        /// <summary>
        /// Parses images from the given paths for the kinds that the procedure's update type names,
        /// then calls CreateUpdater once per kind with that kind's protocol, whether or not the
        /// kind was parsed. When a kind's verify list is read, a missing verify file throws
        /// FileNotFoundException. A read error in the verify file is rethrown as ParseFileException
        /// tagged with that verify file's E_ExceptionFiles name. flashBank chooses both the flash
        /// address list and the bank set on the flash updater.
        /// </summary>
        public UpdaterHolder loadProcedureDataFromFiles(UpdateProcedure procedure, Logger logger,
              string FirmwareData = null,
              string eepromFilePath = null, string verifyFilePath = null,
              string flashFilePath = null, string verifyFlashFilePath = null, string nvmFilePath = null, string verifyNVMFilePath = null,
              FlashBank flashBank = FlashBank.None)
        {
            // All four are assigned from CreateUpdater below, and a slot ends up null only when
            // its protocol is None.
            IUpdaterSoftware UpdaterSoftware = null;
            IUpdaterEeprom UpdaterEeprom = null;
            IUpdaterFlash UpdaterFlash = null;
            IUpdaterNVM UpdaterNVM = null;


            // Cleared for each load; only a PGG12B068_EEPROM_REBOOT updater built below sets it.
            GlobalObjects.powerOffOn = false;
            // This single communication object is handed to every protocol and updater built in
            // this call, so they all share it.
            ICommunication comm = GlobalObjects.comObjectSelector.getCommObject(logger);
            // Each stays null unless its kind is parsed, and CreateUpdater then receives null
            // data.
            CParsedData parsedSoftwareData = null;
            CParsedData parsedEepromData = null;
            CParsedData parsedFlashData = null;
            CParsedData parsedNVMData = null;

            // Software is parsed only for the five types that include SW. For example,
            // EEPROM_FLASH skips this block, so for a non-None SWProtocol the software updater
            // below is still built, but with null data.
            if (procedure.UpdateType == E_UpdateType.SW_Only ||
             procedure.UpdateType == E_UpdateType.SW_EEPROM ||
             procedure.UpdateType == E_UpdateType.SW_EEPROM_FLASH ||
             procedure.UpdateType == E_UpdateType.SW_FLASH ||
             procedure.UpdateType == E_UpdateType.SW_NVM)
            {
                // Load SW SrecordFile
                parsedSoftwareData = GetParsedDataSoftwareFromFile(FirmwareData, procedure.SWProtocol);
            }
            //  This can be null as SW does not need to be updated
            UpdaterSoftware = (IUpdaterSoftware)CreateUpdater(procedure.SWProtocol, comm, logger, parsedSoftwareData, procedure.CPUType, null);


            // EEPROM is parsed for these four types only. A missing or unreadable EEPROM file
            // throws from GetParsedEepromDataFromFile before the verify step is reached.
            if (procedure.UpdateType == E_UpdateType.EEPROM_Only ||
  procedure.UpdateType == E_UpdateType.SW_EEPROM ||
  procedure.UpdateType == E_UpdateType.SW_EEPROM_FLASH ||
  procedure.UpdateType == E_UpdateType.EEPROM_FLASH)
            {
                // Load EEPROM SrecordFile
                parsedEepromData = GetParsedEepromDataFromFile(eepromFilePath, procedure.EEPROMProtocol);

                // A null or empty verify path leaves the not-to-verify list as the parser set it.
                // Any other path must exist.
                if (verifyFilePath != null && verifyFilePath != "")
                {
                    if (File.Exists(verifyFilePath))
                    {
                        try
                        {
                            parsedEepromData.MemoryValuesNotToVerify = GlobalObjects.dbReader.getAddressesNotToVerifyFromExcell(verifyFilePath);
                        }
                        catch (ParseFileException ex)
                        {
                            // Rewraps the reader's failure so the message names the EEPROM verify
                            // file, and passes the original exception along as the second
                            // argument.
                            throw new ParseFileException(E_ExceptionFiles.VERIFY_EEPROM_File.ToString(), ex);
                        }
                    }
                    else
                    {
                        // The second argument of FileNotFoundException is its FileName, which here
                        // is the E_ExceptionFiles name and not the path.
                        throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.VERIFY_EEPROM_File.ToString());
                    }
                }
            }

            //  This can be null as EEPROM does not need to be updated
            UpdaterEeprom = (IUpdaterEeprom)CreateUpdater(procedure.EEPROMProtocol, comm, logger, parsedEepromData, procedure.CPUType, null);
            // Flash applies to the four update types that contain FLASH. When parsing runs, a
            // missing flash file throws FileNotFoundException carrying the FLASH_File name.
            if (
                 procedure.UpdateType == E_UpdateType.SW_EEPROM_FLASH ||
                 procedure.UpdateType == E_UpdateType.FLASH_Only ||
                 procedure.UpdateType == E_UpdateType.SW_FLASH ||
                 procedure.UpdateType == E_UpdateType.EEPROM_FLASH)
            {
                // Only the empty string skips parsing. A null path is passed on to the parser.
                // When parsing is skipped, parsedFlashData stays null and a verify path is not read.
                if (flashFilePath != "")
                {
                    // After parsing, AddressesToBeDownloaded is overwritten with the database list
                    // for procedure.CPUType and flashBank, so whatever the parser put there is
                    // dropped.
                    parsedFlashData = GetParsedFlashDataFromFile(flashFilePath, procedure.FlashProtocol);
                    //if getting file flash from file get this from database.
                    parsedFlashData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllFlashAddressesByCPUAndBank(procedure.CPUType, flashBank);
                }
                if (parsedFlashData != null && verifyFlashFilePath != null && verifyFlashFilePath != "")
                {
                    if (File.Exists(verifyFlashFilePath))
                    {
                        try
                        {
                            parsedFlashData.MemoryValuesNotToVerify = GlobalObjects.dbReader.getAddressesNotToVerifyFromExcell(verifyFlashFilePath);
                        }
                        catch (ParseFileException ex)
                        {
                            throw new ParseFileException(E_ExceptionFiles.VERIFY_FLASH_File.ToString(), ex);
                        }

                    }
                    else
                    {
                        throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.VERIFY_FLASH_File.ToString());
                    }

                }
            }

            //  This can be null as Flash does not need to be updated
            UpdaterFlash = (IUpdaterFlash)CreateUpdater(procedure.FlashProtocol, comm, logger, parsedFlashData, null, null);
            // The updater writes to the bank whose addresses were chosen above.
            if (UpdaterFlash != null)
                UpdaterFlash.FlashBank = flashBank;

            // NVM is parsed only for SW_NVM and NVM_ONLY, and its verify list is read only when
            // parsing produced data.
            if (procedure.UpdateType == E_UpdateType.SW_NVM ||
procedure.UpdateType == E_UpdateType.NVM_ONLY)
            {

                // As with flash, only an empty string skips parsing. A null nvmFilePath is passed
                // on to GetParsedNVMDataFromFile.
                if (nvmFilePath != "")
                {
                    parsedNVMData = GetParsedNVMDataFromFile(nvmFilePath, procedure.NVMProtocol);
                }

                // IsNullOrEmpty treats null and empty alike, which gives the same outcome as the
                // two explicit checks used for EEPROM and flash.
                if (parsedNVMData != null && !string.IsNullOrEmpty(verifyNVMFilePath))
                {
                    if (File.Exists(verifyNVMFilePath))
                    {
                        try
                        {
                            parsedNVMData.MemoryValuesNotToVerify = GlobalObjects.dbReader.getAddressesNotToVerifyFromExcell(verifyNVMFilePath);
                        }
                        catch (ParseFileException ex)
                        {
                            throw new ParseFileException(E_ExceptionFiles.VERIFY_NVM_File.ToString(), ex);
                        }

                    }
                    else
                    {
                        throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.VERIFY_NVM_File.ToString());
                    }
                }
            }

            //  This can be null as NVM does not need to be updated
            UpdaterNVM = (IUpdaterNVM)CreateUpdater(procedure.NVMProtocol, comm, logger, parsedNVMData, null);

            //  Return updating boj with information
            return new UpdaterHolder(UpdaterSoftware, UpdaterEeprom, UpdaterFlash, UpdaterNVM, procedure.UpdateType);
        }

        /// <summary>
        /// The database counterpart of loadProcedureDataFromFiles. Images come from records keyed
        /// by procedure.ProcedureIndex, and currentSoftwareID selects the map ids that are compared
        /// with the procedure's own map ids. For each loaded kind, the parsed data gets an empty
        /// MemoryBackup, MemoryMap and MemoryMapIgnore from the difference and intersect calls on
        /// the two ids, plus the procedure map's compatibility list and not-to-verify addresses.
        /// Only the software updater is created unconditionally. The EEPROM, flash and NVM updaters
        /// are created inside their blocks, so a skipped kind stays null without a call to
        /// CreateUpdater.
        /// </summary>
        public UpdaterHolder loadProcedureDataFromDatabase(UpdateProcedure procedure, Logger logger, string currentSoftwareID)
        {
            IUpdaterEeprom UpdaterEeprom = null;
            IUpdaterFlash UpdaterFlash = null;
            IUpdaterNVM UpdaterNVM = null;

            // Cleared for each load; only a PGG12B068_EEPROM_REBOOT updater built below sets it.
            GlobalObjects.powerOffOn = false;
            ICommunication comm = GlobalObjects.comObjectSelector.getCommObject(logger);

            CParsedData parsedSoftwareData = null;
            CParsedData parsedEepromData = null;
            CParsedData parsedFlashData = null;
            CParsedData parsedNVMData = null;


            // These are the same five SW types as in the file path. The firmware string is read by
            // ProcedureIndex and parsed with the parser for SWProtocol.
            if (procedure.UpdateType == E_UpdateType.SW_Only ||
                procedure.UpdateType == E_UpdateType.SW_EEPROM ||
                procedure.UpdateType == E_UpdateType.SW_FLASH ||
                procedure.UpdateType == E_UpdateType.SW_EEPROM_FLASH ||
                procedure.UpdateType == E_UpdateType.SW_NVM)
            {
                // Load firmware file from Database
                parsedSoftwareData = GetParsedDataSoftwareFromDatabase(procedure.ProcedureIndex, procedure.SWProtocol);
            }
            //  This can be null as SW does not need to be updated
            IUpdaterSoftware UpdaterSoftware = (IUpdaterSoftware)CreateUpdater(procedure.SWProtocol, comm, logger, parsedSoftwareData, procedure.CPUType, null);

            // Here EEPROM is loaded for every update type except the NVM ones, including SW_Only
            // and FLASH_Only, when the procedure has an EEPROM protocol. This is wider than the
            // file-based path, which loads it only for the EEPROM types.
            if (procedure.UpdateType != E_UpdateType.SW_NVM &&
                procedure.UpdateType != E_UpdateType.NVM_ONLY &&
                procedure.EEPROMProtocol != EProtocolType.None
                )
            {
                // Load EEPROM file from Database
                parsedEepromData = GetParsedEepromDataFromDatabase(procedure.ProcedureIndex, procedure.EEPROMProtocol);

                // Both map ids are read first. The difference and intersect calls below take them
                // in the same order, software id first and procedure id second.
                string eepromMapIdFromSoftwareID = GlobalObjects.dbReader.getEepromMapIDFromSoftwareID(currentSoftwareID);
                string eepromMapIdFromProcedureKey = GlobalObjects.dbReader.getEepromMapIDFromProcedureKey(procedure.ProcedureIndex);

                // Replaces whatever backup list the parser set with an empty one for this load.
                parsedEepromData.MemoryBackup = new List<SettingNode>();

                // MemoryMap and MemoryMapIgnore come from the same pair of ids through
                // getMemoryMapListDifference and getMemoryMapListIntersect. The compatibility
                // values and not-to-verify addresses use only the procedure's map id.
                parsedEepromData.MemoryMap = GlobalObjects.dbReader.getMemoryMapListDifference(eepromMapIdFromSoftwareID, eepromMapIdFromProcedureKey, EDataMode.Eeprom);
                parsedEepromData.MemoryMapIgnore = GlobalObjects.dbReader.getMemoryMapListIntersect(eepromMapIdFromSoftwareID, eepromMapIdFromProcedureKey, EDataMode.Eeprom);
                parsedEepromData.CompatibilityValues = GlobalObjects.dbReader.getCompatibilityList(eepromMapIdFromProcedureKey, EDataMode.Eeprom);
                parsedEepromData.MemoryValuesNotToVerify = GlobalObjects.dbReader.getAddressesNotToVerify(eepromMapIdFromProcedureKey, EDataMode.Eeprom);

                // Created only inside this block, so for SW_NVM, NVM_ONLY or an EEPROM protocol of
                // None the EEPROM slot stays null.
                UpdaterEeprom = (IUpdaterEeprom)CreateUpdater(procedure.EEPROMProtocol, comm, logger, parsedEepromData, procedure.CPUType, null);
            }
            // The flash bank comes from the database per procedure. In the file-based path it is
            // the bank the caller gives.
            if (procedure.UpdateType == E_UpdateType.FLASH_Only ||
                procedure.UpdateType == E_UpdateType.SW_FLASH ||
                procedure.UpdateType == E_UpdateType.EEPROM_FLASH ||
                procedure.UpdateType == E_UpdateType.SW_EEPROM_FLASH)
            {

                // Throws DUAException unless FlashProtocol maps to the FLASH format. The address
                // list is then replaced with the procedure's own list, not one chosen by CPU and
                // bank.
                parsedFlashData = GetParsedFlashDataFileFromDatabase(procedure.ProcedureIndex, procedure.FlashProtocol);
                parsedFlashData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllFlashAddressesByProcedureKey(procedure.ProcedureIndex); ;

                string flashMapIdFromSoftwareID = GlobalObjects.dbReader.getFlashMapIDFromSoftwareID(currentSoftwareID);
                string flashMapIdFromProcedureKey = GlobalObjects.dbReader.getFlashMapIDFromProcedureKey(procedure.ProcedureIndex);
                parsedFlashData.MemoryBackup = new List<SettingNode>();

                parsedFlashData.MemoryMap = GlobalObjects.dbReader.getMemoryMapListDifference(flashMapIdFromSoftwareID, flashMapIdFromProcedureKey, EDataMode.Flash);
                parsedFlashData.MemoryMapIgnore = GlobalObjects.dbReader.getMemoryMapListIntersect(flashMapIdFromSoftwareID, flashMapIdFromProcedureKey, EDataMode.Flash);
                parsedFlashData.CompatibilityValues = GlobalObjects.dbReader.getCompatibilityList(flashMapIdFromProcedureKey, EDataMode.Flash);
                parsedFlashData.MemoryValuesNotToVerify = GlobalObjects.dbReader.getAddressesNotToVerify(flashMapIdFromProcedureKey, EDataMode.Flash);

                // Unlike the file path, CPUType is passed here. The protocol must be Flash to
                // reach this line, because only Flash maps to the FLASH format, and that case of
                // CreateUpdater does not read CPU.
                UpdaterFlash = (IUpdaterFlash)CreateUpdater(procedure.FlashProtocol, comm, logger, parsedFlashData, procedure.CPUType, null);
                if (UpdaterFlash != null)
                    UpdaterFlash.FlashBank = GlobalObjects.dbReader.getFlashBankFromProcedureKey(procedure.ProcedureIndex);
            }

            //checking if the file is from database and if SW/NVM or NVM procedure choosen
            if (procedure.UpdateType == E_UpdateType.NVM_ONLY ||
                procedure.UpdateType == E_UpdateType.SW_NVM)
            {
                // Accepts any NVMProtocol that maps to DAT. The same parsing steps and map
                // enrichment as for EEPROM follow, keyed on the NVM map ids.
                parsedNVMData = GetParsedNVMDataFileFromDatabase(procedure.ProcedureIndex, procedure.NVMProtocol);
                string nvmMapIdFromSoftwareID = GlobalObjects.dbReader.getNVMMapIDFromSoftwareID(currentSoftwareID);
                string nvmMapIdFromProcedureKey = GlobalObjects.dbReader.getNVMMapIDFromProcedureKey(procedure.ProcedureIndex);

                parsedNVMData.MemoryBackup = new List<SettingNode>();
                parsedNVMData.MemoryMap = GlobalObjects.dbReader.getMemoryMapListDifference(nvmMapIdFromSoftwareID, nvmMapIdFromProcedureKey, EDataMode.NVM);
                parsedNVMData.MemoryMapIgnore = GlobalObjects.dbReader.getMemoryMapListIntersect(nvmMapIdFromSoftwareID, nvmMapIdFromProcedureKey, EDataMode.NVM);
                parsedNVMData.CompatibilityValues = GlobalObjects.dbReader.getCompatibilityList(nvmMapIdFromProcedureKey, EDataMode.NVM);
                parsedNVMData.MemoryValuesNotToVerify = GlobalObjects.dbReader.getAddressesNotToVerify(nvmMapIdFromProcedureKey, EDataMode.NVM);

                UpdaterNVM = (IUpdaterNVM)CreateUpdater(procedure.NVMProtocol, comm, logger, parsedNVMData, procedure.CPUType, null);
            }
            //  Return updating boj with information
            return new UpdaterHolder(UpdaterSoftware, UpdaterEeprom, UpdaterFlash, UpdaterNVM, procedure.UpdateType);
        }

        /// <summary>
        /// Builds updaters whose address lists and verification maps come from verify workbooks and
        /// whose writer is a CExcell on the matching output path. There is never a software
        /// updater. A kind is built only when its verify file exists, its bit (0x02 EEPROM, 0x04
        /// flash, 0x08 NVM) is ORed into flag, and flag is cast to E_UpdateType for the holder. For
        /// example, with the EEPROM and NVM verify files present and a blank flash path, flag is
        /// 0x02 | 0x08 = 0x0A.
        /// </summary>
        public UpdaterHolder loadProcedureForDownloadFromFiles(UpdateProcedure procedure, Logger logger,
            string verifyFilePath, string outputFilePath
            , string verifyFlashFilePath, string outputFlashFilePath
            , string verifyNVMFilePath, string outputNVMFilePath)
        {
            // All three paths are checked before anything is built. A blank path means that kind
            // is skipped, while a non-blank path that does not exist throws.
            if (!File.Exists(verifyFilePath) && !string.IsNullOrWhiteSpace(verifyFilePath))
            {
                throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.VERIFY_EEPROM_File.ToString());

            }
            if (!File.Exists(verifyFlashFilePath) && !string.IsNullOrWhiteSpace(verifyFlashFilePath))
            {
                throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.VERIFY_FLASH_File.ToString());

            }
            if (!File.Exists(verifyNVMFilePath) && !string.IsNullOrWhiteSpace(verifyNVMFilePath))
            {
                throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.VERIFY_NVM_File.ToString());

            }

            IUpdaterEeprom UpdaterEeprom = null;
            IUpdaterFlash UpdaterFlash = null;
            IUpdaterNVM UpdaterNVM = null;

            // Cleared for each load; only a PGG12B068_EEPROM_REBOOT updater built below sets it.
            GlobalObjects.powerOffOn = false;
            ICommunication comm = GlobalObjects.comObjectSelector.getCommObject(logger);
            int flag = 0;
            CParsedData parsedEepromData = new CParsedData(null);
            // File.Exists returns false for null or blank paths, so this test alone decides
            // whether the kind is built. If all three are blank, flag stays 0 and the holder has
            // no updaters.
            if (File.Exists(verifyFilePath))
            {
                flag = flag | 0x02;
                try
                {
                    //for eeprom
                    parsedEepromData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllEEPROMAddressesFromVerifyExcelFile(verifyFilePath);
                    // Both lists come from the same workbook, and a ParseFileException from either
                    // is rewrapped with the EEPROM verify name.
                    parsedEepromData.VerificationMaps = GlobalObjects.dbReader.GetEEpromVerificationMapFromVerifyExcelFile(verifyFilePath);
                }
                catch (ParseFileException ex)
                {
                    throw new ParseFileException(E_ExceptionFiles.VERIFY_EEPROM_File.ToString(), ex);
                }
                // Arguments are evaluated before the call, so GetParserType runs first. It throws
                // DUAException for a protocol it does not map, such as Renesas_RX_66T, before any
                // updater or output CExcell exists.
                UpdaterEeprom = (IUpdaterEeprom)CreateUpdater(procedure.EEPROMProtocol, comm, logger, parsedEepromData, procedure.CPUType, new CExcell(outputFilePath, logger, GetParserType(procedure.EEPROMProtocol)));
            }


            CParsedData parsedFlashData = new CParsedData(null);
            if (File.Exists(verifyFlashFilePath))
            {
                flag = flag | 0x04;
                try
                {
                    // for FLashing
                    parsedFlashData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllFlashAddressesFromVerifyExcelFile(verifyFlashFilePath);
                    parsedFlashData.VerificationMaps = GlobalObjects.dbReader.GetFlashVerificationMapFromVerifyExcelFile(verifyFlashFilePath);
                }
                catch (ParseFileException ex)
                {
                    throw new ParseFileException(E_ExceptionFiles.VERIFY_FLASH_File.ToString(), ex);
                }
                // Follows the same pattern as EEPROM with the flash paths. The output CExcell's
                // format follows FlashProtocol.
                UpdaterFlash = (IUpdaterFlash)CreateUpdater(procedure.FlashProtocol, comm, logger, parsedFlashData, procedure.CPUType, new CExcell(outputFlashFilePath, logger, GetParserType(procedure.FlashProtocol)));
            }

            CParsedData parsedNVMData = new CParsedData(null);
            if (File.Exists(verifyNVMFilePath))
            {
                flag = flag | 0x08;
                try
                {
                    // for NVM
                    parsedNVMData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllNVMAddressesFromVerifyExcelFile(verifyNVMFilePath);
                    parsedNVMData.VerificationMaps = GlobalObjects.dbReader.GetNVMVerificationMapFromVerifyExcelFile(verifyNVMFilePath);
                }
                catch (ParseFileException ex)
                {
                    throw new ParseFileException(E_ExceptionFiles.VERIFY_NVM_File.ToString(), ex);
                }
                UpdaterNVM = (IUpdaterNVM)CreateUpdater(procedure.NVMProtocol, comm, logger, parsedNVMData, procedure.CPUType, new CExcell(outputNVMFilePath, logger, GetParserType(procedure.NVMProtocol)));
            }
            //  Return updating boj with information
            return new UpdaterHolder(null, UpdaterEeprom, UpdaterFlash, UpdaterNVM, (E_UpdateType)flag);
        }

        /// <summary>
        /// The database counterpart of loadProcedureForDownloadFromFiles. The caller's booleans
        /// choose the kinds, and the address lists and verification maps are read by currentSWID
        /// rather than by procedure. The procedure supplies only the protocols and CPUType. The
        /// flag bits match the file variant, so isEEPROM and isFLASH alone give 0x02 | 0x04 = 0x06.
        /// </summary>
        public UpdaterHolder loadProcedureForDownloadFromDatabase(UpdateProcedure procedure, Logger logger, string currentSWID, string outputFilePath, bool isEEPROM,
            string outputFlashFilePath
            , bool isFLASH
            , string outputNVMFilePath
            , bool isNVM
            )
        {
            // Every argument check runs before powerOffOn is cleared or a communication object is
            // taken. The single & evaluates both sides, which gives the same result as && because
            // neither side has side effects.
            if (string.IsNullOrWhiteSpace(outputFilePath) & isEEPROM)
            {
                throw new DUAException(StringFormatter.GetFormattedString(Strings.GUI_NotAValidFileName));
            }
            if (string.IsNullOrWhiteSpace(outputFlashFilePath) & isFLASH)
            {
                throw new DUAException(StringFormatter.GetFormattedString(Strings.GUI_NotAValidFileName));
            }
            if (string.IsNullOrWhiteSpace(outputNVMFilePath) & isNVM)
            {
                throw new DUAException(StringFormatter.GetFormattedString(Strings.GUI_NotAValidFileName));
            }
            // At least one kind must be chosen. With all three false the call throws, whereas the
            // file variant returns a holder with flag 0.
            if (!isEEPROM && !isFLASH && !isNVM)
            {
                throw new DUAException(StringFormatter.GetFormattedString(Strings.GUI_NotAValidFileName));
            }

            IUpdaterEeprom UpdaterEeprom = null;
            IUpdaterFlash UpdaterFlash = null;
            IUpdaterNVM UpdaterNVM = null;

            // Cleared for each load; only a PGG12B068_EEPROM_REBOOT updater built below sets it.
            GlobalObjects.powerOffOn = false;
            ICommunication comm = GlobalObjects.comObjectSelector.getCommObject(logger);
            int flag = 0;

            if (isEEPROM)
            {
                flag = flag | 0x02;
                // Load Eeprom file from Database
                CParsedData parsedEepromData = new CParsedData(null);
                // Both lists for each kind are keyed by currentSWID, not by ProcedureIndex.
                parsedEepromData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllEepromAddressesFromSoftwareID(currentSWID);
                parsedEepromData.VerificationMaps = GlobalObjects.dbReader.GetEEpromVerificationMapFromDatabase(currentSWID);

                UpdaterEeprom = (IUpdaterEeprom)CreateUpdater(procedure.EEPROMProtocol, comm, logger, parsedEepromData, procedure.CPUType, new CExcell(outputFilePath, logger, GetParserType(procedure.EEPROMProtocol)));
            }

            if (isFLASH)
            {
                flag = flag | 0x04;
                // Load Flash file from Database
                CParsedData parsedFlashData = new CParsedData(null);
                parsedFlashData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllFlashAddressesFromSoftwareID(currentSWID);
                parsedFlashData.VerificationMaps = GlobalObjects.dbReader.GetFlashVerificationMapFromDatabase(currentSWID);
                UpdaterFlash = (IUpdaterFlash)CreateUpdater(procedure.FlashProtocol, comm, logger, parsedFlashData, procedure.CPUType, new CExcell(outputFlashFilePath, logger, GetParserType(procedure.FlashProtocol)));
            }
            if (isNVM)
            {
                flag = flag | 0x08;
                // Load NVM file from Database
                CParsedData parsedNVMData = new CParsedData(null);
                parsedNVMData.AddressesToBeDownloaded = GlobalObjects.dbReader.getAllNVMAddressesFromSoftwareID(currentSWID);
                parsedNVMData.VerificationMaps = GlobalObjects.dbReader.GetNVMVerificationMapFromDatabase(currentSWID);

                UpdaterNVM = (IUpdaterNVM)CreateUpdater(procedure.NVMProtocol, comm, logger, parsedNVMData, procedure.CPUType, new CExcell(outputNVMFilePath, logger, GetParserType(procedure.NVMProtocol)));
            }
            //  Return updating boj with information
            return new UpdaterHolder(null, UpdaterEeprom, UpdaterFlash, UpdaterNVM, (E_UpdateType)flag);
        }


        /// <summary>
        /// Maps a protocol type to a concrete updater wired to a matching protocol object over
        /// commObj. The software cases also query the processor memory map for CPU through the
        /// database, using the updater class's ExclusionFilter, even when data is null. writer is
        /// passed to the EEPROM, flash and NVM updaters but not to the software ones. The method
        /// returns null only for None, and any value without a case throws DUAException.
        /// </summary>
        public IUpdater CreateUpdater(EProtocolType protocolType, ICommunication commObj, Logger logger, CParsedData data, string CPU = null, IResource writer = null)
        {
            IUpdater updater;
            // A fresh NordaviaParameter is made per call. Each RAM-monitor case changes at most
            // two fields and keeps the constructor defaults for the rest.
            NordaviaParameter param = new NordaviaParameter();
            // Set only by the three Renesas_RX cases, each with its own constructor values.
            RenesasRXParameter renesasParameter = null;

            switch (protocolType)
            {
                case EProtocolType.Renesas:
                    updater = new CUpdaterRenesasM16(
                   new CProtocolRenesasM16(commObj, logger.GetLogger()),
                   new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterRenesasM16.ExclusionFilter)), logger, data);
                    break;
                case EProtocolType.Toshiba:
                    // Toshiba and ToshibaTX03 share CUpdaterToshiba. Only the protocol class and
                    // the remapping offset and page size constants differ.
                    updater = new CUpdaterToshiba(
                         new CProtocolToshiba(commObj, logger.GetLogger()),

                         new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterToshiba.ExclusionFilter)), logger, data, CUpdaterToshiba.ToshibaRemappingOffset, CUpdaterToshiba.ToshibaPageSize);
                    break;

                case EProtocolType.ToshibaTX03:
                    updater = new CUpdaterToshiba(
                         new CProtocolToshibaTX03(commObj, logger.GetLogger()),

                         new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterToshiba.ExclusionFilter)), logger, data, CUpdaterToshiba.ToshibaTX03RemappingOffset, CUpdaterToshiba.ToshibaTX03PageSize);
                    break;
                case EProtocolType.PGG12B068_APP:
                    // Uses the PGG12B068 protocol with the FIRMWARE data object code. The two
                    // PGG12B068 EEPROM cases use the same protocol class with the EEPROM code.
                    updater = new CUpdaterSoftwarePGG12B068(new CProtocolPGG12B068(commObj, logger.GetLogger(), DATA_OBJECT_CODE.FIRMWARE, TARGET.MAIN_REMOTE_CONTROLLER), new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterSoftwarePGG12B068.ExclusionFilter)), logger, data);
                    break;

                case EProtocolType.EEpromIndoor_UCMD:
                    // The five indoor and UI EEPROM cases build the same updater and differ only
                    // in the param fields they set. UCMD sets UCommand suspend, Type2 keeps the
                    // defaults, MiniVRV sets AddrMultBy2, ACMD sets ShortACommand, and UIType1
                    // sets LongACommand plus Read16Byte.
                    param.SuspendSW = SuspendSWVariant.UCommand;
                    updater = new CUpdaterEepromRamMonitor(new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), logger, data, param, writer);
                    break;
                case EProtocolType.EEpromIndoorType2:
                    updater = new CUpdaterEepromRamMonitor(new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), logger, data, param, writer);
                    break;
                case EProtocolType.EEpromMiniVRV:
                    param.AddressModifier = AddressModifierVariant.AddrMultBy2;
                    updater = new CUpdaterEepromRamMonitor(new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), logger, data, param, writer);
                    break;
                case EProtocolType.EEpromIndoor_ACMD:
                    param.SuspendSW = SuspendSWVariant.ShortACommand;
                    updater = new CUpdaterEepromRamMonitor(new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), logger, data, param, writer);
                    break;
                case EProtocolType.EEpromUIType1:
                    // for 11T type DC,typeD,Type E
                    param.SuspendSW = SuspendSWVariant.LongACommand;
                    param.ReadCommand = ReadCommandVariant.Read16Byte;
                    updater = new CUpdaterEepromRamMonitor(new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), logger, data, param, writer);
                    break;

                case EProtocolType.EEpromOutdoor:
                    // EEpromOutdoor uses the CProtocolRamMonitorShiga protocol and takes no
                    // NordaviaParameter.
                    updater = new CUpdaterEepromOutdoor(new CProtocolRamMonitorShiga(commObj, logger.GetLogger()), logger, data, writer);
                    break;

                case EProtocolType.PGG12B068_EEPROM_REBOOT:
                    // Both PGG12B068 EEPROM updaters get a PGG12B068 protocol, a RAM-monitor
                    // protocol and commObj itself, all over the same communication object.
                    updater = new CUpdaterEepromPGG12B068(new CProtocolPGG12B068(commObj, logger.GetLogger(), DATA_OBJECT_CODE.EEPROM, TARGET.MAIN_REMOTE_CONTROLLER), new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), commObj, logger, data, writer);
                    // Set after the constructor returns, so a throwing constructor leaves the flag
                    // false. This is the only difference from the PGG12B068_EEPROM case below.
                    // Because each load method clears the flag first, after a load it is true only
                    // if that load built this case.
                    GlobalObjects.powerOffOn = true;
                    break;
                case EProtocolType.PGG12B068_EEPROM:
                    updater = new CUpdaterEepromPGG12B068(new CProtocolPGG12B068(commObj, logger.GetLogger(), DATA_OBJECT_CODE.EEPROM, TARGET.MAIN_REMOTE_CONTROLLER), new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), commObj, logger, data, writer);
                    break;

                case EProtocolType.Renesas_SH7046:
                    // Passes a null exclusion filter to getProcessorMemoryMap, unlike the other
                    // memory-map cases.
                    updater = new CUpdaterSoftwareRenesasSH7046(
                        new CProtocolRenesasSH7046(commObj, logger.GetLogger()),
                        new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, null)), logger, data);
                    break;
                case EProtocolType.Renesas_RX_1250_8_4:
                    // The three RX cases differ only in the RenesasRXParameter values, and all use
                    // CUpdaterRenesasRX with the RX exclusion filter.
                    renesasParameter = new RenesasRXParameter("7003", 12.5f, 8, 4);
                    updater = new CUpdaterRenesasRX(
                        new CProtocolRenesasRX(commObj, logger.GetLogger()),
                    new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterRenesasRX.ExclusionFilter)), logger, data, renesasParameter);
                    break;
                case EProtocolType.Renesas_RX_3200_1_1:
                    renesasParameter = new RenesasRXParameter("7808", 32f, 1, 1);
                    updater = new CUpdaterRenesasRX(
                        new CProtocolRenesasRX(commObj, logger.GetLogger()),
                    new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterRenesasRX.ExclusionFilter)), logger, data, renesasParameter);
                    break;

                case EProtocolType.Renesas_RX_634:
                    renesasParameter = new RenesasRXParameter("8c0C", 15.97f, 1, 1);
                    updater = new CUpdaterRenesasRX(
                        new CProtocolRenesasRX(commObj, logger.GetLogger()),
                    new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterRenesasRX.ExclusionFilter)), logger, data, renesasParameter);
                    break;
                case EProtocolType.Renesas_RX_66T:
                    // RX66T has its own updater, protocol and parameter types.
                    updater = new CUpdaterRenesasRX66T(
                        new CProtocolRenesasRX66T(commObj, logger.GetLogger()),
                    new MemoryMap(GlobalObjects.dbReader.getProcessorMemoryMap(CPU, CUpdaterRenesasRX66T.ExclusionFilter)), logger, data, new RenesasRX66TParameter(16, 7.5f, 3.75f));
                    break;

                case EProtocolType.Flash:
                    // The Flash and NVM cases read no memory map, so a null CPU, as the file path
                    // passes, has no effect on them.
                    updater = new CUpdaterFlashRamMonitor(new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), logger, data, writer);
                    break;
                case EProtocolType.NVM:
                    // NVM sets SuspendSW to None explicitly and reads with Read16Byte.
                    param.SuspendSW = SuspendSWVariant.None;
                    param.ReadCommand = ReadCommandVariant.Read16Byte;
                    updater = new CUpdaterNVMRamMonitor(new CProtocolRamMonitorNordavia(commObj, logger.GetLogger()), logger, data, param, writer);
                    break;
                // The load methods rely on this null to leave a holder slot empty.
                case EProtocolType.None:
                    updater = null;
                    break;
                default:
                    // Any other enum value throws, with its name placed in the message.
                    throw new DUAException(StringFormatter.GetFormattedString(Strings.UnknownProtocol, protocolType.ToString()));
            }
            return updater;
        }

        // For Software

        public CParsedData GetParsedDataSoftwareFromFile(string filepath, EProtocolType protocolType)
        {
            // Reads the file as text through CFile. Only NO_SUCH_FILE is turned into an exception
            // here, and other results go on to parsing.
            string data = "";
            CFile file = new CFile(filepath);
            if (file.GetData(out data) == E_RESULT.NO_SUCH_FILE)
            {
                throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.SW_File.ToString());
            }
            // GetParser throws DUAException for protocols that have no parser. For example,
            // Renesas_RX_634 gets CParseMotorola.
            IParser parser = GetParser(protocolType);
            // Any result other than OK becomes a ParseFileException carrying the SW_File name, not
            // the path.
            if (parser.Parse(data, out CParsedData parsedSoftwareData) != E_RESULT.OK)
            {
                throw new ParseFileException(E_ExceptionFiles.SW_File.ToString());
            }
            return parsedSoftwareData;
        }

        /// <summary>
        /// The firmware text comes from the record for procedureIndex. A parse failure throws
        /// ParseFileException with the generic CON_ParseFileError text, not a file kind name.
        /// </summary>
        private CParsedData GetParsedDataSoftwareFromDatabase(int procedureIndex, EProtocolType protocolType)
        {
            string file = "";
            file = GlobalObjects.dbReader.getFirmwareFromProcedureKey(procedureIndex);
            IParser parser = GetParser(protocolType);
            CParsedData parsedSoftwareData;
            if (parser.Parse(file, out parsedSoftwareData) != E_RESULT.OK)
            {
                throw new ParseFileException(Strings.CON_ParseFileError);
            }
            return parsedSoftwareData;
        }

        /// <summary>
        /// GetParserType and GetParser both run before the database read, so a protocol that
        /// GetParserType does not map throws there first. Only the DAT, DUI and EEPROM_OUTDOOR
        /// formats are read. For example, EEpromUIType1 maps to DUI, reads the DUI record and
        /// parses with CParseEEPROM(DUI), while Flash maps to FLASH and throws UnknownParser.
        /// </summary>
        public CParsedData GetParsedEepromDataFromDatabase(int procedureIndex, EProtocolType protocolType)
        {
            CParsedData parsedEepromData;
            string file = "";
            EParserType parserType = GetParserType(protocolType);
            IParser parser = GetParser(protocolType);
            if ((parserType == EParserType.DAT) ||
                (parserType == EParserType.DUI) ||
                (parserType == EParserType.EEPROM_OUTDOOR))
            {
                file = GlobalObjects.dbReader.getEepromFromProcedureKey(procedureIndex, parserType);
            }
            else
            {
                //Error
                throw new DUAException(StringFormatter.GetFormattedString(Strings.UnknownParser, parserType.ToString()));
            }
            if (parser.Parse(file, out parsedEepromData) != E_RESULT.OK)
            {
                throw new ParseFileException(Strings.CON_ParseFileError);
            }
            return parsedEepromData;
        }

        /// <summary>
        /// Accepts only the FLASH format, which GetParserType gives for the Flash protocol alone,
        /// and parses with CParseFlash.
        /// </summary>
        public CParsedData GetParsedFlashDataFileFromDatabase(int procedureIndex, EProtocolType protocolType)
        {
            CParsedData parsedFlashData;
            string file = "";
            EParserType parserType = GetParserType(protocolType);
            IParser parser = GetParser(protocolType);

            if (parserType == EParserType.FLASH)
            {
                file = GlobalObjects.dbReader.getFlashFromProcedureKey(procedureIndex, parserType);
            }
            else
            {
                //Error
                throw new DUAException(StringFormatter.GetFormattedString(Strings.UnknownParser, parserType.ToString()));
            }
            if (parser.Parse(file, out parsedFlashData) != E_RESULT.OK)
            {
                throw new ParseFileException(Strings.CON_ParseFileError);
            }
            return parsedFlashData;
        }

        /// <summary>
        /// Accepts only the DAT format. NVM maps there, but so do the indoor and PGG12B068 EEPROM
        /// protocols, so those pass this check too.
        /// </summary>
        public CParsedData GetParsedNVMDataFileFromDatabase(int procedureIndex, EProtocolType protocolType)
        {
            CParsedData parsedNVMData;

            string file = "";
            EParserType parserType = GetParserType(protocolType);
            IParser parser = GetParser(protocolType);

            if (parserType == EParserType.DAT)
            {

                file = GlobalObjects.dbReader.getNVMFromProcedureKey(procedureIndex, parserType);
            }
            else
            {
                //Error
                throw new DUAException(StringFormatter.GetFormattedString(Strings.UnknownParser, parserType.ToString()));
            }
            if (parser.Parse(file, out parsedNVMData) != E_RESULT.OK)
            {
                throw new ParseFileException(Strings.CON_ParseFileError);
            }
            return parsedNVMData;
        }

        /// <summary>
        /// Chooses the resource by extension. Path.GetExtension keeps the dot and the result is
        /// lowercased after trimming, so "Map.XLSX " gives ".xlsx" and is read through CExcell,
        /// while ".dat" or no extension goes through CFile. A null filepath throws
        /// NullReferenceException at Trim before any file access.
        /// </summary>
        public CParsedData GetParsedEepromDataFromFile(string filepath, EProtocolType protocolType)
        {
            CParsedData parsedEepromData;
            string file = "";

            EParserType parserType = GetParserType(protocolType);
            IParser parser = GetParser(protocolType);

            IResource resource;
            string ext = Path.GetExtension(filepath.Trim()).ToLower();
            if (ext.EndsWith(".xlsx") || ext.EndsWith(".xls"))
            {
                // for Excel file this parserType.EEPROM_OUTDOOR will be ignored
                resource = new CExcell(filepath);
            }
            else
            {
                // for Dat file
                resource = new CFile(filepath);
            }
            // parserType tells the resource which format to return. NO_SUCH_FILE and
            // FILETYPE_NOT_SUPPORTED are the two read results turned into exceptions, and others
            // go on to parsing.
            E_RESULT fileRetrieved = resource.GetData(out file, parserType);
            if (fileRetrieved == E_RESULT.NO_SUCH_FILE)
            {
                throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.EEPROM_File.ToString());
            }
            else if (fileRetrieved == E_RESULT.FILETYPE_NOT_SUPPORTED)
            {
                throw new ParseFileException(E_ExceptionFiles.EEPROM_File.ToString());
            }
            if (parser.Parse(file, out parsedEepromData) != E_RESULT.OK)
            {
                throw new ParseFileException(E_ExceptionFiles.EEPROM_File.ToString());
            }
            return parsedEepromData;
        }

        /// <summary>
        /// Flash files are always opened through CExcell, whatever their extension. Only
        /// NO_SUCH_FILE is checked before parsing.
        /// </summary>
        public CParsedData GetParsedFlashDataFromFile(string filepath, EProtocolType protocolType)
        {
            CParsedData parsedFlashData;
            string file = "";

            EParserType parserType = GetParserType(protocolType);
            IParser parser = GetParser(protocolType);

            IResource resource = new CExcell(filepath);

            E_RESULT fileRetrieved = resource.GetData(out file, parserType);
            if (fileRetrieved == E_RESULT.NO_SUCH_FILE)
            {
                throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.FLASH_File.ToString());
            }
            if (parser.Parse(file, out parsedFlashData) != E_RESULT.OK)
            {
                throw new ParseFileException(E_ExceptionFiles.FLASH_File.ToString());
            }
            return parsedFlashData;
        }

        /// <summary>
        /// Works like the flash reader, with NVM exception names, and always opens the file through
        /// CExcell.
        /// </summary>
        public CParsedData GetParsedNVMDataFromFile(string filepath, EProtocolType protocolType)
        {
            CParsedData parsedNVMData;

            string file = "";

            EParserType parserType = GetParserType(protocolType);
            IParser parser = GetParser(protocolType);

            IResource resource = new CExcell(filepath);

            E_RESULT fileRetrieved = resource.GetData(out file, parserType);
            if (fileRetrieved == E_RESULT.NO_SUCH_FILE)
            {
                    throw new FileNotFoundException(DataProtocol.Resource.Strings.ENG_FileNotFound, E_ExceptionFiles.NVM_File.ToString());
            }
            if (parser.Parse(file, out parsedNVMData) != E_RESULT.OK)
            {
                throw new ParseFileException(E_ExceptionFiles.NVM_File.ToString());
            }
            return parsedNVMData;
        }

        /// <summary>
        /// Maps a protocol to the data format of its images. It is called by the EEPROM, flash and
        /// NVM readers and by both download methods. Renesas_SH7046 and the Renesas_RX protocols
        /// have no case here, so they reach the default and throw, although GetParser accepts them.
        /// </summary>
        private EParserType GetParserType(EProtocolType protocolType)
        {
            EParserType parserType;
            switch (protocolType)
            {
                case EProtocolType.EEpromOutdoor:
                    parserType = EParserType.EEPROM_OUTDOOR;
                    break;
                case EProtocolType.EEpromUIType1:
                    parserType = EParserType.DUI;
                    break;
                case EProtocolType.Toshiba:
                case EProtocolType.ToshibaTX03:
                case EProtocolType.Renesas:
                case EProtocolType.PGG12B068_APP:
                    parserType = EParserType.Motorola;
                    break;
                case EProtocolType.EEpromIndoor_UCMD:
                case EProtocolType.EEpromIndoorType2:
                case EProtocolType.EEpromMiniVRV:
                case EProtocolType.EEpromIndoor_ACMD:
                case EProtocolType.PGG12B068_EEPROM:
                case EProtocolType.PGG12B068_EEPROM_REBOOT:
                case EProtocolType.NVM:
                    parserType = EParserType.DAT;
                    break;
                case EProtocolType.Flash:
                    parserType = EParserType.FLASH;
                    break;
                default:
                    throw new DUAException(StringFormatter.GetFormattedString(Strings.UnknownProtocol, protocolType.ToString()));
            }

            return parserType;
        }
        /// <summary>
        /// Returns a new parser on each call. Every software protocol gets CParseMotorola.
        /// EEpromUIType1 gets CParseEEPROM with DUI, and the indoor, PGG12B068 EEPROM and NVM
        /// protocols get it with DAT. EEpromOutdoor gets CParseEEPROMExcell and Flash gets
        /// CParseFlash. None and any other value throw DUAException.
        /// </summary>
        public IParser GetParser(EProtocolType protocol)
        {
            if (protocol == EProtocolType.Renesas ||
                protocol == EProtocolType.Toshiba ||
                protocol == EProtocolType.ToshibaTX03 ||
                protocol == EProtocolType.PGG12B068_APP ||
                protocol == EProtocolType.Renesas_SH7046 ||
                protocol == EProtocolType.Renesas_RX_1250_8_4 ||
                protocol == EProtocolType.Renesas_RX_3200_1_1 ||
                protocol == EProtocolType.Renesas_RX_634 ||
                protocol == EProtocolType.Renesas_RX_66T)
            {
                return new CParseMotorola();
            }
            if (
                 protocol == EProtocolType.EEpromUIType1)
            {
                return new CParseEEPROM(EParserType.DUI);
            }
            if (
                protocol == EProtocolType.EEpromIndoorType2 ||
                protocol == EProtocolType.EEpromIndoor_UCMD ||
                protocol == EProtocolType.EEpromIndoor_ACMD ||
                protocol == EProtocolType.PGG12B068_EEPROM ||
                protocol == EProtocolType.PGG12B068_EEPROM_REBOOT ||
                protocol == EProtocolType.EEpromMiniVRV ||
                protocol == EProtocolType.NVM)
            {
                return new CParseEEPROM(EParserType.DAT);
            }
            if (
                protocol == EProtocolType.EEpromOutdoor
                )
            {
                return new CParseEEPROMExcell();
            }
            if (protocol == EProtocolType.Flash)
            {
                return new CParseFlash();
            }
            throw new DUAException(StringFormatter.GetFormattedString(Strings.UnknownProtocol, protocol.ToString()));
        }

        
    }

    
}
