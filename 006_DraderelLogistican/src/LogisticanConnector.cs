using System;
using System.Collections.Generic;
using Draderel.Common.Database.Unicorn;
using Draderel.Interface;
using Draderel.Interface.Exceptions;

namespace Draderel.Logistican
{
    /// <summary>
    /// Hands the shipments of a shop that wait for a label to its logistics partner. This base is
    /// the connector of a shop whose partner has none of its own: it supports no partner and
    /// answers every shipment with LogistikerNotSupported.
    /// </summary>
    public class LogisticanConnector
    {
        public LogisticanConnector(UShop shop)
        {
            Shop = shop;
        }

        public UShop Shop { get; private set; }

        /// <summary>
        /// Runs once before the first shipment is handed over.
        /// </summary>
        public virtual void OnCreate()
        {
        }

        /// <summary>
        /// Creates the label of the shipment at the partner; onSuccess gets the shipment with its
        /// tracking data, onError the reasons it failed.
        /// </summary>
        public virtual void DoWork(VersandInfo versand, Action<VersandInfo> onSuccess, Action<List<ItemError>> onError)
        {
            onError(new List<ItemError> { ItemError.Logistican.LogistikerNotSupported });
        }
    }
}
