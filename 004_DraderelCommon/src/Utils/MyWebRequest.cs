/*
 * Wraps one WebRequest that is built in the constructor. GetResponse writes the form body for
 * non-GET methods, then sends the request and reads the whole answer as text.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Draderel.Common.Utils
{
	/// <summary>
	/// One request whose body is already form-encoded; GetResponse sends it and returns the
	/// answer text.
	/// </summary>
	public class MyWebRequest
	{
		private readonly WebRequest request;
		private readonly string postData;

		public MyWebRequest(string url, string method, string postData)
		{
			this.postData = postData;
			request = WebRequest.Create(url);
			request.Method = method;
		}

		public string GetResponse()
		{
			// A GET request, or one without post data, is sent with no body.
			if (request.Method != "GET" && postData != null)
			{
				byte[] data = Encoding.UTF8.GetBytes(postData);
				request.ContentType = "application/x-www-form-urlencoded";
				// ContentLength is the UTF-8 byte count, not the character count, and must be set
				// before the request stream is opened.
				request.ContentLength = data.Length;
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
				}
			}
			using (WebResponse response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
