using Draderel.Common.Database.Unicorn;

// ReSharper disable UnusedTypeParameter
// ReSharper disable LocalizableElement

namespace Draderel.Marketplace.MeinPaket.Comunication
{
    /// <summary>
    /// T is contravariant, so a request that handles a base response type also accepts derived
    /// responses.
    /// </summary>
    public interface IRequest<in T>
    {
        /// <summary>
        /// Überschreiben um auf die Response zu reagieren
        /// </summary>
        void Handle(T response);
        /// <summary>
        /// Ob ein abzusendendes Objekt existiert
        /// </summary>
        bool HasContent();
    }
}
