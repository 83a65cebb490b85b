using System.Drawing;

namespace Draderel.Common.Exchange
{
    /// <summary>
    /// A carrier: recognises its name in the Wawi's shipping data and reads from its public
    /// tracking page whether a shipment is delivered today.
    /// </summary>
    public interface ILogistiker
    {
        string Name { get; }

        /// <summary>
        /// The tracking page with the placeholders #IdentCode#, #PLZ#, #Tag#, #Monat#, #Jahr#.
        /// </summary>
        string TrackingUrl { get; }

        /// <summary>
        /// The delivery time window read by the last IsDeliveredToday, when the page names one.
        /// </summary>
        string Between { get; }

        Bitmap Logo { get; }

        bool IsLogistiker(string name);

        bool IsDeliveredToday(Sending sending);
    }
}
