using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using OutlookHost;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace EvnoVel.Tests
{
    /// <summary>
    /// Getting and sending contacts and calendar items, the config
    /// refresh, the calendar auto-import timer and Quit, then the rules they rest on. Each begins
    /// behind the licence check. The calendar items made here lie out of the import range (in 2031
    /// or 20 days ahead) and are removed again, as are the contacts but the one sent.
    /// </summary>
    [Collection("AddIn")]
    public class SyncTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly AddInFixture fixture;

        public SyncTests(AddInFixture fixture)
        {
            this.fixture = fixture;
            fixture.OnUi(() => { WELLERIOManager.IsAddInDisabled = false; fixture.AddIn.ReloadRibbon(); });
            AddInFixture.WaitFor(() => !WELLERIOManager.IsItemProcess, "no import under way");
        }

        [Fact]
        public void GetContactsMapsTheServersThenAtStartUpAndFromTheRibbonNothingNewThenDisabled()
        {
            using (Settings("ConRefresh", "1", "ConRefreshLoad", "1", "CalRefreshLoad", "0", "CalRefInterval", "0", "ConAcctOwn", "0"))
            {
                // The server sends what changed since the user's last get (tests before may have
                // got them all), and everything after a reset, which Options asks for.
                int n = fixture.ServerLog.Count;
                WELLERIOManager.ImportContacts(WELLERIOManager.ContactUrl, true, false);
                Assert.Contains("reset", Wait(n, "GetContacts", 1)[0]);
                Outlook.ContactItem anna = Contacts().Single(c => Prop(c.UserProperties, "ATConContactID") == "201");
                Assert.Equal(new[] { "00000000000000000000000000000301", "K", "555-0100 x 12", "11" }, new[] { anna.EntryID, anna.MiddleName, anna.BusinessTelephoneNumber, Prop(anna.UserProperties, "ATConAccountID") });
                Assert.Equal("Dispatcher", Contacts().Single(c => Prop(c.UserProperties, "ATConContactID") == "204").JobTitle);
                Assert.All(new[] { "202", "203" }, id => Assert.Single(Contacts(), c => Prop(c.UserProperties, "ATConContactID") == id));
                Assert.DoesNotContain(Contacts(), c => c.UserProperties["nodename"] != null);

                int count = Contacts().Count;
                fixture.AddIn.LoadContactsCalendarItemsInBackground();
                Wait(n, "GetContacts", 2);
                Press("GetContactButton", "GetContacts");
                Assert.All(Wait(n, "GetContacts", 3).Skip(1), l => Assert.Contains("NOREC", l));
                Assert.Equal(count, Contacts().Count);

                fixture.OnUi(() => WELLERIOManager.ConfigInfo.SetAttribute("ConRefresh", "0"));
                n = fixture.ServerLog.Count;
                fixture.OnUi(() => fixture.AddIn.OnAction("GetContact"));
                AddInFixture.WaitFor(() => fixture.Dialogs.Any(d => d.Contains("Contact integration is turned off")) && !ThisAddIn.ManualGetItem, "ContactDisabled");
                Assert.Empty(Requests(n, "GetContacts"));
                Assert.Equal(count, Contacts().Count);
            }
        }

        [Fact]
        public void GetCalendarItemsAtStartUpAndFromTheRibbonUpdatesAChangedOne()
        {
            using (Settings("CalRefresh", "1", "CalRefreshLoad", "1", "ConRefreshLoad", "0", "CalRefInterval", "0", "CalRefreshBack", "1", "CalRefreshForw", "1"))
            {
                int n = fixture.ServerLog.Count;
                fixture.AddIn.LoadContactsCalendarItemsInBackground();
                Wait(n, "GetCalendar", 1);
                Outlook.AppointmentItem review = Synced("ATCalApptID", "301");
                Assert.Equal(new[] { "Quarterly review", "Review the support contract.", "Berg Tools office", "11" }, new[] { review.Subject, review.Body, review.Location, Prop(review.UserProperties, "ATCalAccountID") });
                Assert.Equal(DateTime.Today.AddDays(1).AddHours(9), review.Start);
                Assert.Equal("Kick-off", Synced("ATCalApptID", "302").Subject);
                Assert.Equal("Replace printer fuser", Synced("ATCalSrvcID", "401").Subject);
                Assert.Equal("2", Prop(Synced("ATCalTodoID", "501").UserProperties, "ATActionType"));

                review.Subject = "Moved by hand";
                review.Start = review.Start.AddHours(1);
                review.Save();
                string kickOff = Synced("ATCalApptID", "302").EntryID;
                Press("GetCalendarButton", "GetCalendar");
                review = Synced("ATCalApptID", "301");
                Assert.Equal(new object[] { "Quarterly review", DateTime.Today.AddDays(1).AddHours(9) }, new object[] { review.Subject, review.Start });
                Assert.Equal(kickOff, Synced("ATCalApptID", "302").EntryID);
            }
        }

        [Fact]
        public void SendContactsSavesTheReturnedIdsOrAsksForASelection()
        {
            Outlook.MAPIFolder folder = Folder(Outlook.OlDefaultFolders.olFolderContacts);
            Outlook.ContactItem zoe = (Outlook.ContactItem)fixture.Application.CreateItem(Outlook.OlItemType.olContactItem);
            zoe.FirstName = "Zoe";
            zoe.LastName = "Quinn";
            zoe.CompanyName = "Quinn Works";
            zoe.Email1Address = "zoe.quinn@sync.example";
            zoe.Save();
            using (Settings("ConRefresh", "1"))
            {
                Select(folder, zoe, folder.Items.Cast<Outlook.ContactItem>().First(c => c.EntryID == "00000000000000000000000000000301"));
                fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, "SendContactButton"));
                AddInFixture.WaitFor(() => Prop(Item<Outlook.ContactItem>(zoe.EntryID).UserProperties, "ATConContactID") != null, "the returned IDs");
                XElement sent = Received().Elements("sentcontact").Single(c => (string)c.Element("emailaddress") == "zoe.quinn@sync.example");
                Outlook.UserProperties ids = Item<Outlook.ContactItem>(zoe.EntryID).UserProperties;
                Assert.Equal(new[] { (string)sent.Attribute("atcontactid"), (string)sent.Attribute("ataccountid") }, new[] { Prop(ids, "ATConContactID"), Prop(ids, "ATConAccountID") });
                Assert.Equal("201", Prop(Item<Outlook.ContactItem>("00000000000000000000000000000301").UserProperties, "ATConContactID"));

                Select(folder);
                fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, "SendContactButton"));
                AddInFixture.WaitFor(() => fixture.Dialogs.Any(d => d.Contains("select the contacts")), "SelectContact");

                // Over the contact limit, Yes sends the first ones up to it.
                Outlook.ContactItem first = Contact("Lim", "One", "Lim Co", "lim.one@sync.example", null), second = Contact("Lim", "Two", "Lim Co", "lim.two@sync.example", null);
                int limit = Constant.ContactLimiteCount;
                ContactLimit(1);
                try
                {
                    Select(folder, first, second);
                    fixture.Answer(form => AddInFixture.Click(form, "Yes"));
                    fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, "SendContactButton"));
                    AddInFixture.WaitFor(() => Prop(Item<Outlook.ContactItem>(first.EntryID).UserProperties, "ATConContactID") != null, "the returned ID");
                    Assert.DoesNotContain(Received().Elements("sentcontact"), c => (string)c.Element("emailaddress") == "lim.two@sync.example");
                }
                finally
                {
                    ContactLimit(limit);
                    Select(Folder(Outlook.OlDefaultFolders.olFolderInbox));
                    Item<Outlook.ContactItem>(first.EntryID).Delete();
                    second.Delete();
                }
            }
        }

        [Fact]
        public void SendCalendarItemsExpandsASeriesAndSavesTheReturnedIdsOrAsksForASelection()
        {
            Outlook.MAPIFolder folder = Folder(Outlook.OlDefaultFolders.olFolderCalendar);
            DateTime day = DateTime.Today.AddDays(20);
            Outlook.AppointmentItem single = Appointment("Sync single", day.AddHours(10));
            Outlook.AppointmentItem series = (Outlook.AppointmentItem)fixture.Application.CreateItem(Outlook.OlItemType.olAppointmentItem);
            series.Subject = "Sync series";
            series.Start = day.AddDays(1).AddHours(9);
            series.End = series.Start.AddHours(1);
            Outlook.RecurrencePattern pattern = series.GetRecurrencePattern();
            pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursDaily;
            pattern.Occurrences = 2;
            series.Save();
            try
            {
                using (Settings("CalRefresh", "1"))
                {
                    Select(folder, single, series);
                    fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, "SendCalendarButton"));
                    AddInFixture.WaitFor(() => Prop(Item<Outlook.AppointmentItem>(series.EntryID).GetRecurrencePattern().GetOccurrence(day.AddDays(2).AddHours(9)).UserProperties, "ATCalApptID") != null, "the returned IDs");
                    List<XElement> sent = Received().Elements("appointment").Where(a => ((string)a.Attribute("subject")).StartsWith("Sync ")).ToList();
                    Assert.Equal(new[] { day.AddHours(10), day.AddDays(1).AddHours(9), day.AddDays(2).AddHours(9) }, sent.Select(a => (DateTime)a.Attribute("start")));
                    Outlook.AppointmentItem[] saved = { Item<Outlook.AppointmentItem>(single.EntryID), Item<Outlook.AppointmentItem>(series.EntryID).GetRecurrencePattern().GetOccurrence(day.AddDays(1).AddHours(9)), Item<Outlook.AppointmentItem>(series.EntryID).GetRecurrencePattern().GetOccurrence(day.AddDays(2).AddHours(9)) };
                    Assert.Equal(sent.Select(a => (string)a.Attribute("id") + "/" + (string)a.Attribute("account")), saved.Select(a => Prop(a.UserProperties, "ATCalApptID") + "/" + Prop(a.UserProperties, "ATCalAccountID")));

                    Select(folder);
                    fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, "SendCalendarButton"));
                    AddInFixture.WaitFor(() => fixture.Dialogs.Any(d => d.Contains("select the appointments")), "SelectAppt");
                }
            }
            finally
            {
                Select(Folder(Outlook.OlDefaultFolders.olFolderInbox));
                Item<Outlook.AppointmentItem>(single.EntryID).Delete();
                Item<Outlook.AppointmentItem>(series.EntryID).Delete();
            }
        }

        [Theory]
        [InlineData("2019-06-01T00:00:00", true)]
        [InlineData("2020-01-01T00:00:00", false)]
        public void ConfigRefreshMergesOnlyANewerServerConfig(string localUpdateTime, bool merged)
        {
            const string serverUrl = "/Administrator/extensions/norroroinside_for_outlook/OLGetContact.asp?Caller=WELLERIO", oldUrl = "/old/OLGetContact.asp?Caller=WELLERIO";
            string original = Utils.GetConfigSection("MS_Outlook_Extension");
            XElement local = XElement.Parse(original);
            local.Element("UpdateDateTime").Value = localUpdateTime;
            local.Element("GeneralAppSettings").Element("contactLimiteCount").Value = "7";
            local.Element("GeneralAppSettings").Element("GetContact").Value = oldUrl;
            RibbonToolbar toolbar = (RibbonToolbar)typeof(ThisAddIn).GetField("_toolbar", Any).GetValue(fixture.AddIn);
            try
            {
                Reload(local.ToString());
                Assert.Equal(oldUrl, toolbar.MenuItem("GetContact").GetAttribute("ConnectUrl"));
                typeof(ThisAddIn).GetMethod("GetNewWELLERIOConfig", Any).Invoke(fixture.AddIn, null);
                string url = merged ? serverUrl : oldUrl;
                Assert.Equal(new object[] { merged ? 100 : 7, url, url }, new object[] { Constant.ContactLimiteCount, WELLERIOManager.ContactUrl, toolbar.MenuItem("GetContact").GetAttribute("ConnectUrl") });
                Assert.Equal(merged ? "2020-01-01T00:00:00" : localUpdateTime, XElement.Parse(Utils.GetConfigSection("MS_Outlook_Extension")).Element("UpdateDateTime").Value);
            }
            finally
            {
                Reload(original);
            }
        }

        [Fact]
        public void CalendarTimerImportsAgainOnceTheNextDateHasPassedAndNotOffline()
        {
            DetectInterval("100");
            try
            {
                // CalRefInterval goes back to 0 before Outlook is online again, so that a tick
                // still under way imports no more.
                using (Settings("CalRefresh", "1", "CalRefreshLoad", "0", "ConRefreshLoad", "0", "CalRefInterval", "1", "CalUpdateUnit", "0", "CalUpdateInterval", "0.005", "CalLastImportDate", string.Empty))
                {
                    // A page closed before (another test's) asks the next tick for one more import.
                    WELLERIOManager.IsSyncCalendarItem = WELLERIOManager.IsSyncContact = false;
                    int n = fixture.ServerLog.Count;
                    fixture.AddIn.LoadContactsCalendarItemsInBackground();
                    Wait(n, "GetCalendar", 2);
                    Offline(true);
                    AddInFixture.WaitFor(() => !WELLERIOManager.IsItemProcess, "the last timed import");
                    System.Threading.Thread.Sleep(200);
                    n = fixture.ServerLog.Count;
                    System.Threading.Thread.Sleep(1000);
                    Assert.Empty(Requests(n, "GetCalendar"));

                    // Online again, but the next import date is an hour ahead.
                    WELLERIOManager.DateNextApptImportDate = DateTime.Now.AddHours(1);
                    Offline(false);
                    System.Threading.Thread.Sleep(1000);
                    Assert.Empty(Requests(n, "GetCalendar"));
                }
            }
            finally
            {
                WELLERIOManager.EnableCalendarAutoImportTimer(false);
                Offline(false);
                DetectInterval("60000");
            }
        }

        [Fact]
        public void QuitImportsAndLogsOutThenShutdownSavesTheSettingsAndClosesBrowsers()
        {
            using (Settings("ConRefresh", "1", "ConRefreshExit", "1", "CalRefresh", "1", "CalRefreshExit", "1", "LogLevel", "1"))
            {
                int n = fixture.ServerLog.Count;
                try
                {
                    fixture.OnUi(() => typeof(ThisAddIn).GetMethod("App_Quit", Any).Invoke(fixture.AddIn, null));
                    Wait(n, "InvalidateSession", 1);
                    Assert.Equal(new[] { "GetContacts", "GetCalendar", "InvalidateSession" }, fixture.ServerLog.Skip(n).Select(l => l.Split(' ')[0]));
                    Assert.Contains("ended", fixture.ServerLog.Last());
                }
                finally
                {
                    // Outlook would end here; the run goes on, so the requests' session starts again.
                    WELLERIOManager.Checklogin(WELLERIOManager.UserInfo.GetAttribute("Address"), AddInFixture.User, AddInFixture.Password);
                }

                // A browser signed in again (so that its session is live for the tests after), left open.
                fixture.OnUi(() => new IEbrowser().Navigate(WELLERIOManager.GetURL(Constant.PreLoginUrlStr), new System.Collections.Hashtable()));
                WELLERIOManager manager = ThisAddIn.WellerioManager;
                fixture.OnUi(() => typeof(ThisAddIn).GetMethod("ThisAddIn_Shutdown", Any).Invoke(fixture.AddIn, new object[] { null, EventArgs.Empty }));
                ThisAddIn.WellerioManager = manager;
                Assert.Equal(0, IEbrowser.GetPoolCount());
                Assert.Equal("1", new RegistryHelper().ReadConfigInfo().GetAttribute("LogLevel"));
            }
        }

        [Fact]
        public void ImportContactsMatchesByIdThenByNameCompanyAndEmailElseCreates()
        {
            Outlook.ContactItem byId = Contact("Ida", "Old", "OldCo", "ida@old.example", "801");
            Outlook.ContactItem byKey = Contact("Ida", "Key", "KeyCo", "ida@key.example", null);
            int count = Contacts().Count;
            try
            {
                OutlookHelper.ImportContacts("<contacts>" + ServerContact("801", "Ida", "Key", "KeyCo", "ida@key.example") + ServerContact("802", "Ida", "Key", "KeyCo", "ida@key.example")
                    + ServerContact("803", "Ivo", "New", "NewCo", "ivo@new.example") + "</contacts>");
                Assert.Equal(new[] { "801", "Key" }, new[] { Prop(Item<Outlook.ContactItem>(byId.EntryID).UserProperties, "ATConContactID"), Item<Outlook.ContactItem>(byId.EntryID).LastName });
                Assert.Equal("802", Prop(Item<Outlook.ContactItem>(byKey.EntryID).UserProperties, "ATConContactID"));
                Outlook.ContactItem ivo = Contacts().Single(c => Prop(c.UserProperties, "ATConContactID") == "803");
                Assert.Equal(new[] { "Ivo", "555-0300 x 7" }, new[] { ivo.FirstName, ivo.BusinessTelephoneNumber });
                Assert.Equal(count + 1, Contacts().Count);
            }
            finally
            {
                foreach (Outlook.ContactItem c in Contacts().Where(c => c.FirstName == "Ida" || c.FirstName == "Ivo"))
                {
                    c.Delete();
                }
            }
        }

        [Theory]
        [InlineData("2031-03-01T09:00:00", "2031-03-01T10:00:00", false)]
        [InlineData("2031-03-02T23:00:00", "2031-03-03T00:00:00", true)]
        [InlineData("2031-03-05T09:00:00", "2031-03-05T10:00:00", true)]
        [InlineData("2031-03-10T00:00:00", "2031-03-10T01:00:00", true)]
        [InlineData("2031-03-10T00:00:01", "2031-03-10T01:00:00", false)]
        public void SaveCalendarItemsKeepsOnlyServerItemsTouchingTheRange(string start, string end, bool created)
        {
            OutlookHelper.SaveCalendarItems(new DateTime(2031, 3, 3), new DateTime(2031, 3, 10), "<AIFODATA>" + ServerAppointment("7100", "Range", start, end) + "</AIFODATA>");
            Outlook.AppointmentItem item = Calendar().SingleOrDefault(a => Prop(a.UserProperties, "ATCalApptID") == "7100");
            Assert.Equal(created, item != null);
            if (item != null)
            {
                item.Delete();
            }
        }

        [Theory]
        [InlineData(true, false, false, false, null)]
        [InlineData(false, false, false, false, "Local")]
        [InlineData(true, false, true, false, "Local")]
        [InlineData(true, true, false, false, "Server")]
        [InlineData(true, true, false, true, "Local")]
        public void SaveCalendarItemsDeletesSyncedUnmatchedSinglesAndKeepsPrivateSubjects(bool synced, bool matched, bool recurring, bool isPrivate, string subject)
        {
            DateTime start = new DateTime(2031, 4, 2, 9, 0, 0);
            Outlook.AppointmentItem item = Appointment("Local", start, synced ? new[] { "ATCalAccountID", "11", "ATCalApptID", "7200" } : new string[0]);
            item.Sensitivity = isPrivate ? Outlook.OlSensitivity.olPrivate : Outlook.OlSensitivity.olNormal;
            if (recurring)
            {
                item.GetRecurrencePattern().Occurrences = 2;
            }

            item.Save();
            OutlookHelper.SaveCalendarItems(new DateTime(2031, 4, 1), new DateTime(2031, 4, 8), "<AIFODATA>" + (matched ? ServerAppointment("7200", "Server", "2031-04-02T09:00:00", "2031-04-02T10:00:00") : string.Empty) + "</AIFODATA>");
            Outlook.AppointmentItem after = Calendar().SingleOrDefault(a => a.EntryID == item.EntryID);
            Assert.Equal(subject, after == null ? null : after.Subject);
            Assert.Equal(after == null ? 0 : 1, Calendar().Count(a => a.Start == start));
            if (after != null)
            {
                after.Delete();
            }
        }

        [Theory]
        [InlineData(null, null, true)]
        [InlineData("body", null, true)]
        [InlineData("subject", "Other", false)]
        [InlineData("body", "Other", false)]
        [InlineData("startdate", "2031-01-06T09:30:00", false)]
        [InlineData("enddate", "2031-01-06T11:00:00", false)]
        [InlineData("atappointmentid", "7999", false)]
        public void CompareCalendarItemFindsAnyChangedField(string field, string value, bool same)
        {
            Outlook.AppointmentItem item = (Outlook.AppointmentItem)fixture.Application.CreateItem(Outlook.OlItemType.olAppointmentItem);
            item.Subject = "Same";
            item.Start = new DateTime(2031, 1, 6, 9, 0, 0);
            item.End = item.Start.AddHours(1);
            item.UserProperties.Add("ATCalApptID", Outlook.OlUserPropertyType.olText, false, Outlook.OlFormatText.olFormatTextText).Value = "7300";
            DomNode node = new XmlDomHelper(ServerAppointment("7300", "Same", "2031-01-06T09:00:00", "2031-01-06T10:00:00")).ReadNode<DomNode>("/appointment");
            if (field != null)
            {
                node.SetAttribute(field, value);
            }

            Assert.Equal(same, OutlookHelper.CompareCalendarItem(node, item));
        }

        [Theory]
        [InlineData("", "Appointment Retrieved from Norroro (No Subject)")]
        [InlineData("Visit\nsecond line", "Visit")]
        [InlineData("\nVisit", "\nVisit")]
        [InlineData(null, null)]
        public void FormatSubjectKeepsTheFirstLineAndAtMost150Characters(string subject, string expected)
        {
            // null stands for a first line of 160 characters without a line break.
            subject = subject ?? new string('s', 160);
            Assert.Equal(expected ?? new string('s', 150), typeof(OutlookHelper).GetMethod("FormatSubject", Any).Invoke(null, new object[] { subject }));
        }

        [Theory]
        [InlineData("0", "2031-02-07", "2031-01-24")]
        [InlineData("3", "2031-02-28", "2031-01-24")]
        [InlineData("4", "2031-03-31", "2031-01-24")]
        [InlineData("5", "2031-07-31", "2031-01-24")]
        [InlineData("6", "2032-01-31", "2031-01-24")]
        public void ImportRangeFollowsCalRefreshBackAndForw(string forw, string end, string start)
        {
            using (Settings("CalRefreshForw", forw, "CalRefreshBack", "1"))
            {
                DateTime now = new DateTime(2031, 1, 31, 10, 0, 0);
                Assert.Equal(new[] { DateTime.Parse(start).AddHours(10), DateTime.Parse(end).AddHours(10) }, new[] { Utils.GetCalendarImportStartDate(now), Utils.GetCalendarImportEndDate(now) });
            }
        }

        [Theory]
        [InlineData("0", "30", "2031-01-31T10:30:00", 1800000)]
        [InlineData("1", "2", "2031-01-31T12:00:00", 7200000)]
        [InlineData("2", "1", "2031-02-01T10:00:00", 86400000)]
        [InlineData("3", "1", "2031-02-07T10:00:00", 604800000)]
        [InlineData("9", "5", "2031-02-01T10:00:00", 123)]
        public void NextImportDateFollowsCalUpdateUnitAndInterval(string unit, string interval, string next, double timerInterval)
        {
            using (Settings("CalUpdateUnit", unit, "CalUpdateInterval", interval, "CalLastImportDate", "2031-01-31T10:00:00"))
            {
                WELLERIOManager.TimerInterval = 123;
                Utils.SetNextApptImportDate();
                Assert.Equal(new object[] { DateTime.Parse(next), timerInterval }, new object[] { WELLERIOManager.DateNextApptImportDate, WELLERIOManager.TimerInterval });
            }
        }

        [Fact]
        public void AnEmptyAnswerChangesNothing()
        {
            Outlook.AppointmentItem item = Appointment("Kept", new DateTime(2031, 5, 1, 9, 0, 0), "ATCalAccountID", "11", "ATCalApptID", "7400");
            using (Settings("CalRefresh", "1", "ConRefresh", "1", "CalLastImportDate", "2031-01-01T00:00:00"))
            {
                try
                {
                    int n = fixture.ServerLog.Count;
                    WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, new DateTime(2031, 5, 1), new DateTime(2031, 5, 2));
                    Assert.EndsWith("2031-05-01..2031-05-02", Wait(n, "GetCalendar", 1)[0].Split('[')[0].Trim());
                    Assert.NotNull(Calendar().SingleOrDefault(a => a.EntryID == item.EntryID));
                    Assert.Equal("2031-01-01T00:00:00", WELLERIOManager.ConfigInfo.GetAttribute("CalLastImportDate"));

                    ThisAddIn.ManualGetItem = true;
                    WELLERIOManager.ImportContacts("/Administrator/extensions/norroroinside_for_outlook/OLGetNothing.asp", false, false);
                    AddInFixture.WaitFor(() => fixture.Dialogs.Any(d => d.Contains("Norroro did not answer")), "CheckNetWork");
                    Assert.False(WELLERIOManager.IsItemProcess);
                }
                finally
                {
                    ThisAddIn.ManualGetItem = false;
                    item.Delete();
                }
            }
        }

        [Fact]
        public void AnImportThatFailsLeavesTheNextOneFree()
        {
            using (Settings("CalRefresh", "1", "CalUpdateInterval", "x", "CalLastImportDate", WELLERIOManager.ConfigInfo.GetAttribute("CalLastImportDate")))
            {
                Assert.Throws<FormatException>(() => WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, DateTime.Today, DateTime.Today.AddDays(2)));
                Assert.False(WELLERIOManager.IsItemProcess);
            }
        }

        /// <summary>
        /// Sets ConfigInfo values (name, value, ...) until disposed, then puts the old ones back
        /// and saves them.
        /// </summary>
        private IDisposable Settings(params string[] values)
        {
            Dictionary<string, string> old = new Dictionary<string, string>();
            for (int i = 0; i < values.Length; i += 2)
            {
                old[values[i]] = WELLERIOManager.ConfigInfo.GetAttribute(values[i]);
                WELLERIOManager.ConfigInfo.SetAttribute(values[i], values[i + 1]);
            }

            return new Restore(() =>
            {
                foreach (KeyValuePair<string, string> value in old)
                {
                    WELLERIOManager.ConfigInfo.SetAttribute(value.Key, value.Value);
                }

                WELLERIOManager.SaveRegister(false, true);
            });
        }

        /// <summary>
        /// Presses a ribbon button and waits for its request and the import after it.
        /// </summary>
        private void Press(string button, string request)
        {
            int n = fixture.ServerLog.Count;
            fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, button));
            AddInFixture.WaitFor(() => Requests(n, request).Count > 0 && !WELLERIOManager.IsItemProcess && !ThisAddIn.ManualGetItem, request);
        }

        /// <summary>
        /// Waits for the server's log lines of count requests after from (they come after the answer).
        /// </summary>
        private List<string> Wait(int from, string action, int count)
        {
            AddInFixture.WaitFor(() => Requests(from, action).Count >= count, action);
            return Requests(from, action);
        }

        private List<string> Requests(int from, string action)
        {
            return fixture.ServerLog.Skip(from).Where(l => l.StartsWith(action + " ")).ToList();
        }

        private XElement Received()
        {
            return XElement.Load(System.IO.Path.Combine(fixture.ServerOut, "received.xml"));
        }

        private void Reload(string config)
        {
            Utils.SetConfigSection(config);
            ThisAddIn.WellerioManager.GetUrlOfGetItemFromNorroro();
            fixture.AddIn.LoadMenu();
        }

        private static void DetectInterval(string interval)
        {
            DomNode node = new DomNode();
            node.SetAttribute("detectInterval", interval);
            Constant.ResetConstant(node);
        }

        private static void ContactLimit(int count)
        {
            DomNode node = new DomNode();
            node.SetAttribute("contactLimiteCount", count.ToString());
            Constant.ResetConstant(node);
        }

        /// <summary>
        /// Outlook's Work Offline: the store's Offline flag, which NameSpace.Offline reads.
        /// </summary>
        private void Offline(bool offline)
        {
            object store = typeof(Outlook.Application).GetProperty("Store", Any).GetValue(fixture.Application, null);
            ((XDocument)store.GetType().GetField("doc", Any).GetValue(store)).Root.SetAttributeValue("Offline", offline);
        }

        private void Select(Outlook.MAPIFolder folder, params object[] items)
        {
            fixture.OnUi(() =>
            {
                fixture.Application.ActiveExplorer().CurrentFolder = folder;
                fixture.Application.ActiveExplorer().ClearSelection();
                foreach (object item in items)
                {
                    fixture.Application.ActiveExplorer().AddToSelection(item);
                }
            });
        }

        private Outlook.MAPIFolder Folder(Outlook.OlDefaultFolders type)
        {
            return fixture.Application.Session.GetDefaultFolder(type);
        }

        private List<Outlook.ContactItem> Contacts()
        {
            return Folder(Outlook.OlDefaultFolders.olFolderContacts).Items.OfType<Outlook.ContactItem>().ToList();
        }

        private List<Outlook.AppointmentItem> Calendar()
        {
            return Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.OfType<Outlook.AppointmentItem>().ToList();
        }

        private Outlook.AppointmentItem Synced(string property, string id)
        {
            return Calendar().Single(a => Prop(a.UserProperties, property) == id);
        }

        private T Item<T>(string entryId)
        {
            return (T)fixture.Application.Session.GetItemFromID(entryId, null);
        }

        private static string Prop(Outlook.UserProperties properties, string name)
        {
            return properties[name] == null ? null : (string)properties[name].Value;
        }

        private Outlook.AppointmentItem Appointment(string subject, DateTime start, params string[] properties)
        {
            Outlook.AppointmentItem item = (Outlook.AppointmentItem)fixture.Application.CreateItem(Outlook.OlItemType.olAppointmentItem);
            item.Subject = subject;
            item.Start = start;
            item.End = start.AddHours(1);
            for (int i = 0; i < properties.Length; i += 2)
            {
                item.UserProperties.Add(properties[i], Outlook.OlUserPropertyType.olText, false, Outlook.OlFormatText.olFormatTextText).Value = properties[i + 1];
            }

            item.Save();
            return item;
        }

        private Outlook.ContactItem Contact(string first, string last, string company, string email, string id)
        {
            Outlook.ContactItem item = (Outlook.ContactItem)fixture.Application.CreateItem(Outlook.OlItemType.olContactItem);
            item.FirstName = first;
            item.LastName = last;
            item.CompanyName = company;
            item.Email1Address = email;
            if (id != null)
            {
                item.UserProperties.Add("ATConContactID", Outlook.OlUserPropertyType.olText, false, Outlook.OlFormatText.olFormatTextText).Value = id;
            }

            item.Save();
            return item;
        }

        private static string ServerContact(string id, string first, string last, string company, string email)
        {
            return "<contact atcontactid=\"" + id + "\" ataccountid=\"31\"><firstname>" + first + "</firstname><lastname>" + last + "</lastname><companyname>" + company
                + "</companyname><emailaddress>" + email + "</emailaddress><business><telephone>555-0300 ext. 7</telephone><city>Springfield</city></business></contact>";
        }

        private static string ServerAppointment(string id, string subject, string start, string end)
        {
            return "<appointment><atappointmentid>" + id + "</atappointmentid><atservicecallid /><attodoid /><ataccountid /><actiontype /><subject>" + subject
                + "</subject><body /><location /><startdate>" + start + "</startdate><enddate>" + end + "</enddate></appointment>";
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;

            public Restore(Action action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                action();
            }
        }
    }
}
