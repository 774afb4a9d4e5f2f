/*
 * Runs a task sync between Outlook and Google. sync fetches Google tasks, walks the Outlook tasks
 * through an OLTaskReceiver, and then runs syncTasks unless the shared stop flag is set. Both task
 * dictionaries are emptied on every exit, whether the sync succeeds or fails, so they hold data
 * only during one sync call. Any exception that reaches sync is caught there and turns into a
 * false result.
 */
using System;
using System.Collections.Generic;
using Google.GData.Client;
using Microsoft.Office.Interop.Outlook;
using LorraNo.Common;
using Google.GData.Extensions;
using System.Diagnostics;
using System.Security.Cryptography;
using LorraNo.Catalog;

namespace LorraNo.GData
{
	public class OLTaskReceiver : TaskListener {
		private OL2GTaskSyncer syncer;
		public OLTaskReceiver( OL2GTaskSyncer syncer) {
			this.syncer = syncer;
		}
		
		/// <summary>
		/// Checks the shared stop flag on every task and throws if it is set. Otherwise it returns
		/// true without storing anything from the item.
		/// </summary>
		public bool processItem( TaskItem item ){
			if (global::LorraNo.Common.StateControl.instance.stop)
				throw new System.Exception("Process terminated");			
			return true;
		}
	}

	public class OL2GTaskSyncer {
		private NameSpace m_session;
		
		public Dictionary<string, TaskItem> olTasks = new Dictionary<string, TaskItem>();
		public Dictionary<string, TaskItem>	newOlTasks = new Dictionary<string, TaskItem>();
		
		
		public OL2GTaskSyncer(NameSpace session) {
			m_session = session;
		}

		private void clearContainers() {
			olTasks.Clear();
			newOlTasks.Clear();
		}

		public bool sync() {
			try {
				fetchGTasks();
				fetchOlTasks();
				// don't even try if the process has terminated...
				if (!StateControl.instance.stop) 
					syncTasks();
				clearContainers();
				return true;
			}
			catch(System.Exception e) {
			}
			clearContainers();
			return false;
		}		
		
		private void fetchGTasks() {
		}

		public void fetchOlTasks() {
			OLTaskReceiver rec = new OLTaskReceiver( this );
			OLTodoEnumerator tasksEnum = new OLTodoEnumerator(m_session);
			tasksEnum.fetchOlTasks(rec);
		}

		private string addOlTaskToGoogle(TaskItem item)
		{			
			return "";
		}
		
		private void syncTasks()
		{
		}

	}

}
