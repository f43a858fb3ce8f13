using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;
using mshtml;
using SHDocVw;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.Devices;

namespace EvnoVel
{
    /// <summary>
    /// Microsoft Internet Explorer (MSIE) web browser control.
    /// </summary>
    public partial class IEbrowser
    {
        /// <summary>
        /// init.
        /// </summary>
        public IEbrowser()
            : this(string.Empty)
        {

        }

        /// <summary>
        /// Creates the browser, joins it to the pool and opens the url when one is given.
        /// </summary>
        /// <param name="url"></param>
        public IEbrowser(string url)
        {
            Browser = new InternetExplorer();
            Browser.DocumentComplete += BrowserComplete;
            Browser.BeforeNavigate2 += BrowserBeforeNavigate;
            Browser.NavigateError += BrowserNavigateError;
            Browser.OnQuit += Close;
            pool.Add(this);

            if (!string.IsNullOrEmpty(url))
            {
                Navigate(url);
            }
        }

        /// <summary>
        /// Occurs when the window of this object is about to be closed.
        /// </summary>
        public event CloseHandler OnClose;

        /// <summary>
        /// Occurs when the document has been completely loaded and
        /// initialized.
        /// </summary>
        public event CompleteHandler OnComplete;

        /// <summary>
        /// Occurs before navigation to a frame or document begins.
        /// </summary>
        public event BeforeNavigateHandler OnBeforeNavigate;

        /// <summary>
        /// Occurs when an error is encountered during navigation.
        /// </summary>
        public event NavigateErrorHandler OnNavigateError;

        #region Properties

        /// <summary>
        /// Get the Browser Object.
        /// </summary>
        public InternetExplorer Browser { get; private set; }

        #endregion

        #region Fields
        private static Logger logger = new Logger(typeof(IEbrowser));
        static HashSet<IEbrowser> pool = new HashSet<IEbrowser>();
        #endregion

        #region Public Method
        /// <summary>
        /// get pool count.
        /// </summary>
        public static int GetPoolCount()
        {
            return pool.Count();
        }

        /// <summary>
        /// remove all browser from pool.
        /// </summary>
        public static void RemoveAll()
        {
            logger.ExtendLog("pool count:" + pool.Count.ToString());

            // Quit removes this instance from the pool before anything else, so each pass shrinks
            // the set and the loop ends. If Quit threw before that removal, the loop would never
            // end, but Quit swallows its exceptions after the remove.
            while (pool.Count > 0)
            {
                // HashSet has no indexer, so ElementAt(0) enumerates to get whichever entry comes
                // first. The order in which browsers are closed is therefore unspecified.
                pool.ElementAt(0).Quit();
            }

            logger.ExtendLog("pool cleared.");
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProc;
            public IntPtr hThread;
            public int dwProcId;
            public int dwThreadId;
        }
        // this function will open IE browser
        [DllImport("ieframe.dll")]
        private static extern bool IELaunchURL([MarshalAs(UnmanagedType.LPWStr)]string url, ref PROCESS_INFORMATION pProcInfo, ref IELAUNCHURLINFO lpInfo);
        // this structure is used to convert from C++ type
        [StructLayout(LayoutKind.Sequential)]
        private struct IELAUNCHURLINFO
        {
            public int cbSize;
            public int dwCreationFlags;
        }
        [DllImport("user32", SetLastError = true)]
        private static extern int GetWindowThreadProcessId(int hWnd, ref int lpdwProcessId);

        Process process;

        /// <summary>
        /// Navigate
        /// </summary>
        /// <param name="url"></param>
        public void Navigate(string url)
        {
            // Only the "&password=" form of the current user's password is masked in the log. A
            // password sent under another key or in another position is logged as it stands.
            string strLogUrl = url.ToString().Replace("&password=" + WELLERIOManager.UserInfo.GetAttribute("Password"), "&password=****");
            logger.ExtendLog("About to call IE with web string:" + strLogUrl);

            object flags = Type.Missing;
            object obj2Url = url;

            // The timer is armed around Navigate2 so a hung call can end in
            // WELLERIOManager.KillProcess after TimeOutInterval; it is stopped however Navigate2 ends.
            ATTimer timer = new ATTimer(WELLERIOManager.TimeOutInterval, WELLERIOManager.KillProcess, this);
            try
            {
                Browser.Navigate2(ref obj2Url, ref flags, ref flags, ref flags, ref flags);
            }
            finally
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// navigate.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postdata"></param>
        public void Navigate(string url, Hashtable postdata)
        {
            logger.ExtendLog("About to call IE with web string:" + url);
            object flags = Type.Missing;
            object obj2Url = url;

            // IndexOf > 0 means a match at position 0 is not treated as a login URL. When the URL
            // does match, the stored credentials are added to the form fields.
            if (url.IndexOf(Constant.PreLoginUrlStr) > 0)
            {
                // Hashtable.Add throws if the caller already supplied "username" or "password".
                // The same holds for a cookie name in AddCookiesToPostData that is already a key.
                postdata.Add("username", WELLERIOManager.UserInfo.GetAttribute("Username"));
                postdata.Add("password", WELLERIOManager.UserInfo.GetAttribute("Password"));
            }
            // Cookies for this URL are sent as ordinary form fields, so they go out in the POST
            // body and not as a Cookie header.
            AddCookiesToPostData(url, ref postdata);
            StringBuilder stringBuider = new StringBuilder();
            // Hashtable order is unspecified, so the field order in the body can differ from run
            // to run.
            foreach (string key in postdata.Keys)
            {
                string value = postdata[key] == null ? string.Empty : postdata[key].ToString();
                // "%" is escaped first so the "%" introduced by the later replacements is not
                // escaped a second time. For example, "a&b%" becomes "a%26b%25". Each pair is
                // prefixed with "&", and UrlEncode strips the first one.
                stringBuider.Append("&").Append(key).Append("=").Append(value.Replace("%", "%25").Replace("&", "%26").Replace(" ®", "%ae"));
            }

            // The body is sent as UTF-8 bytes. Navigate2 expects the post data as a byte array.
            object postData = new System.Text.UTF8Encoding().GetBytes(UrlEncode(stringBuider));
            object headers = @"content-type:application/x-www-form-urlencoded";
            ATTimer timer = new ATTimer(WELLERIOManager.TimeOutInterval, WELLERIOManager.KillProcess, this);
            try
            {
                Browser.Navigate2(ref obj2Url, ref flags, ref flags, ref postData, ref headers);
            }
            finally
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Show the browser.
        /// </summary>
        public void Show()
        {
            Browser.Visible = true;
            logger.ExtendLog("IE has fully downloaded the webpage.");
        }

        /// <summary>
        /// Set the browser size.
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        public void SetBrowserSize(int width, int height)
        {
            Browser.Width = width;
            Browser.Height = height;
        }

        /// <summary>
        /// Set the browser follower all the item.
        /// </summary>
        /// <param name="isFull"></param>
        public void SetBrowserWindowStyle(bool isFull)
        {
            if (!isFull)
            {
                SetBrowserWindowStyle(false, 0, true, false);
            }
            else
            {
                SetBrowserWindowStyle(true, 1, true, true);
            }
        }

        /// <summary>
        /// Set the browser follower all the item.
        /// </summary>
        public void SetBrowserWindowStyle(bool showMenuBar, int toolBar, bool showStatusBar, bool showAddressBar)
        {
            Browser.MenuBar = showMenuBar;
            Browser.ToolBar = toolBar;
            Browser.StatusBar = showStatusBar;
            Browser.AddressBar = showAddressBar;
        }

        /// <summary>
        /// Hide the browser.
        /// </summary>
        public void Hide()
        {
            Browser.Visible = false;
        }

        /// <summary>
        /// refresh browser.
        /// </summary>
        public void Refresh()
        {
            Browser.Refresh();
        }

        /// <summary>
        /// Close browser.
        /// </summary>
        public void Close()
        {
            if (OnClose != null)
            {
                OnClose();
            }
        }

        /// <summary>
        /// Set by BrowserComplete. Nothing shown here ever resets it to false.
        /// </summary>
        private bool isCompleted; // true when the browser is downloaded completely and false when not.

        /// <summary>
        /// browser complete handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>        
        public void BrowserComplete(object sender, ref object e)
        {
            logger.ExtendLog("BrowserComplete Handler Called");
            // The flag is set before the handlers run, so a handler already sees the page as
            // complete.
            isCompleted = true;

            if (OnComplete != null)
            {
                logger.ExtendLog("About to call OnComplete Handler");
                OnComplete(sender, ref e);
            }
        }

        /// <summary>
        /// Execute a script function in the webpage.
        /// </summary>
        /// <param name="script"></param>
        public void ExecuteScript(string script)
        {
            ((IHTMLDocument2)Browser.Document).parentWindow.execScript(script, "javascript");
        }

        /// <summary>
        /// Get the document.
        /// </summary>
        /// <returns></returns>
        public object GetDocument()
        {
            return Browser.Document;
        }

        public string GetURL()
        {

            return Browser.LocationURL;
        }

        /// <summary>
        /// Get the value from the textbox
        /// </summary>
        /// <returns></returns>
        public string GetElementValue(string elementID)
        {
            try
            {
                logger.ExtendLog("About to call _browser.Document");
                IHTMLDocument2 doc = Browser.Document as IHTMLDocument2;

                logger.ExtendLog("About to call doc.all.item(elementID, 0)");
                // doc.all.item(id, 0) returns the first element with that id or name. An element
                // that is not an input casts to null and is reported as empty.
                IHTMLInputElement element = doc.all.item(elementID, 0) as IHTMLInputElement;

                if (element == null)
                {
                    logger.ExtendLog("Input is null");
                    return string.Empty;
                }
                // Null and empty values are both returned as string.Empty, so callers cannot tell
                // a missing input from an empty one.
                if (string.IsNullOrEmpty(element.value))
                {
                    logger.ExtendLog("Input value is null or empty");
                    return string.Empty;
                }
                logger.ExtendLog("Input value returned is: " + element.value);
                return element.value;
            }
            catch (Exception ex)
            {
                logger.ExtendLog("GetElementValue has thrown exception to get element: " + elementID);
                logger.ErrorLog(ex);
                return string.Empty;
            }

        }

        /// <summary>
        /// Close the current browser.
        /// </summary>
        public void Quit()
        {
            try
            {
                // Removal comes first so RemoveAll keeps making progress even when Browser.Quit or
                // the process cleanup throws. The empty catch discards those exceptions.
                pool.Remove(this);
                Browser.Quit();

                if (process != null)
                {
                    // For IE 8 or later only the Process handle is released. For version 7 or
                    // lower the process is killed. int.Parse throws on a non-numeric registry
                    // value, and that exception is swallowed here.
                    if (int.Parse(RegistryHelper.ReadIEVersion()) > 7)
                    {
                        process.Close();
                    }
                    else
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Encode the post data, dropping its leading separator.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public string UrlEncode(StringBuilder s)
        {
            string str = string.Empty;
            if (s.ToString().Length > 0)
            {
                // Substring(1) drops the leading "&" added by the caller. "\r\n" is replaced
                // before "\r\n ", so the "%0D%20" replacement can never match. An empty builder
                // returns string.Empty.
                str = s.ToString().Substring(1).Replace("\t", "%09").Replace(" ", "%20").Replace("\r\n", "%0D%0A").Replace("’", "%27").Replace(".", "%2e").Replace("…", "%2e%2e%2e").Replace("\r\n ", "%0D%20").Replace("+", "%2b").Replace("-", "%2d").Replace("”", "%22").Replace("“", "%22").Replace("‘", "%27").Replace(">", "%3e");
            }
            return str;
        }

        /// <summary>
        /// Get the content of the script element with the specified Id.
        /// </summary>
        /// <param name="elementID"></param>
        /// <returns></returns>
        public string GetScriptElementValue(string elementID)
        {
            HTMLScriptElement element = (Browser.Document as IHTMLDocument2).all.item(elementID, 0) as HTMLScriptElement;

            if (element == null)
            {
                return string.Empty;
            }
            if (string.IsNullOrEmpty(element.innerHTML))
            {
                return string.Empty;
            }
            return element.innerHTML;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Upper bound on DoEvents passes in WaitUntilBrowserNotBusy before the navigation is
        /// stopped.
        /// </summary>
        private const int MaxLoopCount = 20000;
        /// <summary>
        /// Time-seeded, so each run of the process produces its own sequence of cache-busting
        /// numbers.
        /// </summary>
        private static readonly Random rand = new Random();

        #region public delegate
        // Define the BeforeNavigateHandler delegate.
        public delegate void BeforeNavigateHandler(object webBrowser, ref object url, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel);
        // Define the CloseHandler delegate.
        public delegate void CloseHandler();
        // Define the CompleteHandler delegate.
        public delegate void CompleteHandler(object sender, ref object e);
        // Define the NavigateErrorHandler delegate.
        public delegate void NavigateErrorHandler(object webBrowser, ref object url, ref object frame, ref object statusCode, ref bool cancel);
        #endregion

        #region public browser event
        /// <summary>
        /// The event that will occur before web navigation.
        /// </summary>
        /// <param name="webBrowser"></param>
        /// <param name="url"></param>
        /// <param name="flags"></param>
        /// <param name="targetFrameName"></param>
        /// <param name="postData"></param>
        /// <param name="headers"></param>
        /// <param name="cancel"></param>
        public void BrowserBeforeNavigate(object webBrowser, ref object url, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel)
        {
            if (OnBeforeNavigate != null)
            {
                OnBeforeNavigate(webBrowser, ref url, ref flags, ref targetFrameName, ref postData, ref headers, ref cancel);
            }
        }

        /// <summary>
        /// The event that will occur when the web navigation got error response.
        /// </summary>
        /// <param name="webBrowser"></param>
        /// <param name="url"></param>
        /// <param name="frame"></param>
        /// <param name="statusCode"></param>
        /// <param name="cancel"></param>
        public void BrowserNavigateError(object webBrowser, ref object url, ref object frame, ref object statusCode, ref bool cancel)
        {
            if (OnNavigateError != null)
            {
                OnNavigateError(webBrowser, ref url, ref frame, ref statusCode, ref cancel);
            }
        }
        #endregion

        /// <summary>
        /// Append a random number parameter to the url.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static string AddRandomParam2Url(string url)
        {
            string tempUrl = url;

            // "?" at position 0 counts as absent, so a URL that starts with "?" gets a second "?".
            if (url.IndexOf("?") > 0)
            {
                tempUrl += "&";
            }
            else
            {
                tempUrl += "?";
            }
            tempUrl += ("rndmnm=" + rand.Next());

            return tempUrl;
        }

        private void AddCookiesToPostData(string url, ref Hashtable postData)
        {
            CookieContainer cookieContainer = HttpRequest.CookieContainer;
            if (cookieContainer == null)
            {
                return;
            }
            // new Uri throws on a relative or malformed URL.
            Uri uri = new Uri(url);
            foreach (Cookie cookie in cookieContainer.GetCookies(uri))
            {
                postData.Add(cookie.Name, cookie.Value);
            }
        }

        /// <summary>
        /// Retrieve  browser object of IE process for vista
        /// </summary>
        /// <param name="url"></param>
        /// <param name="throwException"></param>
        /// <returns>will throw an exception if not found.</returns>
        private bool FindWindowVista(string url, bool throwException)
        {
            ShellWindows theIE = new ShellWindows();
            // Polls up to 200 times with 300 ms sleeps, about 60 seconds, until a shell window
            // belongs to the started process.
            for (int j = 0; j < 200; j++)
            {
                foreach (InternetExplorer ie in theIE)
                {
                    string browerName = Path.GetFileNameWithoutExtension(ie.FullName).ToLower();
                    if (browerName.Equals("iexplore"))
                    {
                        int processid = -1;
                        GetWindowThreadProcessId(ie.HWND, ref processid);

                        if (Marshal.GetLastWin32Error() == 0)
                        {
                            // Windows are matched by process id, and process must already be set.
                            // If it is null, process.Id throws.
                            if (processid != process.Id)
                            {
                                continue;
                            }
                            Browser = ie;
                            // Only the Vista variant waits for the matched browser to stop being
                            // busy before returning.
                            WaitUntilBrowserNotBusy(Browser);
                            return true;
                        }
                        else
                        {
                            logger.ExtendLog("In FindWindowVista() function, GetWindowThreadProcessId function error url=" + ie.LocationURL + "processId=" + process.Id);
                        }
                    }
                }
                System.Threading.Thread.Sleep(300);
            }
            foreach (InternetExplorer ie in theIE)
            {
                logger.ExtendLog("existed ie browser url:" + ie.LocationURL);
            }
            logger.ExtendLog("can't find ie browser.");
            if (throwException)
            {
                throw new Exception("can't find ie browser");
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// This function will try to find the IE browser that belongs to the
        /// started process and keep it.
        /// </summary>
        /// <returns></returns>
        private bool FindWindow(string url, bool throwException)
        {
            ShellWindows theIE = new ShellWindows();
            for (int j = 0; j < 200; j++)
            {
                foreach (InternetExplorer ie in theIE)
                {
                    string browerName = Path.GetFileNameWithoutExtension(ie.FullName).ToLower();
                    if (browerName.Equals("iexplore"))
                    {
                        int processid = -1;
                        GetWindowThreadProcessId(ie.HWND, ref processid);

                        if (Marshal.GetLastWin32Error() == 0)
                        {
                            if (processid != process.Id)
                            {
                                continue;
                            }
                            Browser = ie;
                            return true;
                        }
                        else
                        {
                            logger.ExtendLog("In FindWindow() function, GetWindowThreadProcessId function error url=" + ie.LocationURL + "processId=" + process.Id);
                        }
                    }
                }
                System.Threading.Thread.Sleep(300);
            }
            foreach (InternetExplorer ie in theIE)
            {
                logger.ExtendLog("ie browser url:" + ie.LocationURL);
            }
            logger.ExtendLog("can't find ie browser.");
            if (throwException)
            {
                throw new Exception("can't find ie browser");
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Get the IE process instance
        /// </summary>
        /// <param name="url"></param>
        /// <param name="startInfo"></param>
        /// <returns></returns>
        private Process GetIEProcess(string url, ProcessStartInfo startInfo)
        {
            Process processInstance = null;

            // IE 8 or later starts through the ProcessStartInfo. Older IE on NT 6 or later goes
            // through IELaunchURL, and every other case uses ProcessStartInfo.
            if (int.Parse(RegistryHelper.ReadIEVersion()) > 7)
            {
                processInstance = Process.Start(startInfo);
            }
            else if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
            {
                if (string.IsNullOrEmpty(url))
                {
                    logger.ExtendLog("GetIEProcess() function : Invalid parameter, the url is null or empty.");
                    return processInstance;
                }

                // call win32 API to start IE process in Vista OS.
                PROCESS_INFORMATION procInfo = new PROCESS_INFORMATION();
                IELAUNCHURLINFO elInfo = new IELAUNCHURLINFO();
                // cbSize must hold the marshalled size of the struct for the native call. A failed
                // launch leaves dwProcId at 0.
                elInfo.cbSize = Marshal.SizeOf(typeof(IELAUNCHURLINFO));
                IELaunchURL(url, ref procInfo, ref elInfo);
                if (procInfo.dwProcId == 0)
                {
                    logger.ExtendLog("GetIEProcess() function : IELaunchURL did not start IE.");
                    return processInstance;
                }
                processInstance = Process.GetProcessById(procInfo.dwProcId);
            }
            else
            {
                if (startInfo == null)
                {
                    logger.ExtendLog("GetIEProcess() function : Invalid parameter, the startInfo is null.");
                    return processInstance;
                }
                processInstance = Process.Start(startInfo);
            }

            return processInstance;
        }

        /// <summary>
        /// Wait until the IE browser is not busy when it creates.
        /// </summary>
        /// <param name="ie"></param>
        private void WaitUntilBrowserNotBusy(InternetExplorer ie)
        {
            if (ie != null)
            {
                int count = 0;
                // DoEvents keeps the message loop running while IE is busy. After MaxLoopCount
                // passes the navigation is stopped rather than waited on any longer.
                while (ie.Busy)
                {
                    count++;
                    Application.DoEvents();
                    if (count > MaxLoopCount)
                    {
                        ie.Stop();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// add _noframemerging 
        /// </summary>
        /// <param name="url"></param>
        private string AddNoMergeForIE8(string url)
        {
            string result = url;
            //if it is IE8 or later, will add " -noframemerging " before the url
            if (int.Parse(RegistryHelper.ReadIEVersion()) >= 8)
            {
                result = " -noframemerging " + result;
            }
            return result;
        }

        #endregion

    }
}
