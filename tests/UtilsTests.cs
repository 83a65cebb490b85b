using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Draderel.Utils;
using Newtonsoft.Json;
using Xunit;

namespace Draderel.Tests {
    public class UtilsTests {
        /// <summary>
        /// The cases expect the house number to be the trailing part from its first digit, a range
        /// such as "3 - 5" included. A digit glued to "Str." still splits, and an input without
        /// digits leaves the number empty.
        /// </summary>
        [Theory]
        [InlineData("Hauptstraße 12a", "Hauptstraße", "12a")]
        [InlineData("Am Markt 3 - 5", "Am Markt", "3 - 5")]
        [InlineData("Lange Str.5", "Lange Str.", "5")]
        [InlineData("Postfach", "Postfach", "")]
        public void SplitsStreetAndHouseNumber(string input, string street, string number) {
            var address = AddressUtils.trenneStrasseHausnummer(input);
            Assert.Equal(street, address["Straße"]);
            Assert.Equal(number, address["Hausnummer"]);
        }

        [Fact]
        public void BuildsQueryWithoutEmptyValues() {
            // The key with a null value is left out entirely, and the given encoder turns blanks
            // into %20.
            var query = HttpUtils.BuildQuery(new Dictionary<string, object> { { "a", 1 }, { "b", null }, { "c", "x y" } },
                o => TextUtils.ToString(o).Replace(" ", "%20"));
            Assert.Equal("a=1&c=x%20y", query);
        }

        /// <summary>
        /// These fields use the project's converters and are read by both the JSON test and the
        /// ApiRequest test.
        /// </summary>
        private class Flags {
            [JsonConverter(typeof(JsonBooleanConverter))] public bool Active;
            [JsonConverter(typeof(JsonDateTimeConverter))] public DateTime Changed;
        }

        [Fact]
        public void JsonConvertersReadBoolsAndEpochMilliseconds() {
            // "Y" reads as true and "0" as false. The date string counts milliseconds since 1970
            // UTC, and 86400000 is exactly one day, hence 2 January 1970.
            var flags = JsonConvert.DeserializeObject<Flags>("{\"Active\":\"Y\",\"Changed\":\"86400000\"}");
            Assert.True(flags.Active);
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), flags.Changed);
            Assert.False(JsonConvert.DeserializeObject<Flags>("{\"Active\":\"0\"}").Active);
        }

        [Fact]
        public void ApiRequestPreparesUrlAndQuery() {
            // The placeholder is replaced and encoded, so "a b" becomes a%20b. Query parameters
            // keep their order, and the one with an empty value is dropped.
            var request = new ApiRequest("http://127.0.0.1/items/{id}")
                .WithPathParameter("{id}", "a b")
                .WithQueryParameter("page", 2)
                .WithQueryParameter("empty", "")
                .WithQueryParameter("description", "x");
            Assert.Equal("http://127.0.0.1/items/a%20b?page=2&description=x", request.PreparedQueryUrl);
        }

        [Fact]
        public void ApiRequestReadsAnswerAndKeepsErrors() {
            var listener = new HttpListener();
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The server answers exactly two requests: /ok with 200 and JSON, and anything else
            // with 404 and plain text.
            var server = new Thread(() => {
                for (int i = 0; i < 2; i++) {
                    var context = listener.GetContext();
                    bool ok = context.Request.Url.AbsolutePath == "/ok";
                    context.Response.StatusCode = ok ? 200 : 404;
                    var body = Encoding.UTF8.GetBytes(ok ? "{\"Active\":\"1\"}" : "missing");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            server.Start();
            try {
                var ok = new ApiRequest($"http://127.0.0.1:{port}/ok").Get<Flags>(false);
                Assert.Equal(200, ok.StatusCode);
                Assert.True(ok.Entity.Get().Active);

                // Because the server serves only two requests, the later 404 check holds only if
                // this repeated /ok get is answered without reaching the listener.
                var cached = new ApiRequest($"http://127.0.0.1:{port}/ok").Get<Flags>(false);
                Assert.True(cached.Entity.Get().Active);

                var missing = new ApiRequest($"http://127.0.0.1:{port}/missing").Get<Flags>(false);
                Assert.Equal(404, missing.StatusCode);
                Assert.Equal("missing", missing.Body.Get());
                // A 404 keeps its raw body but yields no entity.
                Assert.True(missing.Entity.IsEmpty);
            } finally {
                // The timed join keeps a stuck server thread from holding the test forever.
                server.Join(5000);
                listener.Stop();
            }
        }

        [Fact]
        public void ThreeGetsToOneHostAllAnswer() {
            // The stand-in keeps its connections open (HTTP/1.1 keep-alive), as a web server does.
            var listener = new HttpListener();
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The server answers until Stop makes GetContext throw, and IsBackground keeps the
            // thread from blocking process exit.
            var server = new Thread(() => {
                try {
                    while (true) {
                        var context = listener.GetContext();
                        var body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath);
                        // A known content length lets each response end while the connection stays
                        // open for the next request.
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                } catch (Exception) {
                    // the listener stopped
                }
            }) { IsBackground = true };
            server.Start();
            try {
                // The three gets run one after another on a pool task. A get stuck on a reused
                // connection therefore fails the 20-second wait instead of hanging the test.
                var gets = System.Threading.Tasks.Task.Run(() => new[] { "/1", "/2", "/3" }.Select(path => HttpUtils.Get($"http://127.0.0.1:{port}{path}")).ToList());
                Assert.True(gets.Wait(TimeSpan.FromSeconds(20)));
                Assert.Equal(new[] { "/1", "/2", "/3" }, gets.Result);
            } finally {
                listener.Stop();
            }
        }
    }
}
