/*
 * Supplies Outlook's ribbon with its XML and callbacks. GetCustomUI returns an embedded XML
 * resource for each ribbon type, and OnRibbonLoad keeps the IRibbonUI so that Reload can
 * invalidate it. Image, visibility and action callbacks map control ids or tags to icons and to
 * ThisAddIn. The compose button sends the open mail and then posts its sender, subject, body and
 * recipients through NorroRoHelper. The dynamic read-mail menu is built from
 * ThisAddIn.ToolbarItemsTableForReadMail, and the Menu objects behind its buttons are kept so
 * ActionsOnEmail can find them by control id.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web;
using System.Windows.Forms;
using EvnoVel.Properties;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Image = System.Drawing.Image;
using MessageBox = System.Windows.Forms.MessageBox;
using Object = System.Object;

// ReSharper disable once CheckNamespace
namespace EvnoVel
{
  [System.Runtime.InteropServices.ComVisible(true)]
  public class Ribbon : IRibbonExtensibility
  {
    private static Logger logger = new Logger(typeof(Ribbon));
    /// <summary>
    /// Maps a button id, which is the menu's Name attribute, to its Menu; it is rebuilt each time
    /// the dynamic menu content is requested.
    /// </summary>
    private Hashtable createFromEmailList = new Hashtable();

    public Ribbon()
    {
      Console.WriteLine("new");
    }

    public IRibbonUI RibbonUi { get; private set; }

    public string GetCustomUI(string ribbonID)
    {
      switch (ribbonID)
      {
        case "Microsoft.Outlook.Mail.Compose":
          return GetResourceText("EvnoVel.RibbonCompose.xml");
        case "Microsoft.Outlook.Mail.Read":
          return GetResourceText("EvnoVel.RibbonRead.xml");
        case "Microsoft.Outlook.Explorer":
          // The explorer tab is not offered on Outlook 2007; the break then leads to the empty
          // string, which adds no custom UI.
          if (!Globals.ThisAddIn.IsOutlook2007)
          {
            return GetResourceText("EvnoVel.RibbonTab.xml");
          }
          break;
        default:
          return string.Empty;
      }

      return string.Empty;
    }

    public void OnRibbonLoad(IRibbonUI ribbon)
    {
      RibbonUi = ribbon;
    }

    public void Reload()
    {
      if (RibbonUi != null)
      {
        // Invalidate makes Outlook call the get callbacks for every control again.
        RibbonUi.Invalidate();
      }
    }

    public void OnComposeSendToNorroro(IRibbonControl control)
    {
      MailItem olMail = Globals.ThisAddIn.Application.ActiveInspector().CurrentItem as MailItem;
      // Runs only when the mail has at least one To, CC or BCC recipient; otherwise the click does
      // nothing.
      if (!string.IsNullOrWhiteSpace(olMail.To) || !string.IsNullOrWhiteSpace(olMail.CC) || !string.IsNullOrWhiteSpace(olMail.BCC))
      {
        // The item is saved before OlMail reads its attributes.
        olMail.Save();
        OlMail om = new OlMail(olMail);
        string sender = olMail.Session.CurrentUser.Name;
        string body = om.GetAttribute("Body");
        string subject = om.GetAttribute("Subject");
        string receivedTime = System.DateTime.Now.ToString("s");
        string addresses = om.GetAttribute("ReceivedName");

        // When OlMail reports that the mail cannot be sent, the ReceivedName text is shown as a
        // warning and nothing is sent or posted.
        if (!om.CanEmail)
        {
          Utils.ShowMessage(addresses, EvnoVel.IconType.Icon_Warning);
          return;
        }

        om.Send();

        // remove "&nbsp;" in body. If body is empty, use space.
        string rep = body.Replace("\r\n\u00A0", "\r\n").Trim();

        if (rep == null || rep.Length == 0)
        {
          rep = " ";
        }

        // Two parameter sets go out together: emailParam with e-prefixed keys, and noteParam for a
        // note whose Received value is the send time in sortable "s" format (yyyy-MM-ddTHH:mm:ss),
        // not the mail's own time.
        Hashtable emailParam = new Hashtable();
        emailParam.Add("eSender", sender);
        emailParam.Add("eSubject", subject);
        emailParam.Add("eBody", rep);
        emailParam.Add("eAddresses", addresses);

        Hashtable noteParam = new Hashtable();
        noteParam.Add("Sender", sender);
        noteParam.Add("Subject", subject);
        noteParam.Add("Body", rep);
        noteParam.Add("Received", receivedTime);
        noteParam.Add("OLLoopProcess", "TRUE");
        noteParam.Add("Type", "3");
        noteParam.Add("fromPage", "EXTOL");

        NorroRoHelper atHelper = new NorroRoHelper();
        atHelper.SendToNorroro(Constant.SendToNorroroUrlStr, Constant.AddContactNoteUrlStr, emailParam, noteParam);
      }
    }

    public string CallbackGetRibbonContent(IRibbonControl control)
    {
      string buttonContent = "";
      string menuContent =
        "<menu xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\">";
      createFromEmailList = new Hashtable();
      // The table's keys are the integer DisplayInMailInspector positions; this loop reads them as
      // 1..Count, so buttons appear in that order and the keys are expected to run without gaps.
      for (int i = 1; i <= ThisAddIn.ToolbarItemsTableForReadMail.Count; i++)
      {
        Menu item = (Menu)ThisAddIn.ToolbarItemsTableForReadMail[i];
        // Name and Caption are attribute-encoded so quotes or ampersands cannot break the XML;
        // every button routes to ActionsOnEmail.
        buttonContent += "<button id= \"" + HttpUtility.HtmlAttributeEncode(item.GetAttribute("Name")) + "\"  onAction=\"" +
                         "ActionsOnEmail" + "\" label =\"" + HttpUtility.HtmlAttributeEncode(item.GetAttribute("Caption")) + " From Email\" />";
        // Hashtable.Add throws ArgumentException if two menus share a Name.
        createFromEmailList.Add(item.GetAttribute("Name"), item);
      }
      menuContent += buttonContent + " </menu>";
      return menuContent;
    }

    public void ActionsOnEmail(IRibbonControl control)
    {
      // Clicks whose id is not in the table built by the last CallbackGetRibbonContent call are
      // ignored.
      if (createFromEmailList == null || createFromEmailList.Count <= 0 || !createFromEmailList.Contains(control.Id))
      {
        return;
      }

      Menu item = (Menu)createFromEmailList[control.Id];
      OlMail om = OutlookHelper.GetCurrentMail();

      Globals.ThisAddIn.Navigate(item, om);
    }

    public Bitmap OnLoadImage(string imageFile)
    {
      return new Bitmap(Resources.ICO_MSOutlook_Home_32);
    }

    public Bitmap OnGetImage(IRibbonControl control)
    {
      // Each call wraps the resource image in a new Bitmap; ids not listed here get null, which
      // means no image.
      switch (control.Id)
      {
        case "HomeButton": return new Bitmap(Resources.ICO_MSOutlook_Home_32);
        case "OptionsButton": return new Bitmap(Resources.ICO_MSOutlook_Options_32);
        case "AboutButton": return new Bitmap(Resources.ICO_MSOutlook_About_32);
        case "NorroroMoreMenu": return new Bitmap(Resources.ICO_MSOutlook_More_32);
        case "CreateTicketButton": return new Bitmap(Resources.ICO_MSOutlook_TicketEmail_32);
        case "CreateAccountNoteButton": return new Bitmap(Resources.ICO_MSOutlook_AcctNoteEmail_32);
        case "CreateContactNoteButton": return new Bitmap(Resources.ICO_MSOutlook_ConNoteEmail_32);
        case "CreateMoreMenu": return new Bitmap(Resources.ICO_MSOutlook_MoreEmail_32);
        case "AddTicketButton": return new Bitmap(Resources.ICO_MSOutlook_Ticket_32);
        case "AddAccountNoteButton": return new Bitmap(Resources.ICO_MSOutlook_AcctNote_32);
        case "AddContactNoteButton": return new Bitmap(Resources.ICO_MSOutlook_ConNote_32);
        case "AddMoreMenu": return new Bitmap(Resources.ICO_MSOutlook_More_32);
      }

      return null;
    }

    public void OnAction(IRibbonControl control)
    {
      Globals.ThisAddIn.OnAction(control.Tag);
    }

    public bool OnGetVisible(IRibbonControl control)
    {
      return Globals.ThisAddIn.OnGetVisible(control.Tag);
    }

    private static string GetResourceText(string resourceName)
    {
      Assembly asm = Assembly.GetExecutingAssembly();
      string[] resourceNames = asm.GetManifestResourceNames();
      for (int i = 0; i < resourceNames.Length; ++i)
      {
        // Resource names are matched without regard to case against full manifest names such as
        // "EvnoVel.RibbonRead.xml"; null is returned when none matches.
        if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
        {
          using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
          {
            if (resourceReader != null)
            {
              return resourceReader.ReadToEnd();
            }
          }
        }
      }

      return null;
    }
  }
}
