/*
 * Wraps an Outlook MailItem as an INode: it reads and writes item properties, works out sender and
 * To-line addresses, and prepares attachments for upload. GetAttribute handles a few names
 * specially (received time, a fixed-position slice of the subject, sender and To addresses) and
 * otherwise falls back to ItemProperties; the To-address path is the only place CanEmail is set.
 * GetUploadedAttachments is the attachment entry point: it resets the result flags and lists,
 * saves allowed attachments into a timestamp-named folder and zips them. When that zip is too big,
 * it repacks the zip's entries into numbered part zips. The caller then reads the upload list from
 * Attachments, size problems from the Exceed flags and rejected extensions from InvalidExtensions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;


namespace EvnoVel
{
	/// <summary>
	/// Each instance keeps its own attachment results, and every GetUploadedAttachments call
	/// rebuilds them from scratch.
	/// </summary>
	public class OlMail : INode
	{

		#region Member
		/// <summary>
		/// These characters are stripped from the base name of each saved attachment by
		/// RemoveChars.
		/// </summary>
		private string[] invalidChars = { "'", "#" };
		private static Logger logger = new Logger(typeof(OlMail)); 
		#endregion

		#region Properties and Fields

		/// <summary>
		/// May be null; HasAttachment and GetAttribute then give empty results.
		/// </summary>
		public MailItem Item { get; private set; }

		/// <summary>
		/// Starts false and changes only when GetAttribute is asked for "ReceivedName": it becomes
		/// true when every To recipient resolved, and false otherwise.
		/// </summary>
		public bool CanEmail { get; private set; }

		/// <summary>
		/// Counts the raw Outlook attachments before any filtering, so it can be true while
		/// NeededUpload stays false.
		/// </summary>
		public bool HasAttachment
		{
            get 
			{
                if (Item == null)
                    return false;
                return (Item.Attachments.Count > 0);
            }
		}

        /// <summary>
        /// True only after GetUploadedAttachments produced at least one upload entry.
        /// </summary>
        public bool NeededUpload
        {
            get
            {
                if (Attachments == null)
                    return false;
                else
                    return (Attachments.Count > 0);
            }
        }

        /// <summary>
        /// Empty until GetUploadedAttachments creates the folder from FolderName.
        /// </summary>
        public string UploadDirectory { get; private set; }

        /// <summary>
        /// Full paths of saved files that passed the extension, size and non-empty checks; only
        /// these go into the combined zip.
        /// </summary>
        public List<string> ValidAttachments { get; private set; }

		/// <summary>
		/// Set when a saved attachment is larger than MaxSingleFileSize; that file is left out of
		/// the zip.
		/// </summary>
		public bool ExceedSingleFileSize { get; private set; }

		/// <summary>
		/// Set when the upload became more than one entry, or when the single combined zip is
		/// larger than BatchFileSize.
		/// </summary>
		public bool ExceedBatchFileSize { get; private set; }

		/// <summary>
		/// Set when the combined zip is over a positive MaxBatchFileSize; SmartZipFile then stops
		/// early and adds nothing to Attachments.
		/// </summary>
		public bool ExceedMaxBatchFileSize { get; private set; }

		/// <summary>
		/// Gets one entry per rejected attachment, so the same extension can appear more than once.
		/// </summary>
		public List<string> InvalidExtensions { get; private set; }

		/// <summary>
		/// The upload list: either the one combined zip, or numbered part zips plus oversize files
		/// that are left unzipped.
		/// </summary>
		public List<Attachment> Attachments { get; private set; }

        public string FolderName { get; private set; }
        #endregion

        #region Constructors

		public OlMail(MailItem email)
		{
            CanEmail = false;
			Item = email;
            UploadDirectory = String.Empty;
			ValidAttachments = new List<string>();
            ExceedSingleFileSize = false;
            ExceedBatchFileSize = false;
            InvalidExtensions = new List<string>();
            ExceedMaxBatchFileSize = false;
            Attachments = new List<Attachment>();
            // Names both the upload folder and the zip files. FFF drops trailing zeros, so 15
            // March at 14:25:30.120 gives "031514253012".
            FolderName = DateTime.Now.ToString("MMddHHmmssFFF");
		} 

        private OlMail()
        {
        }
        #endregion 

        #region Methods

        public void Save()
        {

        }

        /// <summary>
        /// return an attribute for an MailItem. the ReceivedTime attribute is Outlook specific.
        /// </summary>
        public string GetAttribute(string name)
        {
            // Starts empty and stays empty for a null Item, an empty name, an unknown name or any
            // failure.
            string attribute = string.Empty;
            if (Item != null && !String.IsNullOrEmpty(name))
            {
                try
                {
                    if (name.Equals("ReceivedTime"))
                    {
                        attribute = Item.ReceivedTime.ToString();
                    }
                    else if (name.Equals("Ticket"))
                    {
                        string ticket = string.Empty;
                        // IndexOf finds the first match, so the subject qualifies only when its
                        // first "T" is at index 23 and its first "." is at index 32; the result is
                        // then the 14 characters from index 23.
                        if (Item.Subject != null && Item.Subject.IndexOf("T") == 23 &&
                            Item.Subject.IndexOf(".") == 32 && Item.Subject.Substring(23).Length >= 14)
                        {
                            ticket = Item.Subject.Substring(23, 14);
                        }
                        attribute = ticket;
                    }
                    else if (name.Equals("SenderEmailAddress"))
                    {
                        // It gets the email address of the sender, and also makes sure that email 
                        // address is formatted properly before returning.
                        string sender = string.Empty;
                        string currentUserEmail = string.Empty;
                        string sentEmailAddress = string.Empty;
                        // Holds the logged-in user's primary SMTP address, which is used below to
                        // tell whether a sent item came from this user. GetExchangeUser gives null
                        // for a non-Exchange account, which leaves this empty.
                        var user = Globals.ThisAddIn.Application.ActiveExplorer().Session.CurrentUser.AddressEntry.GetExchangeUser();
                        if (user != null)
                        {
                            currentUserEmail = user.PrimarySmtpAddress;
                        }

                        // if the email has been sent, we get specific information to
                        // ensure the right email is being returned.
                        if (Item.Sent)
                        {
                            // An Exchange sender address is not in SMTP form, so it is turned into
                            // a recipient and its Exchange user's primary SMTP address is read
                            // instead.
                            if (Item.SenderEmailType == "EX")
                            {
                                sentEmailAddress = Globals.ThisAddIn.Application.Session.
                                    CreateRecipient(Item.SenderEmailAddress).
                                    AddressEntry.GetExchangeUser().PrimarySmtpAddress;
                            }
                            else
                            {
                                sentEmailAddress = Item.SenderEmailAddress;
                            }
                        }

                        // if the email that was sent is not the same as the email used to log
                        // in to outlook, we return that email.  Otherwise lets try and grab the 
                        // email address of someone on the to line.
                        if (!string.IsNullOrEmpty(sentEmailAddress) && !(sentEmailAddress.Equals(currentUserEmail)))
                        {
                            sender = sentEmailAddress;
                        }
                        else
                        {
                            // if we have no recipients we can't get a valid email address.
                            if (Item.Recipients.Count > 0)
                            {
                                // Recipients is 1-based in the Outlook object model, so index 1 is
                                // the first recipient.
                                PropertyAccessor mailPropertyAccessor =
                                    Item.Recipients[1].PropertyAccessor;
                                // if the email address is resolved properly when we can get the 
                                // appropriate email address. Let's test if it's an exchange 
                                // user or a standard email type and get the email address and 
                                // store it in sender.
                                if (Item.Recipients[1].Resolved)
                                {
                                    if (Item.Recipients[1].AddressEntry.Type == "EX")
                                    {
                                        sender = mailPropertyAccessor.
                                            GetProperty(PropertySmtpAddress).ToString();
                                    }
                                    else
                                    {
                                        sender = Item.Recipients[1].Address;
                                    }
                                }
                            }
                        }

                        // lets make sure the sender string contains our @ symbol.  If it doesn't, 
                        // we should return an empty string.
                        if (sender == null || sender.IndexOf("@") < 0)
                        {
                            sender = string.Empty;
                        }

                        logger.BasicLog("Email address from Outlook: " + sender);

                        // now return the email address.
                        attribute = sender;
                    }
                    else if (name.Equals("ReceivedName"))
                    {
                        // first lets make sure we have all the email addresses and names 
                        // resolved for the recipients of this email.
                        string recipients = string.Empty;
                        string badRecipients = string.Empty;
                        Item.Recipients.ResolveAll();

                        // the recipient type 1 is for the To line.
                        foreach (Recipient recipient in Item.Recipients)
                        {
                            if (recipient.Type == (int)OlMailRecipientType.olTo)
                            {
                                if (recipient.Resolved)
                                {
                                    if (recipient.AddressEntry.Type == "EX")
                                    {
                                        PropertyAccessor mailPropertyAccessor =
                                            recipient.PropertyAccessor;
                                        // now lets concatenate it to our return value.
                                        if (String.IsNullOrWhiteSpace(recipients))
                                        {
                                            recipients = mailPropertyAccessor.
                                                GetProperty(PropertySmtpAddress).ToString();
                                        }
                                        else
                                        {
                                            recipients = recipients + ";" +
                                                mailPropertyAccessor.GetProperty(PropertySmtpAddress).ToString();
                                        }
                                    }
                                    else
                                    {
                                        if (String.IsNullOrWhiteSpace(recipients))
                                        {
                                            recipients = recipient.Address;
                                        }
                                        else
                                        {
                                            recipients = recipients + ";" + recipient.Address;
                                        }
                                    }
                                }
                                // this one is a bit janky because we need to test if they want to
                                // edit invalid recipients.  we should have told the user about 
                                // this before they tried to submit an email to norroro, 
                                // this is our last and final line of defense.
                                else
                                {
                                    if (badRecipients.Length == 0)
                                    {
                                        // Each unresolved entry is listed by display name, one per
                                        // line, under a heading line.
                                        badRecipients = "The following emails are not properly formatted: \n \n" + recipient.Name;
                                    }
                                    else
                                    {
                                        badRecipients = badRecipients + "\n" + recipient.Name;
                                    }
                                }
                            }
                        }

                        // if any of the recipients are bad, we should stop the submission of 
                        // this email to norroro.
                        if (badRecipients.Length > 0)
                        {
                            // The result is then a message rather than an address list, and only
                            // CanEmail tells the two outcomes apart.
                            recipients = badRecipients +
                                "\n\nPlease remove or correct these addresses and try again.";
                            logger.BasicLog(recipients);
                            CanEmail = false;
                        }
                        else
                        {
                            logger.BasicLog("Email address from Outlook: " + recipients);
                            CanEmail = true;
                        }

                        // return
                        attribute = recipients;
                    }
                    // for anything we don't have an explicit setter for,
                    // we'll use the getter but no parsing to make sure
                    // we have a valid email address
                    else if (Item.ItemProperties[name] != null)
                    {
                        // The "as string" cast gives null for a value that is not a string, and
                        // the check below turns that null into an empty string.
                        attribute = Item.ItemProperties[name].Value as string;
                    }
                }
                catch (System.Exception error)
                {
                    logger.BasicLog(String.Format("Error: the attribute '{0}' of MailItem doesn't get value.", name));
                    logger.ErrorLog(error);
                }
            }
            // Makes sure callers never get null back.
            if (string.IsNullOrEmpty(attribute))
                attribute = string.Empty;
            return attribute;
        }

        /// <summary>
        /// Enumerates every property of the item; Item has to be non-null.
        /// </summary>
        public IEnumerator GetAttributeKeys()
        {
            return Item.ItemProperties.GetEnumerator();
        }

        public void SetAttribute(string name, string value)
        {
            // An existing property is overwritten in place. Otherwise a text user property is
            // created, with AddToFolderFields true, and then assigned.
            if (Item.ItemProperties[name] != null)
            {
                Item.ItemProperties[name].Value = value;
            }
            else
            {
                Item.UserProperties.Add(name, OlUserPropertyType.olText, true, OlFormatText.olFormatTextText);
                Item.UserProperties[name].Value = value;
            }

            // Each call saves the whole item, so every change is written at once.
            Item.Save();
        }

        public void AppendChild(INode node)
        {
        }

        public IEnumerator GetChildren()
        {
            // Always empty, so a mail has no children in the INode tree.
            List<OlMail> list = new List<OlMail>();
            return list.GetEnumerator();
        }

        public void Send()
        {
            Item.Send();
        }

        public void GetUploadedAttachments()
        {
            // The reset means a second call never carries results from an earlier one, including
            // when the mail has no attachments.
            ExceedBatchFileSize = false;
            ExceedSingleFileSize = false;
            ExceedMaxBatchFileSize = false;
            Attachments = new List<Attachment>();
            ValidAttachments = new List<string>();
            InvalidExtensions = new List<string>();
            logger.ExtendLog("start the GetUploadedAttachments() function.");
			if (HasAttachment)
			{
                try
                {
                    // Creates or gets the folder named by FolderName; SaveAttachments writes
                    // nothing if this folder does not exist.
                    UploadDirectory = Utils.GetDirectory(FolderName);
                    SaveAttachments(UploadDirectory);
                    if (ValidAttachments != null && ValidAttachments.Count > 0)
                    {
                        // The combined zip sits inside the upload folder and is named after it,
                        // for example 031514253012.zip.
                        string file = UploadDirectory + "\\" + FolderName + ".zip";
                        SmartZipFile(file, ValidAttachments);
                        // More than one entry means SmartZipFile split the upload. With one entry
                        // or none, the combined zip's size on disk decides the flag instead.
                        ExceedBatchFileSize = ((Attachments.Count > 1) ? true : false);
                        if (!ExceedBatchFileSize)
                        {
                            using (FileStream fs = new FileStream(file, FileMode.Open,
                                FileAccess.Read))
                            {
                                if (fs.Length > Constant.BatchFileSize)
                                    ExceedBatchFileSize = true;
                                fs.Close();
                            }
                        }				
                    }
                }
                catch (System.Exception error)
                {
                    // Clears partial results so callers never see a half-filled upload list after
                    // the exception.
                    ExceedBatchFileSize = false;
                    ExceedSingleFileSize = false;
                    ExceedMaxBatchFileSize = false;
                    Attachments = new List<Attachment>();
                    ValidAttachments = new List<string>();
                    InvalidExtensions = new List<string>();
                    logger.ExtendLog("Get uploaded attachments failed.");
                    logger.ErrorLog(error);
                    // DeleteFolderAndFiles logs and swallows its own errors, so the exception
                    // rethrown below is still the original one.
                    DeleteFolderAndFiles(UploadDirectory);
                    throw;
                }
			}
            logger.ExtendLog("end the GetUploadedAttachments() function.");
		}

        /// <summary>
        /// Cleanup is best effort: failures are only logged, and the caller keeps going.
        /// </summary>
        public void DeleteFolderAndFiles(string folderPath)
        {
            logger.ExtendLog("start the DeleteFolderAndFiles function.");
            try
            {
                Utils.DeleteFolderAndFiles(folderPath);
            }
            catch (System.Exception error)
            {
                logger.ExtendLog(String.Format("Delete Folder and Files failed, folder path is :{0}", folderPath));
                logger.ErrorLog(error);
            }
            logger.ExtendLog("end the DeleteFolderAndFiles function.");
        }

		#endregion

		#region Private Methods

		private void SaveAttachments(string path)
		{
            logger.ExtendLog("start the SaveAttachments() function. path=" + path);
			// Does nothing unless the mail has attachments and the target folder already exists.
			if (HasAttachment && Directory.Exists(path))
            {
                // first lets get our allowed - and blocked - filetypes.
                string[] FileTypes = Constant.AttachmentFileType.Split(';');

                // lets run through each file attached to the email and see if it should
                // be allowed to save or not.
                foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in Item.Attachments)
                {
                    string extension = Utils.GetExtension(attachment.FileName);
                    // A rejected attachment is never written to disk; only its extension is
                    // recorded.
                    if (!Utils.IsValidExtension(extension, FileTypes))
                    {
                        InvalidExtensions.Add(extension);
                        continue;
                    }

					string fileName = attachment.FileName;
                    // Strips the characters first, then avoids name clashes. For example,
                    // "Q#1's.pdf" becomes "Q1s.pdf", or "Q1s_(1).pdf" if that name is already
                    // taken.
                    fileName = RemoveChars(fileName, invalidChars);
                    fileName = GetFilename(path, fileName);
					string filePath = path + "\\" + fileName;
                    FileStream fs = null;
                    try
                    {
                        // The size is known only after saving, so an oversize or empty file stays
                        // in the folder but is not added to ValidAttachments.
                        attachment.SaveAsFile(filePath);
                        fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                        if (fs.Length > Constant.MaxSingleFileSize)
                        {
                            ExceedSingleFileSize = true;
                            fs.Close();
                            fs = null;
                            continue;
                        }
						//
						// If the size of the attachment is zero, then do not attempt to send it up. 
						//
						if (fs.Length == 0)
						{
							fs.Close();
							fs = null;
					
							logger.ExtendLog(String.Format("File length is 0. filename is :{0}", attachment.FileName));
							continue;
						}
                        else
                        {
                            fs.Close();
                            fs = null;
                        }
                    }
                    catch (System.Exception error)
                    {
                        // Any save or open failure is logged and rethrown, which makes
                        // GetUploadedAttachments clear its results and delete the folder.
                        logger.ExtendLog("Save file to the upload folder failed. filename is :" + filePath);
                        logger.ErrorLog(error);
                        if (fs != null)
                            fs.Close();
                        throw;
                    }
                    // Reached only by files that are within the size limit and not empty.
                    ValidAttachments.Add(filePath);
				}
            }
            logger.ExtendLog("end the SaveAttachments() function.");
		}

        /// <summary>
        /// Zips every valid file into targetFile. A zip within MaxSingleFileSize becomes the single
        /// upload entry. A larger zip sets ExceedMaxBatchFileSize if it also passes a positive
        /// MaxBatchFileSize; otherwise its entries are repacked into part zips.
        /// </summary>
        private void SmartZipFile(string targetFile, List<string> sourceFiles)
        {
            FileStream fs = null;
            logger.ExtendLog("start the SmartZipFile() function.");
            try
            {
                Utils.ZipFile(targetFile, sourceFiles);


                fs = new FileStream(targetFile, FileMode.Open, FileAccess.Read);
                if (fs.Length > Constant.MaxSingleFileSize)
                {
                    // A MaxBatchFileSize of zero or less turns this cap off.
                    if (Constant.MaxBatchFileSize > 0 && fs.Length > Constant.MaxBatchFileSize)
                    {
                        ExceedMaxBatchFileSize = true;
                        fs.Close();
                        return;
                    }
                    fs.Close();
                    fs = null;
                    // The entries read from the zip are sorted and split here, while ZipFile adds
                    // its results to the Attachments property.
                    List<Attachment> entries = Utils.GetZipEntry(targetFile);

                    if (entries != null && entries.Count > 0)
                    {
                        // The entries are ordered by AttachmentCompareClass before packing, and
                        // that order decides which files end up in which part.
                        entries.Sort(new AttachmentCompareClass());

                        string tempTargetFile = UploadDirectory + "\\" + FolderName;
                        // Part names add a three-digit suffix and ".zip" to the folder path plus
                        // FolderName.
                        ZipFile(tempTargetFile, 0, entries);
                    }
                }
                else
                {
                    FileInfo fileInfo  = new FileInfo(targetFile);
					// The combined zip is recorded with its size on disk and marked as zipped.
					Attachments.Add(new Attachment(targetFile, fileInfo.Length, true));
					fs.Close();
                    fs = null;
                }
            }
            catch (System.Exception error)
            {
                logger.ExtendLog(String.Format("Smart zip file failed, the taget file name is :{0}, the source file list is {1}.",
                                                targetFile, sourceFiles.ToString()));
                logger.ErrorLog(error);
                if (fs != null)
                    fs.Close();
                throw;
            }
            logger.ExtendLog("end the SmartZipFile() function.");
		}

        /// <summary>
        /// Packs entries into numbered part zips, one part per recursive call. Each pass removes
        /// the entries it handled from the caller's list, so that list is consumed as a side
        /// effect.
        /// </summary>
        private void ZipFile(string targetFile, int suffix, List<Attachment> attachments)
        {
            if (attachments == null || attachments.Count == 0)
                return;

			logger.ExtendLog("start the ZipFile() function.");

            long length = 0;
            List<string> files = new List<string>();
            List<Attachment> handled = new List<Attachment>();
            for (int i = 0; i < attachments.Count; i++)
            {
                Attachment att = attachments[i];
                // An entry whose compressed size alone is over the limit is uploaded as its own
                // unzipped file, using its path in the upload folder.
                if (att.CompressedSize > Constant.MaxSingleFileSize)
                {
                    att.Zipped = false;
                    att.FileName = UploadDirectory + "\\" + att.FileName;
					Attachments.Add(att);
                    handled.Add(attachments[i]);
                }
                else
                {
                    // The running total keeps growing after it passes the limit, so every later
                    // entry waits for the next pass. For example, with a limit of 10 and sizes 4,
                    // 5 and 3, part 000 gets the first two and part 001 gets the 3.
                    length = length + attachments[i].CompressedSize;
                    if (length <= Constant.MaxSingleFileSize)
                    {
                        handled.Add(attachments[i]);
                        files.Add(UploadDirectory + "\\" + attachments[i].FileName);
                    }
                }
            }

			if (files.Count > 0)
			{
				// A suffix of 0 gives "...000.zip", and a suffix of 1 gives "...001.zip".
				string partFile = targetFile + string.Format("{0:D3}", suffix) + ".zip";
				Utils.ZipFile(partFile, files);
				logger.ExtendLog("zip file success. filename=" + partFile);

				Attachment attachment = new Attachment();
				attachment.Zipped = true;
				attachment.FileName = partFile;

				Attachments.Add(attachment);
			}
            // The first entry of each pass is always handled, because it is either oversize or
            // fits on its own, so the list shrinks every pass and the recursion ends.
            foreach (Attachment att in handled)
            {
                attachments.Remove(att);
            }

            if (attachments.Count > 0)
            {
                ZipFile(targetFile, suffix + 1, attachments);
            }
            logger.ExtendLog("end the ZipFile() function.");
        }

        /// <summary>
        /// Returns a file name, not a path. If "a.txt" is taken, it tries "a_(1).txt", then
        /// "a_(2).txt", and so on until a name is free in the folder.
        /// </summary>
        private string GetFilename(string folderPath, string fileName)
        {
            string target = folderPath + "\\" + fileName;
            if (!File.Exists(target))
                return fileName;

            int i = 1;
            string strTarget = String.Empty;
            string ext = Path.GetExtension(target);
            string strName = Path.GetFileNameWithoutExtension(target);
            while (true)
            {
                strTarget = strName + "_(" + i.ToString() + ")" + ext;
                target = folderPath + "\\" + strTarget;
                if (!File.Exists(target))
                    break;
                i++;
            }
            return strTarget;
        }

        /// <summary>
        /// Only the base name is cleaned and the extension is kept. A base name left empty becomes
        /// "1", so "#.doc" becomes "1.doc".
        /// </summary>
        private string RemoveChars(string name, string[] array)
        {
            string fileName = name;
            if (array == null || array.Length == 0)
                return fileName;
            string ext = Path.GetExtension(fileName);
            string baseName = Path.GetFileNameWithoutExtension(fileName);

            foreach (string s in array)
            {
                baseName = baseName.Replace(s, String.Empty);
            }
            if( String.IsNullOrEmpty(baseName))
            {
               baseName = "1";
            }
            fileName = baseName + ext;
            return fileName;
        }
        #endregion

        #region Constant
        /// <summary>
        /// The property tag that is passed to PropertyAccessor.GetProperty for Exchange recipients;
        /// the string it returns is used as the address.
        /// </summary>
        private const string PropertySmtpAddress =
        "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        #endregion
    }
}
