/*
 * Base exception type for the library, with constructors that only forward a message and an
 * optional inner exception to System.Exception.
 */
using System;

namespace DataProtocol.Exceptions
{
    public class DUAException : System.Exception
    {
        public DUAException()
        {
        }

        public DUAException(string msg)
            : base(msg)
        {
        }

        public DUAException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
