/*
 * Writes each log message to the console through its ToString form and returns it unchanged,
 * ignoring writeLive.
 */
using System;

namespace Draderel.Common.Logging
{
	public class ConsoleProvider : LogProvider
	{
		public ConsoleProvider() : base() { }

		protected override LogMessage OnHandle(LogMessage message, bool writeLive = false)
		{
			Console.WriteLine(message);
			return message;
		}
	}
}
