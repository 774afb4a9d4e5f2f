/*
 * Callback interfaces that receive Outlook folders, appointments, contacts, tasks, table rows or
 * generic items one per call, plus AddressListener for a Catalog Contact. Every method returns a
 * bool to its caller.
 */
using Microsoft.Office.Interop.Outlook;
using LorraNo.Catalog;

namespace LorraNo.Common
{
    public interface FolderListener
    {
        bool processFolder(Folder folder);
    }

    public interface EventListener
    {
        bool processItem(AppointmentItem item);
    }

    public interface ContactListener
    {
        bool processItem(ContactItem citem);
    }

    public interface TaskListener
    {
        bool processItem(TaskItem item);
    }

    public interface OLRowListener
    {
        bool processRow(Row row, OlItemType type);
    }

    public interface OLItemListener
    {
        bool processItem(object item, OlItemType type);
    }

    ///<summary>
    ///Contact Selecter Listener interface
    /// </summary>
    public interface AddressListener
    {
        bool processContact(Contact c);
    }
}
