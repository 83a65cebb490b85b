using System;
using System.Collections.Generic;
using Mindscape.Raygun4Net;
using Mindscape.Raygun4Net.Messages;

namespace Draderel.Common.Logging
{
	/// <summary>
	/// The crash reports of all programs go through this one client; the licence contact, when
	/// known, is attached as its user.
	/// </summary>
	public static class Raygun
	{
		public static readonly List<string> excludingMessages = new List<string>();

		public static RaygunClient Client { get; } = new RaygunClient("RAYGUN_API_KEY") { UserInfo = new RaygunIdentifierMessage(null) };

		public static string EMail
		{
			set { Client.UserInfo.Email = value; Client.UserInfo.IsAnonymous = false; }
		}

		public static string Identifier
		{
			set { Client.UserInfo.Identifier = value; }
		}

		public static string FullName
		{
			set { Client.UserInfo.FullName = value; }
		}

		public static void Send(Exception e)
		{
			try
			{
				Client.Send(e);
			}
			catch
			{
			}
		}
	}
}
