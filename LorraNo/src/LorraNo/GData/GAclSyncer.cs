/*
 * Reconciles the share_to column of the local contact table with the access-control entries on the
 * account's Google calendars. doSync first has GCalClient.getAcls call processAclEntry back for
 * each entry, which fills the gacls map keyed by scope value. Then, unless a stop is requested, it
 * runs four passes in order: mark contacts already shared on Google, create shares for contacts
 * marked to share, revoke shares for contacts marked to unshare, and reset shared contacts whose
 * entry is gone. The map is cleared after every run, whether it succeeds or fails.
 */
using Google.GData.AccessControl;
using LorraNo.Catalog;
using LorraNo.Common;
using LorraNo.Helpers;
using System;
using System.Collections.Generic;

namespace LorraNo.GData
{
    public class GAclSyncer : GCalAclProcessor
    {
        GCalClient calClient;
        /// <summary>
        /// Keyed by ACL scope value, which is the address for user entries; processShareTo also
        /// adds entries under a contact's gmail, with a null value when that contact is the current
        /// user. A key seen twice makes Add in processAclEntry throw, which ends the fetch and
        /// makes doSync return false.
        /// </summary>
        Dictionary<string, AclEntry> gacls = new Dictionary<string, AclEntry>();

        public GAclSyncer(){
        }

        private bool stop()
        {
            return StateControl.instance.stop;
        }

        private void clearContainers()
        {
            gacls.Clear();
        }
        /// <summary>
        /// Returns true once the passes finish, even if a stop request skipped them. An exception
        /// from the fetch or from processAcls is logged and gives false.
        /// </summary>
        public bool doSync()
        {
            try
            {
                fetchGCalAcls();
                if (!stop())
                {
                    syncAcls();
                }
                clearContainers();
                return true;
            }
            catch (Exception e) { Log.error("GAclSyncer.doSync:" + e.Message); }

            clearContainers();
            return false;
        }

        private void fetchGCalAcls()
        {
            calClient = GDataClientFactory.createCalClient();
            if (calClient == null)
            {
                throw new Exception("Cannot connect to Google account");
            }

            calClient.getAcls(this);
        }

        /// <summary>
        /// Returning false when a stop is requested makes GCalClient.getAcls abandon the remaining
        /// entries and calendars.
        /// </summary>
        public bool processAclEntry(AclEntry acl)
        {
            // A public or domain entry names no address, so there is no contact to match.
            if (acl.Scope.Value != null)
                gacls.Add(acl.Scope.Value, acl);
            return !stop();
        }

        /// <summary>
        /// Marks contacts as shared for each entry whose role grants access and whose scope is a
        /// valid email, matching on either the email or gmail column. An address with no matching
        /// contact gets a new Contact built from it, which is then marked shared.
        /// </summary>
        private void processAcls()
        {
            Contact contact = null;
            foreach (AclEntry acl in gacls.Values)
            {
                if(stop()){break;}

                if (isShared(acl))
                {
                    string email = acl.Scope.Value;
                    if (Utils.isValidEmail(email))
                    {
                        ContactFetcher fetcher = new ContactFetcher();
                        using (DBCatalog catalog = CatalogFactory.catalog())
                        {
                            string sql = string.Format("select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE contact.email='{0}' OR contact.gmail='{1}'", escapeSql(email), escapeSql(email));
                            catalog.fetch(fetcher, sql);
                            int count = fetcher.count();

                            if (fetcher.count() == 0)
                            {
                                contact = new Contact(email, "");
                                catalog.add(contact);
                                updateShareTo(catalog, contact.email, (int)(Contact.ShareState.shared));
                            }
                            else
                            {

                                for (int i = 0; i < count; i++)
                                {
                                    contact = fetcher.getCalObject(i) as Contact;
                                    // A contact marked to unshare keeps that mark so
                                    // processUnShareTo can still revoke it later in this run; one
                                    // already shared needs no write.
                                    if (contact.sharedTo != Contact.ShareState.markedUnshare && contact.sharedTo != Contact.ShareState.shared)
                                    {
                                        updateShareTo(catalog, contact.email, (int)(Contact.ShareState.shared));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Free/busy, read and editor roles count as sharing; any other role, such as the none role
        /// that GCalClient.UnshareTo sets, does not.
        /// </summary>
        private bool isShared(AclEntry acl)
        {
            string role = acl.Role.Value;
            return role.Equals(AclRole.ACL_CALENDAR_FREEBUSY.Value) ||
                        role.Equals(AclRole.ACL_CALENDAR_READ.Value) ||
                        role.Equals(AclRole.ACL_CALENDAR_EDITOR.Value);
        }

        /// <summary>
        /// processShareTo records new entries in gacls and processUnShareTo looks entries up there,
        /// both before updateShareTo resets every shared contact with no entry in the map.
        /// </summary>
        private void syncAcls()
        {
            processAcls();
            processShareTo();
            processUnShareTo();
            updateShareTo();
        }

        /// <summary>
        /// Creates a free/busy share on Google for each contact marked to share, then marks it
        /// shared locally. The rows are read in a catalog that is closed before the network calls,
        /// and each update opens its own. A gmail of none is skipped and a failed share returns
        /// null, so both keep the mark and are retried on a later run. For the current user no ACL
        /// is created, but the contact is still marked shared.
        /// </summary>
        private void processShareTo()
        {
            try
            {

                ContactFetcher fetcher = new ContactFetcher();
                using (DBCatalog catalog = CatalogFactory.catalog())
                {
                    catalog.fetch(fetcher, "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE share_to=" + ((int)(Contact.ShareState.markedToShare)));
                }
                for (int i = 0; i < fetcher.count(); i++)
                {
                    if(stop())
                    {
                        break;
                    }

                    Contact contact = fetcher.getCalObject(i) as Contact;
                    if ("none".Equals(contact.gmail))
                    {
                        continue;
                    }

                    AclEntry entry = null;
                    if (!AccountManager.instance.isCurrentUser(contact.gmail))
                    {
                        entry = calClient.shareTo(contact.gmail);

                        if (entry == null)
                        {
                            continue;
                        }
                    }

                    using (DBCatalog catalog = CatalogFactory.catalog())
                    {
                        updateShareTo(catalog, contact.email, (int)(Contact.ShareState.shared));
                    }

                    // Recording the gmail keeps updateShareTo from resetting this contact; the
                    // check stops Add from throwing on a key already present.
                    if (!gacls.ContainsKey(contact.gmail))
                    {
                        gacls.Add(contact.gmail, entry);
                    }

                }
            }
            catch (Exception e)
            {
                Log.error("processShareTo:" + e.Message);
            }
        }

        /// <summary>
        /// A contact with no entry under its gmail, or with gmail none, has nothing to revoke and
        /// is only reset to noShare. Otherwise the entry's role is set to none. If that fails, a
        /// warning is logged and the mark stays, so the next run tries again.
        /// </summary>
        private void processUnShareTo()
        {
            try
            {

                ContactFetcher fetcher = new ContactFetcher();
                using (DBCatalog catalog = CatalogFactory.catalog())
                {
                    catalog.fetch(fetcher, "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE share_to=" + ((int)Contact.ShareState.markedUnshare));
                }
                for (int i = 0; i < fetcher.count(); i++)
                {
                    Contact contact = fetcher.getCalObject(i) as Contact;
                    if (!gacls.ContainsKey(contact.gmail) || "none".Equals(contact.gmail))
                    {
                        using (DBCatalog catalog = CatalogFactory.catalog())
                        {
                            updateShareTo(catalog, contact.email, (int)Contact.ShareState.noShare);
                        }
                        continue;   
                    }
                    AclEntry entry = gacls[contact.gmail];
                    if (!calClient.UnshareTo(entry))
                    {
                        Log.warn("Unshare failed for:" + contact.gmail);
                        continue;
                    }

                    using (DBCatalog catalog = CatalogFactory.catalog())
                    {
                        updateShareTo(catalog, contact.email, (int)Contact.ShareState.noShare);
                    }
                }
            }
            catch (Exception e)
            {
                Log.error("processUnShareTo:" + e.Message);
            }
        }

        private void updateShareTo()
        {
            ContactFetcher fetcher = new ContactFetcher();
            try
            {
                using (DBCatalog catalog = CatalogFactory.catalog())
                {
                    catalog.fetch(fetcher, "select id, email,gmail,fname,lname, share_to,share_from,last_note from contact WHERE share_to=" + ((int)Contact.ShareState.shared));
                    for (int i = 0; i < fetcher.count(); i++)
                    {
                        Contact contact = fetcher.getCalObject(i) as Contact;
                        // Both columns are checked because processAcls matches an entry's scope
                        // against either email or gmail.
                        if (!gacls.ContainsKey(contact.gmail) && !gacls.ContainsKey(contact.email))
                        {
                            // noShare is written for contacts whose ACL entry has disappeared.
                            updateShareTo(catalog, contact.email, (int)Contact.ShareState.noShare);
                        }
                    }
                }
            }catch(Exception e)
            {
                Log.error("updatedShareTo:" + e.Message);
            }

        }

        private void updateShareTo(DBCatalog catalog, string email, int status)
        {
            string sql = string.Format("UPDATE contact SET share_to={0} WHERE email= '{1}'", status, escapeSql(email));
            catalog.execSimple(sql);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b; null is returned as null.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
