using System;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Common.Database.Licence
{
    /// <summary>
    /// The licence row of the LICENCE database. Every text value is stored encrypted with
    /// Crypter (callers decrypt Active, EMail, Firma and Inhaber themselves); Lic reads and checks
    /// the row. Checksum is the encrypted hash of the other values, so a changed value is seen.
    /// A Unicorn table type (the consistency check of the Unicorn database leaves it out) whose
    /// table lives in the LICENCE database.
    /// </summary>
    public class ULicence : UnicornTable
    {
        public ULicence()
            : base(typeof(Columns))
        { }

        public override string TableName => "tLicence";

        public string KdNr
        {
            get { return (string)this[(int)Columns.KdNr]; }
            set { this[(int)Columns.KdNr] = value; }
        }

        public string LicenceKey
        {
            get { return (string)this[(int)Columns.LicenceKey]; }
            set { this[(int)Columns.LicenceKey] = value; }
        }

        public string Firma
        {
            get { return (string)this[(int)Columns.Firma]; }
            set { this[(int)Columns.Firma] = value; }
        }

        public string Inhaber
        {
            get { return (string)this[(int)Columns.Inhaber]; }
            set { this[(int)Columns.Inhaber] = value; }
        }

        public string EMail
        {
            get { return (string)this[(int)Columns.EMail]; }
            set { this[(int)Columns.EMail] = value; }
        }

        /// <summary>Encrypted "Y" when the licence is active.</summary>
        public string Active
        {
            get { return (string)this[(int)Columns.Active]; }
            set { this[(int)Columns.Active] = value; }
        }

        public LicenceType LicenceType
        {
            get { return (LicenceType)GetInt32(Columns.LicenceType); }
            set { this[(int)Columns.LicenceType] = (int)value; }
        }

        /// <summary>Encrypted "Y" when the text spinning option is booked.</summary>
        public string TextSpinning
        {
            get { return (string)this[(int)Columns.TextSpinning]; }
            set { this[(int)Columns.TextSpinning] = value; }
        }

        /// <summary>Encrypted "Y" when the brand free option is booked (no product comment).</summary>
        public string Brandfree
        {
            get { return (string)this[(int)Columns.Brandfree]; }
            set { this[(int)Columns.Brandfree] = value; }
        }

        public string KomBasSerial
        {
            get { return (string)this[(int)Columns.KomBasSerial]; }
            set { this[(int)Columns.KomBasSerial] = value; }
        }

        public DateTime? ValidUntil
        {
            get { return (DateTime?)this[(int)Columns.ValidUntil]; }
            set { this[(int)Columns.ValidUntil] = value; }
        }

        public string Checksum
        {
            get { return (string)this[(int)Columns.Checksum]; }
            set { this[(int)Columns.Checksum] = value; }
        }

        public enum Columns
        {
            ID,
            KdNr,
            LicenceKey,
            Firma,
            Inhaber,
            EMail,
            Active,
            LicenceType,
            TextSpinning,
            Brandfree,
            KomBasSerial,
            ValidUntil,
            Checksum
        }

        protected override void RegisterColumns()
        {
            RegisterColumn((int)Columns.ID, "kId");
            RegisterColumn((int)Columns.KdNr, "cKdNr");
            RegisterColumn((int)Columns.LicenceKey, "cLicenceKey");
            RegisterColumn((int)Columns.Firma, "cFirma");
            RegisterColumn((int)Columns.Inhaber, "cInhaber");
            RegisterColumn((int)Columns.EMail, "cEMail");
            RegisterColumn((int)Columns.Active, "cActive");
            RegisterColumn((int)Columns.LicenceType, "nLicenceType");
            RegisterColumn((int)Columns.TextSpinning, "cTextSpinning");
            RegisterColumn((int)Columns.Brandfree, "cBrandfree");
            RegisterColumn((int)Columns.KomBasSerial, "cKomBasSerial");
            RegisterColumn((int)Columns.ValidUntil, "dValidUntil");
            RegisterColumn((int)Columns.Checksum, "cChecksum");
        }
    }
}
