/*
 * Keeps the user's service keys, e-mail, validity flags and trial start date in memory, loading
 * them once from the current user's registry key in the constructor and writing the whole set back
 * through SaveUserData whenever a property is set. GetTrialEndDate, CheckArtemisAPIkey and
 * CheckEmailAddress read these values to decide whether the trial is still running. Each of them
 * stores today as the start date when none is stored, so the first such call starts the trial.
 * Both checks return a ValidationResponse whose Value is the key or e-mail, an empty string, or
 * the expiry message.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;
using DallaTec.Utils;

namespace DallaTec
{
    /// <summary>
    /// Holds the user's service keys, e-mail and trial start date, mirrored in
    /// HKCU\SOFTWARE\DallaTec; every property setter writes all values back to the registry at once.
    /// </summary>
    public class UserData
    {
        public const string REGISTRYKEY = @"SOFTWARE\DallaTec";
        public const string REGISTRYKEYARTEMISAPIKEY = "ArtemisAPIkey";
        public const string REGISTRYKEYARTEMISAPIKEYVALID = "ArtemisAPIkeyValid";
        public const string REGISTRYKEYTRIALSTARTDATE = "TrialStartDate";
        public const string REGISTRYKEYAPIKEYTOKENTERMINAL = "TokenTerminalAPIkey";
        public const string REGISTRYKEYAPIKEYDUNE = "DuneAPIkey";
        public const string REGISTRYKEYAPIKEYTOKENUNLOCKS = "TokenUnlocksAPIkey";
        public const string REGISTRYKEYEMAILFORMSHOWN = "EmailFormShown";
        public const string REGISTRYKEYEMAIL = "Email";
        public const string REGISTRYKEYEMAILVALID = "EmailValid";

        /// <summary>
        /// Kept as a string and parsed with int.Parse wherever it is used; with 30, GetTrialEndDate
        /// adds one more day, so the trial ends at midnight 31 days after the start date.
        /// </summary>
        public const string EXPIRATIONDAYS = "30";
        /// <summary>
        /// Format of the trial start date both when stored and when read back with
        /// DateTime.ParseExact; a stored value in any other form makes that parse throw
        /// FormatException.
        /// </summary>
        public const string DATEFORMAT = "yyyy-MM-dd";

        /// <summary>
        /// Token that appears in the trial messages below where the end date goes.
        /// </summary>
        public const string PLACEHOLDERTRIALENDDATE = "<trialEndDate>";

        public const string MESSAGEUNREGISTEREDUSER = "30 day trial!\nExpires on:\n<trialEndDate>.";
        public const string MESSAGEREGISTEREDUSER = "Registered user!";
        public const string MESSAGETRIALEXPIRED = "Trial expired on:\n<trialEndDate>.";
        public const string MESSAGENOTOKENTERMINAL = "No Token\nTerminal\nAPI key\nregistered.";
        public const string MESSAGENODUNE = "No Dune\nAPI key\nregistered.";
        public const string MESSAGENOTOKENUNLOCKS = "No TokenUnlocks\nAPI key\nregistered.";
        public const string MESSAGEINVALIDARTEMISAPIKEY = "Invalid DallaTec API key!\nPlease contact support@vendor.example.";
        public const string MESSAGETRIALEXPIREDUDFS = "30-day free trial has expired. Please upgrade to Institution Plan!";

        /// <summary>
        /// A string left null means its registry value was absent, and the bools stay false unless
        /// a stored value is read.
        /// </summary>
        private string artemisAPIkey = null;
        private bool artemisAPIkeyValid;
        private string trialStartDate = null;
        private string aPIkeyTokenTerminal = null;
        private string aPIkeyDune = null;
        private string aPIkeyTokenUnlocks = null;
        private bool emailFormShown = false;
        private string email = null;
        private bool emailValid = false;

        public string ArtemisAPIkey
        {
            get {
                return artemisAPIkey;
            }

            set {
                artemisAPIkey = value;
                SaveUserData();
                // Each of the four key setters calls API.CloseHTTPclient after saving; the flag,
                // date and e-mail setters only save.
                API.CloseHTTPclient();
            }
        }

        public bool ArtemisAPIkeyValid
        {
            get {
                return artemisAPIkeyValid;
            }

            set {
                artemisAPIkeyValid = value;
                SaveUserData();
            }
        }

        public string TrialStartDate
        {
            get {
                return trialStartDate;
            }

            set {
                trialStartDate = value;
                SaveUserData();
            }
        }

        public string APIkeyTokenTerminal
        {
            get {
                return aPIkeyTokenTerminal;
            }

            set {
                aPIkeyTokenTerminal = value;
                SaveUserData();
                API.CloseHTTPclient();
            }
        }

        public string APIkeyDune
        {
            get {
                return aPIkeyDune;
            }

            set {
                aPIkeyDune = value;
                SaveUserData();
                API.CloseHTTPclient();
            }
        }

        public string APIkeyTokenUnlocks
        {
            get {
                return aPIkeyTokenUnlocks;
            }

            set {
                aPIkeyTokenUnlocks = value;
                SaveUserData();
                API.CloseHTTPclient();
            }
        }

        public bool EmailFormShown
        {
            get {
                return emailFormShown;
            }

            set {
                emailFormShown = value;
                SaveUserData();
            }
        }

        public string Email
        {
            get {
                return email;
            }

            set {
                email = value;
                SaveUserData();
            }
        }

        public bool EmailValid
        {
            get {
                return emailValid;
            }

            set {
                emailValid = value;
                SaveUserData();
            }
        }

        /// <summary>
        /// Reads the stored values before logging; each key is logged only as yes or no, and the
        /// GetTrialEndDate call stores today as the start date when none exists yet.
        /// </summary>
        public UserData()
        {
            ReadFromRegistry();
            Serilog.Log.Information("ArtemisAPIkey: {ArtemisAPIkey}; ArtemisAPIkeyValid: {ArtemisAPIkeyValid}; APIkeyTokenTerminal: {APIkeyTokenTerminal}; TrialStartDate: {TrialStartDate}; TrialEndDate: {TrialEndDate}",
                string.IsNullOrEmpty(ArtemisAPIkey) ? "no" : "yes", ArtemisAPIkeyValid, string.IsNullOrEmpty(APIkeyTokenTerminal) ? "no" : "yes", TrialStartDate, GetTrialEndDate(false));
        }

        private void ReadFromRegistry()
        {
            // Opened read-only; when the key does not exist, every field keeps its default and
            // nothing is created here.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(REGISTRYKEY);
            if (rk != null)
            {
                email = rk.GetValue(REGISTRYKEYEMAIL)?.ToString();
                // SaveUserData writes the flags as the strings True or False, which
                // Convert.ToBoolean parses back; an absent value leaves the field false.
                if (rk.GetValue(REGISTRYKEYEMAILVALID) != null)
                {
                    emailValid = Convert.ToBoolean(rk.GetValue(REGISTRYKEYEMAILVALID));
                }
                aPIkeyTokenTerminal = rk.GetValue(REGISTRYKEYAPIKEYTOKENTERMINAL)?.ToString();
                aPIkeyDune = rk.GetValue(REGISTRYKEYAPIKEYDUNE)?.ToString();
                aPIkeyTokenUnlocks = rk.GetValue(REGISTRYKEYAPIKEYTOKENUNLOCKS)?.ToString();
                artemisAPIkey = rk.GetValue(REGISTRYKEYARTEMISAPIKEY)?.ToString();
                if (rk.GetValue(REGISTRYKEYARTEMISAPIKEYVALID) != null)
                {
                    artemisAPIkeyValid = Convert.ToBoolean(rk.GetValue(REGISTRYKEYARTEMISAPIKEYVALID));
                }
                trialStartDate = rk.GetValue(REGISTRYKEYTRIALSTARTDATE)?.ToString();
                if (rk.GetValue(REGISTRYKEYEMAILFORMSHOWN) != null)
                {
                    emailFormShown = Convert.ToBoolean(rk.GetValue(REGISTRYKEYEMAILFORMSHOWN));
                }
                rk.Close();
            }
        }

        /// <summary>
        /// Writes every field, not just the one whose setter ran, so each setter rewrites the whole
        /// key. A null string is skipped and leaves any stored value in place, while the three
        /// bools are always written, stored by RegistryKey.SetValue as the strings True and False.
        /// </summary>
        private void SaveUserData()
        {
            // Opened writable, and created when absent, so the first save makes the key.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(REGISTRYKEY, true);
            if (rk == null)
            {
                rk = Registry.CurrentUser.CreateSubKey(REGISTRYKEY);
            }

            if (ArtemisAPIkey != null)
            {
                rk.SetValue(REGISTRYKEYARTEMISAPIKEY, ArtemisAPIkey);
            }
            if (APIkeyTokenTerminal != null)
            {
                rk.SetValue(REGISTRYKEYAPIKEYTOKENTERMINAL, APIkeyTokenTerminal);
            }
            if (APIkeyDune != null)
            {
                rk.SetValue(REGISTRYKEYAPIKEYDUNE, APIkeyDune);
            }
            if (APIkeyTokenUnlocks != null)
            {
                rk.SetValue(REGISTRYKEYAPIKEYTOKENUNLOCKS, APIkeyTokenUnlocks);
            }
            if (TrialStartDate != null)
            {
                rk.SetValue(REGISTRYKEYTRIALSTARTDATE, TrialStartDate);
            }
            rk.SetValue(REGISTRYKEYARTEMISAPIKEYVALID, ArtemisAPIkeyValid);
            rk.SetValue(REGISTRYKEYEMAILFORMSHOWN, EmailFormShown);
            if (Email != null)
            {
                rk.SetValue(REGISTRYKEYEMAIL, Email);
            }
            rk.SetValue(REGISTRYKEYEMAILVALID, EmailValid);
            rk.Close();
        }

        /// <summary>
        /// Returns the start date plus EXPIRATIONDAYS plus one day, formatted by DateTime.ToString
        /// in the current culture with a midnight time part, since the parsed start has no time.
        /// With a 30-day trial, a start on day D gives midnight of D+31. When splitInLines is true
        /// every space becomes a newline, so the date and the time land on separate lines.
        /// </summary>
        public string GetTrialEndDate(bool splitInLines)
        {
            string strTrialStartDate = TrialStartDate;
            if (string.IsNullOrEmpty(strTrialStartDate))
            {
                // No stored start date: the trial starts today and the property setter saves it to
                // the registry.
                strTrialStartDate = DateTime.Now.ToString(UserData.DATEFORMAT);
                TrialStartDate = strTrialStartDate;
            }
            DateTime trialStartDate = DateTime.ParseExact(strTrialStartDate, UserData.DATEFORMAT, null);
            DateTime trialEndDate = trialStartDate.AddDays(int.Parse(UserData.EXPIRATIONDAYS) + 1);  // trial start day is counted as day 1
            string strTrialEndDate = trialEndDate.ToString();
            if (splitInLines)
            {
                return strTrialEndDate.Replace(" ", "\n");
            }
            return strTrialEndDate;
        }

        /// <summary>
        /// With no key it defers to CheckEmailAddress; with a key but no start date it starts the
        /// trial today and reports no error. Otherwise it returns the expiry message with Valid
        /// false once IsTrialEnded says so, the key itself when flagged valid, and an empty valid
        /// response while an unvalidated key is still inside the trial.
        /// </summary>
        public ValidationResponse CheckArtemisAPIkey()
        {
            string strArtemisAPIkey = ArtemisAPIkey;
            if (string.IsNullOrEmpty(strArtemisAPIkey))
            {
                return CheckEmailAddress();
            }
            bool apiKeyValid = ArtemisAPIkeyValid;
            string strTrialStartDate = TrialStartDate;
            if (string.IsNullOrEmpty(strTrialStartDate))
            {
                TrialStartDate = DateTime.Now.ToString(UserData.DATEFORMAT);
                return new ValidationResponse() { Value = "", Valid = true };  // no error, so trial still ongoing
            }
            // The key is non-empty here, so expiry depends only on the stored validity flag, and a
            // key flagged valid never expires.
            if (IsTrialEnded(strArtemisAPIkey, strTrialStartDate, apiKeyValid))
            {
                return new ValidationResponse() { Value = UserData.MESSAGETRIALEXPIREDUDFS, Valid = false };  // trial expired
            }
            if (apiKeyValid)
            {
                return new ValidationResponse() { Value = strArtemisAPIkey, Valid = true };
            }
            return new ValidationResponse() { Value = "", Valid = true };  // no error, so trial still ongoing
        }

        /// <summary>
        /// The start is taken at midnight and elapsed days are truncated before comparing with
        /// EXPIRATIONDAYS. With 30, 30.9 days count as 30 and the trial runs on; 31.0 days count as
        /// 31 and it ends when the key is empty or not valid, the moment GetTrialEndDate reports.
        /// </summary>
        private bool IsTrialEnded(string artemisAPIkey, string strTrialStartDate, bool artemisAPIkeyValid)
        {
            DateTime trialStartDate = DateTime.ParseExact(strTrialStartDate, DATEFORMAT, null);
            if ((int)(DateTime.Now - trialStartDate).TotalDays > int.Parse(UserData.EXPIRATIONDAYS))
            {
                if (string.IsNullOrEmpty(artemisAPIkey) || !artemisAPIkeyValid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same decision as CheckArtemisAPIkey, with the stored e-mail and its flag in place of the
        /// key; a valid e-mail is returned as the Value.
        /// </summary>
        public ValidationResponse CheckEmailAddress()
        {
            string strEmail = Email;
            bool emailIsValid = EmailValid;

            string strTrialStartDate = TrialStartDate;
            if (string.IsNullOrEmpty(strTrialStartDate))
            {
                TrialStartDate = DateTime.Now.ToString(UserData.DATEFORMAT);
                return new ValidationResponse() { Value = "", Valid = true };  // no error, so trial still ongoing
            }
            // Here the e-mail may be empty, and then the trial ends after EXPIRATIONDAYS whatever
            // EmailValid says.
            if (IsTrialEndedEmail(strEmail, strTrialStartDate, emailIsValid))
            {
                string message = UserData.MESSAGETRIALEXPIREDUDFS;
                return new ValidationResponse() { Value = message, Valid = false };  // trial expired
            }
            if (emailIsValid)
            {
                return new ValidationResponse() { Value = strEmail, Valid = true };
            }
            return new ValidationResponse() { Value = "", Valid = true };  // no error, so trial still ongoing
        }

        /// <summary>
        /// Uses the same truncated day count as IsTrialEnded, so both checks expire at the same
        /// moment for a given start date.
        /// </summary>
        private bool IsTrialEndedEmail(string emailAddress, string strTrialStartDate, bool emailValid)
        {
            DateTime trialStartDate = DateTime.ParseExact(strTrialStartDate, DATEFORMAT, null);
            if ((int)(DateTime.Now - trialStartDate).TotalDays > int.Parse(UserData.EXPIRATIONDAYS))
            {
                if (string.IsNullOrEmpty(emailAddress) || !emailValid)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
