/*
 * Sends HTTP GET and POST requests and returns the response body as a string. The short Get and
 * Post overloads fill in Encoding.Default, empty headers and SecurityProtocolLevel.Unknown, then
 * forward to the full versions. Each full version first maps its SecurityProtocolLevel onto the
 * process-wide ServicePointManager.SecurityProtocol and sends through ProxyUtils.DefaultProxy. A
 * level chosen in one call therefore stays in force for every later request in the process. Form
 * posts build their body with BuildQuery and JSON posts with Json.NET. Post<T> wraps the form post
 * in a retry loop driven by an IResponseReader.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace Draderel.Utils {
    /// <summary>
    /// Defines the <see cref="HttpUtils" />
    /// </summary>
    public static class HttpUtils {
        /// <summary>
        /// The download data
        /// </summary>
        /// <param name="uri">The uri<see cref="string"/></param>
        /// <param name="header">The header<see cref="Dictionary{string, string}"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string Get(string uri, Dictionary<string, string> header) {
            // header goes on unchanged; a null dictionary would fail in the header loop of the
            // full overload.
            return Get(uri, Encoding.Default, header, false, SecurityProtocolLevel.Unknown);
        }

        /// <summary>
        /// The download data
        /// </summary>
        /// <param name="uri">The uri<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string Get(string uri) {
            // Each call gets its own empty header dictionary, so no extra headers are sent.
            return Get(uri, Encoding.Default, new Dictionary<string, string>(), false, SecurityProtocolLevel.Unknown);
        }

        /// <summary>
        /// The download data
        /// </summary>
        /// <param name="uri">The uri<see cref="string"/></param>
        /// <param name="encoding">The encoding<see cref="Encoding"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string Get(string uri, Encoding encoding) {
            // Only the encoding differs from the plain overload; it sets WebClient.Encoding and
            // decodes the body.
            return Get(uri, encoding, new Dictionary<string, string>(), false, SecurityProtocolLevel.Unknown);
        }

        /// <summary>
        /// The download data
        /// </summary>
        /// <param name="uri">The uri<see cref="string"/></param>
        /// <param name="encoding">The encoding<see cref="Encoding"/></param>
        /// <param name="headerDictionary">The headerDictionary<see cref="Dictionary{string, string}"/></param>
        /// <param name="throwUnauthorized">The throwUnauthorized<see cref="bool"/></param>
        /// <param name="securityProtocolLevel">The securityProtocolLevel<see cref="SecurityProtocolLevel"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string Get(string uri, Encoding encoding, Dictionary<string, string> headerDictionary, bool throwUnauthorized = false, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            // Stays null after a 401, a 404, a WebException without a response, or a null stream,
            // so callers must check for null.
            string data = null;
            // Unknown, and any level not listed, leaves ServicePointManager.SecurityProtocol as it
            // is. Every other level overwrites it for the whole process, not just this request.
            switch (securityProtocolLevel) {
                case SecurityProtocolLevel.AllTls:
                    // AllTls enables TLS 1.0, 1.1 and 1.2 together; All below adds SSL 3.0 to that
                    // set.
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
                default:
                    break;
            }
            // A new WebClient per call carries the encoding, proxy and headers, and the using
            // disposes it even when an exception leaves the method.
            using (WebClient webClient = new WebClient()) {
                // The body is decoded with the caller's encoding, not with a charset taken from
                // the response headers.
                webClient.Encoding = encoding;
                webClient.Proxy = ProxyUtils.DefaultProxy;
                foreach (KeyValuePair<string, string> header in headerDictionary) {
                    webClient.Headers.Add(header.Key, header.Value);
                }
                try {
                    // Closed once read: Mono keeps the connection of an open stream.
                    using (var stream = webClient.OpenRead(uri))
                    if (stream != null) {
                        var t = new StreamReader(stream, encoding);
                        data = t.ReadToEnd();
                    }
                } catch (WebException ex) {
                    // Only HTTP failures carry an HttpWebResponse. Failures without one, such as a
                    // refused connection or a timeout, skip both branches, so the method returns
                    // null instead of throwing.
                    HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                    if (errorResponse != null) {
                        // throwUnauthorized rethrows every HTTP error status, not only 401.
                        if (throwUnauthorized) {
                            throw;
                        } else {
                            // Without throwUnauthorized, 401 and 404 are swallowed and give null.
                            // Any other status is rethrown with its original stack trace.
                            switch (errorResponse.StatusCode) {
                                case HttpStatusCode.Unauthorized:
                                    break;
                                case HttpStatusCode.NotFound:
                                    break;
                                default:
                                    throw;
                            }
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Repeats the form POST until the reader declines another try. After each response
        /// reader.Read decides, and after any exception reader.Error decides. A true from either
        /// starts a new attempt with the same reader instance, so that instance can keep state
        /// across attempts. The loop has no attempt limit of its own. Exceptions from the request
        /// or from Read never leave the method, but one thrown by Error does. T needs a
        /// parameterless constructor because one reader is created up front.
        /// </summary>
        public static T Post<T>(string url, Dictionary<string, object> parameters, Func<object, string> serializer) where T : IResponseReader, new() {
            var reader = new T();
            bool onTryAgain;
            do {
                onTryAgain = false;
                try {
                    // Uses the short form Post, so the response is decoded with Encoding.Default
                    // and the current process-wide protocol setting applies.
                    var responseString = HttpUtils.Post(url, parameters, serializer);
                    // Read runs inside the try, so an exception from Read reaches Error just like
                    // a failed request.
                    if (reader.Read(url, responseString)) {
                        onTryAgain = true;
                    }
                } catch (Exception ex) {
                    if (reader.Error(url, ex)) {
                        onTryAgain = true;
                    }
                }
            } while (onTryAgain);
            // The returned reader carries whatever state Read and Error left after the last
            // attempt.
            return reader;
        }

        /// <summary>
        /// The Post
        /// </summary>
        /// <param name="url">The url<see cref="string"/></param>
        /// <param name="parameters">The parameters<see cref="Dictionary{string, object}"/></param>
        /// <param name="serializer">The serializer<see cref="Func{object, string}"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string Post(string url, Dictionary<string, object> parameters, Func<object, string> serializer) {
            // Encoding.Default here only decodes the response; the request body is always UTF-8.
            return Post(url, parameters, serializer, Encoding.Default, SecurityProtocolLevel.Unknown);
        }

        /// <summary>
        /// The Post
        /// </summary>
        /// <param name="url">The url<see cref="string"/></param>
        /// <param name="parameters">The parameters<see cref="Dictionary{string, object}"/></param>
        /// <param name="encoding">The encoding<see cref="Encoding"/></param>
        /// <param name="serializer">The serializer<see cref="Func{object, string}"/></param>
        /// <param name="securityProtocolLevel">The securityProtocolLevel<see cref="SecurityProtocolLevel"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string Post(string url, Dictionary<string, object> parameters, Func<object, string> serializer, Encoding encoding, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
            // Same process-wide protocol selection as in Get: Unknown changes nothing, every other
            // listed level overwrites the global setting.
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
                default:
                    break;
            }
            // Values are serialized and joined without further escaping. The text is always sent
            // as UTF-8, because encoding only decodes the response.
            string postData = BuildQuery(parameters, serializer);
            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            string responseFromServer = string.Empty;
            Stream dataStream = null;
            WebResponse response = null;
            HttpWebRequest request = null;
            StreamReader reader = null;
            Stream responseStream = null;
            // There is no catch here. Network errors, and the WebException that GetResponse throws
            // for error status codes, reach the caller after the finally block releases whatever
            // was opened.
            try {
                // The cast holds only for http and https urls; other schemes create a different
                // WebRequest type and the cast throws InvalidCastException.
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must equal the number of bytes written below, or the request
                // stream throws.
                request.ContentLength = byteArray.Length;
                request.Proxy = ProxyUtils.DefaultProxy;
                // Timeout and the connection settings come from ApiRequest's static values.
                // ServicePoint is shared by requests to the same host, so these assignments also
                // affect later requests there.
                request.Timeout = ApiRequest.Timeout;
                request.ServicePoint.Expect100Continue = ApiRequest.Expect100Continue;
                request.ServicePoint.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
                request.ServicePoint.ConnectionLimit = ApiRequest.ParallelConnectionLimit;
                // The same millisecond value limits how long a pooled connection may live and stay
                // idle.
                request.ServicePoint.ConnectionLeaseTimeout = ApiRequest.Timeout;
                request.ServicePoint.MaxIdleTime = ApiRequest.Timeout;
                // The request stream must be closed before GetResponse sends the request.
                // dataStream is then reused for the response stream, so the finally block closes
                // whichever of the two was opened last.
                dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();
                response = request.GetResponse();
                dataStream = response.GetResponseStream();
                reader = new StreamReader(dataStream, encoding);
                responseFromServer = reader.ReadToEnd();
            } finally {
                // Release order is the reader, then the stream it wraps, then the response. Each
                // step is wrapped on its own in TryUtils.DoCatched, and the null assignments only
                // clear local variables.
                if (reader != null) {
                    TryUtils.DoCatched(delegate {
                        reader.Close();
                    });
                }
                if (reader != null) {
                    TryUtils.DoCatched(delegate {
                        reader.Dispose();
                    });
                }
                if (reader != null) {
                    TryUtils.DoCatched(delegate {
                        reader = null;
                    });
                }
                if (dataStream != null) {
                    TryUtils.DoCatched(delegate {
                        dataStream.Close();
                    });
                }
                if (dataStream != null) {
                    TryUtils.DoCatched(delegate {
                        dataStream.Dispose();
                    });
                }
                if (dataStream != null) {
                    TryUtils.DoCatched(delegate {
                        dataStream = null;
                    });
                }
                if (responseStream != null) {
                    TryUtils.DoCatched(delegate {
                        responseStream.Close();
                    });
                }
                if (responseStream != null) {
                    TryUtils.DoCatched(delegate {
                        responseStream.Dispose();
                    });
                }
                if (responseStream != null) {
                    TryUtils.DoCatched(delegate {
                        responseStream = null;
                    });
                }
                if (request != null) {
                    TryUtils.DoCatched(delegate {
                        request = null;
                    });
                }
                if (response != null) {
                    TryUtils.DoCatched(delegate {
                        response.Close();
                    });
                }
                if (response != null) {
                    TryUtils.DoCatched(delegate {
                        response = null;
                    });
                }
            }
            // Only a successful read gets here, so this is the full decoded body.
            return responseFromServer;
        }

        /// <summary>
        /// The Post
        /// </summary>
        /// <param name="url">The url<see cref="string"/></param>
        /// <param name="parameters">The parameters<see cref="object"/></param>
        /// <param name="basicUsername">The basicUsername<see cref="string"/></param>
        /// <param name="basicPassword">The basicPassword<see cref="string"/></param>
        /// <param name="encoding">The encoding<see cref="Encoding"/></param>
        /// <param name="contentType">The contentType<see cref="string"/></param>
        /// <param name="headerDictionary">The headerDictionary<see cref="Dictionary{string, string}"/></param>
        /// <param name="securityProtocolLevel">The securityProtocolLevel<see cref="SecurityProtocolLevel"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string Post(string url, object parameters, string basicUsername, string basicPassword, Encoding encoding, string contentType = "application/x-www-form-urlencoded", Dictionary<string, string> headerDictionary = null, SecurityProtocolLevel securityProtocolLevel = SecurityProtocolLevel.Unknown) {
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
                default:
                    break;
            }
            // The parameters object is always serialized as JSON; contentType only sets the header
            // and defaults to the form type.
            string postData = JsonConvert.SerializeObject(parameters);

            byte[] byteArray = Encoding.UTF8.GetBytes(postData);
            string responseFromServer = string.Empty;
            Stream dataStream = null;
            WebResponse response = null;
            HttpWebRequest request = null;
            StreamReader reader = null;
            Stream responseStream = null;
            try {
                // Errors before the body is sent, such as an invalid url in WebRequest.Create or a
                // rejected header, are not caught and reach the caller.
                request = (HttpWebRequest)WebRequest.Create(url);
                // The credentials are joined as user:password and Base64-encoded from
                // Encoding.Default bytes, so characters outside ASCII depend on that encoding.
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(basicUsername + ":" + basicPassword));
                // Extra headers are set after Authorization, so an entry with that key replaces
                // the Basic credentials. Restricted headers such as Content-Type cannot be set
                // through this indexer and throw ArgumentException.
                if (headerDictionary != null) {
                    foreach (var o in headerDictionary) {
                        request.Headers[o.Key] = o.Value;
                    }
                }
                request.Method = "POST";
                request.ContentType = contentType;
                request.ContentLength = byteArray.Length;
                request.Proxy = ProxyUtils.DefaultProxy;
                request.Timeout = ApiRequest.Timeout;
                request.ServicePoint.Expect100Continue = ApiRequest.Expect100Continue;
                request.ServicePoint.UseNagleAlgorithm = ApiRequest.UseNagleAlgorithm;
                request.ServicePoint.ConnectionLimit = ApiRequest.ParallelConnectionLimit;
                request.ServicePoint.ConnectionLeaseTimeout = ApiRequest.Timeout;
                request.ServicePoint.MaxIdleTime = ApiRequest.Timeout;
                // Unlike the form Post, send and receive errors are caught here, so HTTP error
                // statuses do not throw.
                try {
                    dataStream = request.GetRequestStream();
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                    response = request.GetResponse();
                    dataStream = response.GetResponseStream();
                    reader = new StreamReader(dataStream, encoding);
                    responseFromServer = reader.ReadToEnd();
                    response.Close();
                } catch (WebException e) {
                    // The exception message is the result unless an error body can be read. Either
                    // way the caller gets a plain string and cannot tell an error body from a
                    // success body by the return type.
                    responseFromServer = e.Message;
                    try {
                        // If e.Response is null, the read throws and the empty catch keeps the
                        // message. Otherwise the using disposes the error response once its body
                        // is read.
                        using (e.Response)
                        responseFromServer = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                    } catch {
                    }
                }
            } finally {
                // Same release order as in the form Post: reader, then underlying stream, then
                // response.
                if (reader != null) {
                    TryUtils.DoCatched(delegate {
                        reader.Close();
                    });
                }
                if (reader != null) {
                    TryUtils.DoCatched(delegate {
                        reader.Dispose();
                    });
                }
                if (reader != null) {
                    TryUtils.DoCatched(delegate {
                        reader = null;
                    });
                }
                if (dataStream != null) {
                    TryUtils.DoCatched(delegate {
                        dataStream.Close();
                    });
                }
                if (dataStream != null) {
                    TryUtils.DoCatched(delegate {
                        dataStream.Dispose();
                    });
                }
                if (dataStream != null) {
                    TryUtils.DoCatched(delegate {
                        dataStream = null;
                    });
                }
                if (responseStream != null) {
                    TryUtils.DoCatched(delegate {
                        responseStream.Close();
                    });
                }
                if (responseStream != null) {
                    TryUtils.DoCatched(delegate {
                        responseStream.Dispose();
                    });
                }
                if (responseStream != null) {
                    TryUtils.DoCatched(delegate {
                        responseStream = null;
                    });
                }
                if (request != null) {
                    TryUtils.DoCatched(delegate {
                        request = null;
                    });
                }
                if (response != null) {
                    TryUtils.DoCatched(delegate {
                        response.Close();
                    });
                }
                if (response != null) {
                    TryUtils.DoCatched(delegate {
                        response = null;
                    });
                }
            }
            return responseFromServer;
        }

        /// <summary>
        /// The BuildQuery
        /// </summary>
        /// <param name="parameters">The parameters<see cref="Dictionary{string, object}"/></param>
        /// <param name="serializer">The serializer<see cref="Func{object, string}"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string BuildQuery(Dictionary<string, object> parameters, Func<object, string> serializer) {
            // Each value goes through serializer, pairs whose serialized value fails HasContent
            // are dropped, and the rest become key=value pairs joined with &. Keys and values are
            // not URL-encoded here, so any escaping must come from the serializer. Example: a
            // serializer giving "1" for a and "x" for c turns a and c into "a=1&c=x".
            return parameters.Select(pair => new Tuple<string, string>(pair.Key, serializer(pair.Value)))
              .Where(tuple => tuple.Item2.HasContent())
              .Select(tuple => string.Format("{0}={1}", tuple.Item1, tuple.Item2))
              .ToArray()
              .Implode("&");
        }
    }
}
