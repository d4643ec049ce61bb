/*
 * Implements the driver hooks for a device reached through IProtocolPGG12B068; opening, closing,
 * write preparation and end of write do nothing. Communication setup sends an O command whose
 * reply sets PageSize, and the E, W and S commands are each resent while the device answers BUSY.
 * Blank checking and reading are not supported, so WriteUpdate always compares checksums first and
 * erases before writing. The checksum is a 32-bit sum of all data bytes.
 */
using System;
using System.Linq;
using DataProtocol;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol.ProtocolInterface;

namespace UpdaterFacade.Updater
{
    public class CUpdaterSoftwarePGG12B068 : CUpdaterSoftware
    {
        public const string ExclusionFilter = "PGG_Firmware";
        private IProtocolPGG12B068 protocol;

        public CUpdaterSoftwarePGG12B068(IProtocolPGG12B068 protocol, DataProtocol.Updater.IMemoryMap memoryMap,
            Logger Logger, CParsedData data)
            : base(memoryMap, Logger, data)
        {
            this.protocol = protocol;
        }

        protected override void DriverOpen(Mode mode)
        {
        }

        protected override bool DriverCheckBlank()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// After the shared setup helper, the O command is sent at the first page's start, and the
        /// N it returns becomes PageSize, which every later MemoryMap needs. A failure throws, and
        /// Init reports it as FALSE.
        /// </summary>
        protected override void DriverSetupCommunication()
        {
            CPGGHelper.PGGSetUpCommunication(this, protocol, Logger);

            UInt16 N;
            if (protocol.WriteOCommand(MemoryMap.GetPages().First().Start, out N, Mode.Write) !=
                E_RESULT.OK)
            {
                Logger.Log(this, "UPPGG_OCommandFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAException("WriteOCommand did not succeed.");
            }

            PageSize = N;
        }

        protected override void DriverErase()
        {
            // Resent with no retry limit while the device reports BUSY; the range runs from the
            // first listed page's Start to the last one's End.
            E_COMMAND_RESULT commRes;
            do
            {
                commRes = protocol.WriteECommand(MemoryMap.GetPages().First().Start, MemoryMap.GetPages().Last().End);
            } while (commRes == E_COMMAND_RESULT.BUSY);

            if (commRes != E_COMMAND_RESULT.OK)
            {
                Logger.Log(this, "UPPGG_ECommandFailed", E_DEBUG_LEVEL.INFO);
                throw new DUAException("WriteECommand failed.");
            }
        }

        protected override void DriverPrepareWrite()
        {
        }

        protected override void DriverEndWrite()
        {
        }

        protected override void DriverWrite(Page page)
        {
            W_COMMAND_RESULT commRes;
            do
            {
                // The page's SerialNumber, cast to 16 bits, identifies the page to the device, not
                // its address.
                commRes = protocol.WriteWCommand((UInt16) page.SerialNumber, page.Data.ToArray());
            } while (commRes == W_COMMAND_RESULT.BUSY);

            if (commRes != W_COMMAND_RESULT.OK)
            {
                Logger.Log(this, "UPGG_WCommandFailed", page.Start.ToString("X6"), E_DEBUG_LEVEL.INFO);
                throw new DUAException("WriteWCommand did not succeed.");
            }
        }

        protected override void InitChecksum(out object checksum)
        {
            checksum = (UInt32) 0;
        }

        protected override void UpdateChecksum(Page p, ref object currentChecksum)
        {
            // The sum wraps modulo 2^32; bytes FF, FF and 02 add up to 0x1FF + 0x02 = 0x201.
            UInt32 localChecksum = (UInt32) currentChecksum;
            foreach (byte b in p.Data)
            {
                localChecksum += b;
            }

            currentChecksum = localChecksum;
        }

        protected override bool DriverVerify(object checksum)
        {
            S_COMMAND_RESULT commRes;
            UInt32 cs = (UInt32) checksum;

            do
            {
                commRes = protocol.WriteSCommand(MemoryMap.GetPages().First().Start, MemoryMap.GetPages().Last().End,
                    cs);
            } while (commRes == S_COMMAND_RESULT.BUSY);

            // Only OK and MISMATCH are answers; any other result throws, which
            // CheckIfSWUpdateSkipped turns into a write and VerifyUpdate into the read-back path.
            switch (commRes)
            {
                case S_COMMAND_RESULT.OK:
                    return true;
                case S_COMMAND_RESULT.MISMATCH:
                    Logger.Log(this, "UPPGG_ChecksumMismatch", E_DEBUG_LEVEL.INFO);
                    return false;
            }

            Logger.Log(this, "UPGG_SCommandFailed", E_DEBUG_LEVEL.INFO);
            throw new DUAException("!S command failed.");
        }

        /// <summary>
        /// If VerifyUpdate falls back to reading, this NotSupportedException leaves VerifyUpdate
        /// after its finally block has closed the driver.
        /// </summary>
        protected override byte[] DriverRead(uint startAddress)
        {
            throw new NotSupportedException();
        }

        protected override void DriverTearDownCommunication()
        {
            // Sends C command
            if (protocol.WriteCCommand() != C_COMMAND_RESULT.OK)
            {
                // A failed C command is only logged, so protocol cleanup still runs; a cleanup
                // failure throws, and CleanUp reports it as FALSE.
                Logger.Log(this, "UPPGG_CCommandFailed", E_DEBUG_LEVEL.INFO);
            }

            if (protocol.Cleanup() != E_RESULT.OK)
            {
                Logger.Log(this, "UPPGG_ProtocolCleanupFailed");
                throw new DUAException("Cleanup on the protocol did not succeed.");
            }
        }

        protected override void DriverClose()
        {
        }
    }
}
