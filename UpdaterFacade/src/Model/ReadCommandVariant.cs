/*
 * Each member's numeric value equals the byte count in its name.
 */
namespace UpdaterFacade.Model
{
    public enum ReadCommandVariant
    {
        Read1Byte = 1,
        Read4Byte = 4,
        Read16Byte = 16,
        Read64Byte = 64
    }
}
