using System;

namespace Draderel.Interface.Exceptions
{
	/// <summary>
	/// An image that the marketplace refused.
	/// </summary>
	public class ImageException : Exception
	{
		public ImageException(string message) : base(message)
		{
		}
	}
}
