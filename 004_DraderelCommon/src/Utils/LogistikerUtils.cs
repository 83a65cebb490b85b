using System.Collections.Generic;
using System.Linq;
using Draderel.Common.Database.Unicorn;
using Draderel.Common.Exchange;
using Draderel.Common.Exchange.Logistiker;
using Draderel.Utils;

namespace Draderel.Common.Utils
{
    public static class LogistikerUtils
    {
        /// <summary>
        /// Every carrier the program knows, in the order they are tried (the Wawi's carrier numbers
        /// first: DHL, DPD, Hermes, Deutsche Post).
        /// </summary>
        public static List<ILogistiker> GetAllLogistiker(UShop shop)
        {
            return new List<ILogistiker>
            {
                new DHL(), new DPD(), new Hermes(), new DeutschePost(), new GLS(), new FedEx(), new ILoxx(), new TransOFlex(), new Liefery()
            };
        }

        /// <summary>
        /// The first carrier that takes the name (a carrier name, code or tracking URL); null for
        /// none or no name.
        /// </summary>
        public static ILogistiker GetLogistiker(UShop shop, string name)
        {
            if (!name.HasContent(true))
            {
                return null;
            }
            return GetAllLogistiker(shop).FirstOrDefault(logistiker => logistiker.IsLogistiker(name));
        }
    }
}
