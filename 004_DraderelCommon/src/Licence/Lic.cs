using System;
using System.Globalization;
using Draderel.Common;
using Draderel.Common.Database;
using Draderel.Common.Database.Licence;
using Draderel.Utils;

namespace Draderel.Licence
{
    /// <summary>
    /// Reads and checks the licence row (ULicence) of the LICENCE database. Every method takes a
    /// connector opened with LicenceLogin. A licence is valid when its one row is unchanged (the
    /// checksum matches its values), is active, names this product (Trial, Premium, Enterprise),
    /// has not run out and carries the licence key asked for.
    /// </summary>
    public static class Lic
    {
        private const string Product = "unicorn 2";

        /// <summary>Set by KomBASRegister once the text spinning library has been asked.</summary>
        public static bool isKomBASChecked;

        /// <summary>The answer of the text spinning library, valid once isKomBASChecked is set.</summary>
        public static bool iskomBAS;

        public static string GetLicence(DatabaseConnector licence)
        {
            return Read(licence, row => row.LicenceKey);
        }

        public static string GetEMail(DatabaseConnector licence)
        {
            return Read(licence, row => row.EMail);
        }

        public static string GetFirma(DatabaseConnector licence)
        {
            return Read(licence, row => row.Firma);
        }

        public static string GetInhaber(DatabaseConnector licence)
        {
            return Read(licence, row => row.Inhaber);
        }

        public static string GetKdNr(DatabaseConnector licence)
        {
            return Read(licence, row => row.KdNr);
        }

        public static string GetKomBasSerial(DatabaseConnector licence)
        {
            return Read(licence, row => row.KomBasSerial);
        }

        /// <summary>
        /// True when the licence row is valid for the given key. A missing row, a changed row, an
        /// inactive or run out licence, another product or another key give false.
        /// </summary>
        public static bool CheckFullLicence(DatabaseConnector licence, string licenceKey)
        {
            return IsValid(licence.Select<ULicence>().ExecuteFirst(), licenceKey);
        }

        /// <summary>
        /// Throws when the licence database does not hold exactly one row or when the row was
        /// changed outside the program (a value that does not decrypt or a checksum that does not
        /// match its values).
        /// </summary>
        public static void Validate(DatabaseConnector licence)
        {
            var rows = licence.Select<ULicence>().Execute();
            if (rows.Count != 1)
            {
                throw new InvalidOperationException(string.Format("Licence was manipulated: {0} licence rows", rows.Count));
            }
            if (!Crypter.Decrypt(rows[0].Checksum ?? string.Empty).Equals(CalculateChecksum(rows[0])))
            {
                throw new InvalidOperationException("Licence was manipulated: checksum does not match");
            }
        }

        /// <summary>
        /// Text spinning needs a valid licence with the text spinning option.
        /// </summary>
        public static bool IsTextSpinning(DatabaseConnector licence)
        {
            return HasOption(licence, row => row.TextSpinning);
        }

        /// <summary>
        /// Adds the product line to an HTML description, unless the licence is valid and has the
        /// brand free option.
        /// </summary>
        public static string PrepareCommentHtml(DatabaseConnector licence, string text)
        {
            if (HasOption(licence, row => row.Brandfree))
            {
                return text;
            }
            return string.Format("{0}<p style=\"font-size:small\">Erstellt mit {1}</p>", text, Product);
        }

        /// <summary>
        /// Adds the product line to a plain text description, unless the licence is valid and has
        /// the brand free option.
        /// </summary>
        public static string PrepareCommentPlain(DatabaseConnector licence, string text)
        {
            if (HasOption(licence, row => row.Brandfree))
            {
                return text;
            }
            return string.Format("{0}\r\n\r\nErstellt mit {1}", text, Product);
        }

        private static bool HasOption(DatabaseConnector licence, Func<ULicence, string> option)
        {
            ULicence row = licence.Select<ULicence>().ExecuteFirst();
            return row != null && IsValid(row, Decrypt(row.LicenceKey)) && "Y".Equals(Decrypt(option(row)));
        }

        private static bool IsValid(ULicence row, string licenceKey)
        {
            if (row == null || !licenceKey.HasContent(true))
            {
                return false;
            }
            if (!Crypter.Decrypt(row.Checksum ?? string.Empty).Equals(CalculateChecksum(row)))
            {
                return false;
            }
            if (!licenceKey.Trim().Equals(Decrypt(row.LicenceKey)))
            {
                return false;
            }
            if (!"Y".Equals(Decrypt(row.Active)))
            {
                return false;
            }
            LicenceType type = row.LicenceType;
            if (type != LicenceType.Trial && type != LicenceType.Premium && type != LicenceType.Enterprise)
            {
                return false;
            }
            // A trial always runs out; a full licence only when it names a date.
            if (type == LicenceType.Trial && !row.ValidUntil.HasValue)
            {
                return false;
            }
            return !row.ValidUntil.HasValue || row.ValidUntil.Value >= DateTime.Now;
        }

        /// <summary>
        /// The decrypted value of the licence row, null without a row.
        /// </summary>
        private static string Read(DatabaseConnector licence, Func<ULicence, string> value)
        {
            ULicence row = licence.Select<ULicence>().ExecuteFirst();
            return row == null ? null : Decrypt(value(row));
        }

        private static string Decrypt(string value)
        {
            return value == null ? null : Crypter.Decrypt(value);
        }

        /// <summary>
        /// The hash over the decrypted values of the row.
        /// </summary>
        private static string CalculateChecksum(ULicence row)
        {
            string valid = row.ValidUntil.HasValue ? row.ValidUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
            return string.Join("|",
                Decrypt(row.KdNr), Decrypt(row.LicenceKey), Decrypt(row.Firma), Decrypt(row.Inhaber),
                Decrypt(row.EMail), Decrypt(row.Active), ((int)row.LicenceType).ToString(CultureInfo.InvariantCulture),
                Decrypt(row.TextSpinning), Decrypt(row.Brandfree), Decrypt(row.KomBasSerial), valid).CalculateMd5Hash();
        }
    }
}
