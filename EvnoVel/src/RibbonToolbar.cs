/*
 * Turns a menu configuration into lookup tables used by the ribbon. LoadMenuConfig reads the XML
 * section from Utils.GetConfigSection and selects the Menu nodes under the version named by the
 * root's Version attribute. It then sets each top-level item's Visible attribute from ConfigInfo
 * and UserInfo flags. LoadMenu clears the tables and walks the menu tree. Level-1 menus contribute
 * only their children. Every other menu is registered by Name, marked if it changes on context
 * switch, and added to ThisAddIn.ToolbarItemsTableForReadMail when it has a DisplayInMailInspector
 * position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

// ReSharper disable once CheckNamespace
namespace EvnoVel
{
  public class RibbonToolbar : IToolbar
  {
    private const string MenuLevel1 = "1";
    private static Logger _logger = new Logger(typeof(RibbonToolbar));
    /// <summary>
    /// Holds the menus whose DisplayChangedOnContextSwitch is "1", keyed by Name; SetMenuParameter
    /// fills it.
    /// </summary>
    private Hashtable _menuItemsWhichChangeOnContextSwitch = new Hashtable();
    /// <summary>
    /// Holds every menu that is not level 1, keyed by its Name attribute.
    /// </summary>
    private Hashtable _menuControlTable = new Hashtable();
    private IList<Menu> _menuList = new List<Menu>();

    public RibbonToolbar()
    {
    }

    public bool CanMenuItemChangeOnContextSwitch(string key)
    {
      return _menuItemsWhichChangeOnContextSwitch.ContainsKey(key);
    }

    // ReSharper disable once UnusedMember.Global
    public void LoadMenu(IList<Menu> menuItems)
    {
      // Uses the given list as it is and skips reading configuration, so visibility is not
      // recomputed.
      _menuList = menuItems;
      LoadMenu(false, false);
    }

    public bool LoadMenu()
    {
      return LoadMenu(true, false);
    }

    // ReSharper disable once UnusedParameter.Local
    public bool LoadMenu(bool reloadConfiguration, bool disable)
    {
      if (reloadConfiguration)
      {
        LoadMenuConfig();
      }

      _logger.ExtendLog("Create UI is processing.");

      // Returns false before touching any table, so the tables from the previous load stay in
      // place.
      if (Globals.ThisAddIn.Application.ActiveExplorer() == null)
      {
        _logger.ExtendLog("Application.ActiveExplorer is null.");
        return false;
      }

      _logger.ExtendLog("Application.ActiveExplorer :" + Globals.ThisAddIn.Application.ActiveExplorer().Caption);

      _menuControlTable = new Hashtable();
      _menuItemsWhichChangeOnContextSwitch = new Hashtable();
      // This static table is shared with Ribbon, which builds the read-mail menu from it, so it is
      // cleared together with the local tables.
      ThisAddIn.ToolbarItemsTableForReadMail = new Hashtable();

      BuildMenuParameter(_menuList.GetEnumerator(), disable);

      _logger.ExtendLog("Create UI is over.");

      return true;
    }

    public Menu MenuItem(string name)
    {
      foreach (Menu item in _menuControlTable.Values)
      {
        string itemName = item.GetAttribute("Name");
        if (!string.IsNullOrWhiteSpace(itemName) && itemName == name)
        {
          return item;
        }
      }
      return null;
    }

    private void LoadMenuConfig()
    {
      _menuList = new List<Menu>();

      XmlDomHelper domHelper = new XmlDomHelper(Utils.GetConfigSection("MS_Outlook_Extension"));
      var menuOutlookExtension = domHelper.ReadNode<DomNode>("/MS_Outlook_Extension");
      // Without a root element that carries attributes, or with an empty Version, _menuList stays
      // the empty list set above.
      if (menuOutlookExtension != null && menuOutlookExtension.GetAttributes().Count > 0)
      {
        string version = menuOutlookExtension.GetAttribute("Version");

        if (!string.IsNullOrEmpty(version))
        {
          // The Version value becomes a path step, e.g. Version="V2" selects
          // /MS_Outlook_Extension/V2/MenuList/Menu.
          _menuList = domHelper.ReadNodes<Menu>("/MS_Outlook_Extension/" + version + "/MenuList/Menu");
        }
      }
      else
      {
        _logger.ExtendLog("Config in local side has no MS_Outlook_Extension.");
      }

      SetMenuVisibility();
    }

    private void BuildMenuParameter(IEnumerator menuList, bool disable)
    {
      if (menuList == null)
      {
        _logger.ExtendLog("Menu list is null, building failed.");
        return;
      }

      while (menuList.MoveNext())
      {
        Menu menu = (Menu) menuList.Current;

        // A menu without MenuLevel is skipped together with all its children.
        if (string.IsNullOrEmpty(menu.GetAttribute("MenuLevel")))
        {
          continue;
        }

        // Level-1 menus act as containers: only their children get registered.
        if (menu.GetAttribute("MenuLevel").Equals(MenuLevel1))
        {
          if (menu.GetSubMenuListCount() > 0)
          {
            BuildMenuParameter(menu.GetChildren(), disable);
          }
        }
        else
        {
          SetMenuParameter(menu, disable);

          if (menu.GetSubMenuListCount() > 0)
          {
            BuildMenuParameter(menu.GetChildren(), disable);
          }
        }
      }
    }

    private void SetMenuParameter(Menu menu, bool disable)
    {
      string key = menu.GetAttribute("Name");
      string strUrl = menu.GetAttribute("ConnectUrl");
      string ischange = menu.GetAttribute("DisplayChangedOnContextSwitch");
      string displayInMailInspector = menu.GetAttribute("DisplayInMailInspector");
      if (!string.IsNullOrEmpty(strUrl))
      {
        // A ConnectUrl that is a key of Constant.MenuLinkTable is replaced by the mapped value,
        // which changes the Menu object itself.
        if (Constant.MenuLinkTable.Contains(strUrl))
        {
          menu.SetAttribute("ConnectUrl", Constant.MenuLinkTable[strUrl].ToString());
        }
      }
      if (!string.IsNullOrEmpty(ischange) && ischange.Equals("1"))
      {
        _menuItemsWhichChangeOnContextSwitch.Add(key, menu);
      }

      // Add throws ArgumentException on a duplicate Name, which ends the rest of the walk.
      _menuControlTable.Add(key, menu);

      // int.Parse throws on a non-numeric value. A value of 0 or below keeps the menu out of the
      // read-mail menu, and two menus with the same position make Add throw.
      if (!string.IsNullOrEmpty(displayInMailInspector) && int.Parse(displayInMailInspector) >= 1)
      {
        ThisAddIn.ToolbarItemsTableForReadMail.Add(int.Parse(displayInMailInspector), menu);
      }
    }

    private void SetMenuVisibility()
    {
      // Only items in the top-level list are examined, not their children. The three checks run in
      // order, so for an item flagged for more than one, the later check decides Visible.
      foreach (Menu item in _menuList)
      {
        if (!string.IsNullOrEmpty(item.GetAttribute("VisibleForContact")) && item.GetAttribute("VisibleForContact").Equals(Constant.IsVisible))
        {
          if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh").Equals(Constant.IsDisable))
          {
            item.SetAttribute("Visible", Constant.IsInvisible);
          }
          else
          {
            item.SetAttribute("Visible", Constant.IsVisible);
          }
        }

        if (!string.IsNullOrEmpty(item.GetAttribute("VisibleForCalendar")) && item.GetAttribute("VisibleForCalendar").Equals(Constant.IsVisible))
        {
          if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) && WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsDisable))
          {
            item.SetAttribute("Visible", Constant.IsInvisible);
          }
          else
          {
            item.SetAttribute("Visible", Constant.IsVisible);
          }
        }

        if (!string.IsNullOrEmpty(item.GetAttribute("VisibleForServiceCall")) && item.GetAttribute("VisibleForServiceCall").Equals(Constant.IsVisible))
        {
          // Service-call items are visible only when both module flags equal "Y"; a missing flag
          // or any other value hides them.
          if (!string.IsNullOrEmpty(WELLERIOManager.UserInfo.GetAttribute("blnSDModuleEnabled")) && WELLERIOManager.UserInfo.GetAttribute("blnSDModuleEnabled").Equals("Y") && !string.IsNullOrEmpty(WELLERIOManager.UserInfo.GetAttribute("blnTechSchedEnabled")) && WELLERIOManager.UserInfo.GetAttribute("blnTechSchedEnabled").Equals("Y"))
          {
            item.SetAttribute("Visible", Constant.IsVisible);
          }
          else
          {
            item.SetAttribute("Visible", Constant.IsInvisible);
          }
        }
      }
    }
  }
}
