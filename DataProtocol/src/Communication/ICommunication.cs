namespace DataProtocol.Communication
{
    /// <summary>
    /// Interface to define serial communication functions
    /// </summary>
    public interface ICommunication
    {
        #region Public properties
        /// <summary>
        /// Settings
        /// </summary>
        CSerialPortSettings Settings { get; set; }

        /// <summary>
        /// Baudrate
        /// </summary>
        int BaudRate { get; set; }

        /// <summary>
        /// Flag for Serial port timeout log messages
        /// </summary>
        bool SuppressLogMessage { set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Open the serial port
        /// </summary>
        /// <returns> Operation result </returns>
        E_RESULT Open();

        /// <summary>
        /// Close the serial port
        /// </summary>
        /// <returns> Operation result </returns>
        E_RESULT Close();

        /// <summary>
        /// Send chosen number of bytes to the port
        /// </summary>
        /// <param name="TxBuffer"> Bytes to transmit </param>
        /// <param name="Offset"> First byte to transmit </param>
        /// <param name="Length"> Number of bytes to transmit </param>
        /// <returns> Operation result </returns>
        E_RESULT Write(byte[] TxBuffer, int Offset, int Length);

        /// <summary>
        /// Read chosen number of bytes from the port
        /// </summary>
        /// <param name="RxBuffer"> Bytes read </param>
        /// <returns> Operation result </returns>
        E_RESULT Read(byte[] RxBuffer);

        /// <summary>
        /// Check whether the port is open
        /// </summary>
        /// <returns> is true if the port is open </returns>
        bool IsOpen();
        #endregion
    }
}
