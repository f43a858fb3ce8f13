/*
 * Coordinates the add-in's lifecycle. It loads settings from the config section and the registry,
 * logs in to the remote server, and imports or sends contacts, calendar items and action types
 * through NorroRoHelper and OutlookHelper. Logging in covers zone switches, second-factor prompts
 * and version checks. All shared state is held in static members, and ConfigInfo and UserInfo stay
 * null until CheckForRegistry assigns them, so it has to run before anything reads them. Login
 * results are written back into UserInfo and persisted through SaveRegister. Contact and calendar
 * imports take the IsItemProcess flag under ItemProcessLock, so only one of them runs at a time. A
 * timer from EnableCalendarAutoImportTimer drives StartCalendarItemTimer on a background thread
 * for scheduled and requested syncs.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Tools.Outlook;


using EvnoVel.Controls;
using System.Threading;

namespace EvnoVel
{
    /// <summary>
    /// A singleton that orchestrates WELLERIO.
    /// </summary>
    public class WELLERIOManager
    {
        static Logger _logger = new Logger(typeof(WELLERIOManager));

        /// <summary>
        /// Set by KillProcess when a request times out. The next import that gets an empty response
        /// reads it to skip the network-error message, then resets it to false, so one timeout
        /// suppresses exactly one such message.
        /// </summary>
        static bool isTimeOut = false;
        /// <summary>
        /// Starts true, so the add-in stays disabled until Init_WELLERIO reaches a successful
        /// login. Any login outcome that the switch there does not handle leaves it disabled.
        /// </summary>
        static bool _isAddInDisabled = true;
        /// <summary>
        /// One shared progress bar for every operation. StopProgressRun stops it only when it is
        /// running, so callers can stop it repeatedly without checking.
        /// </summary>
        static ATProgressBar _progressRun = new ATProgressBar();
        /// <summary>
        /// Returns a reference to the progress bar.
        /// </summary>
        public static ATProgressBar ProgressRun
        {
            get { return _progressRun; }
        }
        /// <summary>
        /// Reused by DisplayOptionForm until it is disposed, so at most one live options form is
        /// kept.
        /// </summary>
        public static FrmOption formOption = null;
        static FrmAbout formAbout = null;
        static FrmConfirm formConfirm = null;
        /// <summary>
        /// Holds the timer most recently created by EnableCalendarAutoImportTimer; disabling stops
        /// only the timer held here.
        /// </summary>
        static ATTimer calRefreshTimer = null;
        /// <summary>
        /// Maps action type name to object id. ImportActionTypes replaces it with a new table
        /// before filling it.
        /// </summary>
        static Hashtable _actionTypeTable = new Hashtable();
        /// <summary>
        /// Cache for GetVersion. Null means the assembly version has not been read yet.
        /// </summary>
        private static String _currentVersion = null;
        /// <summary>
        /// Guards the read-and-set of IsItemProcess, so two imports starting together cannot both
        /// see the flag as false.
        /// </summary>
        private static readonly object ItemProcessLock = new object();

        /// <summary>
        /// Returns the table mapping action type name to action type ID.
        /// </summary>
        public static Hashtable ActionTypeTable
        {
            get { return _actionTypeTable; }
            private set { _actionTypeTable = value; }
        }

        /// <summary>
        /// Set to true by every failed or aborted login path and by CheckForRegistry on an
        /// exception. Only Init_WELLERIO sets it to false, on a successful login or an authorized
        /// second factor.
        /// </summary>
        public static bool IsAddInDisabled
        {
            get { return _isAddInDisabled; }
            set { _isAddInDisabled = value; }
        }

        /// <summary>
        /// Set to true if there was a setting change that requires a restart.
        /// </summary>
        public static bool IsRestartRequired
        {
            get; set;
        }

        /// <summary>
        /// Milliseconds, derived from the QueryTimeOut setting by SetTimerInterval and clamped to
        /// the configured minimum and maximum.
        /// </summary>
        public static double TimeOutInterval
        {
            get; private set;
        }

        /// <summary>
        /// Period handed to the calendar ATTimer. EnableCalendarAutoImportTimer raises positive
        /// values below Constant.DetectInterval up to that floor.
        /// </summary>
        public static double TimerInterval
        {
            get; set;
        }

        /// <summary>
        /// Set to the date that the next appt import should take place. 
        /// </summary>
        public static DateTime DateNextApptImportDate
        {
            // Compared with DateTime.Now in StartCalendarItemTimer. A scheduled calendar import
            // runs only once the current time is past this value.
            get;
            set;
        }

        public static ConfigInfo ConfigInfo
        {
            get;
            private set;
        }

        public static UserInfo UserInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// True while a contact or calendar import is running. Each import's finally block and
        /// KillProcess reset it; its setter is private.
        /// </summary>
        public static bool IsItemProcess
        {
            get;
            private set;
        }

        /// <summary>
        /// If true when a timer cycle starts a ContactItem import will take place.
        /// Used to do a sync with the contact list - manual refresh only.  
        /// </summary>
        public static bool IsSyncContact
        {
            get;
            set;
        }

        /// <summary>
        /// If true when a timer cycles start a CalendarItem import will take place.
        /// Used to do a sync with the Calendar list - manual refresh only.  
        /// </summary>
        public static bool IsSyncCalendarItem
        {
            get;
            set;
        }

        /// <summary>
        /// True if zone switch is detected.  
        /// </summary>
        public static bool HaveNewAddress
        {
            // Set by Checklogin after a zone switch is accepted and the new Address has been
            // saved; nothing in this class resets it.
            get;
            set;
        }

        #region configurations read from config file
        public static String ContactUrl
        {
            get;
            private set;
        }

        public static String CalendarItemUrl
        {
            get;
            private set;
        }

        public static String ActionTypeUrl
        {
            get;
            private set;
        }

        public static String AddTodoUrl
        {
            get;
            private set;
        }

        public static String AddSerUrl
        {
            get;
            private set;
        }

        public static String AddAppUrl
        {
            get;
            private set;
        }

        public static String AddContactNoteUrl
        {
            get;
            private set;
        }
        public static String AddContactNoteFromEmailUrl
        {
            get;
            private set;
        }
        public static String AddContactUrl
        {
            get;
            private set;
        }

        public static int SendCalendarDisplayWidth
        {
            get;
            private set;
        }

        public static int SendCalendarDisplayHeight
        {
            get;
            private set;
        }

        public static int SendContactDisplayWidth
        {
            get;
            private set;
        }

        public static int SendContactDisplayHeight
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// Returns true if the configuration has been read from the registry.
        /// </summary>
        public static Boolean IsRegistry
        {
            // False when RegistryHelper returns no user info or no config info. Init_WELLERIO then
            // opens the options form instead of trying to log in.
            get;
            set;
        }

        public static bool HasDisplayedUnsupportedBrowserMessage { get; set; }

        /// <summary>
        /// Clear the working map of Action Types.
        /// </summary>
        public static void ResetActionTypeTable()
        {
            // Replaces the table instead of clearing it, so anyone still holding the old reference
            // from ActionTypeTable keeps the old entries.
            _actionTypeTable = new Hashtable();
        }

        /// <summary>
        /// Get and store configuration settings from the registry.
        /// </summary>
        public static void CheckForRegistry()
        {
            // Any exception here, including one from SetTimerInterval parsing QueryTimeOut, is
            // logged and disables the add-in instead of propagating.
            try
            {
                _logger.BasicLog("Get configuration from Registry.");
                XmlDomHelper xml = new XmlDomHelper(Utils.GetConfigSection("MS_Outlook_Extension"));
                // When several UserInfo nodes are present, the loop keeps the last one, because
                // each iteration overwrites the property.
                System.Collections.Generic.List<UserInfo> userInfo = xml.ReadNodes<UserInfo>("/MS_Outlook_Extension/UserInfo");
                if (userInfo != null && userInfo.Count > 0)
                {
                    foreach (UserInfo item in userInfo)
                    {
                        UserInfo = item;
                    }
                }
                System.Collections.Generic.List<ConfigInfo> configInfo = xml.ReadNodes<ConfigInfo>("/MS_Outlook_Extension/ConfigInfo");
                if (configInfo != null && configInfo.Count > 0)
                {
                    foreach (ConfigInfo item in configInfo)
                    {
                        ConfigInfo = item;
                    }
                }
                // The values read from the config section act as defaults. Registry values are
                // copied over them attribute by attribute, so keys missing from the registry keep
                // their config-file values.
                RegistryHelper registryHelper = new RegistryHelper();
                UserInfo readUserInfo = registryHelper.ReadUserInfo();
                ConfigInfo readConfigInfo = registryHelper.ReadConfigInfo();

                // If either registry object is missing, neither one is merged, and the config-file
                // values alone remain in effect.
                if (readUserInfo == null || readConfigInfo == null)
                {
                    IsRegistry = false;
                }
                else
                {
                    IsRegistry = true;
                    IEnumerator configKeys = readConfigInfo.GetAttributeKeys();
                    while (configKeys.MoveNext())
                    {
                        string key = configKeys.Current.ToString();
                        ConfigInfo.SetAttribute(key, readConfigInfo.GetAttribute(key));
                    }

                    IEnumerator userKeys = readUserInfo.GetAttributeKeys();
                    while (userKeys.MoveNext())
                    {
                        string key = userKeys.Current.ToString();
                        UserInfo.SetAttribute(key, readUserInfo.GetAttribute(key));
                    }
                }

                // Runs after the merge, so a QueryTimeOut stored in the registry takes precedence
                // over the config file.
                SetTimerInterval();
                // A LogLevel that matches neither constant is accepted without producing either
                // log line.
                if (!String.IsNullOrEmpty(ConfigInfo.GetAttribute("LogLevel")))
                {
                    if (ConfigInfo.GetAttribute("LogLevel").Equals(Constant.LogLevelExtend))
                    {
                        _logger.ExtendLog("Extended logging is enabled.");
                    }
                    else if (ConfigInfo.GetAttribute("LogLevel").Equals(Constant.LogLevelBasic))
                    {
                        _logger.BasicLog("Normal logging is enabled.");
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.ExtendLog("CheckForRegistry Exception.");
                IsAddInDisabled = true;
                _logger.ExceptionLog(ex);
            }
        }

        /// <summary>
        /// Writes UserInfo and/or ConfigInfo to the registry. Every call also re-derives
        /// TimeOutInterval, so a changed QueryTimeOut takes effect immediately; a non-numeric
        /// QueryTimeOut throws here, and this method does not catch it.
        /// </summary>
        public static void SaveRegister(bool userSave, bool configSave)
        {
            RegistryHelper rHelper = new RegistryHelper();

            if (userSave)
            {
                rHelper.SaveUserInfo(UserInfo);
                _logger.ExtendLog("User Info has been saved.");
            }
            if (configSave)
            {
                rHelper.SaveConfigInfo(ConfigInfo);
                _logger.ExtendLog("User configuration has been saved.");
            }
            SetTimerInterval();

        }

        /// <summary>
        /// this is gets called when the second factor dialog should be displayed
        /// </summary>
        /// <returns></returns>
        public static bool ShowSecondFactorDialog(string address, string userName, string password, bool otpEmailed)
        {
            // Modal. The result is read from the form after it closes, so the caller blocks until
            // the user finishes or cancels.
            var form = new FrmSecondFactor(address, userName, password, otpEmailed);
            form.ShowDialog();
            return form.IsSecondFactorAuthorized;
        }

        /// <summary>
        /// Returns true if a session already exists for the URL's host, or if a fresh login with
        /// the stored credentials succeeds. new Uri throws for a string that is not an absolute
        /// URI.
        /// </summary>
        public static bool IsSessionActive(string url)
        {
            Uri sessionUrl = new Uri(url);
            string address = sessionUrl.Host;

            //check to see if we even have a session
            if (NorroRoHelper.IsSessionActive(address))
            {
                return true;
            }
            
            //if no session we need to start one using ezLogin so we know which state the user is in
            var returnedValue = false;

            string userName = UserInfo.GetAttribute("Username");
            string password = UserInfo.GetAttribute("Password");
            // The host taken from the URL is used as the login address, together with the Username
            // and Password stored in UserInfo.
            var mainResult = AttemptLogin(address, userName, password, Constant.LoginUrlStr);
            switch (mainResult)
            {
                case LoginInfo.LoginStatus.Ok:
                    returnedValue = true;
                    break;

                case LoginInfo.LoginStatus.SecondFactorAuthentication:
                case LoginInfo.LoginStatus.OnetimePasswordWasEmailed:
                    _logger.BasicLog("Requesting a 2FA token.");
                    // The flag tells the dialog whether the one-time password was sent by email
                    // rather than produced some other way.
                    returnedValue = ShowSecondFactorDialog(address, userName, password, (mainResult == LoginInfo.LoginStatus.OnetimePasswordWasEmailed));
                    break;

                case LoginInfo.LoginStatus.LoginNotValid:
                    Utils.ShowMessage(MessageResource.InvalidLogin, IconType.Icon_Info);
                    _logger.BasicLog("Login information change is not valid.");
                    break;

                case LoginInfo.LoginStatus.PasswordChangeRequired:
                    _logger.BasicLog("MS Outlook Extension can't be loaded because the user's password expired.");
                    Utils.ShowMessage(MessageResource.PasswordChangeRequired, IconType.Icon_Info);
                    break;

                case LoginInfo.LoginStatus.AccountLocked:
                    _logger.BasicLog("MS Outlook Extension can't be loaded as the account is locked.");
                    Utils.ShowMessage(MessageResource.AccountLocked, IconType.Icon_Warning);
                    break;

                case LoginInfo.LoginStatus.SingleSignOnRequired:
                    _logger.BasicLog("Single Sign-on Required.");
                    Utils.ShowMessage("Your database is configured to use Single Sign On (SSO). You must login through your Identity Provider.", IconType.Icon_Warning, "Norroro PSA / MS Outlook Extension");
                    var ath = new NorroRoHelper();
                    // The session is still not active after this navigation, so the method returns
                    // false and the add-in is disabled below.
                    ath.NavigateToSingleSignon();
                    break;

                // Covers Error, ModuleNotLoaded, ZoneSwitchRequest, DoesNotMeetMinVersion and any
                // other status, all of which are reported as a connection error.
                default:
                    Utils.ShowMessage(MessageResource.ErrorConnect, IconType.Icon_Info);
                    break;
            }

            //if we are still not a valid login we need to cleanup and finish processing
            if (!returnedValue)
            {
                // Any failed outcome disables the add-in and reloads the ribbon so its controls
                // reflect the disabled state.
                WELLERIOManager.IsAddInDisabled = true;
                Globals.ThisAddIn.ReloadRibbon();
            }

            return returnedValue;
        }

        /// <summary>
        /// Sends the stored credentials together with the user's second-factor token and the
        /// SecondFactorType taken from LoginInfo.Instance. On success it stores the returned flags
        /// through SetUserInfo, which also saves them to the registry.
        /// </summary>
        public static LoginInfo.LoginStatus CheckloginSecondFactor(string address, string userName, string password, string secondfactor)
        {
            string url = Constant.Login2FAUrlStr;
            LoginInfo.LoginStatus loginStatus = LoginInfo.LoginStatus.Error;
            LoginInfo login = LoginInfo.Instance;

            // Appends the separator so the query parameters join correctly whether or not the
            // login URL already has a query string.
            if (url.IndexOf("?") > -1)
            {
                url += "&";
            }
            else
            {
                url += "?";
            }
            // The token is added without URL encoding, unlike the user name and password.
            string response = NorroRoHelper.ImportNorroroItemsForCheckLogin(ConfigInfo.GetAttribute("UseSSL") + address + url + "username=" + Utils.UrlEncode(userName) + "&password=" + Utils.UrlEncode(password) + "&secondFactor=" + secondfactor + "&secondFactorType=" + login.SecondFactorType.ToString() + "&version=" + ConfigInfo.GetAttribute("Version"), address);
            _logger.ExtendLog("CheckloginSecondFactor response: " + response);
            // An empty or whitespace response keeps the initial Error status, which then lands in
            // the default branch below.
            if (!string.IsNullOrWhiteSpace(response))
            {
                loginStatus = LoginInfo.GetStatus(response);
            }

            switch (loginStatus)
            {
                case LoginInfo.LoginStatus.Ok:
                    SetUserInfo(LoginInfo.Create(response));
                    break;
                case LoginInfo.LoginStatus.AccountLocked:
                    Utils.ShowMessage(MessageResource.AccountLocked, IconType.Icon_Warning);
                    break;
                case LoginInfo.LoginStatus.PasswordChangeRequired:
                    Utils.ShowMessage(MessageResource.PasswordChangeRequired, IconType.Icon_Warning);
                    break;
                case LoginInfo.LoginStatus.ModuleNotLoaded:
                    Utils.ShowMessage(MessageResource.NoLicensed, IconType.Icon_Warning);
                    break;
                // Every status not listed above, including Error, is reported as an invalid token
                // and returned as SecondFactorAuthentication. Callers therefore see one status for
                // a bad token, an empty response or an unexpected reply.
                case LoginInfo.LoginStatus.LoginNotValid:
                case LoginInfo.LoginStatus.ZoneSwitchRequest:
                case LoginInfo.LoginStatus.SecondFactorAuthentication:
                default:
                    _logger.ExtendLog("CheckloginSecondFactor error: " + loginStatus);
                    Utils.ShowMessage(MessageResource.OtpTokenIsNotValid, IconType.Icon_Warning);
                    loginStatus = LoginInfo.LoginStatus.SecondFactorAuthentication;
                    break;
            }
            return loginStatus;
        }

        /// <summary>
        /// Return true if the loginInfo is valid.
        /// </summary>        
        /// <returns></returns>
        public static LoginInfo.LoginStatus Checklogin(string address, string userName, string password)
        {
            // The first attempt always uses the current login URL. The backwards-compatible URL is
            // tried only for the zone the server redirects to.
            LoginInfo.LoginStatus loginStatus = AttemptLogin(address, userName, password, Constant.LoginUrlStr);

            if (loginStatus == LoginInfo.LoginStatus.ZoneSwitchRequest)
            {
                // AttemptLogin stores the target zone in UserInfo's addressToUse before returning
                // ZoneSwitchRequest. CleanUpAddress strips the scheme and a trailing slash so it
                // can be compared with a bare host.
                string requestedAddress = WELLERIOManager.CleanUpAddress(WELLERIOManager.UserInfo.GetAttribute("addressToUse"));
                if (string.Equals(address, requestedAddress, StringComparison.OrdinalIgnoreCase) == false)
                {
                    _logger.ExtendLog("1st attempt on the zone switch: " + requestedAddress);
                    // Only one redirect is followed. A second ZoneSwitchRequest from the target
                    // zone is turned into LoginNotValid below.
                    loginStatus = AttemptLogin(requestedAddress, userName, password, Constant.LoginUrlStr);

                    if (loginStatus == LoginInfo.LoginStatus.Error)
                    {
                        //Contingency
                        // Attempt with backwards compatible Url if the primary url fails - Version 3.0.4.
                        //  * Login URL Contingency (#55173): In the event an extension, based on an older architecture is communicating 
                        // with a zone that has been updated to the new architecture, which uses url rewriting, the extension should 
                        // attempt to access the login URL rewrite requested, and if the login URL rewrite attempted fails, then the 
                        // extension should attempt to login to the previous login URL (for backwards compatibility).
                        //  * Tasks (#55683): We should do the Login URL Contingency on both the primary and destination zones when 
                        // a Zone switch has occurred. We should also trigger HaveNewAddress if the main check fails but the destination 
                        // is successful.

                        _logger.ExtendLog("2nd attempt on the zone switch: " + requestedAddress + " using the old url " + Constant.LoginUrlBackwardsCompatibleStr);
                        loginStatus = AttemptLogin(requestedAddress, userName, password, Constant.LoginUrlBackwardsCompatibleStr);
                    }

                    // SingleSignOnRequired also counts as reaching the right zone, so the new
                    // address is saved even though no session has been created yet.
                    if (loginStatus == LoginInfo.LoginStatus.Ok || loginStatus == LoginInfo.LoginStatus.SingleSignOnRequired)
                    {
                        _logger.ExtendLog("Zone switch: " + requestedAddress);
                        // Saves both user and config, then reloads through CheckForRegistry so the
                        // in-memory objects match what was just written, before HaveNewAddress is
                        // raised.
                        WELLERIOManager.UserInfo.SetAttribute("Address", requestedAddress);
                        WELLERIOManager.SaveRegister(true, true);
                        WELLERIOManager.CheckForRegistry();
                        HaveNewAddress = true;
                    }
                    else if (loginStatus == LoginInfo.LoginStatus.ZoneSwitchRequest)
                    {
                        //Endless loop was detected here, need to stop
                        loginStatus = LoginInfo.LoginStatus.LoginNotValid;
                    }
                }
                else
                {
                    //The zone switch asked us to go to the url we were already at so we fail
                    loginStatus = LoginInfo.LoginStatus.LoginNotValid;
                }
            }

            // Only an Ok result is version-checked. CheckVersion shows its own messages and throws
            // on a version string with fewer than three numeric parts, and this method does not
            // catch that.
            if (loginStatus == LoginInfo.LoginStatus.Ok)
            {
                if (CheckVersion() == false)
                {
                    loginStatus = LoginInfo.LoginStatus.DoesNotMeetMinVersion;
                }
            }

            return loginStatus;
        }

        /// <summary>
        /// auth the user
        /// </summary>
        private static LoginInfo.LoginStatus AttemptLogin(string address, string userName, string password, string url)
        {
            // A URL that already holds "?" gets "&" appended; otherwise "?" is appended.
            if (url.IndexOf("?") > -1)
            {
                url += "&";
            }
            else
            {
                url += "?";
            }
            // The UseSSL attribute is prepended verbatim, so it has to carry the scheme text that
            // comes before the bare address.
            string response = NorroRoHelper.ImportNorroroItemsForCheckLogin(ConfigInfo.GetAttribute("UseSSL") + address + url + "username=" + Utils.UrlEncode(userName) + "&password=" + Utils.UrlEncode(password) + "&version=" + ConfigInfo.GetAttribute("Version"), address);
            _logger.ExtendLog("AttemptLogin response: " + response);
            if (string.IsNullOrWhiteSpace(response))
            {
                return LoginInfo.LoginStatus.Error;
            }
            else if (response.IndexOf("<head>", StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                //Depending on where the response came from it will either be an HTML page or an XML doc
                LoginInfo loginInfo = LoginInfo.Create(response);
                SetUserInfo(loginInfo);
                return loginInfo.Status;
            }
            else
            {
                //parsing backwards compatible html page response for values
                string patternStr = @"name=[^A-Za-z]+(\w+)[^A-Za-z]+value[^A-Za-z]+([A-Za-z0-9./:]*)";
                // Captures name/value pairs from the HTML attributes. The value part stops at the
                // first character outside letters, digits, ".", "/" and ":".
                MatchCollection matches = Regex.Matches(response, patternStr);
                Hashtable loginInfo = new Hashtable();

                try
                {
                    for (int ndx = 0; ndx < matches.Count; ndx++)
                    {
                        // Splitting a match on double quotes puts the name at index 1 and the
                        // value at index 3. For name="validlogin" value="Y" the match ends just
                        // before the closing quote, so the split gives name=, validlogin, value=,
                        // Y.
                        string[] parts = Regex.Split(matches[ndx].Value, "\"", RegexOptions.IgnoreCase);
                        // Hashtable.Add throws on a repeated name, and the catch below turns that
                        // into Error. Keys are case-sensitive, so the page must use the lower-case
                        // names read below.
                        loginInfo.Add(parts[1].ToString(), parts[3].ToString());
                    }
                    // The lookup assumes an addresstouse field exists; when it is absent the
                    // indexer returns null and ToString throws, which ends as Error. A value
                    // longer than four characters is taken as a zone-switch target.
                    if (loginInfo["addresstouse"].ToString().Length > 4)
                    {
                        UserInfo.SetAttribute("addressToUse", loginInfo["addresstouse"].ToString());
                        return LoginInfo.LoginStatus.ZoneSwitchRequest;
                    }
                    if (loginInfo.Count == 0)
                    {
                        return LoginInfo.LoginStatus.Error;
                    }

                    // validlogin must be exactly "Y". Any other value, or an absent field, fails
                    // here before module and flag checks.
                    if (!loginInfo["validlogin"].Equals("Y"))
                    {
                        return LoginInfo.LoginStatus.LoginNotValid;
                    }

                    if (loginInfo["moduleenabled"].Equals("N"))
                    {
                        return LoginInfo.LoginStatus.ModuleNotLoaded;
                    }

                    // SetUserInfo requires every flag key to be present, so an incomplete page
                    // also ends as Error through the catch.
                    SetUserInfo(loginInfo);
                    return LoginInfo.LoginStatus.Ok;
                }
                catch
                {
                    return LoginInfo.LoginStatus.Error;
                }
            }
        }

        /// <summary>
        /// Copies the feature flags and version numbers from the parsed HTML fields into UserInfo,
        /// then persists only the user part of the settings. A missing key makes ToString throw on
        /// null.
        /// </summary>
        public static void SetUserInfo(Hashtable loginInfo)
        {
            UserInfo.SetAttribute("blnSDModuleEnabled", loginInfo["servicedeskenabled"].ToString());
            UserInfo.SetAttribute("blnTechSchedEnabled", loginInfo["techschedenabled"].ToString());
            UserInfo.SetAttribute("blnProjectEnabled", loginInfo["projectenabled"].ToString());
            UserInfo.SetAttribute("blnAcctOwnPolicy", loginInfo["accountonly"].ToString());
            UserInfo.SetAttribute("blnToDoEnabled", loginInfo["todoenabled"].ToString());
            UserInfo.SetAttribute("blnNotesEnabled", loginInfo["notesenabled"].ToString());
            UserInfo.SetAttribute("minVersion", loginInfo["minversion"].ToString());
            UserInfo.SetAttribute("curVersion", loginInfo["curversion"].ToString());
            // Version is always the running assembly's version, not a server value, so
            // CheckVersion compares the server's minimum and current against what is installed.
            UserInfo.SetAttribute("Version", GetVersion());
            WELLERIOManager.SaveRegister(true, false);
        }

        /// <summary>
        /// Same persisted keys as the Hashtable overload, but the booleans are written as "Y" or
        /// "N" through SetBoolUserInfo.
        /// </summary>
        public static void SetUserInfo(LoginInfo loginInfo)
        {
            SetBoolUserInfo("blnSDModuleEnabled", loginInfo.ServiceDeskEnabled);
            SetBoolUserInfo("blnTechSchedEnabled", loginInfo.TechScheduleEnabled);
            SetBoolUserInfo("blnProjectEnabled", loginInfo.ProjectEnabled);
            SetBoolUserInfo("blnAcctOwnPolicy", loginInfo.AccountOnly);
            SetBoolUserInfo("blnToDoEnabled", loginInfo.ToDoEnabled);
            SetBoolUserInfo("blnNotesEnabled", loginInfo.NotesEnabled);
            UserInfo.SetAttribute("minVersion", loginInfo.MinimumVersion);
            UserInfo.SetAttribute("curVersion", loginInfo.CurrentVersion);
            UserInfo.SetAttribute("Version", GetVersion());
            // addressToUse is kept only for a zone switch and cleared otherwise, so Checklogin
            // never follows a target left over from an earlier login.
            if (loginInfo.Status == LoginInfo.LoginStatus.ZoneSwitchRequest)
            {
                UserInfo.SetAttribute("addressToUse", loginInfo.AddressToUse);
            }
            //not needed anywhere else so I'm clearing it
            else
            {
                UserInfo.SetAttribute("addressToUse", string.Empty);
            }
            WELLERIOManager.SaveRegister(true, false);
        }

        static void SetBoolUserInfo(string key, bool value)
        {
            // "Y" and "N" match the strings the HTML page delivers, so both SetUserInfo paths
            // store the same form.
            UserInfo.SetAttribute(key, value ? "Y" : "N");
        }

        /// <summary>
        /// Same keys as SetUserInfo(Hashtable), read from elements of the logged-in browser page;
        /// GetElementValue's result is converted with ToString before storing.
        /// </summary>
        public static void SetUserInfoByBrowser(IEbrowser browser)
        {
            UserInfo.SetAttribute("blnSDModuleEnabled", browser.GetElementValue("servicedeskenabled").ToString());
            UserInfo.SetAttribute("blnTechSchedEnabled", browser.GetElementValue("techschedenabled").ToString());
            UserInfo.SetAttribute("blnProjectEnabled", browser.GetElementValue("projectenabled").ToString());
            UserInfo.SetAttribute("blnAcctOwnPolicy", browser.GetElementValue("accountonly").ToString());
            UserInfo.SetAttribute("blnToDoEnabled", browser.GetElementValue("todoenabled").ToString());
            UserInfo.SetAttribute("blnNotesEnabled", browser.GetElementValue("notesenabled").ToString());
            UserInfo.SetAttribute("minVersion", browser.GetElementValue("minversion").ToString());
            UserInfo.SetAttribute("curVersion", browser.GetElementValue("curversion").ToString());
            UserInfo.SetAttribute("Version", GetVersion());
            WELLERIOManager.SaveRegister(true, false);
        }

        /// <summary>
        /// Return current version.
        /// </summary>        
        /// <returns></returns>
        public static String GetVersion()
        {
            // Reads the executing assembly's version once and caches it. Concurrent first calls
            // compute the same string, so a repeated computation gives the same result.
            if (_currentVersion == null)
            {
                System.Reflection.AssemblyName aName = System.Reflection.Assembly.LoadFrom(System.Reflection.Assembly.GetExecutingAssembly().Location).GetName();
                _currentVersion = aName.Version.Major + "." + aName.Version.Minor + "." + aName.Version.Build;
            }
            return _currentVersion;
        }

        /// <summary>
        /// Kill the timer.
        /// </summary>
        public static void KillProcess(ATTimer timer)
        {
            try
            {
                timer.Stop();
                WELLERIOManager.StopProgressRun();
                // Set before the request is quit, so the empty response the import then receives
                // is recognized as a timeout rather than a network problem.
                isTimeOut = true;
                _logger.BasicLog("The requested action has timed out.");
                //Kill the Browser process.
                if (timer.Browser != null)
                    timer.Browser.Quit();
                if (timer.Request != null)
                    timer.Request.Quit();
            }
            catch (Exception ex)
            {
                _logger.ExtendLog("KillProcess Exception.");
                _logger.ErrorLog(ex);
            }
            finally
            {
                // Runs even if quitting the browser throws. Clearing IsItemProcess releases the
                // import guard so a later import can start.
                timer.Stop();
                IsItemProcess = false;
                // The timeout message is shown only for user-initiated gets, and ManualGetItem is
                // reset so it does not carry over to the next request.
                if (ThisAddIn.ManualGetItem)
                {
                    Utils.ShowMessage(MessageResource.TimedOut, IconType.Icon_Warning);
                    ThisAddIn.ManualGetItem = false;
                }
            }
        }

        /// <summary>
        /// Compares the installed version with the server's minimum and current versions, part by
        /// part as integers over the first three dotted parts. It returns false only when below the
        /// minimum; being behind current gives a warning and returns true.
        /// </summary>
        public static Boolean CheckVersion()
        {
            string minVersionStr = UserInfo.GetAttribute("minVersion");
            string currentVersionStr = UserInfo.GetAttribute("curVersion");
            string myWellerioVersionStr = UserInfo.GetAttribute("Version");
            // Each string must have at least three numeric parts, otherwise int.Parse or the array
            // index throws to the caller. Extra parts such as a fourth number are ignored.
            string[] minVersion = minVersionStr.Split('.');
            string[] currentVersion = currentVersionStr.Split('.');
            string[] myWellerioVersion = myWellerioVersionStr.Split('.');
            Boolean notMeetMinVersion = false;
            Boolean notCurVersion = false;

            // Numeric comparison, so 3.10.0 is newer than 3.9.0. Example: installed 3.0.4 against
            // minimum 3.1.0 has equal majors, then 0 < 1 on the minor part, so notMeetMinVersion
            // becomes true.
            if (int.Parse(myWellerioVersion[0].ToString()) < int.Parse(minVersion[0].ToString()))
            {
                notMeetMinVersion = true;
            }
            else if (int.Parse(myWellerioVersion[0].ToString()) == int.Parse(minVersion[0].ToString()))
            {
                if (int.Parse(myWellerioVersion[1].ToString()) < int.Parse(minVersion[1].ToString()))
                {
                    notMeetMinVersion = true;
                }
                else if (int.Parse(myWellerioVersion[1].ToString()) == int.Parse(minVersion[1].ToString()))
                {
                    if (int.Parse(myWellerioVersion[2].ToString()) < int.Parse(minVersion[2].ToString()))
                    {
                        notMeetMinVersion = true;
                    }
                }
            }
            if (notMeetMinVersion)
            {
                Utils.ShowMessage(MessageResource.NotMeetMinVersion + "Minimum version: " + minVersion[0].ToString() + "." + minVersion[1].ToString() + "." + minVersion[2].ToString() + ".  Installed version: " +
                    myWellerioVersion[0].ToString() + "." + myWellerioVersion[1].ToString() + "." + myWellerioVersion[2].ToString() + ". ", IconType.Icon_Warning);
                _logger.BasicLog("Installed version is less than the minimum version: Minimum version: " + minVersion[0].ToString() + "." + minVersion[1].ToString() + "." + minVersion[2].ToString() + ".  Installed version: " +
                    myWellerioVersion[0].ToString() + "." + myWellerioVersion[1].ToString() + "." + myWellerioVersion[2].ToString() + ". ");
                return false;
            }

            // Reached only when the minimum is met. Example: installed 3.0.4 against current 3.0.5
            // matches on major and minor, then 4 < 5 on build, so only the warning is shown.
            if (int.Parse(myWellerioVersion[0].ToString()) < int.Parse(currentVersion[0].ToString()))
            {
                notCurVersion = true;
            }
            else if (int.Parse(myWellerioVersion[0].ToString()) == int.Parse(currentVersion[0].ToString()))
            {
                if (int.Parse(myWellerioVersion[1].ToString()) < int.Parse(currentVersion[1].ToString()))
                {
                    notCurVersion = true;
                }
                else if (int.Parse(myWellerioVersion[1].ToString()) == int.Parse(currentVersion[1].ToString()))
                {
                    if (int.Parse(myWellerioVersion[2].ToString()) < int.Parse(currentVersion[2].ToString()))
                    {
                        notCurVersion = true;
                    }
                }
            }
            if (notCurVersion)
            {
                Utils.ShowMessage(MessageResource.NotCurVersion + " Current version: " + currentVersion[0].ToString() + "." + currentVersion[1].ToString() + "." + currentVersion[2].ToString() + ". " + " Installed version: " +
                    myWellerioVersion[0].ToString() + "." + myWellerioVersion[1].ToString() + "." + myWellerioVersion[2].ToString() + ". ", IconType.Icon_Warning);
                _logger.BasicLog("Installed version is less than most current version: Current version: " + currentVersion[0].ToString() + "." + currentVersion[1].ToString() + "." + currentVersion[2].ToString() + ".  Installed version: " +
                    myWellerioVersion[0].ToString() + "." + myWellerioVersion[1].ToString() + "." + myWellerioVersion[2].ToString() + ". ");
            }
            return true;
        }

        /// <summary>
        /// Builds a request URL carrying the stored credentials and version. Example: "/x.aspx"
        /// becomes UseSSL + Address + "/x.aspx?username=...&amp;password=...&amp;version=...".
        /// </summary>
        public static string GetAllURL(string url)
        {
            // Uses > 0, so a "?" in the first position is not counted as an existing query and
            // another "?" is appended.
            if (url.IndexOf("?") > 0)
                url += "&";
            else
                url += "?";
            return ConfigInfo.GetAttribute("UseSSL") + UserInfo.GetAttribute("Address") + url + "username=" + Utils.UrlEncode(UserInfo.GetAttribute("Username")) + "&password=" +
                Utils.UrlEncode(UserInfo.GetAttribute("Password")) + "&version=" + ConfigInfo.GetAttribute("Version");
        }

        /// <summary>
        /// Same construction as GetAllURL, but only the version is appended and no credentials;
        /// SendContacts and SendCalendarItems use it.
        /// </summary>
        public static string GetURL(string url)
        {
            if (url.IndexOf("?") > 0)
                url += "&";
            else
                url += "?";
            return ConfigInfo.GetAttribute("UseSSL") + UserInfo.GetAttribute("Address") + url + "version=" + ConfigInfo.GetAttribute("Version");
        }

        /// <summary>
        /// Prefixes scheme and address without adding any query parameters.
        /// </summary>
        public static String GetShortURL(string url)
        {
            return ConfigInfo.GetAttribute("UseSSL") + UserInfo.GetAttribute("Address") + url;
        }
        /// <summary>
        /// Return "True" if calRefresh is "0". This means the calendar is disabled
        /// </summary>
        /// <returns></returns>
        public static bool VerifyCalendarRefresh()
        {
            if (!String.IsNullOrEmpty(ConfigInfo.GetAttribute("CalRefresh")))
            {
                if (ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsDisable))
                {
                    Utils.ShowMessage(MessageResource.CalendarDisabled, IconType.Icon_Info);
                    _logger.BasicLog("Did not get Appointments due to Calendar Integration being disabled.");
                    StopProgressRun();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Return "True" if conRefresh is "0". This means Contact is disabled
        /// </summary>
        /// <returns></returns>
        public static bool VerifyContactRefresh()
        {
            if (!String.IsNullOrEmpty(ConfigInfo.GetAttribute("ConRefresh")))
            {
                if (ConfigInfo.GetAttribute("ConRefresh").Equals(Constant.IsDisable))
                {
                    Utils.ShowMessage(MessageResource.ContactDisabled, IconType.Icon_Info);
                    _logger.BasicLog("Did not Get Contacts due to Contact Integration being disabled.");
                    StopProgressRun();
                    return false;
                }
            }
            return true;
        }

        public static String CleanUpAddress(String address)
        {
            int pos = address.IndexOf("://");
            // pos > 1 requires at least two characters before "://", so a string that starts with
            // "://" is left unchanged.
            if (pos > 1)
            {
                address = address.Substring(pos + 3);
            }
            if (address.Substring(address.Length - 1) == "/")
            {
                address = address.Substring(0, address.Length - 1);
            }
            return address;
        }

        public static void StopProgressRun()
        {
            if (WELLERIOManager.ProgressRun.IsRunning)
                WELLERIOManager.ProgressRun.Stop();
        }

        public static void EnableCalendarAutoImportTimer(bool enable)
        {
            try
            {
                // Each enabling call creates a new ATTimer and replaces the stored reference. Zero
                // or negative intervals are left below the DetectInterval floor unchanged.
                if (enable)
                {
                    if (TimerInterval > 0 && TimerInterval < Constant.DetectInterval)
                    {
                        TimerInterval = Constant.DetectInterval;
                    }
                    calRefreshTimer = new ATTimer(TimerInterval, BackGroundCalendarItemTimer);
                }
                else
                {
                    if (calRefreshTimer != null)
                    {
                        calRefreshTimer.Stop();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fetches contacts from the server and hands an XML response to OutlookHelper. isReset and
        /// isOwner add query flags, and a run is refused when contacts are disabled or another
        /// import is in progress.
        /// </summary>
        public static void ImportContacts(string url, bool isReset, bool isOwner)
        {
            if (!VerifyContactRefresh())
            {
                return;
            }

            bool busy;
            // Test-and-set under the lock: only the caller that sees false proceeds, and the
            // finally block below releases the flag.
            lock (ItemProcessLock)
            {
                busy = IsItemProcess;
                IsItemProcess = true;
            }
            if (busy)
            {
                // During a contact sync the busy warning is suppressed, and outside a sync it is
                // shown only for user-initiated gets.
                if (!IsSyncContact)
                {
                    // do not prompt msg during sync
                    if (ThisAddIn.ManualGetItem)
                    {
                        Utils.ShowMessage(MessageResource.GetItemIsProcess, IconType.Icon_Warning);

                    }
                }
                return;
            }
            try
            {
                //Create the url
                string allURL = WELLERIOManager.GetAllURL(url);

                //Force type of request
                if (ThisAddIn.GetDataRequestType.Length > 0)
                {
                    allURL += "&RequestType=" + ThisAddIn.GetDataRequestType;
                }

                if (isReset)
                {
                    allURL += "&Reset=TRUE";
                }

                if (isOwner)
                {
                    allURL += "&AccountOwnerOnly=TRUE";
                }

                string response = NorroRoHelper.ImportNorroroItems(allURL);
                // The progress bar is stopped before the response is examined, so every outcome
                // below leaves it stopped.
                StopProgressRun();
                _logger.ExtendLog("import contacts:" + response);

                if (string.IsNullOrWhiteSpace(response))
                {
                    // An empty response after KillProcess only resets the timeout flag, and a
                    // network warning is shown only when the user started the get.
                    if (!isTimeOut)
                    {             //verifies the get items was initiated by user
                        if (ThisAddIn.ManualGetItem)
                        {
                            Utils.ShowMessage(MessageResource.CheckNetWork, IconType.Icon_Warning);
                        }
                    }
                    else
                    {
                        isTimeOut = false;
                    }
                    _logger.BasicLog("Get nothing from connecting to Norroro.");
                }
                else if (response.StartsWith("<?xml", StringComparison.InvariantCultureIgnoreCase)) //checks for the <?xml at the start of the xml
                {
                    OutlookHelper.ImportContacts(response);
                }
                else if (response.IndexOf("NOREC") > -1)
                {
                    _logger.BasicLog("There were no Contact changes detected since the last Get.");
                    _logger.ExtendLog("Return string from Norroro: " + response);
                }
                else
                {
                    _logger.BasicLog("Get Contacts was unable to complete due to an error");
                    _logger.ExtendLog("Return string from Norroro: " + response);
                }
            }
            finally
            {
                IsItemProcess = false;
            }
        }




        /// <summary>
        /// Refills ActionTypeTable from the server. It does not take the IsItemProcess guard and
        /// does not stop the progress bar.
        /// </summary>
        public static void ImportActionTypes(string url)
        {
            //Returns a list of action types
            ActionTypeTable = new Hashtable();
            //Create url
            string allURL = WELLERIOManager.GetAllURL(url) + "&GetActions=true";
            if (ThisAddIn.GetDataRequestType.Length > 0)
            {
                allURL += "&RequestType=" + ThisAddIn.GetDataRequestType;
            }

            // A null or empty result is handled like an empty import response: after a timeout it
            // only resets isTimeOut, otherwise a manual get shows the network warning.
            string result = NorroRoHelper.ImportNorroroItems(allURL);
            _logger.ExtendLog("ImportActionTypes:" + result);
            //No response
            if (result == null || result.Length == 0)
            {
                if (!isTimeOut)
                {
                    if (ThisAddIn.ManualGetItem)
                    {
                        Utils.ShowMessage(MessageResource.CheckNetWork, IconType.Icon_Warning);
                    }
                }
                else
                    isTimeOut = false;
                _logger.BasicLog("Get nothing from connecting to Norroro.");
            }
            else if (result.StartsWith("<AIFODATA />", StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.BasicLog("Get Action Types was selected, but no results were returned form Norroro.");
            }
            else
            {
                XmlDomHelper xml = new XmlDomHelper(result);
                System.Collections.Generic.List<ActionType> actionTypes = xml.ReadNodes<ActionType>("//actiontypes");

                foreach (ActionType actionType in actionTypes)
                {
                    try
                    {
                        // Add throws on a repeated name, and the catch logs it and skips that
                        // entry, so the first id for a name is kept.
                        ActionTypeTable.Add(actionType.GetAttribute("name"), actionType.GetAttribute("objectid"));
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorLog(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Import calendar items over a specified date range.
        /// </summary>
        public static void ImportCalendarItems(string url, DateTime startDate, DateTime endDate)
        {
            if (!VerifyCalendarRefresh())
            {
                return;
            }

            bool busy;
            lock (ItemProcessLock)
            {
                busy = IsItemProcess;
                IsItemProcess = true;
            }
            if (busy)
            {
                if (!IsSyncCalendarItem)
                {
                    if (ThisAddIn.ManualGetItem)
                    {
                        Utils.ShowMessage(MessageResource.GetItemIsProcess, IconType.Icon_Warning);
                    }
                }
                return;
            }

            try
            {
                //Create the url
                string allURL = WELLERIOManager.GetAllURL(url);
                // Dates are formatted as year-month-day with the time of day dropped, so the range
                // covers whole days.
                string dateRange = String.Format("{0}&GetAppointments=true&GetServiceCalls=true&GetToDos=true&StartDate={1:yyyy-MM-dd}&EndDate={2:yyyy-MM-dd}", allURL, startDate, endDate);

                //Force type of request
                if (ThisAddIn.GetDataRequestType.Length > 0)
                {
                    dateRange += "&RequestType=" + ThisAddIn.GetDataRequestType;
                }

                string response = NorroRoHelper.ImportNorroroItems(dateRange);
                StopProgressRun();
                _logger.ExtendLog("import calendaritems:" + response);

                if (string.IsNullOrWhiteSpace(response))
                {
                    if (!isTimeOut)
                    {
                        if (ThisAddIn.ManualGetItem)
                        {
                            Utils.ShowMessage(MessageResource.CheckNetWork, IconType.Icon_Warning);
                        }
                    }
                    else
                        isTimeOut = false;
                    _logger.BasicLog("Get nothing from connecting to Norroro.");
                }
                else if (response.StartsWith("<AIFODATA>", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The import time is saved in the sortable "s" format and the next scheduled
                    // date is set before the items are written to Outlook.
                    string lastDate = DateTime.Now.ToString("s");
                    ConfigInfo.SetAttribute("CalLastImportDate", lastDate);
                    SaveRegister(false, true);
                    Utils.SetNextApptImportDate();
                    OutlookHelper.SaveCalendarItems(startDate, endDate, response);
                }
                else if (response.StartsWith("<AIFODATA />", StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.BasicLog("Get Calendar Items was selected, but no appointments were found in Norroro"
                                + " for the specified time period, " + startDate.ToString("s") + " through " + endDate.ToString("s"));
                }
                else if (response.StartsWith("<NEWDATASET />", StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.BasicLog("ERROR at Norroro:  Requested DataProvider not found. Download failed.");
                }
                else
                {
                    _logger.BasicLog("Download from norroro failed.");
                }
            }
            finally
            {
                // Always clears the busy flag, including when saving items or any earlier step
                // throws.
                IsItemProcess = false;
            }
        }

        public static void DisplayConfirmForm()
        {
            // Creates a new confirmation form on every call and blocks until it is closed.
            formConfirm = new FrmConfirm();
            formConfirm.ShowDialog();
        }

        /// <summary>
        /// Startup entry. Without registry settings it opens the options form. Otherwise it logs in
        /// with the stored address and credentials, sets IsAddInDisabled from the result, and shows
        /// the matching message. Exceptions are logged, not rethrown.
        /// </summary>
        public void Init_WELLERIO()
        {
            try
            {
                if (!WELLERIOManager.IsRegistry) //not contain Address, Username and userpssword , ConnectMode, CalRefresh and ConRefresh
                {
                    StopProgressRun();
                    this.DisplayOptionForm(true);
                }
                else
                {
                    // Checklogin may follow a zone switch and save a new Address, and it turns a
                    // too-old add-in into DoesNotMeetMinVersion, whose message CheckVersion has
                    // already shown.
                    LoginInfo.LoginStatus loginres = Checklogin(WELLERIOManager.UserInfo.GetAttribute("Address"), WELLERIOManager.UserInfo.GetAttribute("Username"), WELLERIOManager.UserInfo.GetAttribute("Password"));
                    switch (loginres)
                    {
                        case LoginInfo.LoginStatus.Ok:
                            // Enabled first and then disabled again if the browser version or
                            // session-count checks fail. A null LoginInfo.Instance skips both
                            // checks and leaves the add-in enabled.
                            WELLERIOManager.IsAddInDisabled = false;
                            LoginInfo login = LoginInfo.Instance;
                            if (login == null)
                            {
                                break;
                            }
                            // ReadIEVersion must return an integer string; int.Parse throws
                            // otherwise, and the outer catch only logs it.
                            if (int.Parse(RegistryHelper.ReadIEVersion()) < login.InternetExplorerMinimumVersion)
                            {
                                HasDisplayedUnsupportedBrowserMessage = true;
                                _logger.BasicLog("Using an unsupported browser. minimum IE version: " + login.InternetExplorerMinimumVersion);
                                Utils.ShowMessage(string.Format(MessageResource.UnsupportedBrowser, login.InternetExplorerMinimumVersion), IconType.Icon_Error);
                                IsAddInDisabled = true;
                            }
                            else if (login.HasTooManySessions)
                            {
                                _logger.BasicLog("User has too many sessions running.");
                                Utils.ShowMessage(MessageResource.HasTooManySessions, IconType.Icon_Error);
                                IsAddInDisabled = true;
                            }
                            break;

                        case LoginInfo.LoginStatus.LoginNotValid:
                            WELLERIOManager.IsAddInDisabled = true;
                            StopProgressRun();
                            Utils.ShowMessage(MessageResource.LoginInforNotBeVerified, IconType.Icon_Warning);
                            // Opens the options form modally so the user can correct the stored
                            // credentials.
                            this.DisplayOptionForm(true);
                            break;

                        case LoginInfo.LoginStatus.ModuleNotLoaded:
                            _logger.BasicLog("MS Outlook Extension module is not enabled. ");
                            Utils.ShowMessage(MessageResource.NoLicensed, IconType.Icon_Warning);
                            WELLERIOManager.IsAddInDisabled = true;
                            break;

                        case LoginInfo.LoginStatus.PasswordChangeRequired:
                            _logger.BasicLog("MS Outlook Extension can't be loaded because the user's password expired.");
                            Utils.ShowMessage(MessageResource.PasswordChangeRequired, IconType.Icon_Warning);
                            WELLERIOManager.IsAddInDisabled = true;
                            break;

                        case LoginInfo.LoginStatus.SecondFactorAuthentication:
                        case LoginInfo.LoginStatus.OnetimePasswordWasEmailed:
                            _logger.BasicLog("Requiring a second factor authentication...");
                            // The add-in is enabled only if the second-factor dialog reports
                            // authorization.
                            WELLERIOManager.IsAddInDisabled = !ShowSecondFactorDialog(WELLERIOManager.UserInfo.GetAttribute("Address"), WELLERIOManager.UserInfo.GetAttribute("Username"), WELLERIOManager.UserInfo.GetAttribute("Password"), loginres == LoginInfo.LoginStatus.OnetimePasswordWasEmailed);
                            break;

                        case LoginInfo.LoginStatus.AccountLocked:
                            _logger.BasicLog("MS Outlook Extension can't be loaded as the account is locked.");
                            Utils.ShowMessage(MessageResource.AccountLocked, IconType.Icon_Warning);
                            WELLERIOManager.IsAddInDisabled = true;
                            break;

                        case LoginInfo.LoginStatus.SingleSignOnRequired:
                            _logger.BasicLog("Single Sign-on Required.");
                            Utils.ShowMessage("Your database is configured to use Single Sign On (SSO). You must login through your Identity Provider.", IconType.Icon_Warning, "Norroro PSA / MS Outlook Extension");
                            var ath = new NorroRoHelper();
                            ath.NavigateToSingleSignon();
                            WELLERIOManager.IsAddInDisabled = true;
                            break;

                        case LoginInfo.LoginStatus.Error:
                            _logger.BasicLog("MS Outlook Extension can't be loaded because there was an error connecting to Norroro. ");
                            Utils.ShowMessage(MessageResource.NotLoadWELLERIO, IconType.Icon_Warning);
                            WELLERIOManager.IsAddInDisabled = true;
                            break;

                        case LoginInfo.LoginStatus.DoesNotMeetMinVersion:
                            WELLERIOManager.IsAddInDisabled = true;
                            break;

                        // Statuses without a case, such as ZoneSwitchRequest, leave
                        // IsAddInDisabled as it was, which is true unless an earlier call enabled
                        // it.
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ExtendLog("Init_WELLERIO Exception.");
                _logger.ErrorLog(ex);
            }
        }

        /// <summary>
        /// Reuses the existing form unless it is missing or disposed. A modeless call also
        /// activates the form so it comes to the front.
        /// </summary>
        public void DisplayOptionForm(Boolean modal)
        {
            if (WELLERIOManager.formOption == null || WELLERIOManager.formOption.IsDisposed)
                WELLERIOManager.formOption = new FrmOption();

            if (modal)
                WELLERIOManager.formOption.ShowDialog();
            else
            {
                WELLERIOManager.formOption.Show();
                WELLERIOManager.formOption.Activate();
            }
        }

        public void DisplayAboutForm()
        {
            // Recreated only when absent or disposed, and always shown modally.
            if (formAbout == null || formAbout.IsDisposed)
                formAbout = new FrmAbout();
            formAbout.ShowDialog();
        }

        /// <summary>
        /// Navigate to the specified menu page.
        /// </summary>
        public void Navigate(Menu menu, OlMail mail)
        {
            // A new helper is created per call and does the navigation.
            NorroRoHelper atutotaskHelper = new NorroRoHelper();
            atutotaskHelper.Navigate(menu, mail);
        }

        /// <summary>
        /// Get the XML data from Registry Key "HKCU/Software/Policies/WELLERIO"
        /// </summary>
        public void GetUrlOfGetItemFromNorroro()
        {
            XmlDomHelper xml = new XmlDomHelper(Utils.GetConfigSection("MS_Outlook_Extension"));
            DomNode generalAppSeting = xml.ReadNode<DomNode>("/MS_Outlook_Extension/GeneralAppSettings");
            if (generalAppSeting != null && generalAppSeting.GetAttributes().Count > 0)
            {
                // Constants are reset from the settings node before any menu entry is looked up in
                // Constant.MenuLinkTable.
                Constant.ResetConstant(generalAppSeting);
            }
            //Read menu node list from local file
            System.Collections.Generic.List<Menu> menuList = xml.ReadNodes<Menu>("//Menu");

            // Without usable GeneralAppSettings the menu list is ignored and every URL property
            // keeps its previous value.
            if (generalAppSeting == null || generalAppSeting.GetAttributes().Count == 0)
            {
                _logger.ExtendLog("Read menu list from local is wrong");
                return;
            }

            foreach (Menu menu in menuList)
            {
                if (!string.IsNullOrEmpty(menu.GetAttribute("Name")))
                {
                    if (menu.GetAttribute("Name").Equals("GetContact", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        // ConnectUrl is a key into MenuLinkTable. A key absent from the table
                        // returns null, and ToString then throws, which this method does not
                        // catch.
                        ContactUrl = Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString();
                    }
                    if (menu.GetAttribute("Name").Equals("AddAppointmentToAT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        AddAppUrl = Utils.TrimUrl(Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString());
                    }
                    if (menu.GetAttribute("Name").Equals("AddToDoToAT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        AddTodoUrl = Utils.TrimUrl(Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString());
                    }
                    if (menu.GetAttribute("Name").Equals("AddContactToAT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        AddContactUrl = Utils.TrimUrl(Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString());
                    }
                    if (menu.GetAttribute("Name").Equals("AddContactNoteToAT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        AddContactNoteUrl = Utils.TrimUrl(Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString());
                    }
                    if (menu.GetAttribute("Name").Equals("AddContactNoteFromEmail", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        AddContactNoteFromEmailUrl = Utils.TrimUrl(Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString());
                    }
                    if (menu.GetAttribute("Name").Equals("AddServiceCallToAT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        AddSerUrl = Utils.TrimUrl(Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString());
                    }
                    // GetCalendar supplies both the calendar import URL and the action type URL,
                    // so both requests go to the same page.
                    if (menu.GetAttribute("Name").Equals("GetCalendar", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(menu.GetAttribute("ConnectUrl")))
                    {
                        string gotUrl = Constant.MenuLinkTable[menu.GetAttribute("ConnectUrl").ToString()].ToString();
                        CalendarItemUrl = gotUrl;
                        ActionTypeUrl = gotUrl;
                    }
                    if (menu.GetAttribute("Name").Equals("SendCalendar", StringComparison.OrdinalIgnoreCase))
                    {

                        // The height attribute is read under the name "DispalyHeight", so the
                        // config must use that spelling. A missing or non-numeric value makes
                        // int.Parse throw.
                        SendCalendarDisplayWidth = int.Parse(menu.GetAttribute("DisplayWidth"));
                        SendCalendarDisplayHeight = int.Parse(menu.GetAttribute("DispalyHeight"));


                    }
                    if (menu.GetAttribute("Name").Equals("SendContact", StringComparison.OrdinalIgnoreCase))
                    {

                        SendContactDisplayWidth = int.Parse(menu.GetAttribute("DisplayWidth"));
                        SendContactDisplayHeight = int.Parse(menu.GetAttribute("DispalyHeight"));

                    }
                }
            }

        }

        /// <summary>
        /// Sends the contacts selected in Outlook as XML together with the stored credentials.
        /// Nothing is sent when contacts are disabled or nothing is selected.
        /// </summary>
        public void SendContacts(string url)
        {
            if (VerifyContactRefresh())
            {
                //Create url for website
                url = GetURL(url) + "&fromPage=ExtOL";

                //Get XML Document from Outlook
                string xmlDoc = OutlookHelper.GetSelectedContacts();

                // Check for empty XML Document or text
                if (String.IsNullOrEmpty(xmlDoc))
                {
                    Utils.ShowMessage(MessageResource.SelectContact, IconType.Icon_Warning);
                    _logger.BasicLog("No contact data was detected for the attempted Send Contacts. Data: " + xmlDoc);
                    return;
                }
                _logger.ExtendLog("send contacts:" + xmlDoc);
                Hashtable parameters = new Hashtable();
                parameters.Add("passXML", xmlDoc);
                parameters.Add("username", UserInfo.GetAttribute("Username"));
                parameters.Add("password", UserInfo.GetAttribute("Password"));
                NorroRoHelper atutotaskHelper = new NorroRoHelper();
                atutotaskHelper.Navigate(url, parameters);
            }
        }

        /// <summary>
        /// Sends the selected calendar items as XML, passing requestType through to
        /// NorroRoHelper.Navigate. Nothing is sent when the calendar is disabled or the selection
        /// produces empty XML.
        /// </summary>
        public void SendCalendarItems(string url, string requestType)
        {
            if (VerifyCalendarRefresh())
            {

                //Get XML document from Outlook
                string xmlDoc = OutlookHelper.GetSelectedCalendarItems();

                // An empty selection stops here with a warning, before any URL is built.
                if (xmlDoc.Length == 0)
                {
                    Utils.ShowMessage(MessageResource.SelectAppt, IconType.Icon_Warning);
                    return;
                }
                _logger.ExtendLog("send calendaritems:" + xmlDoc);

                //Create URL 
                string sendCalendarUrl = GetURL(url);

                Hashtable parameters = new Hashtable();
                parameters.Add("xml", xmlDoc);

                parameters.Add("fromPage", "ExtOL");
                NorroRoHelper atutotaskHelper = new NorroRoHelper();
                atutotaskHelper.Navigate(sendCalendarUrl, parameters, true, requestType);

            }
        }

        #region private method
        private static void SetTimerInterval()
        {
            // Converts QueryTimeOut from seconds to milliseconds, clamped to the configured
            // bounds. A value above the maximum uses the maximum, a value at or below the minimum
            // uses the minimum, and a value in range is scaled as is; a non-numeric value throws.
            double timeInterval = double.Parse(ConfigInfo.GetAttribute("QueryTimeOut"));
            if (timeInterval > Constant.MaxQueryTimeOut)
            {
                TimeOutInterval = Constant.MaxQueryTimeOut * Constant.SecondToMillisecond;
            }
            else if (timeInterval <= Constant.MinQueryTimeOut)
            {
                TimeOutInterval = Constant.MinQueryTimeOut * Constant.SecondToMillisecond;
            }
            else TimeOutInterval = timeInterval * Constant.SecondToMillisecond;
        }

        /// <summary>
        /// Timer callback. It starts a new background thread so the callback returns at once, and
        /// the thread does not keep the process alive at exit.
        /// </summary>
        private static void BackGroundCalendarItemTimer(ATTimer timer)
        {
            Thread bkGround = new Thread(StartCalendarItemTimer);
            bkGround.IsBackground = true;
            bkGround.Start();
        }

        private static void StartCalendarItemTimer()
        {
            try
            {
                // While Outlook is offline the tick does nothing, and a pending sync request stays
                // set for a later tick.
                if (Globals.ThisAddIn.Application.Session.Offline)
                {
                    _logger.ExtendLog("Outlook is work offline, the automatic sync don't work at the moment.");
                    return;
                }
                // A scheduled import needs auto-refresh enabled, the next import date already
                // passed and no import running. ImportCalendarItems then moves the next date
                // forward through SetNextApptImportDate.
                if (!string.IsNullOrEmpty(ConfigInfo.GetAttribute("CalRefInterval")) && ConfigInfo.GetAttribute("CalRefInterval").Equals(Constant.IsEnable) && DateTime.Now > DateNextApptImportDate && !IsItemProcess)
                {
                    DateTime now = DateTime.Now;
                    DateTime start = Utils.GetCalendarImportStartDate(now);
                    DateTime end = Utils.GetCalendarImportEndDate(now);
                    ThisAddIn.GetDataRequestType = Constant.RequestSystem;

                    ImportCalendarItems(CalendarItemUrl, start, end);
                }
                else if (!IsItemProcess && IsSyncCalendarItem)
                {
                    DateTime now = DateTime.Now;
                    DateTime start = Utils.GetCalendarImportStartDate(now);
                    DateTime end = Utils.GetCalendarImportEndDate(now);
                    ThisAddIn.GetDataRequestType = Constant.RequestSystem;

                    ImportCalendarItems(CalendarItemUrl, start, end);
                    IsSyncCalendarItem = false;
                }
                // The busy check here runs without the lock; ImportContacts repeats the guarded
                // check, so an overlap makes it return without importing, and the sync flag is
                // still cleared.
                if (IsSyncContact && !IsItemProcess)
                {
                    // Restricts the contact import to account-owner contacts when ConAcctOwn
                    // equals Constant.IsEnable.
                    bool isOwner = WELLERIOManager.ConfigInfo.GetAttribute("ConAcctOwn") == Constant.IsEnable ? true : false;
                    ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                    ImportContacts(WELLERIOManager.ContactUrl, false, isOwner);
                    IsSyncContact = false;
                }


            }
            catch (Exception ex)
            {
                _logger.ExtendLog("StartCalendarItemTimer Exception");
                _logger.ErrorLog(ex);
            }
        }
        #endregion
    }
}
