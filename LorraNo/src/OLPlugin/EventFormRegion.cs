using Outlook = Microsoft.Office.Interop.Outlook;
using LorraNo.Helpers;
using LorraNo.Shared;

namespace OLPlugin
{
    /// <summary>
    /// The appointment form region (LorraNo10.EventFormRegion): the schedule page for the item,
    /// told of the item's time and attendee changes.
    /// </summary>
    public class EventFormRegion
    {
        private BrowserControl m_browser;
        private ScheduleItemChangeListener m_listener;

        public EventFormRegion(Outlook.NameSpace session, Outlook.AppointmentItem item)
        {
            m_browser = new BrowserControl(session, Settings.scheduleFormUrl(), item, Settings.httpToken());
            m_listener = new ScheduleItemChangeListener(item, m_browser.Browser);
            item.PropertyChange += m_listener.itemChanged;
        }
    }
}
