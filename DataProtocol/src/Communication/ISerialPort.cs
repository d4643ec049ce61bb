using System.IO.Ports;

namespace DataProtocol.Communication
{
    /// <summary>
    /// Abstraction of System.IO.Ports.SerialPort class, containing only methods used to interact with the serial port
    /// The purpose of this interface is to be able to create a mock object in unit tests to remove functional dependency on actual hardware
    /// </summary>
    public interface ISerialPort
    {
        #region Public properties
        /// <summary>
        /// CSerialPort sets PortName before any other member, and its log messages read it back.
        /// </summary>
        string PortName { get; set; }
        int BaudRate { get; set; }
        Parity Parity { get; set; }
        int DataBits { get; set; }
        StopBits StopBits { get; set; }
        Handshake Handshake { get; set; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }

        /// <summary>
        /// Flag indicating whether port is open
        /// </summary>
        bool IsOpen { get; }
       
        /// <summary>
        /// Number of received bytes not yet read, as with SerialPort.BytesToRead.
        /// </summary>
        int BytesToRead { get; }

        /// <summary>
        /// Current port setting as a structure
        /// </summary>
        CSerialPortSettings Settings { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Open the serial port
        /// </summary>
        void Open();

        /// <summary>
        /// Close the serial port
        /// </summary>
        void Close();

        /// <summary>
        /// Read chosen number of bytes from the port
        /// </summary>
        /// <param name="buffer"> Bytes read </param>
        int Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Returns one byte as 0–255, or -1. CSerialPort.Read counts each -1 as a failed attempt,
        /// not as the end of the data.
        /// </summary>
        int ReadByte();

        /// <summary>
        /// Sends chosen number of bytes to the port
        /// </summary>       
        /// <param name="buffer"> Bytes to write </param>
        void Write(byte[] buffer, int offset, int count);
        #endregion
    }
}
