/*
 * Gives the library a serial link that works through the ISerialPort interface, using
 * CSerialPortAdapter over System.IO.Ports.SerialPort unless another implementation is passed in.
 * Every constructor sets the port name and applies defaults of 38400 baud, 8 data bits, no parity,
 * one stop bit, no handshake and 1000 ms timeouts. Constructors given a settings object then
 * override the five line settings, but not the timeouts. Open, Close, Write and Read turn the
 * exceptions they catch into E_RESULT values and log through CLogger. Read returns OK only after
 * it has filled the whole buffer one byte at a time.
 */
using System;

namespace DataProtocol.Communication
{
    /// <summary>
    /// Holds the five line settings as a value object; the parameterless constructor gives the same
    /// line values that CSerialPort.SetDefaultValues applies.
    /// </summary>
    public class CSerialPortSettings
    {
        public int Baudrate;
        public int Databits;
        public System.IO.Ports.Parity ComParity;
        public System.IO.Ports.Handshake Handshake;
        public System.IO.Ports.StopBits Stopbits;

        /// <summary>
        /// The parameter order differs from the field order: stop bits come third and parity
        /// fourth, so positional calls must follow this order.
        /// </summary>
        public CSerialPortSettings(int _Baudrate, int _Databits, System.IO.Ports.StopBits _Stopbits, System.IO.Ports.Parity _ComParity, System.IO.Ports.Handshake _Handshake)
        {
            this.Baudrate = _Baudrate;
            this.Databits = _Databits;
            this.ComParity = _ComParity;
            this.Handshake = _Handshake;
            this.Stopbits = _Stopbits;
        }

        public CSerialPortSettings()
            : this(38400, 8, System.IO.Ports.StopBits.One, System.IO.Ports.Parity.None, System.IO.Ports.Handshake.None)
        {
        }
    }

    public class CSerialPort : ICommunication
    {
        private ISerialPort SP;
        private CLogger Logger;

        /// <summary>
        /// The number of -1 results from ReadByte that Read tolerates in total; the eleventh one
        /// makes Read return FALSE.
        /// </summary>
        private const int NOF_READ_RETRIES = 10;

        /// <summary>
        /// Only the timeout path of Read checks this flag; when it is true a timeout is logged at
        /// DEBUG level and Read returns TIMEOUT.
        /// </summary>
        public bool SuppressLogMessage { get; set; }

        #region Serial Port settings
        public int BaudRate
        {
            get
            {
                // Reads the rate from a Settings snapshot; the adapter builds a new snapshot on
                // each call.
                return this.SP.Settings.Baudrate;
            }
            set
            {
                // Changes only the baud rate, then logs the full line configuration read back from
                // the port.
                this.SP.BaudRate = value;
                this.Logger.Log(this, this.SP.PortName + " : " + this.SP.BaudRate + " " + this.SP.DataBits + " " + this.SP.Parity + " " + this.SP.StopBits + " " + this.SP.Handshake);
            }
        }

        public CSerialPortSettings Settings
        {
            get
            {
                return this.SP.Settings;
            }
            set
            {
                // The adapter copies baud rate, data bits, parity, stop bits and handshake; it
                // leaves port name and timeouts unchanged.
                this.SP.Settings = value;
                this.Logger.Log(this, this.SP.PortName + " : " + this.SP.BaudRate + " " + this.SP.DataBits + " " + this.SP.Parity + " " + this.SP.StopBits + " " + this.SP.Handshake);
            }
        }

        /// <summary>
        /// Always returns OK, and the constructor ignores the result. The timeouts are set only
        /// here, so they stay at 1000 ms after any later Settings assignment.
        /// </summary>
        private E_RESULT SetDefaultValues()
        {
            this.Logger.Log(this, "CSP_SetDefaultValues", this.SP.PortName, E_DEBUG_LEVEL.DEBUG);

            this.SP.BaudRate = 38400;
            this.SP.Parity = System.IO.Ports.Parity.None;
            this.SP.DataBits = 8;
            this.SP.StopBits = System.IO.Ports.StopBits.One;
            this.Logger.Log(this, this.SP.BaudRate + " " + this.SP.DataBits + " " + this.SP.Parity + " " + this.SP.StopBits);
            this.SP.Handshake = System.IO.Ports.Handshake.None;
            // Each ReadByte call in Read blocks up to this many milliseconds before a
            // TimeoutException ends the read.
            this.SP.ReadTimeout = 1000;
            this.SP.WriteTimeout = 1000;

            return E_RESULT.OK;
        }
        #endregion

        #region Constructor & Destructor
        /// <summary>
        /// Logger and SP must be assigned before SetDefaultValues runs, because it logs through the
        /// logger and configures the port.
        /// </summary>
        public CSerialPort(string _portname, CLogger _Logger, ISerialPort _SP)
        {
            this.SuppressLogMessage = false;
            this.Logger = _Logger;
            this.SP = _SP;
            SP.PortName = _portname;
            SetDefaultValues();
        }

        public CSerialPort(string _portname, CLogger _Logger): this(_portname, _Logger, new CSerialPortAdapter())
        { }
 
        /// <summary>
        /// Defaults are applied first by the chained constructor, and then these settings override
        /// the five line values.
        /// </summary>
        public CSerialPort(string _portname, CSerialPortSettings _Settings, CLogger _Logger, ISerialPort _SP): this(_portname, _Logger, _SP)
        {
            this.Settings = _Settings;
        }

        public CSerialPort(string _portname, CSerialPortSettings _Settings, CLogger _Logger) : this(_portname, _Settings, _Logger, new CSerialPortAdapter())
        {
        }

        /// <summary>
        /// Closes the port when the object is finalized; the adapter's Close skips the call if its
        /// wrapped port is already null.
        /// </summary>
        ~CSerialPort()
        {
            this.SP.Close();
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Applies the settings before opening, so a port that fails to open still keeps the new
        /// settings.
        /// </summary>
        public E_RESULT Open(CSerialPortSettings _Settings)
        {
            this.Settings = _Settings;
            return this.Open();
        }

        /// <summary>
        /// An UnauthorizedAccessException returns FALSE at once. An IOException is only logged, and
        /// the IsOpen check below then decides the result. Any other exception from Open reaches
        /// the caller.
        /// </summary>
        public E_RESULT Open()
        {
            try
            {
                this.SP.Open();
			}
			catch (UnauthorizedAccessException)
			{
				this.Logger.Log(this, "CSP_OpenDenied", this.SP.PortName, E_DEBUG_LEVEL.INFO);
				return E_RESULT.FALSE;
			}
			catch (System.IO.IOException)
			{
				this.Logger.Log(this, "CSP_IOException", this.SP.PortName, this.SP.BaudRate.ToString(), E_DEBUG_LEVEL.INFO);
            }

			if (!this.SP.IsOpen)
			{
				this.Logger.Log(this, "CSP_OpenFailed", this.SP.PortName, E_DEBUG_LEVEL.INFO);
				return E_RESULT.FALSE;
			}

            this.Logger.Log(this, "CSP_OpenSucceed", this.SP.PortName, E_DEBUG_LEVEL.INFO);
            return E_RESULT.OK;
        }

        /// <summary>
        /// The result comes from IsOpen after the close, not from any exception.
        /// </summary>
        public E_RESULT Close()
        {
            this.SP.Close();

            if (this.SP.IsOpen)
            {
                this.Logger.Log(this, "CSP_CloseFailed", this.SP.PortName, E_DEBUG_LEVEL.INFO);
                return E_RESULT.FALSE;
            }
            else
            {
                this.Logger.Log(this, "CSP_CloseSucceed", this.SP.PortName, E_DEBUG_LEVEL.DEBUG);
                return E_RESULT.OK;
            }
        }

        /// <summary>
        /// The range is checked before the port is touched. For example, a 10-byte buffer with
        /// Offset 8 and Length 4 gives 12 &gt; 10, so the method returns FALSE without logging.
        /// </summary>
        public E_RESULT Write(Byte[] Buffer, int Offset, int Length)
        {
            if (Offset + Length > Buffer.Length)
            {
                return E_RESULT.FALSE;
            }
            if (this.SP.IsOpen)
            {
                try
                {
                    this.SP.Write(Buffer, Offset, Length);
                }
                catch (ArgumentOutOfRangeException)
                {
                    this.Logger.Log(this, "CSP_WriteOutOfRange", E_DEBUG_LEVEL.DEBUG);
                    return E_RESULT.FALSE;
                }
                catch (InvalidOperationException)
                {
                    this.Logger.Log(this, "CSP_WritePortNotOpen", E_DEBUG_LEVEL.DEBUG);
                    return E_RESULT.FALSE;
                }
                catch (ArgumentNullException)
                {
                    this.Logger.Log(this, "CSP_WriteNullBuffer", E_DEBUG_LEVEL.DEBUG);
                    return E_RESULT.FALSE;
                }
                catch (ArgumentException)
                {
                    // This catch is reached only for argument errors other than the null and
                    // out-of-range kinds caught above. Those derived catches must stay before this
                    // one, because C# rejects a catch of a derived type placed after its base.
                    this.Logger.Log(this, "CSP_WriteOutOfBounds", E_DEBUG_LEVEL.DEBUG);
                    return E_RESULT.FALSE;
                }
                catch (TimeoutException)
                {
                    this.Logger.Log(this, "CSP_WriteTimeOut", E_DEBUG_LEVEL.INFO);
                    return E_RESULT.FALSE;
                }
                return E_RESULT.OK;
            }
            else
            { 
                // When the port is closed, the method only logs the attempted length and returns
                // FALSE.
                this.Logger.Log(this, this.SP.PortName + ": writing " + Length + " bytes", E_DEBUG_LEVEL.DEBUG);
                return E_RESULT.FALSE;
            }
        }

        /// <summary>
        /// Succeeds only once RxBuffer.Length bytes have arrived. Each -1 from ReadByte is counted,
        /// and the count is never reset after a good byte. For example, with a 4-byte buffer and
        /// reads of 0x01, -1, 0x02, 0x03, 0x04, the error count ends at 1 and OK is returned on the
        /// fifth call. Bytes stored before a failure stay in RxBuffer, and the caller is not told
        /// how many there were.
        /// </summary>
        public E_RESULT Read(Byte[] RxBuffer)
        {
            if (this.SP.IsOpen)
            {
                try
                {
                    int readBytes = 0;
                    int error = 0;
                    while (true)
                    {
                        int readValue = SP.ReadByte();
                        Logger.Log(this, "SP.ReadByte() returned " + readValue, E_DEBUG_LEVEL.DEBUG);

                        if(readValue != -1)
                        {
                            // With an empty RxBuffer, the first received byte triggers an
                            // IndexOutOfRangeException, which the general catch turns into FALSE.
                            RxBuffer[readBytes++] = (byte)readValue;

                            if (readBytes >= RxBuffer.Length)
                            {
                                return E_RESULT.OK;
                            }
                        }
                        else
                        {
                            // The pre-increment means the check fails when the count reaches 11,
                            // so 10 misses are tolerated.
                            if (++error > NOF_READ_RETRIES)
                            {
                                Logger.Log(this, "SerialPort.ReadByte() returned -1 (10x)", E_DEBUG_LEVEL.DEBUG);
                                return E_RESULT.FALSE;
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                    if (this.SuppressLogMessage)
                    {
                        this.Logger.Log(this, "CSP_ReadTimeOut", this.SP.PortName, E_DEBUG_LEVEL.DEBUG);
                        return E_RESULT.TIMEOUT;
                    }
                    else
                    {
                        // When the flag is false, execution leaves the catch and reaches the
                        // closed-port log below, so the caller gets FALSE rather than TIMEOUT.
                        this.Logger.Log(this, "CSP_ReadTimeOut", this.SP.PortName);
                    }
                }
                catch (Exception e)
                {
                    // Covers every other failure, including a buffer overrun, and logs the
                    // exception text with the message key.
                    this.Logger.Log(this, "CSP_ReadException" + e.ToString(), E_DEBUG_LEVEL.DEBUG);
                    return E_RESULT.FALSE;
                }
            }
             
			// Reached when the port is closed, and also after an unsuppressed read timeout.
			this.Logger.Log(this, "SP.IsOpen != true", E_DEBUG_LEVEL.DEBUG);
			return E_RESULT.FALSE;
        }

        public bool IsOpen()
        {
            return this.SP.IsOpen ? true : false;
        }
        #endregion
    }

    // This adapter is used to wrap System.IO.Ports.SerialPort (used as implementation detail of CSerialPort),
    // thus, to mock away actual hardware dependency, in order to be able to unit test most part of DataProtocol project
    internal class CSerialPortAdapter : ISerialPort
    {
        /// <summary>
        /// Created in the constructor and set to null by the finalizer; IsOpen and Close check for
        /// null for that reason.
        /// </summary>
        private System.IO.Ports.SerialPort SP;

        public string PortName { get { return this.SP.PortName; } set { this.SP.PortName = value; } }
        public int BaudRate { get { return this.SP.BaudRate; } set { this.SP.BaudRate = value; } }
        public System.IO.Ports.Parity Parity { get { return this.SP.Parity; } set { this.SP.Parity = value; } }
        public int DataBits { get { return this.SP.DataBits; } set { this.SP.DataBits = value; } }
        public System.IO.Ports.StopBits StopBits { get { return this.SP.StopBits; } set { this.SP.StopBits = value; } }
        public System.IO.Ports.Handshake Handshake { get { return this.SP.Handshake; } set { this.SP.Handshake = value; } }
        public int ReadTimeout { get { return this.SP.ReadTimeout; } set { this.SP.ReadTimeout = value; } }
        public int WriteTimeout { get { return this.SP.WriteTimeout; } set { this.SP.WriteTimeout = value; } }

        public bool IsOpen { get { return SP != null && this.SP.IsOpen; } }

        /// <summary>
        /// The getter returns a fresh copy, so changing the returned object does not affect the
        /// port. The setter writes the five line values in turn onto the wrapped port.
        /// </summary>
        public CSerialPortSettings Settings
        {
            get
            {
                return new CSerialPortSettings(this.SP.BaudRate, this.SP.DataBits, this.SP.StopBits, this.SP.Parity, this.SP.Handshake);
            }
            set
            {
                this.SP.BaudRate = value.Baudrate;
                this.SP.DataBits = value.Databits;
                this.SP.Parity = value.ComParity;
                this.SP.StopBits = value.Stopbits;
                this.SP.Handshake = value.Handshake;
            }
        }

        public int BytesToRead { get { return this.SP.BytesToRead; } }

        public CSerialPortAdapter()
        {
            this.SP = new System.IO.Ports.SerialPort();
        }

        /// <summary>
        /// Closes the port only if it is open, then drops the reference so that IsOpen and Close
        /// treat the port as gone.
        /// </summary>
        ~CSerialPortAdapter()
        {
            if (this.SP.IsOpen)
            {
                this.SP.Close();
            }
            this.SP = null;
        }

        public void Open()
        {
            this.SP.Open();
        }

        public void Close()
        {
            if (this.SP != null)
            {
                this.SP.Close();
            }
        }

        public void Write(byte[] Buffer, int Offset, int count)
        {
            this.SP.Write(Buffer, Offset, count);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return this.SP.Read(buffer, offset, count);
        }

        public int ReadByte()
        {
            // SerialPort.ReadByte returns the byte as an int, returns -1 at end of stream, and
            // throws TimeoutException once ReadTimeout expires.
            return this.SP.ReadByte();
        }
    }
}
