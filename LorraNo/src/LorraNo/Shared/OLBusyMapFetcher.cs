/*
 * Computes one day's busy map for an email address as a ulong in which bit i is set when the i-th
 * half hour of m_date is busy, bit 0 being the first. getDayBusyMap returns 0 for past dates.
 * Otherwise it uses a BusyMapCache entry when one exists, or asks Outlook directly. A resolved
 * Exchange user is read through Recipient.FreeBusy and the raw string is cached; an Exchange
 * distribution list gives its members' maps OR-ed together.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.Helpers;

namespace LorraNo.Shared
{
    public class OLBusyMapFetcher
    {
        Outlook.NameSpace m_session;
        String m_email;
        DateTime m_date;

        public OLBusyMapFetcher(Outlook.NameSpace session, String email, DateTime dt)
        {
            m_session = session;
            m_email = email;
            m_date = dt;
        }

        ulong busyMapFromCacheEntry(BusyMap cacheEntry, DateTime dt)
        {
            ulong busyMap = 0;
            ulong mask = 1;
            // The offset is whole hours from the cache entry's start, doubled to count half-hour
            // characters. For example, dt one day after start gives 86400 / 3600 = 24 hours and
            // charOffset 48, so characters 48 to 95 are read.
            int offset = (int)(TimeConverter.dateTimeToSecond(dt) - TimeConverter.dateTimeToSecond(cacheEntry.start)) / 3600;
            int charOffset = offset * 2;
            int charLen = 48;//the count of half hours in a day.

            // ToCharArray throws when the chart holds fewer than charOffset + 48 characters; the
            // try blocks around every caller absorb that. 48 bits fit within the 64 of a ulong.
            char[] chars = cacheEntry.busyChart.ToCharArray(charOffset, charLen);
            for (int i = 0; i < charLen; i++)
            {
                if (chars[i] == '1')
                {
                    busyMap |= (mask << i);
                }
            }

            return busyMap;
        }

        ulong getSingleUserDayBusyMap(String email, Outlook.Recipient re)
        {
            ulong busyMap = 0;
            ulong mask = 1;
            int halfHourCount = 48;

            // 1440 minutes over 48 slots gives 30 minutes for each character of the FreeBusy
            // string, starting at m_date.
            int period = 1440 / halfHourCount;
            try
            {
                String rawBusyStatus = re.FreeBusy(m_date, period);
                // Only the character '1' sets a bit. A string shorter than 48 characters throws,
                // is logged, and yields 0.
                char[] chars = rawBusyStatus.ToCharArray(0, halfHourCount);
                for (int i = 0; i < halfHourCount; i++)
                {
                    if (chars[i] == '1')
                    {
                        busyMap |= (mask << i);
                    }
                }

                //record the result to the cache.
                BusyMap cache = new BusyMap(m_date, rawBusyStatus);
                // The whole raw string is cached, not just its first 48 characters, under this
                // email with m_date as its start; busyMapFromCacheEntry offsets from that start.
                BusyMapCache.instance().addBusyMapEntry(email, cache);
            }
            catch (Exception e)
            {
                Log.error("getSingleUserDayBusyMap:" + e.Message + " " + email);
            }

            return busyMap;
        }

        ulong getDistributionListDayBusyMap(Outlook.AddressEntry addrEntry, int level)
        {
            ulong busyMap = 0;

            int count = 0;
            // Levels above 1 give an empty map.
            if(level > 1)
            {
                return busyMap;
            }
                    
            Outlook.ExchangeDistributionList list = addrEntry.GetExchangeDistributionList();
            Outlook.AddressEntries members = list.GetExchangeDistributionListMembers();
            foreach (Outlook.AddressEntry entry in members)
            {
                try
                {
                    String email = OLUtils.getEmailFromAddressEntry(entry);
                    // Members without an email are skipped and do not count toward the limit
                    // below.
                    if (email == null)
                    {
                        continue;
                    }

                    // The member is resolved by its display name, not by its email.
                    Outlook.Recipient recipient = m_session.CreateRecipient(entry.Name);
                    if (recipient.Resolve())
                    {
                        //Except distribution list
                        if (entry.AddressEntryUserType != Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                        {
                            // Members that are themselves distribution lists add nothing and are
                            // not expanded.
                            busyMap |= getSingleUserDayBusyMap(email, recipient);
                        }
                    }
                    else
                    {
                        // An unresolved member gives what the cache holds for it, or nothing.
                        BusyMap cached = BusyMapCache.instance().getBusyMap(email, m_date);
                        busyMap |= (cached != null) ? busyMapFromCacheEntry(cached, m_date) : 0;
                    }
                    // count includes every member handled without an exception, even a nested list
                    // that added nothing; a member that throws is logged and not counted.
                    count++;
                }
                catch(Exception e)
                {
                    Log.error("getDistributionListDayBusyMap:" + e.Message);
                }
               
                // For example, with members A, B and C that all have emails, only A and B are
                // consulted, so C's busy time never appears in the result.
                if (count >= 2)
                {
                    break;
                }
            }

            return busyMap;
        }

        /// <summary>
        ///  Get the OL busy status for the subject that represents by the mail
        /// </summary>
        /// <returns></returns>
        ulong getOLDayBusyMap(String mail)
        {
            // The cache is looked up by the given mail and m_date; on a miss, getDayBusyMapDirect
            // asks Outlook using m_email.
            BusyMap entry = BusyMapCache.instance().getBusyMap(mail, m_date);
            
            if (entry != null)
            {
                return busyMapFromCacheEntry(entry, m_date);
            }
            else
            {
                return getDayBusyMapDirect();
            }
        }

        public ulong getDayBusyMapDirect()
        {
            ulong busyMap = 0;
            Outlook.Recipient recipient = m_session.CreateRecipient(m_email);
            // An unresolved address, or a resolved entry of any other type, gives 0.
            if (recipient.Resolve())
            {
                if (recipient.AddressEntry.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                {
                    busyMap = getDistributionListDayBusyMap(recipient.AddressEntry, 0);
                }
                else if (recipient.AddressEntry.AddressEntryUserType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry)
                {
                    busyMap = getSingleUserDayBusyMap(m_email, recipient);
                }
            }

            return busyMap;
        }

        /// <summary>
        /// Given a mail address we query the busymap.
        /// </summary>
        /// <returns></returns>
        public ulong getDayBusyMap()
        {
            ulong busyMap = 0;

            try
            {
                // Dates before today's midnight return 0 without any lookup, while a time of day
                // on today's date passes. Exceptions below are logged and also give 0.
                if (m_date.CompareTo(DateTime.Now.Date) < 0)
                    return busyMap;// past date, we don't know if it is busy

                busyMap = getOLDayBusyMap(m_email);
            }

            catch (Exception e)
            {
                Log.error("getDayBusyMap:" + e.Message);
            }

            return busyMap;
        }
    }
}
