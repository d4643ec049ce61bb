/*
 * Three values, implicitly numbered 0, 1 and 2 in declaration order.
 */
namespace DataProtocol.Updater
{
    public enum SH7046PRGDATA
    {
        MICROKERNEL,
        MAINKERNEL,
        WRITEPROGRAM
    }
}
