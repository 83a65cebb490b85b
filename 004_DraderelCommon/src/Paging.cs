using System.Collections.Generic;
using System.Linq;
using Draderel.Interface;

namespace Draderel.Common
{
	/// <summary>
	/// Keyset paging over Wawi objects: a page holds the objects with ids above MaximumId.
	/// </summary>
	public class Paging<T> where T : WawiObject
	{
		/// <summary>Highest id delivered so far; the next page starts above it.</summary>
		public long MaximumId { get; set; }

		public List<T> Results { get; set; } = new List<T>();

		/// <summary>
		/// Takes the objects of the next page and moves MaximumId to the highest id among them.
		/// </summary>
		public Paging<T> GetNext(List<T> results)
		{
			Results = results;
			if (results.Count > 0)
			{
				MaximumId = results.Max(result => result.WawiId);
			}
			return this;
		}
	}
}
