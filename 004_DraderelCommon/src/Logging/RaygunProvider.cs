/*
 * Forwards Exception- and Wtf-level messages to Raygun, unless the text contains one of
 * Raygun.excludingMessages, compared case-insensitively. The message is returned unchanged, so the
 * group continues.
 */
using System;
using System.Text;
using Draderel.Common.Utils;

namespace Draderel.Common.Logging
{
    public class RaygunProvider : LogProvider
    {
	    public RaygunProvider() : base()
	    {
	    }

	    protected override LogMessage OnHandle(LogMessage message, bool writeLive = false)
		{
			if (message.Level >= Log.LogLevel.Exception)
			{
				var s = message.Message.ToLower();

				foreach (var testMessage in Raygun.excludingMessages)
				{
					if (s.Contains(testMessage.ToLower()))
						return message;
				}

				// The level, class, method and text are packed into a new Exception that is never
				// thrown, so Raygun receives them as its message. Each append runs through
				// DoCatched.
				var builder = new StringBuilder();
				ExceptionUtils.DoCatched(() => builder.Append("Log"), false, Log.LogLevel.Warning);
				ExceptionUtils.DoCatched(() => builder.AppendLine(string.Format("Level: {0}", message.Level)), false, Log.LogLevel.Warning);
				ExceptionUtils.DoCatched(() => builder.AppendLine(string.Format("Class: {0}", message.Class)), false, Log.LogLevel.Warning);
				ExceptionUtils.DoCatched(() => builder.AppendLine(string.Format("Method: {0}", message.Method)), false, Log.LogLevel.Warning);
				ExceptionUtils.DoCatched(() => builder.AppendLine(string.Format("Message: {0}", message.Message)), false, Log.LogLevel.Warning);

				Raygun.Send(new Exception(builder.ToString()));
			}
			return message;
		}
    }
}
