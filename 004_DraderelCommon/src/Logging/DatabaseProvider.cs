using Draderel.Common.Database;
using Draderel.Common.Database.Unicorn;

namespace Draderel.Common.Logging
{
	/// <summary>
	/// Keeps errors and worse in the Unicorn table tLastError, which ULastError.Clear keeps short.
	/// </summary>
	public class DatabaseProvider : LogProvider
	{
		public DatabaseProvider() : base() { }

		protected override LogMessage OnHandle(LogMessage message, bool writeLive = false)
		{
			if (message.Level >= Log.LogLevel.Error)
			{
				DatabaseConnector.DoWith(unicorn => unicorn.Insert(new ULastError
				{
					DateTime = message.TimeStamp,
					Type = message.Level,
					Message = message.ToString()
				}), new UnicornLogin());
			}
			return message;
		}
	}
}
