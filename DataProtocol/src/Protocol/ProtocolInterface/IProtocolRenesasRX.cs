using System;
using System.Collections.Generic;

namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define renesas communication for RX protocol
    /// </summary>
    public interface IProtocolRenesasRX : IProtocolRenesas
    {
        /// <summary>
        /// The device code is a string here, while the SH7046 interface takes a byte array.
        /// </summary>
        void SelectDevice(string deviceCode);
        void SelectClockMode();

        /// <summary>
        /// Specify the bit rate and input frequency
        /// </summary>
        /// <param name="baudRate">Desired baud rate in bps, for RX should be between 9300 - 115200</param>
        /// <param name="clockFrequency">External input clock</param>
        /// <param name="systemClockMultiplier">An integer from - 64 to -2 or from 2 to 64</param>
        /// <param name="peripheralClockMultiplier">An integer from 1 to 64</param>
        void SelectBaudRate(int baudRate, float clockFrequency, sbyte systemClockMultiplier, sbyte peripheralClockMultiplier);

        /// <summary>
        /// Get the information on the erasure blocks
        /// </summary>
        /// <returns>Dictionary: (Start Address, End Address) => Block ID, Sizes must be cheked before call to this method</returns>
        Dictionary<Tuple<UInt32, UInt32>, int> ErasureBlockInformationInquiry();
        void PEStateTransition();

        void CheckBlank();
        void BlockErase(UInt32 blockID);

        /// <summary>
        /// A 32-bit checksum, against the 16-bit one in the M16 interface.
        /// </summary>
        UInt32 GetChecksum();
        void BeginEraseMode();
        void EndEraseMode();
        void BeginWriteMode();
        void EndWriteMode();
    }
}
