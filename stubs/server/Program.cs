// Stand-in for the Norroro server: replaces the vendor's web application that the add-in reaches
// over HTTP (login and sessions, contact and calendar import/export, Send to Norroro, the menu
// pages, attachment upload, single sign-on and the config at ConfigURL).
// Its data is read from the XML files of the data folder on each request; what the add-in sends
// is kept in memory and written to <out>/received.xml and <out>/attachments/<parent>/<file>.
// One line per request goes to stdout: "<action> user=<name> <outcome> [<method> <path>]".
// The module-enabled answer (the product's licence) is always "not enabled", for every user.
// Start (as root for port 80): mono NorroroServer.exe [--data DIR] [--out DIR] [--port N]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;

namespace NorroroServer
{
    /// <summary>One request: its query and form fields, its user and what the log line says.</summary>
    class Req
    {
        public HttpListenerContext Ctx;
        public string Path;
        public NameValueCollection Fields = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;
        public string User, Action = "", Detail = "";
        public string Q(string name) { return Fields[name] ?? string.Empty; }
        public bool IsPost { get { return Ctx.Request.HttpMethod == "POST"; } }
        public string Root { get { return Ctx.Request.Url.GetLeftPart(UriPartial.Authority); } }
    }

    /// <summary>Outcome of a credential check.</summary>
    class Check
    {
        public XElement User;
        public bool Valid, Locked, SecondFactor, Sso, PasswordChange;
        public string AddressToUse = string.Empty, Outcome;
    }

    static class Program
    {
        const string SessionCookie = "NorroroSession";
        const string ExtPath = "/Administrator/extensions/norroroinside_for_outlook/";
        const string TicketPath = "/norroro/views/ServiceDesk/ServiceDeskTicket/";
        static string dataDir, outDir;
        static int nextId = 9000;
        static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        static readonly Dictionary<string, string> ssoCodes = new Dictionary<string, string>();
        static readonly Dictionary<string, string> results = new Dictionary<string, string>();
        static readonly Dictionary<string, Dictionary<string, string>> contactsGot = new Dictionary<string, Dictionary<string, string>>();
        static readonly List<XElement> addedContacts = new List<XElement>();
        static readonly List<XElement> addedItems = new List<XElement>();
        static readonly List<XElement> addedObjects = new List<XElement>();
        static readonly XElement received = new XElement("received");

        // Plain menu pages by file name (OLGetFocus pages by OLAction).
        static readonly Dictionary<string, string> titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "login.asp", "Home" }, { "newActivity.asp", "New Note" }, { "appointment.aspx", "New Appointment" },
            { "newToDo.asp", "New To-Do" }, { "OLAddCalendar.asp", "To-Do Saved" }, { "service_call.aspx", "New Service Call" },
            { "UserProfile.aspx", "New Contact" }, { "OLAddContact.asp", "Contacts Saved" }, { "service_ticket_main.aspx", "New Ticket" },
            { "service_ticket.aspx", "Ticket" }, { "service_ticket_new.aspx", "Ticket" }, { "service_ticket_panel_edit.aspx", "Ticket Note" },
            { "jrnPop.asp", "Note" }, { "STARTSTOP_WELLERIO2007", "Ticket Time Entry" }, { "TICKETNOTE_WELLERIO2007", "New Ticket Note" },
            { "TICKETNOTEEMAIL_WELLERIO2007", "New Ticket Note From Email" }, { "entertime", "Project Time Entry" },
            { "Project", "New Project Note" }, { "Task", "New Task Note" }
        };

        static void Main(string[] args)
        {
            string port = "80";
            dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            outDir = Path.Combine(Path.GetTempPath(), "norroro-server");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") dataDir = args[i + 1];
                else if (args[i] == "--out") outDir = args[i + 1];
                else if (args[i] == "--port") port = args[i + 1];
            }
            Directory.CreateDirectory(outDir);
            Save();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Norroro server stand-in listening on port {0}; data {1}; out {2}", port, Path.GetFullPath(dataDir), Path.GetFullPath(outDir));
            while (true)
            {
                Req r = new Req { Ctx = listener.GetContext() };
                try
                {
                    Handle(r);
                }
                catch (Exception e)
                {
                    r.Action = "error";
                    r.Detail = e.GetType().Name + ": " + e.Message;
                    try { Send(r, Page("Error", H(e.Message)), "text/html; charset=utf-8", 500); } catch (Exception) { }
                }
                Console.WriteLine("{0} user={1} {2} [{3} {4}]", r.Action, r.User ?? "-", r.Detail, r.Ctx.Request.HttpMethod, r.Path);
            }
        }

        static void Handle(Req r)
        {
            HttpListenerRequest request = r.Ctx.Request;
            string raw = request.RawUrl;
            int mark = raw.IndexOf('?');
            r.Path = mark < 0 ? raw : raw.Substring(0, mark);
            // The add-in's default URLs carry "&amp;" between their parameters.
            AddFields(r.Fields, mark < 0 ? string.Empty : raw.Substring(mark + 1).Replace("&amp;", "&"));
            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                r.Body = body.ToArray();
            }
            if ((request.ContentType ?? string.Empty).IndexOf("multipart", StringComparison.OrdinalIgnoreCase) < 0)
            {
                AddFields(r.Fields, Encoding.UTF8.GetString(r.Body));
            }

            string page = r.Path.Substring(r.Path.LastIndexOf('/') + 1);
            switch (page.ToLowerInvariant())
            {
                case "sessionstatus": SessionStatus(r, false); break;
                case "sessiondetails": SessionStatus(r, true); break;
                case "invalidatesession": InvalidateSession(r); break;
                case "initializemicrosoftoutlookextension": InitializeExtension(r); break;
                case "olchecklogin.asp": LegacyLogin(r); break;
                case "norrorodoorway.asp":
                    if (r.Q("Task").Equals("Login", StringComparison.OrdinalIgnoreCase)) PreLogin(r); else GetCalendar(r);
                    break;
                case "olgetcontact.asp": GetContacts(r); break;
                case "olmapexport.asp": SendContacts(r); break;
                case "olmapexport.aspx": SendCalendar(r); break;
                case "welleriosendtonorroro.asp": SendToNorroro(r); break;
                case "service_ticket_attachment_upload.aspx": Upload(r); break;
                case "launchopenidconnect":
                case "authorize": IdentityProvider(r, page.ToLowerInvariant() == "authorize"); break;
                case "outlookextensioncookies": SsoCookies(r); break;
                case "config.xml": Config(r); break;
                default:
                    if (page.StartsWith("Authenticate", StringComparison.OrdinalIgnoreCase)) Login(r); else MenuPage(r, page);
                    break;
            }
        }

        #region login and sessions

        /// <summary>Checks username, password and (when given) secondFactor against users.xml.</summary>
        static Check CheckLogin(Req r)
        {
            Check c = new Check();
            string name = r.Q("username");
            c.User = Users().Elements("user").FirstOrDefault(u => Attr(u, "name").Equals(name, StringComparison.OrdinalIgnoreCase));
            if (c.User == null) c.Outcome = "refused unknown user";
            else if (Flag(c.User, "locked", false)) { c.Locked = true; c.Outcome = "refused account locked"; }
            else if (Flag(c.User, "sso", false)) { c.Sso = true; c.Outcome = "refused single sign-on required"; }
            else if (Attr(c.User, "password") != r.Q("password")) c.Outcome = "refused bad password";
            else if (Attr(c.User, "zone") != string.Empty && !Attr(c.User, "zone").Equals(r.Ctx.Request.Url.Host, StringComparison.OrdinalIgnoreCase))
            {
                c.AddressToUse = Attr(c.User, "zone");
                c.Outcome = "zone switch to " + c.AddressToUse;
            }
            else if (Flag(c.User, "passwordChange", false)) { c.PasswordChange = true; c.Outcome = "refused password change required"; }
            else if (Attr(c.User, "otp") != string.Empty && r.Q("secondFactor") != Attr(c.User, "otp"))
            {
                c.SecondFactor = true;
                c.Outcome = r.Q("secondFactor") == string.Empty ? "secondFactor required" : "refused secondFactor bad";
            }
            else
            {
                c.Valid = true;
                c.Outcome = Attr(c.User, "otp") != string.Empty ? "secondFactor ok" : string.Empty;
            }
            if (c.User != null) r.User = Attr(c.User, "name"); else if (name != string.Empty) r.User = name;
            return c;
        }

        /// <summary>The JSON that LoginInfo reads. ModuleEnabled (the licence) is always false.</summary>
        static string LoginJson(Check c)
        {
            XElement users = Users();
            XElement u = c.User ?? new XElement("user");
            bool otpEmailed = c.SecondFactor && Flag(u, "otpEmailed", false);
            return "{" + string.Join(",", new[]
            {
                J("ValidLogin", c.Valid), "\"ModuleEnabled\":false", J("AccountLocked", c.Locked),
                J("SecondFactorRequired", c.SecondFactor && !otpEmailed), J("IsOnetimePasswordEmailed", otpEmailed),
                J("SecondFactorType", c.SecondFactor ? 3 : 0), J("PasswordChangeRequired", c.PasswordChange),
                J("SingleSignOnRequired", c.Sso), J("AddressToUse", c.AddressToUse),
                J("ServiceDeskEnabled", Flag(u, "ServiceDeskEnabled", true)), J("TechScheduleEnabled", Flag(u, "TechScheduleEnabled", true)),
                J("ProjectEnabled", Flag(u, "ProjectEnabled", true)), J("ToDoEnabled", Flag(u, "ToDoEnabled", true)),
                J("NotesEnabled", Flag(u, "NotesEnabled", true)), J("AccountOnly", Flag(u, "AccountOnly", false)),
                J("MinimumVersion", Attr(users, "minimumVersion")), J("CurrentVersion", Attr(users, "currentVersion")),
                J("InternetExplorerMinimumVersion", int.Parse(Attr(users, "ieMinimumVersion"))),
                J("AreMinimumBrowserRequirementsMet", true), J("HasTooManySessions", false)
            }) + "}";
        }

        static void Login(Req r)
        {
            Check c = CheckLogin(r);
            if (c.Valid) StartSession(r);
            r.Action = c.Valid ? "login ok" : "login";
            r.Detail = (c.Outcome + " moduleenabled=N").Trim();
            Send(r, LoginJson(c), "application/json; charset=utf-8");
        }

        /// <summary>The older OLCheckLogin page: hidden inputs that AttemptLogin's regex reads.</summary>
        static void LegacyLogin(Req r)
        {
            Check c = CheckLogin(r);
            if (c.Valid) StartSession(r);
            r.Action = c.Valid ? "login ok" : "login";
            r.Detail = (c.Outcome + " legacy moduleenabled=N").Trim();
            XElement u = c.User ?? new XElement("user"), users = Users();
            StringBuilder b = new StringBuilder();
            Action<string, string> input = (n, v) => b.Append("<input type=\"hidden\" name=\"").Append(n).Append("\" value=\"").Append(v).Append("\">\n");
            input("validlogin", c.Valid ? "Y" : "N");
            input("moduleenabled", "N");
            input("servicedeskenabled", YN(Flag(u, "ServiceDeskEnabled", true)));
            input("techschedenabled", YN(Flag(u, "TechScheduleEnabled", true)));
            input("projectenabled", YN(Flag(u, "ProjectEnabled", true)));
            input("accountonly", YN(Flag(u, "AccountOnly", false)));
            input("todoenabled", YN(Flag(u, "ToDoEnabled", true)));
            input("notesenabled", YN(Flag(u, "NotesEnabled", true)));
            input("minversion", Attr(users, "minimumVersion"));
            input("curversion", Attr(users, "currentVersion"));
            input("addresstouse", c.AddressToUse);
            Send(r, "<html><head><title>OLCheckLogin</title></head><body>\n" + b + "</body></html>");
        }

        /// <summary>PreLogin: answers validlogin Y, L (locked) or N in the markup HttpRequest.PreLogin matches.</summary>
        static void PreLogin(Req r)
        {
            r.Action = "PreLogin";
            string value;
            string user = SessionUser(r);
            if (user != null && (r.Q("username") == string.Empty || r.Q("username").Equals(user, StringComparison.OrdinalIgnoreCase)))
            {
                r.User = user;
                value = "Y";
                r.Detail = "session";
                KeepSession(r);
            }
            else
            {
                Check c = CheckLogin(r);
                value = c.Valid ? "Y" : c.Locked ? "L" : "N";
                r.Detail = c.Valid ? "credentials" : c.SecondFactor ? "refused secondFactor required" : c.Outcome;
                if (c.Valid) StartSession(r);
            }
            r.Detail = "validlogin=" + value + " " + r.Detail;
            Send(r, "<html><head><title>Norroro</title></head><body>\n<input type=hidden name=\"validlogin\" value=\"" + value + "\" ID=\"Hidden1\">\n</body></html>");
        }

        static void SessionStatus(Req r, bool details)
        {
            r.User = SessionUser(r);
            r.Action = details ? "SessionDetails" : "SessionStatus";
            r.Detail = r.User != null ? "active" : "inactive";
            if (details && r.User == null)
            {
                // An inactive session gets the sign-in page, which is how the older check tells.
                Send(r, Page("Norroro Login", "<p>Please log in.</p>"));
            }
            else
            {
                Send(r, details ? "{" + J("UserName", r.User) + "}" : "{" + J("IsSessionActive", r.User != null) + "}", "application/json; charset=utf-8");
            }
        }

        static void InvalidateSession(Req r)
        {
            string id = SessionId(r);
            r.User = SessionUser(r);
            r.Action = "InvalidateSession";
            r.Detail = r.User != null ? "ended" : "no session";
            if (r.User != null)
            {
                sessions.Remove(id);
                r.Ctx.Response.Headers.Add("Set-Cookie", SessionCookie + "=; path=/; expires=Thu, 01 Jan 1970 00:00:00 GMT");
            }
            Send(r, "{" + J("IsSessionActive", false) + "}", "application/json; charset=utf-8");
        }

        /// <summary>Single sign-on: LaunchOpenIDConnect sends the browser to the identity provider,
        /// which signs in the SSO user of that domain and returns a one-time code.</summary>
        static void IdentityProvider(Req r, bool authorize)
        {
            string domain = r.Q("domain");
            XElement u = Users().Elements("user").FirstOrDefault(x => Flag(x, "sso", false) && Attr(x, "name").EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase));
            r.Action = authorize ? "IdentityProvider" : "LaunchOpenIDConnect";
            r.Detail = "domain=" + domain;
            if (u == null || domain == string.Empty)
            {
                r.Detail += " refused no identity provider";
                Send(r, Page("Single Sign-On", "<p>No identity provider is set up for " + H(domain) + ".</p>"));
            }
            else if (!authorize)
            {
                Redirect(r, "/IdentityProvider/authorize?domain=" + HttpUtility.UrlEncode(domain) + "&redirect_uri=" + HttpUtility.UrlEncode(r.Root + "/Mvc/Framework/SingleSignOn.mvc/OutlookExtensionCookies"));
            }
            else
            {
                string code = Guid.NewGuid().ToString("N");
                ssoCodes[code] = Attr(u, "name");
                r.User = Attr(u, "name");
                r.Detail += " signed in";
                Redirect(r, r.Q("redirect_uri") + "?code=" + code);
            }
        }

        /// <summary>Ends the single sign-on: the code starts a session, and the page lists its cookie
        /// as hidden inputs (one named after the cookie, and "cookies" in Cookie-header form).</summary>
        static void SsoCookies(Req r)
        {
            string name;
            r.Action = "OutlookExtensionCookies";
            if (ssoCodes.TryGetValue(r.Q("code"), out name))
            {
                ssoCodes.Remove(r.Q("code"));
                r.User = name;
                StartSession(r);
                r.Action = "login ok";
                r.Detail = "sso moduleenabled=N";
            }
            else if ((r.User = SessionUser(r)) == null)
            {
                r.Detail = "refused no session";
                Send(r, Page("Single Sign-On", "<p>You are not signed in.</p>"));
                return;
            }
            // A code just given starts a new session, which replaces any the browser held.
            string id = r.Fields[SessionCookie] ?? SessionId(r);
            Send(r, Page("Single Sign-On", "<p>Signed in as " + H(r.User) + ".</p>" + Hidden(SessionCookie, id) + Hidden("cookies", SessionCookie + "=" + id)));
        }

        static void InitializeExtension(Req r)
        {
            r.Action = "InitializeMicrosoftOutlookExtension";
            Check c = new Check();
            r.User = SessionUser(r);
            if (r.User != null)
            {
                c.User = Users().Elements("user").FirstOrDefault(u => Attr(u, "name") == r.User);
                c.Valid = true;
            }
            r.Detail = (c.Valid ? "ok" : "refused no session") + " moduleenabled=N";
            Send(r, LoginJson(c), "application/json; charset=utf-8");
        }

        static string SessionId(Req r)
        {
            Cookie cookie = r.Ctx.Request.Cookies[SessionCookie];
            // The add-in's browser posts its cookies as form fields.
            return cookie != null && cookie.Value != string.Empty ? cookie.Value : r.Fields[SessionCookie];
        }

        static string SessionUser(Req r)
        {
            string id = SessionId(r), user;
            return id != null && sessions.TryGetValue(id, out user) ? user : null;
        }

        /// <summary>A session posted as a form field becomes the browser's cookie, as a sign-in's does,
        /// so that the pages the browser goes on to (redirects, GETs) are in the session too.</summary>
        static void KeepSession(Req r)
        {
            Cookie cookie = r.Ctx.Request.Cookies[SessionCookie];
            if (cookie == null || cookie.Value == string.Empty) r.Ctx.Response.Headers.Add("Set-Cookie", SessionCookie + "=" + SessionId(r) + "; path=/");
        }

        static void StartSession(Req r)
        {
            string id = Guid.NewGuid().ToString("N");
            sessions[id] = r.User;
            r.Fields[SessionCookie] = id;
            r.Ctx.Response.Headers.Add("Set-Cookie", SessionCookie + "=" + id + "; path=/");
        }

        /// <summary>The session's user, or a user signing in with posted credentials; null if neither.</summary>
        static string Auth(Req r)
        {
            string user = SessionUser(r);
            if (user != null)
            {
                KeepSession(r);
                return r.User = user;
            }
            if (r.Q("username") != string.Empty && CheckLogin(r).Valid)
            {
                StartSession(r);
                return r.User;
            }
            return null;
        }

        static void Deny(Req r)
        {
            r.Detail = "refused not logged in";
            Send(r, Page("Norroro Login", "<p>Please log in.</p>"));
        }

        #endregion

        #region contacts and calendar

        static void GetContacts(Req r)
        {
            r.Action = "GetContacts";
            if (Auth(r) == null) { Deny(r); return; }
            bool reset = r.Q("Reset").Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            bool ownerOnly = r.Q("AccountOwnerOnly").Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            Dictionary<string, string> got;
            if (reset || !contactsGot.TryGetValue(r.User, out got))
            {
                contactsGot[r.User] = got = new Dictionary<string, string>();
            }
            XElement answer = new XElement("contacts");
            foreach (XElement c in Contacts())
            {
                if (ownerOnly && !Attr(c, "accountowner").Equals(r.User, StringComparison.OrdinalIgnoreCase)) continue;
                XElement node = new XElement(c);
                node.SetAttributeValue("accountowner", null);
                string id = Attr(c, "atcontactid"), xml = node.ToString(SaveOptions.DisableFormatting), last;
                // Without Reset only contacts that are new or changed since this user's last get go out.
                if (got.TryGetValue(id, out last) && last == xml) continue;
                got[id] = xml;
                answer.Add(node);
            }
            r.Detail = "contacts=" + answer.Elements().Count() + (reset ? " reset" : string.Empty) + (ownerOnly ? " ownerOnly" : string.Empty);
            if (!answer.HasElements)
            {
                r.Detail += " NOREC";
                Send(r, "NOREC", "text/plain; charset=utf-8");
                return;
            }
            Send(r, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + answer.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        }

        static void GetCalendar(Req r)
        {
            r.Action = "GetCalendar";
            if (Auth(r) == null) { Deny(r); return; }
            XElement answer = new XElement("AIFODATA");
            if (r.Q("GetActions").Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                r.Action = "GetActionTypes";
                foreach (XElement a in Load("actiontypes.xml").Elements("actiontype"))
                {
                    answer.Add(new XElement("actiontypes", new XElement("name", Attr(a, "name")), new XElement("objectid", Attr(a, "id"))));
                }
            }
            else
            {
                DateTime from = DateTime.Parse(r.Q("StartDate"), CultureInfo.InvariantCulture);
                DateTime to = DateTime.Parse(r.Q("EndDate"), CultureInfo.InvariantCulture).AddDays(1);
                foreach (XElement i in Items())
                {
                    string type = i.Name.LocalName;
                    bool wanted = type == "appointment" ? r.Q("GetAppointments") == "true" : type == "servicecall" ? r.Q("GetServiceCalls") == "true" : r.Q("GetToDos") == "true";
                    if (wanted && Attr(i, "owner").Equals(r.User, StringComparison.OrdinalIgnoreCase) && Date(Attr(i, "start")) < to && Date(Attr(i, "end")) >= from)
                    {
                        answer.Add(CalendarNode(i));
                    }
                }
                r.Detail = string.Format("{0:yyyy-MM-dd}..{1:yyyy-MM-dd} ", from, to.AddDays(-1));
            }
            r.Detail += string.Join(" ", answer.Elements().GroupBy(e => e.Name.LocalName).Select(g => g.Key + "=" + g.Count()));
            Send(r, answer.HasElements ? answer.ToString(SaveOptions.DisableFormatting) : "<AIFODATA />", "text/xml; charset=utf-8");
        }

        /// <summary>A calendar item as the add-in imports it: every id field present, empty where not its type.</summary>
        static XElement CalendarNode(XElement i)
        {
            string type = i.Name.LocalName, id = Attr(i, "id");
            return new XElement(type,
                new XElement("atappointmentid", type == "appointment" ? id : string.Empty),
                new XElement("atservicecallid", type == "servicecall" ? id : string.Empty),
                new XElement("attodoid", type == "todo" ? id : string.Empty),
                new XElement("ataccountid", Attr(i, "account")),
                new XElement("actiontype", Attr(i, "actiontype")),
                new XElement("subject", Attr(i, "subject")),
                new XElement("body", i.Value),
                new XElement("location", Attr(i, "location")),
                new XElement("startdate", Date(Attr(i, "start")).ToString("s")),
                new XElement("enddate", Date(Attr(i, "end")).ToString("s")));
        }

        /// <summary>Send Contacts: stores them (matched by email, else name and company) and leads to OLAddContact.</summary>
        static void SendContacts(Req r)
        {
            r.Action = "SendContacts";
            if (Auth(r) == null) { Deny(r); return; }
            List<XElement> all = Contacts();
            XElement answer = new XElement("contacts");
            int created = 0;
            foreach (XElement c in XDocument.Parse(r.Q("passXML")).Root.Elements("contact"))
            {
                string id = Val(c, "atcontactid"), email = Val(c, "emailaddress"), company = Val(c, "companyname"), key = Val(c, "firstname") + "|" + Val(c, "lastname") + "|" + company;
                XElement same = all.FirstOrDefault(x => id != string.Empty ? Attr(x, "atcontactid") == id : email != string.Empty ? Val(x, "emailaddress").Equals(email, StringComparison.OrdinalIgnoreCase)
                    : (Val(x, "firstname") + "|" + Val(x, "lastname") + "|" + Val(x, "companyname")).Equals(key, StringComparison.OrdinalIgnoreCase));
                if (same == null)
                {
                    XElement firm = all.FirstOrDefault(x => company != string.Empty && Val(x, "companyname").Equals(company, StringComparison.OrdinalIgnoreCase));
                    same = new XElement("contact", new XAttribute("atcontactid", NewId()), new XAttribute("ataccountid", firm != null ? Attr(firm, "ataccountid") : NewId()),
                        new XAttribute("accountowner", r.User), c.Elements().Where(e => !new[] { "entryid", "atcontactid", "ataccountid" }.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase)));
                    addedContacts.Add(same);
                    all.Add(same);
                    created++;
                }
                Record(new XElement("sentcontact", new XAttribute("user", r.User), new XAttribute("atcontactid", Attr(same, "atcontactid")),
                    new XAttribute("ataccountid", Attr(same, "ataccountid")), c.Elements()));
                answer.Add(new XElement("newcontact", new XElement("entryid", Val(c, "entryid")),
                    new XElement("newcontactid", Attr(same, "atcontactid")), new XElement("newaccountid", Attr(same, "ataccountid"))));
            }
            r.Detail = "contacts=" + answer.Elements().Count() + " created=" + created;
            Redirect(r, ExtPath + "OLAddContact.asp?Result=" + Result(answer));
        }

        /// <summary>Send Calendar: stores the appointments (ATTodoID set: a to-do; "0" or empty id: new)
        /// and answers the hidden input xml with the ids.</summary>
        static void SendCalendar(Req r)
        {
            r.Action = "SendCalendar";
            if (Auth(r) == null) { Deny(r); return; }
            XElement answer = new XElement("appointments");
            foreach (XElement a in XElement.Parse(r.Q("xml")).Elements("appointment"))
            {
                bool todo = Val(a, "ATTodoID") != string.Empty;
                string id = todo ? Val(a, "ATTodoID") : Val(a, "ATAppointmentID");
                string account = Val(a, "ATAccountID") != string.Empty ? Val(a, "ATAccountID") : UserAccount(r.User);
                if (id == string.Empty || id == "0") id = NewId();
                XElement item = new XElement(todo ? "todo" : "appointment", new XAttribute("id", id), new XAttribute("owner", r.User),
                    new XAttribute("account", account), new XAttribute("actiontype", Val(a, "ATActionType")), new XAttribute("subject", Val(a, "subject")),
                    new XAttribute("location", Val(a, "location")), new XAttribute("start", Date(Val(a, "startdate")).ToString("s")),
                    new XAttribute("end", Date(Val(a, "enddate")).ToString("s")), Val(a, "body"));
                addedItems.RemoveAll(x => x.Name == item.Name && Attr(x, "id") == id);
                addedItems.Add(item);
                XElement kept = new XElement(item);
                kept.SetAttributeValue("entryID", Val(a, "entryID"));
                Record(kept);
                answer.Add(new XElement("appointment", new XElement("entryID", Val(a, "entryID")), new XElement("startdate", Val(a, "startdate")),
                    new XElement("ATAccountID", account), new XElement("ATAppointmentID", todo ? string.Empty : id),
                    new XElement("ATTodoID", todo ? id : string.Empty), new XElement("ATActionType", Val(a, "ATActionType"))));
            }
            r.Detail = "appointments=" + answer.Elements().Count();
            Send(r, Page("Send Calendar Items", "<p>" + answer.Elements().Count() + " item(s) saved.</p>" + Hidden("xml", answer.ToString(SaveOptions.DisableFormatting))));
        }

        /// <summary>Send to Norroro: a note on each contact whose address is known once; the rest are reported.</summary>
        static void SendToNorroro(Req r)
        {
            r.Action = "SendToNorroro";
            if (Auth(r) == null) { Deny(r); return; }
            List<XElement> all = Contacts();
            List<string> failed = new List<string>(), multi = new List<string>();
            int notes = 0;
            foreach (string address in r.Q("eAddresses").Split(';', ',').Select(a => a.Trim()).Where(a => a != string.Empty))
            {
                XElement[] found = all.Where(c => Val(c, "emailaddress").Equals(address, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (found.Length == 0) failed.Add(address);
                else if (found.Length > 1) multi.Add(address);
                else
                {
                    Record(new XElement("note", new XAttribute("id", NewId()), new XAttribute("user", r.User), new XAttribute("contact", Attr(found[0], "atcontactid")),
                        new XAttribute("account", Attr(found[0], "ataccountid")), new XAttribute("email", address), new XAttribute("sender", r.Q("eSender")),
                        new XAttribute("subject", r.Q("eSubject")), r.Q("eBody")));
                    notes++;
                }
            }
            r.Detail = "notes=" + notes + " failed=" + string.Join(";", failed) + " multi=" + string.Join(";", multi);
            Send(r, Page("Send to Norroro", "<p>" + notes + " note(s) saved.</p>" + Hidden("amIComplete", "true")
                + Hidden("multiResultEmails", string.Join(";", multi)) + Hidden("failedEmails", string.Join(";", failed))));
        }

        #endregion

        #region pages and attachments

        /// <summary>The menu pages: a plain page naming what it is, behind the session. A posted mail
        /// (Subject) creates the to-do, ticket or note and leads to its page.</summary>
        static void MenuPage(Req r, string page)
        {
            string title, action = page.Equals("OLGetFocus.asp", StringComparison.OrdinalIgnoreCase) ? r.Q("OLAction") : page;
            r.Action = action;
            if (!titles.TryGetValue(action, out title))
            {
                r.Detail = "not found";
                Send(r, Page("Not Found", string.Empty), "text/html; charset=utf-8", 404);
                return;
            }
            r.Action = title.Replace(" ", string.Empty);
            string xml;
            // The pages that follow a send show its result to whoever holds the result's key.
            if (results.TryGetValue(r.Q("Result"), out xml))
            {
                r.User = SessionUser(r);
                r.Detail = "result " + r.Q("Result");
                Send(r, Page(title, Hidden(action.StartsWith("OLAddCalendar", StringComparison.OrdinalIgnoreCase) ? "todoxml" : "contactxml", xml)));
                return;
            }
            if (Auth(r) == null) { Deny(r); return; }
            bool create = r.IsPost && r.Q("Subject") != string.Empty;
            XElement o;
            switch (action.ToLowerInvariant())
            {
                case "newtodo.asp":
                    if (!create) break;
                    string id = NewId(), account = Contacts().Where(c => Val(c, "emailaddress").Equals(r.Q("Emadd"), StringComparison.OrdinalIgnoreCase))
                        .Select(c => Attr(c, "ataccountid")).FirstOrDefault() ?? UserAccount(r.User);
                    DateTime start = DateTime.Today.AddDays(1).AddHours(9);
                    XElement todo = new XElement("todo", new XAttribute("id", id), new XAttribute("owner", r.User), new XAttribute("account", account),
                        new XAttribute("actiontype", r.Q("ActionType")), new XAttribute("subject", r.Q("Subject")), new XAttribute("location", string.Empty),
                        new XAttribute("start", start.ToString("s")), new XAttribute("end", start.AddHours(1).ToString("s")), r.Q("Body"));
                    addedItems.Add(todo);
                    Record(new XElement(todo));
                    r.Detail = "created todo=" + id;
                    Redirect(r, ExtPath + "OLAddCalendar.asp?Result=" + Result(new XElement("todos", new XElement("newtodo",
                        new XElement("entryid", r.Q("entryid")), new XElement("newtodoid", id), new XElement("newaccountid", account)))));
                    return;
                case "service_ticket_main.aspx":
                    if (!create) break;
                    o = NewObject(r, "ticket", null);
                    Redirect(r, TicketPath + "service_ticket.aspx?TicketID=" + Attr(o, "id"));
                    return;
                case "ticketnoteemail_wellerio2007":
                    XElement ticket = Objects().FirstOrDefault(t => t.Name == "ticket" && Attr(t, "number") == r.Q("Ticket") && r.Q("Ticket") != string.Empty);
                    if (!create || ticket == null) break;
                    o = NewObject(r, "ticketnote", Attr(ticket, "id"));
                    Redirect(r, TicketPath + "service_ticket_panel_edit.aspx?TicketID=" + Attr(ticket, "id") + "&NoteID=" + Attr(o, "id"));
                    return;
                case "project":
                case "task":
                    if (!create) break;
                    o = NewObject(r, action.ToLowerInvariant() + "note", r.Q(action + "ID"));
                    Redirect(r, "/popups/journals/jrnPop.asp?NoteID=" + Attr(o, "id"));
                    return;
                case "service_ticket.aspx":
                case "service_ticket_new.aspx":
                case "service_ticket_panel_edit.aspx":
                case "jrnpop.asp":
                    string objectId = r.Q("NoteID") != string.Empty ? r.Q("NoteID") : r.Q("TicketID");
                    o = Objects().FirstOrDefault(x => Attr(x, "id") == objectId);
                    r.Detail = o != null ? "object=" + objectId : "no object " + objectId;
                    Send(r, Page(o != null ? string.Join(" ", new[] { title, Attr(o, "number"), Attr(o, "title") }.Where(t => t != string.Empty)) : title, o == null ? string.Empty
                        : "<script id=\"NorroroMOEEnhancement\" type=\"text/javascript\">var NorroroMOEParentObjectId=" + Attr(o, "id")
                        + ";var NorroroMOEPublishStatus=" + (Attr(o, "publish") != string.Empty ? Attr(o, "publish") : "1")
                        + ";var NorroroMOEItemInfo='" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Attr(o, "title"))) + "';</script>"));
                    return;
            }
            // The posted fields (a mail's Subject, Body, Sender, Emadd...) are shown back as inputs.
            StringBuilder fields = new StringBuilder();
            foreach (string key in r.Fields.AllKeys.Where(k => k != null && !new[] { "username", "password", "version", SessionCookie }.Contains(k, StringComparer.OrdinalIgnoreCase)))
            {
                fields.Append("<p>").Append(H(key)).Append(": <input type=\"text\" id=\"").Append(H(key)).Append("\" name=\"").Append(H(key)).Append("\" value=\"").Append(H(r.Fields[key])).Append("\" /></p>");
            }
            r.Detail = r.Detail == string.Empty ? "shown" : r.Detail;
            Send(r, Page(title, "<p>Signed in as " + H(r.User) + ".</p>" + fields));
        }

        /// <summary>A ticket or note made from a posted mail; it can then take attachments.</summary>
        static XElement NewObject(Req r, string type, string parent)
        {
            string id = NewId();
            XElement o = new XElement(type, new XAttribute("id", id), new XAttribute("user", r.User), new XAttribute("title", r.Q("Subject")),
                new XAttribute("sender", r.Q("Emadd")), r.Q("Body"));
            if (type == "ticket") o.SetAttributeValue("number", "T" + DateTime.Now.ToString("yyyyMMdd") + "." + (int.Parse(id) % 10000).ToString("D4"));
            if (!string.IsNullOrEmpty(parent)) o.SetAttributeValue("parent", parent);
            addedObjects.Add(o);
            Record(new XElement(o));
            r.Detail = "created " + type + "=" + id;
            return o;
        }

        /// <summary>Attachment upload (multipart): stores the file under its parent object.</summary>
        static void Upload(Req r)
        {
            r.Action = "UploadAttachment";
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string fileName = null;
            byte[] file = null;
            string boundary = Regex.Match(r.Ctx.Request.ContentType ?? string.Empty, "boundary=(.+)$").Groups[1].Value.Trim('"');
            foreach (byte[] part in Split(r.Body, Encoding.ASCII.GetBytes("--" + boundary)))
            {
                int start = 0;
                while (start < part.Length && (part[start] == '\r' || part[start] == '\n')) start++;
                int headEnd = IndexOf(part, Encoding.ASCII.GetBytes("\r\n\r\n"), start), skip = 4;
                if (headEnd < 0) { headEnd = IndexOf(part, Encoding.ASCII.GetBytes("\n\n"), start); skip = 2; }
                if (headEnd < 0) continue;
                string head = Encoding.UTF8.GetString(part, start, headEnd - start);
                int end = part.Length;
                if (end > headEnd + skip && part[end - 1] == '\n') end--;
                if (end > headEnd + skip && part[end - 1] == '\r') end--;
                byte[] data = new byte[end - headEnd - skip];
                Array.Copy(part, headEnd + skip, data, 0, data.Length);
                Match m = Regex.Match(head, "filename=\"([^\"]*)\"");
                if (m.Success) { fileName = Path.GetFileName(m.Groups[1].Value); file = data; }
                else fields[Regex.Match(head, "name=\"([^\"]*)\"").Groups[1].Value] = Encoding.UTF8.GetString(data);
            }
            string parent;
            fields.TryGetValue("parentObjectId", out parent);
            r.User = SessionUser(r);
            string error = r.User == null ? "Your session has expired. Please log in again."
                : !Objects().Any(o => Attr(o, "id") == parent) ? "The parent object " + parent + " was not found."
                : string.IsNullOrEmpty(fileName) ? "No file was received." : null;
            r.Detail = "parent=" + parent + " file=" + fileName + " size=" + (file == null ? 0 : file.Length);
            if (error != null)
            {
                r.Detail += " refused " + error;
                Send(r, Page("Upload", "<input type=\"hidden\" name=\"SuccessFlag\" id=\"SuccessFlag\" value=\"false\" />"
                    + "<input name=\"ErrorMessage\" id=\"ErrorMessage\" type=\"hidden\" value=\"" + H(error) + "\" />"));
                return;
            }
            string folder = Path.Combine(outDir, "attachments", parent);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, fileName), file);
            Record(new XElement("attachment", new XAttribute("user", r.User), new XAttribute("parent", parent), new XAttribute("file", fileName),
                new XAttribute("size", file.Length), fields.Where(f => f.Key != "parentObjectId").Select(f => new XAttribute(f.Key, f.Value))));
            r.Detail += " stored";
            Send(r, Page("Upload", "<input type=\"hidden\" name=\"SuccessFlag\" id=\"SuccessFlag\" value=\"true\" />"));
        }

        /// <summary>The config at ConfigURL, read from data/Config.xml on each request.</summary>
        static void Config(Req r)
        {
            string text = File.ReadAllText(Path.Combine(dataDir, "Config.xml"));
            r.Action = "Config";
            r.Detail = "UpdateDateTime=" + Val(XDocument.Parse(text).Root, "UpdateDateTime");
            Send(r, text, "text/xml; charset=utf-8");
        }

        #endregion

        #region data

        static XElement Load(string file)
        {
            return XDocument.Load(Path.Combine(dataDir, file)).Root;
        }

        static XElement Users()
        {
            return Load("users.xml");
        }

        static string UserAccount(string user)
        {
            return Users().Elements("user").Where(u => Attr(u, "name").Equals(user, StringComparison.OrdinalIgnoreCase)).Select(u => Attr(u, "account")).FirstOrDefault() ?? string.Empty;
        }

        static List<XElement> Contacts()
        {
            return Load("contacts.xml").Elements("contact").Concat(addedContacts).ToList();
        }

        /// <summary>The data file's calendar items, replaced by any sent with the same id, plus the new ones.</summary>
        static List<XElement> Items()
        {
            return Load("calendar.xml").Elements().Where(i => !addedItems.Any(a => a.Name == i.Name && Attr(a, "id") == Attr(i, "id"))).Concat(addedItems).ToList();
        }

        static List<XElement> Objects()
        {
            return Load("tickets.xml").Elements("ticket").Concat(addedObjects).ToList();
        }

        /// <summary>A date, absolute or relative to today: "today+2T09:30:00".</summary>
        static DateTime Date(string s)
        {
            Match m = Regex.Match(s, @"^today([+-]\d+)?T(.+)$");
            if (m.Success)
            {
                return DateTime.Today.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0).Add(TimeSpan.Parse(m.Groups[2].Value));
            }
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        static string NewId()
        {
            return (++nextId).ToString();
        }

        static string Result(XElement xml)
        {
            string key = Guid.NewGuid().ToString("N");
            results[key] = xml.ToString(SaveOptions.DisableFormatting);
            return key;
        }

        /// <summary>Keeps what the add-in sent and rewrites out/received.xml.</summary>
        static void Record(XElement e)
        {
            e.SetAttributeValue("at", DateTime.Now.ToString("s"));
            received.Add(e);
            Save();
        }

        static void Save()
        {
            new XDocument(new XComment(" What the add-in sent to the Norroro server stand-in in this run. "), received).Save(Path.Combine(outDir, "received.xml"));
        }

        #endregion

        #region helpers

        static void AddFields(NameValueCollection to, string text)
        {
            NameValueCollection from = HttpUtility.ParseQueryString(text);
            foreach (string key in from.AllKeys.Where(k => k != null))
            {
                to[key] = from[key];
            }
        }

        static void Send(Req r, string body, string type = "text/html; charset=utf-8", int status = 200)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            HttpListenerResponse response = r.Ctx.Response;
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        static void Redirect(Req r, string url)
        {
            r.Ctx.Response.RedirectLocation = url.StartsWith("http") ? url : r.Root + url;
            Send(r, string.Empty, "text/html; charset=utf-8", 302);
        }

        static string Page(string title, string body)
        {
            return "<html><head><title>" + H(title) + "</title></head><body><h1>" + H(title) + "</h1>" + body + "</body></html>";
        }

        static string Hidden(string name, string value)
        {
            return "<input type=\"hidden\" id=\"" + name + "\" name=\"" + name + "\" value=\"" + H(value) + "\" />";
        }

        static string H(string s)
        {
            return WebUtility.HtmlEncode(s ?? string.Empty);
        }

        static string J(string name, object value)
        {
            string v = value is bool ? ((bool)value ? "true" : "false") : value is int ? value.ToString()
                : "\"" + HttpUtility.JavaScriptStringEncode((string)value ?? string.Empty) + "\"";
            return "\"" + name + "\":" + v;
        }

        static string YN(bool value)
        {
            return value ? "Y" : "N";
        }

        static string Attr(XElement e, string name)
        {
            return (string)e.Attribute(name) ?? string.Empty;
        }

        static bool Flag(XElement e, string name, bool otherwise)
        {
            return e.Attribute(name) == null ? otherwise : (bool)e.Attribute(name);
        }

        /// <summary>A field of a posted or stored node: child element or attribute, any letter case.</summary>
        static string Val(XElement e, string name)
        {
            XElement child = e.Elements().FirstOrDefault(c => c.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            XAttribute attr = e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return child != null ? child.Value : attr != null ? attr.Value : string.Empty;
        }

        static IEnumerable<byte[]> Split(byte[] data, byte[] delimiter)
        {
            int at = IndexOf(data, delimiter, 0);
            while (at >= 0)
            {
                int next = IndexOf(data, delimiter, at + delimiter.Length);
                if (next < 0) yield break;
                byte[] part = new byte[next - at - delimiter.Length];
                Array.Copy(data, at + delimiter.Length, part, 0, part.Length);
                yield return part;
                at = next;
            }
        }

        static int IndexOf(byte[] data, byte[] find, int from)
        {
            for (int i = from; i <= data.Length - find.Length; i++)
            {
                int j = 0;
                while (j < find.Length && data[i + j] == find[j]) j++;
                if (j == find.Length) return i;
            }
            return -1;
        }

        #endregion
    }
}
