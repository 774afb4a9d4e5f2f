/*
 * A WinForms control that fills itself with a WebBrowser and navigates it to a url. If a cookie is
 * given, it first stores it under the name "emku" for that url through WinINet. The constructor
 * turns off navigation sounds for the whole process through urlmon. It then builds the browser and
 * gives page script a BrowserDataSource made from the Outlook session, this control and the given
 * item. setCookie stores a new cookie and navigates again, and Close removes and disposes the
 * browser and the control.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LorraNo.Shared
{
    public class BrowserControl : UserControl
    {
        /// <summary>
        /// Mirrors urlmon's feature list. The values are passed straight to
        /// CoInternetSetFeatureEnabled, so each must keep its native number. Only
        /// FEATURE_DISABLE_NAVIGATION_SOUNDS is used here.
        /// </summary>
        public enum INTERNETFEATURELIST : int
        {
            FEATURE_OBJECT_CACHING                    = 0,
            FEATURE_ZONE_ELEVATION                    = 1,
            FEATURE_MIME_HANDLING                     = 2,
            FEATURE_MIME_SNIFFING                     = 3,
            FEATURE_WINDOW_RESTRICTIONS               = 4,
            FEATURE_WEBOC_POPUPMANAGEMENT             = 5,
            FEATURE_BEHAVIORS                         = 6,
            FEATURE_DISABLE_MK_PROTOCOL               = 7,
            FEATURE_LOCALMACHINE_LOCKDOWN             = 8,
            FEATURE_SECURITYBAND                      = 9,
            FEATURE_RESTRICT_ACTIVEXINSTALL           = 10,
            FEATURE_VALIDATE_NAVIGATE_URL             = 11,
            FEATURE_RESTRICT_FILEDOWNLOAD             = 12,
            FEATURE_ADDON_MANAGEMENT                  = 13,
            FEATURE_PROTOCOL_LOCKDOWN                 = 14,
            FEATURE_HTTP_USERNAME_PASSWORD_DISABLE    = 15,
            FEATURE_SAFE_BINDTOOBJECT                 = 16,
            FEATURE_UNC_SAVEDFILECHECK                = 17,
            FEATURE_GET_URL_DOM_FILEPATH_UNENCODED    = 18,
            FEATURE_TABBED_BROWSING                   = 19,
            FEATURE_SSLUX                             = 20,
            FEATURE_DISABLE_NAVIGATION_SOUNDS         = 21,
            FEATURE_DISABLE_LEGACY_COMPRESSION        = 22,
            FEATURE_FORCE_ADDR_AND_STATUS             = 23,
            FEATURE_XMLHTTP                           = 24,
            FEATURE_DISABLE_TELNET_PROTOCOL           = 25,
            FEATURE_FEEDS                             = 26,
            FEATURE_BLOCK_INPUT_PROMPTS               = 27,
            FEATURE_ENTRY_COUNT                       = 28,
        }

        private string url;
        private Microsoft.Office.Interop.Outlook.NameSpace session;
        private WebBrowser browser;
        private string cookie;

        /// <summary>
        /// Scope flags for CoInternetSetFeatureEnabled's dwFlags; only SET_FEATURE_ON_PROCESS is
        /// passed in this class.
        /// </summary>
        private const int SET_FEATURE_ON_THREAD = 0x00000001;
        private const int SET_FEATURE_ON_PROCESS = 0x00000002;
        private const int SET_FEATURE_IN_REGISTRY = 0x00000004;
        private const int SET_FEATURE_ON_THREAD_LOCALMACHINE = 0x00000008;
        private const int SET_FEATURE_ON_THREAD_INTRANET = 0x00000010;
        private const int SET_FEATURE_ON_THREAD_TRUSTED = 0x00000020;
        private const int SET_FEATURE_ON_THREAD_INTERNET = 0x00000040;
        private const int SET_FEATURE_ON_THREAD_RESTRICTED = 0x00000080;

        /// <summary>
        /// Stores a cookie in the WinINet store that the WebBrowser control uses, so requests from
        /// the browser carry it.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);

        /// <summary>
        /// With PreserveSig the HRESULT comes back as an int instead of being raised as an
        /// exception.
        /// </summary>
        [DllImport("urlmon.dll")]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        static extern int CoInternetSetFeatureEnabled(BrowserControl.INTERNETFEATURELIST FeatureEntry, [MarshalAs(UnmanagedType.U4)] int dwFlags, bool fEnable);

        /// <summary>
        /// Same as the four-argument constructor with no cookie, so none is set before the first
        /// navigation.
        /// </summary>
        public BrowserControl(Microsoft.Office.Interop.Outlook.NameSpace session, string url, object olItem) : this(session, url, olItem, null)
        {
        }
        
        public BrowserControl(Microsoft.Office.Interop.Outlook.NameSpace session, string url, object olItem, string cookie)
        {
            this.session = session;
            this.Visible = false;
            this.url = url;
            this.cookie = cookie;

            // With SET_FEATURE_ON_PROCESS, this setting applies to every browser in the process,
            // not just this one. The returned HRESULT is not checked.
            CoInternetSetFeatureEnabled(BrowserControl.INTERNETFEATURELIST.FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);

            createBrowser(olItem);
        }

        public void setCookie(string url, string cookie)
        {
            this.url = url;
            this.cookie = cookie;

            // The cookie is stored before Navigate, so the new request already carries it.
            InternetSetCookie(url,"emku", cookie);             
            browser.Navigate(url);                  
        }

        public void createBrowser(object olItem)
        {
            browser = new WebBrowser();
            browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(browser_DocumentCompleted);
            // hide scrollbar
            browser.ScrollBarsEnabled = false;           
            browser.Dock = DockStyle.Fill;

            browser.AllowWebBrowserDrop = false;             
            browser.IsWebBrowserContextMenuEnabled = false;
            browser.WebBrowserShortcutsEnabled = false;

            this.Dock = DockStyle.Fill;
            // for every item
            browser.ObjectForScripting = new BrowserDataSource(session, this, olItem);

            // The browser is added to the control's children before the cookie is set and
            // navigation starts.
            this.Controls.Add(browser);
            // A null cookie skips the WinINet call entirely.
            if (cookie != null)
            {
                InternetSetCookie(url, "emku", cookie);
            }
            
            browser.Navigate(url);
        }

        /// <summary>
        /// Removes the browser before disposing it, then disposes the control itself.
        /// </summary>
        public void Close()
        {            
            this.Controls.Remove(browser);
            browser.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Exposes the inner browser, whose state other code can read or drive.
        /// </summary>
        public WebBrowser Browser
        {
            get {return browser;}
        }

        /// <summary>
        /// The handler is attached in createBrowser but does nothing.
        /// </summary>
        public void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BrowserControl
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.CausesValidation = false;
            this.Name = "BrowserControl";
            this.ResumeLayout(false);

        }

    }
}
