/*
 * Two-state power value, with ON as 0 and OFF as 1.
 */
namespace UpdaterFacade.Updater
{
    public enum PowerStatus
    {
        ON,
        OFF
    }
}
