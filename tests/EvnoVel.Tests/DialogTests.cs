using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Win32;
using OutlookHost;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace EvnoVel.Tests
{
    /// <summary>
    /// Options, About, the second factor, menu visibility and the Outlook 2007 command bars, then the rules
    /// they rest on. A start of its own (the second factor at start-up, Outlook 2007) runs in an
    /// AppDomain of its own, with the settings the fixture's start saved in the registry.
    /// </summary>
    [Collection("AddIn")]
    public class DialogTests
    {
        private const string NoLicensed = "not licensed";
        private readonly AddInFixture fixture;

        public DialogTests(AddInFixture fixture)
        {
            this.fixture = fixture;
        }

        private List<string> DialogsSince(int count)
        {
            return fixture.Dialogs.Skip(count).ToList();
        }

        private void Enable()
        {
            fixture.OnUi(() => { WELLERIOManager.IsAddInDisabled = false; fixture.AddIn.ReloadRibbon(); });
        }

        private static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void OptionsShowsTheSettingsRefusesBadInputAndSavesAGoodLogin()
        {
            Enable();
            int dialogs = fixture.Dialogs.Count, log = fixture.ServerLog.Count;
            List<string> shown = null;
            Form options = null;
            fixture.Answer(form =>
            {
                options = form;
                shown = new[] { "textBoxAddress", "textBoxUserName" }.Select(n => Find(form, n).Text).Concat(((ComboBox)Find(form, "comboBoxToDoActionType")).Items.Cast<string>()).ToList();
                AddInFixture.Fill(form, "textBoxPassword", string.Empty);
                AddInFixture.Click(form, "OK");
                AddInFixture.Fill(form, "textBoxPassword", "wrong");
                AddInFixture.Click(form, "OK");
                ((CheckBox)Find(form, "checkBoxCalRefInterval")).Checked = true;
                AddInFixture.Fill(form, "textBoxCalUpdateInterval", "5");
                AddInFixture.Fill(form, "textBoxPassword", AddInFixture.Password);
                AddInFixture.Click(form, "OK");
                ((CheckBox)Find(form, "checkBoxCalRefInterval")).Checked = false;
                AddInFixture.Fill(form, "textBoxCalUpdateInterval", "30");
                ((CheckBox)Find(form, "checkBoxConAcctOwn")).Checked = true;
                AddInFixture.Click(form, "OK");
            });
            fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, "OptionsButton"));
            string saved;
            try
            {
                AddInFixture.WaitFor(() => options != null && options.IsDisposed, "Options to close");
                saved = new RegistryHelper().ReadConfigInfo().GetAttribute("ConAcctOwn");
            }
            finally
            {
                fixture.OnUi(() => { WELLERIOManager.ConfigInfo.SetAttribute("ConAcctOwn", "0"); WELLERIOManager.SaveRegister(false, true); });
            }

            XElement actionTypes = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "actiontypes.xml"));
            Assert.Equal(new[] { "127.0.0.1", AddInFixture.User }, shown.Take(2));
            Assert.Equal(actionTypes.Elements().Select(a => (string)a.Attribute("name")).OrderBy(n => n), shown.Skip(2).OrderBy(n => n));
            List<string> seen = DialogsSince(dialogs);
            Assert.Equal(5, seen.Count);
            Assert.Equal("Options", seen[0]);
            Assert.Contains("enter the server address, user name and password", seen[1]);
            Assert.Contains("user name or password is not valid", seen[2]);
            Assert.Contains("must be at least 10 minutes", seen[3]);
            Assert.Contains(NoLicensed, seen[4]);
            Assert.Contains(fixture.ServerLog.Skip(log), l => l.StartsWith("login user=" + AddInFixture.User + " refused bad password"));
            Assert.Contains(fixture.ServerLog.Skip(log), l => l.StartsWith("login ok user=" + AddInFixture.User + " moduleenabled=N"));
            Assert.True(WELLERIOManager.IsAddInDisabled);
            Assert.Equal("1", saved);
        }

        [Fact]
        public void OptionsLoginEndingNotLicensedDisablesTheRibbonAtOnce()
        {
            Enable();
            int invalidated = 0, dialogs = fixture.Dialogs.Count;
            Action count = () => invalidated++;
            fixture.Host.Invalidated += count;
            Form options = null;
            try
            {
                fixture.Answer(form =>
                {
                    options = form;
                    AddInFixture.Fill(form, "textBoxPassword", AddInFixture.Password);
                    AddInFixture.Click(form, "OK");
                });
                fixture.OnUi(() => fixture.Host.Press(AddInHost.Explorer, "OptionsButton"));
                AddInFixture.WaitFor(() => options != null && options.IsDisposed, "Options to close");
            }
            finally
            {
                fixture.Host.Invalidated -= count;
            }

            Assert.Contains(NoLicensed, DialogsSince(dialogs).Last());
            Assert.True(invalidated > 0);
            Assert.Equal(new[] { "OptionsButton", "AboutButton" }, fixture.OnUi(() => fixture.ShownRibbon()));
        }

        [Fact]
        public void AboutShowsTheVersionAndItsSupportLinkOpensAMail()
        {
            string version = null, online = null;
            fixture.Answer(form =>
            {
                version = Find(form, "labelVersion").Text;
                online = Find(form, "linkLabelOnLine").Text;
                LinkLabel support = (LinkLabel)Find(form, "linkLabelSupport");
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(support, new object[] { new LinkLabelLinkClickedEventArgs(support.Links[0]) });
                AddInFixture.Click(form, "OK");
            });
            Outlook.Inspector mail = fixture.OnUi(() =>
            {
                fixture.Host.Press(AddInHost.Explorer, "AboutButton");
                return fixture.Application.ActiveInspector();
            });
            fixture.OnUi(() => mail.Close(Outlook.OlInspectorClose.olDiscard));

            Assert.Equal("Version 1.0.0", version);
            Assert.Equal(Constant.NorroroOnLine, online);
            Assert.Equal("support@helpdesk.example", ((Outlook.MailItem)mail.CurrentItem).To);
        }

        [Fact]
        public void SecondFactorAtStartUpRefusesBadTokensAndMeetsTheLicenceAnswer()
        {
            UserInfo otp = new RegistryHelper().ReadUserInfo();
            otp.SetAttribute("Username", "otp@norroro.example");
            otp.SetAttribute("Password", "otp123");
            new RegistryHelper().SaveUserInfo(otp);
            int log = fixture.ServerLog.Count;
            InOwnDomain("16.0", outlook =>
            {
                List<string> start = outlook.Dialogs;
                Assert.Equal(4, start.Count);
                Assert.Equal("OTP Token", start[0]);
                Assert.Contains("enter your one-time password", start[1]);
                Assert.Contains("token is not valid", start[2]);
                Assert.Contains(NoLicensed, start[3]);
                Assert.True(outlook.Disabled);
                List<string> otpLog = fixture.ServerLog.Skip(log).Where(l => l.Contains("user=otp@")).ToList();
                Assert.Equal(3, otpLog.Count);
                Assert.StartsWith("login user=otp@norroro.example secondFactor required", otpLog[0]);
                Assert.StartsWith("login user=otp@norroro.example refused secondFactor bad", otpLog[1]);
                Assert.StartsWith("login ok user=otp@norroro.example secondFactor ok", otpLog[2]);

                outlook.Enable();
                outlook.Answer("Cancel");
                outlook.Relogin();
                Assert.Equal(new[] { "OTP Token" }, outlook.Dialogs.Skip(4));
                Assert.True(outlook.Disabled);

                // A window open before the dialog takes clicks again after the dialog's OK.
                outlook.Answer("textBoxOtpToken=246810", "OK");
                Assert.True(outlook.ReloginWithExplorerOpen());
                Assert.Contains(NoLicensed, outlook.Dialogs.Last());
            }, "OK", "textBoxOtpToken=13579", "OK", "textBoxOtpToken=246810", "OK");
        }

        [Fact]
        public void RibbonButtonsFollowTheSyncSettingsAndTheFolder()
        {
            Enable();
            int invalidated = 0;
            Action count = () => invalidated++;
            fixture.Host.Invalidated += count;
            Func<string, bool> visible = id => fixture.OnUi(() => AddInHost.Find(fixture.Host.CustomUI(AddInHost.Explorer), id).AncestorsAndSelf().All(fixture.Host.IsVisible));
            Action<Outlook.OlDefaultFolders> open = f => fixture.OnUi(() => fixture.Application.ActiveExplorer().CurrentFolder = fixture.Application.Session.GetDefaultFolder(f));
            string[] sync = { "GetContactButton", "SendContactButton", "GetCalendarButton", "SendCalendarButton" };
            try
            {
                open(Outlook.OlDefaultFolders.olFolderInbox);
                Assert.True(visible("CreateFromEmailGroup"));
                Assert.True(visible("CreateTicketButton"));
                open(Outlook.OlDefaultFolders.olFolderContacts);
                Assert.False(visible("CreateFromEmailGroup"));
                Assert.True(visible("HomeButton"));
                Assert.Equal(new[] { true, true, true, true }, sync.Select(visible));
                fixture.OnUi(() => { WELLERIOManager.ConfigInfo.SetAttribute("ConRefresh", "0"); fixture.AddIn.ReloadRibbon(); });
                Assert.Equal(new[] { false, false, true, true }, sync.Select(visible));
                fixture.OnUi(() => { WELLERIOManager.ConfigInfo.SetAttribute("ConRefresh", "1"); WELLERIOManager.ConfigInfo.SetAttribute("CalRefresh", "0"); fixture.AddIn.ReloadRibbon(); });
                Assert.Equal(new[] { true, true, false, false }, sync.Select(visible));
                Assert.True(invalidated >= 3);
            }
            finally
            {
                fixture.Host.Invalidated -= count;
                fixture.OnUi(() => WELLERIOManager.ConfigInfo.SetAttribute("CalRefresh", "1"));
                open(Outlook.OlDefaultFolders.olFolderInbox);
            }
        }

        [Fact]
        public void Outlook2007CommandBarsRunTheActionsAndFollowTheFolder()
        {
            int log = fixture.ServerLog.Count;
            InOwnDomain("12.0.0.4518", outlook =>
            {
                // The settings saved by the fixture's start are read back: no Options, a login.
                Assert.Contains(NoLicensed, Assert.Single(outlook.Dialogs));
                Assert.Contains(fixture.ServerLog.Skip(log), l => l.StartsWith("login ok user=" + AddInFixture.User));
                List<string> bars = outlook.Bars();
                Assert.Equal(new[] { "Norroro", "Home", "Create From Email", "To-Do", "Contact", "Service Call", "Ticket", "Account Note", "Appointment" }, bars.Where(b => b.Count(c => c == '/') == 1 && b.StartsWith("Norroro/")).Select(b => b.Substring(8).Replace(" disabled", string.Empty)));
                Assert.Equal(new[] { "Menu Bar/Norroro", "Menu Bar/Norroro/Options...", "Menu Bar/Norroro/About..." }, bars.Where(b => !b.EndsWith(" disabled")));

                outlook.Click("Norroro/Home");
                outlook.Click("Menu Bar/Norroro/Options...");
                // Closed before About opens, which as a modal dialog would disable it.
                AddInFixture.WaitFor(() => outlook.OpenForms() == 0, "Options to close");
                outlook.Click("Menu Bar/Norroro/About...");
                Assert.Equal(new[] { "Options", "About" }, outlook.Dialogs.Skip(1));

                outlook.Enable();
                Assert.DoesNotContain(outlook.Bars(), b => b.Contains(" disabled"));
                outlook.Click("Norroro/Home");
                AddInFixture.WaitFor(() => fixture.ServerLog.Skip(log).Any(l => l.StartsWith("Home user=" + AddInFixture.User)), "the Home page");
                outlook.Click("Menu Bar/Norroro/Get Contacts");
                AddInFixture.WaitFor(() => outlook.ContactIds().Count > 0, "the imported contacts");

                outlook.Switch(Outlook.OlDefaultFolders.olFolderContacts);
                Assert.Equal(new[] { "Norroro/Create From Email hidden", "Norroro/Ticket hidden", "Norroro/Account Note hidden" }, outlook.Bars().Where(b => b.EndsWith(" hidden")));
                outlook.Switch(Outlook.OlDefaultFolders.olFolderInbox);
                Assert.DoesNotContain(outlook.Bars(), b => b.EndsWith(" hidden"));
                Assert.Equal(new[] { "Ticket", "Ticket Note", "Account Note", "Contact Note", "Project Note", "Task Note" }.Select(c => c + " From Email"), outlook.ReadMailMenu());

                // A new server address clears the IDs synced from the old one.
                int count = outlook.Dialogs.Count;
                outlook.Answer("textBoxAddress=localhost", "OK");
                outlook.Click("Menu Bar/Norroro/Options...");
                AddInFixture.WaitFor(() => outlook.Dialogs.Any(d => d.Contains("restart Outlook")), "the restart notice");
                Assert.Contains(outlook.Dialogs.Skip(count), d => d.Contains("server has changed"));
                Assert.Empty(outlook.ContactIds());
                // The login ended not licensed: the bars are rebuilt disabled but for Options and About.
                Assert.Equal(new[] { "Menu Bar/Norroro", "Menu Bar/Norroro/Options...", "Menu Bar/Norroro/About..." }, outlook.Bars().Where(b => !b.EndsWith(" disabled")));
            });
        }

        /// <summary>
        /// Starts the add-in in a new AppDomain with this Outlook version over a copy of the seed
        /// store, the first dialog answered by startAnswer, runs body, quits and restores the
        /// registry to this domain's settings.
        /// </summary>
        private void InOwnDomain(string version, Action<HostDomain> body, params string[] startAnswer)
        {
            // Mono's registry writes its files late; the new domain reads them.
            Registry.CurrentUser.OpenSubKey(@"Software\Norroro\MSOutlookExtension").Flush();
            AppDomain domain = AppDomain.CreateDomain("Outlook " + version, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                HostDomain outlook = (HostDomain)domain.CreateInstanceAndUnwrap(typeof(HostDomain).Assembly.FullName, typeof(HostDomain).FullName);
                string store = Path.Combine(fixture.Folder, "store-" + version + ".xml");
                File.Copy(fixture.StoreFile, store, true);
                outlook.Answer(startAnswer);
                int log = fixture.ServerLog.Count;
                outlook.Start(store, version);
                try
                {
                    // As in the fixture: the start-up's background run is let finish first.
                    AddInFixture.WaitFor(() => fixture.ServerLog.Skip(log).Any(l => l.StartsWith("Config ")), "the start-up's config check");
                    Thread.Sleep(500);
                    body(outlook);
                }
                finally
                {
                    outlook.Quit();
                }
            }
            finally
            {
                AppDomain.Unload(domain);
                WELLERIOManager.SaveRegister(true, true);
                Registry.CurrentUser.OpenSubKey(@"Software\Norroro\MSOutlookExtension").Flush();
            }
        }

        [Theory]
        [InlineData("{\"AddressToUse\":\"z\",\"PasswordChangeRequired\":true}", LoginInfo.LoginStatus.ZoneSwitchRequest)]
        [InlineData("{\"PasswordChangeRequired\":true,\"IsOnetimePasswordEmailed\":true}", LoginInfo.LoginStatus.PasswordChangeRequired)]
        [InlineData("{\"IsOnetimePasswordEmailed\":true,\"SecondFactorRequired\":true}", LoginInfo.LoginStatus.OnetimePasswordWasEmailed)]
        [InlineData("{\"SecondFactorRequired\":true,\"SingleSignOnRequired\":true}", LoginInfo.LoginStatus.SecondFactorAuthentication)]
        [InlineData("{\"SingleSignOnRequired\":true,\"AccountLocked\":true}", LoginInfo.LoginStatus.SingleSignOnRequired)]
        [InlineData("{\"AccountLocked\":true,\"ValidLogin\":false}", LoginInfo.LoginStatus.AccountLocked)]
        [InlineData("{\"AddressToUse\":\" \",\"ValidLogin\":false}", LoginInfo.LoginStatus.LoginNotValid)]
        [InlineData("{\"ValidLogin\":true,\"ModuleEnabled\":false}", LoginInfo.LoginStatus.ModuleNotLoaded)]
        public void LoginStatusTakesTheFirstFlagInPriorityOrder(string json, LoginInfo.LoginStatus status)
        {
            Assert.Equal(status, LoginInfo.GetStatus(json));
        }

        [Fact]
        public void CheckloginFollowsAZoneSwitchOnceTriesTheOldUrlAndStopsLoops()
        {
            int a = FreePort(), b = FreePort();
            List<string> logA = new List<string>(), logB = new List<string>();
            Process zoneA = Server(a, logA, "ieMinimumVersion=\"8\"", "old@zone.example=localhost:" + b, "loop@zone.example=127.0.0.1:" + a, "hop@zone.example=localhost:" + a);
            // An older zone: its JSON login fails (the stand-in needs ieMinimumVersion), the old page answers.
            Process zoneB = Server(b, logB, string.Empty, "old@zone.example=");
            try
            {
                int log = fixture.ServerLog.Count;
                Assert.Equal(LoginInfo.LoginStatus.ModuleNotLoaded, WELLERIOManager.Checklogin("127.0.0.1", "zone@norroro.example", "zone123"));
                Assert.Equal(new[] { "login user=zone@norroro.example zone switch to localhost", "login ok user=zone@norroro.example" }, fixture.ServerLog.Skip(log).Where(l => l.Contains("user=zone@")).Select(l => l.Split(new[] { " moduleenabled" }, StringSplitOptions.None)[0]));

                Assert.Equal(LoginInfo.LoginStatus.ModuleNotLoaded, WELLERIOManager.Checklogin("127.0.0.1:" + a, "old@zone.example", "pw"));
                AddInFixture.WaitFor(() => logB.Count == 2, "the older zone's answers");
                Assert.StartsWith("error user=old@zone.example FormatException", logB[0]);
                Assert.StartsWith("login ok user=old@zone.example legacy moduleenabled=N", logB[1]);

                Assert.Equal(LoginInfo.LoginStatus.LoginNotValid, WELLERIOManager.Checklogin("127.0.0.1:" + a, "loop@zone.example", "pw"));
                Assert.Equal(LoginInfo.LoginStatus.LoginNotValid, WELLERIOManager.Checklogin("127.0.0.1:" + a, "hop@zone.example", "pw"));
                AddInFixture.WaitFor(() => logA.Count(l => l.StartsWith("login")) == 4, "the zone's answers");
                Assert.Equal(new[] { "old", "loop", "hop", "hop" }, logA.Where(l => l.StartsWith("login")).Select(l => l.Substring(11, l.IndexOf('@') - 11)));
            }
            finally
            {
                // The older zone's session cookie (for localhost, whatever the port) is dropped.
                NorroRoHelper.InvalidateSession("http://localhost:" + b + Constant.LogoutUrlStr);
                zoneA.Kill();
                zoneB.Kill();
            }
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A server stand-in on its own port, with the given users ("name=zone", password "pw"),
        /// its log lines after the first ("listening") kept in log.
        /// </summary>
        private Process Server(int port, List<string> log, string usersAttributes, params string[] users)
        {
            string data = Path.Combine(fixture.Folder, "zone-" + port);
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "users.xml"), "<users minimumVersion=\"0.0.0\" currentVersion=\"0.0.0\" " + usersAttributes + ">" + string.Concat(users.Select(u => u.Split('=')).Select(u => "<user name=\"" + u[0] + "\" zone=\"" + u[1] + "\" password=\"pw\" account=\"11\" />")) + "</users>");
            Process server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorroroServer.exe") + "\" --data \"" + data + "\" --out \"" + data + "\" --port " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            bool listening = false;
            server.OutputDataReceived += (s, e) => { lock (log) { if (listening && e.Data != null) log.Add(e.Data); listening = true; } };
            server.BeginOutputReadLine();
            AddInFixture.WaitFor(() => listening, "the zone's server");
            return server;
        }

        [Theory]
        [InlineData("1.0.0", "0.0.0", "1.0.0", true, null)]
        [InlineData("1.0.0", "2.0.0", "2.0.0", false, "too old")]
        [InlineData("1.0.0", "1.1.0", "1.1.0", false, "too old")]
        [InlineData("1.0.0", "1.0.1", "1.0.1", false, "too old")]
        [InlineData("1.9.9", "1.9.9", "1.10.0", true, "newer version")]
        public void CheckVersionComparesMajorMinorBuild(string installed, string minimum, string current, bool meets, string message)
        {
            Dictionary<string, string> saved = new[] { "Version", "minVersion", "curVersion" }.ToDictionary(k => k, WELLERIOManager.UserInfo.GetAttribute);
            int dialogs = fixture.Dialogs.Count;
            try
            {
                WELLERIOManager.UserInfo.SetAttribute("Version", installed);
                WELLERIOManager.UserInfo.SetAttribute("minVersion", minimum);
                WELLERIOManager.UserInfo.SetAttribute("curVersion", current);
                Assert.Equal(meets, fixture.OnUi(() => WELLERIOManager.CheckVersion()));
                Assert.Equal(message == null ? 0 : 1, DialogsSince(dialogs).Count);
                Assert.All(DialogsSince(dialogs), d => Assert.Contains(message, d));
            }
            finally
            {
                foreach (KeyValuePair<string, string> pair in saved)
                {
                    WELLERIOManager.UserInfo.SetAttribute(pair.Key, pair.Value);
                }
            }
        }

        [Theory]
        [InlineData("About", true, true, "1", true)]
        [InlineData("Option", true, false, "1", true)]
        [InlineData("Option", false, true, "1", false)]
        [InlineData("Home", true, false, "1", false)]
        [InlineData("Home", false, true, "1", false)]
        [InlineData("GetContact", false, false, "0", false)]
        [InlineData("SendCalendar", false, false, "", false)]
        [InlineData("GetCalendar", false, false, "1", true)]
        [InlineData("NoSuchMenu", false, false, "1", true)]
        public void OnGetVisibleKeepsOptionsAndAboutAndFollowsTheSyncFlags(string name, bool disabled, bool restart, string flag, bool visible)
        {
            try
            {
                Assert.Equal(visible, fixture.OnUi(() =>
                {
                    WELLERIOManager.IsAddInDisabled = disabled;
                    WELLERIOManager.IsRestartRequired = restart;
                    WELLERIOManager.ConfigInfo.SetAttribute(name.EndsWith("Contact") ? "ConRefresh" : "CalRefresh", flag);
                    return fixture.AddIn.OnGetVisible(name);
                }));
            }
            finally
            {
                fixture.OnUi(() =>
                {
                    WELLERIOManager.IsRestartRequired = false;
                    WELLERIOManager.ConfigInfo.SetAttribute("ConRefresh", "1");
                    WELLERIOManager.ConfigInfo.SetAttribute("CalRefresh", "1");
                });
            }
        }

        [Theory]
        [InlineData(Outlook.OlItemType.olMailItem, "VisibleForMailExplorer", true)]
        [InlineData(Outlook.OlItemType.olPostItem, "VisibleForMailExplorer", true)]
        [InlineData(Outlook.OlItemType.olContactItem, "VisibleForContactExplorer", true)]
        [InlineData(Outlook.OlItemType.olAppointmentItem, "VisibleForCalendarExplorer", true)]
        [InlineData((Outlook.OlItemType)3, "VisibleForOtherExplorers", true)]
        [InlineData((Outlook.OlItemType)3, "VisibleForCalendarExplorer", false)]
        public void IsMenuVisibleFollowsTheFolderTypeForSwitchingMenus(Outlook.OlItemType type, string flag, bool visible)
        {
            MethodInfo isMenuVisible = typeof(ThisAddIn).GetMethod("IsMenuVisible", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<string, bool> check = name =>
            {
                Menu menu = new Menu();
                menu.SetAttribute("Name", name);
                menu.SetAttribute(flag, "1");
                return (bool)isMenuVisible.Invoke(fixture.AddIn, new object[] { type, menu });
            };
            Assert.Equal(visible, check("AddTicketFromEmail"));
            // A menu not marked DisplayChangedOnContextSwitch shows in every folder.
            Assert.True(check("Home"));
        }

        private static List<Menu> Menus(string xml)
        {
            return new XmlDomHelper("<MenuList>" + xml + "</MenuList>").ReadNodes<Menu>("/MenuList/Menu");
        }

        /// <summary>
        /// A config menu (shown in menu and toolbar) with its other tags and child menus.
        /// </summary>
        private static string MenuXml(string name, string level, string tags, params string[] children)
        {
            return "<Menu><Name>" + name + "</Name><Caption>" + name + "</Caption>" + (level == null ? string.Empty : "<MenuLevel>" + level + "</MenuLevel>") + "<DisplayInMenu>1</DisplayInMenu><DisplayInToolbar>1</DisplayInToolbar><Visible>1</Visible><DisplayType>0</DisplayType>" + tags + string.Concat(children) + "</Menu>";
        }

        private const string Hot = "<DisplayInHotbutton>{0}</DisplayInHotbutton>", ReadMail = "<DisplayInMailInspector>{0}</DisplayInMailInspector>";

        private List<string> ReadMailMenu()
        {
            return fixture.OnUi(() => fixture.Host.GetContent(AddInHost.Find(fixture.Host.CustomUI(AddInHost.Read), "CreateMoreMenu")).Elements().Select(b => (string)b.Attribute("label")).ToList());
        }

        [Fact]
        public void RibbonToolbarRegistersLevelTwoAndThreeMenusWithTheirLinksAndReadMailNumbers()
        {
            List<Menu> menus = Menus(MenuXml("Top", "1", string.Empty, MenuXml("Child", "2", "<ConnectUrl>Home</ConnectUrl><DisplayChangedOnContextSwitch>1</DisplayChangedOnContextSwitch>" + string.Format(ReadMail, 2)), MenuXml("Pop", "2", string.Empty, MenuXml("Leaf &amp; Co", "3", "<ConnectUrl>/own.asp</ConnectUrl>" + string.Format(ReadMail, 1)), MenuXml("Other", "3", string.Empty))) + MenuXml("NoLevel", null, string.Empty, MenuXml("Under", "2", string.Empty)));
            RibbonToolbar toolbar = new RibbonToolbar();
            try
            {
                fixture.OnUi(() => toolbar.LoadMenu(menus));
                Assert.Equal(new[] { false, true, true, true, true, false, false }, new[] { "Top", "Child", "Pop", "Leaf & Co", "Other", "NoLevel", "Under" }.Select(n => toolbar.MenuItem(n) != null));
                Assert.Equal(Constant.HomePage, toolbar.MenuItem("Child").GetAttribute("ConnectUrl"));
                Assert.Equal("/own.asp", toolbar.MenuItem("Leaf & Co").GetAttribute("ConnectUrl"));
                Assert.True(toolbar.CanMenuItemChangeOnContextSwitch("Child"));
                Assert.False(toolbar.CanMenuItemChangeOnContextSwitch("Leaf & Co"));
                Assert.Equal(new[] { "Leaf & Co From Email", "Child From Email" }, ReadMailMenu());
            }
            finally
            {
                fixture.OnUi(() => fixture.AddIn.LoadMenu());
            }
        }

        [Fact]
        public void CommandToolbarBuildsLevelsHotButtonSlotsAndReadMailNumbers()
        {
            List<Menu> menus = Menus(MenuXml("Top", "1", string.Empty, MenuXml("A", "2", string.Format(Hot, 1)), MenuXml("Pop", "2", string.Empty, MenuXml("B", "3", string.Format(Hot, 2) + string.Format(ReadMail, 2)), MenuXml("C", "3", string.Format(Hot, 4) + string.Format(ReadMail, 1) + "<ConnectUrl>Home</ConnectUrl>"), MenuXml("D", "3", string.Format(Hot, 9)))));
            CommandBars bars = fixture.Application.ActiveExplorer().CommandBars;
            CommandToolbar toolbar = new CommandToolbar();
            try
            {
                fixture.OnUi(() => toolbar.LoadMenu(menus));
                Func<CommandBarControls, string> tree = null;
                tree = controls => string.Join(" ", controls.Cast<CommandBarControl>().Select(c => c.Caption + (c is CommandBarPopup ? "(" + tree(((CommandBarPopup)c).Controls) + ")" : string.Empty)));
                Assert.Equal("Top(A Pop(B C D))", tree(bars.ActiveMenuBar.Controls));
                // Slots 1 to the slot count (here 4 slots: 1, 2, 4, 9), gaps skipped.
                Assert.Equal("Top(A Pop(B C D)) A B C", tree(bars["Norroro"].Controls));
                Assert.Equal(new[] { "C From Email", "B From Email" }, ReadMailMenu());
                Assert.Equal(Constant.HomePage, ((Menu)ThisAddIn.ToolbarItemsTableForReadMail[1]).GetAttribute("ConnectUrl"));
                // Built again without reading the configuration: from the same menus.
                fixture.OnUi(() => toolbar.LoadMenu(false, false));
                Assert.Equal("Top(A Pop(B C D)) A B C", tree(bars["Norroro"].Controls));
            }
            finally
            {
                fixture.OnUi(() =>
                {
                    bars["Norroro"].Delete();
                    bars.ActiveMenuBar.Controls[1].Delete();
                    fixture.AddIn.LoadMenu();
                });
            }
        }

        [Fact]
        public void MergeXmlUpdatesExistingValuesOnlyAndMatchesRepeatedNodesByName()
        {
            XmlDomHelper xml = new XmlDomHelper("<R><A><B>old</B><E /></A><L><I><Name>x</Name><V>1</V></I><I><Name>y</Name><V>2</V></I></L></R>");
            xml.MergeXml("<R><A><B>new</B><E>set</E><Missing>m</Missing></A><L><I><Name>y</Name><V>9</V></I></L></R>");
            Assert.Equal("<R><A><B>new</B><E>set</E></A><L><I><Name>x</Name><V>1</V></I><I><Name>y</Name><V>9</V></I></L></R>", xml.GetXml());
        }

        [Fact]
        public void ReadNodeFlattensLeavesIntoAttributesAndNestsTheRest()
        {
            XmlDomHelper xml = new XmlDomHelper("<R a=\"1\"><x>v</x><e /><C><p>1</p><q>2</q></C><W><D><p>3</p><q>4</q></D></W></R>");
            DomNode node = xml.ReadNode<DomNode>("/R");
            Assert.Equal(new[] { "R", "1", "v", string.Empty }, new[] { "nodename", "a", "x", "e" }.Select(node.GetAttribute));
            Assert.Equal(3, node.GetAttributes().Count);
            System.Collections.IEnumerator children = node.GetChildren();
            Assert.True(children.MoveNext());
            DomNode child = (DomNode)children.Current;
            Assert.Equal(new[] { "C", "1", "2" }, new[] { "nodename", "p", "q" }.Select(child.GetAttribute));
            // An element whose one child is an element is nested too.
            Assert.True(children.MoveNext());
            System.Collections.IEnumerator nested = ((DomNode)children.Current).GetChildren();
            Assert.False(children.MoveNext());
            Assert.True(nested.MoveNext());
            Assert.Equal(new[] { "D", "3", "4" }, new[] { "nodename", "p", "q" }.Select(((DomNode)nested.Current).GetAttribute));
            Assert.Empty(xml.ReadNode<DomNode>("/Nothing").GetAttributes());
            Assert.Empty(xml.ReadNodes<DomNode>("//@a"));
        }

        [Fact]
        public void SettingsGoToTheRegistryEncryptedAndComeBack()
        {
            RegistryHelper registry = new RegistryHelper();
            UserInfo user = WELLERIOManager.UserInfo;
            string password = user.GetAttribute("Password");
            // A password with letters outside ASCII comes back as it was.
            user.SetAttribute("Password", password + "\u00e9\u00df");
            try
            {
                Assert.True(registry.SaveUserInfo(user));
                string raw = (string)Registry.CurrentUser.OpenSubKey(@"Software\Norroro\MSOutlookExtension").GetValue("USERINFO");
                Assert.DoesNotContain(user.GetAttribute("Password"), raw);
                Assert.Contains("<Password>" + user.GetAttribute("Password") + "</Password>", Crypto.DecryptText(raw));
                UserInfo read = registry.ReadUserInfo();
                Assert.Equal(user.GetAttributes().Cast<string>().OrderBy(k => k).Select(k => k + "=" + user.GetAttribute(k)), read.GetAttributes().Cast<string>().OrderBy(k => k).Select(k => k + "=" + read.GetAttribute(k)));
            }
            finally
            {
                user.SetAttribute("Password", password);
                registry.SaveUserInfo(user);
            }
        }
    }

    /// <summary>
    /// The add-in started by the host in an AppDomain of its own (ThisAddIn is created once per
    /// domain). Its dialogs are answered as the fixture's are: by the queued answers (steps
    /// "control=text" to fill, else a button to click), else message boxes with their first
    /// button and other forms by closing them.
    /// </summary>
    public class HostDomain : MarshalByRefObject
    {
        private readonly List<string> dialogs = new List<string>();
        private readonly Queue<string[]> answers = new Queue<string[]>();
        private readonly HashSet<Form> seen = new HashSet<Form>();
        private Control ui;
        private AddInHost host;

        public List<string> Dialogs { get { lock (dialogs) { return dialogs.ToList(); } } }

        public bool Disabled { get { return WELLERIOManager.IsAddInDisabled; } }

        public void Start(string store, string version)
        {
            ManualResetEvent started = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => AnswerDialogs();
                timer.Start();
                host = new AddInHost(store, version);
                host.Start();
                started.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            started.WaitOne(AddInFixture.Timeout);
        }

        private void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !(f is FrmProgressBar) && seen.Add(f)).ToList())
            {
                lock (dialogs)
                {
                    dialogs.Add(AddInFixture.TextOf(form));
                }

                string[] answer;
                lock (answers)
                {
                    answer = answers.Count > 0 ? answers.Dequeue() : null;
                }

                // Posted, as an answer may open the next dialog and wait for it.
                ui.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        Answer(form, answer);
                    }
                    catch (Exception e)
                    {
                        lock (dialogs)
                        {
                            dialogs.Add("answer failed: " + e.Message);
                        }

                        form.Close();
                    }
                }));
            }
        }

        private static void Answer(Form form, string[] answer)
        {
            if (answer == null)
            {
                if (form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic) != null)
                {
                    form.Controls.OfType<Button>().First().PerformClick();
                }
                else
                {
                    form.Close();
                }

                return;
            }

            foreach (string step in answer)
            {
                string[] fill = step.Split('=');
                if (fill.Length == 2)
                {
                    AddInFixture.Fill(form, fill[0], fill[1]);
                }
                else
                {
                    AddInFixture.Click(form, step);
                }
            }

            if (!form.IsDisposed && form.DialogResult == DialogResult.None)
            {
                throw new InvalidOperationException("The answer left " + form.Text + " open.");
            }
        }

        public void Answer(params string[] steps)
        {
            lock (answers)
            {
                if (steps.Length > 0)
                {
                    answers.Enqueue(steps);
                }
            }
        }

        private T OnUi<T>(Func<T> func)
        {
            return (T)ui.Invoke(func);
        }

        private void OnUi(Action action)
        {
            ui.Invoke(action);
        }

        /// <summary>
        /// Begins behind the licence check: the add-in enabled and its menus rebuilt.
        /// </summary>
        public void Enable()
        {
            OnUi(() => { WELLERIOManager.IsAddInDisabled = false; ((ThisAddIn)host.AddIn).LoadMenu(); });
        }

        /// <summary>
        /// The start-up's login again.
        /// </summary>
        public void Relogin()
        {
            OnUi(() => ThisAddIn.WellerioManager.Init_WELLERIO());
        }

        /// <summary>
        /// The start-up's login again with the explorer shown as the host shows it; whether the
        /// explorer is enabled after it.
        /// </summary>
        public bool ReloginWithExplorerOpen()
        {
            return OnUi(() =>
            {
                Form explorer = new ExplorerForm(host);
                seen.Add(explorer);
                explorer.Show();
                ThisAddIn.WellerioManager.Init_WELLERIO();
                return explorer.Enabled;
            });
        }

        public void Quit()
        {
            OnUi(() =>
            {
                host.Quit();
                // Forms left to the finalizers of an unloaded domain may make its unload time out.
                foreach (Form form in seen.Concat(Application.OpenForms.Cast<Form>()).ToList())
                {
                    form.Dispose();
                }

                Application.ExitThread();
            });
        }

        /// <summary>
        /// The explorer's visible command bars, a line per control: its path of captions from the
        /// bar's name, then " disabled" and " hidden" when so.
        /// </summary>
        public List<string> Bars()
        {
            return OnUi(() => host.Application.ActiveExplorer().CommandBars.Cast<CommandBar>().Where(b => b.Visible).SelectMany(b => Lines(b.Name, b.Controls)).ToList());
        }

        private static IEnumerable<string> Lines(string path, CommandBarControls controls)
        {
            foreach (CommandBarControl control in controls)
            {
                string line = path + "/" + control.Caption;
                yield return line + (control.Enabled ? string.Empty : " disabled") + (control.Visible ? string.Empty : " hidden");
                CommandBarPopup popup = control as CommandBarPopup;
                foreach (string child in popup == null ? new string[0] : Lines(line, popup.Controls))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Clicks the button at a path of Bars, as the host's window does.
        /// </summary>
        public void Click(string path)
        {
            OnUi(() =>
            {
                string[] captions = path.Split('/');
                CommandBarControls controls = host.Application.ActiveExplorer().CommandBars[captions[0]].Controls;
                CommandBarControl control = null;
                foreach (string caption in captions.Skip(1))
                {
                    control = controls.Cast<CommandBarControl>().First(c => c.Caption == caption);
                    controls = control is CommandBarPopup ? ((CommandBarPopup)control).Controls : null;
                }

                ((CommandBarButton)control).Execute();
            });
        }

        /// <summary>
        /// The number of forms open.
        /// </summary>
        public int OpenForms()
        {
            return OnUi(() => Application.OpenForms.Cast<Form>().Count(f => f.Visible && !(f is FrmProgressBar)));
        }

        public void Switch(Outlook.OlDefaultFolders folder)
        {
            OnUi(() => host.Application.ActiveExplorer().CurrentFolder = host.Application.Session.GetDefaultFolder(folder));
        }

        /// <summary>
        /// The labels of the From Email menu of a received mail's window.
        /// </summary>
        public List<string> ReadMailMenu()
        {
            return OnUi(() =>
            {
                ((Outlook.MailItem)host.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Items[1]).Display();
                XElement menu = AddInHost.Find(host.CustomUI(AddInHost.Read), "CreateMoreMenu");
                return host.GetContent(menu).Elements().Select(b => (string)b.Attribute("label")).ToList();
            });
        }

        /// <summary>
        /// The Norroro contact IDs stored on the contacts.
        /// </summary>
        public List<string> ContactIds()
        {
            return OnUi(() => host.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items.Cast<Outlook.ContactItem>().Select(c => c.UserProperties.Find("ATConContactID")).Where(p => p != null && !string.IsNullOrEmpty(Convert.ToString(p.Value))).Select(p => Convert.ToString(p.Value)).ToList());
        }
    }
}
