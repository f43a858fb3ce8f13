/*
 * Moves contacts and calendar items between Outlook's default Contacts and Calendar folders and
 * XML data used elsewhere in the add-in. Imports create or update Outlook items from XML. They
 * match an existing item first by an ID kept in a custom user property, then by identifying
 * fields, and create a new item when neither matches. Exports turn the active Explorer selection
 * into XML, and the save-back methods store the IDs returned for exported items in user
 * properties. Three property maps, loaded once from configuration, decide which Outlook properties
 * are read or written. BuildContactLookup must run before the contact matching in ImportContacts,
 * because it refills the shared name-company-email table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;
using MSOffice = Microsoft.Office.Core;
using System.Runtime;
using System.Reflection;

namespace EvnoVel
{
    /// <summary>
    /// Every member is static. The shared state is the logger, the three mapping tables and the
    /// contact key table, and all calls reuse it.
    /// </summary>
    public class OutlookHelper
    {
        #region static fields

        private static Logger logger;
        /// <summary>
        /// Maps the plain concatenation of first name, last name, company name and first e-mail
        /// address to the EntryID of the first contact seen with that key. It stays null until
        /// BuildContactLookup first runs, and each later run replaces it.
        /// </summary>
        private static Hashtable contactItemPropertyTable;

        /// <summary>
        /// Runs once, before the class is first used, so the three maps stay fixed for the life of
        /// the process. A mapping node missing from the configuration gives an empty map, and the
        /// loops that walk that map then touch no properties.
        /// </summary>
        static OutlookHelper()
        {
            logger = new Logger(typeof(OutlookHelper));

            // All three maps are read from the same configuration section and differ only in the
            // node path under ItemMapping.
            XmlDomHelper helper = new XmlDomHelper(Utils.GetConfigSection("MS_Outlook_Extension"));

            ImportContactMap = LoadMappingConfig(helper, "/MS_Outlook_Extension/ItemMapping/contact/import");
            ExportContactMap = LoadMappingConfig(helper, "/MS_Outlook_Extension/ItemMapping/contact/export");
            ImportCalendarMap = LoadMappingConfig(helper, "/MS_Outlook_Extension/ItemMapping/calendar/import");

        }

        #endregion

        #region static properties

        /// <summary>
        /// Keys are Outlook property names. Values are attribute names for the exported contact
        /// XML, optionally prefixed with business/, mailing/ or home/ to target the child node of
        /// that name.
        /// </summary>
        public static Hashtable ExportContactMap
        {
            get;
            private set;
        }
        /// <summary>
        /// Keys are Outlook property names. Values are attribute names read from each imported
        /// contact node, and a business/ prefix means the attribute is read from the node's first
        /// child instead.
        /// </summary>
        protected static Hashtable ImportContactMap
        {
            get;
            private set;
        }

        // Importing calendar
        protected static Hashtable ImportCalendarMap
        {
            // Keys are Outlook property names and values are attribute names on imported calendar
            // nodes. It is used both for writing items and for comparing them with their nodes.
            get;
            private set;
        }
        #endregion

        #region mail methods

        /// <summary>
        /// Returns the first selected item (Outlook collections are 1-based) wrapped in OlMail. It
        /// returns null when there is no Explorer, no selection or an empty selection. A selected
        /// item that is not a MailItem reaches OlMail as null through the as-cast. Any COM
        /// exception is logged with its stack trace and also yields null.
        /// </summary>
        public static OlMail GetSelectedMail()
        {
            try
            {

                if (Globals.ThisAddIn.Application.ActiveExplorer() == null || Globals.ThisAddIn.Application.ActiveExplorer().Selection == null)
                {
                    return null;
                }

                Outlook.Selection selection = Globals.ThisAddIn.Application.ActiveExplorer().Selection;

                if (selection.Count == 0)
                {
                    return null;
                }

                return new OlMail(selection[1] as Outlook.MailItem);

            }
            catch (Exception e)
            {
                logger.BasicLog(string.Format("Error: no mail is selected.\n {0}", e.StackTrace));
                return null;
            }
        }

        /// <summary>
        /// Same pattern as GetSelectedMail, but for the item open in the active Inspector window.
        /// It returns null when no Inspector or item is open, or when an exception is thrown.
        /// </summary>
        public static OlMail GetCurrentMail()
        {
            try
            {
                if (Globals.ThisAddIn.Application.ActiveInspector() == null || Globals.ThisAddIn.Application.ActiveInspector().CurrentItem == null)
                {
                    return null;
                }

                return new OlMail(Globals.ThisAddIn.Application.ActiveInspector().CurrentItem as Outlook.MailItem);
            }
            catch (Exception e)
            {
                logger.BasicLog(string.Format("Error: no current mail is selected.\n {0}", e.StackTrace));
                return null;
            }

        }

        #endregion

        #region contact methods

        /// <summary>
        /// Reads every node returned by ReadAll as one contact, then finds or creates an Outlook
        /// contact for it and writes the mapped values through UpdateContact. Matching goes in two
        /// steps: the atcontactid attribute against the ATConContactID lookup, then the
        /// name-company-email key against contactItemPropertyTable. If neither matches, a new
        /// contact is created. A failure while updating one contact is logged and the loop
        /// continues. The method returns false in every case, so the result does not signal
        /// success.
        /// </summary>
        public static bool ImportContacts(string data)
        {
            XmlDomHelper helper = new XmlDomHelper();
            helper.LoadXml(data);
            List<DomNode> nList = helper.ReadAll<DomNode>();

            Outlook._Application app = Globals.ThisAddIn.Application;
            // Building the lookup here also refills contactItemPropertyTable, which the fallback
            // match below reads. Both tables describe the folder before this import adds anything,
            // so two nodes with the same unmatched key each create their own contact.
            Hashtable lookup = BuildContactLookup();
            string message = "Updating {0} of {1} Contact(s).";
            // The progress window is sized to the node count and stepped once per node, including
            // nodes whose update failed, then hidden after the loop.
            WELLERIOManager.ProgressRun.Reset(nList.Count, message);
            WELLERIOManager.ProgressRun.Show();
            for (int i = 0; i < nList.Count; i++)
            {
                DomNode node = nList[i];
                logger.ExtendLog("Load Contacts...evaluating Contact: " + node.GetAttribute("atcontactid"));

                Outlook.ContactItem item = null;

                // The Count check skips the lookup on an empty table. Lookup values are EntryIDs,
                // which GetContactByID resolves in the Contacts store.
                if (lookup.Count > 0 && lookup.Contains(nList[i].GetAttribute("atcontactid")))
                {
                    item = GetContactByID(lookup[nList[i].GetAttribute("atcontactid")].ToString());
                }

                if (item != null)
                {
                    //Outlook found matched contact records with norroroId 
                    logger.ExtendLog("Load Contacts...Contact match found: " + node.GetAttribute("atcontactid"));
                }
                else
                {
                    //If Norroro Id is null or Outlook has no matched contacts with norroroid,we would search with first name,last name,comapny and email
                    string nameCompanyEmailKey = node.GetAttribute("firstname").ToString() + node.GetAttribute("lastname").ToString() + node.GetAttribute("companyname").ToString() + node.GetAttribute("emailaddress").ToString();
                    // This key is built the same way BuildContactLookup builds it, with no
                    // separators. For example, first name Ann with last name Lee gives the same
                    // key as first name AnnLee with an empty last name, when company and e-mail
                    // also agree.
                    if (contactItemPropertyTable.Count > 0 && contactItemPropertyTable.Contains(nameCompanyEmailKey))
                    {
                        item = GetContactByID(contactItemPropertyTable[nameCompanyEmailKey].ToString());
                    }
                    if (item != null)
                    {
                        logger.ExtendLog("Load Contacts...Contact match NOT found: " + node.GetAttribute("atcontactid") + ". But the contact of same FirstName,LastName,CompanyName and Email1Address has found.");
                    }
                    else
                    {
                        logger.ExtendLog("Load Contacts...Contact match NOT found: " + node.GetAttribute("atcontactid"));
                        // A contact created here exists only in memory until UpdateContact saves
                        // it into the default Contacts folder.
                        item = app.CreateItem(Outlook.OlItemType.olContactItem) as Outlook.ContactItem;
                    }

                }

                // UpdateContact both saves and closes the item. An exception from any property
                // write or from the save is logged, and only this contact is skipped.
                try
                {
                    // Update the outlookContact
                    UpdateContact(nList[i], item);
                    logger.BasicLog("Loaded the following Contact: Contact ID: " + node.GetAttribute("atcontactid") + " FullName: " + item.FullName);
                }
                catch (Exception e)
                {
                    logger.ExceptionLog(e);
                }

                WELLERIOManager.ProgressRun.Step();
            }

            logger.BasicLog("Get Contacts successfully completed.");
            WELLERIOManager.ProgressRun.Hide();
            return false;
        }

        /// <summary>
        /// Writes every ImportContactMap entry into the contact. A value prefixed with business/ is
        /// read from the node's first child, and any other value is read from the node itself. A
        /// key that is not a built-in property of the item becomes a new text user property. The
        /// item is then saved and closed. The method always returns false.
        /// </summary>
        public static bool UpdateContact(DomNode node, Outlook.ContactItem item)
        {

            Outlook.ItemProperties prop = item.ItemProperties;
            Outlook.UserProperties useProp = item.UserProperties;

            // The length of the prefix is 9, so Substring(len) turns "business/city" into "city".
            int len = "business/".Length;
            IEnumerator children = node.GetChildren();

            // Only the first child is taken, once before the loop, and every business/ key reads
            // from it.
            children.MoveNext();
            DomNode ch = children.Current as DomNode;
            foreach (string key in ImportContactMap.Keys)
            {
                string value = ImportContactMap[key] as string;
                string val = string.Empty;
                if (value.IndexOf("business/") == 0)
                {
                    val = ch.GetAttribute(value.Substring(len));
                    if (value == "business/telephone")
                    {
                        // Rewrites extension markers; for example, "100 ext. 7" becomes "100 x 7".
                        val = val.Replace("ext.", "x");
                    }
                }
                else
                {
                    val = node.GetAttribute(value);
                }

                // The ItemProperties indexer gives null for a name the item does not have, which
                // sends the value to the user-property branch.
                Outlook.ItemProperty itemProperty = prop[key];

                // #639420292 - contact item mapping update
                if (itemProperty == null)
                {
                    // Passing false for AddToFolderFields keeps the new field on this item only.
                    // The text type stores the raw attribute string.
                    Outlook.UserProperty p = useProp.Add(key, Outlook.OlUserPropertyType.olText, false, Outlook.OlFormatText.olFormatTextText);
                    p.Value = val;
                }
                else
                {
                    itemProperty.Value = val;
                }
            }

            // Saves the changes explicitly, then closes the item with olSave so any change still
            // pending is kept on close.
            item.Save();
            item.Close(Outlook.OlInspectorClose.olSave);

            return false;
        }

        /// <summary>
        /// Walks every item of the default Contacts folder. It returns a table from the
        /// ATConContactID value to EntryID, and rebuilds contactItemPropertyTable from the
        /// name-company-email key to EntryID. Items that are not ContactItem, such as distribution
        /// lists, fail the as-cast and are skipped. Both tables are sized to the folder count up
        /// front.
        /// </summary>
        public static Hashtable BuildContactLookup()
        {
            Outlook.Items items = (Globals.ThisAddIn.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts)).Items;
            Hashtable table = new Hashtable(items.Count);
            contactItemPropertyTable = new Hashtable(items.Count);
            logger.ExtendLog("Build Hashtable...Item in count: " + items.Count);

            // Outlook Items are 1-based, so the loop runs from 1 through Count inclusive.
            for (int i = 1; i <= items.Count; i++)
            {

                // Norroro Contact Id is available in user prop
                Outlook.ContactItem item = items[i] as Outlook.ContactItem;

                string firstName;
                string lastName;
                string companyName;
                string email1Address;

                logger.ExtendLog("Inside Items loop.");
                if (item != null)
                {
                    Outlook.UserProperties prop = item.UserProperties;
                    logger.ExtendLog("UserProperties count: " + (item.UserProperties.Count).ToString());
                    // Indexing UserProperties by name gives null when the contact has no such
                    // property, so untagged contacts add nothing to the ID table.
                    Outlook.UserProperty contactProperty = prop["ATConContactID"];
                    if (contactProperty != null)
                    {
                        try
                        {
                            logger.BasicLog("Hit on user property name.");
                            {
                                string value = contactProperty.Value as string;
                                logger.ExtendLog("Add Hashtable. Table count: " + (table.Count).ToString());
                                logger.ExtendLog("Adding key: " + value);
                                logger.ExtendLog("Adding value: " + item.EntryID);
                                // Hashtable.Add throws on a repeated key, such as two contacts
                                // carrying the same ATConContactID. The catch below logs it and
                                // keeps the first EntryID.
                                table.Add(value, item.EntryID);
                                logger.ExtendLog("Add Hashtable. Table count: " + (table.Count).ToString());
                            }
                        }
                        catch (Exception e)
                        {
                            // The warning dialog appears only when ThisAddIn.ManualGetItem is set;
                            // otherwise the failure is only logged.
                            if (ThisAddIn.ManualGetItem)
                                Utils.ShowMessage(MessageResource.UnableToAccessItem, IconType.Icon_Warning);
                            logger.ExtendLog("BuildContactLookup Exception.");
                            logger.ErrorLog(e);
                        }
                    }

                    // Null name parts become empty strings, so concatenation treats them as absent
                    // instead of failing.
                    firstName = item.FirstName == null ? string.Empty : item.FirstName;
                    lastName = item.LastName == null ? string.Empty : item.LastName;
                    companyName = item.CompanyName == null ? string.Empty : item.CompanyName;
                    email1Address = item.Email1Address == null ? string.Empty : item.Email1Address;
                    logger.ExtendLog("ItemProperties FirstName: " + firstName);
                    logger.ExtendLog("ItemProperties LastName: " + lastName);
                    logger.ExtendLog("ItemProperties CompanyName: " + companyName);
                    logger.ExtendLog("ItemProperties Email1Address: " + email1Address);
                    try
                    {
                        logger.BasicLog("Hit on item property name.");
                        string nameCompanyEmailKey = firstName + lastName + companyName + email1Address;
                        // Only the first contact with a given key is recorded. Later contacts with
                        // the same key are skipped instead of making Add throw.
                        if (contactItemPropertyTable[nameCompanyEmailKey] == null)
                        {
                            logger.ExtendLog("Add Hashtable. Table count: " + (contactItemPropertyTable.Count).ToString());
                            logger.ExtendLog("Adding key: " + nameCompanyEmailKey);
                            logger.ExtendLog("Adding value: " + item.EntryID);
                            contactItemPropertyTable.Add(nameCompanyEmailKey, item.EntryID);
                            logger.ExtendLog("Add Hashtable. Table count: " + (contactItemPropertyTable.Count).ToString());
                        }
                    }
                    catch (Exception e2)
                    {
                        if (ThisAddIn.ManualGetItem)
                            Utils.ShowMessage(MessageResource.UnableToAccessItem, IconType.Icon_Warning);
                        logger.ExtendLog("BuildContactLookup Exception.");
                        logger.ErrorLog(e2);
                    }

                    // crashes Outlook when left open
                    item.Close(Outlook.OlInspectorClose.olDiscard);
                }
            }

            logger.ExtendLog("Completed Hashtable build loop.");
            logger.ExtendLog("Item property Hashtable Build complete.  Hashtable count: " + contactItemPropertyTable.Count.ToString());
            logger.ExtendLog("User property Hashtable Build complete.  Hashtable count: " + table.Count.ToString());
            // Only the ID table is returned. The key table stays in the static field, where
            // ImportContacts reads it.
            return table;
        }

        /// <summary>
        /// Resolves an EntryID within the store that holds the default Contacts folder. The as-cast
        /// returns null when the ID names another item type. There is no catch here, so an
        /// exception from GetItemFromID reaches the caller.
        /// </summary>
        public static Outlook.ContactItem GetContactByID(string id)
        {
            Outlook._Application app = Globals.ThisAddIn.Application;
            object storeId = (app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts)).StoreID;
            return app.Session.GetItemFromID(id, storeId) as Outlook.ContactItem;
        }

        #endregion

        #region calendar methods

        public static void SaveCalendarItems(DateTime startDate, DateTime endDate, string data)
        {
            XmlDomHelper helper = new XmlDomHelper();
            helper.LoadXml(data);
            // The // prefix selects matching elements at any depth of the document.
            List<DomNode> apptList = helper.ReadNodes<DomNode>("//appointment");
            List<DomNode> todoList = helper.ReadNodes<DomNode>("//todo");
            List<DomNode> callList = helper.ReadNodes<DomNode>("//servicecall");
            ArrayList allItems = new ArrayList();
            ArrayList atItems = new ArrayList();
            // Fills allItems with every appointment overlapping the window, and atItems with the
            // subset carrying ATCalAccountID. If this step fails, the method returns before
            // changing anything in the calendar.
            if (!GetCalendarItemsByDate(startDate, endDate, ref allItems, ref atItems))
            {
                if (ThisAddIn.ManualGetItem)
                    Utils.ShowMessage(MessageResource.UnableToAccessItem, IconType.Icon_Warning);
                logger.ExtendLog("GetCalendarItemsByDate failed.");
                return;
            }

            logger.BasicLog(allItems.Count.ToString() + " Calendar Items were found in Outlook for the specified time period, " + startDate.ToString("s") + " through " + endDate.ToString("s"));

            // existItems collects the Outlook items matched by some node, which keeps them out of
            // the delete loop. updatedItems maps each node that needs a write to its Outlook item,
            // or to null when a new item must be created.
            HashSet<Outlook.AppointmentItem> existItems = new HashSet<Outlook.AppointmentItem>();
            Dictionary<DomNode, Outlook.AppointmentItem> updatedItems = new Dictionary<DomNode, Outlook.AppointmentItem>();

            // The "s" pattern is yyyy-MM-ddTHH:mm:ss. Strings in that layout sort in time order as
            // plain text, which FilterImportAppointments relies on.
            string start = startDate.ToString("s");
            string end = endDate.ToString("s");

            // -1 remove out of date range time
            FilterImportAppointments(apptList, start, end);
            FilterImportAppointments(todoList, start, end);
            FilterImportAppointments(callList, start, end);

            // All three calls share allItems, atItems, existItems and updatedItems. Each call uses
            // its own user-property and attribute pair for the ID match.
            SyncCalendarItems(apptList, allItems, atItems, existItems, updatedItems, "ATCalApptID", "atappointmentid");
            SyncCalendarItems(callList, allItems, atItems, existItems, updatedItems, "ATCalSrvcID", "atservicecallid");
            SyncCalendarItems(todoList, allItems, atItems, existItems, updatedItems, "ATCalTodoID", "attodoid");

            if (updatedItems.Count > 0)
            {
                logger.ExtendLog("updatedItems count: " + updatedItems.Count);
                string message = "Updating {0} of {1} Item(s).";
                int newItems = 0;
                WELLERIOManager.ProgressRun.Reset(updatedItems.Count, message);
                WELLERIOManager.ProgressRun.Show();

                // Contains only the nodes that need a write. Matched nodes that already equal
                // their items were left out by SyncCalendarItems.
                foreach (DomNode node in updatedItems.Keys)
                {
                    // The bar is stepped before the work, so a failing item still advances it.
                    WELLERIOManager.ProgressRun.Step();
                    Outlook.AppointmentItem item = updatedItems[node];
                    if (item == null)
                    {
                        // A null entry means no Outlook item matched. UpdateCalendarItem saves the
                        // new appointment, which places it in the default calendar.
                        item = Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olAppointmentItem) as Outlook.AppointmentItem;
                        newItems++;
                        logger.ExtendLog("A New Appointment is gonna to be created. The Subject would be : " + node.GetAttribute("subject"));
                    }
                    try
                    {
                        UpdateCalendarItem(node, item);
                        logger.ExtendLog("Saved Appointment: Subject: " + item.Subject);
                    }
                    catch (Exception ex)
                    {
                        // Logs a readable summary of the failing node before the exception. The
                        // loop then goes on with the next node.
                        string nodeDetail = "Subject: " + FormatSubject(node.GetAttribute("subject")) + "\r\n";
                        nodeDetail += "\tbody: " + node.GetAttribute("body") + "\r\n";
                        nodeDetail += "\tStart: " + DateTime.Parse((node.GetAttribute("startdate").Substring(0, 19))) + "\t";
                        nodeDetail += "End: " + DateTime.Parse(node.GetAttribute("enddate").Substring(0, 19));
                        logger.ExtendLog(nodeDetail);
                        logger.ExceptionLog(ex);
                    }
                }
                WELLERIOManager.ProgressRun.Hide();
                logger.BasicLog("The New Created items count : " + newItems);
                // The modified count is the number of written items minus the created ones; for
                // example, 7 writes including 2 new items logs 2 created and 5 modified.
                logger.BasicLog("The Modified Calendar items count : " + (updatedItems.Count - newItems));
            }

            logger.ExtendLog("Entering Appointment delete loop...");
            logger.ExtendLog("Delete OL appointments count: " + atItems.Count);
            // Deletes every tagged item in the window that no node matched. The membership test
            // uses reference identity: allItems and atItems hold the same wrapper objects, and
            // existItems stores those very references.
            for (int i = 0; i < atItems.Count; i++)
            {
                Outlook.AppointmentItem item = atItems[i] as Outlook.AppointmentItem;

                // ignore recurring appointments
                if (!item.IsRecurring && !existItems.Contains(item))
                {
                    logger.ExtendLog("Deleting the following Appointment: " + item.Subject + " Array entry >" + i.ToString() + "<");
                    item.Delete();
                    logger.ExtendLog("Successfully deleted Array entry >" + i.ToString() + "<");
                }
                else
                {
                    logger.ExtendLog("Array entry >" + i.ToString() + " was bypassed in Delete Appointment loop");
                }
            }

            logger.BasicLog("Get Calendar Items successfully completed.");
        }

        /// <summary>
        /// Stores the IDs returned after contacts were sent. Each newcontact node names an Outlook
        /// contact by entryid and carries newcontactid and newaccountid. These are written to
        /// ATConContactID and ATConAccountID, the property BuildContactLookup later matches on.
        /// </summary>
        public static void SaveContacts(string xmlData)
        {
            XmlDomHelper helper = new XmlDomHelper(xmlData);
            List<DomNode> nList = helper.ReadNodes<DomNode>("//newcontact");

            Outlook._Application app = Globals.ThisAddIn.Application;
            // Every entryid is resolved in the store that holds the default Contacts folder.
            object storeId = (app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts)).StoreID;
            string message = "Updating {0} of {1} Contact(s).";
            WELLERIOManager.ProgressRun.Reset(nList.Count, message);
            WELLERIOManager.ProgressRun.Show();

            foreach (DomNode node in nList)
            {
                Outlook.ContactItem item = app.Session.GetItemFromID(node.GetAttribute("entryid"), storeId) as Outlook.ContactItem;
                Outlook.UserProperties props = item.UserProperties;
                SetUserProperty("ATConContactID", node.GetAttribute("newcontactid"), props);
                SetUserProperty("ATConAccountID", node.GetAttribute("newaccountid"), props);
                item.Save();
                WELLERIOManager.ProgressRun.Step();

                // An empty or missing FullName is logged as an empty string.
                string fullName = !string.IsNullOrEmpty(item.FullName) ? item.FullName.ToString() : string.Empty;
                logger.BasicLog("Saved the following Contact: Contact ID: " + item.UserProperties["ATConContactID"].Value + " FullName: " + fullName);
            }

            WELLERIOManager.ProgressRun.Hide();
        }

        #endregion

        // Clean up all the user properties for all calendar items and contacts items.
        public static void ClearOutUserProperies()
        {
            // Removes the sync user properties written by this class. First it clears calendar
            // items overlapping a window from 21 days ago to one year ahead, then every item of
            // the default Contacts folder. Only items that actually lost a property are saved and
            // counted. Afterwards, imports can no longer match these items by ID, only by the
            // field-based fallbacks.
            string atCalAccountID = "ATCalAccountID";
            string atCalApptID = "ATCalApptID";
            string atCalTodoID = "ATCalTodoID";
            string atActionType = "ATActionType";
            string atCalSrvcID = "ATCalSrvcID";

            string atConContactID = "ATConContactID";
            string atConAccountID = "ATConAccountID";
            try
            {
                Outlook.Application app = Globals.ThisAddIn.Application;

                logger.ExtendLog(" Clean up all the user properies for all calendar start.");
                DateTime nowDate = DateTime.Now;
                DateTime startDate = nowDate.AddDays(-21);
                DateTime endDate = nowDate.AddYears(1);
                // "g" gives the short date and time in the current culture, the form Restrict
                // compares against. The [End]>=start AND [Start]<=end pair selects every item that
                // overlaps the window.
                string filter = "[End]>='" + startDate.ToString("g") + "' AND [Start]<='" + endDate.ToString("g") + "'";
                Outlook.Items items = (app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar)).Items.Restrict(filter);
                // Sorting by Start comes before IncludeRecurrences, the order Outlook needs to
                // expand the occurrences of recurring series.
                items.Sort("[Start]", false);
                items.IncludeRecurrences = true;
                bool isNeedToSave = false;
                int effectItemCount = 0;
                foreach (Outlook.AppointmentItem item in items)
                {
                    isNeedToSave = false;
                    if (item != null)
                    {
                        string itemTip = string.Empty;
                        try
                        {
                            itemTip = "Subject:" + item.Subject + ",Date:" + item.Start.ToShortDateString();
                            Outlook.UserProperties prop = item.UserProperties;
                            if (prop != null && prop.Count > 0)
                            {
                                // Each property is deleted only if present. isNeedToSave records
                                // whether anything was removed, so untouched items are not saved.
                                if (prop[atCalAccountID] != null) { isNeedToSave = true; prop[atCalAccountID].Delete(); }
                                if (prop[atCalApptID] != null) { isNeedToSave = true; prop[atCalApptID].Delete(); }
                                if (prop[atCalTodoID] != null) { isNeedToSave = true; prop[atCalTodoID].Delete(); }
                                if (prop[atActionType] != null) { isNeedToSave = true; prop[atActionType].Delete(); }
                                if (prop[atCalSrvcID] != null) { isNeedToSave = true; prop[atCalSrvcID].Delete(); }
                                if (isNeedToSave)
                                {
                                    item.Save();
                                    effectItemCount++;
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            // A failure on one item is logged with its subject and date, and the
                            // loop moves on to the next item.
                            logger.ExtendLog(" Clean up user properies for the calendar error," + itemTip + ",ErrorMessage:" + e.Message);
                            continue;
                        }
                    }
                }
                logger.ExtendLog(" Clean up all the user properies for all calendar finished, count:" + effectItemCount);

                logger.ExtendLog(" Clean up all the user properies for all contacts items start.");
                Outlook.Items contactItems = app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items;
                int changedCount = 0;
                // The same pattern runs for contacts, clearing ATConContactID and ATConAccountID.
                foreach (Outlook.ContactItem item in contactItems)
                {
                    isNeedToSave = false;
                    if (item != null)
                    {
                        try
                        {
                            Outlook.UserProperties prop = item.UserProperties;
                            if (prop != null && prop.Count > 0)
                            {
                                if (prop[atConContactID] != null) { isNeedToSave = true; prop[atConContactID].Delete(); }
                                if (prop[atConAccountID] != null) { isNeedToSave = true; prop[atConAccountID].Delete(); }
                                if (isNeedToSave)
                                {
                                    item.Save();
                                    changedCount++;
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            logger.ExtendLog(" Clean up user properies for the contact error,First Name:" + item.FirstName + ",Last Name:" + item.LastName + ",ErrorMessage:" + e.Message);
                            continue;
                        }
                    }
                }

                logger.ExtendLog(" Clean up all the user properies for all contacts finished, count:" + changedCount);
            }
            catch (Exception ex)
            {
                // A failure outside the per-item catches ends the whole cleanup, leaving only a
                // log entry.
                logger.ExtendLog("ClearOutUserProperies Exception:" + ex.Message);
            }
        }
        /// <summary>
        /// Returns true when the appointment already equals the node on every ImportCalendarMap
        /// property and on subject, body, start and end; SaveCalendarItems then skips the write.
        /// Mapped values compare as strings, and a missing property reads as empty.
        /// SyncCalendarItems has already cut the node dates to 19 characters and formatted its
        /// subject, so unchanged data compares equal.
        /// </summary>
        public static bool CompareCalendarItem(DomNode node, Outlook.AppointmentItem item)
        {
            Outlook.ItemProperties prop = item.ItemProperties;

            foreach (string key in ImportCalendarMap.Keys)
            {
                string value = ImportCalendarMap[key] as string;
                if (GetPropertyValue(prop, key, string.Empty) != node.GetAttribute(value))
                {
                    return false;
                }
            }

            string subject = item.Subject;
            string body = item.Body;
            string start = item.Start.ToString("s");
            string end = item.End.ToString("s");

            // For the body, null and empty on both sides count as equal, so a null Outlook body
            // does not force an update against an empty attribute.
            return subject == node.GetAttribute("subject") &&
                ((string.IsNullOrEmpty(body) && string.IsNullOrEmpty(node.GetAttribute("body"))) || body == node.GetAttribute("body"))
                && start == node.GetAttribute("startdate") && end == node.GetAttribute("enddate");
        }

        /// <summary>
        /// Writes one node into an appointment and saves it. A mapped value goes to the built-in
        /// property when the name exists, and otherwise to a new text user property. Subject and
        /// body are written only for items of normal sensitivity. Start and end come from the first
        /// 19 characters of the node dates, parsed with DateTime.Parse.
        /// </summary>
        public static void UpdateCalendarItem(DomNode node, Outlook.AppointmentItem item)
        {
            Outlook.ItemProperties prop = item.ItemProperties;
            Outlook.UserProperties p = item.UserProperties;

            foreach (string key in ImportCalendarMap.Keys)
            {
                string value = ImportCalendarMap[key] as string;
                string val = node.GetAttribute(value);
                Outlook.ItemProperty itemProperty = prop[key];

                if (itemProperty == null)
                {
                    Outlook.UserProperty property = p.Add(key, Outlook.OlUserPropertyType.olText, false, Outlook.OlFormatText.olFormatTextText);
                    property.Value = val;
                }
                else
                {
                    itemProperty.Value = val;
                }
            }

            // Only change the subject and body if the appointment has normal sensitivity
            if (item.Sensitivity != Outlook.OlSensitivity.olNormal)
            {
                // Items with any other sensitivity keep the user's own subject and body; the log
                // only records that they were skipped.
                logger.BasicLog(String.Format("The user's appointment is private.   Not updating the subject or body of the appointment from data in the sync.   Starts at {0} Ends at {1}", node.GetAttribute("startdate").Substring(0, 19), node.GetAttribute("enddate").Substring(0, 19)));
            }
            else
            {
                string subject = node.GetAttribute("subject");
                subject = FormatSubject(subject);

                item.Subject = subject;
                item.Body = node.GetAttribute("body");
            }

            // issue [# 613949992] fix application event is always activated
            // set start time
            item.Start = DateTime.Parse(node.GetAttribute("startdate").Substring(0, 19));
            // End is set after Start because changing Start moves End to keep the old duration;
            // writing End second leaves the node's value in place.
            item.End = DateTime.Parse(node.GetAttribute("enddate").Substring(0, 19));

            // #565466023 do not set reminders on items that have already past
            if (item.Start < DateTime.Now)
            {
                // Items that have already started get no reminder, so past items are imported
                // without firing reminders.
                item.ReminderSet = false;
            }

            string location = node.GetAttribute("location");
            // An empty or missing location leaves the item's existing location unchanged.
            if (!string.IsNullOrEmpty(location))
                item.Location = location;
            item.Save();
        }

        /// <summary>
        /// True for a missing property, or for one whose value casts to a null or empty string.
        /// </summary>
        public static bool IsPropteryNullOrEmpty(Outlook.UserProperty property)
        {
            if (property == null || string.IsNullOrEmpty((string)property.Value))
                return true;

            return false;
        }

        /// <summary>
        /// Serializes the selected appointments into an appointments XML string. It returns an
        /// empty string when nothing usable is selected or any exception occurs. Items carrying an
        /// ATCalSrvcID are left out and only logged. A recurring item is expanded into its
        /// occurrences from now to Utils.GetRecurringEndDate(now) that share the series subject. A
        /// plain item becomes one node.
        /// </summary>
        public static string GetSelectedCalendarItems()
        {
            try
            {
                if (Globals.ThisAddIn.Application.ActiveExplorer() == null || Globals.ThisAddIn.Application.ActiveExplorer().Selection == null)
                {
                    return string.Empty;
                }

                Outlook.Application app = Globals.ThisAddIn.Application;
                Outlook.Selection selection = app.ActiveExplorer().Selection;
                List<DomNode> nList = new List<DomNode>();
                HashSet<string> entryIds = new HashSet<string>();
                DateTime nowTime = DateTime.Now;
                DateTime endTime = Utils.GetRecurringEndDate(nowTime);
                bool exportServicecall = false;
                for (int i = 1; i <= selection.Count; i++)
                {
                    Outlook.AppointmentItem item = selection[i] as Outlook.AppointmentItem;
                    if (item != null)
                    {
                        if (IsPropteryNullOrEmpty(item.UserProperties["ATCalSrvcID"]))
                        {
                            // entryIds stops a series from being expanded twice when several
                            // selected items share its EntryID.
                            if (item.IsRecurring && !entryIds.Contains(item.EntryID))
                            {
                                entryIds.Add(item.EntryID);
                                // The recurrence pattern's Parent is the master appointment, whose
                                // Start and End widen the search below.
                                Outlook.AppointmentItem parentItem = item.GetRecurrencePattern().Parent as Outlook.AppointmentItem;
                                // The search runs from the earlier of now and the series start to
                                // the later of endTime and the series end. Occurrences are still
                                // kept only between now and endTime below.
                                DateTime startTime = parentItem.Start > nowTime ? nowTime : parentItem.Start;
                                DateTime searchEndTime = parentItem.End < endTime ? endTime : parentItem.End;

                                string filter = "[End]>='" + startTime.ToString("g") + "' AND [Start]<='" + searchEndTime.ToString("g") + "'";
                                Outlook.Items items = (app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar)).Items.Restrict(filter);
                                items.Sort("[Start]", false);
                                // IncludeRecurrences is set after the Start sort, so the loop sees
                                // individual occurrences rather than only the master.
                                items.IncludeRecurrences = true;
                                foreach (Outlook.AppointmentItem subItem in items)
                                {
                                    // Subject equality is the only tie to the series, so any other
                                    // item with the same subject in that span is exported with it.
                                    if (subItem.Start >= nowTime && subItem.End <= endTime && parentItem.Subject.Equals(subItem.Subject))
                                    {
                                        DomNode node = GetCalendarItem("appointment", subItem);
                                        nList.Add(node);
                                    }
                                }
                            }
                            else
                            {
                                DomNode node = GetCalendarItem("appointment", item);
                                nList.Add(node);
                            }
                        }
                        else
                        {
                            exportServicecall = true;
                        }
                    }
                }

                // display a message to user that some items were not added
                if (nList.Count < selection.Count)
                {
                    // nList.Count is compared with the number of selected items. Expanded series
                    // can add more nodes than there were items, and then this entry is not logged
                    // even if some items were skipped.
                    logger.BasicLog("One or more of the items selected for Send Appointments were not valid Outlook Appointments. These items were ignored by the Send.");
                }

                if (exportServicecall)
                {
                    logger.BasicLog("One or more of the items selected for Send Appointments were Service Calls. These items were ignored by the Send.");
                }

                if (nList.Count > 0)
                {
                    XmlDomHelper helper = new XmlDomHelper();
                    // The root element is appointments. Unlike the contact export, no XML
                    // declaration is prepended here.
                    return helper.toXml<DomNode>(nList, "appointments");
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                logger.BasicLog(string.Format("Error: no calendar item is selected.\n {0}", e.StackTrace));
                return string.Empty;
            }
        }

        /// <summary>
        /// Serializes selected contacts into a contacts XML string with an XML declaration. It
        /// returns an empty string when none qualify, the user declines the limit prompt, or an
        /// exception occurs. When more than Constant.ContactLimiteCount items are selected, the
        /// user is asked first, and Yes sends only the first that many. Each ExportContactMap value
        /// is routed by its prefix into a business, mailing or home child node, or set on the
        /// contact node itself.
        /// </summary>
        public static string GetSelectedContacts()
        {
            try
            {
                if (Globals.ThisAddIn.Application.ActiveExplorer() == null || Globals.ThisAddIn.Application.ActiveExplorer().Selection == null)
                {
                    return string.Empty;
                }

                Outlook.Selection selection = Globals.ThisAddIn.Application.ActiveExplorer().Selection;

                // implement a contact limit in case the user arbitrarily selects a large number of contacts in their inbox
                if (selection.Count > Constant.ContactLimiteCount)
                {
                    // the following line will display a windows form with yes and no buttons
                    if (Utils.ShowQuestion(MessageResource.LimitedContact01 + Constant.ContactLimiteCount + MessageResource.LimitedContact02, ButtonType.Button_Yes_No) == System.Windows.Forms.DialogResult.No)
                    {
                        logger.BasicLog("User has opted not to Send the first " + Constant.ContactLimiteCount + " selected Contacts to Norroro. Send Contacts was cancelled. Total number of selected Contacts: " + selection.Count);
                        return string.Empty;
                    }
                }

                List<DomNode> nList = new List<DomNode>();

                // Prefix lengths are 9, 8 and 5, so Substring drops exactly the prefix and its
                // slash.
                int len = "business/".Length;
                int lenMailing = "mailing/".Length;
                int lenHome = "home/".Length;

                // Both bounds apply, so after a Yes answer only the first ContactLimiteCount items
                // are read.
                for (int i = 1; i <= selection.Count && i <= Constant.ContactLimiteCount; i++)
                {
                    Outlook.ContactItem item = selection[i] as Outlook.ContactItem;
                    if (item != null)
                    {
                        DomNode node = new DomNode("contact");
                        DomNode child = new DomNode("business");
                        DomNode Maling = new DomNode("mailing");
                        DomNode Home = new DomNode("home");
                        Outlook.ItemProperties prop = item.ItemProperties;

                        foreach (string key in ExportContactMap.Keys)
                        {
                            string value = ExportContactMap[key] as string;
                            Outlook.ItemProperty itemProperty = prop[key];
                            // A missing property exports as empty. The (string) cast assumes every
                            // mapped property holds text.
                            string val = itemProperty == null ? string.Empty : (string)itemProperty.Value;
                            if (value.IndexOf("business/") == 0)
                            {
                                // For example, "business/phone" becomes attribute phone on the
                                // business child.
                                child.SetAttribute(value.Substring(len), val);
                            }
                            else if (value.IndexOf("mailing/") == 0)
                            {
                                Maling.SetAttribute(value.Substring(lenMailing), val);
                            }
                            else if (value.IndexOf("home/") == 0)
                            {
                                Home.SetAttribute(value.Substring(lenHome), val);
                            }
                            else
                            {
                                node.SetAttribute(value, val);
                            }
                        }

                        // The middle name is written under the middleinitial attribute whatever
                        // the map contains.
                        node.SetAttribute("middleinitial", item.MiddleName);

                        // E-mail is handled outside the map. An address with no "@" after its
                        // first character is not sent: a non-empty one is logged with its display
                        // name and replaced by an empty string.
                        string emailAddress = item.Email1Address;
                        if (emailAddress == null)
                            emailAddress = string.Empty;
                        else if (emailAddress.IndexOf("@") < 1)
                        {
                            int start = emailAddress.IndexOf("(");
                            int end = emailAddress.IndexOf(")");
                            if (start > 0 && end > start && emailAddress.IndexOf("@") > 0)
                            {
                                emailAddress = emailAddress.Substring(start + 1, end - start - 1);
                            }
                            else
                            {
                                if (emailAddress.Length > 0)
                                {
                                    logger.BasicLog("Could not resolve email address in GetSelectedContacts Address Text: " + emailAddress + " Display Name: " + item.Email1DisplayName);
                                    emailAddress = string.Empty;
                                }
                            }
                        }

                        node.SetAttribute("emailaddress", emailAddress);
                        // Children are appended in the order business, home, mailing, always all
                        // three, even when they have no attributes.
                        node.AppendChild(child);
                        node.AppendChild(Home);
                        node.AppendChild(Maling);

                        nList.Add(node);
                    }
                }

                // display a message to user that some items were not added
                if (nList.Count < Math.Min(selection.Count, Constant.ContactLimiteCount))
                {
                    // The expected count is the selection capped at the limit, so any non-contact
                    // item inside the read range triggers this entry.
                    logger.BasicLog("One or more of the items selected for Send Contacts were not valid Outlook Contacts. These items were ignored by the Send.");
                }

                if (nList.Count > 0)
                {
                    XmlDomHelper helper = new XmlDomHelper();
                    // The XML declaration is prepended as text to the serialized contacts.
                    return "<?xml version=\"1.0\"?>" + helper.toXml<DomNode>(nList, "contacts");
                }

                return string.Empty;
            }
            catch (Exception e)
            {
                logger.BasicLog(string.Format("Error: no contact is selected.\n {0}", e.StackTrace));
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens a new mail addressed to the fixed support address in a window for the user to
        /// finish. Nothing is sent automatically, and Type.Missing keeps the window non-modal.
        /// </summary>
        public static void CreateSupportOnLineMail()
        {
            string contactsEmail = "support@helpdesk.example";                      // official email address
            Outlook.MailItem newMail = Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem) as Outlook.MailItem;
            newMail.To = contactsEmail;
            newMail.Display(Type.Missing);
        }

        public static void SaveToDos(string xmlData)
        {
            XmlDomHelper helper = new XmlDomHelper(xmlData);
            List<DomNode> nList = helper.ReadNodes<DomNode>("//newtodo");
            if (nList.Count == 0)
            {
                logger.BasicLog("No Norroro data to save on Add Calendar: " + xmlData);
                return;
            }

            Outlook._Application app = Globals.ThisAddIn.Application;
            // Every entryid is resolved in the store that holds the default Calendar folder.
            object storeId = (app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar)).StoreID;

            string message = "Updating {0} of {1} ToDo(s).";
            WELLERIOManager.ProgressRun.Reset(nList.Count, message);
            WELLERIOManager.ProgressRun.Show();

            foreach (DomNode node in nList)
            {
                Outlook.AppointmentItem item = app.Session.GetItemFromID(node.GetAttribute("entryid"), storeId) as Outlook.AppointmentItem;
                Outlook.UserProperties props = item.UserProperties;
                SetUserProperty("ATCalTodoID", node.GetAttribute("newtodoid"), props);
                SetUserProperty("ATCalAccountID", node.GetAttribute("newaccountid"), props);
                item.Save();
                WELLERIOManager.ProgressRun.Step();
            }

            WELLERIOManager.ProgressRun.Hide();
        }

        /// <summary>
        /// Stores the IDs returned for appointments exported by GetSelectedCalendarItems. The
        /// node's entryID locates the item, and ATAccountID, ATAppointmentID, ATTodoID and
        /// ATActionType go into the matching ATCal* and ATActionType user properties.
        /// GetCalendarItemsByDate and SyncCalendarItems later read these properties to recognise
        /// the item.
        /// </summary>
        public static void SaveExportedAppointment(string xmlData)
        {
            XmlDomHelper helper = new XmlDomHelper(xmlData);
            List<DomNode> nList = helper.ReadNodes<DomNode>("//appointment");

            Outlook._Application app = Globals.ThisAddIn.Application;
            object storeId = (app.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar)).StoreID;

            string message = "Updating {0} of {1} ToDo(s).";
            WELLERIOManager.ProgressRun.Reset(nList.Count, message);
            WELLERIOManager.ProgressRun.Show();

            for (int i = 0; i < nList.Count; i++)
            {
                DomNode node = nList[i];
                // The attribute is read as entryID with a capital D, the spelling GetCalendarItem
                // writes.
                Outlook.AppointmentItem item = app.Session.GetItemFromID(node.GetAttribute("entryID"), storeId) as Outlook.AppointmentItem;

                if (item.IsRecurring)
                {
                    // A recurring master is narrowed to the occurrence starting at the node's
                    // startdate, since each exported occurrence has its own node. If no occurrence
                    // starts there, the exception is logged and the properties go to the series
                    // item instead.
                    DateTime occurrenceDate = DateTime.Parse((node.GetAttribute("startdate").Substring(0, 19)));
                    try
                    {
                        item = item.GetRecurrencePattern().GetOccurrence(occurrenceDate);
                    }
                    catch (Exception ex)
                    {
                        logger.ExceptionLog(ex);
                    }
                }

                Outlook.UserProperties props = item.UserProperties;
                SetUserProperty("ATCalAccountID", node.GetAttribute("ATAccountID"), props);
                SetUserProperty("ATCalApptID", node.GetAttribute("ATAppointmentID"), props);
                SetUserProperty("ATCalTodoID", node.GetAttribute("ATTodoID"), props);
                SetUserProperty("ATActionType", node.GetAttribute("ATActionType"), props);
                item.Save();
                WELLERIOManager.ProgressRun.Step();
            }

            WELLERIOManager.ProgressRun.Hide();
            logger.BasicLog("Update Outlook calendar items successfully completed.");
        }

        /// <summary>
        /// Filter Norroro appointment list by date range.
        /// </summary>
        /// <param name="apptList"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        private static void FilterImportAppointments(List<DomNode> apptList, string start, string end)
        {
            // Walks backwards so RemoveAt does not shift the entries still to be visited. A node
            // whose dates are missing or shorter than 19 characters throws, is logged and removed.
            for (int i = apptList.Count - 1; i >= 0; i--)
            {
                try
                {
                    DomNode node = apptList[i];
                    // Drops nodes that lie entirely outside the window: an enddate earlier than
                    // start, or a startdate later than end. Nodes touching an edge are kept. The
                    // text comparison matches time order only when the node dates use the same
                    // yyyy-MM-ddTHH:mm:ss layout.
                    if (start.CompareTo(node.GetAttribute("enddate").Substring(0, 19)) > 0 || end.CompareTo(node.GetAttribute("startdate").Substring(0, 19)) < 0)
                    {
                        apptList.RemoveAt(i);
                    }
                }
                catch (Exception ex)
                {
                    logger.ExceptionLog(ex);
                    apptList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Sync Norroro appointment list with user's calendar items of outlook.
        /// </summary>
        /// <param name="apptList">Norroro appointment list</param>
        /// <param name="allItems">Outlook appointment list of Norroro synced criteria</param>
        /// <param name="norroroItems">Outlook appointment list of Norroro synced</param>
        /// <param name="existItems">Matched calendar list</param>
        /// <param name="updatedItems">Non-match Norroro appointment list</param>
        /// <param name="outlookId">Outlook planned property</param>
        /// <param name="norroroId">Norroro planned property</param>
        private static void SyncCalendarItems(List<DomNode> apptList, ArrayList allItems, ArrayList norroroItems, HashSet<Outlook.AppointmentItem> existItems, Dictionary<DomNode, Outlook.AppointmentItem> updatedItems, string outlookId, string norroroId)
        {
            // For each node, first searches the tagged items for the node's ID in the outlookId
            // user property. Failing that, it searches all items for the formatted subject plus
            // exactly equal start and end, to the second. A matched item goes into existItems, and
            // its node is queued with it only if CompareCalendarItem finds a difference. An
            // unmatched node is queued with null so that a new item is created.
            for (int i = 0; i < apptList.Count; i++)
            {
                DomNode node = apptList[i];
                // Cutting to 19 characters drops anything after the seconds.
                // FilterImportAppointments has already removed nodes whose dates are too short for
                // this Substring.
                string start = node.GetAttribute("startdate").Substring(0, 19);
                string end = node.GetAttribute("enddate").Substring(0, 19);
                string subject = node.GetAttribute("subject");
                subject = FormatSubject(subject);
                Outlook.AppointmentItem match = null;
                string id = node.GetAttribute(norroroId); // #634616899
                bool found = false;

                //issue 618486337-redundant Outlook calendar events added due to preexisting sync, we add if statement
                // #639420223 - import items to Outlook may have duplicate event.
                for (int j = 0; j < norroroItems.Count; j++)
                {
                    Outlook.AppointmentItem item = norroroItems[j] as Outlook.AppointmentItem;
                    // The property value is compared through string.Equals(object), so only a
                    // string value with the same text matches.
                    if (item.UserProperties[outlookId] != null && id.Equals(item.UserProperties[outlookId].Value))
                    {
                        found = true;
                        match = item;
                        break;
                    }
                }

                if (!found)
                {
                    for (int j = 0; j < allItems.Count; j++)
                    {
                        Outlook.AppointmentItem item = allItems[j] as Outlook.AppointmentItem;

                        // This fallback match requires subject, start and end together, all as
                        // text.
                        if (subject.Equals(item.Subject))
                        {
                            if (start.Equals(item.Start.ToString("s")))
                            {
                                if (end.Equals(item.End.ToString("s")))
                                {
                                    found = true;
                                    match = item;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (!found)
                {
                    updatedItems.Add(node, null);
                }
                else
                {
                    // #639420223 - maybe formated subject
                    node.SetAttribute("subject", subject);
                    // Writes the trimmed dates and formatted subject back to the node, so
                    // CompareCalendarItem and UpdateCalendarItem work with the same values this
                    // match used.
                    node.SetAttribute("startdate", start);
                    node.SetAttribute("enddate", end);
                    // The item is added whether or not it changes, which keeps it out of the
                    // delete loop in SaveCalendarItems.
                    existItems.Add(match);
                    if (!CompareCalendarItem(node, match))
                    {
                        updatedItems.Add(node, match);
                    }
                }
            }
        }

        /// <summary>
        /// Format the subject of calendar: first line only, at most 150 characters, default text when empty
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        private static string FormatSubject(string subject)
        {
            // For example, "Lunch\nRoom 4" becomes "Lunch", and a 200-character single-line
            // subject is cut to its first 150 characters. A newline at position 0 does not count,
            // so such a subject goes to the length check instead.
            if (subject.Length > 0)
            {
                int index = subject.IndexOf("\n");
                if (index > 0)
                {
                    subject = subject.Substring(0, index);
                }
                else if (subject.Length > 150)
                {
                    subject = subject.Substring(0, 150);
                }
            }
            else
            {
                // An empty subject gets this fixed text. Matching uses the same text, so an item
                // created from an empty subject is found again by the subject fallback.
                subject = "Appointment Retrieved from Norroro (No Subject)";
            }

            return subject;
        }

        /// <summary>
        /// Get items in outlook calendar matched appointment
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="allItems"></param>
        /// <param name="norroroItems"></param>
        /// <returns></returns>
        private static bool GetCalendarItemsByDate(DateTime startDate, DateTime endDate, ref ArrayList allItems, ref ArrayList norroroItems)
        {
            // Fills allItems with every appointment in the default calendar that overlaps the
            // window, and norroroItems with those carrying ATCalAccountID. The lists passed in are
            // filled in place. If any Outlook call throws, the message is logged and false is
            // returned; the lists may then be partly filled, and SaveCalendarItems stops.
            try
            {
                string filter = "[End]>='" + startDate.ToString("g") + "' AND [Start]<='" + endDate.ToString("g") + "'";
                Outlook.Items items = (Globals.ThisAddIn.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar)).Items.Restrict(filter);
                // IncludeRecurrences stays off here, so a recurring series appears as its master
                // item rather than as separate occurrences.
                items.Sort("[Start]", false);

                // issue 613921660 - test for crashes caused by recurring items
                for (int j = 1; j <= items.Count; j++)
                {
                    // Items that are not appointments fail the as-cast and are skipped.
                    Outlook.AppointmentItem outlookItem = items[j] as Outlook.AppointmentItem;

                    if (outlookItem != null)
                    {
                        allItems.Add(outlookItem);
                        string outlookItemTip = !string.IsNullOrEmpty(outlookItem.Subject) ? outlookItem.Subject.ToString() : string.Empty;
                        logger.ExtendLog("allitems appointment subject: " + outlookItemTip + "|" + outlookItem.Start.ToString("g") + "|" + outlookItem.End.ToString("g"));
                        // An item counts as tagged by the presence of ATCalAccountID alone,
                        // whatever its value.
                        if (outlookItem.UserProperties["ATCalAccountID"] != null)
                        {
                            logger.ExtendLog("atitems appointment subject: " + outlookItemTip + "|" + outlookItem.Start.ToString("g") + "|" + outlookItem.End.ToString("g"));
                            norroroItems.Add(outlookItem);
                        }
                    }
                }
                logger.ExtendLog("atItems Appointment count: " + norroroItems.Count);
                logger.ExtendLog("allItems Appointment count: " + allItems.Count);

                return true;
            }
            catch (Exception e)
            {
                logger.BasicLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the property's value as text, or defaultVal when the item has no property of
        /// that name.
        /// </summary>
        private static string GetPropertyValue(Outlook.ItemProperties properties, string property, string defaultVal)
        {
            Outlook.ItemProperty itemProperty = properties[property];
            return itemProperty != null ? itemProperty.Value.ToString() : defaultVal;
        }

        /// <summary>
        /// Builds the export node for one appointment. Sync IDs come from user properties, with
        /// defaults that depend on recurrence and the configured CalItemType. Dates are written in
        /// "s" form, or in a special form for all-day items. Descriptive fields such as subject,
        /// location, body and sensitivity are copied as text.
        /// </summary>
        private static DomNode GetCalendarItem(string type, Outlook.AppointmentItem item)
        {
            DomNode node;
            Outlook.ItemProperties properties = item.ItemProperties;

            // #578432100
            node = new DomNode(type);
            node.SetAttribute("ATActionType", GetPropertyValue(properties, "ATActionType", WELLERIOManager.ConfigInfo.GetAttribute("CalToDoActionTypeID")));
            node.SetAttribute("ATTodoID", GetPropertyValue(properties, "ATCalTodoID", "0"));
            bool isRecurring = item.IsRecurring;

            bool todoFlag = !IsPropteryNullOrEmpty(item.UserProperties["ATCalTodoID"]);
            bool apptFlag = !IsPropteryNullOrEmpty(item.UserProperties["ATCalApptID"]);

            bool calItemType = "1".Equals(WELLERIOManager.ConfigInfo.GetAttribute("CalItemType"));

            bool actionTypeFlag = !IsPropteryNullOrEmpty(item.UserProperties["ATActionType"]);

            #region Reset attribute

            string apptId = string.Empty;
            string todoId = string.Empty;
            string actionType = string.Empty;

            if (isRecurring || (!calItemType && !todoFlag))
            {
                apptId = "0";
            }

            if (!isRecurring && calItemType && !apptFlag)
            {
                todoId = "0";
            }

            // A stored user property always wins over these defaults, because GetPropertyValue
            // returns it when present.
            node.SetAttribute("ATAppointmentID", GetPropertyValue(properties, "ATCalApptID", apptId));
            node.SetAttribute("ATTodoID", GetPropertyValue(properties, "ATCalTodoID", todoId));

            if (calItemType && !apptFlag)
            {
                actionType = WELLERIOManager.ConfigInfo.GetAttribute("CalToDoActionTypeID");
            }

            node.SetAttribute("ATActionType", GetPropertyValue(properties, "ATActionType", actionType));

            node.SetAttribute("is_recurring", isRecurring ? "true" : "false");
            string start = item.Start.ToString("s");
            string end = item.End.ToString("s");
            if (item.AllDayEvent)
            {
                // The first 10 characters of the "s" form are the date. An all-day event's End is
                // midnight after its last day, so one day is subtracted and 23:59 appended; a
                // one-day event therefore runs from 00:01 to 23:59 on the same date.
                start = start.Substring(0, 10) + " 00:01";
                end = string.Format("{0:yyyy-MM-dd}", (item.End).AddDays(-1)) + " 23:59";
            }

            node.SetAttribute("startdate", start);
            node.SetAttribute("enddate", end);
            #endregion

            node.SetAttribute("ATAccountID", GetPropertyValue(item.ItemProperties, "ATCalAccountID", string.Empty));
            node.SetAttribute("entryID", item.EntryID);
            node.SetAttribute("subject", item.Subject);
            node.SetAttribute("location", item.Location);
            node.SetAttribute("alldayevent", item.AllDayEvent.ToString());
            node.SetAttribute("duration", item.Duration.ToString());
            // Organizer is exported through ToString.
            node.SetAttribute("organizer", item.Organizer.ToString());
            node.SetAttribute("importance", item.Importance.ToString());
            node.SetAttribute("sensitivity", item.Sensitivity.ToString());
            node.SetAttribute("body", item.Body);
            return node;
        }

        /// <summary>
        /// Creates the named text user property when the item lacks it, then overwrites its value.
        /// The caller still has to save the item.
        /// </summary>
        private static void SetUserProperty(string property, string value, Outlook.UserProperties props)
        {
            Outlook.UserProperty prop = props[property];
            if (prop == null)
            {
                prop = props.Add(property, Outlook.OlUserPropertyType.olText, false, Outlook.OlFormatText.olFormatTextText);
            }
            prop.Value = value;
        }

        /// <summary>
        /// Turns every attribute of the node at path into one map entry, from attribute name to
        /// attribute value. A missing node, or one without attributes, gives an empty map.
        /// Attribute names are unique within an element, so Add never meets a duplicate key.
        /// </summary>
        private static Hashtable LoadMappingConfig(XmlDomHelper helper, string path)
        {
            // import mapping
            DomNode mappingNode = helper.ReadNode<DomNode>(path);
            Hashtable map = new Hashtable();
            if (mappingNode != null && mappingNode.GetAttributes().Count > 0)
            {
                foreach (string key in mappingNode.GetAttributes())
                {
                    map.Add(key, mappingNode.GetAttribute(key));
                }
            }

            return map;
        }
    }
}
