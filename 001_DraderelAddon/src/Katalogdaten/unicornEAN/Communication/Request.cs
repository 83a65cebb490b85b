/*
 * Sends one signed, encrypted call to the remote catalog API and turns the JSON reply into an
 * Answer. The constructor fills static fields that BuildParameters and Send read, so every
 * instance shares the last key, URL and method given. Send builds the post body through
 * BuildParameters and posts it. Before trusting the reply, it checks the reply's key against a
 * hash chained from the request, and it then URL-decodes the answer's text fields.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Draderel.Addon.Katalogdaten.unicornEAN.Response;
using Draderel.Utils;
using UCrypter = Draderel.Common.Crypter;
using MyWebRequest = Draderel.Common.Utils.MyWebRequest;
using Draderel.Common.Logging;
using Newtonsoft.Json;

namespace Draderel.Addon.Katalogdaten.unicornEAN.Communication
{
	public class Request
	{
		/// <summary>
		/// Shared secret, appended before hashing both when signing the request and when checking
		/// the reply key.
		/// </summary>
		private static string MD5_ADD;

		private static string REQUEST_METHOD = "POST";

		private static string URL;

		/// <summary>
		/// Set true only when a reply passes the key check with state 100; Send returns an Answer
		/// only while this is true.
		/// </summary>
		public bool answerIsValid;

		/// <summary>
		/// Cleared when the reply cannot be parsed as an AnswerState.
		/// </summary>
		public bool serverIsValid = true;

		public Request(string apikey,string url,string method)
		{
			Request.MD5_ADD = apikey;
            // The script path is appended here, so callers pass only the base address.
            Request.URL = url + "/api.php";
			Request.REQUEST_METHOD = method.ToUpper();
		}

		private static int NextNonce()
		{
			byte[] bytes = new byte[4];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			// Maps four random bytes to 100000000 plus a remainder below 899999999, so the nonce
			// always has nine digits; a raw value of 5 gives 100000005.
			return 100000000 + (int)(BitConverter.ToUInt32(bytes, 0) % 899999999u);
		}

		private static Dictionary<string, object> BuildParameters(string action, Dictionary<string, string> parameterDic)
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			// api_key1 is the MD5 of the nonce text, and api_key2 is the MD5 of api_key1 plus the
			// secret. The secret itself is never placed in the body.
			string apiKey1 = Request.NextNonce().ToString().CalculateMd5Hash();
			string apiKey2 = (apiKey1 + Request.MD5_ADD).CalculateMd5Hash();
			parameters["api_key1"] = apiKey1;
			parameters["api_key2"] = apiKey2;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(string.Concat("action=", action));
			foreach (KeyValuePair<string, string> entry in parameterDic)
			{
				// Entries with an empty key or value are dropped entirely rather than sent as
				// empty pairs.
				if (!entry.Key.HasContent() || !entry.Value.HasContent())
				{
					continue;
				}
				string key = entry.Key;
				string value = entry.Value;
				key = HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(key), Encoding.Default).FixEncode();
				value = HttpUtility.UrlEncode(HtmlUtils.StripControlCharacters(value), Encoding.Default).FixEncode();
				stringBuilder.Append(string.Concat("&", key, "=", value));
			}
			// Only the assembled action=...&key=value string is encrypted; the two key hashes stay
			// in plain form beside it.
			parameters["data"] = UCrypter.Encrypt(stringBuilder.ToString());
			return parameters;
		}

        public Answer Send(string action, Dictionary<string, string> parameterDic)
		{
			string postData = string.Empty;
			Dictionary<string, object> parameters = Request.BuildParameters(action, parameterDic);
			foreach (KeyValuePair<string, object> parameter in parameters)
			{
                // Every pair gets a leading '&', so the body starts with one, as in
                // &api_key1=...&api_key2=...&data=...; values are appended without further
                // encoding.
                postData = string.Concat(postData, "&", parameter.Key, "=", parameter.Value);
			}
			string responseText = (new MyWebRequest(Request.URL, Request.REQUEST_METHOD, postData)).GetResponse();
			try
			{
				if (responseText.HasContent())
				{
					AnswerState answerState = JsonConvert.DeserializeObject<AnswerState>(responseText);
					// The reply is trusted only if its key equals the MD5 of api_key2 plus the
					// secret, which ties it to this request's nonce.
					if (answerState.key.Equals((parameters["api_key2"] + Request.MD5_ADD).CalculateMd5Hash()))
					{
						if (answerState.state == 100)
						{
							answerIsValid = true;
						}
						if (answerState.state == 100)
						{
							answerIsValid = true;
						}
					}
					// This is checked whether or not the key matched: state 102 logs a warning and
					// returns null at once.
					if (answerState.state == 102)
					{
                        Log.Warning("EANPortal Authentification is not valid.");
						return null;
					}
				}
			}
			catch (Exception)
			{
				serverIsValid = false;
			}
			// An empty or unparsable reply leaves this false on a new instance, so such calls end
			// with null.
			if (answerIsValid)
			{
                Answer answer = null;
				try
				{
                    answer = JsonConvert.DeserializeObject<Answer>(responseText);
                    Log.Verbose(responseText);

                    if (answer != null && answer.answer != null)
                    {
                        // The reply's text fields arrive URL-encoded and are decoded one by one;
                        // Id is left as received.
                        Answers answerField = answer.answer;
                        if (answerField.Attribute != null)
                        {
                            answerField.Attribute = System.Web.HttpUtility.UrlDecode(answerField.Attribute);
                        }
                        if (answerField.EAN != null)
                        {
                            answerField.EAN = System.Web.HttpUtility.UrlDecode(answerField.EAN);
                        }
                        if (answerField.Hersteller != null)
                        {
                            answerField.Hersteller = System.Web.HttpUtility.UrlDecode(answerField.Hersteller);
                        }
                        if (answerField.Kategorie != null)
                        {
                            answerField.Kategorie = System.Web.HttpUtility.UrlDecode(answerField.Kategorie);
                        }
                        if (answerField.Kurzbeschreibung != null)
                        {
                            answerField.Kurzbeschreibung = System.Web.HttpUtility.UrlDecode(answerField.Kurzbeschreibung);
                        }
                        if (answerField.Langbeschreibung != null)
                        {
                            answerField.Langbeschreibung = System.Web.HttpUtility.UrlDecode(answerField.Langbeschreibung);
                        }
                        if (answerField.MPN != null)
                        {
                            answerField.MPN = System.Web.HttpUtility.UrlDecode(answerField.MPN);
                        }
                        if (answerField.PortalID != null)
                        {
                            answerField.PortalID = System.Web.HttpUtility.UrlDecode(answerField.PortalID);
                        }
                        if (answerField.PortalName != null)
                        {
                            answerField.PortalName = System.Web.HttpUtility.UrlDecode(answerField.PortalName);
                        }
                        if (answerField.Produktbezeichnung != null)
                        {
                            answerField.Produktbezeichnung = System.Web.HttpUtility.UrlDecode(answerField.Produktbezeichnung);
                        }
                    }
				}
                catch (Exception ex)
				{
                    // On failure the action and raw response are logged, and whatever answer holds
                    // is returned. That is null if deserializing failed, or the partly decoded
                    // object if decoding failed.
                    Log.Warning("Could not get api answer");
                    Log.Warning("method: " + action);

                    Log.Warning("response: " + responseText);
                    Log.Warning(ex);
				}
				return answer;
			}
			return null;
		}
	}
}
