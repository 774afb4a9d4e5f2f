namespace LorraNo.Catalog
{
    /// <summary>
    /// types of notifications
    /// </summary>
    public enum NotificationId
    {
        /// <summary>
        /// UNKNOWN is 0, the value of an unassigned NotificationId.
        /// </summary>
        UNKNOWN = 0,
        GMAIL_FAILURE = 1
    }
}
