/*
 * Keeps one shop's Ricardo access settings in memory, obtains credentials from the security
 * service and saves the settings back. Load must run first, because the properties and the
 * parameterless Save use the settings, access record, connector and shop it stores. A temporary
 * credential comes from GetUrl and is then passed to GenerateToken. GenerateToken stores the new
 * key and dates, and its call to UpdateSessionExpiration saves the settings. Service failures in
 * both steps are logged as warnings, and null is returned instead of an exception.
 */
using Marketplace.RicardoSecurity;
using System;
using System.Linq;
using System.ServiceModel.Security;
using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Logging;
using Draderel.Common.Settings.Access;
using Draderel.Common.Settings.Shops;
using Draderel.Common.Utils;
using Draderel.Marketplace.Ricardo;

namespace Draderel.Marketplace.Access
{
    public class RicardoHelper
    {
        private RicardoShopSettings settings;
        private RicardoAccess access;
        private DatabaseConnector unicorn;
        private UShop shop;

        public void Load(DatabaseConnector unicorn, UShop shop)
        {
            // The shop's settings are read through SettingsConnector and converted to the Ricardo
            // type, and their Access part is converted to RicardoAccess; every property below
            // reads or writes that record.
            this.settings = SettingsConnector.LoadSettings(unicorn, shop, false).To<RicardoShopSettings>();
            this.access = this.settings.Access.To<RicardoAccess>();
            this.unicorn = unicorn;
            this.shop = shop;
        }

        /// <summary>
        /// Saves to the connector and shop given here, not the ones stored by Load, though the
        /// settings object is still the loaded one.
        /// </summary>
        public void Save(DatabaseConnector unicorn, UShop shop)
        {
            // Settings are saved under the class name "RicardoHelper".
            SettingsConnector.SaveSettings(unicorn, typeof(RicardoHelper).Name, shop, settings, true);
        }

        public void Save()
        {
            SettingsConnector.SaveSettings(unicorn, typeof(RicardoHelper).Name, shop, settings, true);
        }

        public Guid TokenKey
        {
            get
            {
                return this.access.TokenKey;
            }
        }

        public string Username
        {
            get
            {
                return this.access.Username;
            }
            set
            {
                this.access.Username = value;
            }
        }

        public string Password
        {
            get
            {
                return this.access.Password;
            }
            set
            {
                this.access.Password = value;
            }
        }

        public DateTime SessionExpirationDate
        {
            get
            {
                return this.access.SessionExpirationDate;
            }
            set
            {
                this.access.SessionExpirationDate = value;
            }
        }

        public DateTime TokenExpirationDate
        {
            get
            {
                return this.access.TokenExpirationDate;
            }
            set
            {
                this.access.TokenExpirationDate = value;
            }
        }

        public short SessionDuration
        {
            get
            {
                // Convert.ToInt16 throws OverflowException for numeric values outside -32768 to
                // 32767, so the stored duration must fit a short.
                return Convert.ToInt16(this.access.SessionDuration);
            }
            set
            {
                this.access.SessionDuration = Convert.ToInt16(value);
            }
        }

        public bool IsSessionExpired()
        {
            return false;
        }

        public bool IsTokenExpired()
        {
            // Compares against local time, so a token expiring at exactly the current moment still
            // counts as valid.
            return this.TokenExpirationDate < DateTime.Now;
        }


        /// <summary>
        /// Asks the security service for a temporary credential; any exception is logged and ends
        /// in a null result rather than being rethrown.
        /// </summary>
        private CreateTemporaryCredentialResult GetTemporaryToken()
        {
            CreateTemporaryCredentialResult result = null;
            try
            {
                result = ServiceHelper.SecurityClient.CreateTemporaryCredential(
                    new CreateTemporaryCredentialParameter());
            }
            catch (MessageSecurityException messageExc)
            {
                // A wrong password is recognised only by this text in the inner exception's
                // message; any other security fault gets the generic warning.
                if (messageExc.InnerException != null && messageExc.InnerException.Message.Contains("CheckPasswordWrongPassword"))
                {
                    Log.Warning("Incorrect partnership informations");
                }
                else
                {
                    Log.Warning("Unknown MessageSecurityException : {0}", messageExc.Message);
                }
            }
            catch (Exception e)
            {
                Log.Warning("Unknown Exception : {0}", e.Message);
            }

            // On success the key, validation URL and expiration are written at verbose level
            // before the result is returned.
            if (result != null)
            {
                Log.Verbose("temporary token received:");
                Log.Verbose("\tkey: {0}", result.TemporaryCredential.TemporaryCredentialKey);
                Log.Verbose("\tvalidation url: {0}", result.TemporaryCredential.ValidationUrl);
                Log.Verbose("\texpiration date: {0}", result.TemporaryCredential.ExpirationDate.ToString("dd.MM.yyyy HH:mm:ss"));

                return result;
            }
            else
            {
                return null;
            }
        }

        public CreateTemporaryCredentialResult GetUrl()
        {
            return GetTemporaryToken();
        }

        /// <summary>
        /// Exchanges a validated temporary credential for a token credential and records its key,
        /// expiration and session duration; on any service error it logs a warning and returns
        /// null.
        /// </summary>
        public string GenerateToken(CreateTemporaryCredentialResult tempToken, bool force = false)
        {
            var tempTokenGuid = tempToken.TemporaryCredential.TemporaryCredentialKey;
            if (tempTokenGuid.ToString().Equals("00000000-0000-0000-0000-000000000000"))
            {
                return null;
            }

            try
            {
                var tokenCreateResult = ServiceHelper.SecurityClient.CreateTokenCredential(new CreateTokenCredentialParameter
                {
                    TemporaryCredentialKey = tempTokenGuid
                });

                Log.Info("Update ricardo tokenkey");
                // With force set, the new key goes into TokenKeyForce and TokenKey keeps its
                // previous value.
                if (force)
                {
                    this.access.TokenKeyForce = tokenCreateResult.TokenCredential.TokenCredentialKey;
                } else { 
                    this.access.TokenKey = tokenCreateResult.TokenCredential.TokenCredentialKey;
                }
                this.access.TokenExpirationDate = tokenCreateResult.TokenCredential.TokenExpirationDate;
                this.SessionDuration = tokenCreateResult.TokenCredential.SessionDuration;
                // Sets the session expiration from the new duration and saves the settings, before
                // the expiration check below.
                this.UpdateSessionExpiration();

                // An expiration already in the past is replaced with now plus three months, e.g. a
                // returned date of yesterday becomes three months from today; this happens after
                // the save in UpdateSessionExpiration, so it is saved only by a later Save.
                if (this.access.TokenExpirationDate < DateTime.Now)
                {
                    this.access.TokenExpirationDate = DateTime.Now.AddMonths(3);
                }

                return this.access.TokenKey.ToString();
            }
            catch (MessageSecurityException messageExc)
            {
                if (messageExc.InnerException != null && messageExc.InnerException.Message.Contains("CheckPasswordWrongPassword"))
                {
                    Log.Warning("Incorrect partnership informations");
                }
                else
                {
                    Log.Warning("Unknown MessageSecurityException : {0}", messageExc.Message);
                }
            }
            catch (Exception e)
            {
                // An unvalidated temporary credential is recognised by this text in the exception
                // message.
                if (e.Message.Contains("TemporayCredentialUnvalidated"))
                {
                    Log.Warning("Your temporary token has not been validated...");
                }
                else
                {
                    Log.Warning("Unknown Exception : {0}", e.Message);
                }
            }
            return null;
        }

        public void UpdateSessionExpiration()
        {
            // The expiration is now plus SessionDuration minutes; a duration of 30 at 10:00 gives
            // 10:30.
            this.SessionExpirationDate = DateTime.Now.AddMinutes(this.SessionDuration);

            // The save runs through ExceptionUtils.DoCatched with false and verbose log level,
            // using the connector and shop stored by Load.
            ExceptionUtils.DoCatched(() => { Save(unicorn, shop); }, false, Log.LogLevel.Verbose);
        }
    }
}
