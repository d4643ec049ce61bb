/*
 * Three memory kinds, implicitly numbered 0, 1 and 2 in declaration order.
 */
namespace DataProtocol.Updater
{
    public enum MemoryType
    {
        DataFlash,
        CodeFlash,
        OptionSettings
    }
}
