/*
 * Callback interfaces that receive Google calendar events, calendar ACL entries, contacts and
 * contact groups one entry per call, each returning a bool.
 */
using Google.Contacts;
using Google.GData.AccessControl;
using Google.GData.Calendar;

namespace LorraNo.GData
{
	public interface GCalEventProcessor
	{
		bool processEventEntry(EventEntry evt);
	}

	public interface GCalAclProcessor
	{
		bool processAclEntry(AclEntry acl);
	}

	public interface GContactListener
	{
		bool processContact(Contact entry);
	}

	public interface GContactGroupListener
	{
		bool processGroup(Group group);
	}
}
