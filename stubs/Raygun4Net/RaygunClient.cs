// Stand-in for the Raygun4Net crash-reporting client (not served by NuGet here): only the members
// the programs call. Send posts the report as JSON to the endpoint named by the appSettings key
// "RaygunEndpoint"; without that setting nothing is sent. The crash-reporting service is a host.
using System;
using System.Configuration;
using System.Net;
using Mindscape.Raygun4Net.Messages;
using Newtonsoft.Json;

namespace Mindscape.Raygun4Net
{
	public class RaygunClient
	{
		private readonly string apiKey;

		public RaygunClient(string apiKey)
		{
			this.apiKey = apiKey;
		}

		public RaygunIdentifierMessage UserInfo { get; set; }

		public void Send(Exception exception)
		{
			var endpoint = ConfigurationManager.AppSettings["RaygunEndpoint"];
			if (string.IsNullOrEmpty(endpoint) || exception == null)
				return;
			var report = JsonConvert.SerializeObject(new
			{
				OccurredOn = DateTime.UtcNow,
				Details = new
				{
					MachineName = Environment.MachineName,
					Error = new { ClassName = exception.GetType().FullName, exception.Message, exception.StackTrace },
					User = UserInfo
				}
			});
			using (var client = new WebClient())
			{
				client.Headers.Add("X-ApiKey", apiKey);
				client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				client.UploadString(endpoint, report);
			}
		}
	}
}

namespace Mindscape.Raygun4Net.Messages
{
	public class RaygunIdentifierMessage
	{
		public RaygunIdentifierMessage(string user)
		{
			Identifier = user;
			IsAnonymous = true;
		}

		public string Identifier { get; set; }

		public bool IsAnonymous { get; set; }

		public string Email { get; set; }

		public string FullName { get; set; }
	}
}
