using Microsoft.Office.Interop.Outlook;

namespace LorraNo.GData
{
    /// <summary>
    /// OL2GoogleSyncer only constructs it; contact sync to Google is not run.
    /// </summary>
    public class OL2GContactSyncer
    {
        private NameSpace m_session;

        public OL2GContactSyncer(NameSpace session)
        {
            m_session = session;
        }
    }
}
