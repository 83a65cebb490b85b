using System.Collections.Generic;
using System.Linq;

namespace Draderel.Interface.Exceptions
{
	public static class ItemErrorExtension
	{
		/// <summary>
		/// The errors as one line: "code: message" separated by "; ".
		/// </summary>
		public static string AsString(this List<ItemError> errors)
		{
			return errors == null ? string.Empty : string.Join("; ", errors.Select(error => error.ToString()));
		}
	}
}
