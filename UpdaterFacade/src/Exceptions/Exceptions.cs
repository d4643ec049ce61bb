/*
 * Defines the exception types the updater raises. Most derive from DUAException and only pass a
 * message and an optional inner exception on to it. AbortException and DUATimeOutException derive
 * from Exception directly and carry the IUpdater involved. Their constructors call that updater's
 * CleanUp, so cleanup runs when the exception object is created, before it is thrown or caught.
 */
using DataProtocol;
using DataProtocol.Exceptions;
using System;
using UpdaterFacade;
using UpdaterFacade.Updater;


namespace UpdaterFacade.Exceptions
{

    public class DUAPowerDelayException : DUAException
    {

        public DUAPowerDelayException() { }

        public DUAPowerDelayException(string msg) : base(msg) { }

        public DUAPowerDelayException(string msg, Exception innerException) : base(msg, innerException) { }

    }

    public class DUAComparisonException : DUAException
    {
        public DUAComparisonException() : base() { }
        public DUAComparisonException(string msg) : base(msg) { }
        public DUAComparisonException(string msg, Exception innerException) : base(msg, innerException) { }

    }

    public class ParseFileException : DUAException
    {
        /// <summary>
        /// The one-argument constructor stores the name without passing it to the base as a
        /// message. The two-argument constructor also uses the name as the message.
        /// </summary>
        public string FileName { get; private set; }

        public ParseFileException(string fileName)
        {
            this.FileName = fileName;
        }

        public ParseFileException(string fileName, Exception innerException)
            : base(fileName, innerException)
        {
            this.FileName = fileName;
        }

        /// <summary>
        /// FileName stays null here.
        /// </summary>
        public ParseFileException() { }

    }


    public class AbortException : Exception
    {

        /// <summary>
        /// The one-argument constructor sets this to FALSE; the other stores the given result.
        /// </summary>
        public E_RESULT rsltVal { get; set; }

        public IUpdater updater { get; set; }

        /// <summary>
        /// Merely creating this exception runs updater.CleanUp(), even if it is never thrown. A
        /// null updater skips the cleanup.
        /// </summary>
        public AbortException(IUpdater updater)
        {
            this.rsltVal = E_RESULT.FALSE;
            this.updater = updater;
            if (updater != null)
            {
                updater.CleanUp();
            }
        }

        public AbortException(IUpdater updater, E_RESULT result)
        {
            this.rsltVal = result;
            this.updater = updater;
            if (updater != null)
            {
                updater.CleanUp();
            }
        }

    }

    public class DUATimeOutException : Exception
    {

        /// <summary>
        /// This constructor never sets rsltVal, so it holds the enum's zero value unless assigned
        /// afterwards.
        /// </summary>
        public E_RESULT rsltVal { get; set; }

        public IUpdater updater { get; set; }

        /// <summary>
        /// Like AbortException, creating this runs CleanUp on a non-null updater.
        /// </summary>
        public DUATimeOutException(IUpdater updater, string msg)
            : base(msg)
        {
            this.updater = updater;
            if (updater != null)
            {
                updater.CleanUp();
            }
        }


    }


    public class DBInitException : DUAException
    {
        public DBInitException() : base() { }
        public DBInitException(string msg) : base(msg) { }
        public DBInitException(string msg, Exception innerException) : base(msg, innerException) { }

    }



    public class NoUpdaterSelectedException : DUAException
    {
        public NoUpdaterSelectedException() : base() { }
        public NoUpdaterSelectedException(string msg) : base(msg) { }
    }

    /// <summary>
    /// As an AbortException, it runs the same CleanUp when created and is caught by any catch
    /// clause for AbortException.
    /// </summary>
    public class NoSWUpdateNeededException : AbortException
    {
        public NoSWUpdateNeededException(IUpdater updater) : base(updater) { }
        public NoSWUpdateNeededException(IUpdater updater, E_RESULT result) : base(updater, result) { }
    }

    public class ProcedureNotExistsException : DUAException
    {
        public ProcedureNotExistsException() : base() { }
        public ProcedureNotExistsException(string msg) : base(msg) { }
        public ProcedureNotExistsException(string msg, Exception innerException) : base(msg, innerException) { }
    }


    public class ModeIncorrectException : DUAException
    {
        public ModeIncorrectException() : base() { }
        public ModeIncorrectException(string msg) : base(msg) { }
        public ModeIncorrectException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    public class EEPProtocolIncorrectException : DUAException
    {
        public EEPProtocolIncorrectException() : base() { }
        public EEPProtocolIncorrectException(string msg) : base(msg) { }
        public EEPProtocolIncorrectException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    public class CPUIncorrectException : DUAException
    {
        public CPUIncorrectException() : base() { }
        public CPUIncorrectException(string msg) : base(msg) { }
        public CPUIncorrectException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    public class FlashBankIncorrectException : DUAException
    {
        public FlashBankIncorrectException() : base() { }
        public FlashBankIncorrectException(string msg) : base(msg) { }
        public FlashBankIncorrectException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    public class FlashWithConfiguratorProtocolException : DUAException
    {
        public FlashWithConfiguratorProtocolException() : base() { }
        public FlashWithConfiguratorProtocolException(string msg) : base(msg) { }
        public FlashWithConfiguratorProtocolException(string msg, Exception innerException) : base(msg, innerException) { }
    }

}
