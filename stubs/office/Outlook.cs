// Stand-in: Outlook's object model (namespace Microsoft.Office.Interop.Outlook, the Outlook interop
// assembly) for the add-in, over the XML item store of ItemStore.cs. This file holds the application,
// session, folders, item collections, explorer and inspectors; OutlookItems.cs holds the items.
// Only the members the add-in calls, plus what a host needs: new Application(storeFile, version),
// Application.Save(), Application.Quit(), Explorer.CurrentFolder (settable, raises FolderSwitch),
// Explorer.AddToSelection/ClearSelection, Inspectors.Add/NewInspector and Inspector.Close.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olPostItem = 6 }

    public enum OlDefaultFolders { olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9, olFolderContacts = 10, olFolderDrafts = 16 }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

    public delegate void ApplicationEvents_11_QuitEventHandler();

    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
    }

    public interface _Application
    {
        string Version { get; }
        NameSpace Session { get; }
        object CreateItem(OlItemType ItemType);
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
    }

    public interface _NameSpace
    {
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
        object GetItemFromID(string EntryIDItem, object EntryIDStore);
    }

    /// <summary>
    /// Outlook itself, over one item store file. Quit raises the Quit event (through
    /// ApplicationEvents_11_Event, as in Outlook, where Quit is both a method and an event).
    /// </summary>
    public class Application : _Application, ApplicationEvents_11_Event
    {
        private Explorer explorer;
        private ApplicationEvents_11_QuitEventHandler quit;

        /// <param name="storeFile">the store's XML file; created on the first save when missing</param>
        /// <param name="version">Outlook's version, e.g. "12.0.0.6562" (2007) or "14.0.0.7015" (2010)</param>
        public Application(string storeFile, string version)
        {
            Version = version;
            Store = new ItemStore(this, storeFile);
            Session = new NameSpace(this);
            Inspectors = new Inspectors(this);
            explorer = new Explorer(this, Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
        }

        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit
        {
            add { quit += value; }
            remove { quit -= value; }
        }

        internal ItemStore Store { get; private set; }

        public string Version { get; private set; }

        public NameSpace Session { get; private set; }

        public Inspectors Inspectors { get; private set; }

        public NameSpace GetNamespace(string Type)
        {
            if (Type != "MAPI")
            {
                throw new COMException("Only the MAPI namespace is supported.");
            }

            return Session;
        }

        public Explorer ActiveExplorer()
        {
            return explorer;
        }

        public Inspector ActiveInspector()
        {
            return Inspectors.Count == 0 ? null : Inspectors[Inspectors.Count];
        }

        /// <summary>
        /// A new, unsaved item; its first Save puts it in the default folder of its kind (mail in Drafts).
        /// </summary>
        public object CreateItem(OlItemType ItemType)
        {
            switch (ItemType)
            {
                case OlItemType.olMailItem:
                    return new MailItem(this);
                case OlItemType.olContactItem:
                    return new ContactItem(this);
                case OlItemType.olAppointmentItem:
                    // Outlook starts a new appointment at the next half hour, for 30 minutes.
                    DateTime now = DateTime.Now;
                    DateTime start = now.Date.AddMinutes((now.Hour * 60 + now.Minute) / 30 * 30 + 30);
                    return new AppointmentItem(this) { Start = start, End = start.AddMinutes(30), Organizer = Session.CurrentUser.Name };
                default:
                    throw new COMException("The item store holds no items of type " + ItemType + ".");
            }
        }

        /// <summary>
        /// Writes the item store file.
        /// </summary>
        public void Save()
        {
            Store.Save();
        }

        /// <summary>
        /// Raises Quit, then closes the explorer and the inspectors.
        /// </summary>
        public void Quit()
        {
            if (quit != null)
            {
                quit();
            }

            explorer = null;
            Inspectors.List.Clear();
        }
    }

    public class NameSpace : _NameSpace
    {
        private readonly Application app;

        internal NameSpace(Application app)
        {
            this.app = app;
        }

        /// <summary>
        /// The store's user (the Store element's UserName and UserAddress).
        /// </summary>
        public Recipient CurrentUser
        {
            get { return new Recipient(app, app.Store.UserName, OlMailRecipientType.olOriginator, app.Store.UserAddress); }
        }

        public bool Offline { get { return app.Store.Offline; } }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return app.Store.Folders[FolderType];
        }

        /// <summary>
        /// A fresh object for the stored item with that EntryID; it fails, as in Outlook, when the
        /// item or the store is not there.
        /// </summary>
        public object GetItemFromID(string EntryIDItem, object EntryIDStore)
        {
            if (EntryIDStore is string && (string)EntryIDStore != app.Store.StoreID)
            {
                throw new COMException("The store " + EntryIDStore + " is not open.");
            }

            XElement record = string.IsNullOrEmpty(EntryIDItem) ? null : app.Store.Find(EntryIDItem);
            if (record == null)
            {
                throw new COMException("The item " + EntryIDItem + " could not be found. It may have been moved or deleted.");
            }

            return app.Store.Read(record, app.Store.FolderOf(record));
        }

        public Recipient CreateRecipient(string RecipientName)
        {
            return new Recipient(app, RecipientName, OlMailRecipientType.olTo);
        }
    }

    public class MAPIFolder
    {
        private readonly Application app;

        internal MAPIFolder(Application app, XElement element, OlItemType defaultItemType)
        {
            this.app = app;
            Element = element;
            DefaultItemType = defaultItemType;
        }

        internal XElement Element { get; private set; }

        /// <summary>
        /// Grows whenever an item enters or leaves the folder, so that Items views rebuild.
        /// </summary>
        internal int Version { get; set; }

        public string Name { get { return (string)Element.Attribute("Name"); } }

        public OlItemType DefaultItemType { get; private set; }

        public string StoreID { get { return app.Store.StoreID; } }

        /// <summary>
        /// A new view of all the folder's items, in stored order.
        /// </summary>
        public Items Items { get { return new Items(this, new List<Match>()); } }

        internal List<OutlookItem> Read()
        {
            lock (app.Store)
            {
                return Element.Elements().Select(e => app.Store.Read(e, this)).ToList();
            }
        }
    }

    /// <summary>
    /// A view of a folder's items: a filter made by Restrict, a sort order, and with
    /// IncludeRecurrences the occurrences of recurring appointments in place of their series. It is
    /// built on first use and again after items enter or leave the folder.
    /// </summary>
    public class Items : IEnumerable
    {
        private static readonly Regex Clause = new Regex(@"\[(?<name>[^\]]+)\]\s*(?<op><>|<=|>=|=|<|>)\s*(?:'(?<value>[^']*)'|""(?<value>[^""]*)""|(?<value>[^\s]+))");

        private readonly MAPIFolder folder;
        private readonly List<Match> filter;
        private string sortBy;
        private bool descending;
        private bool includeRecurrences;
        private List<object> list;
        private int version;

        internal Items(MAPIFolder folder, List<Match> filter)
        {
            this.folder = folder;
            this.filter = filter;
        }

        public int Count { get { return View.Count; } }

        /// <summary>
        /// 1-based, as in Outlook.
        /// </summary>
        public object this[object Index] { get { return View[Convert.ToInt32(Index) - 1]; } }

        public bool IncludeRecurrences
        {
            get { return includeRecurrences; }
            set { includeRecurrences = value; list = null; }
        }

        public IEnumerator GetEnumerator()
        {
            return View.GetEnumerator();
        }

        /// <param name="Property">a property name in brackets, e.g. "[Start]"</param>
        public void Sort(string Property, object Descending)
        {
            sortBy = Property.Trim().TrimStart('[').TrimEnd(']');
            descending = Descending is bool && (bool)Descending;
            list = null;
        }

        /// <summary>
        /// The items of this view that meet every clause of a filter such as
        /// "[End]>='1/2/2024 8:00 AM' AND [Start]&lt;='2/1/2024 5:00 PM'" (clauses joined by AND;
        /// dates in the current culture's format, as Outlook reads them).
        /// </summary>
        public Items Restrict(string Filter)
        {
            List<Match> clauses = Clause.Matches(Filter).Cast<Match>().ToList();
            if (clauses.Count == 0 || !Regex.IsMatch(Clause.Replace(Filter, string.Empty), @"^(\s*AND\s*)*$", RegexOptions.IgnoreCase))
            {
                throw new COMException("Cannot parse condition. Error at \"" + Filter + "\".");
            }

            return new Items(folder, filter.Concat(clauses).ToList()) { sortBy = sortBy, descending = descending, includeRecurrences = includeRecurrences };
        }

        private List<object> View
        {
            get
            {
                if (list == null || version != folder.Version)
                {
                    version = folder.Version;
                    list = Build();
                }

                return list;
            }
        }

        private List<object> Build()
        {
            // Occurrences are only needed up to the filter's latest start, if it has one.
            DateTime until = filter.Where(c => c.Groups["name"].Value == "Start" && c.Groups["op"].Value.StartsWith("<"))
                .Select(c => DateTime.Parse(c.Groups["value"].Value, CultureInfo.CurrentCulture)).DefaultIfEmpty(DateTime.MaxValue).Min();
            List<OutlookItem> items = new List<OutlookItem>();
            foreach (OutlookItem item in folder.Read())
            {
                AppointmentItem series = item as AppointmentItem;
                if (includeRecurrences && series != null && series.IsRecurring)
                {
                    items.AddRange(series.Occurrences(until));
                }
                else
                {
                    items.Add(item);
                }
            }

            IEnumerable<OutlookItem> result = items.Where(i => filter.All(c => Test(c, i)));
            if (sortBy != null)
            {
                result = descending ? result.OrderByDescending(i => Value(i, sortBy)) : result.OrderBy(i => Value(i, sortBy));
            }

            return result.Cast<object>().ToList();
        }

        private static object Value(OutlookItem item, string name)
        {
            ItemProperty property = item.ItemProperties[name];
            return property == null ? null : property.Value;
        }

        private static bool Test(Match clause, OutlookItem item)
        {
            object value = Value(item, clause.Groups["name"].Value);
            string literal = clause.Groups["value"].Value;
            double number;
            double other;
            int compare;
            if (value == null)
            {
                return false;
            }
            else if (value is DateTime)
            {
                compare = ((DateTime)value).CompareTo(DateTime.Parse(literal, CultureInfo.CurrentCulture));
            }
            else if (double.TryParse(ItemStore.Text(value), NumberStyles.Any, CultureInfo.InvariantCulture, out number) && double.TryParse(literal, NumberStyles.Any, CultureInfo.CurrentCulture, out other))
            {
                compare = number.CompareTo(other);
            }
            else
            {
                compare = string.Compare(ItemStore.Text(value), literal, StringComparison.OrdinalIgnoreCase);
            }

            switch (clause.Groups["op"].Value)
            {
                case "=": return compare == 0;
                case "<>": return compare != 0;
                case "<": return compare < 0;
                case "<=": return compare <= 0;
                case ">": return compare > 0;
                default: return compare >= 0;
            }
        }
    }

    /// <summary>
    /// The explorer window. A host shows CurrentFolder, sets it to switch folders (raising
    /// FolderSwitch) and fills the selection with AddToSelection.
    /// </summary>
    public class Explorer : ExplorerEvents_10_Event
    {
        private readonly Application app;
        private MAPIFolder currentFolder;

        internal Explorer(Application app, MAPIFolder folder)
        {
            this.app = app;
            currentFolder = folder;
            Selection = new Selection();
            CommandBars = new CommandBars();
        }

        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;

        public NameSpace Session { get { return app.Session; } }

        public string Caption { get { return CurrentFolder.Name + " - Microsoft Outlook"; } }

        public CommandBars CommandBars { get; private set; }

        public Selection Selection { get; private set; }

        public MAPIFolder CurrentFolder
        {
            get
            {
                return currentFolder;
            }

            set
            {
                if (value != currentFolder)
                {
                    currentFolder = value;
                    Selection.List.Clear();
                    if (FolderSwitch != null)
                    {
                        FolderSwitch();
                    }
                }
            }
        }

        public void AddToSelection(object Item)
        {
            Selection.List.Add(Item);
        }

        public void ClearSelection()
        {
            Selection.List.Clear();
        }
    }

    public class Selection : IEnumerable
    {
        internal readonly List<object> List = new List<object>();

        public int Count { get { return List.Count; } }

        public object this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    /// <summary>
    /// The open item windows, the last one active. Add (and an item's Display) opens one and raises
    /// NewInspector, so a host can show it.
    /// </summary>
    public class Inspectors : IEnumerable
    {
        private readonly Application app;
        internal readonly List<Inspector> List = new List<Inspector>();

        internal Inspectors(Application app)
        {
            this.app = app;
        }

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public int Count { get { return List.Count; } }

        public Inspector this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        public Inspector Add(object Item)
        {
            Inspector inspector = new Inspector(app, Item);
            List.Add(inspector);
            if (NewInspector != null)
            {
                NewInspector(inspector);
            }

            return inspector;
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    public class Inspector
    {
        private readonly Application app;

        internal Inspector(Application app, object item)
        {
            this.app = app;
            CurrentItem = item;
        }

        public object CurrentItem { get; private set; }

        public void Activate()
        {
            app.Inspectors.List.Remove(this);
            app.Inspectors.List.Add(this);
        }

        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave)
            {
                ((OutlookItem)CurrentItem).Save();
            }

            app.Inspectors.List.Remove(this);
        }
    }
}
