/*
 * Builds the add-in's command-bar interface in the active Outlook explorer from a tree of Menu
 * configuration nodes: a popup on the explorer's menu bar, popups and buttons on a temporary
 * "Norroro" toolbar, and a row of quick ("hot") buttons. LoadMenu gets an enumerator of top-level
 * nodes, either from the "MS_Outlook_Extension" config section or from a supplied list, and
 * CreatUI rebuilds everything from it. CreatUI deletes the old controls, clears the lookup tables
 * and walks the tree recursively with CreateMenuAndToolbar, which also collects the hot-button
 * positions that CreateHotToolbar then turns into buttons. Every created control gets a fresh GUID
 * as DescriptionText, and that GUID keys menuControlTable, which button_Click uses to find the
 * clicked node. It also keys ToolbarItemsTableOnSwitch, whose items ResetToolbarStatus shows or
 * hides when the explorer's folder type changes.
 */
using EvnoVel;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EvnoVel
{
    public partial class CommandToolbar : IToolbar
    {
        #region Const and var

        /// <summary>
        /// Utility.Logger
        /// </summary>
        private static Logger _logger = new Logger(typeof(CommandToolbar));

        #region Menu Level

        //Menu Level
        private const String menuLevel_1 = "1";

        /// <summary>
        /// Values compared with a node's "MenuLevel" attribute. A childless node becomes a menu or
        /// toolbar button only at level "2" or "3"; a childless node at any other level is only
        /// considered for the read-mail table.
        /// </summary>
        private const String menuLevel_2 = "2";
        private const String menuLevel_3 = "3";

        //Is Display
        private const String IsDisplay = "1";

        /// <summary>
        /// A node starts a new group (a separator before it) only when its "BeginGroup" attribute
        /// is exactly "1"; a missing or other value means no separator.
        /// </summary>
        private const String IsBeginGroup = "1";

        #endregion Menu Level

        #region Toolbar and Menu

        /// <summary>
        /// The temporary "Norroro" toolbar, recreated by every CreatUI call. Toolbar popups and hot
        /// buttons are added to it, and ResetToolbarStatus searches it by tag.
        /// </summary>
        private CommandBar barTopCommand;
        /// <summary>
        /// Popup on the explorer's menu bar for a level-1 node with DisplayInMenu set. CreatUI
        /// deletes the one stored here before it rebuilds.
        /// </summary>
        private CommandBarPopup menuTop;

        #endregion Toolbar and Menu

        #region CommandBars

        /// <summary>
        /// CommandBars collection of the explorer that was active at the last successful CreatUI.
        /// The menu-bar popup is added to its ActiveMenuBar.
        /// </summary>
        private CommandBars activeBar;

        #endregion

        /// <summary>
        /// Get_Data_Request_Type
        /// </summary>
        private static String Get_Data_Request_Type = String.Empty;

        /// <summary>
        /// the URL for Import Contact
        /// </summary>
        private String urlImportContact;

        /// <summary>
        /// the URL for Import Calendar Item
        /// </summary>
        private String urlImportCalendarItem;

        /// <summary>
        /// Enumerator over the top-level Menu nodes. CreateMenuAndToolbar runs it to its end, so a
        /// later build must either replace it or call Reset first, as LoadMenu(bool, bool) does.
        /// </summary>
        private IEnumerator menuList;

        /// <summary>
        /// the time of the create UI function called
        /// </summary>
        private static int Create_UI_Time = 0;

        #region Menu

        /// <summary>
        /// CreateMenuHashTable puts these menu-button fields into menuTable under "Name" + "M"
        /// keys. CreateMenuAndToolbar then replaces those entries with the buttons it creates for
        /// nodes of the same name.
        /// </summary>
        private CommandBarButton mnuHomeButton;
        private CommandBarButton mnuAppButton;
        private CommandBarButton mnuToDoButton;
        private CommandBarButton mnuContactButton;
        private CommandBarButton mnuContactNoteButton;
        private CommandBarButton mnuAccountNoteButton;
        private CommandBarButton mnuEnterProjectTimeButton;
        private CommandBarButton mnuProjectNoteButton;
        private CommandBarButton mnuTaskNoteButton;
        private CommandBarButton mnuServiceCallButton;
        private CommandBarButton mnuTicketButton;
        private CommandBarButton mnuTicketTimeButton;
        private CommandBarButton mnuTicketNoteButton;
        private CommandBarButton mnuGetContactButton;
        private CommandBarButton mnuGetCalendarButton;
        private CommandBarButton mnuSendContactButton;
        private CommandBarButton mnuSendCalendarButton;
        private CommandBarButton mnuOptionButton;
        private CommandBarButton mnuAboutButton;

        #endregion Menu

        #region Toolbar

        /// <summary>
        /// Placed into menuTable under "Name" + "T" keys. Entries are replaced when a node of that
        /// name is built for the toolbar.
        /// </summary>
        private CommandBarButton toolbarHomeButton;
        private CommandBarButton toolbarGetContactButton;
        private CommandBarButton toolbarGetCalendarButton;
        private CommandBarButton toolbarSendContactButton;
        private CommandBarButton toolbarSendCalendarButton;
        private CommandBarButton toolbarOptionButton;
        private CommandBarButton toolbarAboutButton;

        //for explorer

        private CommandBarButton toolbarAppButton;
        /// <summary>
        /// Placed into menuTable under "…ToATT" keys, which are the "T" keys for the same node
        /// names as the matching menu buttons.
        /// </summary>
        private CommandBarButton toolbarToDoButton;
        private CommandBarButton toolbarContactButton;
        private CommandBarButton toolbarContactNoteButton;
        private CommandBarButton toolbarAccountNoteButton;
        private CommandBarButton toolbarEnterProjectTimeButton;
        private CommandBarButton toolbarProjectNoteButton;
        private CommandBarButton toolbarTaskNoteButton;
        private CommandBarButton toolbarServiceCallButton;
        private CommandBarButton toolbarTicketButton;
        private CommandBarButton toolbarTicketTimeButton;
        private CommandBarButton toolbarTicketNoteButton;

        //M Folder
        private CommandBarButton toolbarContactNoteEmailButton;

        /// <summary>
        /// Placed into menuTable under "…FromEmailT" keys.
        /// </summary>
        private CommandBarButton toolbarAccountNoteEmailButton;
        private CommandBarButton toolbarProjectNoteEmailButton;
        private CommandBarButton toolbarTaskNoteEmailButton;
        private CommandBarButton toolbarTicketEmailButton;
        private CommandBarButton toolbarTicketNoteEmailButton;

        #endregion Toolbar

        #region HotToolbar

        /// <summary>
        /// Placed into menuTable under "Name" + "H" keys. CreateHotToolbar assigns the newly
        /// created hot buttons to those same keys.
        /// </summary>
        private CommandBarButton hottoolbarHomeButton;
        private CommandBarButton hottoolbarAppButton;
        private CommandBarButton hottoolbarToDoButton;
        private CommandBarButton hottoolbarContactButton;
        private CommandBarButton hottoolbarServiceCallButton;

        //M Folder
        private CommandBarButton hottoolbarTicketFromEmailButton;

        private CommandBarButton hottoolbarAccountNoteFromEmailButton;
        #endregion HotToolbar

        /// <summary>
        /// hold the command bar button menu index
        /// </summary>
        private Hashtable menuTable = new Hashtable();

        /// <summary>
        /// Maps each button's DescriptionText GUID to its Menu node. Only buttons are added, not
        /// popups, so button_Click reacts only to buttons built through SetButtonStatus.
        /// </summary>
        private Hashtable menuControlTable = new Hashtable();

        /// <summary>
        /// Maps a node's integer "DisplayInHotbutton" position to the node. It is filled with Add,
        /// so two nodes with the same position throw an ArgumentException during the walk.
        /// </summary>
        private Hashtable hotToolbarTable = new Hashtable();
        #region for Explorer Switch
        /// <summary>
        /// Records the tool bar items needs to be change when the context Switch
        /// </summary>
        private Hashtable ToolbarItemsTableOnSwitch = new Hashtable();
        #endregion for Explorer Switch

        #endregion

        /// <summary>
        /// constructor for CommandToolbar
        /// </summary>
        public CommandToolbar()
        {
        }

        /// <summary>
        /// check wether the menu item can change or not on responded to the outlook exploerer switch event
        /// </summary>
        /// <param name="key">the key on the Hashtable</param>
        /// <returns>return the result</returns>
        public Boolean CanMenuItemChangeOnContextSwitch(String key)
        {
            // Keys of the table are control DescriptionText GUIDs, not node names, so callers must
            // pass a control's DescriptionText from the current build.
            return ToolbarItemsTableOnSwitch.Contains(key);
        }

        /// <summary>
        /// Loads the commandbar UI for the add-in.
        /// </summary>
        public Boolean LoadMenu()
        {
            // Rereads the configuration and uses the add-in's current disabled state.
            return LoadMenu(true, WELLERIOManager.IsAddInDisabled);
        }

        /// <summary>
        /// Loads the commandbar UI for the add-in.
        /// </summary>
        public Boolean LoadMenu(bool reloadConfiguration, bool disable)
        {
            // When reloadConfiguration is false, the enumerator left at its end by the previous
            // build is rewound instead. If no enumerator exists yet, CreatUI still runs and
            // CreateMenuAndToolbar logs that the list is null.
            if (reloadConfiguration == true)
            {
                // GetMenuConfig returns null when the section, its version or its menus are
                // missing. The build then creates an empty toolbar.
                menuList = this.GetMenuConfig();
            }
            else if (menuList != null)
            {
                // The stored enumerator is reused from its start.
                menuList.Reset();
            }

            // CreatUI returns false only when there is no active explorer.
            return CreatUI(disable);
        }

        /// <summary>
        /// Builds from a caller-supplied list instead of the config section, using the current
        /// disabled state. The result of CreatUI is not returned.
        /// </summary>
        public void LoadMenu(IList<Menu> menuItems)
        {
            // The stored enumerator is reused and rewound by a later LoadMenu(false, …) call.
            menuList = menuItems.GetEnumerator();

            CreatUI(WELLERIOManager.IsAddInDisabled);

            return;
        }

        public Menu MenuItem(string name)
        {
            return null;
        }

        /// <summary>
        /// create ui
        /// </summary>
        public Boolean CreatUI(Boolean disable)
        {
            // A full rebuild: bump the build counter, reset the lookup tables, replace the old
            // controls, walk the tree, add hot buttons, then apply folder-type visibility. Steps
            // are ordered because each later step reads tables filled by the earlier ones.
            _logger.ExtendLog("Create UI is processing.");

            // add the create_UI time
            Create_UI_Time++;

            // clear the menu table before adding
            this.menuTable = new Hashtable();

            // Needs the fresh table from the previous line, because Hashtable.Add throws on the
            // duplicate keys a second call would add.
            this.CreateMenuHashTable();

            // make the bar for auto add-in
            if (Globals.ThisAddIn.Application.ActiveExplorer() == null)
            {
                // The build counter has already advanced here, but no controls or other tables
                // have been touched.
                _logger.ExtendLog("Globals.ThisAddIn.Application.ActiveExplorer is null.");
                return (false);
            }
            else
            {
                _logger.ExtendLog("Globals.ThisAddIn.Application.ActiveExplorer :" + Globals.ThisAddIn.Application.ActiveExplorer().Caption);
            }

            // Later steps add controls through this collection.
            activeBar = Globals.ThisAddIn.Application.ActiveExplorer().CommandBars;

            // If control is loaded already, delete it
            if (this.barTopCommand != null)
            {
                // Deleting the old bar removes all its popups and buttons, so a rebuild does not
                // stack a second toolbar onto the explorer.
                this.barTopCommand.Delete();
            }

            // If top control is loaded already, delete it
            if (this.menuTop != null)
            {
                this.menuTop.Delete();
            }

            // Arguments are name, position, MenuBar = false and Temporary = true. A temporary bar
            // is not kept by Outlook after the application closes, so it is rebuilt on each load.
            this.barTopCommand = activeBar.Add("Norroro", MsoBarPosition.msoBarTop, false, true);
            this.barTopCommand.Visible = true;

            // Clear Hashtable before any creation
            hotToolbarTable = new Hashtable();
            // These tables are filled with Add during the walk, keyed by new GUIDs or config
            // numbers, so they must start empty or a repeated key would throw.
            menuControlTable = new Hashtable();
            ToolbarItemsTableOnSwitch = new Hashtable();
            // Static table on ThisAddIn, shared across the add-in and rebuilt by each build.
            ThisAddIn.ToolbarItemsTableForReadMail = new Hashtable();

            // The walk starts with no parent popups; level-1 nodes create their own. It fills
            // hotToolbarTable, the switch table and the read-mail table.
            this.CreateMenuAndToolbar(null, null, this.menuList, disable);

            // Must follow the walk, which is the step that fills hotToolbarTable.
            CreateHotToolbar(disable);

            // Applies the visibility rules for the folder currently shown, so the new toolbar
            // matches it before any folder switch.
            ResetToolbarStatus(Globals.ThisAddIn.Application.ActiveExplorer().CurrentFolder.DefaultItemType);

            _logger.ExtendLog("Create UI is over.");
            return (true); ;
        }

        /// <summary>
        /// reset the status of the Toolbar
        /// </summary>
        /// <param name="itemType">the type of the current folder</param>
        public void ResetToolbarStatus(OlItemType itemType)
        {
            // Iterates control GUIDs registered with DisplayChangedOnContextSwitch = "1". Each
            // node's visibility comes from the attribute for the folder's item type, and only the
            // value "1" shows it.
            foreach (string key in ToolbarItemsTableOnSwitch.Keys)
            {
                Boolean isDisplay;
                Menu node = ToolbarItemsTableOnSwitch[key] as Menu;
                // mail explorer
                if (itemType.CompareTo(OlItemType.olMailItem) == 0 || itemType.CompareTo(OlItemType.olPostItem) == 0)
                {
                    // Mail and post folders share "VisibleForMailExplorer". A missing attribute
                    // hides the control.
                    if (!string.IsNullOrEmpty(node.GetAttribute("VisibleForMailExplorer")) && node.GetAttribute("VisibleForMailExplorer").Equals(IsDisplay))
                    {
                        isDisplay = true;
                    }
                    else
                        isDisplay = false;
                }
                // contact explorer
                else if (itemType.CompareTo(OlItemType.olContactItem) == 0)
                {
                    if (!string.IsNullOrEmpty(node.GetAttribute("VisibleForContactExplorer")) && node.GetAttribute("VisibleForContactExplorer").Equals(IsDisplay))
                    {
                        isDisplay = true;
                    }
                    else
                        isDisplay = false;
                }
                // calender explorer
                else if (itemType.CompareTo(OlItemType.olAppointmentItem) == 0)
                {
                    if (!string.IsNullOrEmpty(node.GetAttribute("VisibleForCalendarExplorer")) && node.GetAttribute("VisibleForCalendarExplorer").Equals(IsDisplay))
                    {
                        isDisplay = true;
                    }
                    else
                        isDisplay = false;
                }
                    // other explorer
                else
                {
                    // Any item type not handled above, such as tasks or notes, uses
                    // "VisibleForOtherExplorers".
                    if (!string.IsNullOrEmpty(node.GetAttribute("VisibleForOtherExplorers")) && node.GetAttribute("VisibleForOtherExplorers").Equals(IsDisplay))
                    {
                        isDisplay = true;
                    }
                    else
                        isDisplay = false;
                }
                // FindControl arguments are type, id, tag, Visible = false (hidden controls are
                // searched too) and Recursive = false (only controls directly on the bar). Popups
                // are tagged with the node name alone.
                CommandBarPopup toolbarControl = barTopCommand.FindControl(MsoControlType.msoControlPopup, Type.Missing, node.GetAttribute("Name"), false, false) as CommandBarPopup;
                if (toolbarControl == null)
                {
                    // No popup matched, so look for a hot button, whose tag also carries the build
                    // counter. A node named "Home" in the third build is found under "HomeH3",
                    // which matches the tag SetButtonStatus set in that build.
                    CommandBarButton hotToolbarControl = barTopCommand.FindControl(MsoControlType.msoControlButton, Type.Missing, node.GetAttribute("Name") + "H" + Create_UI_Time.ToString(), false, false) as CommandBarButton;
                    if (hotToolbarControl != null)
                        hotToolbarControl.Visible = isDisplay;
                    continue;
                }
                toolbarControl.Visible = isDisplay;
            }
        }

        /// <summary>
        /// create hot toolbar
        /// </summary>
        public void CreateHotToolbar(Boolean disable)
        {
            // Keys are visited from 1 to Count. With positions 1, 2 and 5 the loop checks 1, 2 and
            // 3, so position 5 gets no button.
            for (int i = 1; i <= hotToolbarTable.Count; i++)
            {
                if (hotToolbarTable.Contains(i))
                {
                    Menu node = (Menu)hotToolbarTable[i];
                    int orderNum;
                    // Converts the configured position into the "Before" index on the bar:
                    // position 1 goes before index 2, position 2 before index 4, and position 3
                    // also before index 4.
                    if (i == 2)
                        orderNum = i + 2;
                    else
                        orderNum = i + 1;

                    // Replaces the placeholder stored under "Name" + "H" with the new control. The
                    // Temporary flag is true, matching the bar itself.
                    menuTable[node.GetAttribute("Name") + "H"] = (CommandBarButton)this.barTopCommand.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, orderNum, true);
                    CommandBarButton hotToolbar = (CommandBarButton)menuTable[node.GetAttribute("Name") + "H"];
                    // The GUID must be set before SetButtonStatus, which uses it as the key in
                    // menuControlTable and the switch table.
                    hotToolbar.DescriptionText = Guid.NewGuid().ToString();

                    // The true flag gives the button the counter-suffixed tag and lets it register
                    // for context-switch visibility.
                    SetButtonStatus(node, (CommandBarButton)menuTable[node.GetAttribute("Name") + "H"], disable, true);

                    // BeginGroup is forced on for hot buttons, overriding whatever the node's
                    // BeginGroup attribute set.
                    hotToolbar.BeginGroup = true;
                    hotToolbar.Enabled = !disable;
                }
            }
        }

        /// <summary>
        /// this method use to set the menu or toolbar visible status after changed the refresh item status in option window.
        /// </summary>
        /// <param name="node">the adding/reading menu config</param>
        private void SetMenuAndToolbarVisible(Menu node)
        {
            // Rewrites the node's own "Visible" attribute from current settings, so every later
            // read of "Visible" sees the result. Contact nodes are hidden when ConRefresh equals
            // Constant.IsDisable, and calendar nodes when CalRefresh does. Service-call nodes are
            // shown only when both user flags are "Y". Checks run in this order, so a node flagged
            // for several groups keeps the last applicable result. Nodes with none of the flags
            // keep their configured value.
            if (!string.IsNullOrEmpty(node.GetAttribute("VisibleForContact")) && node.GetAttribute("VisibleForContact").Equals(IsDisplay))
            {
                if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh").Equals(Constant.IsDisable))
                {
                    node.SetAttribute("Visible", Constant.IsInvisible);
                }
                else
                {
                    node.SetAttribute("Visible", Constant.IsVisible);
                }
            }
            if (!string.IsNullOrEmpty(node.GetAttribute("VisibleForCalendar")) && node.GetAttribute("VisibleForCalendar").Equals(IsDisplay))
            {
                if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsDisable))
                {
                    node.SetAttribute("Visible", Constant.IsInvisible);
                }
                else
                {
                    node.SetAttribute("Visible", Constant.IsVisible);
                }
            }
            if (!string.IsNullOrEmpty(node.GetAttribute("VisibleForServiceCall")) && node.GetAttribute("VisibleForServiceCall").Equals(IsDisplay))
            {
                // Both module flags must be exactly "Y"; a missing flag or any other value hides
                // the node.
                if (!string.IsNullOrEmpty(WELLERIOManager.UserInfo.GetAttribute("blnSDModuleEnabled")) && WELLERIOManager.UserInfo.GetAttribute("blnSDModuleEnabled").Equals("Y")
                    && !string.IsNullOrEmpty(WELLERIOManager.UserInfo.GetAttribute("blnTechSchedEnabled")) && WELLERIOManager.UserInfo.GetAttribute("blnTechSchedEnabled").Equals("Y"))
                {
                    node.SetAttribute("Visible", Constant.IsVisible);
                }
                else
                {
                    node.SetAttribute("Visible", Constant.IsInvisible);
                }
            }

        }

        /// <summary>
        /// Configures a popup from its node. Popups get no Click handler and no menuControlTable
        /// entry, so selecting one only opens its children. The caller must set DescriptionText
        /// first, because it becomes the switch-table key.
        /// </summary>
        private void SetButtonStatus(Menu node, CommandBarPopup popUp, bool disable, bool forHotToolbarDisplay)
        {
            popUp.Caption = node.GetAttribute("Caption");
            popUp.Tag = node.GetAttribute("Name");
            popUp.BeginGroup = ((node.GetAttribute("BeginGroup") == IsBeginGroup) ? true : false);
            // A popup only gets the tooltip when disabled; enabling it again does not clear the
            // text here.
            popUp.Enabled = (!disable);
            // Add the disable reason into Tooltip.
            if (disable)
            {
                popUp.TooltipText = MessageResource.RestartOutlook;
            }

            SetMenuAndToolbarVisible(node);
            // Only popups placed as hot items (forHotToolbarDisplay true) are registered. Add
            // throws if the same DescriptionText is registered twice.
            if ((!string.IsNullOrEmpty(node.GetAttribute("DisplayChangedOnContextSwitch")) && node.GetAttribute("DisplayChangedOnContextSwitch").Equals(IsDisplay)) && forHotToolbarDisplay)
            {
                // add in the hashTable for change on Switch
                ToolbarItemsTableOnSwitch.Add(popUp.DescriptionText, node);
            }
            // Shown only when the possibly rewritten "Visible" attribute is "1"; a missing
            // attribute hides the popup.
            popUp.Visible = ((node.GetAttribute("Visible") == IsDisplay) ? true : false);
        }

        /// <summary>
        /// As the popup overload, and the click is routed to button_Click through the node stored
        /// under the button's DescriptionText. A quick button's tag carries "H" and the build
        /// counter, which is how ResetToolbarStatus finds it.
        /// </summary>
        private void SetButtonStatus(Menu node, CommandBarButton button, bool disable, bool forHotToolbarDisplay)
        {
            button.Caption = node.GetAttribute("Caption");
            // With build counter 2, a quick button for node "Home" gets the tag "HomeH2", while
            // its menu and toolbar copies are tagged "Home".
            button.Tag = forHotToolbarDisplay ? node.GetAttribute("Name") + "H" + Create_UI_Time.ToString() : node.GetAttribute("Name");
            button.BeginGroup = ((node.GetAttribute("BeginGroup") == IsBeginGroup) ? true : false);
            button.Enabled = (!disable);
            if (disable)
            {
                button.TooltipText = MessageResource.RestartOutlook;
            }

            // A configured link key becomes its address, as RibbonToolbar.SetMenuParameter does.
            if (!string.IsNullOrEmpty(node.GetAttribute("ConnectUrl")) && Constant.MenuLinkTable.Contains(node.GetAttribute("ConnectUrl")))
            {
                // The node is changed in place, so button_Click and any later build read the
                // resolved address, not the key.
                node.SetAttribute("ConnectUrl", Constant.MenuLinkTable[node.GetAttribute("ConnectUrl")].ToString());
            }

            // Each button built here shares one handler, which finds its node by DescriptionText
            // in the next line's table.
            button.Click += button_Click;
            // Add throws on a repeated DescriptionText, so each button needs its own GUID before
            // this call.
            menuControlTable.Add(button.DescriptionText, node);

            SetMenuAndToolbarVisible(node);
            if ((!string.IsNullOrEmpty(node.GetAttribute("DisplayChangedOnContextSwitch")) && node.GetAttribute("DisplayChangedOnContextSwitch").Equals(IsDisplay)) && forHotToolbarDisplay)
            {
                ToolbarItemsTableOnSwitch.Add(button.DescriptionText, node);
            }
            // As for popups, visibility depends on the node's "Visible" attribute after
            // SetMenuAndToolbarVisible has rewritten it.
            button.Visible = ((node.GetAttribute("Visible") == IsDisplay) ? true : false);
        }

        /// <summary>
        /// Looks up the clicked button's node by DescriptionText and dispatches on its
        /// "DisplayType" attribute. Option and About forms open even when the add-in is disabled.
        /// </summary>
        private void button_Click(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            try
            {
                // A button whose GUID is not in the table, for example from an earlier build, does
                // nothing.
                if (this.menuControlTable.Contains(Ctrl.DescriptionText))
                {
                    Menu config = (Menu)this.menuControlTable[Ctrl.DescriptionText];
                    // While the add-in is disabled, every node except Option and About returns
                    // here without acting.
                    if (WELLERIOManager.IsAddInDisabled &&
                        config.GetAttribute("Name") != "Option" &&
                        config.GetAttribute("Name") != "About")
                    {
                        return;
                    }

                    // A node without DisplayType does nothing when clicked.
                    if (!string.IsNullOrEmpty(config.GetAttribute("DisplayType")))
                    {
                        if (config.GetAttribute("DisplayType").Equals("Options"))
                        {
                            if (!string.IsNullOrEmpty(config.GetAttribute("RequestType")))
                            {
                                // The request type is kept in a static field shared by every
                                // instance.
                                Get_Data_Request_Type = config.GetAttribute("RequestType").ToString();
                            }
                            ThisAddIn.WellerioManager.DisplayOptionForm(false);
                        }
                        else if (config.GetAttribute("DisplayType").Equals("About"))
                        {
                            ThisAddIn.WellerioManager.DisplayAboutForm();
                        }
                        else if (config.GetAttribute("DisplayType").Equals("GetContacts"))
                        {
                            if (!string.IsNullOrEmpty(config.GetAttribute("RequestType")))
                            {
                                Get_Data_Request_Type = config.GetAttribute("RequestType").ToString();
                            }
                            // The progress display is started only when no item processing is
                            // running already; the value 10 is passed to Run.
                            if (!WELLERIOManager.IsItemProcess)
                            {
                                WELLERIOManager.ProgressRun.Initialize(MessageResource.ConnectingToNorroro);
                                WELLERIOManager.ProgressRun.Run(10);
                            }
                            // The URL is stored in a field before the thread starts, so it is set
                            // when the background import begins.
                            urlImportContact = config.GetAttribute("ConnectUrl");
                            // The import runs on a separate thread, so the click handler returns
                            // at once. IsBackground keeps the thread from holding the process
                            // open.
                            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(Globals.ThisAddIn.ImportContactsBackGround));
                            t.IsBackground = true;
                            t.Start();
                        }
                        else if (config.GetAttribute("DisplayType").Equals("GetCalendarItems"))
                        {
                            if (!string.IsNullOrEmpty(config.GetAttribute("RequestType")))
                            {
                                Get_Data_Request_Type = config.GetAttribute("RequestType").ToString();
                            }
                            if (!WELLERIOManager.IsItemProcess)
                            {
                                WELLERIOManager.ProgressRun.Initialize(MessageResource.ConnectingToNorroro);
                                WELLERIOManager.ProgressRun.Run(10);
                            }
                            urlImportCalendarItem = config.GetAttribute("ConnectUrl");
                            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(Globals.ThisAddIn.ImportCalendarItemsBackGround));
                            t.IsBackground = true;
                            t.Start();
                        }
                        else if (config.GetAttribute("DisplayType").Equals("SendContacts"))
                        {
                            string url = config.GetAttribute("ConnectUrl");
                            if (!string.IsNullOrEmpty(config.GetAttribute("RequestType")))
                            {
                                // For sending contacts, the request type is folded into the URL.
                                // For sending calendar items it is passed as a separate argument.
                                url = Utils.AppendRequestTypeInURL(config.GetAttribute("RequestType").ToString(), url);
                            }
                            ThisAddIn.WellerioManager.SendContacts(url);
                        }
                        else if (config.GetAttribute("DisplayType").Equals("SendCalendarItems"))
                        {
                            string url = config.GetAttribute("ConnectUrl");
                            ThisAddIn.WellerioManager.SendCalendarItems(url, config.GetAttribute("RequestType").ToString());
                        }
                        else
                        {
                            // Any other DisplayType hands the whole node to Navigate.
                            ThisAddIn.WellerioManager.Navigate(config, null);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from any branch are logged and not rethrown, so a failed action does
                // not escape the Outlook click event.
                _logger.ExtendLog("button_Click Exception.");
                _logger.ExceptionLog(ex);
            }
        }

        #region private method

        /// <summary>
        /// Create the Menu and toolbar
        /// </summary>
        /// <param name="parentMenu">the menu</param>
        /// <param name="nodeList">the node list</param>
        public void CreateMenuAndToolbar(CommandBarPopup parentMenu, CommandBarPopup parentToolbar, IEnumerator nodeList, Boolean disable)
        {
            // Recursive walk over one level of nodes. parentMenu and parentToolbar are the popups
            // that level-2 and level-3 items are added to.
            if (nodeList == null)
            {
                _logger.ExtendLog("Menu list is null, create menu and toolbar failed.");
                return;
            }

            // menu and toolbar keep the newest popups made at this level. A node's children are
            // attached to them even when that node made none of its own, so children may land
            // under an earlier sibling's popup.
            CommandBarPopup barPopup;
            CommandBarPopup menu = null;
            CommandBarPopup toolbar = null;

            while (nodeList.MoveNext())
            {
                Menu node = (Menu)nodeList.Current;

                // Level-1 nodes make top popups and then recurse into their children.
                if (!string.IsNullOrEmpty(node.GetAttribute("MenuLevel")) && node.GetAttribute("MenuLevel").Equals(menuLevel_1))
                {
                    // The top "Norroro" node stays enabled even when the add-in is disabled, so
                    // Option and About remain reachable.
                    bool LocalDisable = (node.GetAttribute("Name") == "Norroro") ? false : disable;

                    if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInMenu")) && node.GetAttribute("DisplayInMenu").Equals(IsDisplay))
                    {
                        // Added to the explorer's menu bar, not to the toolbar. Only the latest
                        // such popup is kept in menuTop for deletion on rebuild.
                        this.menuTop = (CommandBarPopup)this.activeBar.ActiveMenuBar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true);
                        this.menuTop.DescriptionText = Guid.NewGuid().ToString();
                        this.menuTop.Caption = node.GetAttribute("Caption");
                        this.menuTop.Enabled = !LocalDisable;

                        SetMenuAndToolbarVisible(node);
                        this.menuTop.Visible = ((node.GetAttribute("Visible") == IsDisplay) ? true : false);

                        menu = menuTop;
                    }

                    if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInToolbar")) && node.GetAttribute("DisplayInToolbar").Equals(IsDisplay))
                    {
                        // This toolbar popup receives the plain disable flag; only the menu-bar
                        // popup above uses LocalDisable.
                        barPopup = this.barTopCommand.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true) as CommandBarPopup;
                        barPopup.DescriptionText = Guid.NewGuid().ToString();

                        SetButtonStatus(node, barPopup, disable, false);

                        toolbar = barPopup;
                    }

                    // Children are built under whichever popups this node or an earlier sibling
                    // created.
                    if (node.GetSubMenuListCount() > 0)
                    {
                        this.CreateMenuAndToolbar(menu, toolbar, node.GetChildren(), disable);
                    }
                }
                else if (node.GetSubMenuListCount() > 0)
                {
                    // A level-2 node with children becomes a submenu and/or a toolbar popup. A
                    // parent node at another level adds no control, and its children reuse the
                    // current popups.
                    if (!string.IsNullOrEmpty(node.GetAttribute("MenuLevel")) && node.GetAttribute("MenuLevel").Equals(menuLevel_2))
                    {
                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInMenu")) && node.GetAttribute("DisplayInMenu").Equals(IsDisplay))
                        {
                            CommandBarPopup menuPopup = parentMenu.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true) as CommandBarPopup;
                            menuPopup.DescriptionText = Guid.NewGuid().ToString();

                            SetButtonStatus(node, menuPopup, disable, false);

                            menu = menuPopup;
                        }

                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInToolbar")) && node.GetAttribute("DisplayInToolbar").Equals(IsDisplay))
                        {
                            CommandBarPopup toolbarPopup = parentToolbar.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true) as CommandBarPopup;
                            toolbarPopup.DescriptionText = Guid.NewGuid().ToString();

                            SetButtonStatus(node, toolbarPopup, disable, false);

                            toolbar = toolbarPopup;
                        }

                        // Int32.Parse throws a FormatException if the attribute is not a number. A
                        // value of 1 or more also puts a popup directly on the bar and registers
                        // it for context switching.
                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInHotbutton")) && Int32.Parse(node.GetAttribute("DisplayInHotbutton")) >= 1)
                        {
                            barPopup = this.barTopCommand.Controls.Add(MsoControlType.msoControlPopup, Type.Missing, Type.Missing, Type.Missing, true) as CommandBarPopup;
                            barPopup.DescriptionText = Guid.NewGuid().ToString();

                            SetButtonStatus(node, barPopup, disable, true);

                            // The bar popup replaces any toolbar popup made just above as the
                            // parent for this node's children.
                            toolbar = barPopup;
                        }
                    }

                    this.CreateMenuAndToolbar(menu, toolbar, node.GetChildren(), disable);
                }
                else
                {
                    // The read-mail numbers order the inspector's From Email menu, as on the ribbon.
                    if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInMailInspector")) && Int32.Parse(node.GetAttribute("DisplayInMailInspector")) >= 1)
                    {
                        // Keyed by the configured number, so two nodes with the same number throw
                        // during the build.
                        ThisAddIn.ToolbarItemsTableForReadMail.Add(Int32.Parse(node.GetAttribute("DisplayInMailInspector")), node);
                    }

                    // Childless level-2 nodes become buttons in the menu and/or toolbar, and may
                    // be queued as hot buttons.
                    if (!string.IsNullOrEmpty(node.GetAttribute("MenuLevel")) && node.GetAttribute("MenuLevel").Equals(menuLevel_2))
                    {
                        // Option and About stay enabled in the menu when the add-in is disabled.
                        // Their toolbar buttons below get the plain disable flag.
                        bool LocalDisable = (node.GetAttribute("Name") == "Option" || node.GetAttribute("Name") == "About") ? false : disable;

                        //short cut button
                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInMenu")) && node.GetAttribute("DisplayInMenu").Equals(IsDisplay))
                        {
                            // Indexer assignment replaces the placeholder under "Name" + "M"
                            // without throwing, unlike the Add calls used elsewhere.
                            menuTable[node.GetAttribute("Name") + "M"] = (CommandBarButton)parentMenu.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
                            ((CommandBarButton)menuTable[node.GetAttribute("Name") + "M"]).DescriptionText = Guid.NewGuid().ToString();

                            SetButtonStatus(node, (CommandBarButton)menuTable[node.GetAttribute("Name") + "M"], LocalDisable, false);
                        }

                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInToolbar")) && node.GetAttribute("DisplayInToolbar").Equals(IsDisplay))
                        {
                            menuTable[node.GetAttribute("Name") + "T"] = (CommandBarButton)parentToolbar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
                            ((CommandBarButton)menuTable[node.GetAttribute("Name") + "T"]).DescriptionText = Guid.NewGuid().ToString();

                            SetButtonStatus(node, (CommandBarButton)menuTable[node.GetAttribute("Name") + "T"], disable, false);
                        }

                        // Hot buttons are only queued here by position; CreateHotToolbar creates
                        // them after the whole walk.
                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInHotbutton")) && Int32.Parse(node.GetAttribute("DisplayInHotbutton")) >= 1)
                        {
                            hotToolbarTable.Add(Int32.Parse(node.GetAttribute("DisplayInHotbutton")), node);
                        }
                    }
                    else if (!string.IsNullOrEmpty(node.GetAttribute("MenuLevel")) && node.GetAttribute("MenuLevel").Equals(menuLevel_3))
                    {
                        //short cut button
                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInMenu")) && node.GetAttribute("DisplayInMenu").Equals(IsDisplay))
                        {
                            // Level-3 buttons follow the same pattern but have no Option or About
                            // exception: every one uses the plain disable flag.
                            menuTable[node.GetAttribute("Name") + "M"] = (CommandBarButton)parentMenu.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
                            ((CommandBarButton)menuTable[node.GetAttribute("Name") + "M"]).DescriptionText = Guid.NewGuid().ToString();

                            SetButtonStatus(node, (CommandBarButton)menuTable[node.GetAttribute("Name") + "M"], disable, false);
                        }

                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInToolbar")) && node.GetAttribute("DisplayInToolbar").Equals(IsDisplay))
                        {
                            menuTable[node.GetAttribute("Name") + "T"] = (CommandBarButton)parentToolbar.Controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
                            ((CommandBarButton)menuTable[node.GetAttribute("Name") + "T"]).DescriptionText = Guid.NewGuid().ToString();

                            SetButtonStatus(node, (CommandBarButton)menuTable[node.GetAttribute("Name") + "T"], disable, false);
                        }

                        if (!string.IsNullOrEmpty(node.GetAttribute("DisplayInHotbutton")) && Int32.Parse(node.GetAttribute("DisplayInHotbutton")) >= 1)
                        {
                            hotToolbarTable.Add(Int32.Parse(node.GetAttribute("DisplayInHotbutton")), node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the Menu Configure from the config section.
        /// </summary>
        public IEnumerator GetMenuConfig()
        {
            // Returns an enumerator over the configured top-level Menu nodes. It returns null when
            // the section has no attributes, no Version, or no menus under it.
            IEnumerator menuList = null;

            XmlDomHelper xmlDomHelper = new XmlDomHelper(Utils.GetConfigSection("MS_Outlook_Extension"));

            DomNode MS_Outlook_Extensions = xmlDomHelper.ReadNode<DomNode>("/MS_Outlook_Extension");
            if (MS_Outlook_Extensions != null && MS_Outlook_Extensions.GetAttributes().Count > 0)
            {
                String version = MS_Outlook_Extensions.GetAttribute("Version");
                if (!string.IsNullOrEmpty(version))
                {
                    // The Version attribute names the element that holds the menus: a Version of
                    // "V2" reads "/MS_Outlook_Extension/V2/MenuList/Menu".
                    List<Menu> menuItems = xmlDomHelper.ReadNodes<Menu>("/MS_Outlook_Extension/" + version + "/MenuList/Menu");
                    if (menuItems != null && menuItems.Count > 0)
                    {
                        menuList = menuItems.GetEnumerator();
                    }
                }
            }
            else
            {
                // Only the missing or attribute-less section is logged; a missing version or empty
                // menu list returns null silently.
                _logger.ExtendLog("Config in local side has no MS_Outlook_Extension.");
            }

            return menuList;
        }

        /// <summary>
        /// create Menu hash table
        /// </summary>
        private void CreateMenuHashTable()
        {
            // Seeds the fresh menuTable with the button fields under name-plus-suffix keys: "M"
            // for menu, "T" for toolbar, "H" for hot buttons. Adding any of these keys twice
            // throws, so this runs once per build on a new table.
            this.menuTable.Add("HomeM", this.mnuHomeButton);
            this.menuTable.Add("AddAppointmentToATM", this.mnuAppButton);
            this.menuTable.Add("AddToDoToATM", this.mnuToDoButton);
            this.menuTable.Add("AddContactToATM", this.mnuContactButton);
            this.menuTable.Add("AddContactNoteToATM", this.mnuContactNoteButton);
            this.menuTable.Add("AddAccountNoteToATM", this.mnuAccountNoteButton);
            this.menuTable.Add("AddProjectTimeToATM", this.mnuEnterProjectTimeButton);
            this.menuTable.Add("AddProjectNoteToATM", this.mnuProjectNoteButton);
            this.menuTable.Add("AddTaskNoteToATM", this.mnuTaskNoteButton);
            this.menuTable.Add("AddTicketTimeToATM", this.mnuTicketTimeButton);
            this.menuTable.Add("AddServiceCallToATM", this.mnuServiceCallButton);
            this.menuTable.Add("AddTicketToATM", this.mnuTicketButton);
            this.menuTable.Add("AddTicketNoteToATM", this.mnuTicketNoteButton);
            this.menuTable.Add("GetContactM", this.mnuGetContactButton);
            this.menuTable.Add("GetCalendarM", this.mnuGetCalendarButton);
            this.menuTable.Add("SendContactM", this.mnuSendContactButton);
            this.menuTable.Add("SendCalendarM", this.mnuSendCalendarButton);
            this.menuTable.Add("OptionM", this.mnuOptionButton);
            this.menuTable.Add("AboutM", this.mnuAboutButton);
            this.menuTable.Add("HomeT", this.toolbarHomeButton);
            this.menuTable.Add("GetContactT", this.toolbarGetContactButton);
            this.menuTable.Add("GetCalendarT", this.toolbarGetCalendarButton);
            this.menuTable.Add("SendContactT", this.toolbarSendContactButton);
            this.menuTable.Add("SendCalendarT", this.toolbarSendCalendarButton);
            this.menuTable.Add("OptionT", this.toolbarOptionButton);
            this.menuTable.Add("AboutT", this.toolbarAboutButton);

            this.menuTable.Add("AddAppointmentToATT", this.toolbarAppButton);
            this.menuTable.Add("AddToDoToATT", this.toolbarToDoButton);
            this.menuTable.Add("AddContactToATT", this.toolbarContactButton);
            this.menuTable.Add("AddContactNoteToATT", this.toolbarContactNoteButton);
            this.menuTable.Add("AddAccountNoteToATT", this.toolbarAccountNoteButton);
            this.menuTable.Add("AddProjectTimeToATT", this.toolbarEnterProjectTimeButton);
            this.menuTable.Add("AddProjectNoteToATT", this.toolbarProjectNoteButton);
            this.menuTable.Add("AddTaskNoteToATT", this.toolbarTaskNoteButton);
            this.menuTable.Add("AddTicketTimeToATT", this.toolbarTicketTimeButton);
            this.menuTable.Add("AddServiceCallToATT", this.toolbarServiceCallButton);
            this.menuTable.Add("AddTicketToATT", this.toolbarTicketButton);
            this.menuTable.Add("AddTicketNoteToATT", this.toolbarTicketNoteButton);
            this.menuTable.Add("AddTicketFromEmailT", this.toolbarTicketEmailButton);
            this.menuTable.Add("AddProjectNoteFromEmailT", this.toolbarProjectNoteEmailButton);
            this.menuTable.Add("AddTicketNoteFromEmailT", this.toolbarTicketNoteEmailButton);
            this.menuTable.Add("AddTaskNoteFromEmailT", this.toolbarTaskNoteEmailButton);
            this.menuTable.Add("AddContactNoteFromEmailT", this.toolbarContactNoteEmailButton);
            this.menuTable.Add("AddAccountNoteFromEmailT", this.toolbarAccountNoteEmailButton);

            // The "H" keys are the same ones CreateHotToolbar assigns when it creates the quick
            // buttons.
            this.menuTable.Add("HomeH", this.hottoolbarHomeButton);
            this.menuTable.Add("AddAppointmentToATH", this.hottoolbarAppButton);
            this.menuTable.Add("AddToDoToATH", this.hottoolbarToDoButton);
            this.menuTable.Add("AddContactToATH", this.hottoolbarContactButton);
            this.menuTable.Add("AddServiceCallToATH", this.hottoolbarServiceCallButton);
            this.menuTable.Add("AddTicketFromEmailH", this.hottoolbarTicketFromEmailButton);
            this.menuTable.Add("AddAccountNoteFromEmailH", this.hottoolbarAccountNoteFromEmailButton);
        }

        #endregion private method
    }
}
