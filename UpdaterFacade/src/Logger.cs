/*
 * Every method passes its arguments unchanged to the wrapped CLogger, so output, formatting and
 * level handling all come from that object.
 */
using DataProtocol;

namespace UpdaterFacade
{
    /// <summary>
    /// The facade's logger. It hands every message to one DataProtocol CLogger, which GetLogger
    /// gives to the protocol classes, so that both parts log to the same place.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so each caller of GetLogger keeps
        /// working with the same instance this class uses.
        /// </summary>
        private readonly CLogger logger;

        /// <summary>
        /// The argument is stored as given, and a null here only shows when a later call
        /// dereferences it.
        /// </summary>
        public Logger(CLogger logger)
        {
            this.logger = logger;
        }

        public CLogger GetLogger()
        {
            return logger;
        }

        /// <summary>
        /// Because the CLogger is shared, the callback set here also receives messages the protocol
        /// classes log.
        /// </summary>
        public void setCallback(cbLogMsg callbackFunction)
        {
            logger.setCallback(callbackFunction);
        }

        public void Log(object who, string tag)
        {
            logger.Log(who, tag);
        }

        public void Log(object who, string tag, bool newLine)
        {
            logger.Log(who, tag, newLine);
        }

        public void Log(object who, string tag, E_DEBUG_LEVEL debugLevel)
        {
            logger.Log(who, tag, debugLevel);
        }

        public void Log(object who, string tag, E_DEBUG_LEVEL debugLevel, bool newLine)
        {
            logger.Log(who, tag, debugLevel, newLine);
        }

        public void Log(object who, string tag, string p1)
        {
            logger.Log(who, tag, p1);
        }

        public void Log(object who, string tag, string p1, E_DEBUG_LEVEL debugLevel)
        {
            logger.Log(who, tag, p1, debugLevel);
        }

        public void Log(object who, string tag, string p1, string p2)
        {
            logger.Log(who, tag, p1, p2);
        }

        public void Log(object who, string tag, string p1, string p2, E_DEBUG_LEVEL debugLevel)
        {
            logger.Log(who, tag, p1, p2, debugLevel);
        }
    }
}
