/*
 * Turns a JSON login response into a LoginInfo through JavaScriptSerializer and derives a single
 * Status from its flags. Create also keeps the result in the static Instance. GetStatus and
 * IsActive parse a separate object and leave Instance unchanged. Status is worked out only by
 * SetStatus, which checks the flags in a fixed order and stops at the first match.
 */
using System.Web.Script.Serialization; 

namespace EvnoVel
{
    [System.Serializable]
    public class LoginInfo
    {
        //Is the Account Locked this will be true
        public bool AccountLocked { get; set; }

        /// <summary>
        /// Set only by Create, so it holds the most recent response passed to Create. It stays null
        /// until Create is first called.
        /// </summary>
        public static LoginInfo Instance { get; private set; }

        //valid login will return TRUE, if incorrect will return FALSE
        public bool ValidLogin { get; set; }

        public bool ModuleEnabled { get; set; }

        public string AddressToUse { get; set; }

        public bool ServiceDeskEnabled { get; set; }

        public bool TechScheduleEnabled { get; set; }

        public bool ProjectEnabled { get; set; }

        public bool ToDoEnabled { get; set; }

        public bool NotesEnabled { get; set; }

        public bool AccountOnly { get; set; }

        public string MinimumVersion { get; set; }

        public string CurrentVersion { get; set; }

        public bool HasTooManySessions { get; set; }

        public int InternetExplorerMinimumVersion { get; set; }
        /// <summary>
        /// InternetExplorerMinimumVersion & ProductVersion
        /// </summary>
        public bool AreMinimumBrowserRequirementsMet { get; set; }

        public bool PasswordChangeRequired { get; set; }

        public bool SecondFactorRequired { get; set; }

        public bool IsOnetimePasswordEmailed { get; set; }

        public enum UserAccountSecondFactorAuthenticationRequiredEnumeration
        {
            None,
            CryptoCard,
            Authanvil,
            TimeBasedOnetimePassword
        }

        public UserAccountSecondFactorAuthenticationRequiredEnumeration SecondFactorType { get; set; }

        public bool SingleSignOnRequired { get; set; }

        /// <summary>
        /// Error is -1, so the values that follow are numbered from 0. Ok is 0, ZoneSwitchRequest
        /// is 3 and SingleSignOnRequired is 9, and inserting a value in the middle shifts every
        /// number after it.
        /// </summary>
        public enum LoginStatus
        {
            Error = -1,
            Ok,
            LoginNotValid,
            ModuleNotLoaded,
            ZoneSwitchRequest,
            PasswordChangeRequired,
            SecondFactorAuthentication,
            AccountLocked,
            DoesNotMeetMinVersion,
            OnetimePasswordWasEmailed,
            SingleSignOnRequired
        }

        public LoginStatus Status { get; private set; }

        public bool IsSessionActive { get; set; }

        /// <summary>
        /// Replaces Instance on each call, even when the new response reports a failed login.
        /// </summary>
        public static LoginInfo Create(string json)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            Instance = js.Deserialize<LoginInfo>(json);

            SetStatus(Instance);

            return Instance;
        }

        /// <summary>
        /// Returns the same status Create would produce for this JSON, but does not store the
        /// parsed object.
        /// </summary>
        public static LoginStatus GetStatus(string json)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            LoginInfo instance = js.Deserialize<LoginInfo>(json);
            SetStatus(instance);
            return instance.Status;
        }

        /// <summary>
        /// Reads only IsSessionActive; no status is derived.
        /// </summary>
        public static bool IsActive(string json)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            LoginInfo instance = js.Deserialize<LoginInfo>(json);
            return instance.IsSessionActive;
        }

        /// <summary>
        /// Set the login status.
        /// </summary>
        /// <param name="instance"></param>
        private static void SetStatus(LoginInfo instance)
        {
            // The order of these checks is the priority. A non-blank AddressToUse wins over every
            // other flag, and Ok is reached only when all checks pass.
            if (!string.IsNullOrWhiteSpace(instance.AddressToUse))
            {
                instance.Status = LoginStatus.ZoneSwitchRequest;
                return;
            }

            if (instance.PasswordChangeRequired)
            {
                instance.Status = LoginStatus.PasswordChangeRequired;
                return;
            }

            if (instance.IsOnetimePasswordEmailed)
            {
                instance.Status = LoginStatus.OnetimePasswordWasEmailed;
                return;
            }

            if (instance.SecondFactorRequired)
            {
                instance.Status = LoginStatus.SecondFactorAuthentication;
                return;
            }
            if(instance.SingleSignOnRequired)
            {
                instance.Status = LoginStatus.SingleSignOnRequired;
                return;
            }

            // Comes before the ValidLogin check. A response with AccountLocked true and ValidLogin
            // false therefore gives AccountLocked, not LoginNotValid.
            if (instance.AccountLocked)
            {
                instance.Status = LoginStatus.AccountLocked;
                return;
            }

            if (!instance.ValidLogin)
            {
                instance.Status = LoginStatus.LoginNotValid;
                return;
            }

            if (!instance.ModuleEnabled)
            {
                instance.Status = LoginStatus.ModuleNotLoaded;
                return;
            }

            // Reached only when the address is blank, no password change, emailed one-time
            // password, second factor or single sign-on is required, the account is not locked,
            // the login is valid and the module is enabled.
            instance.Status = LoginStatus.Ok;
        }
    }
}
