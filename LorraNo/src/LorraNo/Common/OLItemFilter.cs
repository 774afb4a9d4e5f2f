/*
 * Lists the items in one Outlook folder and passes each to an OLItemListener together with the
 * folder's default item type; the acceptor classes match a single item type.
 */
using System;
using Microsoft.Office.Interop.Outlook;

namespace LorraNo.Common
{
	public class OLItemFilter
	{
		private OlItemType m_type;
		public OLItemFilter(OlItemType type) {
			m_type = type;
		}
		
		public bool accept(OlItemType type) {
			return m_type == type;
		}
	}
	
	public class MailItemAcceptor:OLItemFilter {
		public MailItemAcceptor():base(OlItemType.olMailItem){
		}
	}
	
	public class ContactItemAcceptor:OLItemFilter {
		public ContactItemAcceptor():base(OlItemType.olContactItem){
		}
	}
	
	public class AppointmentItemAcceptor:OLItemFilter {
		public AppointmentItemAcceptor():base(OlItemType.olAppointmentItem){
		}
	}
	
	public class OLFolderItemEnumerator
	{
		private Folder m_folder;
		public OLFolderItemEnumerator(Folder folder) {
			m_folder = folder;
		}
		
		public void listItems(OLItemListener l)
		{
			foreach(Object item in m_folder.Items) {
				// The type passed is the folder's default item type, not the item's own type.
				if(!l.processItem(item, m_folder.DefaultItemType) ) {
					break;
				}
				// The COM reference is released after the listener returns true; when the listener
				// stops the loop, that last item is not released here.
				System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
			}
		}

	}
}
