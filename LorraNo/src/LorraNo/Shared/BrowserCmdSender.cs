/*
 * Calls named JavaScript functions in the page loaded in a WinForms WebBrowser; the constants are
 * the function names used. A call is made only when the page title is "LorraNo" and the document
 * exists. In every other case, and on any exception, the result is an empty string, so callers
 * cannot tell a failure from an empty reply.
 */
using System;
using System.Windows.Forms;

namespace LorraNo.Shared
{
    public class BrowserCmdSender
    {
        public const String SET_CURRENT_EVENT_DATE_TIME = "setCurrentEventDatetime";
        public const String UPDATE_CURRENT_EVENT_ATTENDEES = "updateCurrentEventAttendees";
        public const String SET_DISPLAY_WORKING_HOUR_ONLY = "setDisplayWorkingHourOnly";
        public const String SET_CURRENT_USER = "setCurrentUser";
        public const String GET_ATTENDEES = "getAttendees";
        public const String NOTIFY_KEY_STROKE = "notifyKeyStroke";
        public const String SET_CURRENT_SELECTED_MAIL = "setCurrentSelectedMailInfo";
        public const String HANDLE_PASTE = "handlePaste";
        public const String HANDLE_COPY = "handleCopy";
        public const String HANDLE_CUT = "handleCut";

        private WebBrowser browser;
        public BrowserCmdSender(WebBrowser browser)
        {
            this.browser = browser;
        }
        
        /// <summary>
        /// True only when the script's return value converts to exactly "OK". Empty-string
        /// fallbacks and null results, which Convert.ToString turns into "", give false.
        /// </summary>
        public bool invokeCall(String functionName, String[] args)
        {
            String ret = Convert.ToString(invokeCallObject(functionName, args));
            return "OK".Equals(ret);
        }

        public Object invokeCallObject(String functionName, String[] args)
        {
            String title = browser.DocumentTitle;
            // The title check keeps calls away from any page other than the expected one, such as
            // while it is still loading or after navigation away.
            if (!"LorraNo".Equals(title)) return "";
            try
            {
                // Locking on the browser instance serializes these calls with any other code that
                // locks the same object.
                lock (browser)
                {
                    System.Windows.Forms.HtmlDocument doc = browser.Document;
                    if (doc != null)
                    {
                        return doc.InvokeScript(functionName, args);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged with the function name and swallowed, and execution falls
                // through to the empty-string return.
                Helpers.Log.error("invokeCallObject:" + functionName + ", " + e.Message);
            }
            return "";
        }

        public String invokeCallString(String functionName, String[] args)
        {
            // A null script result becomes "" through Convert.ToString, so this never returns
            // null.
            return Convert.ToString(invokeCallObject(functionName, args));
        }

    }
}
