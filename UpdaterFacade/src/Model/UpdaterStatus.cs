namespace UpdaterFacade.Model
{
    /// <summary>
    /// What an updater reports while it waits: the kind of status and, for a countdown, the
    /// seconds or steps left (null when there is nothing to count).
    /// </summary>
    public class UpdaterStatus
    {
        public UpdaterStatus(E_STATUS statusType, int? info)
        {
            StatusType = statusType;
            Info = info;
        }

        public E_STATUS StatusType { get; private set; }
        public int? Info { get; private set; }
    }
}
