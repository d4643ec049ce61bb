/*
 * Declares the library's specific exceptions, all derived from DUAException so that a single
 * handler can catch every one of them. Response failures form a second level under
 * DUAGetResponseException, so one catch of that type also covers unreadable, unknown, wrongly
 * sized, wrongly addressed and RX66T error responses. The other types derive directly from
 * DUAException. Every class except DUARX66TGetResponseException only forwards the standard empty,
 * message, and message-plus-inner constructors.
 */
using System;
namespace DataProtocol.Exceptions
{
    /// <summary>
    /// Derives directly from DUAException, so a catch of DUAGetResponseException does not cover it.
    /// </summary>
    public class DUASendCommandException : DUAException
    {
        public DUASendCommandException()
            : base()
        {
        }

        public DUASendCommandException(string msg)
            : base(msg)
        {
        }

        public DUASendCommandException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    /// <summary>
    /// The base type for the five response exceptions below. Catch blocks for those subtypes must
    /// come before one for this type.
    /// </summary>
    public class DUAGetResponseException : DUAException
    {
        public DUAGetResponseException()
            : base()
        {
        }

        public DUAGetResponseException(string msg)
            : base(msg)
        {
        }

        public DUAGetResponseException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    /// <summary>
    /// A response subtype, so a handler for DUAGetResponseException or DUAException also catches
    /// it.
    /// </summary>
    public class DUACanNotReadResponseException : DUAGetResponseException
    {
        public DUACanNotReadResponseException()
            : base()
        {
        }

        public DUACanNotReadResponseException(string msg)
            : base(msg)
        {
        }

        public DUACanNotReadResponseException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }

    }

    public class DUAGetUnknownResponseException : DUAGetResponseException
    {
        public DUAGetUnknownResponseException()
            : base()
        {
        }

        public DUAGetUnknownResponseException(string msg)
            : base(msg)
        {
        }

        public DUAGetUnknownResponseException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class DUAIncorrectSizeResponseException : DUAGetResponseException
    {
        public DUAIncorrectSizeResponseException()
            : base()
        {
        }

        public DUAIncorrectSizeResponseException(string msg)
            : base(msg)
        {
        }

        public DUAIncorrectSizeResponseException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }

    }

    /// <summary>
    /// Like the other response subtypes, it keeps only the forwarding constructors and carries no
    /// address value.
    /// </summary>
    public class DUAIncorrectAddressException : DUAGetResponseException
    {
        public DUAIncorrectAddressException()
            : base()
        {
        }

        public DUAIncorrectAddressException(string msg)
            : base(msg)
        {
        }

        public DUAIncorrectAddressException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }

    }

    /// <summary>
    /// The only exception here that carries data beyond its message. It has no parameterless or
    /// inner-exception constructor, so it cannot wrap another exception.
    /// </summary>
    public class DUARX66TGetResponseException : DUAGetResponseException
    {
        /// <summary>
        /// Set once in the constructor; the private setter leaves it read-only for code that
        /// catches the exception.
        /// </summary>
        public byte ErrorCode { get; private set; }

        public DUARX66TGetResponseException(string msg, byte errorCode)
            : base(msg)
        {
            this.ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// From here to the end of the file, each type derives directly from DUAException and sits
    /// outside the response hierarchy.
    /// </summary>
    public class DUASpecialValueException : DUAException
    {
        public DUASpecialValueException()
            : base()
        {
        }

        public DUASpecialValueException(string msg)
            : base(msg)
        {
        }

        public DUASpecialValueException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class DUACommandException : DUAException
    {
        public DUACommandException()
            : base()
        {
        }

        public DUACommandException(string msg)
            : base(msg)
        {
        }

        public DUACommandException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class DUACmdCommunicationException : DUAException
    {
        public DUACmdCommunicationException()
            : base()
        {
        }

        public DUACmdCommunicationException(string msg)
            : base(msg)
        {
        }

        public DUACmdCommunicationException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class DUAChecksumException : DUAException
    {
        public DUAChecksumException()
            : base()
        {
        }

        public DUAChecksumException(string msg)
            : base(msg)
        {
        }

        public DUAChecksumException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class DUAInvalidInputException : DUAException
    {
        public DUAInvalidInputException()
            : base()
        {
        }

        public DUAInvalidInputException(string msg)
            : base(msg)
        {
        }

        public DUAInvalidInputException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
    public class DUAIDCodeNotComparedException : DUAException
    {
        public DUAIDCodeNotComparedException()
            : base()
        {
        }

        public DUAIDCodeNotComparedException(string msg)
            : base(msg)
        {
        }

        public DUAIDCodeNotComparedException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    /// <summary>
    /// PageGenerator.ValidateDataRange throws this when any byte of the input data, after the
    /// remapping offset is added, falls outside every page of the memory map.
    /// </summary>
    public class AddressNotInRangeException : DUAException
    {
        public AddressNotInRangeException()
            : base()
        {
        }

        public AddressNotInRangeException(string msg)
            : base(msg)
        {
        }

        public AddressNotInRangeException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class EraseFlashException : DUAException
    {
        public EraseFlashException()
            : base()
        {
        }

        public EraseFlashException(string msg)
            : base(msg)
        {
        }

        public EraseFlashException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class BlankCheckException : DUAException
    {
        public BlankCheckException()
            : base()
        {
        }

        public BlankCheckException(string msg)
            : base(msg)
        {
        }

        public BlankCheckException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }

    public class LockStatusException : DUAException
    {
        public LockStatusException()
            : base()
        {
        }

        public LockStatusException(string msg)
            : base(msg)
        {
        }

        public LockStatusException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
