/*
 * Copies Outlook mail and calendar items to disk as header-and-body text files with their
 * attachments. It also removes expired mail from Outlook once it has been saved as .msg. Each
 * doSync run opens the mail list writer and walks the mail folders, then the calendar folders.
 * Folder listener classes run a restricted item query per folder and pass each item to
 * MailArchiver. After that the run records the sync time and walks the mail folders again with
 * MailRemover. Files are named by the item's md5 inside a date-based directory and are written
 * under a temporary name, then renamed. Loops stop when the shared stop flag is set.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

using Microsoft.Office.Interop.Outlook;

using LorraNo.Common;
using LorraNo.Catalog;
using LorraNo.Helpers;

namespace LorraNo.Shared
{
    public class MailArchiveBuilder : DataSyncer
    {
        /// <summary>
        /// Used when no sync time has been stored: 7300 days × 24 = 175200 hours, which in effect
        /// covers the whole history.
        /// </summary>
        static int INIT_SYNC_DAYS = 7300;
        /// <summary>
        /// Width a heading is padded to, so header values line up after the colon.
        /// </summary>
        static int HEADER_INDENT = 15;

        Microsoft.Office.Interop.Outlook.NameSpace m_session;
        MailListWriter mlistWriter = new MailListWriter();

        /// <summary>
        /// Start time of the current run in seconds. It is stored only after a successful archive.
        /// </summary>
        long lastMailArchiveTime;
        /// <summary>
        /// Stays false until one full calendar enumeration ends. Until then calendar folders are
        /// scanned without a query.
        /// </summary>
        bool initCalendarDone;

        /// <summary>
        /// False until the first doSync of this instance finishes. It widens the first query window
        /// by a week.
        /// </summary>
        bool initialSyncDone;
        int mailCount;

        public MailArchiveBuilder(Microsoft.Office.Interop.Outlook.NameSpace session)
        {
            this.m_session = session;
        }

        /// <summary>
        /// Returns false only when the session is offline. Otherwise it returns true whatever the
        /// archive result.
        /// </summary>
        protected override bool doSync()
        {
            // Make sure cursor is not switched to offline
            if (m_session.Offline) return false;

            Log.info("Start mail archiving");

            bool rc = false;
            lastMailArchiveTime = TimeConverter.dateTimeToSecond(DateTime.Now);
            // The stored time is set 5 minutes earlier than the actual start, so the next window
            // overlaps this run. A run starting at 10:00 stores 9:55.
            lastMailArchiveTime -= 5 * 60; // reduce by 5 mins for sure

            if (mlistWriter.open())
            {
                rc = archive();
                mlistWriter.close();
            }

            mailCount = 0;
            // The time advances only if the archive was not stopped or failed and the session is
            // still online. Otherwise the next run reuses the old time and rescans the same
            // window.
            if (rc && !m_session.Offline)
            {
                setLastMailSyncTime();
            }

            // Expiry runs even when archiving failed or the writer did not open.
            removeExpired();

            initialSyncDone = true;
            return true;
        }

        protected override int getInterval()
        {
            return 600; // in every 10 minutes for safety
        }

        /// <summary>
        /// A stored value of 0 means no archive has ever completed. The shared
        /// initialArchiveCompleted flag is set from that value as a side effect.
        /// </summary>
        private long getLastMailSyncTime()
        {
            long lastTime = Property.getLongProperty("last_mail_content_sync_time");
            LorraNo.Common.StateControl.instance.initialArchiveCompleted = (lastTime != 0);
            return lastTime;
        }

        private void setLastMailSyncTime()
        {
            // This is an update only, so the property row must already exist for the time to be
            // saved.
            string sql = String.Format("update properties set value={0} where key='last_mail_content_sync_time'",
                lastMailArchiveTime);

            using (DBCatalog cat = CatalogFactory.catalog())
            {
                cat.execSimple(sql);
            }

            LorraNo.Common.StateControl.instance.initialArchiveCompleted = true;
        }

        /// <summary>
        /// Pads with spaces so content starts after the colon plus enough spaces to fill
        /// HEADER_INDENT. "From" gets 11 spaces and "message-id" gets 5. A heading longer than 15
        /// characters, such as "ConversationTopic", gets none because padding goes negative.
        /// </summary>
        protected String getHeading(String heading, String content)
        {
            StringBuilder sb = new StringBuilder(HEADER_INDENT);
            sb.Append(heading);
            sb.Append(":");
            int padding = HEADER_INDENT - heading.Length;
            for (int i = 0; i < padding; i ++)
            {
                sb.Append(" ");
            }
            sb.Append(content);
            return sb.ToString();
        }

        /// <summary>
        /// Writes header lines, a blank line and then the body. The CC and Attachment lines appear
        /// only when their values are non-empty. On any exception the error is logged and the
        /// method returns false, possibly after a partial write that the caller then discards.
        /// </summary>
        private bool storeMail(ItemWrapper wrapper, StreamWriter wr)
        {
            try
            {
                wr.WriteLine(getHeading("From", wrapper.getSender()));
                wr.WriteLine(getHeading("To", wrapper.getRecipients()));
                string cc = wrapper.getCCs();
                if (cc.Length > 0) wr.WriteLine(getHeading("CC", cc));
                wr.WriteLine(getHeading("Date", wrapper.getDate()));
                wr.WriteLine(getHeading("message-id", wrapper.getMessageId()));
                wr.WriteLine(getHeading("Subject", wrapper.getSubject()));
                wr.WriteLine(getHeading("MessageType", wrapper.getMessageType()));
                string atheader = wrapper.getAttachmentHeader();
                if (atheader.Length > 0) wr.WriteLine(getHeading("Attachment", atheader));
                wr.WriteLine(getHeading("ThreadId", ItemWrapper.itemMd5(wrapper)));
                wr.WriteLine(getHeading("ConversationTopic", wrapper.getConversationTopic()));
                wr.WriteLine(getHeading("GroupId", wrapper.getConversationIndex()));

                wr.WriteLine();
                wr.WriteLine(wrapper.getBody());
                return true;
            }
            catch (System.Exception e)
            {
                Log.error("storeMail:" + e.Message);
                Log.error("storeMail:" + e.StackTrace);
            }
            return false;
        }

        private string archiveDirPathFromItem(ItemWrapper wrapper)
        {
            string path = OLUtils.dateTimeToArchivePath(wrapper.getDateTime());
            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Exists) dir.Create();
            return path;
        }

        /// <summary>
        /// Returns null to skip an attachment in any of these cases: its name starts with
        /// "image00"; its file name part is empty, "." or ".."; its full path resolves outside the
        /// message's directory; or the file already exists. Attachments go into a subdirectory
        /// named by the md5 of the message id.
        /// </summary>
        private string attachmentFilePathFromItem(ItemWrapper wrapper, Attachment att)
        {
            if (att.FileName.StartsWith("image00")) return null; // ignore logo in signature

            String mid = OLUtils.calculateMD5Hash(wrapper.getMessageId());
            string path = archiveDirPathFromItem(wrapper) +
                "\\" + mid;
            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Exists) dir.Create();

            // Path.GetFileName drops any directory parts from the attachment's name. The full-path
            // prefix test below then confirms the target stays inside path.
            string fileName = Path.GetFileName(att.FileName);
            if (String.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..") return null;

            string filepath = path + "\\" + fileName;
            string baseDir = Path.GetFullPath(path + "\\");
            if (!Path.GetFullPath(filepath).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return null;

            FileInfo finfo = new FileInfo(filepath);
            if (finfo.Exists) return null; // already stored, md5

            return filepath;
        }

        /// <summary>
        /// Looks for a .txt file named by the raw message id rather than by the md5, in the same
        /// dated directory.
        /// </summary>
        private bool oldArchiveExists(ItemWrapper wrapper)
        {
            String path = archiveDirPathFromItem(wrapper);

            string filepath = path + "\\" + wrapper.getMessageId() + ".txt";
            FileInfo finfo = new FileInfo(filepath);
            return finfo.Exists;
        }

        /// <summary>
        /// Returns the target path, or null when that file already exists. In the null case it
        /// first stores the item's attachments, so attachments that have since appeared are still
        /// picked up. isArchived goes through here too and so gets the same side effect.
        /// </summary>
        private string md5FilePathFromItem(ItemWrapper wrapper, String ext)
        {
            String path = archiveDirPathFromItem(wrapper);

            string filepath = path + "\\" + ItemWrapper.itemMd5(wrapper) + ext;
            FileInfo finfo = new FileInfo(filepath);
            if (finfo.Exists)
            {
                storeAttachments(wrapper); // store new attachments
                return null; // already stored, md5
            }

            return filepath;
        }

        private void deleteFile(FileInfo finfo)
        {
            if (finfo.Exists)
            {
                try
                {
                    finfo.Delete();
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Skips the item if either naming scheme already has its .txt. Otherwise the mail goes to
        /// a .intmp file, which becomes the final read-only file only when storeMail succeeds.
        /// </summary>
        public void createContentIndexFile(ItemWrapper wrapper)
        {
            DateTime dt = wrapper.getDateTime();
            if (oldArchiveExists(wrapper)) return; // already done for previous mail

            String mailfile = md5FilePathFromItem(wrapper, ".txt");
            if (mailfile == null) return; // already stored

            // temp file, once done rename it
            FileInfo tempfinfo = new FileInfo(mailfile + ".intmp");
            // Clears a temp file left by an earlier interrupted or failed run before creating a
            // new one.
            deleteFile(tempfinfo);

            FileStream filestream = null;

            try
            {
                filestream = File.Create(mailfile + ".intmp");
                StreamWriter wr = new StreamWriter(filestream, Encoding.UTF8);
                bool rc = storeMail(wrapper, wr);
                wr.Flush();
                filestream.Close();

                // mailCount counts only stored mails and is reset to 0 at the end of each doSync.
                if (rc)
                {
                    mailCount++;
                    tempfinfo.Refresh();
                    // MoveTo repoints tempfinfo at mailfile, so the read-only flag set next lands
                    // on the final file.
                    tempfinfo.MoveTo(mailfile);
                    tempfinfo.IsReadOnly = true;
                    mlistWriter.addMail(mailfile);
                }
                else tempfinfo.Delete();

                // Attachments are saved even when storeMail failed and the text file was
                // discarded.
                storeAttachments(wrapper);
            }
            catch (System.Exception e)
            {
                Log.error("createContentIndexFile:" + wrapper.getSubject() + " error=" + e.Message);
                if (filestream != null) filestream.Close();
            }
        }

        /// <summary>
        /// Each attachment is saved to a temp name, renamed to its final name and marked read-only.
        /// A failure is logged and the loop moves on to the next attachment.
        /// </summary>
        private void storeAttachments(ItemWrapper wrapper)
        {
            String attpath = null;
            Attachments anAttachments = wrapper.getAttachments();
            if (anAttachments == null) return;

            foreach (Attachment anAttachment in anAttachments)
            {
                try
                {
                    attpath = attachmentFilePathFromItem(wrapper, anAttachment);
                    if (attpath == null) continue;

                    String temppath = attpath + ".lorrano.tmp";

                    FileInfo finfo = new FileInfo(temppath);
                    // Removes a leftover temp file. FileInfo.Delete does nothing when the file is
                    // absent.
                    finfo.Delete();
                    anAttachment.SaveAsFile(temppath);

                    FileInfo attFInf = new FileInfo(temppath);
                    attFInf.MoveTo(attpath);
                    attFInf.IsReadOnly = true;
                }
                catch (System.Exception e)
                {
                    Log.error("storeAttachments:" + e.Message);
                }
                // This pause is reached only for attachments that were attempted. A skipped
                // attachment hits continue and has no pause.
                Thread.Sleep(100);
            }
        }

        public bool archiveMailsFromMailFolder(Folder folder)
        {
            int hours = getMailSyncHours();
            String query = QueryMaker.findMailInLastNHours(hours);
            MailArchiver archiver = new MailArchiver(this);
            return queryForItems(folder, archiver, query);
        }

        /// <summary>
        /// MailArchiver handles calendar items too. The empty query on the first pass makes
        /// queryForItems take every item in the folder.
        /// </summary>
        public bool archiveEventsFromFolder(Folder folder)
        {
            MailArchiver archiver = new MailArchiver(this);
            String query = "";
            if (initCalendarDone) query = QueryMaker.findEventAfterToday();

            return queryForItems(folder, archiver, query);
        }

        /// <summary>
        /// Example with the last sync 3.5 hours ago (12600 s): 12600/3600 = 3, so 4 hours after the
        /// first run, or 3 + 168 = 171 hours before it. With no stored time it is 175200 hours.
        /// </summary>
        private int getMailSyncHours()
        {
            long lastTime = getLastMailSyncTime();
            int hours = INIT_SYNC_DAYS * 24; // default to entire history
            if (lastTime != 0)
            {
                long nowTime = TimeConverter.dateTimeToSecond(DateTime.Now);
                long lsecs = nowTime - lastTime;
                if (initialSyncDone)
                {
                    hours = (int)(lsecs / 3600 + 1);
                }
                else
                {
                    hours = (int)(lsecs / 3600 + 7 * 24); // 1 week cover
                }
            }

            return hours;
        }

        /// <summary>
        /// Returns false if the stop flag was set during enumeration or an exception escaped. In
        /// either case doSync keeps the old sync time.
        /// </summary>
        private bool archive()
        {
            try
            {
                MailFolderArchiver mfolderArchiver = new MailFolderArchiver(this);
                enumerateMailFolders(mfolderArchiver);

                CalendarFolderArchiver cfolderArchiver = new CalendarFolderArchiver(this);
                enumerateCalendarFolders(cfolderArchiver);
                return !m_ctl.stop;
            }
            catch (System.Exception e)
            {
                Log.error("archive:" + e.Message);
            }
            return false;
        }

        private void removeExpired()
        {
            int days = getExpirationDays();
            // A setting of 0 turns automatic removal off.
            if (days == 0) return;
            try
            {
                MailFolderRemover mfolderRemover = new MailFolderRemover(this);
                enumerateMailFolders(mfolderRemover);
            }
            catch (System.Exception e)
            {
                Log.error("removeExpired:" + e.Message);
            }
        }

        private int getExpirationDays()
        {
            return Property.getIntProperty("auto_remove_mail_days");
        }

        // return true if all entries are iterated
        private bool queryForItems(Folder folder, OLItemListener itemListener, String query)
        {
            // Items are filtered with Outlook's Restrict only when a query is given. It returns
            // false only when some item's processing threw. A stop or a false from the listener
            // breaks the loop but keeps true.
            bool retValue = true;
            Items anOLItems = null;
            if (query.Length > 0) anOLItems = folder.Items.Restrict(query);
            else anOLItems = folder.Items;

            int totalCount = anOLItems.Count;

            String fname = folder.Name;
            foreach (object item in anOLItems)
            {
                if (m_ctl.stop) break;
                try
                {
                    // Every item is passed with the mail item type, whatever it actually is.
                    if (itemListener.processItem(item, OlItemType.olMailItem) == false)
                    {
                        // break from idle and syn control
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    Log.error("queryForItems, folder=:" + fname + ", error=" + e.Message);
                    Log.error("queryForItems:" + e.StackTrace);
                    retValue = false; // process (pump) got exception
                }
            }

            return retValue;
        }

        public bool removeExpiredMailsFromMailFolder(Folder folder)
        {
            int days = getExpirationDays();
            if (days == 0) return true;

            // Example: 30 days gives a query for mail older than 720 hours.
            String query = QueryMaker.findMailOlderThanNHours(days * 24);
            MailRemover mremover = new MailRemover(this);
            Log.info("Remove Mail query, folder=" + folder.Name + "  query=" + query);

            return queryForItems(folder, mremover, query);
        }

        /// <summary>
        /// True when the md5-named .txt exists, which also stores any new attachments, or when the
        /// message-id-named .txt exists.
        /// </summary>
        public bool isArchived(ItemWrapper wrapper)
        {
            String mailfile = md5FilePathFromItem(wrapper, ".txt");
            return (mailfile == null || oldArchiveExists(wrapper));
        }

        /// <summary>
        /// Saves the item as .msg beside its .txt, using a temp name then a rename. It does nothing
        /// if the .msg already exists. Each save is followed by a 5 second pause.
        /// </summary>
        public void saveAsMessage(ItemWrapper wrapper)
        {
            String outFile = md5FilePathFromItem(wrapper, ".msg");
            if (outFile == null) return;

            String temppath = outFile + ".lorrano.tmp";
            wrapper.saveAs(temppath);
            FileInfo tempfinfo = new FileInfo(temppath);
            tempfinfo.MoveTo(outFile);
            Thread.Sleep(5000);
        }

        private void enumerateMailFolders(FolderListener folderListener)
        {
            OLFolderEnumerator fenumerator = new OLFolderEnumerator(m_session);
            List<Folder> folders = fenumerator.getMailFolders();

            // The folder listener's return value is not used. The loop checks m_ctl.stop instead.
            for (int i = 0; (i < folders.Count) && (!m_ctl.stop); i++)
            {
                Folder folder = folders[i];
                // Names are lowercased, so the exclusions of "deleted", "outbox" and "junk" ignore
                // case.
                String fname = folder.Name.ToLower();
                if (!fname.Contains("deleted") &&
                    !fname.Equals("outbox") &&
                    !fname.StartsWith("junk"))
                {
                    folderListener.processFolder(folder);
                }
            }
        }

        private void enumerateCalendarFolders(FolderListener folderListener)
        {
            OLFolderEnumerator fenumerator = new OLFolderEnumerator(m_session);
            List<Folder> folders = fenumerator.getAppointmentFolders();

            for (int i = 0; (i < folders.Count) && (!m_ctl.stop); i++)
            {
                Folder folder = folders[i];
                String fname = folder.Name.ToLower();
                if (!fname.Contains("deleted"))
                {
                    folderListener.processFolder(folder);
                }
            }
            // Set even if the loop ended early on stop, so later runs query only events after
            // today.
            initCalendarDone = true;
        }
    }

    public class MailFolderArchiver : FolderListener
    {
        MailArchiveBuilder builder;

        public MailFolderArchiver(MailArchiveBuilder builder)
        {
            this.builder = builder;
        }

        /// <summary>
        /// The archive result for the folder is ignored. The return value only reports whether to
        /// continue.
        /// </summary>
        public bool processFolder(Folder folder)
        {
            builder.archiveMailsFromMailFolder(folder);
            return !StateControl.instance.stop;
        }
    }

    public class MailFolderRemover : FolderListener
    {
        MailArchiveBuilder builder;

        public MailFolderRemover(MailArchiveBuilder builder)
        {
            this.builder = builder;
        }

        public bool processFolder(Folder folder)
        {
            builder.removeExpiredMailsFromMailFolder(folder);
            return !StateControl.instance.stop;
        }
    }

    public class CalendarFolderArchiver : FolderListener
    {
        MailArchiveBuilder builder;

        public CalendarFolderArchiver(MailArchiveBuilder builder)
        {
            this.builder = builder;
        }

        public bool processFolder(Folder folder)
        {
            builder.archiveEventsFromFolder(folder);
            return !StateControl.instance.stop;
        }
    }

    // various item processors
    public class MailArchiver : OLItemListener
    {
        MailArchiveBuilder builder;

        public MailArchiver(MailArchiveBuilder builder)
        {
            this.builder = builder;
        }

        /// <summary>
        /// The COM item is released on every path before returning, whether it was skipped or
        /// archived.
        /// </summary>
        public bool processItem(object item, OlItemType type)
        {
            ItemWrapper wrapper = ItemWrapper.createWrapper(item);
            if (wrapper == null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                return !StateControl.instance.stop; // irrelavent archiving
            }

            string subject = wrapper.getSubject();
            // Items with no subject and the availability-sharing notices named here are not
            // archived.
            if (subject == null || 
                subject.EndsWith("is sharing availability with you via LorraNo") ||
                subject.Equals("Request to share calendar availability via LorraNo"))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                return !StateControl.instance.stop;
            }

            builder.createContentIndexFile(wrapper);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            Thread.Sleep(50); // balance between speed and outlook freeness
            return !StateControl.instance.stop;
        }
    }

    public class MailRemover : OLItemListener
    {
        MailArchiveBuilder builder;
        int count;

        public MailRemover(MailArchiveBuilder builder)
        {
            this.builder = builder;
        }

        /// <summary>
        /// An item is saved as .msg and deleted from Outlook only when it is already archived or is
        /// an availability-sharing notice. Errors are logged and the item is still released.
        /// </summary>
        public bool processItem(object item, OlItemType type)
        {
            count++;
            try
            {
                ItemWrapper wrapper = ItemWrapper.createWrapper(item);
                if (wrapper == null) return !StateControl.instance.stop; // nothing todo
                string subject = wrapper.getSubject();
                if (builder.isArchived(wrapper) ||
                    subject.EndsWith("is sharing availability with you via LorraNo") ||
                    subject.Equals("Request to share calendar availability via LorraNo"))
                {
                    builder.saveAsMessage(wrapper);
                    wrapper.deleteItem();
                }
            }
            catch (System.Exception e)
            {
                Log.error("MailRemover.processItem:" + e.Message);
            }
            System.Runtime.InteropServices.Marshal.ReleaseComObject(item);

            // Each folder gets a new MailRemover, so at most 20 items are looked at per folder per
            // run. On the 20th item count is 20, false is returned and queryForItems stops.
            return (count < 20 ? (!StateControl.instance.stop) : false);
        }
    }
}
