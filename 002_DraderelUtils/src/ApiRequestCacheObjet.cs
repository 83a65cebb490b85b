/*
 * Holds one cached API response with its hash and a LifeTime timestamp; it only stores these
 * values, so hash matching and expiry checks belong to whoever uses it.
 */
using System;
using Draderel.Utils;

namespace Draderel.Utils {
    /// <summary>
    /// Defines the <see cref="ApiRequestCacheObjet" />
    /// </summary>
    public class ApiRequestCacheObjet {
        /// <summary>
        /// Gets or sets the LifeTime
        /// </summary>
        public DateTime LifeTime {
            get; set;
        }

        /// <summary>
        /// Gets or sets the Hash
        /// </summary>
        public string Hash {
            get; set;
        }

        /// <summary>
        /// Gets or sets the ApiResponse
        /// </summary>
        public ApiRequest.ApiResponse ApiResponse {
            get; set;
        }
    }
}
