/*
 * Builds HTTP requests from a URL template plus path, query and header maps, sends them with
 * HttpWebRequest, and wraps the outcome in ApiResponse objects that carry the status, body and
 * Location header as Options. Builder methods fill the maps and return the same instance, and the
 * verb helpers then go through one of two core Request overloads: one without a body, run under a
 * static lock and answered from a short-lived shared cache, and one that writes a body and is
 * never cached. Both overloads set process-wide ServicePointManager options, call the
 * Authenticator before building the request, and turn exceptions into ApiResponse values instead
 * of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Draderel.Utils {
    /// <summary>
    /// All settings below are static, so timeout, connection and protocol choices made by one
    /// caller apply to every ApiRequest in the process.
    /// </summary>
    public class ApiRequest {
		/// <summary>
		/// 10 * 60 * 1000 = 600000 milliseconds, ten minutes, which is used as the request timeout,
		/// connection lease time and idle time until Timeout is assigned.
		/// </summary>
		public const int TimeoutOriginal = 10 * 60 * 1000;
		public const int ParallelConnectionLimitOriginal = 100;
		public const bool UseNagleAlgorithmOriginal = false;
		public const bool Expect100ContinueOriginal = false;

		/// <summary>
		/// Serializes the whole bodiless Request overload, so cache lookups, cache writes and the
		/// global ServicePointManager assignments made on that path never overlap with one another.
		/// </summary>
		public static object cacheLocker = new object();

		/// <summary>
		/// Shared by every instance and guarded by cacheLocker; entries are matched by an MD5 hash
		/// of URL, method and headers and expire by their LifeTime.
		/// </summary>
		public static List<ApiRequestCacheObjet> cache = new List<ApiRequestCacheObjet>();

		/// <summary>
		/// Each cached response is reused for 10 seconds after it is stored.
		/// </summary>
		public static int CacheLifetimeSeconds {
			get { return 10; }
		}

        public string Url { get; private set; }
        public string ContentType { get; private set; }
        public Encoding Encoding { get; private set; }
        /// <summary>
        /// Values pass through ParameterSerializer when the query string is built; the key
        /// "description" never lands here because the With methods divert it into Description.
        /// </summary>
        public Dictionary<string, object> QueryParameter { get; private set; }
        /// <summary>
        /// Keys are literal substrings of Url that PreparedUrl replaces with the serialized value,
        /// for example "{id}" in ".../users/{id}".
        /// </summary>
        public Dictionary<string, object> PathParameter { get; private set; }
        public Dictionary<string, object> Header { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// Turns a parameter or header value into text; the constructor default URL-escapes
        /// TextUtils.ToString of the value.
        /// </summary>
        public Func<object, string> ParameterSerializer { get; set; }
        /// <summary>
        /// Called with this request, the prepared URL, the HTTP method and the body (empty for
        /// bodiless calls) just before the web request is created.
        /// </summary>
        public Action<ApiRequest, string, string, string> Authenticator { get; private set; }
        /// <summary>
        /// Optional; when set it receives the outgoing body and the text of each successful
        /// response body.
        /// </summary>
        public Action<string> Logger { get; private set; }
        /// <summary>
        /// Immutable result of one call; StatusCode stays -1 when no HTTP status was received, for
        /// example on a timeout or a DNS failure.
        /// </summary>
        public class ApiResponse {
            public readonly int StatusCode = -1;
            public readonly Option<string> StatusMessage = new None<string>();
            public readonly Option<string> Body = new None<string>();
            public readonly Option<string> Location = new None<string>();

            public ApiResponse(string message) {
                StatusMessage = Option<string>.Create(message);
            }

            public ApiResponse(int code, string message) {
                StatusCode = code;
                StatusMessage = Option<string>.Create(message);
            }

            public ApiResponse(int code, string message, string body) {
                StatusCode = code;
                StatusMessage = Option<string>.Create(message);
                Body = Option<string>.Create(body);
            }

            public ApiResponse(int code, string message, string body, string location) {
                StatusCode = code;
                StatusMessage = Option<string>.Create(message);
                Body = Option<string>.Create(body);
                Location = Option<string>.Create(location);
            }

            /// <summary>
            /// Copy constructor used by ApiResponse&lt;T&gt; so the typed wrapper keeps the same
            /// status, message, body and location.
            /// </summary>
            public ApiResponse(ApiResponse response) {
                StatusCode = response.StatusCode;
                StatusMessage = response.StatusMessage;
                Body = response.Body;
                Location = response.Location;
            }

            /// <summary>
            /// A ProtocolError that carries an HttpWebResponse keeps the server's status, body and
            /// Location, so a 404 still yields StatusCode 404 and its body; any other exception
            /// yields only its message with StatusCode -1.
            /// </summary>
            public static ApiResponse FromException(Exception e) {
                if (e is WebException && ((WebException) e).Status == WebExceptionStatus.ProtocolError) {
                    var response = ((WebException) e).Response as HttpWebResponse;
                    if (response != null) {
                        var result = new ApiResponse(response);

                        if (response != null) TryUtils.DoCatched(() => response.Close());

                        if (response != null) TryUtils.DoCatched(() => response = null);

                        return result;
                    }
                }

                return new ApiResponse(e.Message);
            }

            /// <summary>
            /// The body is always decoded as UTF-8, independent of the request's Encoding property;
            /// if reading the stream fails the exception is swallowed and Body stays None.
            /// </summary>
            public ApiResponse(HttpWebResponse response) {
                StatusCode = (int) response.StatusCode;
                StatusMessage = Option<string>.Create(response.StatusDescription);
                try { Body = Option<string>.Create(new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd()); } catch (Exception) {}
                Location = Option<string>.Create(response.Headers.Get("Location"));
            }
        }

        /// <summary>
        /// Adds Entity, which is derived from Body with the parser given by the caller.
        /// </summary>
        public class ApiResponse<T> : ApiResponse {
            public readonly Option<T> Entity;

            /// <summary>
            /// The parser runs on Body through CatchMap at construction, so parsing happens once,
            /// when the response is wrapped.
            /// </summary>
            public ApiResponse(ApiResponse response, Func<string, T> parser) : base(response) {
                Entity = response.Body.CatchMap(parser);
            }
        }

		/// <summary>
		/// Null means "not set"; the public property then falls back to the matching Original
		/// constant, and the same pattern is used for the three settings that follow.
		/// </summary>
		private static int? timeout { get; set; }

		public static int Timeout {
			get {
				return timeout ?? TimeoutOriginal;
			}
			set {
				timeout = value;
			}
		}

		private static int? parallelConnectionLimit { get; set; }

		public static int ParallelConnectionLimit {
			get {
				return parallelConnectionLimit ?? ParallelConnectionLimitOriginal;
			}
			set {
				parallelConnectionLimit = value;
			}
		}

		private static bool? useNagleAlgorithm { get; set; }

		public static bool UseNagleAlgorithm {
			get {
				return useNagleAlgorithm ?? UseNagleAlgorithmOriginal;
			}
			set {
				useNagleAlgorithm = value;
			}
		}

		private static bool? expect100Continue { get; set; }

		public static bool Expect100Continue {
			get {
				return expect100Continue ?? Expect100ContinueOriginal;
			}
			set {
				expect100Continue = value;
			}
		}

        /// <summary>
        /// The content type defaults to form encoding and the text encoding to UTF-8; the
        /// Authenticator defaults to a no-op, so requests run unauthenticated until
        /// WithAuthenticator is called.
        /// </summary>
        public ApiRequest(string url, string contentType = "application/x-www-form-urlencoded") {
            Url = url;
            QueryParameter = new Dictionary<string, object>();
            PathParameter = new Dictionary<string, object>();
            Header = new Dictionary<string, object>();
            WithEncoding(Encoding.UTF8);
            ContentType = contentType;
            Encoding = Encoding.UTF8;
            QueryParameter = new Dictionary<string, object>();
            Header = new Dictionary<string, object>();
            PathParameter = new Dictionary<string, object>();
            // Uri.EscapeDataString percent-encodes reserved characters, so "name asc" becomes
            // "name%20asc".
            ParameterSerializer = (object s) => Uri.EscapeDataString(TextUtils.ToString(s));
            Authenticator = (ApiRequest request, string ul, string method, string body) => {};
        }

        public string UserAgent { get; set; }

        /// <summary>
        /// Applies every PathParameter as a plain string Replace on Url, in dictionary order; with
        /// Url ".../users/{id}" and {"{id}": "7"} the result is ".../users/7".
        /// </summary>
        public string PreparedUrl =>
            PathParameter.Aggregate(Url, (current, keyValuePair) => current.Replace(keyValuePair.Key, ParameterSerializer(keyValuePair.Value)));

        /// <summary>
        /// Joins key=value pairs with "&amp;", leaving out pairs whose serialized value or its
        /// trimmed form fails TextUtils.HasContent; {"page": "2", "sort": "name asc"} gives
        /// "page=2&amp;sort=name%20asc".
        /// </summary>
        public string Query {
            get {
                string builtQuery = QueryParameter
                    .Select(pair => new Tuple<string, string>(pair.Key, ParameterSerializer(pair.Value)))
                    .Where(tuple => TextUtils.HasContent(tuple.Item2) && TextUtils.HasContent(tuple.Item2.Trim()))
                    .Select(tuple => $"{tuple.Item1}={tuple.Item2}").ToArray().Implode("&");

                // Description is appended as given and does not pass through ParameterSerializer.
                try {
                    if (Description != null && TextUtils.HasContent(Description) && TextUtils.HasContent(Description.Trim()))
                        builtQuery += "&description=" + Description;
                } catch {}

                return builtQuery;
            }
        }

        /// <summary>
        /// Adds "?" and the query only when Query has content, so a request with no parameters
        /// keeps the bare PreparedUrl.
        /// </summary>
        public string PreparedQueryUrl => $"{PreparedUrl}{(TextUtils.HasContent(Query) ? $"?{Query}" : string.Empty)}";

        public ApiRequest WithContentType(string contentType) {
            ContentType = contentType;
            return this;
        }

        public ApiRequest WithEncoding(Encoding encoding) {
            Encoding = encoding;
            return this;
        }

        /// <summary>
        /// The key "description" is stored in Description instead of QueryParameter; if value is
        /// null its ToString throws, the catch swallows it and the value falls through into
        /// QueryParameter.
        /// </summary>
        public ApiRequest WithQueryParameter(string key, object value) {
            try {
	            if (key.Equals("description")) {
		            Description = value.ToString();
		            return this;
	            }
            } catch {}

            QueryParameter[key] = value;
            return this;
        }

        /// <summary>
        /// Applies the same description diversion as WithQueryParameter to each entry; existing
        /// keys are overwritten.
        /// </summary>
        public ApiRequest WithQueryParameters(Dictionary<string, object> parameters) {
            foreach (KeyValuePair<string, object> keyValuePair in parameters) {
                if (keyValuePair.Key.Equals("description")) {
                    try {
	                    Description = keyValuePair.Value.ToString();
	                    continue;
                    } catch {}
                }

                QueryParameter[keyValuePair.Key] = keyValuePair.Value;
            }

            return this;
        }

        public ApiRequest WithPathParameter(string key, object value) {
            PathParameter[key] = value;
            return this;
        }

        public ApiRequest WithHeader(string key, object value) {
            Header[key] = value;
            return this;
        }

        public ApiRequest WithAuthenticator(Action<ApiRequest, string, string, string> authenticator) {
            Authenticator = authenticator;
            return this;
        }

        public ApiRequest WithLogger(Action<string> logger) {
            Logger = logger;
            return this;
        }

        /// <summary>
        /// Parses the body as JSON into T with JsonConvert.DeserializeObject; with
        /// throwUnauthorized set, an error response with a body is thrown as
        /// UnauthorizedAccessException.
        /// </summary>
        public ApiResponse<T> Get<T>(bool throwUnauthorized, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return Request<T>("GET", throwUnauthorized, securityProtocolLevel);
        }

        /// <summary>
        /// Passes false for throwUnauthorized, so errors always come back as a response value.
        /// </summary>
        public ApiResponse Delete(SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return Request("DELETE", false, securityProtocolLevel);
        }

        /// <summary>
        /// Serializes an empty object, so the body sent is "{}".
        /// </summary>
        public ApiResponse<string> Post(SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return Post(new object(), securityProtocolLevel);
        }

        /// <summary>
        /// Properties that are null are omitted from the JSON body; the parser is the identity, so
        /// Entity holds the raw response text.
        /// </summary>
        public ApiResponse<string> Post(object obj, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            var settings = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore};
            var body = JsonConvert.SerializeObject(obj, settings);
            return Request<string>("POST", body, s => s, securityProtocolLevel);
        }

        public ApiResponse<string> Patch(SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return Patch(new object(), securityProtocolLevel);
        }

        public ApiResponse<string> Patch(object obj, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            var settings = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore};
            var body = JsonConvert.SerializeObject(obj, settings);
            return Request<string>("PATCH", body, s => s, securityProtocolLevel);
        }

        public ApiResponse<string> Put(SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return Put(new object(), securityProtocolLevel);
        }

        public ApiResponse<string> Put(object obj, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            var settings = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore};
            var body = JsonConvert.SerializeObject(obj, settings);
            return Request<string>("PUT", body, s => s, SecurityProtocolLevel.AllTls);
        }

        /// <summary>
        /// Uses JSON deserialization of the body as the parser for Entity.
        /// </summary>
        public ApiResponse<T> Request<T>(string method, bool throwUnauthorized, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return Request(method, JsonConvert.DeserializeObject<T>, throwUnauthorized, securityProtocolLevel);
        }

        /// <summary>
        /// Sends the request without a body, then wraps the result with the given parser.
        /// </summary>
        public ApiResponse<T> Request<T>(string method, Func<string, T> parser, bool throwUnauthorized, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return new ApiResponse<T>(Request(method, throwUnauthorized, securityProtocolLevel), parser);
        }

        /// <summary>
        /// Sends a request without a body, answering from the shared cache when an identical
        /// request was stored less than CacheLifetimeSeconds ago.
        /// </summary>
        public ApiResponse Request(string method, bool throwUnauthorized, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            // The lock also covers the network call itself, so bodiless requests from different
            // threads run one at a time.
            lock (cacheLocker) {
	            // These ServicePointManager assignments are process-wide and affect every later
	            // connection, not only this request.
	            ServicePointManager.Expect100Continue = ApiRequest.Expect100Continue;
	            ServicePointManager.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
	            ServicePointManager.DefaultConnectionLimit = ApiRequest.ParallelConnectionLimit;

	            switch (securityProtocolLevel) {
		            case SecurityProtocolLevel.AllTls:
			            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			            break;
		            case SecurityProtocolLevel.Tls:
			            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
			            break;
		            case SecurityProtocolLevel.Tls11:
			            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
			            break;
		            case SecurityProtocolLevel.Tls12:
			            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			            break;
		            case SecurityProtocolLevel.Ssl3:
			            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
			            break;
		            case SecurityProtocolLevel.All:
			            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			            break;
		            // Unknown leaves the process's current SecurityProtocol untouched.
		            case SecurityProtocolLevel.Unknown:
			            break;
	            }

	            // Runs before the cache key is computed, and PreparedQueryUrl and Header are read
	            // again afterwards, so anything the Authenticator adds to this request is part of
	            // both the key and the outgoing request.
	            Authenticator(this, PreparedQueryUrl, method, string.Empty);

	            // The key text is URL, method and then each header as key=serialized value; two
	            // requests differing only in a header value get different cache entries.
	            var queryableInformation = PreparedQueryUrl + method;

	            queryableInformation = Header.Aggregate(queryableInformation, (current, keyValuePair) => current + $"{keyValuePair.Key}={ParameterSerializer(keyValuePair.Value)}");

	            var hash = HashUtils.CalculateMd5Hash(queryableInformation);

	            // A hit returns the same ApiResponse instance that was stored earlier, without
	            // contacting the server.
	            if (cache.Any(cacheObject => cacheObject.Hash.Equals(hash) && cacheObject.LifeTime > DateTime.Now))
		            return cache.First(cacheObject => cacheObject.Hash.Equals(hash) && cacheObject.LifeTime > DateTime.Now).ApiResponse;

	            // Expired entries are purged only on a cache miss, so the list grows only until
	            // the next miss after entries expire.
	            try {
		            cache.RemoveAll(cacheObject => cacheObject.LifeTime < DateTime.Now);
	            } catch { }

	            Stream dataStream = null;
	            ApiResponse response = null;
	            HttpWebRequest request = null;
	            StreamReader reader = null;
	            Stream responseStream = null;

	            try {
		            // The URL includes the query string because this overload has no body to carry
		            // parameters.
		            request = (HttpWebRequest) WebRequest.Create(PreparedQueryUrl);

		            request.Method = method;
		            request.Proxy = ProxyUtils.DefaultProxy;
		            request.Timeout = Timeout;

		            request.ServicePoint.Expect100Continue = ApiRequest.Expect100Continue;
		            request.ServicePoint.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
		            request.ServicePoint.ConnectionLimit = ApiRequest.ParallelConnectionLimit;

		            // The service point's connection lease time and idle time reuse Timeout, so
		            // pooled connections are dropped after the same span as the request timeout.
		            request.ServicePoint.ConnectionLeaseTimeout = Timeout;
		            request.ServicePoint.MaxIdleTime = Timeout;

		            if(TextUtils.HasContent(UserAgent))
			            request.UserAgent = UserAgent;

		            // Header values go through TextUtils.ToString, not ParameterSerializer, so
		            // they are sent unescaped.
		            foreach (KeyValuePair<string, object> keyValuePair in Header)
			            request.Headers.Add(keyValuePair.Key, TextUtils.ToString(keyValuePair.Value));

		            // GetResponse throws WebException for non-success status codes, so error
		            // responses are handled in the catch below.
		            try {
			            var webResponse = request.GetResponse();

			            response = GetResponse(webResponse);

			            if (reader != null) TryUtils.DoCatched(reader.Close);

			            if (reader != null) TryUtils.DoCatched(reader.Dispose);

			            if (reader != null) TryUtils.DoCatched(() => reader = null);

			            if (dataStream != null) TryUtils.DoCatched(dataStream.Close);

			            if (dataStream != null) TryUtils.DoCatched(dataStream.Dispose);

			            if (dataStream != null) TryUtils.DoCatched(() => dataStream = null);

			            if (responseStream != null) TryUtils.DoCatched(responseStream.Close);

			            if (responseStream != null) TryUtils.DoCatched(responseStream.Dispose);

			            if (responseStream != null) TryUtils.DoCatched(() => responseStream = null);

			            if (request != null) TryUtils.DoCatched(() => request = null);

			            if (webResponse != null) TryUtils.DoCatched(webResponse.Close);

			            if (webResponse != null) TryUtils.DoCatched(() => webResponse = null);

			            // The successful response is stored for CacheLifetimeSeconds under the
			            // hash computed before the request was sent.
			            try {
				            cache.Add(new ApiRequestCacheObjet {
					            ApiResponse = response,
					            Hash = hash,
					            LifeTime = DateTime.Now.AddSeconds(CacheLifetimeSeconds)
				            });
			            } catch { }

			            return response;
		            } catch (Exception e) {
			            // Converts the failure into a response value, keeping status and body when
			            // the server replied with an error.
			            response = ApiResponse.FromException(e);

			            // Any error response with a non-empty body is rethrown as
			            // UnauthorizedAccessException carrying that body, whatever its status
			            // code; this throwing case is not cached.
			            if (throwUnauthorized && response != null && TextUtils.HasContent(response.Body)) {
				            var body = response.Body.Get();

				            if (TextUtils.HasContent(body)) {
					            if (reader != null) TryUtils.DoCatched(reader.Close);

					            if (reader != null) TryUtils.DoCatched(reader.Dispose);

					            if (reader != null) TryUtils.DoCatched(() => reader = null);

					            if (dataStream != null) TryUtils.DoCatched(dataStream.Close);

					            if (dataStream != null) TryUtils.DoCatched(dataStream.Dispose);

					            if (dataStream != null) TryUtils.DoCatched(() => dataStream = null);

					            if (responseStream != null) TryUtils.DoCatched(responseStream.Close);

					            if (responseStream != null) TryUtils.DoCatched(responseStream.Dispose);

					            if (responseStream != null) TryUtils.DoCatched(() => responseStream = null);

					            if (request != null) TryUtils.DoCatched(() => request = null);

					            throw new UnauthorizedAccessException(body);
				            }
			            }

			            if (reader != null) TryUtils.DoCatched(reader.Close);

			            if (reader != null) TryUtils.DoCatched(reader.Dispose);

			            if (reader != null) TryUtils.DoCatched(() => reader = null);

			            if (dataStream != null) TryUtils.DoCatched(dataStream.Close);

			            if (dataStream != null) TryUtils.DoCatched(dataStream.Dispose);

			            if (dataStream != null) TryUtils.DoCatched(() => dataStream = null);

			            if (responseStream != null) TryUtils.DoCatched(responseStream.Close);

			            if (responseStream != null) TryUtils.DoCatched(responseStream.Dispose);

			            if (responseStream != null) TryUtils.DoCatched(() => responseStream = null);

			            if (request != null) TryUtils.DoCatched(() => request = null);

			            // Error responses are cached too, so a failing request repeated within 10
			            // seconds gets the same error without a new call.
			            try {
				            cache.Add(new ApiRequestCacheObjet {
					            ApiResponse = response,
					            Hash = hash,
					            LifeTime = DateTime.Now.AddSeconds(CacheLifetimeSeconds)
				            });
			            } catch { }

			            return response;
		            }

	            } finally {
		            if (reader != null) TryUtils.DoCatched(reader.Close);

		            if (reader != null) TryUtils.DoCatched(reader.Dispose);

		            if (reader != null) TryUtils.DoCatched(() => reader = null);

		            if (dataStream != null) TryUtils.DoCatched(dataStream.Close);

		            if (dataStream != null) TryUtils.DoCatched(dataStream.Dispose);

		            if (dataStream != null) TryUtils.DoCatched(() => dataStream = null);

		            if (request != null) TryUtils.DoCatched(() => request = null);

		            if (response != null) TryUtils.DoCatched(() => response = null);
	            }
            }
        }

	    /// <summary>
	    /// Sends Query as a form-style body to PreparedUrl; because POST uses the URL without its
	    /// query string, the parameters travel only in the body.
	    /// </summary>
	    public ApiResponse<T> Post<T>(Action<string> onDebugResult, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
		    var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

		    // This first call of onDebugResult is not wrapped in a try, so an exception from it
		    // propagates before anything is sent.
		    onDebugResult(Query);

		    // The parser reports the raw text to onDebugResult and returns default(T) when the
		    // text does not deserialize.
		    return Request<T>("POST", Query, s => {
			    try { onDebugResult(s); } catch {}
			    try { return JsonConvert.DeserializeObject<T>(s, settings); } catch (Exception) { return default(T); }
		    }, securityProtocolLevel);
	    }

        /// <summary>
        /// Never throws for error responses, because throwUnauthorized is passed as false.
        /// </summary>
        public ApiResponse<T> Request<T>(string method, string body, Func<string, T> parser, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            return new ApiResponse<T>(Request(method, body, false, securityProtocolLevel), parser);
        }

	    /// <summary>
	    /// Sends a request with a body; this path takes no lock and never reads or writes the
	    /// cache, so identical calls always reach the server.
	    /// </summary>
	    public ApiResponse Request(string method, string body, bool throwUnauthorized, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            if(Logger != null)
                Logger(body);

            // These global assignments run outside cacheLocker, so they can interleave with the
            // locked path on other threads.
            ServicePointManager.Expect100Continue = ApiRequest.Expect100Continue;
            ServicePointManager.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
            ServicePointManager.DefaultConnectionLimit = ApiRequest.ParallelConnectionLimit;

            switch (securityProtocolLevel) {
                case SecurityProtocolLevel.AllTls:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    break;
                case SecurityProtocolLevel.Tls:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    break;
                case SecurityProtocolLevel.Tls11:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11;
                    break;
                case SecurityProtocolLevel.Tls12:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    break;
                case SecurityProtocolLevel.Ssl3:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
                    break;
                case SecurityProtocolLevel.All:
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    break;
                case SecurityProtocolLevel.Unknown:
                    break;
            }

            // The body is encoded with the request's Encoding, UTF-8 by default, and the byte
            // count becomes the Content-Length.
            byte[] byteArray = Encoding.GetBytes(body);

	        // Receives the actual body so the Authenticator can, for example, compute a signature
	        // over it.
	        Authenticator(this, PreparedQueryUrl, method, body);

            Stream dataStream = null;
            ApiResponse response = null;
            HttpWebRequest request = null;
            StreamReader reader = null;
            Stream responseStream = null;

            try {
                // POST targets the URL without its query string; PUT, PATCH and other methods keep
                // the query.
                request = (HttpWebRequest) WebRequest.Create(method.Equals("POST") ? PreparedUrl : PreparedQueryUrl);

                request.Method = method;
                request.ContentType = ContentType;
                // ContentLength has to be set before GetRequestStream, and must match the number
                // of bytes written below.
                request.ContentLength = byteArray.LongLength;
                request.Proxy = ProxyUtils.DefaultProxy;
                request.Timeout = Timeout;

                request.ServicePoint.Expect100Continue = ApiRequest.Expect100Continue;
                request.ServicePoint.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
                request.ServicePoint.ConnectionLimit = ApiRequest.ParallelConnectionLimit;

                request.ServicePoint.ConnectionLeaseTimeout = Timeout;
                request.ServicePoint.MaxIdleTime = Timeout;

                foreach (KeyValuePair<string, object> keyValuePair in Header)
                    request.Headers.Add(keyValuePair.Key, TextUtils.ToString(keyValuePair.Value));

                // The body is written fully before GetResponse, which is what sends the request.
                using (Stream output = request.GetRequestStream()) {
                    output.Write(byteArray, 0, byteArray.Length);
                    output.Close();
                }

                try {
                    var webResponse = request.GetResponse();

                    response = GetResponse(webResponse);

                    if (reader != null) TryUtils.DoCatched(reader.Close);

                    if (reader != null) TryUtils.DoCatched(reader.Dispose);

                    if (reader != null) TryUtils.DoCatched(() => reader = null);

                    if (dataStream != null) TryUtils.DoCatched(dataStream.Close);

                    if (dataStream != null) TryUtils.DoCatched(dataStream.Dispose);

                    if (dataStream != null) TryUtils.DoCatched(() => dataStream = null);

                    if (responseStream != null) TryUtils.DoCatched(responseStream.Close);

                    if (responseStream != null) TryUtils.DoCatched(responseStream.Dispose);

                    if (responseStream != null) TryUtils.DoCatched(() => responseStream = null);

                    if (request != null) TryUtils.DoCatched(() => request = null);

                    if (webResponse != null) TryUtils.DoCatched(webResponse.Close);

                    if (webResponse != null) TryUtils.DoCatched(() => webResponse = null);

                    return response;
                } catch (Exception e) {
                    // Unlike the bodiless path, this catch ignores throwUnauthorized and always
                    // returns the error as a response value.
                    if (reader != null) TryUtils.DoCatched(reader.Close);

                    if (reader != null) TryUtils.DoCatched(reader.Dispose);

                    if (reader != null) TryUtils.DoCatched(() => reader = null);

                    if (dataStream != null) TryUtils.DoCatched(dataStream.Close);

                    if (dataStream != null) TryUtils.DoCatched(dataStream.Dispose);

                    if (dataStream != null) TryUtils.DoCatched(() => dataStream = null);

                    if (request != null) TryUtils.DoCatched(() => request = null);

                    if (response != null) TryUtils.DoCatched(() => response = null);

                    // FromException keeps the server's status and body when the failure was an
                    // HTTP error reply.
                    return ApiResponse.FromException(e);
                }
            } finally {
                if (reader != null) TryUtils.DoCatched(reader.Close);

                if (reader != null) TryUtils.DoCatched(reader.Dispose);

                if (reader != null) TryUtils.DoCatched(() => reader = null);

                if (dataStream != null) TryUtils.DoCatched(dataStream.Close);

                if (dataStream != null) TryUtils.DoCatched(dataStream.Dispose);

                if (dataStream != null) TryUtils.DoCatched(() => dataStream = null);

                if (request != null) TryUtils.DoCatched(() => request = null);

                if (response != null) TryUtils.DoCatched(() => response = null);
            }
        }

        /// <summary>
        /// Reads a WebResponse into an ApiResponse and closes it; a non-HTTP response yields only a
        /// message naming its type, or "null" when none was given.
        /// </summary>
        private ApiResponse GetResponse(WebResponse resp) {
			var response = resp as HttpWebResponse;
			ApiResponse result;

			try {
				// Reading the body here consumes the response stream, so the response is closed
				// right after.
				result = response != null ? new ApiResponse(response) : new ApiResponse($"Reponse object was {Option<WebResponse>.Create(resp).Map(o => o.GetType().Name).GetOrDefault("null")}");

				TryUtils.DoCatched(() => response.Close());

				TryUtils.DoCatched(() => response = null);
			} catch(Exception e) {
				result = ApiResponse.FromException(e);
			} finally {
				if (response != null) TryUtils.DoCatched(() => response.Close());

				if (response != null) TryUtils.DoCatched(() => response = null);
			}

			// Logs the body text, or "null" when no body was read.
			if (Logger != null)
				Logger(result.Body.GetOrDefault("null"));

			// Closes the original WebResponse as well, since the HttpWebResponse variable may have
			// been null when the cast did not match.
			TryUtils.DoCatched(() => resp.Close());

			TryUtils.DoCatched(() => resp = null);

			return result;
        }
    }
}
