/*
 * Holds the add-in's settings: fixed constants, plus static properties that start from hard-coded
 * defaults and can be replaced from attributes of a configuration DomNode. The static constructor
 * creates the logger, fills the properties in IntializeDefaults and then builds MenuLinkTable,
 * which maps menu keys to relative URL paths. ResetConstant applies overrides through
 * ResetConstantInfo and its own menu URL checks, then rebuilds the table. The table stores the
 * strings that were current when it was built, so a changed menu URL property appears there only
 * after BuildConstantTable runs again.
 */
using System.Collections;

namespace EvnoVel
{
    /// <summary>
    /// Every property has a private setter, so only this class's methods change the values. The
    /// static constructor runs before the first member access, so no reader sees a property before
    /// IntializeDefaults has set it.
    /// </summary>
    public class Constant
    {
        #region global constant variable
        public const string AssemblyName = "Norroro MS Outlook Extension.dll";
        /// <summary>
        /// Same text as the user folder segment in the default InitLogFile path.
        /// </summary>
        public const string InitUser = "Last-Norroro-User";
        /// <summary>
        /// Flag values are the strings "1" and "0" rather than booleans, so they must be compared
        /// as text.
        /// </summary>
        public const string IsEnable = "1";
        public const string IsDisable = "0";
        public const string LogLevelBasic = "0";
        public const string LogLevelExtend = "1";
        
        /// <summary>
        /// 1024 × 1024 bytes; the MaxSingleFileSize and BatchFileSize defaults are built from it.
        /// </summary>
        public const int Size1M = 1048576;
        /// <summary>
        /// The time factors are doubles, so any product with them is a double; int properties such
        /// as UploadAttachmentTimeout cast SecondToMillisecond to int before multiplying.
        /// </summary>
        public const double SecondToMillisecond = 1000;      
        public const double MinuteToSecond= 60;
        public const double HourToSecond = 3600;
        /// <summary>
        /// DayToSecond is 24 × 3600 = 86400 and WeekToSecond is 7 × 86400 = 604800.
        /// </summary>
        public const double DayToSecond = 86400;
        public const double WeekToSecond = 604800;

        public const string IsVisible = "1";
        public const string IsInvisible = "0";
        #endregion
        /// <summary>
        /// Created first in the static constructor so that it exists before anything can fail;
        /// ResetConstant's catch block is its only use in this class.
        /// </summary>
        private static Logger logger;

        #region constant variable

        /// <summary>
        /// Keys mostly differ from the property names, e.g. "Home" → HomePage and "AddTicketToAT" →
        /// AddTicket, while the email entries reuse the property names. BuildConstantTable replaces
        /// the whole Hashtable, so code that kept a reference to an earlier table keeps seeing the
        /// old values.
        /// </summary>
        public static Hashtable MenuLinkTable
        {
            get;
            private set;
        }

        public static string WellerioMsgTitle
        {
            get;
            private set;
        }

        public static string InitLogFile
        {
            get;
            private set;
        }

        /// <summary>
        /// Overridden by the lowercase attribute "conAutRoot"; the default is a bare host name with
        /// no scheme or path.
        /// </summary>
        public static string ConAutRoot
        {
            get;
            private set;
        }

        public static int ContactLimiteCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Read from the attribute "syncCalendarMinLimiteMinute", whose name differs from the
        /// property's.
        /// </summary>
        public static int SyncCalendarMinMinute
        {
            get;
            private set;
        }

        public static int MaxSingleFileSize
        {
            get;
            private set;
        }

        public static int BatchFileSize
        {
            get;
            private set;
        }

        /// <summary>
        /// The only size held as a long and parsed with long.Parse, so an override above
        /// int.MaxValue (2147483647) fits here but would throw for the int-typed sizes.
        /// </summary>
        public static long MaxBatchFileSize
        {
            get;
            private set;
        }

        /// <summary>
        /// Defaults are 10 and 65 (MaxQueryTimeOut); each bound is read from its own attribute, so
        /// a configuration can change one without the other.
        /// </summary>
        public static int MinQueryTimeOut
        {
            get;
            private set;
        }

        public static int MaxQueryTimeOut
        {
            get;
            private set;
        }

        public static double DetectInterval
        {
            get;
            private set;
        }

        /// <summary>
        /// Kept as a string ("30" by default), unlike the numeric timeouts, and stored exactly as
        /// the attribute gives it.
        /// </summary>
        public static string DefaultTimeOutInterval
        {
            get;
            private set;
        }

        /// <summary>
        /// RequestManual and RequestSystem are set only in IntializeDefaults; no attribute
        /// overrides them.
        /// </summary>
        public static string RequestManual
        {
            get;
            private set;
        }

        public static string RequestSystem
        {
            get;
            private set;
        }

        public static string PreLoginUrlStr
        {
            get;
            private set;
        }

        public static string LoginUrlStr
        {
            get;
            private set;
        }

        /// <summary>
        /// IntializeDefaults gives this no value, so it stays null until a "login2FAUrlStr"
        /// attribute sets it.
        /// </summary>
        public static string Login2FAUrlStr
        {
            get;
            private set;
        }

        public static string LoginUrlBackwardsCompatibleStr
        {
            get;
            private set;
        }

        public static string LogoutUrlStr
        {
            get;
            private set;
        }

        public static string SendToNorroroUrlStr
        {
            get;
            private set;
        }

        public static string AddContactNoteUrlStr
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike the other URL settings, its default is an absolute URL rather than a path.
        /// </summary>
        public static string NorroroOnLine
        {
            get;
            private set;
        }

        public static string AttachmentFileType
        {
            get;
            private set;
        }

        //Common URLs
        public static string HomePage
        {
            get;
            private set;
        }

        public static string AddAccountNote
        {
            get;
            private set;
        }

        public static string AddAppointment
        {
            get;
            private set;
        }

        public static string AddTodo
        {
            get;
            private set;
        }

        public static string AddTicket
        {
            get;
            private set;
        }

        public static string AddTicketTime
        {
            get;
            private set;
        }

        public static string AddTicketNote
        {
            get;
            private set;
        }

        public static string AddServiceCall
        {
            get;
            private set;
        }

        public static string AddProjectTime
        {
            get;
            private set;
        }

        public static string AddProjectNote
        {
            get;
            private set;
        }

        public static string AddTaskNote
        {
            get;
            private set;
        }

        public static string AddContact
        {
            get;
            private set;
        }

        public static string AddContactNote
        {
            get;
            private set;
        }

        public static string GetContact
        {
            get;
            private set;
        }

        public static string GetCalendar
        {
            get;
            private set;
        }

        public static string SendContact
        {
            get;
            private set;
        }

        public static string SendCalendar
        {
            get;
            private set;
        }
        //Email URLs
        public static string AddAccountNoteFromEmail
        {
            get;
            private set;
        }

        public static string AddContactNoteFromEmail
        {
            get;
            private set;
        }

        public static string AddTicketFromEmail
        {
            get;
            private set;
        }

        public static string AddTicketNoteFromEmail
        {
            get;
            private set;
        }

        public static string AddProjectNoteFromEmail
        {
            get;
            private set;
        }

        public static string AddTaskNoteFromEmail
        {
            get;
            private set;
        }

        public static string ServiceTicketURL
        {
            get;
            private set;
        }

        public static string ServiceTicketNewURL
        {
            get;
            private set;
        }

        public static string ServiceTicketUploadURL
        {
            get;
            private set;
        }

        public static string JournalPopURL
        {
            get;
            private set;
        }

        public static string TicketNoteURL
        {
            get;
            private set;
        }

        /// <summary>
        /// Timeouts are in milliseconds; UploadAttachmentTimeout, UploadAttachmentReadWriteTimeout
        /// and UploadAttachmentMaxRetryCount are trimmed before int.Parse when overridden.
        /// </summary>
        public static int UploadAttachmentTimeout
        {
            get;
            private set;
        }

        public static int UploadAttachmentReadWriteTimeout
        {
            get;
            private set;
        }

        public static int UploadAttachmentMaxRetryCount
        {
            get;
            private set;
        }

        /// <summary>
        /// The default ends with an empty "domain=" query parameter.
        /// </summary>
        public static string LaunchOpenIDConnectUrl
        {
            get;
            private set;
        }

        public static string OpenIDConnectNorroroCookiesUrl
        {
            get;
            private set;
        }

        public static string InitializeMicrosoftOutlookExtensionUrl
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// Order matters: BuildConstantTable copies the current property values, so running it
        /// before IntializeDefaults would fill the table with nulls. An exception here would
        /// surface as a TypeInitializationException on every later access to the class.
        /// </summary>
        static Constant()
        {
            logger = new Logger(typeof(Constant));
            IntializeDefaults();
            BuildConstantTable();
        }

        /// <summary>
        /// Creates a new table on each call, so repeated calls never hit the exception
        /// Hashtable.Add throws for a duplicate key. It adds 23 entries, one per menu URL property,
        /// each holding whatever value that property has at that moment.
        /// </summary>
        public static void BuildConstantTable()
        {
            MenuLinkTable = new Hashtable();      
            MenuLinkTable.Add("Home", HomePage);
            MenuLinkTable.Add("AddAccountNoteToAT", AddAccountNote);
            MenuLinkTable.Add("AddAppointmentToAT", AddAppointment);
            MenuLinkTable.Add("AddToDoToAT", AddTodo);
            MenuLinkTable.Add("AddTicketToAT", AddTicket);
            MenuLinkTable.Add("AddTicketTimeToAT", AddTicketTime);
            MenuLinkTable.Add("AddTicketNoteToAT", AddTicketNote);
            MenuLinkTable.Add("AddServiceCallToAT", AddServiceCall);
            MenuLinkTable.Add("AddProjectTimeToAT", AddProjectTime);
            MenuLinkTable.Add("AddProjectNoteToAT", AddProjectNote);
            MenuLinkTable.Add("AddTaskNoteToAT", AddTaskNote);
            MenuLinkTable.Add("AddContactToAT", AddContact);
            MenuLinkTable.Add("AddContactNoteToAT", AddContactNote);
            MenuLinkTable.Add("GetContact", GetContact);
            MenuLinkTable.Add("GetCalendar", GetCalendar);
            MenuLinkTable.Add("SendContact", SendContact);
            MenuLinkTable.Add("SendCalendar", SendCalendar);
            MenuLinkTable.Add("AddAccountNoteFromEmail", AddAccountNoteFromEmail);
            MenuLinkTable.Add("AddContactNoteFromEmail", AddContactNoteFromEmail);
            MenuLinkTable.Add("AddTicketFromEmail", AddTicketFromEmail);
            MenuLinkTable.Add("AddTicketNoteFromEmail", AddTicketNoteFromEmail);
            MenuLinkTable.Add("AddProjectNoteFromEmail", AddProjectNoteFromEmail);
            MenuLinkTable.Add("AddTaskNoteFromEmail", AddTaskNoteFromEmail);
        }
                
        /// <summary>
        /// A null node leaves every setting unchanged. Any exception, such as int.Parse rejecting
        /// "ten" for contactLimiteCount, is logged and swallowed. Assignments made before the
        /// failure stay in place, while the rest of ResetConstantInfo and all menu URL updates are
        /// skipped and the table is not rebuilt.
        /// </summary>
        public static void ResetConstant(DomNode node)
        {
            try
            {
                if (node != null)
                {
                    ResetConstantInfo(node);
                    // A menu URL is replaced only when its attribute is non-empty, so a missing or
                    // empty attribute keeps the current value. A whitespace-only attribute passes
                    // the check and becomes an empty string after Trim.
                    if (!string.IsNullOrEmpty(node.GetAttribute("Home")))
                    {
                        HomePage = node.GetAttribute("Home").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddAccountNote")))
                    {
                        AddAccountNote = node.GetAttribute("AddAccountNote").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddAppointment")))
                    {
                        AddAppointment = node.GetAttribute("AddAppointment").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTodo")))
                    {
                        AddTodo = node.GetAttribute("AddTodo").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTicket")))
                    {
                        AddTicket = node.GetAttribute("AddTicket").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTicketTime")))
                    {
                        AddTicketTime = node.GetAttribute("AddTicketTime").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTicketNote")))
                    {
                        AddTicketNote = node.GetAttribute("AddTicketNote").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddServiceCall")))
                    {
                        AddServiceCall = node.GetAttribute("AddServiceCall").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddProjectTime")))
                    {
                        AddProjectTime = node.GetAttribute("AddProjectTime").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddProjectNote")))
                    {
                        AddProjectNote = node.GetAttribute("AddProjectNote").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTaskNote")))
                    {
                        AddTaskNote = node.GetAttribute("AddTaskNote").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddContact")))
                    {
                        AddContact = node.GetAttribute("AddContact").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddContactNote")))
                    {
                        AddContactNote = node.GetAttribute("AddContactNote").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("GetContact")))
                    {
                        GetContact = node.GetAttribute("GetContact").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("GetCalendar")))
                    {
                        GetCalendar = node.GetAttribute("GetCalendar").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("SendContact")))
                    {
                        SendContact = node.GetAttribute("SendContact").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("SendCalendar")))
                    {
                        SendCalendar = node.GetAttribute("SendCalendar").Trim();
                    }

                    // The email variants follow the same rule. Several share default URLs with
                    // their non-email counterparts, e.g. AddTicketFromEmail and AddTicket, but
                    // each is overridden on its own.
                    if(!string.IsNullOrEmpty(node.GetAttribute("AddAccountNoteFromEmail")))
                    {
                        AddAccountNoteFromEmail = node.GetAttribute("AddAccountNoteFromEmail").Trim();
                    }
                    if(!string.IsNullOrEmpty(node.GetAttribute("AddContactNoteFromEmail")))
                    {
                        AddContactNoteFromEmail = node.GetAttribute("AddContactNoteFromEmail").Trim();
                    }
                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTicketFromEmail")))
                    {
                        AddTicketFromEmail = node.GetAttribute("AddTicketFromEmail").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTicketNoteFromEmail")))
                    {
                        AddTicketNoteFromEmail = node.GetAttribute("AddTicketNoteFromEmail").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddProjectNoteFromEmail")))
                    {
                        AddProjectNoteFromEmail = node.GetAttribute("AddProjectNoteFromEmail").Trim();
                    }

                    if(!string.IsNullOrEmpty(node.GetAttribute("AddTaskNoteFromEmail")))
                    {
                        AddTaskNoteFromEmail = node.GetAttribute("AddTaskNoteFromEmail").Trim();
                    }

                    // Without this rebuild, MenuLinkTable would keep serving the earlier URLs even
                    // though the properties have changed.
                    BuildConstantTable();//build menu link table
                }
            }
            catch (System.Exception error)
            {
                // Only logged; the caller gets no sign that the reset stopped partway.
                logger.ErrorLog(error);
            }
        }

        /// <summary>
        /// Requires a non-null node. Unlike ResetConstant it catches nothing, so a null node throws
        /// NullReferenceException and a malformed number throws FormatException or
        /// OverflowException to the caller. It does not rebuild MenuLinkTable, because none of the
        /// values it sets are in that table.
        /// </summary>
        public static void ResetConstantInfo(DomNode node)
        {
            if (!string.IsNullOrEmpty(node.GetAttribute("WellerioMsgTitle")))
            {
                WellerioMsgTitle = node.GetAttribute("WellerioMsgTitle").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("InitLogFile")))
            {
                InitLogFile = node.GetAttribute("InitLogFile").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("conAutRoot")))
            {
                ConAutRoot = node.GetAttribute("conAutRoot").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("contactLimiteCount")))
            {
                // int.Parse accepts surrounding whitespace and a sign but throws on "12.5" or
                // "ten"; any int, including 0 or a negative value, is stored as given.
                ContactLimiteCount = int.Parse(node.GetAttribute("contactLimiteCount"));
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("preLoginUrlStr")))
            {
                PreLoginUrlStr = node.GetAttribute("preLoginUrlStr").Trim();
            }

            // The attribute "loginUrlStr" feeds the legacy property, while "loginMvcUrlStr" below
            // feeds LoginUrlStr; swapping them would route logins to the other endpoint.
            if (!string.IsNullOrEmpty(node.GetAttribute("loginUrlStr")))
            {
                LoginUrlBackwardsCompatibleStr = node.GetAttribute("loginUrlStr").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("loginMvcUrlStr")))
            {
                LoginUrlStr = node.GetAttribute("loginMvcUrlStr").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("login2FAUrlStr")))
            {
                Login2FAUrlStr = node.GetAttribute("login2FAUrlStr").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("logoutUrlStr")))
            {
                LogoutUrlStr = node.GetAttribute("logoutUrlStr").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("LaunchOpenIDConnectUrl")))
            {
                LaunchOpenIDConnectUrl = node.GetAttribute("LaunchOpenIDConnectUrl").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("OpenIDConnectNorroroCookiesUrl")))
            {
                OpenIDConnectNorroroCookiesUrl = node.GetAttribute("OpenIDConnectNorroroCookiesUrl").Trim();
            }
            
            if (!string.IsNullOrEmpty(node.GetAttribute("InitializeMicrosoftOutlookExtensionUrl")))
            {
                InitializeMicrosoftOutlookExtensionUrl = node.GetAttribute("InitializeMicrosoftOutlookExtensionUrl").Trim();
            }
            
            if (!string.IsNullOrEmpty(node.GetAttribute("sendToNorroroUrlStr")))
            {
                SendToNorroroUrlStr = node.GetAttribute("sendToNorroroUrlStr").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("addContactNoteUrlStr")))
            {
                AddContactNoteUrlStr = node.GetAttribute("addContactNoteUrlStr").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("norroroOnLine")))
            {
                NorroroOnLine = node.GetAttribute("norroroOnLine").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("syncCalendarMinLimiteMinute")))
            {
                SyncCalendarMinMinute = int.Parse(node.GetAttribute("syncCalendarMinLimiteMinute"));
            }
            if (!string.IsNullOrEmpty(node.GetAttribute("attachmentFileType")))
            {
                AttachmentFileType = node.GetAttribute("attachmentFileType").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("maxSingleFileSize")))
            {
                MaxSingleFileSize = int.Parse(node.GetAttribute("maxSingleFileSize"));
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("batchFileSize")))
            {
                BatchFileSize = int.Parse(node.GetAttribute("batchFileSize"));
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("detectInterval")))
            {
                // double.Parse uses the current culture, so a value such as "1.5" may be read
                // differently or rejected where the decimal separator is a comma.
                DetectInterval = double.Parse(node.GetAttribute("detectInterval"));
            }
          
            if (!string.IsNullOrEmpty(node.GetAttribute("minQueryTimeOut")))
            {
                MinQueryTimeOut = int.Parse(node.GetAttribute("minQueryTimeOut"));
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("maxQueryTimeOut")))
            {
                MaxQueryTimeOut = int.Parse(node.GetAttribute("maxQueryTimeOut"));
            }

  
            if (!string.IsNullOrEmpty(node.GetAttribute("defaultTimeOutInterval")))
            {
                DefaultTimeOutInterval = node.GetAttribute("defaultTimeOutInterval");
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("serviceTicketURL")))
            {
                ServiceTicketURL = node.GetAttribute("serviceTicketURL").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("serviceTicketNewURL")))
            {
                ServiceTicketNewURL = node.GetAttribute("serviceTicketNewURL").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("serviceTicketUploadURL")))
            {
                ServiceTicketUploadURL = node.GetAttribute("serviceTicketUploadURL").Trim();
            }    

            if (!string.IsNullOrEmpty(node.GetAttribute("maxBatchFileSize")))
            {
                MaxBatchFileSize = long.Parse(node.GetAttribute("maxBatchFileSize"));
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("jrnPopURL")))
            {
                JournalPopURL = node.GetAttribute("jrnPopURL").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("ticketNoteURL")))
            {
                TicketNoteURL = node.GetAttribute("ticketNoteURL").Trim();
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("uploadAttachmentTimeout")))
            {
                UploadAttachmentTimeout = int.Parse(node.GetAttribute("uploadAttachmentTimeout").Trim());
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("uploadAttachmentReadWriteTimeout")))
            {
                UploadAttachmentReadWriteTimeout = int.Parse(node.GetAttribute("uploadAttachmentReadWriteTimeout").Trim());
            }

            if (!string.IsNullOrEmpty(node.GetAttribute("uploadAttachmentMaxRetryCount")))
            {
                UploadAttachmentMaxRetryCount = int.Parse(node.GetAttribute("uploadAttachmentMaxRetryCount").Trim());
            }
        }
      
        /// <summary>
        /// Sets every property except Login2FAUrlStr and MenuLinkTable. It runs only from the
        /// static constructor, so a later ResetConstant builds on whatever earlier resets left
        /// behind, not on fresh defaults.
        /// </summary>
        private static void IntializeDefaults()
        {
            WellerioMsgTitle = "MS Outlook Extension";
            InitLogFile = "C:/Documents and Settings/Last-Norroro-User/Application Data/Norroro/NorroroInside/Outlook/Log.txt";
            ConAutRoot = "www.psa-service.example";
            ContactLimiteCount = 100;
            SyncCalendarMinMinute = 10;
            // 10 × 1048576 = 10485760 bytes; an override is taken as a raw byte count with no unit
            // conversion.
            MaxSingleFileSize = 10 * Size1M;
            BatchFileSize = Size1M;
            // Zero by default; only a "maxBatchFileSize" attribute changes it.
            MaxBatchFileSize = 0;
            MinQueryTimeOut = 10;
            MaxQueryTimeOut = 65;
            // 60 × 1000 = 60000, one minute in milliseconds.
            DetectInterval = MinuteToSecond * SecondToMillisecond;
            DefaultTimeOutInterval = "30";
            RequestManual = "MOE_Manual";
            RequestSystem = "MOE_System";

            PreLoginUrlStr = "/Administrator/extensions/norroroinside_for_outlook/NorroroDoorway.asp?fromPage=ExtOL&Caller=WELLERIO&Task=Login";
            LoginUrlStr = "/Mvc/Framework/Authentication.mvc/AuthenticateMicrosoftOutlookExtension"; // NEW Mvc and Web Service style
            // The default already carries RequestType=MOE_System, the same text as RequestSystem.
            LoginUrlBackwardsCompatibleStr = "/Administrator/extensions/norroroinside_for_outlook/OLCheckLogin.asp?RequestType=MOE_System"; // LEGACY!!!
            LogoutUrlStr = "/Mvc/Framework/Authentication.mvc/InvalidateSession";
            LaunchOpenIDConnectUrl = "/Mvc/Framework/SingleSignOn.mvc/LaunchOpenIDConnect?domain=";
            OpenIDConnectNorroroCookiesUrl = "/Mvc/Framework/SingleSignOn.mvc/OutlookExtensionCookies";
            InitializeMicrosoftOutlookExtensionUrl = "/Mvc/Framework/Authentication.mvc/InitializeMicrosoftOutlookExtension";
            SendToNorroroUrlStr = "/opportunity/activities/WELLERIOSendToNorroRo.asp";
            AddContactNoteUrlStr = "/opportunity/activities/newActivity.asp";
            NorroroOnLine = "http://www.psa-vendor.example/";
            // Upper-case extensions without dots, separated by semicolons; an override replaces
            // the whole list rather than adding to it.
            AttachmentFileType = 
						"BMP;CFG;CONF;CONFIG;CSV;DOC;DOCX;DTF;EFX;EPS;EXP;GIF;HTM;HTML;ICF;INI;JPEG;JPG;LIC;MDB;MP3;MP4;MPP;NPR;" +
						"PDF;PNG;PPT;PPTX;RAR;RCF;RDP;RPT;RTF;SNP;SQL;SWF;TAR;TIF;TIFF;TXT;VSD;WAV;WPD;WRI;XLS;XLSX;XML;ZIP";
            HomePage = "/home/loginOut/login.asp";
            AddAccountNote = "/opportunity/activities/newActivity.asp?fromPage=ExtOL";
            AddAppointment = "/norroro/popups/techscheduling/appointment.aspx?fromPage=ExtOL"; 
            // "&amp;" here is literal text inside the C# string; nothing in this class turns it
            // into a bare "&".
            AddTodo = "/opportunity/todos/newToDo.asp?Caller=WELLERIO&amp;Task=ImportData";
            AddTicket = "/norroro/views/ServiceDesk/ServiceDeskTicket/service_ticket_main.aspx?TicketID=0&amp;mode=2&amp;forAccountID=&amp;forAccount=&amp;forContract=&amp;forContractID=";
            AddTicketTime = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?fromPage=ExtOL&amp;OLAction=STARTSTOP_WELLERIO2007&amp;ticketRenderType=TimeEntry";
            AddTicketNote = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?fromPage=ExtOL&amp;OLAction=TICKETNOTE_WELLERIO2007";
            AddServiceCall = "/norroro/popups/techscheduling/service_call.aspx?service_call_id=0&amp;fromPage=ExtOL";
            AddProjectTime = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?OLAction=entertime";
            AddProjectNote = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?fromPage=ExtOL&amp;OLAction=Project";
            AddTaskNote = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?fromPage=ExtOL&amp;OLAction=Task";
            AddContact = "/norroro35/AdminSetup/UserProfile.aspx?fromPage=ExtOL&amp;UserId=0&amp;FromSP=1&amp;contact_id=-1&amp;account_id=-1";
            AddContactNote = "/opportunity/activities/newActivity.asp?fromPage=ExtOL";
            GetContact = "/Administrator/extensions/norroroinside_for_outlook/OLGetContact.asp?Caller=WELLERIO";
            GetCalendar = "/Administrator/extensions/norroroinside_for_outlook/NorroroDoorway.asp?Caller=WELLERIO&amp;Task=ImportData&amp;DataRequested=All";
            SendContact = "/Administrator/extensions/norroroinside_for_outlook/OLMapExport.asp?CallerID=CON";
            SendCalendar = "/norroro/AddIns/WELLERIO/OLMapExport.aspx?Caller=WELLERIO";
            AddAccountNoteFromEmail = "/opportunity/activities/newActivity.asp?fromPage=ExtOL";
            AddContactNoteFromEmail = "/opportunity/activities/newActivity.asp?fromPage=ExtOL";
            AddTicketFromEmail = "/norroro/views/ServiceDesk/ServiceDeskTicket/service_ticket_main.aspx?TicketID=0&amp;mode=2&amp;forAccountID=&amp;forAccount=&amp;forContract=&amp;forContractID=";
            AddTicketNoteFromEmail = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?fromPage=ExtOL&amp;OLAction=TICKETNOTEEMAIL_WELLERIO2007";
            AddProjectNoteFromEmail = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?fromPage=ExtOL&amp;OLAction=Project";
            AddTaskNoteFromEmail = "/Administrator/extensions/norroroinside_for_outlook/OLGetFocus.asp?fromPage=ExtOL&amp;OLAction=Task";
            ServiceTicketURL = "/norroro/views/ServiceDesk/ServiceDeskTicket/service_ticket.aspx";
            ServiceTicketNewURL = "/norroro/views/ServiceDesk/ServiceDeskTicket/service_ticket_new.aspx";
            ServiceTicketUploadURL = "/norroro/views/ServiceDesk/ServiceDeskTicket/service_ticket_attachment_upload.aspx";
            JournalPopURL = "/popups/journals/jrnPop.asp";
            TicketNoteURL = "/norroro/views/ServiceDesk/ServiceDeskTicket/service_ticket_panel_edit.aspx";
            // Casting SecondToMillisecond to int keeps the product an int: 600 × 1000 = 600000 ms,
            // ten minutes.
            UploadAttachmentTimeout = 600 * (int)SecondToMillisecond;
            UploadAttachmentReadWriteTimeout = 600 * (int)SecondToMillisecond;
            // Read as a plain count, with no unit conversion.
            UploadAttachmentMaxRetryCount = 5;
        }
    }
}
