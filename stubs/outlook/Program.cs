// Stand-in: Outlook's windows, for the Outlook host of AddInHost.cs. The explorer shows the
// folders (a switch raises FolderSwitch), the folder's items (the selection is the Explorer's
// Selection; a double-click opens an item), the add-in's ribbon (Outlook 2010 and later) or the
// command bars it made (Outlook 2007), and New Mail; inspectors show an item with the read or
// compose ribbon. Closing the explorer (Exit) quits (Quit, the add-in's shutdown, the store saved).
// Start: mono OutlookHost.exe [STOREFILE [VERSION]] (defaults: store.xml beside it, 16.0).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            AddInHost host = new AddInHost(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "store.xml"), args.Length > 1 ? args[1] : "16.0");
            host.Start();
            Application.Run(new ExplorerForm(host));
        }

        /// <summary>
        /// Runs a click: an exception is written out, as Office shows none.
        /// </summary>
        internal static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }
    }

    public class ExplorerForm : Form
    {
        private readonly AddInHost host;
        private readonly Outlook.Explorer explorer;
        private readonly List<Outlook.MAPIFolder> folders;
        private readonly ListBox folderList = new ListBox { Dock = DockStyle.Left, Width = 150 };
        private readonly ListView itemList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        private readonly RibbonPanel bar;

        public ExplorerForm(AddInHost host)
        {
            this.host = host;
            explorer = host.Application.ActiveExplorer();
            folders = Enum.GetValues(typeof(Outlook.OlDefaultFolders)).Cast<Outlook.OlDefaultFolders>().Select(f => host.Application.Session.GetDefaultFolder(f)).ToList();
            bar = new RibbonPanel(host, AddInHost.Explorer);
            Button newMail = new Button { Text = "New Mail", AutoSize = true };
            newMail.Click += (s, e) => ((Outlook.MailItem)host.Application.CreateItem(Outlook.OlItemType.olMailItem)).Display();
            Button exit = new Button { Text = "Exit", AutoSize = true };
            exit.Click += (s, e) => Close();
            bar.Before.AddRange(new[] { newMail, exit });
            Size = new Size(1000, 600);
            itemList.Columns.Add("Item", 400);
            itemList.Columns.Add("", 300);
            folderList.Items.AddRange(folders.Select(f => f.Name).ToArray());
            Controls.AddRange(new Control[] { itemList, folderList, bar });

            folderList.SelectedIndexChanged += (s, e) => Program.Run(() => explorer.CurrentFolder = folders[folderList.SelectedIndex]);
            folderList.Click += (s, e) => FillItems();
            itemList.SelectedIndexChanged += (s, e) => Select();
            itemList.DoubleClick += (s, e) => Program.Run(() => ((Outlook.OutlookItem)itemList.SelectedItems[0].Tag).Display());
            explorer.FolderSwitch += Refill;
            host.Invalidated += () => { if (IsHandleCreated) BeginInvoke((Action)bar.Fill); };
            host.Application.Inspectors.NewInspector += i => BeginInvoke((Action)(() => new InspectorForm(host, i).Show()));
            Activated += (s, e) => { if (bar.IsCommandBars) bar.Fill(); };
            Load += (s, e) => Refill();
            FormClosed += (s, e) => host.Quit();
        }

        private void Refill()
        {
            folderList.SelectedIndex = folders.IndexOf(explorer.CurrentFolder);
            Text = explorer.Caption;
            FillItems();
            bar.Fill();
        }

        private void FillItems()
        {
            itemList.Items.Clear();
            foreach (object item in explorer.CurrentFolder.Items)
            {
                itemList.Items.Add(new ListViewItem(Describe(item)) { Tag = item });
            }

            Select();
        }

        private new void Select()
        {
            explorer.ClearSelection();
            foreach (ListViewItem row in itemList.SelectedItems)
            {
                explorer.AddToSelection(row.Tag);
            }
        }

        private static string[] Describe(object item)
        {
            Outlook.MailItem mail = item as Outlook.MailItem;
            Outlook.ContactItem contact = item as Outlook.ContactItem;
            Outlook.AppointmentItem appointment = item as Outlook.AppointmentItem;
            if (mail != null)
            {
                return new[] { mail.Subject, mail.Sent ? mail.SenderName + " <" + mail.SenderEmailAddress + ">" : "To: " + mail.To };
            }

            return contact != null ? new[] { contact.FullName, contact.Email1Address } : new[] { appointment.Subject, appointment.Start + (appointment.IsRecurring ? " (recurring)" : string.Empty) };
        }
    }

    public class InspectorForm : Form
    {
        private readonly Outlook.Inspector inspector;
        private readonly TextBox[] fields;

        public InspectorForm(AddInHost host, Outlook.Inspector inspector)
        {
            this.inspector = inspector;
            Outlook.MailItem mail = inspector.CurrentItem as Outlook.MailItem;
            bool compose = mail != null && !mail.Sent;
            // A contact or appointment window gets no ribbon id here, so the add-in is never asked
            // for its ribbon there and shows no controls; Outlook requests a ribbon for those
            // inspectors too, under their own ribbon ids.
            RibbonPanel bar = new RibbonPanel(host, mail == null ? null : compose ? AddInHost.Compose : AddInHost.Read);
            Button close = new Button { Text = "Close", AutoSize = true };
            close.Click += (s, e) => Close();
            bar.Before.Add(close);
            Size = new Size(700, 500);
            Text = ((Outlook.OutlookItem)inspector.CurrentItem).Subject;
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            string[] names = compose ? new[] { "To", "CC", "BCC", "Subject", "Body" } : new[] { "Text" };
            fields = names.Select(n => new TextBox { Name = n, Dock = DockStyle.Fill, ReadOnly = !compose, Multiline = n == "Body" || n == "Text", ScrollBars = ScrollBars.Vertical }).ToArray();
            foreach (TextBox field in fields)
            {
                table.Controls.Add(new Label { Text = field.Name, AutoSize = true });
                table.Controls.Add(field);
                table.RowStyles.Add(new RowStyle(field.Multiline ? SizeType.Percent : SizeType.AutoSize, 100));
                field.Text = compose ? (string)typeof(Outlook.MailItem).GetProperty(field.Name).GetValue(mail, null) : Describe(inspector.CurrentItem);
            }

            Controls.AddRange(new Control[] { table, bar });
            bar.BeforeAction = () => Store(mail);
            bar.AfterAction = () =>
            {
                if (!host.Application.Inspectors.Cast<Outlook.Inspector>().Contains(inspector))
                {
                    Close();
                }
            };
            host.Invalidated += () => { if (IsHandleCreated) BeginInvoke((Action)bar.Fill); };
            bar.Fill();
            Activated += (s, e) => inspector.Activate();
            // Closing the window discards the item without asking; Outlook asks whether to save
            // the changes of an edited message.
            FormClosed += (s, e) => { if (host.Application.Inspectors.Cast<Outlook.Inspector>().Contains(inspector)) inspector.Close(Outlook.OlInspectorClose.olDiscard); };
        }

        /// <summary>
        /// Puts a compose window's fields into the mail, as Outlook does before the add-in reads it.
        /// </summary>
        private void Store(Outlook.MailItem mail)
        {
            foreach (TextBox field in fields.Where(f => !f.ReadOnly))
            {
                typeof(Outlook.MailItem).GetProperty(field.Name).SetValue(mail, field.Text, null);
            }
        }

        private static string Describe(object item)
        {
            Outlook.MailItem mail = item as Outlook.MailItem;
            IEnumerable<string> lines = ((Outlook.OutlookItem)item).ItemProperties.Cast<Outlook.ItemProperty>().Where(p => p.Name != "Body" && !string.IsNullOrEmpty(Convert.ToString(p.Value))).Select(p => p.Name + ": " + p.Value);
            if (mail != null)
            {
                lines = lines.Concat(mail.Attachments.Cast<Outlook.Attachment>().Select(a => "Attachment: " + a.FileName));
            }

            return string.Join("\r\n", lines) + "\r\n\r\n" + ((Outlook.OutlookItem)item).Body;
        }
    }

    /// <summary>
    /// A window's add-in controls: the groups and controls of a ribbon the getVisible callbacks
    /// show, or on Outlook 2007 the explorer's visible command bars, each as a strip of its
    /// buttons and popups (drop-downs).
    /// </summary>
    public class RibbonPanel : FlowLayoutPanel
    {
        private readonly AddInHost host;
        private readonly string ribbonId;

        public RibbonPanel(AddInHost host, string ribbonId)
        {
            this.host = host;
            this.ribbonId = ribbonId;
            Dock = DockStyle.Top;
            AutoSize = true;
            BeforeAction = AfterAction = () => { };
        }

        public List<Control> Before = new List<Control>();

        /// <summary>
        /// Outlook 2007's explorer: the command bars, which the window shows as they are now.
        /// </summary>
        public bool IsCommandBars { get { return ribbonId == AddInHost.Explorer && host.CustomUI(ribbonId) == null; } }

        public Action BeforeAction;

        public Action AfterAction;

        public void Fill()
        {
            SuspendLayout();
            Controls.Clear();
            Controls.AddRange(Before.ToArray());
            XElement ui = ribbonId == null ? null : host.CustomUI(ribbonId);
            if (ui != null)
            {
                // Every group of every tab is laid out together in one strip, and a tab's own
                // getVisible or visible attribute is never asked; Office shows one tab at a time
                // and hides all the groups of a hidden tab.
                foreach (XElement group in ui.Descendants().Where(e => e.Name.LocalName == "group" && host.IsVisible(e)))
                {
                    Controls.Add(new Label { Text = (string)group.Attribute("label") + ":", AutoSize = true, Margin = new Padding(10, 10, 0, 0) });
                    foreach (XElement control in group.Elements().Where(host.IsVisible))
                    {
                        Controls.Add(Button(control));
                    }
                }
            }
            else if (IsCommandBars)
            {
                foreach (CommandBar commandBar in host.Application.ActiveExplorer().CommandBars)
                {
                    MenuStrip strip = new MenuStrip { Dock = DockStyle.None, AutoSize = true };
                    strip.Items.AddRange(Items(commandBar.Controls));
                    if (commandBar.Visible && strip.Items.Count > 0)
                    {
                        Controls.Add(strip);
                    }
                }
            }

            ResumeLayout();
        }

        private Button Button(XElement control)
        {
            // The label comes only from the label attribute and the button is always enabled:
            // getLabel, getEnabled, the enabled attribute and callbacks such as getScreentip are
            // not used here, while Office calls them and disables or relabels the control.
            Button button = new Button { Text = (string)control.Attribute("label"), AutoSize = true, Image = host.GetImage(control), TextImageRelation = TextImageRelation.ImageAboveText };
            button.Click += (s, e) =>
            {
                if (control.Name.LocalName == "button")
                {
                    Act(() => host.Press(control));
                }
                else
                {
                    ContextMenuStrip menu = new ContextMenuStrip();
                    XElement content = control.Name.LocalName == "dynamicMenu" ? host.GetContent(control) : control;
                    foreach (XElement item in content.Elements().Where(host.IsVisible))
                    {
                        menu.Items.Add((string)item.Attribute("label"), null, (s2, e2) => Act(() => host.Press(item)));
                    }

                    menu.Show(button, 0, button.Height);
                }
            };
            return button;
        }

        private ToolStripItem[] Items(CommandBarControls controls)
        {
            List<ToolStripItem> items = new List<ToolStripItem>();
            foreach (CommandBarControl control in controls.Cast<CommandBarControl>().Where(c => c.Visible))
            {
                ToolStripMenuItem item = new ToolStripMenuItem(control.Caption) { Enabled = control.Enabled, ToolTipText = control.TooltipText };
                CommandBarPopup popup = control as CommandBarPopup;
                if (popup != null)
                {
                    item.DropDownItems.AddRange(Items(popup.Controls));
                }
                else
                {
                    item.Click += (s, e) => Act(((CommandBarButton)control).Execute);
                }

                if (control.BeginGroup && items.Count > 0)
                {
                    items.Add(new ToolStripSeparator());
                }

                items.Add(item);
            }

            return items.ToArray();
        }

        private void Act(Action action)
        {
            Program.Run(() => { BeforeAction(); action(); });
            AfterAction();
            if (IsCommandBars && !IsDisposed)
            {
                Fill();
            }
        }
    }
}
