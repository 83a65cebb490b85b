/*
 * Record for one log entry, passed from Logger through the LogProviders. ToString renders it as
 * one line: timestamp to milliseconds, [Level], Class.Method, (Thread) and the text.
 */
using System;
using Newtonsoft.Json;

namespace Draderel.Common.Logging
{
	public class LogMessage
	{
		public int Id { get; set; }
		public DateTime TimeStamp { get; set; }
		public Log.LogLevel Level { get; set; }
		public string Class { get; set; }
		public string Method { get; set; }
		public string Thread { get; set; }
		public string Message { get; set; }
		/// <summary>
		/// Not serialized. LogProvider.Handle compares it with itself, so a provider skips messages
		/// its own Logger produced.
		/// </summary>
		[JsonIgnore] public object Source { get; set; }

		public LogMessage()
		{
		}

		public LogMessage(int id, DateTime timeStamp, Log.LogLevel level, string clazz, string method, string thread,
			string message, object source)
		{
			Id = id;
			TimeStamp = timeStamp;
			Level = level;
			Class = clazz;
			Method = method;
			Thread = thread;
			Message = message;
			Source = source;
		}

		/// <summary>
		/// Leaves Id at 0.
		/// </summary>
		public LogMessage(DateTime timeStamp, Log.LogLevel level, string clazz, string method, string thread,
			string message, object source)
		{
			TimeStamp = timeStamp;
			Level = level;
			Class = clazz;
			Method = method;
			Thread = thread;
			Message = message;
			Source = source;
		}

		public override string ToString()
		{
			return $"{TimeStamp:yyyy.MM.dd HH:mm:ss.fff} [{Level}] {Class}.{Method} ({Thread}): {Message}";
		}
	}
}
