/*
 * Lazily creates and caches one shared instance of each of five web service clients, so every
 * caller in the process gets the same client object. Four of them sign in with the user name held
 * in the static TokenKey, and the security client signs in with the partnership key and password
 * instead. Each getter uses double-checked locking on its own lock object, so building one client
 * never blocks another. TokenKey should be set before a token-based client is first read, because
 * its value is copied into the credentials only when that client is built.
 */
using System;
using Marketplace.RicardoSell;
using Marketplace.RicardoSecurity;
using Marketplace.RicardoSystem;
using Marketplace.RicardoSellerAccount;
using Draderel.Marketplace.RicardoRatingService;


namespace Draderel.Marketplace.Ricardo
{
    class ServiceHelper
    {
        #region Properties
        /// <summary>
        /// One lock per client, so the first creation of different clients never contends for the
        /// same lock.
        /// </summary>
        private static readonly object sellLock = new object();
        private static readonly object securityLock = new object();
        private static readonly object systemLock = new object();
        private static readonly object sellerAccountLock = new object();
        private static readonly object ratingLock = new object();

        /// <summary>
        /// Read only when a token-based client is first built, so changing it later doesn't update
        /// clients already cached.
        /// </summary>
        public static string TokenKey { get; set; }
        /// <summary>
        /// Passed to the security client as its user name via Guid.ToString, which gives the
        /// hyphenated form.
        /// </summary>
        public static Guid PartnerShipKey = new Guid("00000000-0000-0000-0000-000000000000");
        public const string PartnerShipPwd = "PARTNERSHIP_PASSWORD";
        #endregion

        #region Services
        private static SellServiceClient sellService;
        public static SellServiceClient SellServiceClient
        {
            get
            {
                // The outer null check keeps later reads lock-free, and the inner check stops two
                // threads that both saw null from each building a client.
                if (ServiceHelper.sellService == null)
                {
                    lock (sellLock)
                    {
                        if (ServiceHelper.sellService == null)
                        {
                            // The object initializer fills the user name on the client's existing
                            // credentials, and no password is set.
                            ServiceHelper.sellService = new SellServiceClient()
                            {
                                ClientCredentials =
                                {
                                    UserName = { UserName = TokenKey }
                                }
                            };

                        }
                    }
                }
                return ServiceHelper.sellService;
            }
        }

        private static SecurityServiceClient securityService;
        public static SecurityServiceClient SecurityClient
        {
            get
            {
                if (ServiceHelper.securityService == null)
                {
                    lock (securityLock)
                    {
                        if (ServiceHelper.securityService == null)
                        {
                            // Signs in with the partnership key and password instead of TokenKey,
                            // so this client can be built before any token exists.
                            ServiceHelper.securityService = new SecurityServiceClient()
                            {
                                ClientCredentials =
                                {
                                    UserName = { UserName = PartnerShipKey.ToString(), Password = PartnerShipPwd }
                                }
                            };

                        }
                    }
                }
                return ServiceHelper.securityService;
            }
        }

        private static SystemServiceClient systemClient;
        public static SystemServiceClient SystemClient
        {
            get
            {
                if (ServiceHelper.systemClient == null)
                {
                    // If no token is set yet, the getter returns null and caches nothing, so a
                    // later call made after TokenKey is set still builds the client; callers must
                    // handle null.
                    if (ServiceHelper.TokenKey == null || string.IsNullOrEmpty(ServiceHelper.TokenKey))
                    {
                        return null;
                    }
                    else
                    {
                        lock (systemLock)
                        {
                            // Only the client is checked again here; TokenKey is not checked again
                            // inside the lock.
                            if (ServiceHelper.systemClient == null)
                            {
                                ServiceHelper.systemClient = new SystemServiceClient()
                                {
                                    ClientCredentials =
                                    {
                                        UserName = { UserName = TokenKey }
                                    }
                                };
                            }
                        }
                    }
                }
                return ServiceHelper.systemClient;
            }
        }

        private static SellerAccountServiceClient sellerAccountService;
        public static SellerAccountServiceClient SellerAccountService
        {
            get
            {
                if (ServiceHelper.sellerAccountService == null)
                {
                    lock (sellerAccountLock)
                    {
                        if (ServiceHelper.sellerAccountService == null)
                        {
                            // Unlike the system client, this one is built even when TokenKey is
                            // null or empty, and the cached client keeps that user name.
                            ServiceHelper.sellerAccountService = new SellerAccountServiceClient()
                            {
                                ClientCredentials =
                                {
                                    UserName = { UserName = ServiceHelper.TokenKey }
                                }
                            };

                        }
                    }
                }
                return ServiceHelper.sellerAccountService;
            }
        }

        private static RatingServiceClient ratingService;
        public static RatingServiceClient RatingService
        {
            get
            {
                if (ServiceHelper.ratingService == null)
                {
                    lock (ratingLock)
                    {
                        if (ServiceHelper.ratingService == null)
                        {
                            // Same pattern as the sell client, with the user name also taken from
                            // TokenKey at first access.
                            ServiceHelper.ratingService = new RatingServiceClient()
                            {
                                ClientCredentials =
                                {
                                    UserName = { UserName = ServiceHelper.TokenKey }
                                }
                            };

                        }
                    }
                }
                return ServiceHelper.ratingService;
            }
        }
        #endregion
    }
}
