/*
 * Acts as the Outlook add-in entry point: it builds the shared WELLERIOManager, wires Outlook
 * events and routes toolbar and ribbon actions to imports, sends, forms and navigation. At startup
 * it reads registry and settings, picks a CommandToolbar or RibbonToolbar by Outlook major
 * version, loads the menus, hooks FolderSwitch and Quit, then starts a background thread. That
 * thread refreshes the local config from the server and runs the on-load contact and calendar
 * imports. Ribbon callbacks find a Menu by name through the toolbar, and ExecuteMenu dispatches on
 * its DisplayType. Config flags count as on only when they equal Constant.IsEnable, so a missing
 * attribute counts as off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;                               //XmlDocument
using System.Runtime.InteropServices;           //Marshal
using System.Windows.Forms;
using System.Threading;                         //Thread
using System.Diagnostics;                       // using System.Diagnostics.Process
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;           //IRibbonExtensibility
using Microsoft.Office.Tools.Outlook;           //MailItem   
using Microsoft.Office.Interop.Outlook;         //OlObjectClass
using Microsoft.Office.Tools.Ribbon;            //RibbonUI   

namespace EvnoVel
{
    public partial class ThisAddIn
    {
        #region members  

        private Logger _logger = new Logger(typeof(ThisAddIn));

        /// <summary>
        /// Static, so that CommandToolbar reaches the manager through ThisAddIn.WellerioManager.
        /// </summary>
        public static WELLERIOManager WellerioManager;

        /// <summary>
        /// CommandToolbar on Outlook 2007, whose explorer has no ribbon, else RibbonToolbar.
        /// </summary>
        private IToolbar _toolbar;
        /// <summary>
        /// Null until Outlook calls CreateRibbonExtensibilityObject. ReloadRibbon and
        /// ActiveExplorerFolderSwitch reach the ribbon through this field.
        /// </summary>
        private Ribbon _ribbon;
        /// <summary>
        /// Seeded from the manager at startup and overwritten with a menu's ConnectUrl on the UI
        /// thread just before ImportContactsBackGround starts and reads it.
        /// </summary>
        private string _urlImportContact;
        private string _urlImportCalendarItem;
       
        /// <summary>
        /// Reads the manager's static flag, so it gives the same answer whether or not the instance
        /// in WellerioManager exists.
        /// </summary>
        public bool IsDisabled
        {
            get
            {
                return WELLERIOManager.IsAddInDisabled;
            }
        }

        /// <summary>
        /// Parses only the part of Application.Version before the first dot, once, and caches it in
        /// _majorVersion, where a negative value means not yet parsed. For example, "12.0.0.6423"
        /// gives 12 and true, while "14.0.7015.1000" gives 14 and false. A non-numeric first part
        /// makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public bool IsOutlook2007
        {
            get
            {
                if (_majorVersion < 0)
                {
                    string[] ver = OutlookVersion.Split('.');
                    _majorVersion = Convert.ToInt32(ver[0]);
                }

                return (_majorVersion < 14) ? true : false;
            }
        }

        public string OutlookVersion
        {
            get
            {
                return this.Application.Version;
            }
        }

        #endregion
      
        #region functions

        public void LoadMenu()
        {
            this._toolbar.LoadMenu();
        }

        public void LoadMenu(bool reloadConfiguration, bool disable)
        {
            this._toolbar.LoadMenu(reloadConfiguration, disable);
        }

        /// <summary>
        /// Runs on the BackRun thread after the config refresh. Each import needs both its section
        /// flag (ConRefresh or CalRefresh) and its on-load flag. Nothing runs while the add-in is
        /// disabled.
        /// </summary>
        public void LoadContactsCalendarItemsInBackground()
        {
            try
            {
                this._logger.ExtendLog("LoadContactsCalendarItems is processing in the background.");

                if (!IsDisabled)
                {
                    if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh").Equals(Constant.IsEnable))
                    {
                        if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefreshLoad")) && WELLERIOManager.ConfigInfo.GetAttribute("ConRefreshLoad").Equals(Constant.IsEnable))
                        {
                            // True only when ConAcctOwn equals Constant.IsEnable; it is passed as
                            // the scope argument described in ImportContactsBackGround.
                            bool accountOwn = (WELLERIOManager.ConfigInfo.GetAttribute("ConAcctOwn") == Constant.IsEnable);
              
                            // GetDataRequestType is static, so this marks the import as
                            // system-triggered rather than carrying a menu's RequestType. The
                            // value stays until the next writer changes it.
                            ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                            WELLERIOManager.ImportContacts(WELLERIOManager.ContactUrl, false, accountOwn);
                        }
                    }

                    if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsEnable))
                    {
                        if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefreshLoad")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefreshLoad").Equals(Constant.IsEnable))
                        {
                            DateTime now = DateTime.Now;
                            // The import window is derived from the same captured "now", so the
                            // start and end dates are consistent with each other.
                            DateTime startDate = Utils.GetCalendarImportStartDate(now);
                            DateTime endDate = Utils.GetCalendarImportEndDate(now);

                            ThisAddIn.GetDataRequestType = Constant.RequestSystem;

                            WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, startDate, endDate);
                        }

                        // Nested under CalRefresh but not under CalRefreshLoad, so the periodic
                        // import timer can be enabled even when the load-time import is off.
                        if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefInterval")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefInterval").Equals(Constant.IsEnable))
                        {
                            // Sets the next import date before the timer is switched on.
                            Utils.SetNextApptImportDate();

                            WELLERIOManager.EnableCalendarAutoImportTimer(true);
                        }
                    }
                }

                this._logger.ExtendLog("LoadContactsCalendarItems has ended.");
            }
            catch (System.Threading.ThreadAbortException thExp)
            {
                _logger.ErrorLog(thExp);
            }
            catch (System.Exception ex)
            {
                _logger.ExtendLog("BackRun Exception.");
                this._logger.ExceptionLog(ex);
            }
        }

        /// <summary>
        /// Thread body started at the end of ThisAddIn_Startup. The config refresh and the imports
        /// run one after the other on this thread, never in parallel.
        /// </summary>
        private void BackRun()
        {
            try
            {
                this._logger.ExtendLog("Thread of Start Up is processing in the background.");

                GetNewWELLERIOConfig();

                LoadContactsCalendarItemsInBackground();
                this._logger.ExtendLog("Thread of Start Up is end.");
            }
            catch (System.Threading.ThreadAbortException thExp)
            {
                _logger.ErrorLog(thExp);
            }
            catch (System.Exception ex)
            {
                _logger.ExtendLog("BackRun Exception.");
                this._logger.ExceptionLog(ex);
            }
        }

        /// <summary>
        /// Updates the stored config only when every check passes. The local root needs Version and
        /// UpdateDateTime, ConfigInfo needs ConfigURL, and the server copy must carry a strictly
        /// later UpdateDateTime. Each failed check logs and returns before anything is written. Any
        /// exception, including a FormatException from DateTime.Parse, is logged by the outer
        /// catch.
        /// </summary>
        private void GetNewWELLERIOConfig()
        {
            try
            {
                XmlDomHelper localConfigDomHelper = new XmlDomHelper(Utils.GetConfigSection("MS_Outlook_Extension"));

                DomNode configNode = localConfigDomHelper.ReadNode<DomNode>("/MS_Outlook_Extension");
                if(configNode == null || configNode.GetAttributes().Count ==0)
                {
                    _logger.ExtendLog("Config in local side is wrong.");
                    return;
                }

                if (string.IsNullOrEmpty(configNode.GetAttribute("Version")))
                {
                    _logger.ExtendLog("Config in local side has no Version.");
                    return;
                }

                // The local Version value selects the version-specific AppSettings and MenuList
                // nodes read further down.
                string oldVersion = configNode.GetAttribute("Version");
                _logger.ExtendLog("Old version : " + oldVersion);

                if (string.IsNullOrEmpty(configNode.GetAttribute("UpdateDateTime")))
                {
                    _logger.ExtendLog("Config in local side has no UpdateDateTime.");
                    return;
                }
                // DateTime.Parse uses the current culture, so the stored text must be readable in
                // that culture.
                DateTime oldUpdateTime = DateTime.Parse(configNode.GetAttribute("UpdateDateTime").ToString());
                _logger.ExtendLog("old UpdateDateTime is : " + oldUpdateTime.ToString());

                configNode = localConfigDomHelper.ReadNode<DomNode>("/MS_Outlook_Extension/ConfigInfo");
                if(configNode == null || configNode.GetAttributes().Count ==0)
                {
                    _logger.ExtendLog("Config in local side has no ConfigInfo.");
                    return;
                }

                string configUrl = configNode.GetAttribute("ConfigURL");
                if(string.IsNullOrEmpty(configUrl))
                {
                    _logger.ExtendLog("Config in local side has no ConfigURL.");
                    return;
                }
                // An empty short URL stops the refresh before any request is made.
                string shortURL = WELLERIOManager.GetShortURL(configUrl);
                if(string.IsNullOrEmpty(shortURL))
                {
                    _logger.ExtendLog("Get Config in local side failed.");
                    return;
                }

                string newConfigStr = NorroRoHelper.ImportNorroroItems(shortURL);
                _logger.ExtendLog("import New MS Outlook Extension Config:" + newConfigStr);

                // An empty or null response means there is nothing to apply, and the method
                // returns without logging a failure.
                if (newConfigStr == null || newConfigStr.Length ==0)
                {
                    return;
                }


                XmlDomHelper newConfigDomHelper = new XmlDomHelper(newConfigStr);
                DomNode newConfigNode = newConfigDomHelper.ReadNode<DomNode>("/MS_Outlook_Extension");
                if (newConfigNode == null || newConfigNode.GetAttributes().Count == 0)
                {
                    _logger.ExtendLog("MOEConfig in server side is wrong.");
                    return;
                }

                // A server config without UpdateDateTime is ignored entirely.
                if (!string.IsNullOrEmpty(newConfigNode.GetAttribute("UpdateDateTime")))
                {
                    DateTime newUpdateTime = DateTime.Parse(newConfigNode.GetAttribute("UpdateDateTime").ToString());
                    _logger.ExtendLog("new UpdateDateTime is : " + newUpdateTime.ToString());
                    // Strictly later only: equal timestamps leave the local config as it is.
                    if (newUpdateTime.CompareTo(oldUpdateTime) > 0)
                    {
                        _logger.ExtendLog("New MS Outlook Extension Config has been changed since last import. Version number is :" + oldVersion + ". " +
                            "New UpdateDateTime is " + newUpdateTime.ToString() + ".");

                        // GeneralAppSettings is checked before anything is changed, so a server
                        // copy without it leaves both Constant and the local DOM untouched.
                        configNode = newConfigDomHelper.ReadNode<DomNode>("/MS_Outlook_Extension/GeneralAppSettings");
                        if (configNode == null || configNode.GetAttributes().Count == 0)
                        {
                            _logger.ExtendLog("MOEConfig in server side has no GeneralAppSettings.");
                            return;
                        }

                        // Constant is reset from the general settings first and the whole server
                        // XML is merged into the in-memory local DOM. Version-specific values
                        // applied below then override both.
                        Constant.ResetConstant(configNode);
                        localConfigDomHelper.MergeXml(newConfigStr);

                        DomNode localGenConst = localConfigDomHelper.ReadNode<DomNode>("/MS_Outlook_Extension/GeneralAppSettings");
                        // The path is built from the local Version, so only the AppSettings of the
                        // version already installed locally is taken from the server copy.
                        DomNode versionGenConst = newConfigDomHelper.ReadNode<DomNode>("/MS_Outlook_Extension/" + oldVersion + "/AppSettings");
                        
                        // A second ResetConstant applies the version values over the general ones,
                        // and each of its attributes is copied onto the local GeneralAppSettings
                        // node.
                        if (versionGenConst != null && versionGenConst.GetAttributes().Count > 0)
                        {
                            Constant.ResetConstant(versionGenConst);

                            // The non-generic enumerator yields attribute names, which are cast to
                            // string and then looked up for their values.
                            IEnumerator enumerator = versionGenConst.GetAttributes().GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                var arrribute =(string) enumerator.Current;
                                localGenConst.SetAttribute(arrribute, versionGenConst.GetAttribute(arrribute));
                            }

                            // toXml wraps the node in <root>, which is renamed so the fragment has
                            // the same root element as the local config before it is merged back.
                            String tmpValue = localConfigDomHelper.toXml(localGenConst).Replace("<root>", "<MS_Outlook_Extension>").Replace("</root>", "</MS_Outlook_Extension>");
                            // Drops any text before the renamed root. IndexOf points just past the
                            // '<', so subtracting one keeps it. For example,
                            // "ab<MS_Outlook_Extension>" gives index 3 and Substring(2) starts at
                            // '<'. An index of 1 means the string already starts with the tag,
                            // which the > 2 test leaves alone.
                            if (!string.IsNullOrEmpty(tmpValue) && tmpValue.IndexOf("MS_Outlook_Extension") > 2)
                            {
                                tmpValue = tmpValue.Substring(tmpValue.IndexOf("MS_Outlook_Extension") - 1);
                            }

                            localConfigDomHelper.MergeXml(tmpValue);
                        }

                        // The merged DOM is persisted only here, after both merges have been
                        // applied.
                        Utils.SetConfigSection(localConfigDomHelper.GetXml());

                        // Menus are read from the merged local DOM under the version node. An
                        // empty or missing list keeps the menus already loaded.
                        List<Menu> menus = localConfigDomHelper.ReadNodes<Menu>("/MS_Outlook_Extension/" + oldVersion + "/MenuList/Menu");
                        if (menus != null && menus.Count > 0)
                        {
                            this._toolbar.LoadMenu(menus);
                        }
                       
                        // Repeats the manager call made at startup, now after the merged config
                        // has been saved.
                        WellerioManager.GetUrlOfGetItemFromNorroro();
                    }
                }
            }
            catch(System.Exception ex)
            {
                this._logger.ErrorLog(ex);
            }
        }

        /// <summary>
        /// Only menus whose name the toolbar lets change on a context switch are filtered; all
        /// others are always visible. Mail and post folders use VisibleForMailExplorer, contacts
        /// use VisibleForContactExplorer, appointments use VisibleForCalendarExplorer and every
        /// other type uses VisibleForOtherExplorers. A menu stays visible only when that attribute
        /// equals Constant.IsVisible, so a contact folder with VisibleForContactExplorer absent
        /// hides the menu.
        /// </summary>
        private bool IsMenuVisible(OlItemType itemType, Menu menu)
        {
            bool visible = true;

            if (this._toolbar.CanMenuItemChangeOnContextSwitch(menu.GetAttribute("Name")))
            {
                // Enum CompareTo returns 0 only for the same value, so each test is an equality
                // check.
                if (itemType.CompareTo(OlItemType.olMailItem) == 0 || itemType.CompareTo(OlItemType.olPostItem) == 0)
                {
                    if (string.IsNullOrEmpty(menu.GetAttribute("VisibleForMailExplorer")) || !menu.GetAttribute("VisibleForMailExplorer").Equals(Constant.IsVisible))
                        visible = false;
                }
                else if (itemType.CompareTo(OlItemType.olContactItem) == 0)
                {
                    if (string.IsNullOrEmpty(menu.GetAttribute("VisibleForContactExplorer")) || !menu.GetAttribute("VisibleForContactExplorer").Equals(Constant.IsVisible))
                        visible = false;
                }
                else if (itemType.CompareTo(OlItemType.olAppointmentItem) == 0)
                {
                    if (string.IsNullOrEmpty(menu.GetAttribute("VisibleForCalendarExplorer")) || !menu.GetAttribute("VisibleForCalendarExplorer").Equals(Constant.IsVisible))
                        visible = false;
                }
                else
                {
                    if (string.IsNullOrEmpty(menu.GetAttribute("VisibleForOtherExplorers")) || !menu.GetAttribute("VisibleForOtherExplorers").Equals(Constant.IsVisible))
                        visible = false;
                }
            }

            return visible;
        }

        /// <summary>
        /// Thread body for a manual contact import. It uses the URL and GetDataRequestType that
        /// ExecuteMenu set just before starting it. ManualGetItem is cleared on both the success
        /// and the exception path, so it ends false whatever the import does.
        /// </summary>
        public void ImportContactsBackGround()
        {
            try
            {
                // scope : false -> account wide import
                //         true  -> owned import only
                bool contactsOwner = (WELLERIOManager.ConfigInfo.GetAttribute("ConAcctOwn") == Constant.IsEnable);
              
                WELLERIOManager.ImportContacts(this._urlImportContact, false, contactsOwner);

                ManualGetItem = false;
            }
            catch (System.Exception ex)
            {
                ManualGetItem = false;

                this._logger.ErrorLog(ex);
            }
        }

        /// <summary>
        /// Same pattern as ImportContactsBackGround, with the date window computed from the current
        /// time when the thread runs.
        /// </summary>
        public void ImportCalendarItemsBackGround()
        {
            try
            {
                DateTime now = DateTime.Now;
                DateTime startDate = Utils.GetCalendarImportStartDate(now);
                DateTime endDate = Utils.GetCalendarImportEndDate(now);

                WELLERIOManager.ImportCalendarItems(this._urlImportCalendarItem, startDate, endDate);

                ManualGetItem = false;
            }
            catch (System.Exception ex)
            {
                ManualGetItem = false;

                this._logger.ErrorLog(ex);
            }
        }

        /// <summary>
        /// The order of checks matters. About is always shown, and Option is shown unless a restart
        /// is required. Everything else is hidden while disabled or awaiting restart. So "Option"
        /// with a restart pending fails the first test and is hidden by the second.
        /// </summary>
        public bool OnGetVisible(string name)
        {
            if ((name == "Option" && !WELLERIOManager.IsRestartRequired) || name == "About")
                return true;

            if (IsDisabled || WELLERIOManager.IsRestartRequired)
                return false;

            // The calendar and contact buttons follow only their section flag, not the per-folder
            // visibility attributes.
            if (name == "GetCalendar" || name == "SendCalendar")
            {
                return (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsEnable));
            }

            if (name == "GetContact" || name == "SendContact")
            {
                return (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh").Equals(Constant.IsEnable));
            }


            // A name the toolbar does not know stays visible.
            Menu menu = this._toolbar.MenuItem(name);
            if (menu == null)
                return true;

            // Visibility depends on the default item type of the folder open in the active
            // explorer. A folder switch therefore needs the ribbon to be invalidated. With no
            // explorer open the menu stays visible.
            if (Application.ActiveExplorer() == null)
                return true;
            return IsMenuVisible(Application.ActiveExplorer().CurrentFolder.DefaultItemType, menu);
        }

        /// <summary>
        /// Names with no matching menu are ignored.
        /// </summary>
        public void OnAction(string name)
        {
            Menu menu = this._toolbar.MenuItem(name);
            if (menu != null)
            {
                ExecuteMenu(menu);
            }
        }

        /// <summary>
        /// WellerioManager is nulled in ThisAddIn_Shutdown, so this guard turns a late call into a
        /// no-op.
        /// </summary>
        public void Navigate(Menu menu, OlMail mail)
        {
            if (WellerioManager != null)
            {

                WellerioManager.Navigate(menu, mail);
            }
        }

        /// <summary>
        /// Dispatches on DisplayType: an empty value does nothing, and any unrecognised value falls
        /// through to Navigate with no mail item. Exceptions from any branch are logged and not
        /// rethrown to the caller.
        /// </summary>
        public void ExecuteMenu(Menu menu)
        {
            try
            {
                string displayType = menu.GetAttribute("DisplayType");
                if (!string.IsNullOrEmpty(displayType))
                {
                    if (displayType.Equals("Options"))
                    {
                        // The menu's RequestType is stored in the static field before the form
                        // opens, which replaces any value left by a system import.
                        if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")))
                        {
                            ThisAddIn.GetDataRequestType = menu.GetAttribute("RequestType").ToString();
                        }

                        WellerioManager.DisplayOptionForm(false);
                    }
                    else if (displayType.Equals("About"))
                    {
                        WellerioManager.DisplayAboutForm();
                    }
                    else if (displayType.Equals("GetContacts"))
                    {
                        if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")))
                        {
                            ThisAddIn.GetDataRequestType = menu.GetAttribute("RequestType").ToString();
                        }

                        // Set before the thread starts; the thread clears it when its import ends.
                        ManualGetItem = true;
                        // The progress display is started only when no item process is already
                        // running.
                        if (!WELLERIOManager.IsItemProcess)
                        {
                            WELLERIOManager.ProgressRun.Initialize("Connecting to Norroro...");
                            WELLERIOManager.ProgressRun.Run(10);
                        }

                        this._urlImportContact = menu.GetAttribute("ConnectUrl");

                        // IsBackground lets the process exit without waiting for the import
                        // thread.
                        var thread = new System.Threading.Thread(ImportContactsBackGround) { IsBackground = true };
                        thread.Start();
                    }
                    else if (displayType.Equals("GetCalendarItems"))
                    {
                        if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")))
                        {
                            ThisAddIn.GetDataRequestType = menu.GetAttribute("RequestType").ToString();
                        }

                        ManualGetItem = true;
                        if (!WELLERIOManager.IsItemProcess)
                        {
                            WELLERIOManager.ProgressRun.Initialize("Connecting to Norroro...");
                            WELLERIOManager.ProgressRun.Run(10);
                        }

                        this._urlImportCalendarItem = menu.GetAttribute("ConnectUrl");

                        var thread = new System.Threading.Thread(ImportCalendarItemsBackGround) { IsBackground = true };
                        thread.Start();
                    }
                    else if (displayType.Equals("SendContacts"))
                    {
                        // Unlike the get branches, the RequestType is carried in the URL through
                        // Utils rather than in the static field.
                        string url = menu.GetAttribute("ConnectUrl");

                        if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")))
                        {
                            url = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), url);
                        }

                        WellerioManager.SendContacts(url);
                    }
                    else if (displayType.Equals("SendCalendarItems"))
                    {
                        string url = menu.GetAttribute("ConnectUrl");

                        // RequestType is passed as its own argument instead of being appended to
                        // the URL.
                        WellerioManager.SendCalendarItems(url, menu.GetAttribute("RequestType").ToString());
                    }
                    else
                    {
                        WellerioManager.Navigate(menu, null);
                    }
                }

            }
            catch (System.Exception ex)
            {
                this._logger.ExtendLog("button_Click Exception.");
                this._logger.ExceptionLog(ex);
            }
        }


        /// <summary>
        /// Called by VSTO when Outlook asks for the add-in's ribbon. The instance is kept so it can
        /// be reloaded and invalidated later.
        /// </summary>
        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            _ribbon = new Ribbon();

            return this._ribbon;
        }

        /// <summary>
        /// Does nothing if Outlook has not yet asked for the ribbon.
        /// </summary>
        public void ReloadRibbon()
        {
            if (_ribbon != null)
            {
                _ribbon.Reload();
            }
        }

        /// <summary>
        /// Hooked to FolderSwitch. Invalidate makes Outlook call the visibility callbacks again, so
        /// OnGetVisible re-evaluates each menu against the new folder's item type.
        /// </summary>
        public void ActiveExplorerFolderSwitch()
        {
            if (_ribbon.RibbonUi != null)
            {
                _ribbon.RibbonUi.Invalidate();
            }
        }

        /// <summary>
        /// Runs on Outlook's Quit event, synchronously, so any on-exit imports finish before the
        /// session is invalidated. Each import needs both its section flag and its exit flag.
        /// </summary>
        void App_Quit()
        {
            try
            {
                this._logger.BasicLog("************************ Quitting App. *************************");

                if (WELLERIOEnable)
                {
                    if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh").Equals(Constant.IsEnable) &&
                        !string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefreshExit")) && WELLERIOManager.ConfigInfo.GetAttribute("ConRefreshExit").Equals(Constant.IsEnable))
                    {
                        // scope : false -> account wide import
                        //         true  -> owned import only
                        bool accountOwn = (WELLERIOManager.ConfigInfo.GetAttribute("ConAcctOwn") == Constant.IsEnable);
                           
                        ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                        WELLERIOManager.ImportContacts(WELLERIOManager.ContactUrl, false, accountOwn);
                    }

                    if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsEnable) &&
                        !string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefreshExit")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefreshExit").Equals(Constant.IsEnable))
                    {
                        DateTime now = DateTime.Now;
                        DateTime startDate = Utils.GetCalendarImportStartDate(now);
                        DateTime endDate = Utils.GetCalendarImportEndDate(now);

                        ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                        WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, startDate, endDate);
                    }
                }

                // The session is closed even when WELLERIOEnable is false and after any exit imports,
                // so these imports still have a live session.
                NorroRoHelper.InvalidateSession(WELLERIOManager.GetShortURL(Constant.LogoutUrlStr));
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged here, not the full exception.
                this._logger.ExtendLog("App_Quit Exception");
                this._logger.BasicLog(ex.Message); 
            }
            finally
            {
                // Runs even after an exception, so every run's log ends with this closing marker.
                this._logger.BasicLog("******************** End add-in execution. *********************");
                this._logger.BasicLog("");
            }
        }

        #endregion
        #region Event handler
        /// <summary>
        /// The order is fixed: the manager and its settings first, then the toolbar, then
        /// Init_WELLERIO, then the menus, the event hooks, and last the background thread.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            try
            {
                this._logger.BasicLog("******************* Start add-in execution. ********************");

                // The settings come first: the login, the menus and the imports all read them.
                WellerioManager = new WELLERIOManager();
                // Called on the type, before the instance call that follows it.
                WELLERIOManager.CheckForRegistry();
                WellerioManager.GetUrlOfGetItemFromNorroro();
                // The Outlook 2007 toolbar imports through these, as the ribbon's menus set them.
                this._urlImportContact = WELLERIOManager.ContactUrl;
                this._urlImportCalendarItem = WELLERIOManager.CalendarItemUrl;

                // The toolbar is created before the login, which may open Options and reload the
                // menus through it.
                if (IsOutlook2007)
                {
                    this._toolbar = new CommandToolbar();
                }
                else
                {
                    this._toolbar = new RibbonToolbar();
                }

                WellerioManager.Init_WELLERIO();
                // Loads the menus only after Init_WELLERIO, so they reflect whatever the login
                // changed.
                LoadMenu();

                // Both FolderSwitch handlers are bound to this one explorer object; explorers
                // opened later are not hooked.
                Outlook.Explorer explorer = this.Application.ActiveExplorer();
                explorer.FolderSwitch += ActiveExplorerFolderSwitch;
                if (IsOutlook2007)
                {
                    // Outlook 2007 shows the command bars, whose per-folder visibility is reset here.
                    explorer.FolderSwitch += () => ((CommandToolbar)this._toolbar).ResetToolbarStatus(explorer.CurrentFolder.DefaultItemType);
                }
                ((Outlook.ApplicationEvents_11_Event)this.Application).Quit += App_Quit;

                // Started last, so startup returns without waiting for the config download or the
                // on-load imports.
                var thread = new System.Threading.Thread(BackRun) { IsBackground = true };
                thread.Start();
            }
            catch (System.Exception ex)
            {
                this._logger.ExtendLog("ThisAddIn_Startup Exception");
                this._logger.ExceptionLog(ex);
            }
        }

        /// <summary>
        /// The registry state is saved only when the manager reports IsRegistry, and browsers are
        /// cleared. Nulling the static manager makes Navigate's guard skip any later calls.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            try
            {
                this._logger.BasicLog("******** Add-in Shutdown. Closing MS Outlook Extension *********");
               
                if (WELLERIOManager.IsRegistry)
                {
                    WELLERIOManager.SaveRegister(true, true);
                }

                IEbrowser.RemoveAll();
                this._logger.BasicLog("IEbrowser RemoveAll.");

                WellerioManager = null;
                this._logger.BasicLog("wellerioManager set null.");
            }
            catch (System.Exception ex)
            {
                this._logger.ExtendLog("ThisAddIn_Shutdown Exception");
                this._logger.ExceptionLog(ex);
            }
        }

        #endregion
        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            // VSTO calls InternalStartup to attach the startup and shutdown handlers before either
            // event is raised.
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
        #endregion
    }
}
