/*
 * Walks every Outlook folder in the session depth-first, visiting each folder before its
 * subfolders and passing each to a FolderListener; a listener returning false ends the whole walk.
 * DefaultFolderListener collects the folders a FolderFilter accepts, and the acceptor subclasses
 * filter on a folder's default item type for mail, contacts, appointments or tasks. The
 * get*Folders methods pair a collecting listener with one acceptor and return the folders it
 * gathered.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace LorraNo.Common
{   
	public class DefaultFolderListener:FolderListener
	{
		private FolderFilter filter;
		private List<Folder> folders = new List<Folder>();
		public DefaultFolderListener(FolderFilter filter) {
			this.filter = filter;
		}
		
		/// <summary>
		/// Always returns true, so collection never stops the walk early.
		/// </summary>
		public bool processFolder(Folder folder)
		{
			String name = folder.Name;
			if( filter.accept(folder)) {
				folders.Add(folder);
			}
			return true;
		}
		
		public List<Folder> getFolders()
		{
			return folders;
		}
	}
	
	public class FolderFilter
	{
		private OlItemType m_type;
		public FolderFilter(OlItemType type) {
			m_type = type;
		}
		public bool accept(Folder folder) {
			return folder.DefaultItemType == m_type;
		}
	}
	
	public class MailFolderAcceptor:FolderFilter {
		public MailFolderAcceptor():base(OlItemType.olMailItem){
		}
	}
	
	public class ContactFolderAcceptor:FolderFilter {
		public ContactFolderAcceptor():base(OlItemType.olContactItem){
		}
	}
	
	public class AppointmentFolderAcceptor:FolderFilter {
		public AppointmentFolderAcceptor():base(OlItemType.olAppointmentItem){
		}
	}

    public class TaskFolderAcceptor : FolderFilter
    {
        public TaskFolderAcceptor() : base(OlItemType.olTaskItem)
        {
        }
    }
    public class OLFolderEnumerator
	{
		NameSpace m_session;
		
		public OLFolderEnumerator(NameSpace session) 
		{
			m_session = session;
		}


        public List<Folder> getMailFolders()
        {
            DefaultFolderListener l = new DefaultFolderListener(new MailFolderAcceptor());
            listFolders(l);
            return l.getFolders();
        }

        public List<Folder> getContactFolders()
        {
            DefaultFolderListener l = new DefaultFolderListener(new ContactFolderAcceptor());
            listFolders(l);
            return l.getFolders();
        }

        public List<Folder> getAppointmentFolders()
        {
            DefaultFolderListener l = new DefaultFolderListener(new AppointmentFolderAcceptor());
            listFolders(l);
            return l.getFolders();
        }

        public List<Folder> getTaskFolders()
        {
            DefaultFolderListener l = new DefaultFolderListener(new TaskFolderAcceptor());
            listFolders(l);
            return l.getFolders();
        }

        
        /// <summary>
        /// Starts from the top-level folders of the session; the private overload recurses into
        /// children and reports whether to keep going.
        /// </summary>
        public void listFolders(FolderListener l)
		{
			Folders folders = m_session.Folders;
			foreach( Folder folder in folders) {
				if( !l.processFolder(folder)) {					
					break;
				}					
				// A false result from anywhere deeper in the tree also stops the scan of the
				// remaining top-level folders.
				if( !listFolders(l, folder) ){
					break;
				}
			}
		}
		
		private bool listFolders(FolderListener l, Folder folder)
		{			
			foreach( Folder child in folder.Folders) {
				if( !l.processFolder(child)) {
					return false;
				}
				if( !listFolders(l, child) ){
					return false;
				}
			}
			return true;
		}
	}
}
