using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace EvnoVel.Controls
{
    /// <summary>
    /// The options form: login settings and the contact, calendar and logging settings kept in
    /// ConfigInfo.
    /// </summary>
    public class FrmOption : System.Windows.Forms.Form
    {
        private static Logger _logger = new Logger(typeof(FrmOption));

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelAddress;
        private System.Windows.Forms.TextBox textBoxAddress;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.TextBox textBoxUserName;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.CheckBox checkBoxConRefresh;
        private System.Windows.Forms.CheckBox checkBoxConRefreshLoad;
        private System.Windows.Forms.CheckBox checkBoxConRefreshExit;
        private System.Windows.Forms.CheckBox checkBoxConAcctOwn;
        private System.Windows.Forms.CheckBox checkBoxCalRefresh;
        private System.Windows.Forms.CheckBox checkBoxCalRefreshLoad;
        private System.Windows.Forms.CheckBox checkBoxCalRefreshExit;
        private System.Windows.Forms.CheckBox checkBoxCalRefInterval;
        private System.Windows.Forms.TextBox textBoxCalUpdateInterval;
        private System.Windows.Forms.ComboBox comboBoxCalUpdateUnit;
        private System.Windows.Forms.Label labelCalRefreshBack;
        private System.Windows.Forms.TextBox textBoxCalRefreshBack;
        private System.Windows.Forms.Label labelCalRefreshForw;
        private System.Windows.Forms.ComboBox comboBoxCalRefreshForw;
        private System.Windows.Forms.Label labelRecurring;
        private System.Windows.Forms.TextBox textBoxRecurringInterval;
        private System.Windows.Forms.ComboBox comboBoxRecurringUnit;
        private System.Windows.Forms.Label labelCalItemType;
        private System.Windows.Forms.ComboBox comboBoxCalItemType;
        private System.Windows.Forms.Label labelToDoActionType;
        private System.Windows.Forms.ComboBox comboBoxToDoActionType;
        private System.Windows.Forms.CheckBox checkBoxShowConfirmation;
        private System.Windows.Forms.CheckBox checkBoxLogLevel;
        private System.Windows.Forms.Label labelQueryTimeOut;
        private System.Windows.Forms.NumericUpDown numericUpDownQueryTimeOut;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.Button cmdCancel;

        public FrmOption()
        {
            InitializeComponent();

            textBoxAddress.Text = WELLERIOManager.UserInfo.GetAttribute("Address");
            textBoxUserName.Text = WELLERIOManager.UserInfo.GetAttribute("Username");
            textBoxPassword.Text = WELLERIOManager.UserInfo.GetAttribute("Password");

            checkBoxConRefresh.Checked = IsSet("ConRefresh");
            checkBoxConRefreshLoad.Checked = IsSet("ConRefreshLoad");
            checkBoxConRefreshExit.Checked = IsSet("ConRefreshExit");
            checkBoxConAcctOwn.Checked = IsSet("ConAcctOwn");
            checkBoxCalRefresh.Checked = IsSet("CalRefresh");
            checkBoxCalRefreshLoad.Checked = IsSet("CalRefreshLoad");
            checkBoxCalRefreshExit.Checked = IsSet("CalRefreshExit");
            checkBoxCalRefInterval.Checked = IsSet("CalRefInterval");
            checkBoxShowConfirmation.Checked = IsSet("ShowSendToNorroroConfirmation");
            checkBoxLogLevel.Checked = IsSet("LogLevel");

            // The combo boxes list their choices in the order of the stored values, so the stored
            // value is the index; a missing or unknown value selects the first choice.
            SelectIndex(comboBoxCalUpdateUnit, "CalUpdateUnit");
            SelectIndex(comboBoxCalRefreshForw, "CalRefreshForw");
            SelectIndex(comboBoxRecurringUnit, "CalRecurringItemUploadUnit");
            SelectIndex(comboBoxCalItemType, "CalItemType");
            textBoxCalUpdateInterval.Text = WELLERIOManager.ConfigInfo.GetAttribute("CalUpdateInterval");
            textBoxCalRefreshBack.Text = WELLERIOManager.ConfigInfo.GetAttribute("CalRefreshBack");
            textBoxRecurringInterval.Text = WELLERIOManager.ConfigInfo.GetAttribute("CalRecurringItemUploadInterval");

            // SetTimerInterval clamps the time-out to these bounds, so the box offers only them.
            decimal timeOut;
            decimal.TryParse(WELLERIOManager.ConfigInfo.GetAttribute("QueryTimeOut"), out timeOut);
            numericUpDownQueryTimeOut.Minimum = Constant.MinQueryTimeOut;
            numericUpDownQueryTimeOut.Maximum = Constant.MaxQueryTimeOut;
            numericUpDownQueryTimeOut.Value = Math.Min(Math.Max(timeOut, Constant.MinQueryTimeOut), Constant.MaxQueryTimeOut);

            // The action types need a session, so they are only read while the add-in is enabled.
            // Otherwise the list stays empty and the stored action type is kept.
            if (!WELLERIOManager.IsAddInDisabled && !string.IsNullOrEmpty(WELLERIOManager.ActionTypeUrl))
            {
                WELLERIOManager.ImportActionTypes(WELLERIOManager.ActionTypeUrl);
                foreach (string name in WELLERIOManager.ActionTypeTable.Keys)
                {
                    comboBoxToDoActionType.Items.Add(name);
                    if (Convert.ToString(WELLERIOManager.ActionTypeTable[name]) == WELLERIOManager.ConfigInfo.GetAttribute("CalToDoActionTypeID"))
                    {
                        comboBoxToDoActionType.SelectedItem = name;
                    }
                }
            }
        }

        private void cmdOK_Click(object sender, System.EventArgs e)
        {
            try
            {
                string address = textBoxAddress.Text.Trim();
                string userName = textBoxUserName.Text.Trim();
                string password = textBoxPassword.Text;
                int interval;

                if (address == string.Empty || userName == string.Empty || password == string.Empty)
                {
                    Utils.ShowMessage(MessageResource.LoginParamBlank, IconType.Icon_Warning);
                    return;
                }

                // The user name has the form of an e-mail address.
                if (!Regex.IsMatch(userName, @"^[^@\s]+@[^@\s]+$"))
                {
                    textBoxUserName.Focus();
                    Utils.ShowMessage(MessageResource.UserNameFormate, IconType.Icon_Warning);
                    return;
                }

                // Unit 0 is minutes, the only unit whose whole numbers can go below the minimum.
                if (checkBoxCalRefInterval.Checked && (!int.TryParse(textBoxCalUpdateInterval.Text, out interval) || interval <= 0 || (comboBoxCalUpdateUnit.SelectedIndex == 0 && interval < Constant.SyncCalendarMinMinute)))
                {
                    textBoxCalUpdateInterval.Focus();
                    Utils.ShowMessage(MessageResource.SyncCalendarLimitMinute1 + Constant.SyncCalendarMinMinute + MessageResource.SyncCalendarLimitMinute2, IconType.Icon_Warning);
                    return;
                }

                // The imports count the weeks back with int.Parse.
                if (!int.TryParse(textBoxCalRefreshBack.Text, out interval) || interval < 0)
                {
                    textBoxCalRefreshBack.Focus();
                    Utils.ShowMessage(MessageResource.SetAutoGetCalRangeValue, IconType.Icon_Warning);
                    return;
                }

                if (!int.TryParse(textBoxRecurringInterval.Text, out interval) || interval <= 0)
                {
                    textBoxRecurringInterval.Focus();
                    Utils.ShowMessage(MessageResource.SelectRecurApptValue, IconType.Icon_Warning);
                    return;
                }

                address = WELLERIOManager.CleanUpAddress(address);
                bool wasRegistry = WELLERIOManager.IsRegistry;
                string oldAddress = WELLERIOManager.UserInfo.GetAttribute("Address");
                // At the first start nothing is stored yet, so nothing has changed.
                bool domainChanged = wasRegistry && !string.Equals(oldAddress, address, StringComparison.OrdinalIgnoreCase);
                bool ownerChanged = wasRegistry && checkBoxConAcctOwn.Checked != IsSet("ConAcctOwn");

                // The login is checked with the new values in UserInfo, as Init_WELLERIO does, so a
                // zone switch stores them together with the new address.
                WELLERIOManager.UserInfo.SetAttribute("Address", address);
                WELLERIOManager.UserInfo.SetAttribute("Username", userName);
                WELLERIOManager.UserInfo.SetAttribute("Password", password);

                LoginInfo.LoginStatus status = WELLERIOManager.Checklogin(address, userName, password);
                string failure = null;
                switch (status)
                {
                    case LoginInfo.LoginStatus.Ok:
                        break;

                    case LoginInfo.LoginStatus.SecondFactorAuthentication:
                    case LoginInfo.LoginStatus.OnetimePasswordWasEmailed:
                        _logger.BasicLog("Requiring a second factor authentication...");
                        // The dialog shows its own messages, so a refused token needs no other one.
                        if (WELLERIOManager.ShowSecondFactorDialog(WELLERIOManager.UserInfo.GetAttribute("Address"), userName, password, status == LoginInfo.LoginStatus.OnetimePasswordWasEmailed))
                        {
                            status = LoginInfo.LoginStatus.Ok;
                        }
                        else
                        {
                            failure = string.Empty;
                        }
                        break;

                    case LoginInfo.LoginStatus.ModuleNotLoaded:
                        _logger.BasicLog("The module is not enabled.");
                        Utils.ShowMessage(MessageResource.NoLicensed, IconType.Icon_Warning);
                        break;

                    case LoginInfo.LoginStatus.SingleSignOnRequired:
                        _logger.BasicLog("Single Sign-on Required.");
                        Utils.ShowMessage("Your database is configured to use Single Sign On (SSO). You must login through your Identity Provider.", IconType.Icon_Warning);
                        new NorroRoHelper().NavigateToSingleSignon();
                        break;

                    case LoginInfo.LoginStatus.DoesNotMeetMinVersion:
                        // CheckVersion has already shown the versions.
                        break;

                    case LoginInfo.LoginStatus.LoginNotValid:
                        failure = MessageResource.InvalidLogin;
                        break;

                    case LoginInfo.LoginStatus.PasswordChangeRequired:
                        failure = MessageResource.PasswordChangeRequired;
                        break;

                    case LoginInfo.LoginStatus.AccountLocked:
                        failure = MessageResource.AccountLocked;
                        break;

                    default:
                        failure = MessageResource.NotLoadWELLERIO;
                        break;
                }

                // Only Ok enables the add-in; the other statuses leave it disabled as Init_WELLERIO
                // does. A refused login keeps the form open and saves nothing.
                bool loginOk = status == LoginInfo.LoginStatus.Ok && IsLoginUsable(LoginInfo.Instance);
                bool wasEnabled = !WELLERIOManager.IsAddInDisabled;
                WELLERIOManager.IsAddInDisabled = true;
                // Disabled at once, as the enabling path below enables: only Options and About remain.
                if (wasEnabled && !loginOk)
                {
                    Globals.ThisAddIn.LoadMenu();
                    Globals.ThisAddIn.ReloadRibbon();
                }

                if (failure != null)
                {
                    _logger.BasicLog("Options login failed: " + status);
                    if (failure != string.Empty)
                    {
                        Utils.ShowMessage(failure, IconType.Icon_Warning);
                    }
                    return;
                }

                WELLERIOManager.ConfigInfo.SetAttribute("ConRefresh", Flag(checkBoxConRefresh));
                WELLERIOManager.ConfigInfo.SetAttribute("ConRefreshLoad", Flag(checkBoxConRefreshLoad));
                WELLERIOManager.ConfigInfo.SetAttribute("ConRefreshExit", Flag(checkBoxConRefreshExit));
                WELLERIOManager.ConfigInfo.SetAttribute("ConAcctOwn", Flag(checkBoxConAcctOwn));
                WELLERIOManager.ConfigInfo.SetAttribute("CalRefresh", Flag(checkBoxCalRefresh));
                WELLERIOManager.ConfigInfo.SetAttribute("CalRefreshLoad", Flag(checkBoxCalRefreshLoad));
                WELLERIOManager.ConfigInfo.SetAttribute("CalRefreshExit", Flag(checkBoxCalRefreshExit));
                WELLERIOManager.ConfigInfo.SetAttribute("CalRefInterval", Flag(checkBoxCalRefInterval));
                WELLERIOManager.ConfigInfo.SetAttribute("ShowSendToNorroroConfirmation", Flag(checkBoxShowConfirmation));
                WELLERIOManager.ConfigInfo.SetAttribute("LogLevel", checkBoxLogLevel.Checked ? Constant.LogLevelExtend : Constant.LogLevelBasic);
                WELLERIOManager.ConfigInfo.SetAttribute("CalUpdateInterval", textBoxCalUpdateInterval.Text.Trim());
                WELLERIOManager.ConfigInfo.SetAttribute("CalUpdateUnit", comboBoxCalUpdateUnit.SelectedIndex.ToString());
                WELLERIOManager.ConfigInfo.SetAttribute("CalRefreshBack", textBoxCalRefreshBack.Text.Trim());
                WELLERIOManager.ConfigInfo.SetAttribute("CalRefreshForw", comboBoxCalRefreshForw.SelectedIndex.ToString());
                WELLERIOManager.ConfigInfo.SetAttribute("CalRecurringItemUploadInterval", textBoxRecurringInterval.Text.Trim());
                WELLERIOManager.ConfigInfo.SetAttribute("CalRecurringItemUploadUnit", comboBoxRecurringUnit.SelectedIndex.ToString());
                WELLERIOManager.ConfigInfo.SetAttribute("CalItemType", comboBoxCalItemType.SelectedIndex.ToString());
                WELLERIOManager.ConfigInfo.SetAttribute("QueryTimeOut", numericUpDownQueryTimeOut.Value.ToString("0"));
                if (comboBoxToDoActionType.SelectedItem != null)
                {
                    WELLERIOManager.ConfigInfo.SetAttribute("CalToDoActionTypeID", Convert.ToString(WELLERIOManager.ActionTypeTable[comboBoxToDoActionType.SelectedItem]));
                }

                WELLERIOManager.SaveRegister(true, true);
                WELLERIOManager.IsRegistry = true;

                // The IDs stored on Outlook items belong to the old server's database.
                if (domainChanged)
                {
                    Utils.ShowMessage(MessageResource.DomainIsChanged, IconType.Icon_Warning);
                    OutlookHelper.ClearOutUserProperies();
                }

                // The server's config (menus and constants) is read from the address only at
                // start-up, so a new address of a running add-in takes effect after a restart.
                if (domainChanged)
                {
                    Utils.ShowMessage(MessageResource.RestartOutlook, IconType.Icon_Warning);
                    WELLERIOManager.IsRestartRequired = true;
                }

                if (loginOk)
                {
                    Utils.ShowMessage(MessageResource.ValidLogin, IconType.Icon_Info);
                    WELLERIOManager.IsAddInDisabled = false;
                    Globals.ThisAddIn.LoadMenu();
                    Globals.ThisAddIn.ReloadRibbon();

                    // A new domain or contact scope needs the whole contact list again: a reset
                    // import, run in the background as the menu's import is.
                    if (checkBoxConRefresh.Checked && (ownerChanged || domainChanged))
                    {
                        Utils.ShowMessage(MessageResource.RebuildContactList, IconType.Icon_Info);
                        bool isOwner = checkBoxConAcctOwn.Checked;
                        new Thread(() => WELLERIOManager.ImportContacts(WELLERIOManager.ContactUrl, true, isOwner)) { IsBackground = true }.Start();
                    }
                }

                this.Dispose();
            }
            catch (Exception exc)
            {
                _logger.ExtendLog("cmdOK_Click Exception.");
                _logger.ExceptionLog(exc);
            }
        }

        private void cmdCancel_Click(object sender, System.EventArgs e)
        {
            // The form is also shown modeless, where a DialogResult alone does not close it.
            this.Dispose();
        }

        /// <summary>
        /// The checks that Init_WELLERIO makes on a good login: the browser version and the
        /// session count.
        /// </summary>
        private static bool IsLoginUsable(LoginInfo login)
        {
            if (login == null)
            {
                return true;
            }
            if (int.Parse(RegistryHelper.ReadIEVersion()) < login.InternetExplorerMinimumVersion)
            {
                WELLERIOManager.HasDisplayedUnsupportedBrowserMessage = true;
                _logger.BasicLog("Using an unsupported browser. minimum IE version: " + login.InternetExplorerMinimumVersion);
                Utils.ShowMessage(string.Format(MessageResource.UnsupportedBrowser, login.InternetExplorerMinimumVersion), IconType.Icon_Error);
                return false;
            }
            if (login.HasTooManySessions)
            {
                _logger.BasicLog("User has too many sessions running.");
                Utils.ShowMessage(MessageResource.HasTooManySessions, IconType.Icon_Error);
                return false;
            }
            return true;
        }

        private static bool IsSet(string key)
        {
            return Constant.IsEnable.Equals(WELLERIOManager.ConfigInfo.GetAttribute(key));
        }

        private static string Flag(CheckBox checkBox)
        {
            return checkBox.Checked ? Constant.IsEnable : Constant.IsDisable;
        }

        private static void SelectIndex(ComboBox comboBox, string key)
        {
            int index;
            int.TryParse(WELLERIOManager.ConfigInfo.GetAttribute(key), out index);
            comboBox.SelectedIndex = (index >= 0 && index < comboBox.Items.Count) ? index : 0;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelAddress = new System.Windows.Forms.Label();
            this.textBoxAddress = new System.Windows.Forms.TextBox();
            this.labelUserName = new System.Windows.Forms.Label();
            this.textBoxUserName = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.checkBoxConRefresh = new System.Windows.Forms.CheckBox();
            this.checkBoxConRefreshLoad = new System.Windows.Forms.CheckBox();
            this.checkBoxConRefreshExit = new System.Windows.Forms.CheckBox();
            this.checkBoxConAcctOwn = new System.Windows.Forms.CheckBox();
            this.checkBoxCalRefresh = new System.Windows.Forms.CheckBox();
            this.checkBoxCalRefreshLoad = new System.Windows.Forms.CheckBox();
            this.checkBoxCalRefreshExit = new System.Windows.Forms.CheckBox();
            this.checkBoxCalRefInterval = new System.Windows.Forms.CheckBox();
            this.textBoxCalUpdateInterval = new System.Windows.Forms.TextBox();
            this.comboBoxCalUpdateUnit = new System.Windows.Forms.ComboBox();
            this.labelCalRefreshBack = new System.Windows.Forms.Label();
            this.textBoxCalRefreshBack = new System.Windows.Forms.TextBox();
            this.labelCalRefreshForw = new System.Windows.Forms.Label();
            this.comboBoxCalRefreshForw = new System.Windows.Forms.ComboBox();
            this.labelRecurring = new System.Windows.Forms.Label();
            this.textBoxRecurringInterval = new System.Windows.Forms.TextBox();
            this.comboBoxRecurringUnit = new System.Windows.Forms.ComboBox();
            this.labelCalItemType = new System.Windows.Forms.Label();
            this.comboBoxCalItemType = new System.Windows.Forms.ComboBox();
            this.labelToDoActionType = new System.Windows.Forms.Label();
            this.comboBoxToDoActionType = new System.Windows.Forms.ComboBox();
            this.checkBoxShowConfirmation = new System.Windows.Forms.CheckBox();
            this.checkBoxLogLevel = new System.Windows.Forms.CheckBox();
            this.labelQueryTimeOut = new System.Windows.Forms.Label();
            this.numericUpDownQueryTimeOut = new System.Windows.Forms.NumericUpDown();
            this.cmdOK = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownQueryTimeOut)).BeginInit();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.BackColor = System.Drawing.Color.FromArgb(102, 153, 204);
            this.labelTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.labelTitle.Location = new System.Drawing.Point(0, 0);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(424, 32);
            this.labelTitle.TabIndex = 0;
            this.labelTitle.Text = "   Options";
            this.labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelAddress
            // 
            this.labelAddress.AutoSize = true;
            this.labelAddress.Location = new System.Drawing.Point(13, 47);
            this.labelAddress.Name = "labelAddress";
            this.labelAddress.TabIndex = 1;
            this.labelAddress.Text = "Server address:";
            // 
            // textBoxAddress
            // 
            this.textBoxAddress.Location = new System.Drawing.Point(200, 44);
            this.textBoxAddress.Name = "textBoxAddress";
            this.textBoxAddress.Size = new System.Drawing.Size(210, 20);
            this.textBoxAddress.TabIndex = 2;
            // 
            // labelUserName
            // 
            this.labelUserName.AutoSize = true;
            this.labelUserName.Location = new System.Drawing.Point(13, 73);
            this.labelUserName.Name = "labelUserName";
            this.labelUserName.TabIndex = 3;
            this.labelUserName.Text = "User name:";
            // 
            // textBoxUserName
            // 
            this.textBoxUserName.Location = new System.Drawing.Point(200, 70);
            this.textBoxUserName.Name = "textBoxUserName";
            this.textBoxUserName.Size = new System.Drawing.Size(210, 20);
            this.textBoxUserName.TabIndex = 4;
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(13, 99);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.TabIndex = 5;
            this.labelPassword.Text = "Password:";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(200, 96);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(210, 20);
            this.textBoxPassword.TabIndex = 6;
            // 
            // checkBoxConRefresh
            // 
            this.checkBoxConRefresh.AutoSize = true;
            this.checkBoxConRefresh.Location = new System.Drawing.Point(16, 128);
            this.checkBoxConRefresh.Name = "checkBoxConRefresh";
            this.checkBoxConRefresh.TabIndex = 7;
            this.checkBoxConRefresh.Text = "Contact integration";
            // 
            // checkBoxConRefreshLoad
            // 
            this.checkBoxConRefreshLoad.AutoSize = true;
            this.checkBoxConRefreshLoad.Location = new System.Drawing.Point(32, 150);
            this.checkBoxConRefreshLoad.Name = "checkBoxConRefreshLoad";
            this.checkBoxConRefreshLoad.TabIndex = 8;
            this.checkBoxConRefreshLoad.Text = "Get contacts when Outlook starts";
            // 
            // checkBoxConRefreshExit
            // 
            this.checkBoxConRefreshExit.AutoSize = true;
            this.checkBoxConRefreshExit.Location = new System.Drawing.Point(32, 172);
            this.checkBoxConRefreshExit.Name = "checkBoxConRefreshExit";
            this.checkBoxConRefreshExit.TabIndex = 9;
            this.checkBoxConRefreshExit.Text = "Get contacts when Outlook exits";
            // 
            // checkBoxConAcctOwn
            // 
            this.checkBoxConAcctOwn.AutoSize = true;
            this.checkBoxConAcctOwn.Location = new System.Drawing.Point(32, 194);
            this.checkBoxConAcctOwn.Name = "checkBoxConAcctOwn";
            this.checkBoxConAcctOwn.TabIndex = 10;
            this.checkBoxConAcctOwn.Text = "Only contacts of the accounts I own";
            // 
            // checkBoxCalRefresh
            // 
            this.checkBoxCalRefresh.AutoSize = true;
            this.checkBoxCalRefresh.Location = new System.Drawing.Point(16, 222);
            this.checkBoxCalRefresh.Name = "checkBoxCalRefresh";
            this.checkBoxCalRefresh.TabIndex = 11;
            this.checkBoxCalRefresh.Text = "Calendar integration";
            // 
            // checkBoxCalRefreshLoad
            // 
            this.checkBoxCalRefreshLoad.AutoSize = true;
            this.checkBoxCalRefreshLoad.Location = new System.Drawing.Point(32, 244);
            this.checkBoxCalRefreshLoad.Name = "checkBoxCalRefreshLoad";
            this.checkBoxCalRefreshLoad.TabIndex = 12;
            this.checkBoxCalRefreshLoad.Text = "Get calendar items when Outlook starts";
            // 
            // checkBoxCalRefreshExit
            // 
            this.checkBoxCalRefreshExit.AutoSize = true;
            this.checkBoxCalRefreshExit.Location = new System.Drawing.Point(32, 266);
            this.checkBoxCalRefreshExit.Name = "checkBoxCalRefreshExit";
            this.checkBoxCalRefreshExit.TabIndex = 13;
            this.checkBoxCalRefreshExit.Text = "Get calendar items when Outlook exits";
            // 
            // checkBoxCalRefInterval
            // 
            this.checkBoxCalRefInterval.AutoSize = true;
            this.checkBoxCalRefInterval.Location = new System.Drawing.Point(32, 290);
            this.checkBoxCalRefInterval.Name = "checkBoxCalRefInterval";
            this.checkBoxCalRefInterval.TabIndex = 14;
            this.checkBoxCalRefInterval.Text = "Get calendar items every";
            // 
            // textBoxCalUpdateInterval
            // 
            this.textBoxCalUpdateInterval.Location = new System.Drawing.Point(200, 288);
            this.textBoxCalUpdateInterval.Name = "textBoxCalUpdateInterval";
            this.textBoxCalUpdateInterval.Size = new System.Drawing.Size(40, 20);
            this.textBoxCalUpdateInterval.TabIndex = 15;
            // 
            // comboBoxCalUpdateUnit
            // 
            this.comboBoxCalUpdateUnit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCalUpdateUnit.Items.AddRange(new object[] { "Minutes", "Hours", "Days", "Weeks" });
            this.comboBoxCalUpdateUnit.Location = new System.Drawing.Point(246, 288);
            this.comboBoxCalUpdateUnit.Name = "comboBoxCalUpdateUnit";
            this.comboBoxCalUpdateUnit.Size = new System.Drawing.Size(90, 21);
            this.comboBoxCalUpdateUnit.TabIndex = 16;
            // 
            // labelCalRefreshBack
            // 
            this.labelCalRefreshBack.AutoSize = true;
            this.labelCalRefreshBack.Location = new System.Drawing.Point(32, 319);
            this.labelCalRefreshBack.Name = "labelCalRefreshBack";
            this.labelCalRefreshBack.TabIndex = 17;
            this.labelCalRefreshBack.Text = "Get calendar items back (weeks):";
            // 
            // textBoxCalRefreshBack
            // 
            this.textBoxCalRefreshBack.Location = new System.Drawing.Point(200, 316);
            this.textBoxCalRefreshBack.Name = "textBoxCalRefreshBack";
            this.textBoxCalRefreshBack.Size = new System.Drawing.Size(40, 20);
            this.textBoxCalRefreshBack.TabIndex = 18;
            // 
            // labelCalRefreshForw
            // 
            this.labelCalRefreshForw.AutoSize = true;
            this.labelCalRefreshForw.Location = new System.Drawing.Point(32, 346);
            this.labelCalRefreshForw.Name = "labelCalRefreshForw";
            this.labelCalRefreshForw.TabIndex = 19;
            this.labelCalRefreshForw.Text = "Get calendar items forward:";
            // 
            // comboBoxCalRefreshForw
            // 
            this.comboBoxCalRefreshForw.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCalRefreshForw.Items.AddRange(new object[] { "1 week", "2 weeks", "3 weeks", "4 weeks", "2 months", "6 months", "1 year" });
            this.comboBoxCalRefreshForw.Location = new System.Drawing.Point(200, 343);
            this.comboBoxCalRefreshForw.Name = "comboBoxCalRefreshForw";
            this.comboBoxCalRefreshForw.Size = new System.Drawing.Size(136, 21);
            this.comboBoxCalRefreshForw.TabIndex = 20;
            // 
            // labelRecurring
            // 
            this.labelRecurring.AutoSize = true;
            this.labelRecurring.Location = new System.Drawing.Point(32, 373);
            this.labelRecurring.Name = "labelRecurring";
            this.labelRecurring.TabIndex = 21;
            this.labelRecurring.Text = "Send recurring items for the next";
            // 
            // textBoxRecurringInterval
            // 
            this.textBoxRecurringInterval.Location = new System.Drawing.Point(200, 370);
            this.textBoxRecurringInterval.Name = "textBoxRecurringInterval";
            this.textBoxRecurringInterval.Size = new System.Drawing.Size(40, 20);
            this.textBoxRecurringInterval.TabIndex = 22;
            // 
            // comboBoxRecurringUnit
            // 
            this.comboBoxRecurringUnit.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxRecurringUnit.Items.AddRange(new object[] { "Days", "Weeks", "Months" });
            this.comboBoxRecurringUnit.Location = new System.Drawing.Point(246, 370);
            this.comboBoxRecurringUnit.Name = "comboBoxRecurringUnit";
            this.comboBoxRecurringUnit.Size = new System.Drawing.Size(90, 21);
            this.comboBoxRecurringUnit.TabIndex = 23;
            // 
            // labelCalItemType
            // 
            this.labelCalItemType.AutoSize = true;
            this.labelCalItemType.Location = new System.Drawing.Point(32, 400);
            this.labelCalItemType.Name = "labelCalItemType";
            this.labelCalItemType.TabIndex = 24;
            this.labelCalItemType.Text = "Send calendar items as:";
            // 
            // comboBoxCalItemType
            // 
            this.comboBoxCalItemType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxCalItemType.Items.AddRange(new object[] { "Appointments", "To-dos" });
            this.comboBoxCalItemType.Location = new System.Drawing.Point(200, 397);
            this.comboBoxCalItemType.Name = "comboBoxCalItemType";
            this.comboBoxCalItemType.Size = new System.Drawing.Size(136, 21);
            this.comboBoxCalItemType.TabIndex = 25;
            // 
            // labelToDoActionType
            // 
            this.labelToDoActionType.AutoSize = true;
            this.labelToDoActionType.Location = new System.Drawing.Point(32, 427);
            this.labelToDoActionType.Name = "labelToDoActionType";
            this.labelToDoActionType.TabIndex = 26;
            this.labelToDoActionType.Text = "To-do action type:";
            // 
            // comboBoxToDoActionType
            // 
            this.comboBoxToDoActionType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxToDoActionType.Location = new System.Drawing.Point(200, 424);
            this.comboBoxToDoActionType.Name = "comboBoxToDoActionType";
            this.comboBoxToDoActionType.Size = new System.Drawing.Size(210, 21);
            this.comboBoxToDoActionType.TabIndex = 27;
            // 
            // checkBoxShowConfirmation
            // 
            this.checkBoxShowConfirmation.AutoSize = true;
            this.checkBoxShowConfirmation.Location = new System.Drawing.Point(16, 456);
            this.checkBoxShowConfirmation.Name = "checkBoxShowConfirmation";
            this.checkBoxShowConfirmation.TabIndex = 28;
            this.checkBoxShowConfirmation.Text = "Confirm each e-mail sent and logged";
            // 
            // checkBoxLogLevel
            // 
            this.checkBoxLogLevel.AutoSize = true;
            this.checkBoxLogLevel.Location = new System.Drawing.Point(16, 478);
            this.checkBoxLogLevel.Name = "checkBoxLogLevel";
            this.checkBoxLogLevel.TabIndex = 29;
            this.checkBoxLogLevel.Text = "Extended logging";
            // 
            // labelQueryTimeOut
            // 
            this.labelQueryTimeOut.AutoSize = true;
            this.labelQueryTimeOut.Location = new System.Drawing.Point(13, 505);
            this.labelQueryTimeOut.Name = "labelQueryTimeOut";
            this.labelQueryTimeOut.TabIndex = 30;
            this.labelQueryTimeOut.Text = "Query time-out (seconds):";
            // 
            // numericUpDownQueryTimeOut
            // 
            this.numericUpDownQueryTimeOut.Location = new System.Drawing.Point(200, 502);
            this.numericUpDownQueryTimeOut.Name = "numericUpDownQueryTimeOut";
            this.numericUpDownQueryTimeOut.Size = new System.Drawing.Size(60, 20);
            this.numericUpDownQueryTimeOut.TabIndex = 31;
            // 
            // cmdOK
            // 
            this.cmdOK.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.cmdOK.Location = new System.Drawing.Point(246, 540);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(76, 25);
            this.cmdOK.TabIndex = 32;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(334, 540);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(76, 25);
            this.cmdCancel.TabIndex = 33;
            this.cmdCancel.Text = "Cancel";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // FrmOption
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(233, 241, 252);
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(424, 578);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.numericUpDownQueryTimeOut);
            this.Controls.Add(this.labelQueryTimeOut);
            this.Controls.Add(this.checkBoxLogLevel);
            this.Controls.Add(this.checkBoxShowConfirmation);
            this.Controls.Add(this.comboBoxToDoActionType);
            this.Controls.Add(this.labelToDoActionType);
            this.Controls.Add(this.comboBoxCalItemType);
            this.Controls.Add(this.labelCalItemType);
            this.Controls.Add(this.comboBoxRecurringUnit);
            this.Controls.Add(this.textBoxRecurringInterval);
            this.Controls.Add(this.labelRecurring);
            this.Controls.Add(this.comboBoxCalRefreshForw);
            this.Controls.Add(this.labelCalRefreshForw);
            this.Controls.Add(this.textBoxCalRefreshBack);
            this.Controls.Add(this.labelCalRefreshBack);
            this.Controls.Add(this.comboBoxCalUpdateUnit);
            this.Controls.Add(this.textBoxCalUpdateInterval);
            this.Controls.Add(this.checkBoxCalRefInterval);
            this.Controls.Add(this.checkBoxCalRefreshExit);
            this.Controls.Add(this.checkBoxCalRefreshLoad);
            this.Controls.Add(this.checkBoxCalRefresh);
            this.Controls.Add(this.checkBoxConAcctOwn);
            this.Controls.Add(this.checkBoxConRefreshExit);
            this.Controls.Add(this.checkBoxConRefreshLoad);
            this.Controls.Add(this.checkBoxConRefresh);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxUserName);
            this.Controls.Add(this.labelUserName);
            this.Controls.Add(this.textBoxAddress);
            this.Controls.Add(this.labelAddress);
            this.Controls.Add(this.labelTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmOption";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Options";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownQueryTimeOut)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
