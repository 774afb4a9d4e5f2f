/*
 * Collects Outlook tasks for a listener. It walks the task folders reported by OLFolderEnumerator
 * for the session, skips any folder whose name contains "deleted" in any letter case, filters each
 * folder with QueryMaker's restriction, and passes every TaskItem found to the listener. A false
 * return from the listener stops the current folder and all remaining folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace LorraNo.Common
{
    public class OLTodoEnumerator
    {
        private NameSpace m_session;

        public OLTodoEnumerator(NameSpace session)
        {
            m_session = session;
        }


        /// <summary>
        /// Returns false as soon as the listener rejects an item, so fetchOlTasks can break out.
        /// Items in the restricted set that are not TaskItem are skipped silently.
        /// </summary>
        private bool fetchTasksFromFolder(Folder folder, TaskListener l)
        {
            String findStr = QueryMaker.findTaskAfterToday();
            Items tasks = folder.Items.Restrict(findStr);

            foreach (var obj in tasks)
            {
                if (obj is TaskItem)
                {
                    TaskItem taskItem = obj as TaskItem;
                    if (!l.processItem(taskItem)) return false;
                }
            }
            return true;
        }

        public void fetchOlTasks(TaskListener l)
        {
            OLFolderEnumerator folderEnumerator = new OLFolderEnumerator(m_session);
            List<Folder> subFolders = folderEnumerator.getTaskFolders();
            for (int i = 0; i < subFolders.Count; i++)
            {
                Folder f = subFolders[i];
                String name = f.Name;
                // Lower-casing first makes "Deleted Items" and similar names match the lowercase
                // test.
                if (name.ToLower().Contains("deleted") == true)
                {
                    continue;
                }
                if (!fetchTasksFromFolder(f, l))
                {
                    break;
                }
            }
        }
    }
}
