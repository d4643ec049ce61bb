namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define communication protocol for Renesas SH7046
    /// </summary>
    public interface IProtocolRenesasSH7046
    {
        /// <summary>
        /// Opens the serial port, starts the boot mode, syncs bauderate
        /// </summary>
        void OpenCommunicationAndSyncBaudrate(int baudrate);
        /// <summary>
        /// This interface does not extend IProtocolRenesas; its open call takes the baud rate
        /// explicitly.
        /// </summary>
        void CleanUp();

        /// <summary>
        /// Load the "Microkernel" program which changes baudrate later on during boot mode
        /// </summary>
        void LoadMicroKernel();
        /// <summary>
        /// The device code is raw bytes, unlike the string form in the RX interface.
        /// </summary>
        void SelectDevice(byte[] deviceCode);
        void SelectClockMode(CProtocolRenesasSH7046.E_ClockMode mode);

        /// <summary>
        /// Changes the communication baudrate once the Microkernel program is loaded
        /// </summary>
        /// <param name="baudrate">Desired baud rate in bits/s, for SH7046 should be between (6667 - 65273) bits/s </param>
        bool ChangeBaudRate(int baudrate);

        /// <summary>
        /// Load the "Main kernel" program which contains the commands for erasing and writing and changing the baud rate
        /// for the main kernel
        /// </summary>
        void LoadMainKernel();

        /// <summary>
        /// The Ensure methods return nothing, so a failed check can only be reported by throwing.
        /// </summary>
        void EnsureBootStatusVerified();
        void EnsureDeviceBlank();
        byte[] GetDeviceCheckSum();
        /// <summary>
        /// Takes a Page, like IProtocolRenesas.WritePage.
        /// </summary>
        void WriteData(DataProtocol.Parser.Page page);
        void EnterProgrammingMode();
        void LoadWriteProgram();
        void FinishWrite();
    }
}
