/*
 * Synchronises Outlook appointments and Google Calendar events in both directions, over a window
 * from now to one year ahead. sync fills four maps: Google events by Uid, Outlook items by
 * GlobalAppointmentID, and each side again by a signature hash. processEventEntry and
 * OLEventReceiver fill them. sync then pushes Outlook changes to Google, pulls Google changes into
 * Outlook, and finally carries deletions across. SyncIdPair keeps the id pairing and the last
 * stored hash of each side; a hash that differs from the stored one marks a side as changed. Pairs
 * handled in one step are removed from the maps so later steps skip them, and the maps are cleared
 * after every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Google.GData.Calendar;
using Google.GData.Extensions;
using LorraNo.Helpers;
using LorraNo.Common;
using LorraNo.Catalog;

namespace LorraNo.GData
{
    public class OL2GCalSyncer : GCalEventProcessor
    {
        private NameSpace m_session = null;

        /// <summary>
        /// Set in fetchGCalEvents. OLEventReceiver reads its userMail, so Google must be fetched
        /// before Outlook.
        /// </summary>
        public GCalClient calClient;
        /// <summary>
        /// Start of the sync window. It is set before either fetch, and OLEventReceiver reads it in
        /// its constructor.
        /// </summary>
        public DateTime startTime;
        /// <summary>
        /// The first entry delivered for a Uid is kept; later duplicates are ignored.
        /// </summary>
        private Dictionary<string, EventEntry> id2gcalEvents = new Dictionary<string, EventEntry>();
        public Dictionary<string, AppointmentItem> id2olEvents = new Dictionary<string, AppointmentItem>();
        /// <summary>
        /// Maps a signature hash to the first Google entry with that signature. This lets an
        /// unpaired Outlook item that already exists in Google be recognised.
        /// </summary>
        private Dictionary<string, EventEntry> sigmd52gcalEvents = new Dictionary<string, EventEntry>();
        public Dictionary<string, AppointmentItem> sigmd52olEvents = new Dictionary<string, AppointmentItem>();

        public OL2GCalSyncer(NameSpace session)
        {
            this.m_session = session;
        }

        private void clearContainers()
        {
            id2gcalEvents.Clear();
            id2olEvents.Clear();
            sigmd52gcalEvents.Clear();
            sigmd52olEvents.Clear();            
        }

        public bool sync()
        {
            try
            {               
                // With the property off, nothing is fetched and the run still reports success.
                bool syncGcal = Property.getBoolProperty("sync_gcal");
                if (!syncGcal)
                    return true;
                startTime = DateTime.Now;                
                fetchGCalEvents();
                fetchOlEvents();
                // If stop was requested during the fetches, no changes are made, but the maps are
                // still cleared and true is returned.
                if (!StateControl.instance.stop)
                {                   
                    syncEvents();
                    StateControl.instance.syncBusyFree = true;                    
                }
                clearContainers();
                return true;
            }
            catch (Exception e)
            {
                Log.error("OL2GCalSyncer.sync:" + e.Message);
            }
            clearContainers();
            return false;
        }

        private bool acceptGEvent(EventEntry entry)
        {            
            // Google events with an empty title are never collected, so they take part in no step.
            if (entry.Title.Text.Length == 0)
                return false;
            return true;
        }

        public bool processEventEntry(EventEntry entry)
        {            
            if (acceptGEvent(entry))
            {
                if (!id2gcalEvents.ContainsKey(entry.Uid.Value))
                {
                    id2gcalEvents.Add(entry.Uid.Value, entry);
                    string sig = EventConverter.entrySigMd5(entry);
                    if (!sigmd52gcalEvents.ContainsKey(sig))
                    {
                        sigmd52gcalEvents.Add(sig, entry);
                    }
                }
            }
            // Returns false once StateControl.stop has been set.
            return !StateControl.instance.stop;
        }

        private void sendUINotification()
        {
            GmailFailure f = new GmailFailure();
            NotificationCenter.instance.setNotification(f);
        }
        
        private void fetchGCalEvents()
        {
            calClient = GDataClientFactory.createCalClient();
            // A missing client aborts the run through sync's catch, which returns false.
            if (calClient == null)
                throw new Exception("Cannot connect to Google account");
            try
            {
                DateTime end = startTime.AddYears(1);
                calClient.getEventInRange(startTime, end, this);
                // The Gmail failure notice is cleared only after a successful fetch.
                NotificationCenter.instance.unsetNotification(NotificationId.GMAIL_FAILURE);
            }
            catch(Exception e)
            {
                sendUINotification();                
                Log.info(e.Message);
                // The exception is rethrown so that sync logs it and returns false.
                throw e;
            }                        
        }

        public void fetchOlEvents()
        {
            OLEventReceiver receiver = new OLEventReceiver(this);
            OLEventEnumerator enumerator = new OLEventEnumerator(m_session);
            enumerator.fetchOlEvents(receiver);            
        }

        private bool addGCalEventToOutlook(EventEntry entry)
        {
            AppointmentItem item = m_session.Application.CreateItem(OlItemType.olAppointmentItem) as AppointmentItem;
            try
            {
                EventConverter.eventEntry2OlEvent(entry, item, false);
                item.Save();
                string olmd5 = EventConverter.itemMd5(item);
                string gmd5 = EventConverter.entryMd5(entry);                               
                // The pairing and both hashes are stored right after saving, so on the next run
                // neither side looks changed.
                SyncIdPair.addIdPair(item.GlobalAppointmentID, entry.Uid.Value,olmd5,gmd5);
                return true;
            }
            catch (Exception e)
            {                                
                Log.error(e.Message);
            }
            return false;
        }
        
        /// <summary>
        /// Returns the new entry's Uid, or an empty string when any step fails.
        /// </summary>
        private string addOlEventToGoogle(AppointmentItem item)
        {
            EventEntry entry = new EventEntry();
            try
            {               
                EventConverter.olEvent2EventEntry(item, entry);               
                // The ids and the Google hash come from the entry the server returns, not from the
                // local one.
                EventEntry newEntry = calClient.addEntry(entry);
                string olmd5 = EventConverter.itemMd5(item);
                string gmd5 = EventConverter.entryMd5(newEntry);
                SyncIdPair.addIdPair(item.GlobalAppointmentID, newEntry.Uid.Value , olmd5,gmd5);
                return newEntry.Uid.Value;
            }
            catch (Exception e)
            {               
                Log.error("addOlEventToGoogle:" + e.Message);
            }
            return "";
        }
        
        /// <summary>
        /// Outlook-to-Google update: copies the item into the entry, updates it on the server, then
        /// stores the new Google hash and the Outlook hash the caller computed.
        /// </summary>
        private void doUpdate(AppointmentItem item, EventEntry entry, string olmd5)
        {            
            try
            {              
                EventConverter.olEvent2EventEntry(item, entry);
                entry.Update();
                string gmd5 = EventConverter.entryMd5(entry);
                SyncIdPair.saveGmd5(entry.Uid.Value, gmd5);
                SyncIdPair.saveOlmd5(item.GlobalAppointmentID, olmd5);
            }
            catch (Exception e)
            {
                Log.error(e.Message);
                Log.error(e.StackTrace);
            }
        }

        /// <summary>
        /// Google-to-Outlook update. It applies only when the item's organizer is the current user;
        /// otherwise nothing is written, including the stored hashes.
        /// </summary>
        private void doUpdate(EventEntry entry, AppointmentItem item, string gmd5)
        {
            try
            {
                String organizer = item.Organizer;
                if (organizer != null && AccountManager.instance.isNameCurrentUser(organizer))                
                {
                    Log.info("Update OL event:" + entry.Title.Text);
                    EventConverter.eventEntry2OlEvent(entry, item, true);
                    item.Save();
                    string olmd5 = EventConverter.itemMd5(item);
                    SyncIdPair.saveOlmd5(item.GlobalAppointmentID, olmd5);
                    SyncIdPair.saveGmd5(entry.Uid.Value, gmd5);                  
                }                               
            }
            catch (Exception e)
            {
                Log.error(e.Message);
                Log.error(e.StackTrace);
            }
        }

        private EventEntry findEventEntry(string id)
        {
            if (id2gcalEvents.ContainsKey(id))
            {
                return id2gcalEvents[id];
            }
            return null;
        }

        /// <summary>
        /// For an unpaired item, adds it to Google unless its signature matches a fetched Google
        /// event. For a paired item whose hash changed, updates the paired Google entry. Handled
        /// items leave id2olEvents, and updated Google entries leave id2gcalEvents, so sync2Ol and
        /// the deletion checks do not touch them again.
        /// </summary>
        private void sync2Google()
        {
            List<string> removeList = new List<string>();
            foreach (AppointmentItem item in id2olEvents.Values)
            {
                if (StateControl.instance.stop)
                    break;
                string name = item.Subject;
                string gid = SyncIdPair.getGidFromOlId(item.GlobalAppointmentID);
                if (gid == null)
                {
                    string sig = EventConverter.itemSigMd5(item);
                    // An unpaired item whose signature is already in Google is not added and stays
                    // in the map. Because it has no pairing, the deletion checks pass over it.
                    if (!sigmd52gcalEvents.ContainsKey(sig))
                    {
                        addOlEventToGoogle(item);
                        //item is added to gogole - remove               
                        removeList.Add(item.GlobalAppointmentID);
                    }
                    else
                    {
                        Log.info(name + " skipped, not added to google");
                    }
                    continue;
                }

                string olmd5 = EventConverter.itemMd5(item);
                string olmd5_old = SyncIdPair.getOlmd5(item.GlobalAppointmentID);
                // A missing stored hash never equals the computed one, so that item is treated as
                // changed.
                if (!olmd5.Equals(olmd5_old))
                {
                    EventEntry entry = findEventEntry(gid);
                    // If the paired Google event was not fetched in this window, nothing is
                    // updated here.
                    if (entry != null)
                    {
                        Log.info("Update google event:" + name);
                        doUpdate(item, entry, olmd5);
                        // Dropping the Google entry stops sync2Ol from writing the same event back
                        // into Outlook.
                        id2gcalEvents.Remove(gid);
                        //1. id2olEvents hash cannot be modified in a foreach loop statement
                        //2. updated OL item still needs to be added to gmail
                        removeList.Add(item.GlobalAppointmentID);
                    }
                }
            }
            // Removal waits until after the loop because a Dictionary cannot be changed while it
            // is enumerated.
            foreach (var id in removeList)
            {
                id2olEvents.Remove(id);
            }            
        }

        private AppointmentItem findItem(string itemId)
        {
            if (id2olEvents.ContainsKey(itemId))
            {
                return id2olEvents[itemId];
            }
            return null;
        }

        /// <summary>
        /// True when any participant other than the organizer is the current account.
        /// </summary>
        private bool isCurrentUserRecipient(EventEntry entry)
        {
            foreach (Who atwho in entry.Participants)
            {
                if ("http://schemas.google.com/g/2005#event.organizer" == atwho.Rel)
                    continue;
                if (AccountManager.instance.isCurrentAccount(atwho.Email))
                    return true;
            }
            return false;
        }

        private void sync2Ol()
        {
            List<string> removeList = new List<string>();                       
            foreach (EventEntry entry in id2gcalEvents.Values)
            {
                if (StateControl.instance.stop)
                    break;
                string name = entry.Title.Text;
                string itemId = SyncIdPair.getOlIdFromGid(entry.Uid.Value);                
                if (itemId == null)
                {
                    string gsig = EventConverter.entrySigMd5(entry);
                    //skip if event creator is the current user
                    //or a duplicate location already exists  in Ol                    
                    if (isCurrentUserRecipient(entry) || sigmd52olEvents.ContainsKey(gsig))
                    {
                        Log.info(name + " skipped, not added to outlook");
                        continue;
                    }
                    addGCalEventToOutlook(entry);                                       
                    removeList.Add(entry.Uid.Value);
                    continue;
                }
                // The item can be absent because sync2Google already handled it or the receiver
                // filtered it out; the entry is then left alone.
                AppointmentItem item = findItem(itemId);
                if (item != null)
                {
                    string new_gmd5 = EventConverter.entryMd5(entry);
                    string cur_gmd5 = SyncIdPair.getGmd5(entry.Uid.Value);
                    if (!new_gmd5.Equals(cur_gmd5))
                    {                        
                        doUpdate(entry, item,new_gmd5);
                        // Both sides of the updated pair leave the maps, so the deletion checks
                        // skip them.
                        id2olEvents.Remove(itemId);
                        removeList.Add(entry.Uid.Value);
                    }
                }
            }
            foreach (var uid in removeList)
            {
                id2gcalEvents.Remove(uid);
            }                       
        }

        /// <summary>
        /// Order matters. Outlook edits are applied first and remove their Google entries, so
        /// sync2Ol cannot overwrite them. The deletion checks then see only pairs that neither step
        /// handled.
        /// </summary>
        private void syncEvents()
        {            
            sync2Google();  
            sync2Ol();            
            checkDeletions();            
        }

        /// <summary>
        /// A paired Google event whose Outlook item is not in id2olEvents counts as deleted in
        /// Outlook.
        /// </summary>
        private void checkOlDeletions()
        {
            //remove from google if it is deleted from Ol
            DateTime now = DateTime.Now;            
            foreach(EventEntry entry in id2gcalEvents.Values){
                if (StateControl.instance.stop)                    
                    break;
                string gid = entry.Uid.Value;
                string olid = SyncIdPair.getOlIdFromGid(gid);
                if (olid != null)
                {
                    object item = findItem(olid);
                    if (item == null)
                    {
                        DateTime entryTime = EventConverter.findEntryStartTime(entry).StartTime;
                        // Only events that start after now are deleted; past events are kept on
                        // both sides.
                        if (entryTime.CompareTo(now) > 0)
                        {
                            calClient.deleteEvent(entry);
                            SyncIdPair.deleteByOlId(olid);
                        }
                    }
                }
            }      
        }

        private void checkGCalDeletions()
        {
            //remove from Ol if it is deleted from google
            DateTime now = DateTime.Now;                   
            // Mirror of checkOlDeletions: a paired Outlook item whose Google event was not fetched
            // is deleted from Outlook, but only if it starts after now.
            foreach (AppointmentItem item in id2olEvents.Values)
            {
                if (StateControl.instance.stop)
                    break;
                string gid = SyncIdPair.getGidFromOlId(item.GlobalAppointmentID);
                if (gid == null)
                    continue;
                if (!id2gcalEvents.ContainsKey(gid))
                {                    
                    if (item.Start.CompareTo(now) > 0)
                    {                       
                        Log.info("Delete event from Ol:" + item.Subject);
                        item.Delete();
                        SyncIdPair.deleteByGid(gid);
                    }
                }
            }
        }

        private void checkDeletions()
        {
            // An exception in checkOlDeletions skips checkGCalDeletions; it is logged and does not
            // make sync fail.
            try
            {
                checkOlDeletions();
                checkGCalDeletions();
            }
            catch (Exception e)
            {
                Log.error("checkDeletions:" + e.Message);
            }
        }
    }
}
