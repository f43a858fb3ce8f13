// Stand-in: the items of Outlook's object model (namespace Microsoft.Office.Interop.Outlook, the Outlook
// interop assembly): mail, contacts, appointments with their recurrence, item and user properties,
// recipients and attachments. An item object is a copy of its stored record (ItemStore.cs); Save writes
// it back, so unsaved changes stay out of the store, as in Outlook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Every item is worked out locally against the XML store: Send hands nothing to a mail
    /// transport, names resolve only through the Contacts folder rather than through Outlook's
    /// address books, and recurring series are expanded day by day by this code rather than by
    /// Outlook's calendar.
    /// </summary>
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }

    public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }

    public enum OlUserPropertyType { olText = 1 }

    public enum OlFormatText { olFormatTextText = 1 }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursYearly = 5 }

    [Flags]
    public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }

    /// <summary>
    /// What mail, contacts and appointments share. Each public plain-valued property is a built-in
    /// property (ItemProperties) and, when it can be set, a stored attribute.
    /// </summary>
    public abstract class OutlookItem
    {
        /// <summary>
        /// Outlook's value for "no date".
        /// </summary>
        internal static readonly DateTime None = new DateTime(4501, 1, 1);

        internal OutlookItem(Application app)
        {
            Application = app;
            UserProperties = new UserProperties();
            Importance = OlImportance.olImportanceNormal;
            Subject = Body = string.Empty;
        }

        internal MAPIFolder Folder { get; set; }

        internal Application Application { get; private set; }

        public NameSpace Session { get { return Application.Session; } }

        public ItemProperties ItemProperties { get { return new ItemProperties(this); } }

        public UserProperties UserProperties { get; private set; }

        public string EntryID { get; internal set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public OlImportance Importance { get; set; }

        public OlSensitivity Sensitivity { get; set; }

        public virtual void Save()
        {
            Application.Store.Commit(this, null);
        }

        public virtual void Delete()
        {
            Application.Store.Delete(this);
        }

        /// <summary>
        /// Closes the item's inspectors, saving the item first with olSave.
        /// </summary>
        public void Close(OlInspectorClose SaveMode)
        {
            // olPromptForSave shows no prompt here and closes without saving, just as olDiscard
            // does, whereas Outlook asks the user whether to save the changes.
            if (SaveMode == OlInspectorClose.olSave)
            {
                Save();
            }

            Application.Inspectors.List.RemoveAll(i => i.CurrentItem == this);
        }

        /// <summary>
        /// Modal is ignored in this stub, so the call never blocks and always opens one more
        /// inspector; in Outlook, Display(true) shows a modal window and returns only after it is
        /// closed.
        /// </summary>
        public void Display(object Modal = null)
        {
            Application.Inspectors.Add(this);
        }

        internal virtual XElement ToXml()
        {
            XElement element = new XElement(GetType().Name);
            ItemStore.WriteProperties(this, element);
            foreach (UserProperty property in UserProperties)
            {
                element.Add(new XElement("UserProperty", new XAttribute("Name", property.Name), ItemStore.Text(property.Value)));
            }

            return element;
        }

        internal virtual void Load(XElement element)
        {
            ItemStore.ReadProperties(this, element);
            foreach (XElement property in element.Elements("UserProperty"))
            {
                UserProperties.Add((string)property.Attribute("Name"), OlUserPropertyType.olText, false, OlFormatText.olFormatTextText).Value = property.Value;
            }
        }
    }

    public class MailItem : OutlookItem
    {
        internal MailItem(Application app)
            : base(app)
        {
            Recipients = new Recipients(app);
            Attachments = new Attachments();
            ReceivedTime = SentOn = None;
            SenderName = SenderEmailAddress = SenderEmailType = string.Empty;
        }

        public string To
        {
            get { return Recipients.Join(OlMailRecipientType.olTo); }
            set { Recipients.Replace(OlMailRecipientType.olTo, value); }
        }

        public string CC
        {
            get { return Recipients.Join(OlMailRecipientType.olCC); }
            set { Recipients.Replace(OlMailRecipientType.olCC, value); }
        }

        public string BCC
        {
            get { return Recipients.Join(OlMailRecipientType.olBCC); }
            set { Recipients.Replace(OlMailRecipientType.olBCC, value); }
        }

        public string SenderName { get; internal set; }

        public string SenderEmailAddress { get; internal set; }

        public string SenderEmailType { get; internal set; }

        public DateTime ReceivedTime { get; internal set; }

        public DateTime SentOn { get; internal set; }

        public bool Sent { get; internal set; }

        public Recipients Recipients { get; private set; }

        public Attachments Attachments { get; private set; }

        /// <summary>
        /// Resolves the recipients (failing, as Outlook does, when one is unknown), signs the mail
        /// with the store's user, moves it to Sent Items and closes its inspectors.
        /// </summary>
        public void Send()
        {
            if (Recipients.Count == 0 || !Recipients.ResolveAll())
            {
                throw new COMException("Outlook does not recognize one or more names.");
            }

            // Outlook puts a sent mail in the Outbox for its transport to deliver; this stub
            // delivers nothing and commits the item straight to Sent Items, with SentOn and
            // ReceivedTime both set to the local time of the call.
            Recipient user = Session.CurrentUser;
            SenderName = user.Name;
            SenderEmailAddress = user.Address;
            SenderEmailType = "SMTP";
            Sent = true;
            SentOn = ReceivedTime = DateTime.Now;
            Application.Store.Commit(this, Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
            Application.Inspectors.List.RemoveAll(i => i.CurrentItem == this);
        }

        internal override XElement ToXml()
        {
            XElement element = base.ToXml();
            foreach (Attachment attachment in Attachments)
            {
                element.Add(new XElement("Attachment", new XAttribute("FileName", attachment.FileName), Convert.ToBase64String(attachment.Data)));
            }

            return element;
        }

        internal override void Load(XElement element)
        {
            base.Load(element);
            foreach (XElement attachment in element.Elements("Attachment"))
            {
                Attachments.List.Add(new Attachment((string)attachment.Attribute("FileName"), Convert.FromBase64String(attachment.Value)));
            }

            // The recipients of a sent or received mail are resolved entries.
            if (Sent)
            {
                Recipients.ResolveAll();
            }
        }
    }

    public class ContactItem : OutlookItem
    {
        internal ContactItem(Application app)
            : base(app)
        {
            FirstName = MiddleName = LastName = CompanyName = JobTitle = Department = Email1Address = Email1DisplayName = Email2Address = string.Empty;
            BusinessTelephoneNumber = BusinessFaxNumber = MobileTelephoneNumber = HomeTelephoneNumber = WebPage = string.Empty;
            BusinessAddressStreet = BusinessAddressCity = BusinessAddressState = BusinessAddressPostalCode = BusinessAddressCountry = string.Empty;
        }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// Made of the name parts; setting it splits it into them.
        /// </summary>
        [XmlIgnore]
        public string FullName
        {
            get
            {
                return string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(s => !string.IsNullOrEmpty(s)));
            }

            set
            {
                // This stub splits only on spaces: "Ann Marie de Vries" gives First "Ann", Middle
                // "Marie de" and Last "Vries", and "Vries, Ann" gives First "Vries," and Last
                // "Ann". Outlook's own name parsing also recognises the "Last, First" form, titles
                // and suffixes.
                string[] parts = (value ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                FirstName = parts.Length > 0 ? parts[0] : string.Empty;
                LastName = parts.Length > 1 ? parts[parts.Length - 1] : string.Empty;
                MiddleName = parts.Length > 2 ? string.Join(" ", parts, 1, parts.Length - 2) : string.Empty;
            }
        }

        public string CompanyName { get; set; }

        public string JobTitle { get; set; }

        public string Department { get; set; }

        public string Email1Address { get; set; }

        public string Email1DisplayName { get; set; }

        public string Email2Address { get; set; }

        public string BusinessTelephoneNumber { get; set; }

        public string BusinessFaxNumber { get; set; }

        public string MobileTelephoneNumber { get; set; }

        public string HomeTelephoneNumber { get; set; }

        public string BusinessAddressStreet { get; set; }

        public string BusinessAddressCity { get; set; }

        public string BusinessAddressState { get; set; }

        public string BusinessAddressPostalCode { get; set; }

        public string BusinessAddressCountry { get; set; }

        public string WebPage { get; set; }
    }

    public class AppointmentItem : OutlookItem
    {
        private RecurrencePattern pattern;

        /// <summary>
        /// Set on an occurrence: its series and its start as the pattern gives it.
        /// </summary>
        internal AppointmentItem Master;
        internal DateTime OriginalDate;

        internal AppointmentItem(Application app)
            : base(app)
        {
            Location = Organizer = string.Empty;
        }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string Location { get; set; }

        public bool AllDayEvent { get; set; }

        public bool ReminderSet { get; set; }

        public string Organizer { get; internal set; }

        /// <summary>
        /// In minutes; setting it moves End.
        /// </summary>
        [XmlIgnore]
        public int Duration
        {
            get { return (int)(End - Start).TotalMinutes; }
            set { End = Start.AddMinutes(value); }
        }

        /// <summary>
        /// True for a series and for each of its occurrences.
        /// </summary>
        public bool IsRecurring { get { return pattern != null || Master != null; } }

        /// <summary>
        /// The series' pattern; on a single appointment, a new weekly one that makes it a series.
        /// </summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            return Master != null ? Master.GetRecurrencePattern() : pattern ?? (pattern = new RecurrencePattern(this));
        }

        /// <summary>
        /// On an occurrence, stores it as an exception of its series.
        /// </summary>
        public override void Save()
        {
            if (Master == null)
            {
                base.Save();
            }
            else
            {
                Application.Store.CommitException(Master.EntryID, OriginalDate, this);
            }
        }

        public override void Delete()
        {
            if (Master == null)
            {
                base.Delete();
            }
            else
            {
                Application.Store.CommitException(Master.EntryID, OriginalDate, null);
            }
        }

        /// <summary>
        /// The series' occurrences starting up to until: copies of the series moved to each date,
        /// or the stored exception for that date; deleted ones are left out.
        /// </summary>
        internal IEnumerable<AppointmentItem> Occurrences(DateTime until)
        {
            Dictionary<DateTime, XElement> exceptions = Application.Store.Exceptions(EntryID);
            XElement series = ToXml();
            TimeSpan length = End - Start;
            foreach (DateTime date in pattern.Dates(Start, until))
            {
                XElement changed;
                if (exceptions.TryGetValue(date, out changed) && changed == null)
                {
                    continue;
                }

                AppointmentItem occurrence = new AppointmentItem(Application) { Master = this, OriginalDate = date, Folder = Folder };
                occurrence.Load(changed ?? series);
                if (changed == null)
                {
                    occurrence.Start = date;
                    occurrence.End = date + length;
                }

                yield return occurrence;
            }
        }

        internal override XElement ToXml()
        {
            XElement element = base.ToXml();
            if (pattern != null)
            {
                XElement recurrence = new XElement("Recurrence");
                ItemStore.WriteProperties(pattern, recurrence);
                element.Add(recurrence);
            }

            return element;
        }

        internal override void Load(XElement element)
        {
            base.Load(element);
            XElement recurrence = element.Element("Recurrence");
            if (recurrence != null && Master == null)
            {
                pattern = new RecurrencePattern(this);
                ItemStore.ReadProperties(pattern, recurrence);
            }
        }
    }

    /// <summary>
    /// Daily, weekly (on DayOfWeekMask), monthly (on DayOfMonth) or yearly (on MonthOfYear and
    /// DayOfMonth) every Interval days, weeks, months or months, from PatternStartDate until
    /// PatternEndDate, or for Occurrences times, or with NoEndDate for ever.
    /// </summary>
    public class RecurrencePattern
    {
        private static readonly DateTime Last = new DateTime(4500, 8, 31);
        private readonly AppointmentItem parent;
        private DateTime patternEndDate = Last;
        private int occurrences;

        internal RecurrencePattern(AppointmentItem parent)
        {
            this.parent = parent;
            RecurrenceType = OlRecurrenceType.olRecursWeekly;
            Interval = 1;
            DayOfWeekMask = (OlDaysOfWeek)(1 << (int)parent.Start.DayOfWeek);
            DayOfMonth = parent.Start.Day;
            MonthOfYear = parent.Start.Month;
            PatternStartDate = parent.Start.Date;
            NoEndDate = true;
        }

        public object Parent { get { return parent; } }

        public OlRecurrenceType RecurrenceType { get; set; }

        public int Interval { get; set; }

        public OlDaysOfWeek DayOfWeekMask { get; set; }

        public int DayOfMonth { get; set; }

        public int MonthOfYear { get; set; }

        public DateTime PatternStartDate { get; set; }

        public DateTime PatternEndDate
        {
            get { return patternEndDate; }
            set { patternEndDate = value; NoEndDate = false; }
        }

        public int Occurrences
        {
            get { return occurrences; }
            set { occurrences = value; NoEndDate = false; }
        }

        public bool NoEndDate { get; set; }

        /// <summary>
        /// The occurrence starting at StartDate (or on that day, when it has no time of day).
        /// </summary>
        public AppointmentItem GetOccurrence(DateTime StartDate)
        {
            foreach (AppointmentItem occurrence in parent.Occurrences(StartDate.Date.AddDays(1)))
            {
                if (occurrence.Start == StartDate || occurrence.OriginalDate == StartDate || (StartDate.TimeOfDay == TimeSpan.Zero && occurrence.OriginalDate.Date == StartDate))
                {
                    return occurrence;
                }
            }

            throw new COMException("You changed one of the recurrences of this item, and this instance no longer exists.");
        }

        /// <summary>
        /// The pattern's occurrence starts (at the time of day of first) up to until.
        /// </summary>
        internal IEnumerable<DateTime> Dates(DateTime first, DateTime until)
        {
            int interval = Math.Max(1, Interval);
            int count = 0;
            DateTime last = NoEndDate || occurrences > 0 ? Last : patternEndDate.Date;
            for (DateTime day = PatternStartDate.Date; day <= last && day + first.TimeOfDay <= until; day = day.AddDays(1))
            {
                if (!NoEndDate && occurrences > 0 && count == occurrences)
                {
                    yield break;
                }

                int days = (day - PatternStartDate.Date).Days;
                int months = (day.Year - PatternStartDate.Year) * 12 + day.Month - PatternStartDate.Month;
                bool matches;
                switch (RecurrenceType)
                {
                    case OlRecurrenceType.olRecursDaily:
                        matches = days % interval == 0;
                        break;
                    case OlRecurrenceType.olRecursWeekly:
                        matches = (DayOfWeekMask & (OlDaysOfWeek)(1 << (int)day.DayOfWeek)) != 0 && (days + (int)PatternStartDate.DayOfWeek) / 7 % interval == 0;
                        break;
                    case OlRecurrenceType.olRecursMonthly:
                        // A month shorter than DayOfMonth gets no occurrence here. With DayOfMonth
                        // 31, February, April, June, September and November are skipped, whereas
                        // Outlook puts those occurrences on the last day of the month.
                        matches = day.Day == DayOfMonth && months % interval == 0;
                        break;
                    default:
                        matches = day.Month == MonthOfYear && day.Day == DayOfMonth && months % interval == 0;
                        break;
                }

                if (matches)
                {
                    count++;
                    yield return day + first.TimeOfDay;
                }
            }
        }
    }

    /// <summary>
    /// The item's built-in properties and, after them, its user properties, by name; null for a
    /// name that is neither.
    /// </summary>
    public class ItemProperties : IEnumerable
    {
        private readonly OutlookItem item;

        internal ItemProperties(OutlookItem item)
        {
            this.item = item;
        }

        public int Count { get { return All().Count; } }

        public ItemProperty this[object Index]
        {
            get
            {
                if (!(Index is string))
                {
                    return All()[Convert.ToInt32(Index) - 1];
                }

                PropertyInfo property = ItemStore.Plain(item.GetType()).FirstOrDefault(p => string.Equals(p.Name, (string)Index, StringComparison.OrdinalIgnoreCase));
                UserProperty user = item.UserProperties.Find((string)Index);
                return property != null || user != null ? new ItemProperty(item, property, user) : null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return All().GetEnumerator();
        }

        private List<ItemProperty> All()
        {
            return ItemStore.Plain(item.GetType()).Select(p => new ItemProperty(item, p, null))
                .Concat(item.UserProperties.List.Select(u => new ItemProperty(item, null, u))).ToList();
        }
    }

    public class ItemProperty
    {
        private readonly OutlookItem item;
        private readonly PropertyInfo property;
        private readonly UserProperty user;

        internal ItemProperty(OutlookItem item, PropertyInfo property, UserProperty user)
        {
            this.item = item;
            this.property = property;
            this.user = user;
        }

        public string Name { get { return property != null ? property.Name : user.Name; } }

        /// <summary>
        /// A string given to a typed property is converted as Outlook does (dates in the current
        /// culture).
        /// </summary>
        public object Value
        {
            get
            {
                return property != null ? property.GetValue(item, null) : user.Value;
            }

            set
            {
                if (property == null)
                {
                    user.Value = value;
                }
                else if (property.GetSetMethod() == null)
                {
                    throw new COMException("The property \"" + property.Name + "\" is read-only.");
                }
                else
                {
                    property.SetValue(item, value is string ? ItemStore.Parse((string)value, property.PropertyType, CultureInfo.CurrentCulture) : value, null);
                }
            }
        }
    }

    public class UserProperties : IEnumerable
    {
        internal readonly List<UserProperty> List = new List<UserProperty>();

        public int Count { get { return List.Count; } }

        /// <summary>
        /// By 1-based position or by name; null for an unknown name.
        /// </summary>
        public UserProperty this[object Index] { get { return Index is string ? Find((string)Index) : List[Convert.ToInt32(Index) - 1]; } }

        /// <summary>
        /// Adds a text property (or gives the one of that name).
        /// </summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat)
        {
            UserProperty property = Find(Name);
            // AddToFolderFields and DisplayFormat are ignored in this stub. In Outlook, a true
            // AddToFolderFields also adds the property to the folder's fields.
            if (property == null)
            {
                property = new UserProperty(this, Name, Type);
                List.Add(property);
            }

            return property;
        }

        public UserProperty Find(string Name)
        {
            return List.FirstOrDefault(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    public class UserProperty
    {
        private readonly UserProperties owner;

        internal UserProperty(UserProperties owner, string name, OlUserPropertyType type)
        {
            this.owner = owner;
            Name = name;
            Type = type;
            Value = string.Empty;
        }

        public string Name { get; private set; }

        public OlUserPropertyType Type { get; private set; }

        public object Value { get; set; }

        public void Delete()
        {
            owner.List.Remove(this);
        }
    }

    /// <summary>
    /// A mail's recipients; To, CC and BCC are their entries joined by "; ".
    /// </summary>
    public class Recipients : IEnumerable
    {
        private readonly Application app;
        private readonly List<Recipient> list = new List<Recipient>();

        internal Recipients(Application app)
        {
            this.app = app;
        }

        public int Count { get { return list.Count; } }

        public Recipient this[object Index] { get { return list[Convert.ToInt32(Index) - 1]; } }

        /// <summary>
        /// Resolves every recipient; true when all are resolved.
        /// </summary>
        public bool ResolveAll()
        {
            bool all = true;
            foreach (Recipient recipient in list)
            {
                all &= recipient.Resolve();
            }

            return all;
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }

        internal string Join(OlMailRecipientType type)
        {
            return string.Join("; ", list.Where(r => r.Type == (int)type).Select(r => r.Entry));
        }

        internal void Replace(OlMailRecipientType type, string entries)
        {
            // The recipients stay in To, CC, BCC order.
            list.RemoveAll(r => r.Type == (int)type);
            int at = list.FindIndex(r => r.Type > (int)type);
            list.InsertRange(at < 0 ? list.Count : at, (entries ?? string.Empty).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => new Recipient(app, s, type)));
        }
    }

    /// <summary>
    /// One address as typed: "Name &lt;address&gt;", a bare address, or a name that Resolve looks up
    /// among the contacts (full name or Email1DisplayName).
    /// </summary>
    public class Recipient
    {
        private const string SmtpAddressTag = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        private static readonly Regex Named = new Regex(@"^""?(?<name>[^""<]*?)""?\s*<(?<address>[^<>\s]+@[^<>\s]+)>$");
        private static readonly Regex Bare = new Regex(@"^[^@\s<>;]+@[^@\s<>;]+$");
        private readonly Application app;
        private string address;

        internal Recipient(Application app, string entry, OlMailRecipientType type, string address = null)
        {
            this.app = app;
            this.address = address;
            Entry = entry;
            Type = (int)type;
            Match named = Named.Match(entry);
            Name = named.Success && named.Groups["name"].Value.Length > 0 ? named.Groups["name"].Value : entry;
        }

        internal string Entry { get; private set; }

        public string Name { get; private set; }

        public int Type { get; set; }

        public bool Resolved { get { return address != null; } }

        public string Address { get { return address ?? string.Empty; } }

        public AddressEntry AddressEntry { get { return Resolved || Resolve() ? new AddressEntry(Name, address) : null; } }

        public PropertyAccessor PropertyAccessor
        {
            // This accessor knows one schema name, the SMTP-address tag, so GetProperty with any
            // other tag throws. Outlook's PropertyAccessor reads any MAPI property the recipient
            // carries.
            get { return new PropertyAccessor(new Dictionary<string, object> { { SmtpAddressTag, Address } }); }
        }

        public bool Resolve()
        {
            Match named = Named.Match(Entry);
            if (named.Success)
            {
                address = named.Groups["address"].Value;
            }
            else if (Bare.IsMatch(Entry))
            {
                address = Entry;
            }
            else
            {
                ContactItem contact = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Read().OfType<ContactItem>()
                    .FirstOrDefault(c => !string.IsNullOrEmpty(c.Email1Address) && (string.Equals(c.FullName, Entry, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Email1DisplayName, Entry, StringComparison.OrdinalIgnoreCase)));
                address = contact == null ? null : contact.Email1Address;
            }

            return Resolved;
        }
    }

    public class AddressEntry
    {
        internal AddressEntry(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }

        public string Address { get; private set; }

        /// <summary>
        /// Every entry of this store is an Internet (SMTP) address.
        /// </summary>
        public string Type { get { return "SMTP"; } }

        /// <summary>
        /// Null, as Outlook gives for an entry that is not an Exchange user.
        /// </summary>
        public ExchangeUser GetExchangeUser()
        {
            return null;
        }
    }

    /// <summary>
    /// An Exchange user; an SMTP-only store has none.
    /// </summary>
    public class ExchangeUser
    {
        private ExchangeUser()
        {
        }

        public string PrimarySmtpAddress { get; private set; }
    }

    /// <summary>
    /// MAPI properties by schema name (a "http://schemas.microsoft.com/mapi/proptag/..." tag).
    /// </summary>
    public class PropertyAccessor
    {
        private readonly IDictionary<string, object> properties;

        internal PropertyAccessor(IDictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetProperty(string SchemaName)
        {
            object value;
            if (!properties.TryGetValue(SchemaName, out value))
            {
                throw new COMException("The property \"" + SchemaName + "\" is unknown or cannot be found.");
            }

            return value;
        }
    }

    public class Attachments : IEnumerable
    {
        internal readonly List<Attachment> List = new List<Attachment>();

        public int Count { get { return List.Count; } }

        public Attachment this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    /// <summary>
    /// A file attached to a mail, with its bytes.
    /// </summary>
    public class Attachment
    {
        internal Attachment(string fileName, byte[] data)
        {
            FileName = fileName;
            Data = data;
        }

        internal byte[] Data { get; private set; }

        public string FileName { get; private set; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, Data);
        }
    }
}
