/*
 * Keeps one shared calendar client and one contact client for Google services, built from the
 * stored "gmail" and "gmail_pass" properties. A client is rebuilt when it is missing or older than
 * 12 hours (43200 seconds); otherwise the cached one is returned. All creation and reset run under
 * one lock, so concurrent callers see a consistent client and creation time.
 */
using System;

using LorraNo.Catalog;
using LorraNo.Helpers;
using Microsoft.Office.Interop.Outlook;

namespace LorraNo.GData
{
    public class GDataClientFactory
    {
        private static readonly GDataClientFactory inst = new GDataClientFactory();

        public static GDataClientFactory instance{ get { return inst; } }

        private GCalClient calClient;
        private long lastCalCreated;

        private GContactClient contactClient;
        private long lastContactCreated;

        private Object lockObj = new Object(); 

        /// <summary>
        /// Clears both clients and their times, so the next request re-reads the credentials and
        /// builds new clients.
        /// </summary>
        public void reset()
        {
            lock (lockObj)
            {
                calClient = null;
                contactClient = null;
                lastCalCreated = 0;
                lastContactCreated = 0;
            }

        }

        private bool calClientExpired()
        {
            if (calClient == null)
                return true;
            long current = TimeConverter.dateTimeToSecond(System.DateTime.Now);
            // Expired once the current time passes creation plus 43200 seconds, e.g. a client made
            // at second 1000 expires after second 44200.
            if (current > lastCalCreated + (60 * 60 * 12))
                return true;
            return false;
        }

        private bool contactClientExpired()
        {
            if (contactClient == null)
                return true;
            long current = TimeConverter.dateTimeToSecond(System.DateTime.Now);
            if (current > lastContactCreated + (60 * 60 * 12))
                return true;
            return false;
        }

        private GCalClient newCalClient()
        {
            lock (lockObj)
            {
                if (calClientExpired() == false)
                {
                    return calClient;
                }

                String email = Property.getStringProperty("gmail");
                String pass = Property.getStringProperty("gmail_pass");
                // The properties must be non-null strings; with either one empty no client is
                // built and null is returned, and because a null client counts as expired the
                // credentials are checked again on each call.
                if (email.Length == 0 || pass.Length == 0)
                {
                    calClient = null;
                }
                else
                {
                    calClient = new GCalClient(email, pass);
                    // The calendar client attempts logon right after it is built; the contact
                    // client below is built without this step.
                    calClient.tryLogOn();
                    lastCalCreated = TimeConverter.dateTimeToSecond(System.DateTime.Now);
                }
                return calClient;
            }
        }

        public static GCalClient createCalClient()
        {
            return instance.newCalClient();
        }

        private GContactClient newContactClient()
        {
            lock (lockObj)
            {
                if (contactClientExpired() == false)
                {
                    return contactClient;
                }
            
                String email = Property.getStringProperty("gmail");
                String pass = Property.getStringProperty("gmail_pass");
                if (email.Length == 0 || pass.Length == 0)
                {
                    contactClient = null;
                }
                else
                {
                    contactClient = new GContactClient(email, pass);
                    lastContactCreated = TimeConverter.dateTimeToSecond(System.DateTime.Now);                
                }
                return contactClient;
            }                   
        }

        public static GContactClient createContactClient()
        {
            return instance.newContactClient();
        }
    }
}
