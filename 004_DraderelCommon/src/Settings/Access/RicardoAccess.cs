/*
 * Holds a marketplace login, two token keys, and the token and session expiry values. Each
 * property is read and written through the typed helpers of the Access base class. The Guids go
 * through the object helpers; the dates and the duration go through the plain ones.
 */
using System;

namespace Draderel.Common.Settings.Access
{
    /// <summary>
    /// Login and token state of the Ricardo API.
    /// </summary>
    public class RicardoAccess : Access
    {
        public string Username { get => GetString(); set => SetString(value); }

        public string Password { get => GetString(); set => SetString(value); }

        public Guid TokenKey { get => GetObject<Guid>(); set => SetObject(value); }

        public Guid TokenKeyForce { get => GetObject<Guid>(); set => SetObject(value); }

        public DateTime TokenExpirationDate { get => GetDate(); set => Set(value); }

        public DateTime SessionExpirationDate { get => GetDate(); set => Set(value); }

        public int SessionDuration { get => GetInt(); set => Set(value); }
    }
}
