// Stand-in: Internet Explorer's automation object (namespace SHDocVw, ieframe.dll) and the parts of its
// document model (namespace mshtml, mshtml.dll) the add-in reads. Pages are fetched over HTTP
// (redirects followed, cookies kept for the process); the document offers the page's <input> and
// <script> elements; the window is a plain form showing the page's text, and closing it (its Close
// button) quits the browser. Scripts are not run: execScript only logs what it is asked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using mshtml;

namespace SHDocVw
{
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);

    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel);

    public delegate void DWebBrowserEvents2_NavigateErrorEventHandler(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel);

    public delegate void DWebBrowserEvents2_OnQuitEventHandler();

    /// <summary>
    /// The browsers open in this process.
    /// </summary>
    public class ShellWindows : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            lock (InternetExplorer.Open)
            {
                // Lists only the browsers created in this process, as a copy taken under the lock,
                // whereas the shell's ShellWindows lists every open Internet Explorer and File
                // Explorer window.
                return InternetExplorer.Open.ToList().GetEnumerator();
            }
        }
    }

    /// <summary>
    /// One browser. Navigate2 fetches the page before it returns; the page's events
    /// (NavigateError, DocumentComplete) come afterwards on the thread that created the browser,
    /// through its message loop, as with Internet Explorer, and Busy is true until then.
    /// </summary>
    public class InternetExplorer
    {
        internal static readonly List<InternetExplorer> Open = new List<InternetExplorer>();

        /// <summary>
        /// INET_E_RESOURCE_NOT_FOUND, the status of a navigation that got no answer.
        /// </summary>
        private const int ResourceNotFound = unchecked((int)0x800C0005);

        private static readonly CookieContainer Cookies = new CookieContainer();
        private readonly SynchronizationContext ui = SynchronizationContext.Current;
        private readonly Thread uiThread = Thread.CurrentThread;
        private int navigation;
        private bool quit;
        private bool visible;
        private Form window;
        private TextBox address;
        private TextBox page;

        public InternetExplorer()
        {
            LocationURL = string.Empty;
            Width = 800;
            Height = 600;
            lock (Open)
            {
                Open.Add(this);
            }
        }

        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;

        public event DWebBrowserEvents2_NavigateErrorEventHandler NavigateError;

        public event DWebBrowserEvents2_OnQuitEventHandler OnQuit;

        public string LocationURL { get; private set; }

        /// <summary>
        /// The current page, an IHTMLDocument2.
        /// </summary>
        public object Document { get; private set; }

        public bool Busy { get; private set; }

        public string FullName
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer"), "iexplore.exe"); }
        }

        public int HWND
        {
            get
            {
                int handle = 0;
                OnUi(() => handle = (int)Window.Handle.ToInt64(), true);
                return handle;
            }
        }

        /// <summary>
        /// Width and Height are only stored and take effect when the page is next shown, whereas
        /// setting them on Internet Explorer resizes its window at once.
        /// </summary>
        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// MenuBar, ToolBar and StatusBar are only stored and change nothing on screen, unlike
        /// Internet Explorer, which shows or hides those bars.
        /// </summary>
        public bool MenuBar { get; set; }

        public int ToolBar { get; set; }

        public bool StatusBar { get; set; }

        /// <summary>
        /// Shows the address above the page.
        /// </summary>
        public bool AddressBar { get; set; }

        public bool Visible
        {
            get
            {
                return visible;
            }

            set
            {
                if (quit)
                {
                    return;
                }

                visible = value;
                OnUi(() =>
                {
                    if (value)
                    {
                        ShowPage(Window);
                        window.Show();
                    }
                    else if (window != null)
                    {
                        window.Hide();
                    }
                }, false);
            }
        }

        /// <summary>
        /// A GET of URL, or a POST of PostData (a byte[]) with Headers ("name: value" lines).
        /// </summary>
        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            bool cancel = false;
            if (BeforeNavigate2 != null)
            {
                BeforeNavigate2(this, ref URL, ref Flags, ref TargetFrameName, ref PostData, ref Headers, ref cancel);
            }

            if (!cancel)
            {
                // Flags and TargetFrameName reach BeforeNavigate2 but the fetch ignores them,
                // whereas Internet Explorer honours them, for example by opening a new window or
                // targeting a frame.
                Load(Convert.ToString(URL), PostData as byte[], Headers as string);
            }
        }

        /// <summary>
        /// Fetches the current page again (by GET).
        /// </summary>
        public void Refresh()
        {
            if (LocationURL.Length > 0)
            {
                Load(LocationURL, null, null);
            }
        }

        /// <summary>
        /// Drops the navigation under way: its events do not come.
        /// </summary>
        public void Stop()
        {
            navigation++;
            Busy = false;
        }

        /// <summary>
        /// Closes the browser and raises OnQuit (once); the last page stays readable.
        /// </summary>
        public void Quit()
        {
            if (quit)
            {
                return;
            }

            quit = true;
            visible = false;
            Stop();
            lock (Open)
            {
                Open.Remove(this);
            }

            OnUi(() =>
            {
                if (window != null)
                {
                    Form closing = window;
                    window = null;
                    closing.Dispose();
                }
            }, false);
            if (OnQuit != null)
            {
                OnQuit();
            }
        }

        private void Load(string url, byte[] body, string headers)
        {
            int current = ++navigation;
            string location = url;
            int status;
            string html;
            Busy = true;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = Cookies;
                request.AllowAutoRedirect = true;
                foreach (string line in (headers ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string name = line.Substring(0, Math.Max(0, line.IndexOf(':'))).Trim();
                    string value = line.Substring(line.IndexOf(':') + 1).Trim();
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        request.ContentType = value;
                    }
                    else if (name.Length > 0)
                    {
                        request.Headers[name] = value;
                    }
                }

                if (body != null)
                {
                    request.Method = "POST";
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    status = (int)response.StatusCode;
                    location = response.ResponseUri.ToString();
                    html = Read(response);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                HttpWebResponse response = (HttpWebResponse)e.Response;
                status = (int)response.StatusCode;
                location = response.ResponseUri.ToString();
                html = Read(response);
                response.Close();
            }
            catch (Exception e) when (e is WebException || e is NotSupportedException || e is UriFormatException)
            {
                // Every failure that brings no response gets this one status, whereas Internet
                // Explorer reports a distinct code for a failed connection or a bad address.
                status = ResourceNotFound;
                html = WebUtility.HtmlEncode(e.Message);
            }

            Raise(() => Complete(current, location, status, html));
        }

        private static string Read(HttpWebResponse response)
        {
            // Always decodes as UTF-8 and ignores the charset the response declares, which
            // Internet Explorer honours.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private void Complete(int current, string location, int status, string html)
        {
            if (current != navigation || quit)
            {
                return;
            }

            Busy = false;
            object url = location;
            if (status < 200 || status >= 400)
            {
                bool cancel = false;
                object frame = string.Empty;
                object statusCode = status;
                if (NavigateError != null)
                {
                    NavigateError(this, ref url, ref frame, ref statusCode, ref cancel);
                }

                if (cancel || quit || current != navigation)
                {
                    return;
                }
            }

            LocationURL = location;
            Document = new HTMLDocument(html);
            if (window != null)
            {
                ShowPage(window);
            }

            if (DocumentComplete != null)
            {
                DocumentComplete(this, ref url);
            }
        }

        private Form Window
        {
            get
            {
                if (window == null)
                {
                    window = new Form { StartPosition = FormStartPosition.CenterScreen };
                    page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
                    address = new TextBox { ReadOnly = true, Dock = DockStyle.Top };
                    // On an X server without a window manager there is no title bar to close it by.
                    Button close = new Button { Text = "Close", Dock = DockStyle.Bottom };
                    close.Click += (sender, e) => close.FindForm().Close();
                    window.Controls.Add(page);
                    window.Controls.Add(address);
                    window.Controls.Add(close);
                    window.FormClosed += (sender, e) =>
                    {
                        window = null;
                        Quit();
                    };
                }

                return window;
            }
        }

        private void ShowPage(Form form)
        {
            HTMLDocument document = Document as HTMLDocument;
            form.Text = (document != null && document.Title.Length > 0 ? document.Title : LocationURL) + " - Internet Explorer";
            form.Size = new Size(Width, Height);
            address.Visible = AddressBar;
            address.Text = LocationURL;
            page.Text = document != null ? document.Text : string.Empty;
        }

        /// <summary>
        /// Runs a window action on the browser's thread; from another thread, waiting for it only
        /// when asked, so that a thread stopping a hung navigation is not held up.
        /// </summary>
        private void OnUi(Action action, bool wait)
        {
            if (ui == null || Thread.CurrentThread == uiThread)
            {
                action();
            }
            else if (wait)
            {
                ui.Send(state => action(), null);
            }
            else
            {
                ui.Post(state => action(), null);
            }
        }

        /// <summary>
        /// Queues an event to the browser's thread, to come after the current call returns.
        /// </summary>
        private void Raise(Action action)
        {
            if (ui == null)
            {
                action();
            }
            else
            {
                ui.Post(state => action(), null);
            }
        }
    }
}

namespace mshtml
{
    public interface IHTMLDocument2
    {
        IHTMLElementCollection all { get; }

        IHTMLWindow2 parentWindow { get; }
    }

    public interface IHTMLElementCollection
    {
        int length { get; }

        /// <summary>
        /// The index-th element (0 when index is not a number) whose id or name is name.
        /// </summary>
        object item(object name, object index);
    }

    public interface IHTMLWindow2
    {
        object execScript(string code, string language);
    }

    public interface IHTMLElement
    {
        string id { get; }

        string innerHTML { get; }
    }

    public interface IHTMLInputElement
    {
        string name { get; }

        string value { get; set; }
    }

    public interface HTMLScriptElement : IHTMLElement
    {
    }

    /// <summary>
    /// A fetched page: its &lt;input&gt; and &lt;script&gt; elements (found by a scan of the HTML),
    /// its title and text. It is its own element collection and window.
    /// </summary>
    internal class HTMLDocument : IHTMLDocument2, IHTMLElementCollection, IHTMLWindow2
    {
        private static readonly Regex Script = new Regex(@"<script\b(?<attributes>[^>]*)>(?<body>.*?)</script\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Input = new Regex(@"<input\b(?<attributes>[^>]*)>", RegexOptions.IgnoreCase);
        private readonly string html;
        private readonly List<Element> elements;

        internal HTMLDocument(string html)
        {
            this.html = html;
            List<Match> scripts = Script.Matches(html).Cast<Match>().ToList();
            elements = scripts.Select(m => (Element)new ScriptElement(m))
                .Concat(Input.Matches(html).Cast<Match>().Where(m => !scripts.Any(s => m.Index > s.Index && m.Index < s.Index + s.Length)).Select(m => new InputElement(m)))
                .OrderBy(e => e.Position).ToList();
        }

        /// <summary>
        /// The collection holds only the page's input and script elements, whereas mshtml's all
        /// holds every element of the page.
        /// </summary>
        public IHTMLElementCollection all { get { return this; } }

        public IHTMLWindow2 parentWindow { get { return this; } }

        public int length { get { return elements.Count; } }

        internal string Title
        {
            get { return WebUtility.HtmlDecode(Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim()); }
        }

        /// <summary>
        /// The page as a browser shows it, without markup, scripts and styles.
        /// </summary>
        internal string Text
        {
            get
            {
                string text = Regex.Replace(html, @"<(script|style|title)\b.*?</\1\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                text = Regex.Replace(text, @"<(br|/p|/div|/tr|/li|/h\d)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]*>", string.Empty));
                return Regex.Replace(text, @"[ \t\r]*\n\s*", "\r\n").Trim();
            }
        }

        public object item(object name, object index)
        {
            List<Element> found = elements.Where(e => string.Equals(e.id, name as string, StringComparison.OrdinalIgnoreCase) || string.Equals(e.Attribute("name"), name as string, StringComparison.OrdinalIgnoreCase)).ToList();
            // A number passed as name finds nothing here, whereas mshtml returns the element at
            // that position. With several matches and no index this returns the first, whereas
            // mshtml returns a collection of them.
            return found.ElementAtOrDefault(index is int ? (int)index : 0);
        }

        public object execScript(string code, string language)
        {
            Console.WriteLine("execScript (" + language + "): " + code);
            return null;
        }
    }

    internal abstract class Element : IHTMLElement
    {
        private static readonly Regex AttributePattern = new Regex(@"(?<name>[\w:-]+)(?:\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s""'>]+)))?");
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        protected Element(Match tag)
        {
            Position = tag.Index;
            foreach (Match attribute in AttributePattern.Matches(tag.Groups["attributes"].Value))
            {
                attributes[attribute.Groups["name"].Value] = WebUtility.HtmlDecode(attribute.Groups["value"].Value);
            }
        }

        internal int Position { get; private set; }

        public string id { get { return Attribute("id"); } }

        public virtual string innerHTML { get { return string.Empty; } }

        internal string Attribute(string name)
        {
            string value;
            return attributes.TryGetValue(name, out value) ? value : null;
        }

        protected void SetAttribute(string name, string value)
        {
            attributes[name] = value;
        }
    }

    internal sealed class InputElement : Element, IHTMLInputElement
    {
        internal InputElement(Match tag)
            : base(tag)
        {
        }

        public string name { get { return Attribute("name"); } }

        public string value
        {
            get { return Attribute("value") ?? string.Empty; }
            set { SetAttribute("value", value); }
        }
    }

    internal sealed class ScriptElement : Element, HTMLScriptElement
    {
        private readonly string body;

        internal ScriptElement(Match tag)
            : base(tag)
        {
            body = tag.Groups["body"].Value;
        }

        public override string innerHTML { get { return body; } }
    }
}
