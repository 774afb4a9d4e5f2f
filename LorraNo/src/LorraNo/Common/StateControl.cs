namespace LorraNo.Common
{
    /// <summary>
    /// Flags shared by the page and the syncer threads.
    /// </summary>
    public class StateControl
    {
        private static readonly StateControl inst = new StateControl();

        public static StateControl instance { get { return inst; } }

        public volatile bool stop;
        public volatile bool syncCalendar;
        public volatile bool syncBusyFree;
        public volatile bool syncAcls;
        public volatile bool mapGmail;
        public volatile bool initialArchiveCompleted;
    }
}
