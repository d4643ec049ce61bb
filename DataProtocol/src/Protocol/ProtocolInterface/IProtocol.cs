namespace DataProtocol.Protocol.ProtocolInterface
{
    /// <summary>
    /// Interface to define common protocol communication
    /// </summary>
    public interface IProtocol
    {
        E_RESULT ProtocolInit();
        E_RESULT CleanUp();

        /// <summary>
        /// Returns a 16-bit value through ref; ReadInfoExt returns the 32-bit form.
        /// </summary>
        E_RESULT ReadInfo(ref ushort readInfoData);
        E_RESULT ReadInfoExt(ref uint readInfoData);

        E_RESULT ReadSWVersion(out byte[] Data);
    }
}
