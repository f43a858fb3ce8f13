using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using mshtml;
using OutlookHost;
using SHDocVw;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace EvnoVel.Tests
{
    /// <summary>
    /// Menu pages, create from email, Send to Norroro and single
    /// sign-on through the add-in as the host joins it, pages in the Internet Explorer stand-in; then
    /// the rules they rest on. Each test begins behind the licence check.
    /// </summary>
    [Collection("AddIn")]
    public class PageTests
    {
        private const string Desk = "/norroro/views/ServiceDesk/ServiceDeskTicket/";
        private readonly AddInFixture fixture;
        private readonly int mark;

        public PageTests(AddInFixture fixture)
        {
            this.fixture = fixture;
            mark = fixture.ServerLog.Count;
            fixture.OnUi(() => { WELLERIOManager.IsAddInDisabled = false; fixture.AddIn.ReloadRibbon(); });
        }

        private List<string> Log { get { return fixture.ServerLog.Skip(mark).ToList(); } }

        private string WaitLog(string start)
        {
            string line = null;
            AddInFixture.WaitFor(() => (line = Log.FirstOrDefault(l => l.StartsWith(start))) != null, "\"" + start + "\" in " + string.Join(" | ", Log) + " / " + string.Join(" | ", fixture.Dialogs));
            return line;
        }

        private void Press(string ribbon, string id)
        {
            fixture.OnUi(() => fixture.Host.Press(ribbon, id));
        }

        /// <summary>
        /// Answers the next dialog, a browser's window: reads it, then closes it (Browser_Close runs).
        /// </summary>
        private void ReadPage(Action<InternetExplorer> read)
        {
            fixture.Answer(f =>
            {
                read(Browser(f));
                f.Close();
            });
        }

        private static InternetExplorer Browser(Form window)
        {
            return new ShellWindows().Cast<InternetExplorer>().First(b => b.Visible && b.HWND == window.Handle.ToInt32());
        }

        /// <summary>
        /// A mail opened from a file (a store of its own), with attachments given as "name:size"
        /// (random bytes, so that they do not shrink when zipped).
        /// </summary>
        private Outlook.MailItem Mail(string subject, params string[] files)
        {
            string store = Path.Combine(fixture.Folder, Guid.NewGuid().ToString("N") + ".xml");
            Random random = new Random(files.Length);
            new XElement("Store", new XElement("Folder", new XAttribute("Type", "olFolderInbox"), new XAttribute("Name", "Inbox"), new XElement(
                "MailItem", new XAttribute("Subject", subject), new XAttribute("Body", "It is still offline."), new XAttribute("SenderName", "Anna Berg"), new XAttribute("SenderEmailAddress", "anna.berg@bergtools.example"),
                new XAttribute("ReceivedTime", "2026-12-10T09:30:00"), new XAttribute("Sent", "true"), files.Select(f =>
                {
                    byte[] data = new byte[int.Parse(f.Split(':')[1])];
                    random.NextBytes(data);
                    return new XElement("Attachment", new XAttribute("FileName", f.Split(':')[0]), Convert.ToBase64String(data));
                })))).Save(store);
            return (Outlook.MailItem)new Outlook.Application(store, "16.0").Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Items[1];
        }

        /// <summary>
        /// The names of a zip's files (the add-in stores them Base64-encoded).
        /// </summary>
        private static string[] Entries(string zip)
        {
            using (ZipFile file = new ZipFile(zip))
            {
                return file.Cast<ZipEntry>().Select(e => Encoding.UTF8.GetString(Convert.FromBase64String(e.Name))).OrderBy(n => n).ToArray();
            }
        }

        private static string Field(InternetExplorer page, string name)
        {
            IHTMLInputElement input = ((IHTMLDocument2)page.Document).all.item(name, 0) as IHTMLInputElement;
            return input == null ? null : input.value;
        }

        [Theory]
        [InlineData("HomeButton", "Home", false, null)]
        [InlineData("AddTicketButton", "NewTicket", true, null)]
        [InlineData("AddAccountNoteButton", "NewNote", false, "GetCalendar")]
        [InlineData("AddContactNoteButton", "NewNote", false, "GetCalendar")]
        [InlineData("AddAppointmentButton", "NewAppointment", true, "GetCalendar")]
        [InlineData("AddToDoButton", "NewTo-Do", false, "GetCalendar")]
        [InlineData("AddContactButton", "NewContact", true, "GetContacts")]
        [InlineData("AddServiceCallButton", "NewServiceCall", true, "GetCalendar")]
        [InlineData("AddTicketTimeButton", "TicketTimeEntry", false, null)]
        [InlineData("AddTicketNoteButton", "NewTicketNote", false, null)]
        [InlineData("AddProjectTimeButton", "ProjectTimeEntry", false, null)]
        [InlineData("AddProjectNoteButton", "NewProjectNote", false, null)]
        [InlineData("AddTaskNoteButton", "NewTaskNote", false, null)]
        public void MenuPageOpensLoggedInAndItsClosingRunsItsFollowUp(string button, string page, bool preLogin, string followUp)
        {
            bool? addressBar = null;
            ReadPage(ie => addressBar = ie.AddressBar && ie.MenuBar);
            Press(AddInHost.Explorer, button);
            Assert.Contains(" shown [", WaitLog(page + " user=" + AddInFixture.User + " "));
            AddInFixture.WaitFor(() => addressBar != null, "the page's window");
            Assert.Equal(button == "HomeButton", addressBar);
            Assert.Equal(preLogin || button == "HomeButton", Log.Any(l => l.StartsWith("PreLogin user=" + AddInFixture.User + " validlogin=Y")));
            if (followUp != null)
            {
                WaitLog(followUp + " user=" + AddInFixture.User);
            }
            else
            {
                System.Threading.Thread.Sleep(300);
                Assert.DoesNotContain(Log, l => l.StartsWith("Get"));
            }
        }

        [Theory]
        [InlineData("otp@norroro.example", "wrong", "N refused bad password", "Login Failed: ")]
        [InlineData(AddInFixture.LockedUser, AddInFixture.LockedPassword, "L refused account locked", "Login Failed - Locked Out: ")]
        public void RefusedLoginStopsAtTheLoginPage(string user, string password, string answer, string logged)
        {
            int dialogs = fixture.Dialogs.Count;
            fixture.OnUi(() => { WELLERIOManager.UserInfo.SetAttribute("Username", user); WELLERIOManager.UserInfo.SetAttribute("Password", password); });
            try
            {
                Press(AddInHost.Explorer, "AddTicketButton");
                WaitLog("PreLogin user=" + user + " validlogin=" + answer);
                AddInFixture.WaitFor(() => fixture.OnUi(() => !new ShellWindows().Cast<object>().Any()), "the browser to quit");
            }
            finally
            {
                fixture.OnUi(() => { WELLERIOManager.UserInfo.SetAttribute("Username", AddInFixture.User); WELLERIOManager.UserInfo.SetAttribute("Password", AddInFixture.Password); });
            }

            Assert.Equal(2, Log.Count);
            Assert.Equal(answer.StartsWith("L") ? 1 : 0, fixture.Dialogs.Skip(dialogs).Count(d => d.Contains("account is locked")));
            string file = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Log.txt", SearchOption.AllDirectories).Single();
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains(logged + "http://127.0.0.1/Administrator/extensions/norroroinside_for_outlook/NorroroDoorway.asp", reader.ReadToEnd().Split('\n').Last(l => l.Contains("Login Failed")));
            }
        }

        [Fact]
        public void ToDoPageSavesTheNewToDoOnTheOutlookItemAndClosingItImportsTheCalendar()
        {
            string entryId = fixture.OnUi(() =>
            {
                Outlook.AppointmentItem added = (Outlook.AppointmentItem)fixture.Application.CreateItem(Outlook.OlItemType.olAppointmentItem);
                added.Subject = "Call Anna";
                added.Save();
                return added.EntryID;
            });

            // The user saves a to-do on the page (its form posts to the page again), then closes it.
            fixture.Answer(f =>
            {
                InternetExplorer ie = Browser(f);
                object url = ie.LocationURL, post = Encoding.UTF8.GetBytes("Subject=Call+Anna+back&ActionType=1&entryid=" + entryId), headers = "Content-Type: application/x-www-form-urlencoded", none = Type.Missing;
                ie.Navigate2(ref url, ref none, ref none, ref post, ref headers);
                f.BeginInvoke((Action)f.Close);
            });
            Press(AddInHost.Explorer, "AddToDoButton");
            string id = WaitLog("NewTo-Do user=" + AddInFixture.User + " created todo=").Split('=', ' ')[5];
            Func<Outlook.AppointmentItem> item = () => (Outlook.AppointmentItem)fixture.Application.Session.GetItemFromID(entryId, null);
            AddInFixture.WaitFor(() => fixture.OnUi(() => item().UserProperties["ATCalTodoID"] != null), "the to-do's id on the item");
            Assert.Equal(id, fixture.OnUi(() => item().UserProperties["ATCalTodoID"].Value));
            Assert.DoesNotContain(Log, l => l.StartsWith("GetCalendar"));

            // Closing the to-do page unsaved imports the calendar: the item takes the new to-do's data.
            Press(AddInHost.Explorer, "AddToDoButton");
            WaitLog("GetCalendar user=" + AddInFixture.User);
            AddInFixture.WaitFor(() => fixture.OnUi(() => item().Subject) == "Call Anna back", "the imported to-do");
        }

        [Fact]
        public void TicketFromTheSelectedMailUploadsItsZippedAttachmentsToTheNewTicket()
        {
            string page = null;
            fixture.Answer(f => AddInFixture.Click(f, "OK"));
            ReadPage(ie => page = ie.LocationURL);
            fixture.OnUi(() =>
            {
                Outlook.Explorer explorer = fixture.Application.ActiveExplorer();
                explorer.CurrentFolder = fixture.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                explorer.ClearSelection();
                explorer.AddToSelection(explorer.CurrentFolder.Items.Cast<Outlook.MailItem>().First(m => m.Subject == "Quote request"));
            });
            Press(AddInHost.Explorer, "CreateTicketButton");
            string ticket = WaitLog("NewTicket user=" + AddInFixture.User + " created ticket=").Split('=', ' ')[5];
            string zip = WaitLog("UploadAttachment user=" + AddInFixture.User + " parent=" + ticket + " file=").Split('=', ' ')[6];
            Assert.Contains(fixture.Dialogs, d => d.StartsWith("This email has attachments. Click OK to upload them to the new ticket"));
            AddInFixture.WaitFor(() => page != null, "the ticket's page");
            Assert.Equal("http://127.0.0.1" + Desk + "service_ticket.aspx?TicketID=" + ticket, page);
            Assert.Equal(new[] { "items.csv", "quote.txt" }, Entries(Path.Combine(fixture.ServerOut, "attachments", ticket, zip)));
            XElement created = XDocument.Load(Path.Combine(fixture.ServerOut, "received.xml")).Root.Elements("ticket").Single(t => (string)t.Attribute("id") == ticket);
            Assert.Equal(new[] { "Quote request", "anna.berg@bergtools.example", "Hello Pat,\nplease find the quote and the item list attached.\nAnna" }, new[] { (string)created.Attribute("title"), (string)created.Attribute("sender"), created.Value });
            AddInFixture.WaitFor(() => !Directory.Exists(Path.Combine(Path.GetTempPath(), "Norroro", zip.Replace(".zip", string.Empty))), "the upload folder to go");
        }

        [Fact]
        public void TicketNoteFromTheReadMailMenuLeavesOutADisallowedFileAndUploadsTheRestToTheNote()
        {
            XElement menu = null;
            string page = null;
            fixture.Answer(f => AddInFixture.Click(f, "OK"), f => AddInFixture.Click(f, "OK"));
            ReadPage(ie => page = ie.LocationURL);
            fixture.OnUi(() =>
            {
                fixture.Application.Inspectors.Add(Mail("re: printer issue, see T20240105.0001 Printer offline", "log#1.txt:20", "tool.exe:20"));
                menu = fixture.Host.GetContent(AddInHost.Find(fixture.Host.CustomUI(AddInHost.Read), "CreateMoreMenu"));
            });
            Assert.Equal(new[] { "Ticket", "Ticket Note", "Account Note", "Contact Note", "Project Note", "Task Note" }.Select(n => n + " From Email"), menu.Elements().Select(b => (string)b.Attribute("label")));
            try
            {
                fixture.OnUi(() => fixture.Host.Press(AddInHost.Find(menu, "AddTicketNoteFromEmail")));
                string note = WaitLog("NewTicketNoteFromEmail user=" + AddInFixture.User + " created ticketnote=").Split('=', ' ')[5];
                string zip = WaitLog("UploadAttachment user=" + AddInFixture.User + " parent=" + note + " file=").Split('=', ' ')[6];
                Assert.Contains("Attachments of these file types cannot be uploaded and will be skipped: exe", fixture.Dialogs);
                Assert.Equal(new[] { "log1.txt" }, Entries(Path.Combine(fixture.ServerOut, "attachments", note, zip)));
                Assert.Contains(XDocument.Load(Path.Combine(fixture.ServerOut, "received.xml")).Root.Elements("ticketnote"), n => (string)n.Attribute("id") == note && (string)n.Attribute("parent") == "101");
                AddInFixture.WaitFor(() => page != null, "the note's page");
                Assert.Equal("http://127.0.0.1" + Desk + "service_ticket_panel_edit.aspx?TicketID=101&NoteID=" + note, page);
            }
            finally
            {
                fixture.OnUi(() => fixture.Application.ActiveInspector().Close(Outlook.OlInspectorClose.olDiscard));
            }
        }

        [Fact]
        public void ContactNoteFromTheSelectedMailPostsTheMailAndCancelUploadsNothing()
        {
            Dictionary<string, string> posted = null;
            fixture.Answer(f => AddInFixture.Click(f, "Cancel"));
            ReadPage(ie => posted = new[] { "Subject", "Body", "Sender", "Received", "Emadd", "Ticket", "HasAttachment" }.ToDictionary(n => n, n => Field(ie, n)));
            Outlook.MailItem mail = Mail("Quote request", "quote.txt:20");
            fixture.OnUi(() =>
            {
                Outlook.Explorer explorer = fixture.Application.ActiveExplorer();
                explorer.ClearSelection();
                explorer.AddToSelection(mail);
            });
            Press(AddInHost.Explorer, "CreateContactNoteButton");
            WaitLog("NewNote user=" + AddInFixture.User + " shown");
            WaitLog("GetCalendar user=" + AddInFixture.User);
            Assert.Equal(new[] { "Quote request", "It is still offline.", "Anna Berg", mail.ReceivedTime.ToString(), "anna.berg@bergtools.example", string.Empty, null }, posted.Values);
            Assert.DoesNotContain(Log, l => l.StartsWith("UploadAttachment"));
        }

        [Theory]
        [InlineData("", null, null)]
        [InlineData("Nobody Known", "The following emails are not properly formatted: \n \nNobody Known\n\nPlease remove or correct these addresses and try again.", null)]
        [InlineData("Anna Berg <anna.berg@bergtools.example>", "Confirmation", "notes=1 failed= multi=")]
        [InlineData("sam.ray@nowhere.example", "New Note - Internet Explorer", "notes=0 failed=sam.ray@nowhere.example multi=")]
        public void SendToNorroroSendsTheMailAndLogsItOnTheKnownContacts(string to, string dialog, string logged)
        {
            int dialogs = fixture.Dialogs.Count;
            string emadd = null;
            if (to.StartsWith("sam"))
            {
                ReadPage(ie => emadd = Field(ie, "Emadd") + " " + Field(ie, "Subject"));
            }

            Outlook.MailItem mail = fixture.OnUi(() =>
            {
                Outlook.MailItem created = (Outlook.MailItem)fixture.Application.CreateItem(Outlook.OlItemType.olMailItem);
                created.To = to;
                created.Subject = "Delivery date";
                created.Body = "The drills come on January 8.";
                fixture.Application.Inspectors.Add(created);
                fixture.Host.Press(AddInHost.Compose, "SendToNorroroButton");
                return created;
            });
            if (logged == null)
            {
                fixture.OnUi(() => fixture.Application.ActiveInspector().Close(Outlook.OlInspectorClose.olDiscard));
                fixture.OnUi(() => mail.Delete());
                Assert.False(mail.Sent);
                Assert.Empty(Log);
            }
            else
            {
                WaitLog("SendToNorroro user=" + AddInFixture.User + " " + logged);
                Assert.True(mail.Sent);
                Assert.Contains(mail.EntryID, fixture.OnUi(() => fixture.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail).Items.Cast<Outlook.MailItem>().Select(m => m.EntryID).ToList()));
                AddInFixture.WaitFor(() => fixture.Dialogs.Count > dialogs, "the dialog");
            }

            Assert.Equal(dialog == null ? new string[0] : new[] { dialog }, fixture.Dialogs.Skip(dialogs));
            if (to.StartsWith("sam"))
            {
                AddInFixture.WaitFor(() => emadd != null, "the contact note's page");
                Assert.Equal("sam.ray@nowhere.example| Delivery date", emadd);
            }
        }

        [Fact]
        public void SingleSignOnUserLogsInWithTheSessionTheSignOnGave()
        {
            System.Net.CookieContainer session = HttpRequest.CookieContainer;
            int dialogs = fixture.Dialogs.Count;
            fixture.OnUi(() =>
            {
                WELLERIOManager.UserInfo.SetAttribute("Username", "sso@sso.norroro.example");
                WELLERIOManager.UserInfo.SetAttribute("Password", string.Empty);
                ThisAddIn.WellerioManager.Init_WELLERIO();
            });
            try
            {
                WaitLog("InitializeMicrosoftOutlookExtension user=sso@sso.norroro.example ok moduleenabled=N");
                Assert.Equal("Your database is configured to use Single Sign On (SSO). You must login through your Identity Provider.", fixture.Dialogs.Skip(dialogs).Single());
                Assert.Equal(new[] { "login", "LaunchOpenIDConnect", "IdentityProvider", "login ok", "InitializeMicrosoftOutlookExtension" }, Log.Select(l => l.Substring(0, l.IndexOf(" user="))));
                Assert.True(WELLERIOManager.IsAddInDisabled);
            }
            finally
            {
                // Back to the plain user, for the add-in's requests and (through the login page) its browser's.
                HttpRequest.CookieContainer = session;
                fixture.OnUi(() =>
                {
                    WELLERIOManager.UserInfo.SetAttribute("Username", AddInFixture.User);
                    WELLERIOManager.UserInfo.SetAttribute("Password", AddInFixture.Password);
                    IEbrowser browser = new IEbrowser();
                    browser.Navigate(WELLERIOManager.GetURL(Constant.PreLoginUrlStr), new Hashtable());
                    browser.Quit();
                });
            }
        }

        [Fact]
        public void OlMailCleansTheNamesNumbersTheSameAndLeavesOutDisallowedAndEmptyFiles()
        {
            OlMail mail = new OlMail(Mail("Files", "a#b'.txt:5", "a#b'.txt:5", "ab.txt:5", "##.PDF:5", "tool.exe:5", "noext:5", "empty.txt:0"));
            mail.GetUploadedAttachments();
            try
            {
                Assert.Equal(new[] { "ab.txt", "ab_(1).txt", "ab_(2).txt", "1.PDF" }, mail.ValidAttachments.Select(f => f.Substring(mail.UploadDirectory.Length + 1)));
                Assert.Equal(new[] { "exe", string.Empty }, mail.InvalidExtensions);
                Assert.True(mail.Attachments.Single().Zipped);
                Assert.Equal(new[] { "1.PDF", "ab.txt", "ab_(1).txt", "ab_(2).txt" }, Entries(mail.Attachments.Single().FileName));
            }
            finally
            {
                mail.DeleteFolderAndFiles(mail.UploadDirectory);
            }

            Assert.False(Directory.Exists(mail.UploadDirectory));
        }

        /// <summary>
        /// With MaxSingleFileSize 3000 and BatchFileSize 2000: the attachments to upload (the zip,
        /// its parts, or a file that does not fit a part) and the flags Single, Batch and MaxBatch.
        /// </summary>
        [Theory]
        [InlineData("1000", 0, ".zip", "")]
        [InlineData("2500", 0, ".zip", "B")]
        [InlineData("4000 1000", 0, ".zip", "S")]
        [InlineData("1000 1000 1000 1000", 0, "000.zip 001.zip", "B")]
        [InlineData("3000 1000", 0, "f0.txt 000.zip", "B")]
        [InlineData("1600 1600", 2500, "", "BM")]
        public void OlMailZipsTheAttachmentsWithinTheSizeLimits(string sizes, long maxBatch, string attachments, string flags)
        {
            Func<long, long, long, DomNode> limits = (single, batch, most) =>
            {
                DomNode node = new DomNode();
                node.SetAttribute("maxSingleFileSize", single.ToString());
                node.SetAttribute("batchFileSize", batch.ToString());
                node.SetAttribute("maxBatchFileSize", most.ToString());
                return node;
            };
            DomNode before = limits(Constant.MaxSingleFileSize, Constant.BatchFileSize, Constant.MaxBatchFileSize);
            OlMail mail = new OlMail(Mail("Sizes", sizes.Split(' ').Select((size, i) => "f" + i + ".txt:" + size).ToArray()));
            Constant.ResetConstantInfo(limits(3000, 2000, maxBatch));
            try
            {
                mail.GetUploadedAttachments();
                Assert.Equal(attachments, string.Join(" ", mail.Attachments.Select(a => (a.Zipped ? "" : "~") + a.FileName.Substring(a.FileName.LastIndexOfAny(new[] { '\\', '/' }) + 1).Replace(mail.FolderName, string.Empty))).Replace("~", string.Empty));
                Assert.Equal(flags, (mail.ExceedSingleFileSize ? "S" : "") + (mail.ExceedBatchFileSize ? "B" : "") + (mail.ExceedMaxBatchFileSize ? "M" : ""));
            }
            finally
            {
                Constant.ResetConstantInfo(before);
                mail.DeleteFolderAndFiles(mail.UploadDirectory);
            }
        }

        [Theory]
        [InlineData(Desk + "service_ticket.aspx?TicketID=101", "101 1 Printer offline")]
        [InlineData(Desk + "SERVICE_TICKET_NEW.aspx?TicketID=102", "102 2 Mailbox full")]
        [InlineData("/popups/journals/jrnPop.asp?NoteID=102", "102 2 Mailbox full")]
        [InlineData(Desk + "service_ticket_panel_edit.aspx?TicketID=999", "  ")]
        [InlineData("/opportunity/activities/newActivity.asp?TicketID=101", "  ")]
        public void GetParentObjectIdReadsTheItemPagesScript(string page, string found)
        {
            NorroRoHelper helper = new NorroRoHelper();
            OlMail mail = new OlMail(Mail("Files", "a.txt:5"));
            mail.GetUploadedAttachments();
            IEbrowser browser = fixture.OnUi(() => new IEbrowser());
            fixture.OnUi(() => browser.Navigate("http://127.0.0.1" + page, new Hashtable()));
            AddInFixture.WaitFor(() => fixture.OnUi(() => browser.GetDocument() != null), "the page");
            Func<string, FieldInfo> field = name => typeof(NorroRoHelper).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            field("browser").SetValue(helper, browser);
            field("outlookMail").SetValue(helper, mail);
            string id = fixture.OnUi(() => (string)typeof(NorroRoHelper).GetMethod("GetParentObjectId", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(helper, new object[] { browser.GetURL() }));
            fixture.OnUi(() => browser.Quit());
            mail.DeleteFolderAndFiles(mail.UploadDirectory);
            Assert.Equal(found, id + " " + field("publishStatus").GetValue(helper) + " " + field("itemInformation").GetValue(helper));
        }

        [Theory]
        [InlineData("a&b%", "k=a%26b%25")]
        [InlineData("Mill Road 1.5 - 2+3", "k=Mill%20Road%201%2e5%20%2d%202%2b3")]
        [InlineData("line\r\nnext\tend", "k=line%0D%0Anext%09end")]
        [InlineData("\u201cquoted\u201d \u2018it\u2019s\u2019 a>b\u2026", "k=%22quoted%22%20%27it%27s%27%20a%3eb%2e%2e%2e")]
        [InlineData("Norroro \u00ae", "k=Norroro%ae")]
        public void BrowserPostsTheFieldsEncoded(string value, string body)
        {
            string posted = fixture.OnUi(() =>
            {
                IEbrowser browser = new IEbrowser();
                string sent = null;
                browser.OnBeforeNavigate += (object b, ref object url, ref object flags, ref object frame, ref object post, ref object headers, ref bool cancel) =>
                {
                    sent = Encoding.UTF8.GetString((byte[])post) + " " + headers;
                    cancel = true;
                };
                browser.Navigate("http://localhost/page.asp", new Hashtable { { "k", value } });
                browser.Quit();
                return sent;
            });
            Assert.Equal(body + " content-type:application/x-www-form-urlencoded", posted);
        }

        [Fact]
        public void UploadBodyIsMultipartWithTheFieldsThenTheFile()
        {
            string file = Path.Combine(fixture.Folder, "notes.zip"), newLine = Environment.NewLine, boundary = "-----------------------------7d93301b110cb8";
            File.WriteAllText(file, "PK zip");
            Func<string, string, string> part = (name, value) => boundary + newLine + "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + value + newLine;
            Assert.Equal(part("parentObjectId", "101") + part("destinationType", "Ticket") + part("publishStatus", "2") + part("zipped", "True")
                + boundary + newLine + "Content-Disposition: form-data; name=\"notes.zip\"; filename=\"notes.zip\"" + newLine + "Content-Type: application/upload\r\n\r\nPK zip" + newLine + boundary + "--" + newLine,
                Encoding.UTF8.GetString(new HttpRequest().GetPostedData(file, true, "101", "Ticket", "2")));
        }

        [Theory]
        [InlineData("101", true, true, " stored")]
        [InlineData("999", true, false, " refused The parent object 999 was not found.")]
        [InlineData("101", false, false, null)]
        public void UploadAnswersTrueOnlyOnSuccessFlagAndDropsTheSessionOnAnError(string parent, bool session, bool uploaded, string logged)
        {
            string file = Path.Combine(fixture.Folder, "notes.zip");
            File.WriteAllText(file, "PK zip");
            System.Net.CookieContainer cookies = HttpRequest.CookieContainer;
            HttpRequest.CookieContainer = session ? cookies : null;
            try
            {
                Assert.Equal(uploaded, new HttpRequest().UploadAttachments(WELLERIOManager.GetURL(Constant.ServiceTicketUploadURL), file, true, parent, "Ticket", "1"));
                Assert.Equal(uploaded, HttpRequest.CookieContainer != null);
            }
            finally
            {
                HttpRequest.CookieContainer = cookies;
            }

            Assert.Equal(logged == null ? null : "UploadAttachment user=" + AddInFixture.User + " parent=" + parent + " file=notes.zip size=6" + logged, logged == null ? Log.SingleOrDefault() : WaitLog("UploadAttachment").Split('[')[0].TrimEnd());
        }

        [Theory]
        [InlineData("re: printer issue, see T20240105.0001 Printer offline", "T20240105.0001")]
        [InlineData("re: printer issue, see T20240105.0001", "T20240105.0001")]
        [InlineData("re: printer issue, see T20240105.000", "")]
        [InlineData("re: printer issue, see T2024010.50001", "")]
        [InlineData("Ticket T20240105.0001 is still open", "")]
        [InlineData(null, "")]
        public void OlMailTicketIsTheNumberAtItsPlaceInTheSubject(string subject, string ticket)
        {
            Assert.Equal(ticket, fixture.OnUi(() =>
            {
                Outlook.MailItem mail = (Outlook.MailItem)fixture.Application.CreateItem(Outlook.OlItemType.olMailItem);
                mail.Subject = subject;
                return new OlMail(mail).GetAttribute("Ticket");
            }));
        }

        [Theory]
        [InlineData("Anna Berg <anna.berg@bergtools.example>; Sam Ray", "anna.berg@bergtools.example;sam.ray@nowhere.example", true)]
        [InlineData("anna.berg@bergtools.example; Nobody Known; Jo", "The following emails are not properly formatted: \n \nNobody Known\nJo\n\nPlease remove or correct these addresses and try again.", false)]
        public void OlMailReceivedNameListsTheResolvedToAddressesElseTheUnresolved(string to, string received, bool canEmail)
        {
            OlMail mail = fixture.OnUi(() =>
            {
                Outlook.MailItem item = (Outlook.MailItem)fixture.Application.CreateItem(Outlook.OlItemType.olMailItem);
                item.To = to;
                item.CC = "pat.doe@example.com";
                return new OlMail(item);
            });
            Assert.Equal(received, fixture.OnUi(() => mail.GetAttribute("ReceivedName")));
            Assert.Equal(canEmail, mail.CanEmail);
        }
    }
}
