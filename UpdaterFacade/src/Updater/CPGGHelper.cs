using DataProtocol;
using DataProtocol.Protocol.ProtocolInterface;

namespace UpdaterFacade.Updater
{
    /// <summary>
    /// Opens the link to a PGG12B068 board for both PGG updaters: the port settings, the wake-up
    /// break, then the U command that agrees the baud rate.
    /// </summary>
    public static class CPGGHelper
    {
        /// <summary>
        /// Attempts of the U command at each baud rate before the next lower one is tried.
        /// </summary>
        private const int UCommandAttempts = 10;

        public static E_RESULT PGGSetUpCommunication(object updater, IProtocolPGG12B068 protocol, Logger logger)
        {
            if (protocol.Init() != E_RESULT.OK)
            {
                logger.Log(updater, "UPPGG_ProtocolInitFailed", E_DEBUG_LEVEL.INFO);
                return E_RESULT.FALSE;
            }
            if (protocol.WriteBreakCommand() != E_RESULT.OK || protocol.WriteUCommand(UCommandAttempts) != E_RESULT.OK)
            {
                logger.Log(updater, "UPPGG_UCommandFailed", E_DEBUG_LEVEL.INFO);
                logger.Log(updater, "UPPGG_RetryConnectionToBoard", E_DEBUG_LEVEL.INFO);
                return E_RESULT.FALSE;
            }
            return E_RESULT.OK;
        }
    }
}
