/*
 * Implements the EEPROM driver steps over a single-byte protocol interface. Every open reports a
 * block size of one, writes send the first byte of each block, and reads fetch one byte at
 * NextReadAddress and then advance it. Aliveness is judged by whether the unit answers an info
 * read, trying the extended read first. Protocol failures reported as FALSE are raised as
 * exceptions, which the base class's catch blocks turn into FALSE results.
 */
using DataProtocol.Exceptions;
using Protocol = DataProtocol.Protocol.ProtocolInterface;
using System.Threading;
using System;
using System.Linq;
using DataProtocol.Parser;
using UpdaterFacade.Resource;
using UpdaterFacade.Model;
using DataProtocol;

namespace UpdaterFacade.Updater
{
    /*
     * Updater Class for SRM21 cable driven communication via protocol instance
     * Overrides all necessary Drive and Hardware specific functions
     */

    public class CUpdaterEepromOutdoor : CUpdaterEeprom
    {

        protected Protocol.IProtocolRamMonitorShiga Protocol { get; set; }
        protected const int readWriteSize = 1; // defines protocol command readEeprom
        /// <summary>
        /// Address of the next DriverRead; DriverOpen sets it, and each successful read advances
        /// it.
        /// </summary>
        protected uint NextReadAddress { get; set; }
        private const int maxWritingRetry = 5;
        private const int writingRetryDelay = 5;
        private const int initDelay = 40 * 1000;
        /// <summary>
        /// Milliseconds, so the base class waits 15 s with a 15-step countdown after a successful
        /// write.
        /// </summary>
        private const int writeDelay = 15 * 1000;
        /// <summary>
        /// Maximum number of completion polls in DriverInitMemory.
        /// </summary>
        private const int initTimeout = 30;

        public CUpdaterEepromOutdoor(Protocol.IProtocolRamMonitorShiga _Protocol, Logger _Logger, CParsedData data, Resource.IResource writer = null) :
            base(_Logger, CUpdaterEeprom.logInterval, data, writer)
        {
            Protocol = _Protocol;
            // Passing logInterval as isAliveInterval makes WaitForAliveStatus probe about once a
            // second; an EnforceOnDelay of 10 s turns on the on-state hold in the base power
            // steps.
            EnforceOnDelay = enforcePowerCycleDelay;
            WriteDelay = writeDelay;
            InitDelay = initDelay;
        }

        protected override E_RESULT DriverSetupCommunication()
        {
            // Only FALSE throws; Init catches the exception and returns FALSE.
            E_RESULT result=Protocol.ProtocolInit();
            if (result == E_RESULT.FALSE) { throw new DataProtocol.Exceptions.DUAException("ProtocolInit failed"); }
            return result;
        }

        protected override void DriverTearDownCommunication()
        {
            // The thrown failure is caught and logged by CleanUp.
            if (Protocol.CleanUp() == E_RESULT.FALSE) { throw new DataProtocol.Exceptions.DUAException("Protocol cleanup failed"); }
        }

        /// <summary>
        /// Sends only the first byte of the block, matching the block size of one returned by
        /// DriverOpen; a failed write is logged and raised as DriverWriteException, ending
        /// WriteUpdate with FALSE.
        /// </summary>
        protected override void DriverWrite(Block dataBlock)
        {
            //Write data to Input buffer and to EEPROM
            if (Protocol.ProtocolEEpromWrite(dataBlock.StartAddress, dataBlock.Data.First()) != E_RESULT.OK) { logger.Log(this, "UPERM_WriteFailed", dataBlock.StartAddress.ToString("X6"), E_DEBUG_LEVEL.INFO); throw new DriverWriteException("Could not write EEPROM value at address " + dataBlock.StartAddress.ToString()); }
        }

        protected override Byte[] DriverRead()
        {
            try
            {
                Byte[] data = Protocol.ProtocolEEPROMRead(NextReadAddress);
                // Consecutive reads without a new open return consecutive addresses; the address
                // is not advanced when the read throws.
                NextReadAddress = NextReadAddress + 1;
                return data;
            }
            catch (DataProtocol.Exceptions.DUASpecialValueException e)
            {
                // Special values are logged and rethrown so the base methods can count them as
                // mismatches or store them as markers.
                logger.Log(this, "UPE_ReadSpecialValue", e.Message, "0x" + NextReadAddress.ToString("X6"), E_DEBUG_LEVEL.INFO); throw e;
            }
            catch (System.Exception e)
            {
                logger.Log(this, "UPERM_ReadFailed", NextReadAddress.ToString("X6"), E_DEBUG_LEVEL.INFO);
                // Any other read failure is wrapped together with its cause.
                throw new DriverWriteException("Could not read EEPROM value at address " + NextReadAddress.ToString(), e);
            }
        }

        protected override int DriverOpen(uint address, Mode mode)
        {
            // Nothing is sent to the device; opening only sets the address for DriverRead.
            NextReadAddress = address;
            // The protocol transfers one byte per command
            // To indicate this, we return readWriteSize here
            return readWriteSize;
        }

        /// <summary>
        /// Nothing to release, since DriverOpen holds no device state.
        /// </summary>
        protected override void DriverClose()
        {
        }

        protected override void DriverInitMemory()
        {
            // The init command is sent first; a FALSE reply throws before any polling.
            if (Protocol.ProtocolEEPROMWriteInitCommand() == E_RESULT.FALSE) { throw new DataProtocol.Exceptions.DUAException("Initializing EEPROM failed"); }

            logger.Log(this, "UPE_WaitInitEepromComplete", E_DEBUG_LEVEL.INFO);

            int intWaitCounter = 0;
            bool blStatus = false;
           
            //Wait until eeprom init is ready
            do
            {
                // Polls about once a second. After 30 polls without completion the initialization
                // fails.
                blStatus = Protocol.ProtocolInitCompleteCommand();
                Thread.Sleep(CUpdaterEeprom.logInterval);
                logger.Log(this, ".", false);
                intWaitCounter++;
            }
            while (!blStatus && (intWaitCounter < initTimeout));
            // The check comes after the loop because the last poll may have succeeded.
            if (!blStatus) { throw new DataProtocol.Exceptions.DUAException("Initializing EEPROM did not complete"); }
        }

        protected override E_RESULT ReadInfo(ref ushort readInfoData)
        {
            return Protocol.ReadInfo(ref readInfoData);
        }

        protected override E_RESULT ReadInfoExt(ref uint readInfoData)
        {
            return Protocol.ReadInfoExt(ref readInfoData);
        }
        /// <summary>
        /// Any answer to an info read counts as alive; an exception from the extended read falls
        /// back to the standard read, and an exception there counts as not alive.
        /// </summary>
        protected override bool IsAlive()
        {
            ushort result = 0;
            uint readInfoDataExt = 0;

            try
            {
                //Try first to read extended unit info information
                if (Protocol.ReadInfoExt(ref readInfoDataExt) == E_RESULT.OK)
                {
                    return true;
                }
                //if above failes, try normal unit info information
                return (Protocol.ReadInfo(ref result) == E_RESULT.OK);
            }
            catch
            {
                try
                {
                    return (Protocol.ReadInfo(ref result) == E_RESULT.OK);
                }
                catch { return false; }
            }
        }

        protected override E_RESULT GetSWVersion(out Byte[] Data)
        {
            return Protocol.ReadSWVersion( out Data);
        }
    }
}
