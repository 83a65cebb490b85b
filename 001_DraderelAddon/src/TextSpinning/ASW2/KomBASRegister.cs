/*
 * Decides whether the komBAS text spinning library may be used and carries out its registration.
 * Verificate checks the licence database, registers when the local licence file is missing, and
 * registers again when the library reports no valid licence. Register calls RegisterSoftware,
 * deactivates and retries on codes -2 and -3, and on code 1 pulls the licence file from a mailbox
 * attachment into the common application data folder. The library check result is cached in Lic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Xml.XPath;
using ActiveUp.Net.Mail;
using komBAS.Common.Text;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Common.Logging;
using Draderel.Licence;
using Draderel.Utils;

namespace Draderel.Addon.TextSpinning.ASW2
{
    /// <summary>
    /// Enthält Methoden für die komBAS-Verification.
    /// </summary>
    public static class KomBASRegister
    {
        /// <summary>
        /// Serialises Register. The recursive retry inside the lock works because C# locks are
        /// re-entrant for the thread that holds them.
        /// </summary>
        private static readonly object registerLock = new object();

        private static bool needToRegister()
        {
            // Checks the same path that getRegistration copies to, so a successful retrieval stops
            // the forced registration in Verificate.
            return !File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "komBAS", "API", "license_api_ms.xml"));
        }

        private static void getRegistration()
        {
            Imap4Client oImap = new Imap4Client();
            oImap.Connect("mail.shopvendor.example"); // imap.server.com
            oImap.Login("YOUR_IMAP_USER", "YOUR_IMAP_PASSWORD"); // login name and password
            Mailbox oMail = oImap.SelectMailbox("INBOX");
            Fetch fetch = oMail.Fetch;

            // Messages are read by sequence number j counting up from 1, while Anzahl counts the
            // passes that remain.
            int Anzahl = oMail.MessageCount;
            int j = 0; //ein Counter
            while (Anzahl > 0)
            {
                j++;
                Anzahl--;
                Message msg = fetch.MessageObject(j);
                if (msg.Attachments.Count > 0)
                {

                    foreach (MimePart attach in msg.Attachments)
                    {
                        // File names are compared in lower case, so the licence prefix and the
                        // serial match regardless of case.
                        string dateiname = attach.Filename == null ? null : Path.GetFileName(attach.Filename);
                        if (dateiname.ToLower().Contains("kombas_license_"))
                        {
                            // Only an attachment whose name contains this installation's komBAS
                            // serial is accepted; licences for other serials stay in the mailbox.
                            string userSerial = DatabaseConnector.DoWith(licence => Lic.GetKomBasSerial(licence), new LicenceLogin()).ToLower();
                            if (dateiname.ToLower().Contains(userSerial))
                            {
                                string temppfad = Path.GetTempPath();
                                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\komBAS\API";
                                attach.StoreToFile(temppfad + @"\" + dateiname);

                                if (File.Exists(temppfad + @"\" + dateiname))
                                {
                                    SecurityIdentifier everyoneIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                                    // A target folder created here gives the built-in Users group
                                    // Modify rights, so other accounts can replace the licence
                                    // file. A folder that already exists keeps its rights.
                                    if (!Directory.Exists(localAppData))
                                    {
                                        DirectoryInfo dInfo = Directory.CreateDirectory(localAppData);
                                        DirectorySecurity dSecurity = dInfo.GetAccessControl();
                                        FileSystemAccessRule fileSystemAccessRule = new FileSystemAccessRule(everyoneIdentity, FileSystemRights.Modify, AccessControlType.Allow);
                                        bool modified;
                                        dSecurity.ModifyAccessRule(AccessControlModification.Add, fileSystemAccessRule, out modified);
                                        dInfo.SetAccessControl(dSecurity);
                                    }

                                    try
                                    {
                                        // The copy overwrites an older licence. The message is
                                        // deleted only after a successful copy, and j is stepped
                                        // back so the next pass reads the same sequence number. A
                                        // failed copy is logged and leaves the message in place.
                                        File.Copy(temppfad + @"\" + dateiname, localAppData + @"\license_api_ms.xml", true);
                                        oMail.UidDeleteMessage(fetch.Uid(j), true);
                                        j--;
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Warning(e.Message);
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Führt die Registrierung bei komBAS aus.
        /// </summary>
        /// <param name="trycount">Anzahl der bisherigen Versuche</param>
        private static void Register(int trycount = 0)
        {
            lock (registerLock)
            {
                // Each retry passes trycount+1, so at most three RegisterSoftware calls happen:
                // the calls with 0, 1 and 2 may each get -2 or -3, and the call with 3 returns at
                // once.
                if (trycount >= 3) return; // 3 Versuche sind genug ... eine endlosschleife bringt nichts!

                try
                {
                    DatabaseConnector.DoWith(licence =>
                    {
                        // Missing licence data falls back to fixed default values, so
                        // RegisterSoftware always receives non-null, trimmed strings.
                        string inhaber = (Lic.GetInhaber(licence) ?? "Max Mustermann").Trim();
                        string firma = (Lic.GetFirma(licence) ?? "Musterfirma").Trim();
                        string serialnumber = (Lic.GetKomBasSerial(licence) ?? "0000-0000-00000000-00000000-00000000-00000000").Trim();

                        int retcode = komBAS.Common.Text.TextSpinner.RegisterSoftware(inhaber, firma, "registration@shopvendor.example", serialnumber);

                        // Codes -2 and -3 deactivate the serial and retry, -1 is logged, and 1
                        // fetches the licence file by mail; 0 and any other code lead to no
                        // action.
                        switch (retcode)
                        {
                            case -3:
                            case -2:
                                DeactivateRegistration();
                                Register(++trycount);
                                break;
                            case -1:
                                Log.Warning("Bei der komBAS TextSpinning Registrierung ist ein Fehler aufgetreten.");
                                break;
                            case 0:
                                break;
                            case 1:
                                getRegistration();
                                break;
                        }
                    }, new LicenceLogin());
                }
                catch (Exception e)
                {
                    // Any failure, including one from the mail fetch, is logged and ends this
                    // attempt without a retry.
                    Log.Warning(e.Message);
                }
            }
        }

        private static void DeactivateRegistration()
        {
            // Serialize is handed to HttpUtils.Post to convert the posted values.
            HttpUtils.Post("http://kombas.de/deactivatelicense/index.php",
                new Dictionary<string, object>
                    {
                        {"serial", DatabaseConnector.DoWith(licence => Lic.GetKomBasSerial(licence), new LicenceLogin())},
                        {"email", "registration@shopvendor.example"},
                        {"action", "deactivate"}
                    }, Serialize);
        }

        /// <summary>
        /// Serialisiert den übergebenen Wert.
        /// </summary>
        /// <param name="value">Wert</param>
        /// <returns>Serialisierter Wert</returns>
        public static string Serialize(object value)
        {
            // A null value yields null rather than an empty string.
            if (value == null) return null;

            if (value is string)
                return HtmlUtils.FixEncode(
                    HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters((string) value), Encoding.Default));
            if (value is bool)
                return ((bool) value) ? "1" : "0";
            if (value is DateTime)
                return String.Format("{0:yyyy-MM-dd HH:mm:ss}", value);
            // Floating-point and decimal values are rounded to two places, and a comma decimal
            // separator is swapped for a point. For example, 3.456 under a German culture formats
            // as "3,46" and is returned as "3.46".
            if (value is float)
                return string.Format("{0:0.00}", value).Replace(',', '.');
            if (value is double)
                return string.Format("{0:0.00}", value).Replace(',', '.');
            if (value is decimal)
                return string.Format("{0:0.00}", value).Replace(',', '.');
            // Enums are sent as their underlying number, so a member with value 2 gives "2" rather
            // than its name.
            if (value.GetType().IsEnum && value.GetType().IsEnum)
                return ((IConvertible) value).ToInt64(CultureInfo.CurrentCulture).ToString();
            return value.ToString();
        }

        /// <summary>
        /// Überprüft, ob sich felix301 bzw. draderel erfolgreich bei komBAS registriert hat.
        /// </summary>
        /// <returns>true, wenn die Registrierung gültig ist</returns>
        private static bool CheckRegistration()
        {
            // The library check runs once; later calls return the stored Lic.iskomBAS for as long
            // as Lic.isKomBASChecked stays true.
            if (!Lic.isKomBASChecked)
            {
                Lic.iskomBAS = komBAS.Common.Text.TextSpinner.CheckRegisteredLicense();
                Lic.isKomBASChecked = true;
            }
            return Lic.iskomBAS;
        }

        /// <summary>
        /// Verifiziert die Registrierung bei komBAS
        /// </summary>
        /// <returns>true, wenn TextSpinning genutzt werden darf</returns>
        public static bool Verificate()
        {
            try
            {
                // A licence without text spinning ends verification with false. An exception here
                // is only logged, and verification goes on as if text spinning were licensed.
                DatabaseConnector unicorn = new DatabaseConnector();
                unicorn.Connect(new LicenceLogin(), false);
                if (!Lic.IsTextSpinning(unicorn)) return false;
            }
            catch (Exception e)
            {
                Log.Warning(e);
            }

            // A missing licence file triggers registration before the check. A failed check
            // triggers one more Register call, followed by a second check.
            if (needToRegister()) Register();

            if (!CheckRegistration())
            {
                Register();
                if (!CheckRegistration()) return false;
            }
            return true;
        }
    }
}
