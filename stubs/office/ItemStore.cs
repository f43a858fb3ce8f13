// Stand-in: the item store behind the Outlook object model stand-in (Outlook.cs). It replaces
// Outlook's mail store (a PST/OST file or an Exchange mailbox) with one plain XML file.
//
// Format of the store file (written back on every item Save and on Application.Save):
//
//   <Store StoreID="5F0C..." UserName="Pat Doe" UserAddress="pat@example.com" Offline="false">
//     <Folder Type="olFolderInbox" Name="Inbox">
//       <MailItem EntryID="A1B2..." Subject="Hello" Body="Line 1&#10;Line 2" To="Bob &lt;bob@example.com&gt;; ann@example.com"
//                 SenderName="Bob" SenderEmailAddress="bob@example.com" SenderEmailType="SMTP"
//                 ReceivedTime="2024-05-01T09:30:00" Sent="true">
//         <Attachment FileName="report.pdf">JVBERi0xLjQK...</Attachment>     (the file's bytes, base64)
//         <UserProperty Name="ATConContactID">1234</UserProperty>
//       </MailItem>
//     </Folder>
//     <Folder Type="olFolderContacts" Name="Contacts">
//       <ContactItem EntryID="..." FirstName="Ann" LastName="Lee" CompanyName="Acme" Email1Address="ann@example.com" />
//     </Folder>
//     <Folder Type="olFolderCalendar" Name="Calendar">
//       <AppointmentItem EntryID="..." Subject="Standup" Start="2024-05-06T09:00:00" End="2024-05-06T09:15:00">
//         <Recurrence RecurrenceType="olRecursWeekly" Interval="1" DayOfWeekMask="olMonday, olWednesday"
//                     PatternEndDate="2024-12-31T00:00:00" />
//         <Exception OriginalDate="2024-05-08T09:00:00">                 (one changed occurrence)
//           <AppointmentItem EntryID="..." Subject="Standup (moved)" Start="2024-05-08T10:00:00" End="2024-05-08T10:15:00" />
//         </Exception>
//         <Exception OriginalDate="2024-05-13T09:00:00" Deleted="true" />  (one deleted occurrence)
//       </AppointmentItem>
//     </Folder>
//   </Store>
//
// - One <Folder> per default folder; Type is an OlDefaultFolders name: olFolderInbox, olFolderSentMail,
//   olFolderDrafts, olFolderCalendar, olFolderContacts. Missing folders are created, and a missing file
//   starts an empty store.
// - One element per item, named by its class (MailItem, ContactItem, AppointmentItem). Every settable
//   built-in property (the public ones of those classes in OutlookItems.cs) is an attribute of the same
//   name: strings as they are (empty ones left out), dates as yyyy-MM-ddTHH:mm:ss (local time), enums
//   by member name, booleans true/false. An unknown attribute is an error. Saving gives a missing
//   EntryID.
// - UserProperty children hold the item's user-defined (text) properties.
// - <Recurrence> makes an appointment a recurring series; its attributes are the RecurrencePattern's
//   properties (RecurrenceType, Interval, DayOfWeekMask, DayOfMonth, MonthOfYear, PatternStartDate,
//   PatternEndDate, Occurrences, NoEndDate); those left out follow the series' Start.
// - StoreID, UserName and UserAddress name the store and its user (NameSpace.CurrentUser); Offline="true"
//   makes NameSpace.Offline true.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Microsoft.Office.Interop.Outlook
{
    internal class ItemStore
    {
        private readonly Application app;
        private readonly string path;
        private readonly XDocument doc;

        internal readonly Dictionary<OlDefaultFolders, MAPIFolder> Folders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        internal ItemStore(Application app, string path)
        {
            this.app = app;
            this.path = path;
            doc = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Store"));
            if (Root.Attribute("StoreID") == null)
            {
                Root.SetAttributeValue("StoreID", Guid.NewGuid().ToString("N").ToUpperInvariant());
            }

            AddFolder(OlDefaultFolders.olFolderInbox, "Inbox", OlItemType.olMailItem);
            AddFolder(OlDefaultFolders.olFolderSentMail, "Sent Items", OlItemType.olMailItem);
            AddFolder(OlDefaultFolders.olFolderDrafts, "Drafts", OlItemType.olMailItem);
            AddFolder(OlDefaultFolders.olFolderCalendar, "Calendar", OlItemType.olAppointmentItem);
            AddFolder(OlDefaultFolders.olFolderContacts, "Contacts", OlItemType.olContactItem);
        }

        private XElement Root { get { return doc.Root; } }

        internal string StoreID { get { return (string)Root.Attribute("StoreID"); } }

        internal string UserName { get { return (string)Root.Attribute("UserName") ?? string.Empty; } }

        internal string UserAddress { get { return (string)Root.Attribute("UserAddress") ?? string.Empty; } }

        internal bool Offline { get { return (bool?)Root.Attribute("Offline") ?? false; } }

        private void AddFolder(OlDefaultFolders type, string name, OlItemType itemType)
        {
            XElement element = Root.Elements("Folder").FirstOrDefault(f => (string)f.Attribute("Type") == type.ToString());
            if (element == null)
            {
                element = new XElement("Folder", new XAttribute("Type", type), new XAttribute("Name", name));
                Root.Add(element);
            }

            Folders[type] = new MAPIFolder(app, element, itemType);
        }

        internal void Save()
        {
            lock (this)
            {
                doc.Save(path);
            }
        }

        /// <summary>
        /// The folder an item of this kind is saved to when it has none yet.
        /// </summary>
        internal MAPIFolder DefaultFolder(OutlookItem item)
        {
            return Folders[item is ContactItem ? OlDefaultFolders.olFolderContacts : item is AppointmentItem ? OlDefaultFolders.olFolderCalendar : OlDefaultFolders.olFolderDrafts];
        }

        /// <summary>
        /// The stored record of an item, or null.
        /// </summary>
        internal XElement Find(string entryId)
        {
            lock (this)
            {
                return Root.Elements("Folder").Elements().FirstOrDefault(e => (string)e.Attribute("EntryID") == entryId);
            }
        }

        internal MAPIFolder FolderOf(XElement record)
        {
            return Folders.Values.First(f => f.Element == record.Parent);
        }

        /// <summary>
        /// Builds a fresh item object from a stored record.
        /// </summary>
        internal OutlookItem Read(XElement record, MAPIFolder folder)
        {
            OutlookItem item = record.Name == "ContactItem" ? new ContactItem(app) : record.Name == "AppointmentItem" ? (OutlookItem)new AppointmentItem(app) : new MailItem(app);
            item.Folder = folder;
            item.Load(record);
            return item;
        }

        /// <summary>
        /// Writes the item into target (its own folder, or the default one for a new item), in place or
        /// moved there from another folder, and saves the file. The record's exceptions are kept.
        /// </summary>
        internal void Commit(OutlookItem item, MAPIFolder target)
        {
            lock (this)
            {
                XElement old = item.EntryID == null ? null : Find(item.EntryID);
                target = target ?? item.Folder ?? (old != null ? FolderOf(old) : DefaultFolder(item));
                if (item.EntryID == null)
                {
                    item.EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
                }

                XElement record = item.ToXml();
                if (old != null)
                {
                    record.Add(old.Elements("Exception"));
                }

                if (old != null && old.Parent == target.Element)
                {
                    old.ReplaceWith(record);
                }
                else
                {
                    if (old != null)
                    {
                        Remove(old);
                    }

                    target.Element.Add(record);
                    target.Version++;
                }

                item.Folder = target;
                Save();
            }
        }

        internal void Delete(OutlookItem item)
        {
            lock (this)
            {
                XElement old = item.EntryID == null ? null : Find(item.EntryID);
                if (old != null)
                {
                    Remove(old);
                    Save();
                }
            }
        }

        private void Remove(XElement record)
        {
            FolderOf(record).Version++;
            record.Remove();
        }

        /// <summary>
        /// Stores a changed (or, with item null, a deleted) occurrence of a recurring series.
        /// </summary>
        internal void CommitException(string masterId, DateTime originalDate, AppointmentItem item)
        {
            lock (this)
            {
                XElement master = Find(masterId);
                if (master == null)
                {
                    throw new System.Runtime.InteropServices.COMException("The series of this occurrence has been moved or deleted.");
                }

                master.Elements("Exception").Where(e => Parse((string)e.Attribute("OriginalDate"), typeof(DateTime)).Equals(originalDate)).Remove();
                XElement exception = new XElement("Exception", new XAttribute("OriginalDate", Text(originalDate)));
                if (item == null)
                {
                    exception.SetAttributeValue("Deleted", "true");
                }
                else
                {
                    exception.Add(item.ToXml());
                }

                master.Add(exception);
                Save();
            }
        }

        /// <summary>
        /// The stored exceptions of a series, by original occurrence start; a null value marks a
        /// deleted occurrence.
        /// </summary>
        internal Dictionary<DateTime, XElement> Exceptions(string masterId)
        {
            lock (this)
            {
                XElement master = masterId == null ? null : Find(masterId);
                return master == null ? new Dictionary<DateTime, XElement>() : master.Elements("Exception").ToDictionary(
                    e => (DateTime)Parse((string)e.Attribute("OriginalDate"), typeof(DateTime)),
                    e => (bool?)e.Attribute("Deleted") == true ? null : e.Element("AppointmentItem"));
            }
        }

        // ---- the property <-> attribute mapping shared by items and recurrence patterns ----

        /// <summary>
        /// The properties that are saved: the plain-valued ones with a setter, minus those marked
        /// [XmlIgnore] because they are computed from others.
        /// </summary>
        internal static IEnumerable<PropertyInfo> Stored(Type type)
        {
            return Plain(type).Where(p => p.GetSetMethod(true) != null && !p.IsDefined(typeof(XmlIgnoreAttribute), true));
        }

        /// <summary>
        /// The public properties holding a string or a value (date, number, flag, enum).
        /// </summary>
        internal static IEnumerable<PropertyInfo> Plain(Type type)
        {
            return type.GetProperties().Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType == typeof(string) || p.PropertyType.IsValueType));
        }

        internal static void WriteProperties(object source, XElement element)
        {
            foreach (PropertyInfo p in Stored(source.GetType()))
            {
                object value = p.GetValue(source, null);
                if (value != null && !value.Equals(string.Empty))
                {
                    element.SetAttributeValue(p.Name, Text(value));
                }
            }
        }

        internal static void ReadProperties(object target, XElement element)
        {
            foreach (XAttribute a in element.Attributes())
            {
                PropertyInfo p = target.GetType().GetProperty(a.Name.LocalName);
                if (p == null || p.GetSetMethod(true) == null || !(p.PropertyType == typeof(string) || p.PropertyType.IsValueType))
                {
                    throw new FormatException("Unknown property " + a.Name + " on " + element.Name + " in the item store.");
                }

                p.GetSetMethod(true).Invoke(target, new[] { Parse(a.Value, p.PropertyType) });
            }
        }

        internal static string Text(object value)
        {
            return value is DateTime ? ((DateTime)value).ToString("s") : value is bool ? XmlConvert.ToString((bool)value) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Parse(string text, Type type)
        {
            return Parse(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a text to a property's type, as Outlook does when a string is assigned to a
        /// typed property.
        /// </summary>
        internal static object Parse(string text, Type type, IFormatProvider culture)
        {
            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, culture);
            }

            return type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, culture);
        }
    }
}
