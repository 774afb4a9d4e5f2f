/*
 * Creates a browser control for a URL, passing it the Outlook session, an Outlook item and a token
 * from settings. It shows the control as a custom task pane, 280 wide, attached to the given
 * window. Close removes the pane and disposes the browser. setPaneVisible uses pane directly, so
 * it must not be called after Close has set pane to null.
 */
using System;
using Microsoft.Office.Tools;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace LorraNo.Shared
{
	public class CustomPaneConnector
	{
		Object parentWin;
		CustomTaskPaneCollection customPanes;
		CustomTaskPane pane;
		string url;
		BrowserControl browserControl;
		
		public CustomPaneConnector( NameSpace session,
									object win , 
								    CustomTaskPaneCollection customPanes, 
								    string url, string title, object olItem)
		{
			parentWin = win;
			this.customPanes = customPanes;
			this.url = url;
			string token = global::LorraNo.Helpers.Settings.httpToken();
			browserControl = new BrowserControl( session, url , olItem, token);
			pane = customPanes.Add(browserControl, title, parentWin );			
			pane.Visible = true;
			pane.Width = 280;
		}
		
		public void setPaneVisible( bool visible ) {
			pane.Visible = visible;
			browserControl.Visible = visible;
		}
		
		public void Close() {
			if ( pane != null ) {
				customPanes.Remove(pane);
				pane = null;			
			}			
			browserControl.Dispose();
		}
		
		public CustomTaskPane Pane { get { return pane; }}
		public WebBrowser Browser  {get { return browserControl.Browser; }}
	}
}
