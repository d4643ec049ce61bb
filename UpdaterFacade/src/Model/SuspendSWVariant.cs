/*
 * Four implicit values from 0, with None last at 3.
 */
namespace UpdaterFacade.Model
{
    public enum SuspendSWVariant
    {
        UCommand,
        LongACommand,
        ShortACommand,
        None
    }
}
