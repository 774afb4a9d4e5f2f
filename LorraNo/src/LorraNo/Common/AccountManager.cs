/*
 * Holds the mail session and answers who the current user is and which addresses belong to them,
 * and registers those addresses with the service. The static field creates a single instance, and
 * its constructor fetches the conference referral URL, so that network read happens when the
 * instance is built. The session property must be set before register or any user query, because
 * they all read m_session. Registration sends one request that pairs each account's SMTP address
 * with the stored "gmail" property. The response is kept, so later calls return at once until
 * resetRegistration clears it.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using LorraNo.Helpers;
using LorraNo.Catalog;
using LorraNo.InboxData;
using Newtonsoft.Json.Linq;
using Exception = System.Exception;

namespace LorraNo.Common
{
    public class AccountManager
    {
        private static readonly AccountManager inst = new AccountManager();
        private NameSpace m_session;
        /// <summary>
        /// Non-null after a request has been sent; while set, it makes register return without
        /// doing anything.
        /// </summary>
        private JObject registerResponse;
        private String conferenceReferralUrl;

        AccountManager() 
        {
            getConferenceReferralUrl();
        }

        public static AccountManager instance
        {
            get
            {
                return inst;
            }
        }

        public NameSpace session
        {
            get { return m_session; }
            set { m_session = value; }
        }

        /// <summary>
        /// Reads the URL from a remote text file once and caches it. If that read returns null, a
        /// fixed fallback URL is cached instead, so later calls make no network request.
        /// </summary>
        public String getConferenceReferralUrl()
        {
            if (conferenceReferralUrl == null)
            {
                conferenceReferralUrl = Utils.readTextFromUrl("http://www.mailtools.example/confreferral.txt");
                if (conferenceReferralUrl == null)
                {
                    conferenceReferralUrl = "http://freeconferencecall.com";
                }
            }
            return conferenceReferralUrl;
        }

        public void resetRegistration()
        {
            // Locks the same object as register, so a reset cannot interleave with a registration
            // in progress.
            lock (this)
            {
                registerResponse = null;
            }
        }

        public void register() 
        {
            lock (this)
            {
                if (registerResponse != null)
                {
                    return;
                }

                Contact user = getCurrentUser();
                RegisterReq req = new RegisterReq();
                // The stored address is lower-cased. Each account address is paired with it and
                // with the current user's first and last name.
                String mygmail = Property.getStringProperty("gmail").ToLower();
                int total = 0;
                foreach (Account account in m_session.Accounts)
                {
                    // An account whose address cannot be read is logged and skipped, and the loop
                    // goes on with the next account.
                    try
                    {
                        String email = account.SmtpAddress.ToLower();
                        total++;
                        req.addEmailPair(email, mygmail, user.fname, user.lname);
                    }
                    catch (Exception e)
                    {
                        Log.error("register error:" + e.Message);
                    }
                }
                // When no account address is readable, the stored address is registered against
                // itself, but only if it is not empty. With neither, no request is sent and
                // registerResponse stays null, so the next call tries again.
                if (total == 0 && mygmail.Length > 0)
                {
                    req.addEmailPair(mygmail, mygmail, user.fname, user.lname);
                    total++;
                }
                if (total > 0)
                {
                    registerResponse = LorraNoClient.sendRequest(req);
                }
            }
        }

        /// <summary>
        /// Unlike getCurrentUser, this returns null when the session user or its address is
        /// unavailable, with no fallback to the accounts.
        /// </summary>
        public Contact getSessionUser()
        {
            if (m_session.CurrentUser != null)
            {
                String email = OLUtils.emailFromRecipient(m_session.CurrentUser);
                if (email != null)
                {
                    return new Contact(email, m_session.CurrentUser.Name);
                }
            }
            return null;
        }

        public Contact getCurrentUser()
        {
            if (m_session.CurrentUser != null)
            {
                String email = OLUtils.emailFromRecipient(m_session.CurrentUser);
                if (email != null)
                {
                    return new Contact(email, m_session.CurrentUser.Name);
                }
            }
            // Falls back to the first account whose address and user name can be read; accounts
            // that throw are skipped.
            foreach (Account account in m_session.Accounts)
            {
                try
                {
                    return new Contact(account.SmtpAddress, account.UserName);
                }
                catch (Exception)
                {
                }
            }
            Log.error("Cannot get current user..");
            // The method never returns null: a placeholder contact is the last resort.
            return new Contact("Unknown@unknown", "Unknown Unknown");
        }

        public bool isCurrentGmail(String email)
        {
            String mygmail = Property.getStringProperty("gmail");
            if (email.ToLower().Equals(mygmail.ToLower()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares case-insensitively against the stored address, then the session user's address,
        /// then each account address. If the session has no current user, it returns false without
        /// checking the accounts.
        /// </summary>
        public bool isCurrentUser(String email)
        {
            String mygmail = Property.getStringProperty("gmail");
            if (email.ToLower().Equals(mygmail.ToLower()))
            {
                return true;
            }
            Recipient me = m_session.CurrentUser;
            if (me == null)
            {
                return false;
            }
            String myemail = OLUtils.emailFromRecipient(me);
            if (myemail != null && email.ToLower().Equals(myemail.ToLower()))
            {
                return true;
            }
            foreach (Account account in m_session.Accounts)
            {
                try
                {
                    if (email.ToLower().Equals(account.SmtpAddress.ToLower()))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        public bool isCurrentAccount(String email)
        {
            foreach (Account account in m_session.Accounts)
            {
                try
                {
                    if (email.ToLower().Equals(account.SmtpAddress.ToLower()))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// This is an exact, case-sensitive comparison with the session user's display name.
        /// </summary>
        public bool isNameCurrentUser(String name)
        {
            Recipient me = m_session.CurrentUser;
            if (me == null)
            {
                return false;
            }
            return me.Name.Equals(name);
        }
        
    }
}
