using System;
using System.Collections.Generic;

namespace Draderel.Interface.Exceptions
{
	/// <summary>
	/// Carries item errors up through code that reports by exception.
	/// </summary>
	public class ItemException : Exception
	{
		public ItemException(List<ItemError> errors) : base(errors.AsString())
		{
			Errors = errors;
		}

		public List<ItemError> Errors { get; }
	}
}
