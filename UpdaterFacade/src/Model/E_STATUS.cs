/*
 * Two status values: COUNT_DOWN is 0 and UNKNOWN is implicitly 1.
 */
namespace UpdaterFacade.Model
{
    public enum E_STATUS
    {
        COUNT_DOWN = 0,
        UNKNOWN
    }
}
