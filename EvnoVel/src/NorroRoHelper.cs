/*
 * Connects the add-in to the Norroro server in two ways. Static helpers each make one HTTP request
 * under a timeout timer. Instance methods open an embedded browser window and react to its page
 * events. A menu navigation or SendToNorroro first loads the prelogin page hidden; a completion
 * handler then reads the page's "validlogin" field and moves on to the target page using
 * connectUrl and postData. For mail attachments, HasUploadedAttachments checks them with the user,
 * StartUpload (reached on page completion, before navigation or on close) reads the parent object
 * id from the page script, and a background thread logs in over HTTP and posts each file. Closing
 * the window either re-imports calendar or contact data or saves XML the page left behind, and the
 * instance fields carry this state between the handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using SHDocVw;
using mshtml;

namespace EvnoVel
{
	/// <summary>
	/// This class handling web calling functions 
	/// </summary>
	public partial class NorroRoHelper
	{
		/// <summary>
		/// The window of the current flow. Every handler reads this field rather than its sender,
		/// so each new Navigate or SendToNorroro call changes the window that all attached handlers
		/// act on.
		/// </summary>
		private IEbrowser browser;
		/// <summary>
		/// loginurl is the prelogin page loaded first; connectUrl is the page opened after a "Y"
		/// login result. Complete and Complete1 clear connectUrl once they have used it.
		/// </summary>
		private string connectUrl, loginurl;
		/// <summary>
		/// Form posted to connectUrl: mail fields and/or credentials. Complete1 and Complete2 clear
		/// it after posting it.
		/// </summary>
		private Hashtable postData;
		/// <summary>
		/// Resolved contact-note page that Complete2 opens for addresses that matched no single
		/// contact.
		/// </summary>
		private string contactNoteUrl;
		/// <summary>
		/// Form for the contact-note page; Complete2 adds the leftover addresses to it under
		/// "Emadd".
		/// </summary>
		private Hashtable notePostData;
		private static Logger logger = new Logger(typeof(NorroRoHelper));
		/// <summary>
		/// Set by Complete2 after the first successful login result and never reset, so any later
		/// prelogin page in the same helper is ignored.
		/// </summary>
		private bool step1;
		/// <summary>
		/// Mail whose fields are posted and whose attachments are uploaded. The upload methods read
		/// it whenever willBeUploaded is true, which Navigate sets only after this field has been
		/// assigned.
		/// </summary>
		private OlMail outlookMail;
		/// <summary>
		/// Id parsed from the page script by GetParentObjectId and sent with every attachment
		/// upload.
		/// </summary>
		private string parentObjectId = string.Empty;
		/// <summary>
		/// Set when the upload thread starts, so StartUpload starts it at most once per helper.
		/// </summary>
		private bool hasBeenUploaded;
		/// <summary>
		/// True only when the menu has an upload type and HasUploadedAttachments accepted at least
		/// one attachment.
		/// </summary>
		private bool willBeUploaded;
		/// <summary>
		/// Parsed from the page script and passed with each upload; it stays empty when the script
		/// has no publish status.
		/// </summary>
		private string publishStatus = string.Empty;
		/// <summary>
		/// The menu's UploadAttachmentType, stored by IsAttachmentUploadedMenu and passed with each
		/// upload.
		/// </summary>
		private string uploadDestinationType = string.Empty;
		/// <summary>
		/// Item title decoded from the page script; used in upload failure messages and logs.
		/// </summary>
		private string itemInformation = string.Empty;
		/// <summary>
		/// The menu's LocalTerm, kept for messages shown after the menu is no longer at hand.
		/// </summary>
		private string localTerm = string.Empty;
        /// <summary>
        /// Address and user name for single sign-on; when empty, NavigateToSingleSignon fills them
        /// from UserInfo.
        /// </summary>
        private string _address = string.Empty;
        private string _username = string.Empty;

        /// <summary>
        /// Leaves the single sign-on address and user name empty, so NavigateToSingleSignon takes
        /// them from UserInfo.
        /// </summary>
        public NorroRoHelper()
        {
        }

        /// <summary>
        /// Supplies the address and user name that NavigateToSingleSignon uses instead of UserInfo.
        /// </summary>
        public NorroRoHelper(string address, string username)
        {
            this._address = address;
            this._username = username;
        }

        /// <summary>
        /// IEbrowser object for web connection
        /// </summary>
        public IEbrowser Browser { get { return browser; } }

		/// <summary>
		/// Sends url with an empty post string and returns the raw response text. Only the logged
		/// copy masks the password: the URL-encoded password after "&amp;password=" becomes "****",
		/// so "...&amp;password=p%40ss" is logged as "...&amp;password=****".
		/// </summary>
		public static string ImportNorroroItems(string url)
		{
			string urlRemovedPassword = url.Replace("&password=" + Utils.UrlEncode(WELLERIOManager.UserInfo.GetAttribute("Password")), "&password=****");
			logger.ExtendLog("About to call HTTP with web string:" + urlRemovedPassword);
			HttpRequest request = new HttpRequest();
			// The timer calls WELLERIOManager.KillProcess with this request if the call outlasts
			// TimeOutInterval. It must be stopped after the request returns, or a finished call
			// could still be killed.
			ATTimer timer = new ATTimer(WELLERIOManager.TimeOutInterval, new ATTimer.TimerEventHandler(WELLERIOManager.KillProcess), request);

            // An empty post string is passed to the same Request call that InvalidateSession uses.
            String postString = String.Empty;

            string strXML = request.Request(url, postString);
			
            logger.ExtendLog("HTTP invoked.");
			// The timer is stopped only after Request returns.
			timer.Stop();
			return strXML;
		}

        /// <summary>
        /// Same flow as ImportNorroroItems, but it uses the login request and logs the full
        /// response. The address parameter is not read here.
        /// </summary>
        public static string ImportNorroroItemsForCheckLogin(string url, string address)
        {
            // Same password masking as in ImportNorroroItems.
            string urlRemovedPassword = url.Replace("&password=" + Utils.UrlEncode(WELLERIOManager.UserInfo.GetAttribute("Password")), "&password=****");
            logger.ExtendLog("About to call HTTP with web string:" + urlRemovedPassword);
            HttpRequest request = new HttpRequest();
            // The same timeout guard as the other static calls; it is stopped after LoginRequest
            // returns.
            ATTimer timer = new ATTimer(WELLERIOManager.TimeOutInterval, new ATTimer.TimerEventHandler(WELLERIOManager.KillProcess), request);
            string strXML = request.LoginRequest(url);
            // Unlike ImportNorroroItems, the whole response is written to the log.
            logger.ExtendLog("HTTP invoked. Return string: " + strXML);
            timer.Stop();
            return strXML;
        }
        /// <summary>
        /// Asks HttpRequest whether the session at address is active, under the same timeout timer,
        /// and logs the answer before returning it.
        /// </summary>
        public static bool IsSessionActive(string address)
        {
            logger.ExtendLog("About to check if IsSessionActive: " + address);
            HttpRequest request = new HttpRequest();
            ATTimer timer = new ATTimer(WELLERIOManager.TimeOutInterval, new ATTimer.TimerEventHandler(WELLERIOManager.KillProcess), request);
            bool isactive = request.IsSessionActive(address);
            logger.ExtendLog("IsSessionActive invoked. Return : " + isactive.ToString());
            timer.Stop();
            return isactive;
        }


        /// <summary>
        /// Sends a request to url with an empty post string and logs the response; the response is
        /// not returned.
        /// </summary>
        public static void InvalidateSession(string url)
        {
            logger.ExtendLog("About to InvalidateSession: " + url);
            HttpRequest request = new HttpRequest();
            ATTimer timer = new ATTimer(WELLERIOManager.TimeOutInterval, new ATTimer.TimerEventHandler(WELLERIOManager.KillProcess), request);

            String postString = String.Empty;

            string strXML = request.Request(url, postString);

            logger.ExtendLog("InvalidateSession invoked. Return : " + strXML);
            timer.Stop();
        }

		/// <summary>
		/// Opens a browser window for a menu item. Nothing opens when the session is not active,
		/// when DisplayInMenu is empty, or when DisplayType is neither "0" nor "Home". With
		/// PreLogin "1", the login page is loaded hidden and a completion handler goes on to
		/// connectUrl. Otherwise the credentials are posted straight to connectUrl and the window
		/// is shown at once.
		/// </summary>
		public void Navigate(Menu menu, OlMail mail)
		{
			// The login URL is rebuilt on every call, so a request type appended to it below does
			// not carry over to the next navigation.
			loginurl = WELLERIOManager.GetURL(Constant.PreLoginUrlStr);

            // At initialization, after configure set to the new hostname, the session isn't active and getting the 1st menu would cause a re-login
            if (!WELLERIOManager.IsSessionActive(loginurl))
            {
                return;
            }


			if (!string.IsNullOrEmpty(menu.GetAttribute("DisplayInMenu")))
			{
				if (menu.GetAttribute("DisplayType").Equals("0")) //Page menu
				{
					connectUrl = WELLERIOManager.GetURL(menu.GetAttribute("ConnectUrl"));
					// The "Mail" data source posts the mail's fields; any other data source takes
					// the non-mail branch below.
					if ((!string.IsNullOrEmpty(menu.GetAttribute("DataSource"))) && ((menu.GetAttribute("DataSource")) == "Mail" ))
					{
						//IE control - pass the Mail Data
						postData = new Hashtable();
						// A mail passed in takes precedence; with null, the mail selected in the
						// mail client is used.
						if (mail != null)
							outlookMail = mail;
						else
                            outlookMail = OutlookHelper.GetSelectedMail();
							
						if (outlookMail != null)
						{
                            string body = outlookMail.GetAttribute("Body").Replace("\r\n\u00A0", "\r\n").Trim();

                            // An empty body is replaced by one space, so the Body field is never
                            // posted as empty text.
                            if (body == null || body.Length == 0)
                                body = " ";

							postData.Add("Subject", outlookMail.GetAttribute("Subject"));
							postData.Add("Body", body);
							postData.Add("Sender", outlookMail.GetAttribute("SenderName"));
							postData.Add("Received", outlookMail.GetAttribute("ReceivedTime"));
							postData.Add("Emadd", outlookMail.GetAttribute("SenderEmailAddress"));
                            postData.Add("Ticket", outlookMail.GetAttribute("Ticket"));

							// Reset on every navigation, so a previous mail's upload decision does
							// not carry over.
							willBeUploaded = false;
							if (IsAttachmentUploadedMenu(menu))
							{
								if (HasUploadedAttachments(menu))
								{
									willBeUploaded = true;
									// Only added when at least one attachment is accepted;
									// otherwise the field is left out of the form.
									postData.Add("HasAttachment", true);
								}
							}

							browser = SetupIEBrower(menu);
							
							browser.SetBrowserWindowStyle(false);
								
							//Check Firstly Prelogin
							if (!string.IsNullOrEmpty(menu.GetAttribute("PreLogin")) && menu.GetAttribute("PreLogin").Equals("1"))
							{
								//If an action would require prelogin, we need to attach event
								//This is the attachment process
								if (willBeUploaded)
								{
									// CompleteForUpload sends the login page to Complete1 and
									// tries the upload on each later page.
									browser.OnComplete += new IEbrowser.CompleteHandler(this.CompleteForUpload);
								}
								else
								{
									// Complete1 posts the mail fields in postData to connectUrl
									// after a "Y" login.
									browser.OnComplete += new IEbrowser.CompleteHandler(this.Complete1);
								}

								// The login page gets an empty form; the mail fields wait in
								// postData until the login succeeds.
								Hashtable emptyForm = new Hashtable();
								//Add Request Type into menu
								if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")) && menu.GetAttribute("RequestType").ToString().Length > 0)
								{
									// With prelogin, the request type is appended to the login URL
									// and not to connectUrl.
									loginurl = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), loginurl);
								}
								// The window is not shown here; Complete1 shows it after a "Y"
								// login and closes it otherwise.
								browser.Navigate(loginurl, emptyForm);
							}
							else
							{
								if (willBeUploaded)
								{
									// Without prelogin, each completed page tries the upload until
									// one supplies a parent object id.
									browser.OnComplete += new IEbrowser.CompleteHandler(Browser_OnComplete);
								}
								
								// Credentials go into the same table as the mail fields, so one
								// post carries both.
								postData.Add("username", WELLERIOManager.UserInfo.GetAttribute("Username"));
								postData.Add("password", WELLERIOManager.UserInfo.GetAttribute("Password"));
								//Add Request Type into menu
								if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")) && menu.GetAttribute("RequestType").ToString().Length > 0)
								{
									connectUrl = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), connectUrl);
								}
								browser.Navigate(connectUrl, postData);
								browser.Show();
							}
						}
						else
						{
                            // MOE without Mail
                            browser = SetupIEBrower(menu);
							browser.SetBrowserWindowStyle(false);
							
							//Check Firstly Prelogin
							if (!string.IsNullOrEmpty(menu.GetAttribute("PreLogin")) && menu.GetAttribute("PreLogin").Equals("1"))
							{
								// Complete, not Complete1, is used: it opens connectUrl with no
								// form, since there are no mail fields to carry.
								browser.OnComplete += new IEbrowser.CompleteHandler(this.Complete);
								Hashtable emptyForm = new Hashtable();
								//Add Request Type into menu
								if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")) && menu.GetAttribute("RequestType").ToString().Length > 0)
								{
									loginurl = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), loginurl);
								}
								browser.Navigate(loginurl, emptyForm);
							}
							else
							{
								// Only the credentials are posted, because the table holds no mail
								// fields.
								postData.Add("username", WELLERIOManager.UserInfo.GetAttribute("Username"));
								postData.Add("password", WELLERIOManager.UserInfo.GetAttribute("Password"));
								//Add Request Type into menu
								if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")) && menu.GetAttribute("RequestType").ToString().Length > 0)
								{
									connectUrl = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), connectUrl);
								}
								browser.Navigate(connectUrl, postData);
								browser.Show();
							}
						}
					}
					else
					{
						//Page Menu - non Mail
						//IE control - post the user name and password
						browser = SetupIEBrower(menu);
						browser.SetBrowserWindowStyle(false);
						postData = new Hashtable();
							
						//Check Firstly Prelogin
						if (!string.IsNullOrEmpty(menu.GetAttribute("PreLogin")) && menu.GetAttribute("PreLogin").Equals("1"))
						{
							// After a "Y" login, Complete opens connectUrl without posting
							// anything.
							browser.OnComplete += new IEbrowser.CompleteHandler(this.Complete);
							Hashtable emptyForm = new Hashtable();
							//Add Request Type into menu
							if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")) && menu.GetAttribute("RequestType").ToString().Length > 0)
							{
								loginurl = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), loginurl);
							}
							browser.Navigate(loginurl, emptyForm);
						}
						else
						{
							// The credentials are posted with the first request, since there is no
							// prelogin step.
							postData.Add("username", WELLERIOManager.UserInfo.GetAttribute("Username"));
							postData.Add("password", WELLERIOManager.UserInfo.GetAttribute("Password"));
							//Add Request Type into menu
							if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")) && menu.GetAttribute("RequestType").ToString().Length > 0)
							{
								connectUrl = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), connectUrl);
							}
							browser.Navigate(connectUrl, postData);
							browser.Show();
						}
					}
				}
				else if (menu.GetAttribute("DisplayType").Equals("Home"))
				{
					// The Home menu always goes through the prelogin page, whatever its PreLogin
					// attribute says.
					browser = SetupIEBrower(menu);
					postData = new Hashtable();
					// Home passes true here, while every other branch passes false.
					browser.SetBrowserWindowStyle(true);
					connectUrl = WELLERIOManager.GetURL(menu.GetAttribute("ConnectUrl"));
					Hashtable emptyForm = new Hashtable();
						
					// The credentials are not posted to the login page; Complete1 posts them to
					// connectUrl after a "Y" login.
					postData.Add("username", WELLERIOManager.UserInfo.GetAttribute("Username"));
					postData.Add("password", WELLERIOManager.UserInfo.GetAttribute("Password"));
                    // Home menu is considered System if no menu.RequestType is specified. Specify System for good measure
					browser.OnComplete += new IEbrowser.CompleteHandler(this.Complete1);

					//Add Request Type into menu
					if (!string.IsNullOrEmpty(menu.GetAttribute("RequestType")) && menu.GetAttribute("RequestType").ToString().Length > 0)
					{
						// The menu's request type only changes connectUrl; the login URL gets the
						// System request type below.
						connectUrl = Utils.AppendRequestTypeInURL(menu.GetAttribute("RequestType").ToString(), connectUrl);
					}
					// Example: a Home menu with RequestType set still logs in as System, and only
					// connectUrl carries the menu's type.
					loginurl = Utils.AppendRequestTypeInURL(Constant.RequestSystem, loginurl);
					// Complete1 posts postData to connectUrl and shows the window once the login
					// page reports "Y".
					browser.Navigate(loginurl, emptyForm);
				}
			}
		}

		/// <summary>
		/// Posts the parameters to a page in a new browser window, sized for Send Contacts.
		/// </summary>
		public void Navigate(string url, Hashtable parameters)
		{
			// Uses the contact size and no request type.
			Navigate(url, parameters, false, string.Empty);
		}

		/// <summary>
		/// Posts the parameters to a page in a new browser window, sized for Send Calendar when
		/// isCalendar is true, else for Send Contacts. A request type is appended to the URL when
		/// one is given. Closing the window saves what the page returned, through Browser_Close.
		/// </summary>
		public void Navigate(string url, Hashtable parameters, bool isCalendar, string requestType)
		{
			// A new window replaces the field. Only close and error handlers are attached, so
			// there is no prelogin step and no upload.
			browser = new IEbrowser();
			// The window size comes from the calendar or contact display settings, depending on
			// isCalendar.
			if (isCalendar)
				browser.SetBrowserSize(WELLERIOManager.SendCalendarDisplayWidth, WELLERIOManager.SendCalendarDisplayHeight);
			else
				browser.SetBrowserSize(WELLERIOManager.SendContactDisplayWidth, WELLERIOManager.SendContactDisplayHeight);
			browser.SetBrowserWindowStyle(false);
			// Browser_Close calls GetATData, which saves the returned XML for the contact,
			// calendar or map export pages.
			browser.OnClose += new IEbrowser.CloseHandler(Browser_Close);
			browser.OnNavigateError += new IEbrowser.NavigateErrorHandler(Browser_NavigateError);

			// A null or empty request type leaves url unchanged.
			if (!string.IsNullOrEmpty(requestType))
			{
				url = Utils.AppendRequestTypeInURL(requestType, url);
			}
			// The parameters are posted as given, with no credentials added.
			browser.Navigate(url, parameters);
			browser.Show();
		}

		/// <summary>
		/// Sends the mail to Norroro to be logged as a contact note. The login page is loaded
		/// first, hidden; Complete2 then posts emailParam to url, and opens contactNoteUrl with
		/// noteParam for the addresses that match no contact.
		/// </summary>
		public void SendToNorroro(string url, string contactNoteUrl, Hashtable emailParam, Hashtable noteParam)
		{
			// All three URLs are resolved here, so the completion handler only reads fields.
			loginurl = WELLERIOManager.GetURL(Constant.PreLoginUrlStr);
			connectUrl = WELLERIOManager.GetURL(url);
			this.contactNoteUrl = WELLERIOManager.GetURL(contactNoteUrl);
			// The tables are kept, not posted: Complete2 posts emailParam after login and fills
			// noteParam with leftover addresses.
			postData = emailParam;
			notePostData = noteParam;

			browser = new IEbrowser();
			// The window is not shown here; Complete2 shows it only when some addresses need the
			// contact-note page.
			browser.SetBrowserWindowStyle(false);
			browser.OnComplete += new IEbrowser.CompleteHandler(this.Complete2);
			// Complete2 reacts both to this login page and later to the send page.
			browser.Navigate(loginurl, new Hashtable());
		}

		/// <summary>
		/// Creates the browser for a menu page, sized from the menu's DisplayWidth and
		/// DispalyHeight, with the close, error and upload handlers attached.
		/// </summary>
		private IEbrowser SetupIEBrower(Menu menu)
		{
			// int.Parse throws when either size attribute does not hold an integer, so a menu
			// needs both attributes set to numbers.
			IEbrowser ie = new IEbrowser();
			ie.SetBrowserSize(int.Parse(menu.GetAttribute("DisplayWidth")), int.Parse(menu.GetAttribute("DispalyHeight")));
			// Browser_Close handles saving, data refresh and attachment clean-up when the window
			// closes.
			ie.OnClose += new IEbrowser.CloseHandler(Browser_Close);
			ie.OnNavigateError += new IEbrowser.NavigateErrorHandler(Browser_NavigateError);
			// Lets StartUpload run before each navigation, while the page being left can still
			// supply the parent object id.
			ie.OnBeforeNavigate += new IEbrowser.BeforeNavigateHandler(Browser_OnBeforeNavigate);
			return ie;
		}

		/// <summary>
		/// Handles completion for prelogin without a form to carry. It acts only while the URL
		/// contains the prelogin path after position 0; a full URL has its scheme first, so a match
		/// at 0 is not expected. "Y" opens connectUrl and shows the window, "L" reports a locked
		/// account and closes it, and any other value logs and closes it.
		/// </summary>
		public void Complete(Object sender, ref object e)
		{
			logger.ExtendLog("Complete Handler Called with URL:" + browser.GetURL());
			//This handler is for PreLogin Process
			if (browser.GetURL().IndexOf(Constant.PreLoginUrlStr) > 0) //Prelogin process displaying url
			{
					//Pass validation
					string validLogin = browser.GetElementValue("validlogin");
				if (validLogin == "Y")
				{
					//Need to Re-Navigate Which would navigate to the requested page
					//Besides, We need to add auto login info as well
					browser.Navigate(connectUrl);
					browser.Show();
					// Later pages no longer contain the prelogin path, so this handler does
					// nothing after the first "Y".
					connectUrl = null;
				}
				else if (validLogin == "L")
				{
					Utils.ShowMessage(MessageResource.LockedAccount, IconType.Icon_Info);
					logger.BasicLog("Login Failed - Locked Out: " + loginurl);
					browser.Quit();
				}
				else
				{
					logger.BasicLog("Login Failed: " + loginurl);
					browser.Quit();
				}
			}
		}

		/// <summary>
		/// Same login handling as Complete, except that after "Y" it posts postData to connectUrl
		/// and then clears both fields.
		/// </summary>
		public void Complete1(Object sender, ref object e)
		{
			logger.ExtendLog("Complete1 Handler Called with URL:" + browser.GetURL());
			//This handler is for PreLogin Process
			if (browser.GetURL().IndexOf(Constant.PreLoginUrlStr) > 0) 		//Prelogin process
			{
					//Pass validation
					string validLogin = browser.GetElementValue("validlogin");
				if (validLogin == "Y")
				{
					//Need to Re-Navigate Which would navigate to the requested page
					//Besides, We need to add auto login info as well
					browser.Navigate(connectUrl, postData);
					browser.Show();
					connectUrl = null;
					// Clearing postData also drops the mail fields and credentials held by this
					// helper.
					postData = null;
				}
				else if (validLogin == "L")
				{
					Utils.ShowMessage(MessageResource.LockedAccount, IconType.Icon_Info);
					logger.BasicLog("Login Failed - Locked Out: " + loginurl);
					browser.Quit();
				}
				else
				{
					logger.BasicLog("Login Failed: " + loginurl);
					browser.Quit();
				}
			}
		}

		/// <summary>
		/// Completion handler for prelogin with an attachment upload: the login step is Complete1's,
		/// and each later page may start the upload.
		/// </summary>
		public void CompleteForUpload(Object sender, ref object e)
		{
			// On the login page Complete1 runs. On every later page Browser_OnComplete runs, which
			// does nothing once the upload has started.
			if (browser.GetURL().IndexOf(Constant.PreLoginUrlStr) > 0)
			{
				Complete1(sender, ref e);
			}
			else
			{
				Browser_OnComplete(sender, ref e);
			}
		}

		/// <summary>
		/// Two-stage handler. step1 makes sure the login result is acted on only once per helper.
		/// After that, the SendToNorroro page reports its outcome through hidden elements.
		/// </summary>
		public void Complete2(Object sender, ref object e)
		{
			// On the login page it posts emailParam once, without showing the window. On the send
			// page it reads the hidden "amIComplete", "failedEmails" and "multiResultEmails"
			// fields. Other pages are ignored.
			logger.ExtendLog("Complete2 Handler Called with URL:" + browser.GetURL());
			//This handler is for PreLogin Process
			if (browser.GetURL().IndexOf(Constant.PreLoginUrlStr) > 0) 		//Prelogin process
			{
				// Repeated loads of the login page after a successful login are skipped.
				if (!step1)
				{
						//Pass validation
						string validLogin = browser.GetElementValue("validlogin");
					if (validLogin == "Y")
					{
						//Need to Re-Navigate Which would navigate to the requested page
						//Besides, We need to add auto login info as well
						step1 = true;
						browser.Navigate(connectUrl, postData);
						postData = null;
					}
					else if (validLogin == "L")
					{
						Utils.ShowMessage(MessageResource.LockedAccount, IconType.Icon_Info);
						logger.BasicLog("Login Failed - Locked Out: " + loginurl);
						browser.Quit();
					}
					else
					{
						// A login failure logs the target URL, not the login URL.
						logger.BasicLog("Navigate Failed: " + connectUrl);
						browser.Quit();
					}
				}
			}
			else if (browser.GetURL().IndexOf(Constant.SendToNorroroUrlStr) > 0)
			{
				// Any value other than "true" goes to the failure branch below.
				string isComplete = browser.GetElementValue("amIComplete");
				if (isComplete == "true")
				{
					string multiResultEmails = browser.GetElementValue("multiResultEmails");
					string failedResultEmails = browser.GetElementValue("failedEmails");
					// Failed "a@b" and multi "" give "a@b|". Two empty values give "|", which
					// means every address matched one contact.
					failedResultEmails = failedResultEmails + "|" + multiResultEmails;

					// Some addresses are left over, so the contact-note page opens in the same
					// window with them.
					if (failedResultEmails != "|")
					{
						// The contact-note page is opened with the leftover addresses. notePostData
						// and contactNoteUrl must already be set by the caller.
						notePostData.Add("Emadd", failedResultEmails);
						browser.Show();
						browser.Navigate(contactNoteUrl, notePostData);
					}
					else
					{
						// With no leftover addresses, the hidden window is closed and the field is
						// cleared.
						browser.Quit();
						browser = null;
						// The confirmation form appears only when ShowSendToNorroroConfirmation
						// equals Constant.IsEnable.
						if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ShowSendToNorroroConfirmation")) && WELLERIOManager.ConfigInfo.GetAttribute("ShowSendToNorroroConfirmation") == Constant.IsEnable)
						{
							WELLERIOManager.DisplayConfirmForm();
						}
					}
				}
				else
				{
					Utils.ShowMessage(MessageResource.sendToNorroroFailureMessage, IconType.Icon_Info);
					logger.BasicLog("ERROR SendToNorroro process unable to complete within time limit: " + connectUrl);
					browser.Quit();
				}
			}
		}

		/// <summary>
		/// Runs when a window closes. StartUpload gets one last chance to start the upload. The URL
		/// of the closing page then picks what follows: a data re-import, a save of XML the page
		/// returned, or nothing. Exceptions are logged and not rethrown.
		/// </summary>
		public void Browser_Close()
		{
			try
			{
                logger.BasicLog("IE Session has been terminated.");
				// The URL is read before any branch calls Quit.
				string url = browser.GetURL();
				// If the upload starts here, hasBeenUploaded becomes true and the upload directory
				// is kept for the thread.
				StartUpload();
				if (!hasBeenUploaded)
				{
					// An upload was planned but never started, so the copied attachment files are
					// deleted.
					if (willBeUploaded)
					{
						if (outlookMail != null)
						{
							outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
						}
					}
				}

				//rebuild calendar from norroro
				if (url.IndexOf(WELLERIOManager.AddTodoUrl) > 0)
				{
					if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) &&
						WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsEnable))
					{
						// Calendar refresh: the window is closed and the calendar is re-imported
						// for the period Utils derives from the current time.
						browser.Quit();
						WELLERIOManager.IsSyncCalendarItem = true;

                        DateTime syncDate = DateTime.Now;
						DateTime start = Utils.GetCalendarImportStartDate(syncDate);
						DateTime end = Utils.GetCalendarImportEndDate(syncDate);
                        // The re-import runs with the System request type.
                        ThisAddIn.GetDataRequestType = Constant.RequestSystem;

                        WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, start, end);
					}
				}
				else if (url.IndexOf(WELLERIOManager.AddSerUrl) > 0)
				{
					// Same calendar refresh as the to-do branch.
					if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) &&
						WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsEnable))
					{
						browser.Quit();
						WELLERIOManager.IsSyncCalendarItem = true;

                        DateTime syncDate = DateTime.Now;
						DateTime start = Utils.GetCalendarImportStartDate(syncDate);
						DateTime end = Utils.GetCalendarImportEndDate(syncDate);
                        ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                        WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, start, end);
					}
				}
					//Added for calendar appointment, it doesn't became ToDo, it's still Appointment
				else if (url.IndexOf(WELLERIOManager.AddAppUrl) > 0)
				{
					// Same calendar refresh as the to-do branch.
					if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) &&
						WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsEnable))
					{
						browser.Quit();
						WELLERIOManager.IsSyncCalendarItem = true;

                        DateTime syncDate = DateTime.Now;
						DateTime start = Utils.GetCalendarImportStartDate(syncDate);
						DateTime end = Utils.GetCalendarImportEndDate(syncDate);
                        ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                        WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, start, end);
					}
				}
				else if (url.IndexOf(WELLERIOManager.AddContactNoteUrl) > 0 || url.IndexOf(WELLERIOManager.AddContactNoteFromEmailUrl) > 0)
				{
					//This might be also a rebuild of calendar from Norroro notes
					if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh")) &&
						WELLERIOManager.ConfigInfo.GetAttribute("CalRefresh").Equals(Constant.IsEnable))
					{
						browser.Quit();
						WELLERIOManager.IsSyncCalendarItem = true;

                        DateTime syncDate = DateTime.Now;
						DateTime start = Utils.GetCalendarImportStartDate(syncDate);
						DateTime end = Utils.GetCalendarImportEndDate(syncDate);
                        ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                        WELLERIOManager.ImportCalendarItems(WELLERIOManager.CalendarItemUrl, start, end);
					}
				}
				else if (url.IndexOf(WELLERIOManager.AddContactUrl) > 0)
				{
					// The contact refresh uses its own setting, ConRefresh.
					if (!string.IsNullOrEmpty(WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh")) &&
						WELLERIOManager.ConfigInfo.GetAttribute("ConRefresh").Equals(Constant.IsEnable))
					{
						browser.Quit();
						WELLERIOManager.IsSyncContact = true;
						// True only when ConAcctOwn equals Constant.IsEnable.
						bool accountOwn = WELLERIOManager.ConfigInfo.GetAttribute("ConAcctOwn") == Constant.IsEnable;
                        ThisAddIn.GetDataRequestType = Constant.RequestSystem;
                        // The contacts are re-imported with the System request type.
                        WELLERIOManager.ImportContacts(WELLERIOManager.ContactUrl, false, accountOwn);
					}
				}
				else
				{
					// Any other page may hold returned XML, which is saved before the window
					// closes.
					GetATData(browser);
					browser.Quit();
				}
			}
			catch (Exception ex)
			{
				logger.ErrorLog(ex);
			}
		}

		/// <summary>
		/// Picks which hidden element to read from the URL. A URL matching none of the three paths
		/// saves nothing. The parameter hides the field of the same name.
		/// </summary>
		public void GetATData(IEbrowser browser)
		{
			string url = browser.GetURL();
			string xml;
			// Each path is found by IndexOf > 0, so it must come after the URL's start.
			if (url.IndexOf("OLAddContact") > 0)
			{
				// The contact page returns its XML in "contactxml".
				xml = browser.GetElementValue("contactxml");
				logger.ExtendLog("Captured return Contact data from Norroro. XML = " + xml);
				OutlookHelper.SaveContacts(xml);
			}
			else if (url.IndexOf("OLAddCalendar") > 0)
			{
				xml = browser.GetElementValue("todoxml");
				logger.ExtendLog("Captured return Calendar data from Norroro. XML = " + xml);
				OutlookHelper.SaveToDos(xml);
			}
			else if (url.IndexOf("OLMapExport") > 0)
			{
				// The map export page uses the element "xml" and saves it as an exported
				// appointment.
				xml = browser.GetElementValue("xml");
				logger.ExtendLog("Captured return Calendar data from Norroro. XML = " + xml);
				OutlookHelper.SaveExportedAppointment(xml);
			}
		}

		/// <summary>
		/// Returns true only when the mail has attachments, the user confirms and at least one
		/// attachment is valid. Most false results after the attachments are gathered delete the
		/// upload directory; the gathering failure does not.
		/// </summary>
		public bool HasUploadedAttachments(Menu menu)
		{
			bool result = false;

			logger.ExtendLog("start the HasUploadedAttachment() function.");
			
			// Stored in the field, so later messages from other methods can use it.
			localTerm = GetLocalTerm(menu);

			// The mail has no attachments: nothing is asked and the result is false.
			if (outlookMail.HasAttachment)
			{
				if (Utils.ShowQuestion(GetAlertMessage(menu, "UploadAttachments"), ButtonType.Button_Ok_Cancel) == DialogResult.Cancel)
				{
					// Cancelling here returns before anything is gathered, so there is nothing to
					// delete.
					return result;
				}

				try
				{
					// This fills the size flags and the attachment lists read by the checks below.
					outlookMail.GetUploadedAttachments();
				}
				catch(Exception ex)
				{
					logger.ExtendLog("Has Uploaded Attachemnts failed.");
					logger.ErrorLog(ex);
					Utils.ShowMessage(GetAlertMessage(menu, "GetUploadedAttachmentFailed"), IconType.Icon_Error);
					return result;
				}

				// Over the maximum combined size, the upload is refused with no choice given.
				if (outlookMail.ExceedMaxBatchFileSize)
				{
					Utils.ShowMessage(string.Format(MessageResource.ExceedMaxBatchFileSize, (Constant.MaxBatchFileSize / Constant.Size1M)), IconType.Icon_Info);
					outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
					return result;
				}

				// Invalid extensions are only reported; checking goes on with the valid
				// attachments.
				if (outlookMail.InvalidExtensions.Count > 0)
				{
					string invalidExtensions = Utils.ListValueToString(outlookMail.InvalidExtensions);
					Utils.ShowMessage(string.Format(MessageResource.InvalidExtensions, invalidExtensions), IconType.Icon_Info);
				}

				// When some files are too large, the user may go on with the others if any valid
				// ones remain; with none, it is an error.
				if (outlookMail.ExceedSingleFileSize)
				{
					if (outlookMail.ValidAttachments.Count > 0)
					{
						if (Utils.ShowQuestion(string.Format(MessageResource.ExceedSingleFileSize, (Constant.MaxSingleFileSize / Constant.Size1M)), ButtonType.Button_Ok_Cancel) == DialogResult.Cancel)
						{
							outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
							return result;
						}
					}
					else
					{
						Utils.ShowMessage(string.Format(MessageResource.ExceedSingleFileSizeError, (Constant.MaxSingleFileSize / Constant.Size1M)), IconType.Icon_Error);
						outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
						return result;
					}
				}

				// Thanks to &&, the question is asked only when the combined size is exceeded.
				if (outlookMail.ExceedBatchFileSize && Utils.ShowQuestion(GetAlertMessage(menu, "ExceedCombinedFileSize"), ButtonType.Button_Ok_Cancel) == DialogResult.Cancel)
				{
					outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
					return result;
				}

				// Reaching this point with no valid attachment also deletes the directory.
				if (outlookMail.ValidAttachments.Count > 0)
				{
					result = true;
				}
				else
				{
					Utils.ShowMessage(MessageResource.InvalidAttachments, IconType.Icon_Info);
					outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
				}
			}

			logger.ExtendLog("end the HasUploadedAttachment() function.");
			return result;
		}

		/// <summary>
		/// Tries the upload before each navigation. Only the URL of the new page is logged; none of
		/// the parameters is changed, so navigation always goes on.
		/// </summary>
		private void Browser_OnBeforeNavigate(object webBrowser, ref object url, ref object flags, ref object targetFrameName, ref object postDataTrans, ref object headers, ref bool cancel)
		{
			logger.ExtendLog("Browser_OnBeforeNavigate() Start URL=" + url.ToString());
			StartUpload();
			logger.ExtendLog("Browser_OnBeforeNavigate() End");
		}

		/// <summary>
		/// Reads the parent object id, publish status and item title from the page's
		/// "NorroroMOEEnhancement" script. It runs only on ticket, new-ticket, journal or
		/// ticket-note pages. It returns an empty string when no id is found.
		/// </summary>
		private string GetParentObjectId(string url)
		{
			logger.ExtendLog("GetParentObjectId() function start: url= " + url);
			string result = string.Empty;
			if (!string.IsNullOrEmpty(url))
			{
				// Nothing is parsed unless the mail still needs an upload.
				if (outlookMail.NeededUpload)
				{
					// The checks ignore case and need the path after position 0.
					if (url.IndexOf(Constant.ServiceTicketURL, System.StringComparison.OrdinalIgnoreCase) > 0 ||
						url.IndexOf(Constant.ServiceTicketNewURL, System.StringComparison.OrdinalIgnoreCase) > 0 ||
						url.IndexOf(Constant.JournalPopURL, System.StringComparison.OrdinalIgnoreCase) > 0 ||
						url.IndexOf(Constant.TicketNoteURL, System.StringComparison.OrdinalIgnoreCase) > 0)
					{
						// The id, status and title are read from the inner text of the page's
						// script element.
						string scriptInnerHtml = browser.GetScriptElementValue("NorroroMOEEnhancement");
						logger.ExtendLog("GetParentObjectId() function : scriptInnerHTML= " + scriptInnerHtml);
						if (!string.IsNullOrEmpty(scriptInnerHtml))
						{
							// Example: "NorroroMOEParentObjectId=123;" loses its trailing ";" and
							// splits on "=", which gives "123".
							Regex re = new Regex(@"NorroroMOEParentObjectId=\d+;", RegexOptions.IgnoreCase);
							Match mc = re.Match(scriptInnerHtml);
							if (mc.Success)
							{
								string parentObjId = mc.ToString();
								// The trailing ";" is removed before the split, so the value holds
								// only the digits.
								string[] parts = parentObjId.Remove(parentObjId.Length - 1).Split('=');
								if (parts.Length > 1)
								{
									// The field changes only on a match, so a failed match keeps
									// any earlier value, and that value is what gets logged below.
									parentObjectId = parts[1];
									result = parentObjectId;
								}
							}

							logger.ExtendLog("GetParentObjectId() function : parentObjectId= " + parentObjectId);

							// Same pattern as the id: "NorroroMOEPublishStatus=2;" gives "2".
							Regex rePublishStatus = new Regex(@"NorroroMOEPublishStatus=\d+;", RegexOptions.IgnoreCase);
							mc = rePublishStatus.Match(scriptInnerHtml);
							if (mc.Success)
							{
								string publishStat = mc.ToString();
								string[] parts = publishStat.Remove(publishStat.Length - 1).Split('=');
								if (parts.Length > 1)
								{
									publishStatus = parts[1];
								}
							}

							// The title is Base64 text in single quotes. The quotes are stripped
							// below and the bytes are decoded as UTF-8.
							Regex reTitle = new Regex(@"NorroroMOEItemInfo='[a-z0-9A-Z+/=]*';", RegexOptions.IgnoreCase);
							mc = reTitle.Match(scriptInnerHtml);
							if (mc.Success)
							{
								string name = mc.ToString();
								Regex reItemInfo = new Regex(@"'[a-z0-9A-Z+/=]*'");
								mc = reItemInfo.Match(name);
								itemInformation = mc.ToString();
								// The first Substring and Remove drop the opening and closing
								// quote.
								itemInformation = itemInformation.Substring(1);
								itemInformation = itemInformation.Remove(itemInformation.Length - 1);
								byte[] item = Convert.FromBase64String(itemInformation);
								System.Text.Encoding encoding = new System.Text.UTF8Encoding();
								itemInformation = encoding.GetString(item);
							}

							logger.ExtendLog("GetParentObjectId() function : title= " + itemInformation);

							// Without an id, the user is told and the copied files are deleted;
							// hasBeenUploaded stays false, so later pages call this again.
							if (string.IsNullOrEmpty(result))
							{
								Utils.ShowMessage(string.Format(MessageResource.InvalidParentObjectId, localTerm), IconType.Icon_Info);
								outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
							}
						}
					}
				}
			}
			logger.ExtendLog("GetParentObjectId() function end: url= " + url);
			return result;
		}

		/// <summary>
		/// Tries the upload on each completed page. After the thread has started, StartUpload
		/// returns at once.
		/// </summary>
		private void Browser_OnComplete(object sender, ref object e)
		{
			logger.ExtendLog("Browser_OnComplete() Start URL=" + browser.GetURL());
			StartUpload();
			logger.ExtendLog("Browser_OnComplete() End");
		}

		/// <summary>
		/// Starts the upload only if it has not started yet, is planned, the mail still needs it
		/// and the current page gives a parent object id. The thread is a background thread, so it
		/// does not keep the process running.
		/// </summary>
		private void StartUpload()
		{
			if (!hasBeenUploaded)
			{
				if (willBeUploaded)
				{
					string url = browser.GetURL();
					if (outlookMail.NeededUpload)
					{
						string objectId = GetParentObjectId(url);
						logger.ExtendLog("StartUpload() parentObjectId = " + objectId);
						if (!string.IsNullOrEmpty(objectId))
						{
							System.Threading.Thread uploadThread = new System.Threading.Thread(new System.Threading.ThreadStart(UploadAttachment));
							uploadThread.IsBackground = true;
							uploadThread.Start();
							// The flag is set right after Start, so a later event cannot start a
							// second thread.
							hasBeenUploaded = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs on the background thread. It logs in over plain HTTP as System, then uploads the
		/// attachments one by one with retries and stops at the first one that fails. The upload
		/// directory is deleted once the upload ends, whether it succeeded or failed. The same
		/// HttpRequest instance is used for the login and every upload.
		/// </summary>
		private void UploadAttachment()
		{
			logger.ExtendLog("UploadAttachment() function Start");
			if (outlookMail.Attachments != null)
			{
				if (outlookMail.Attachments.Count > 0)
				{
					// This writes the loginurl and connectUrl fields from the background thread.
					loginurl = WELLERIOManager.GetURL(Constant.PreLoginUrlStr);

					loginurl = Utils.AppendRequestTypeInURL(Constant.RequestSystem, loginurl);

					logger.ExtendLog("UploadAttachment IE start URL=" + loginurl);
                    
					HttpRequest request = new HttpRequest();
 					
				        if (TryToPreLogin(loginurl, request))
				        {
					        connectUrl = WELLERIOManager.GetURL(Constant.ServiceTicketUploadURL);
					        // Attachments are sent in list order, each with the parent id,
					        // destination type and publish status read earlier.
					        for (int i = 0; i < outlookMail.Attachments.Count; i++)
					        {
						        Attachment attach = outlookMail.Attachments[i];
						        if (TryToUploadAttachments(connectUrl, request, attach))
						        {
							        logger.ExtendLog("Upload File= " + attach.FileName);
						        }
						        else
						        {
							        Utils.ShowMessage(string.Format(MessageResource.UploadFailed, localTerm, itemInformation), IconType.Icon_Error);
							        logger.BasicLog("Server side save attachment error: parentObjectId=" + parentObjectId + ", title=" + itemInformation);
							        // The first failed attachment ends the loop, so later
							        // attachments are not sent.
							        break;
						        }
					        }
				        }
				        else
				        {
					        Utils.ShowMessage(string.Format(MessageResource.UploadFailed, localTerm, itemInformation), IconType.Icon_Error);
				        }
				        // The directory is deleted after a login failure too.
				        outlookMail.DeleteFolderAndFiles(outlookMail.UploadDirectory);
				}
			}
			logger.ExtendLog("UploadAttachment() function End");
		}

		/// <summary>
		/// Hides the window, logs the URL and status code, tells the user and closes the window.
		/// cancel is left unchanged.
		/// </summary>
		private void Browser_NavigateError(object webBrowser, ref object url, ref object frame, ref object statusCode, ref bool cancel)
		{
			browser.Hide();
			logger.ExtendLog("Browser_NavigateError URL = " + url.ToString());
			logger.ExtendLog("Browser_NavigateError StatusCode = " + Convert.ToInt32(statusCode).ToString());
			Utils.ShowMessage(MessageResource.NavigateError, IconType.Icon_Error);
            browser.Quit();
		}

		/// <summary>
		/// Besides returning whether the menu has an upload type, this stores that type in
		/// uploadDestinationType.
		/// </summary>
		private bool IsAttachmentUploadedMenu(Menu menu)
		{
			bool result = false;
			if (menu != null)
			{
				string uploadType = menu.GetAttribute("UploadAttachmentType");
				if (!string.IsNullOrEmpty(uploadType))
				{
					result = true;
					uploadDestinationType = uploadType;
				}
			}
			return result;
		}

		/// <summary>
		/// A null menu gives an empty term. The local variable hides the field, and the caller
		/// assigns the result to it.
		/// </summary>
		private string GetLocalTerm(Menu menu)
		{
			string localTerm = string.Empty;

			if (menu != null)
			{
				localTerm = menu.GetAttribute("LocalTerm").ToString();
			}
			
			return localTerm;
		}

		/// <summary>
		/// Builds the message for a key from the menu's Name and LocalTerm. It returns an empty
		/// string when the menu is null, the key is empty, either attribute is empty, or the key is
		/// not one of the three cases.
		/// </summary>
		private string GetAlertMessage(Menu menu, string key)
		{
			string alertMessage = string.Empty;
			if (menu != null && !string.IsNullOrEmpty(key))
			{
				string itemName = string.Empty;
				string objectName = menu.GetAttribute("Name").ToString();
				string localTerm = menu.GetAttribute("LocalTerm").ToString();

				if (!string.IsNullOrEmpty(objectName) && !string.IsNullOrEmpty(localTerm))
				{
					switch (key)
					{
						// Example: Name "AddTicketNoteFromEmail" lowers to
						// "addticketnotefromemail", so the publish text is empty and the
						// ticket-note message is used.
						case "UploadAttachments":
							string publishToAllText = MessageResource.PublishToAllUser;
							// For the three note-from-email names the publish-to-all sentence is
							// dropped.
							if (objectName.ToLower() == "addprojectnotefromemail" || objectName.ToLower() == "addtasknotefromemail" || objectName.ToLower() == "addticketnotefromemail")
							{
								publishToAllText = string.Empty;
							}

							if (objectName.ToLower() == "addticketnotefromemail")
							{
								alertMessage = string.Format(MessageResource.UploadAttachmentsForTicketNote, publishToAllText);
							}
							else
							{
								// LocalTerm fills three places and the publish text the fourth.
								alertMessage = string.Format(MessageResource.UploadAttachments, localTerm, localTerm, localTerm, publishToAllText);
							}
							break;
						case "ExceedCombinedFileSize":
							itemName = localTerm;
							if (objectName.ToLower() == "addticketnotefromemail")
							{
								itemName = "ticket note";
							}
							// The size shown is BatchFileSize in whole Size1M units. For a ticket
							// note the last placeholder reads "ticket note" instead of the term.
							alertMessage = string.Format(MessageResource.ExceedCombinedFileSize, (Constant.BatchFileSize / Constant.Size1M), localTerm, localTerm, itemName);
							break;
						case "GetUploadedAttachmentFailed":
							itemName = localTerm;
							if (objectName.ToLower() == "addticketnotefromemail")
							{
								itemName = "ticket note";
							}
							alertMessage = string.Format(MessageResource.GetUploadedAttachmentFailed, itemName);
							break;
					}
				}
			}

			return alertMessage;
		}

		/// <summary>
		/// Tries at most UploadAttachmentMaxRetryCount times and stops at the first success. With a
		/// count of zero or less, it returns false without trying.
		/// </summary>
		private bool TryToPreLogin(string loginUrl, HttpRequest request)
		{
			bool result = false;
			for (int i = 0; i < Constant.UploadAttachmentMaxRetryCount; i++)
			{
				result = request.PreLogin(loginUrl);
				if (result)
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Same retry rule as TryToPreLogin, for one attachment.
		/// </summary>
		private bool TryToUploadAttachments(string uploadUrl, HttpRequest request, Attachment attach)
		{
			bool result = false;
			for (int i = 0; i < Constant.UploadAttachmentMaxRetryCount; i++)
			{
				result = request.UploadAttachments(uploadUrl, attach.FileName, attach.Zipped, parentObjectId, uploadDestinationType, publishStatus);
				if (result)
				{
					break;
				}
			}
			return result;
		}
        /// <summary>
        /// Returns the text after the first "@": "name@domain" gives "domain". With no "@" (index
        /// -1) or with "@" first (index 0), it returns an empty string.
        /// </summary>
        private string GetDomain(string username)
        {
            int intAt = username.IndexOf(@"@");
            if (intAt <= 0)
            {
                return string.Empty;
            }
            return username.Substring(intAt + 1);
        }

        /// <summary>
        /// Opens the identity provider's sign-in for the domain of the user name. The add-in's own
        /// requests take over the session once the browser reaches the cookies page.
        /// </summary>
        public void NavigateToSingleSignon()
        {
            // Empty values fall back to UserInfo and are stored, so later calls reuse them.
            if (string.IsNullOrEmpty(_address))
            {
                _address = WELLERIOManager.UserInfo.GetAttribute("Address");
            }
            if (string.IsNullOrEmpty(_username))
            {
                _username = WELLERIOManager.UserInfo.GetAttribute("Username");
            }

            browser = new IEbrowser();
            browser.SetBrowserWindowStyle(false);
            browser.OnComplete += new IEbrowser.CompleteHandler(this.CompleteSingleSignon);
            // The URL is the UseSSL setting, the address, the sign-on path and the domain joined
            // as text, with no separators added.
            browser.Navigate(WELLERIOManager.ConfigInfo.GetAttribute("UseSSL") + _address + Constant.LaunchOpenIDConnectUrl + GetDomain(_username));
            browser.Show();
        }

        /// <summary>
        /// On the cookies page, whose "cookies" field holds the session cookies as "name=value;
        /// name2=value2", the session is copied to HttpRequest and the extension initialized. The
        /// add-in is enabled only when the answer's status is Ok.
        /// </summary>
        private void CompleteSingleSignon(object sender, ref object e)
        {
            // This runs on every completed page; only the cookies page is acted on.
            string url = browser.GetURL();
            logger.ExtendLog("CompleteSingleSignon Handler Called with URL:" + url);
            if (url.IndexOf(Constant.OpenIDConnectNorroroCookiesUrl, StringComparison.OrdinalIgnoreCase) > 0)
            {
                // HttpRequest.CookieContainer is static, so replacing it drops any cookies held
                // for earlier requests.
                HttpRequest.CookieContainer = new System.Net.CookieContainer();
                // CookieContainer.SetCookies expects comma-separated cookies, so "a=1; b=2"
                // becomes "a=1, b=2", set for the root of the page's host.
                HttpRequest.CookieContainer.SetCookies(new Uri(new Uri(url), "/"), browser.GetElementValue("cookies").Replace(';', ','));
                browser.Quit();

                HttpRequest request = new HttpRequest();
                // The extension is initialized with the cookies just copied.
                LoginInfo loginInfo = request.InitializeMicrosoftOutlookExtension(WELLERIOManager.ConfigInfo.GetAttribute("UseSSL") + _address + Constant.InitializeMicrosoftOutlookExtensionUrl);
                if (loginInfo != null)
                {
                    // The user info is stored whenever an answer arrives, whatever its status.
                    WELLERIOManager.SetUserInfo(loginInfo);
                    if (loginInfo.Status == LoginInfo.LoginStatus.Ok)
                    {
                        // Only an Ok status enables the add-in and reloads the menu and ribbon.
                        WELLERIOManager.IsAddInDisabled = false;
                        Globals.ThisAddIn.LoadMenu();
                        Globals.ThisAddIn.ReloadRibbon();
                    }
                }
            }
        }
	}
}
