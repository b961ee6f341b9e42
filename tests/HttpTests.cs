/*
 * xUnit tests for HttpJsonRequest and RESTClient against a local HttpListener started per test.
 * TestServer passes each incoming request to a handler, which may set the status and returns the
 * body. EchoRequest sends back, as JSON, the method, an X-Test header, the content type and the
 * raw body it received, so the tests can check what the client actually sent. The tests cover
 * verbs and headers, JSON request bodies, Basic credentials, the ISO date switch and the
 * WebException raised by a 404 answer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using EVVEVAN.Common.Data.RESTClient;
using EVVEVAN.Common.Data.Serialization;
using Xunit;

namespace EVVEVAN.Common.Data.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that answers every request with the handler's status and body.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; private set; }

        public TestServer(Func<HttpListenerContext, string> handler, AuthenticationSchemes schemes = AuthenticationSchemes.Anonymous)
        {
            // Port 0 lets the OS pick a free port. The probe stops right after, so the
            // HttpListener can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            _listener.Prefixes.Add(Url);
            _listener.AuthenticationSchemes = schemes;
            _listener.Start();
            // Serves one request at a time on a background thread, so the thread does not keep the
            // test process alive.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the loop.
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    // The handler runs before anything is written, so a StatusCode it sets still
                    // applies.
                    var bytes = Encoding.UTF8.GetBytes(handler(context));
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static string NotFound(HttpListenerContext context)
        {
            // A 404 makes WebRequest.GetResponse throw a WebException on the client side.
            context.Response.StatusCode = 404;
            return "missing";
        }
    }

    public class Item
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    public class Echo
    {
        public string Method { get; set; }
        public string Header { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
    }

    public class HttpJsonRequestTests
    {
        [Fact]
        public void ReadObjectMapsJsonBodyAndThrowsOnNotFound()
        {
            using (var server = new TestServer(c => "{\"Name\":\"bolt\",\"Count\":3}"))
            using (var missing = new TestServer(TestServer.NotFound))
            {
                var item = HttpJsonRequest.ReadObject<Item>(server.Url);

                Assert.Equal("bolt", item.Name);
                Assert.Equal(3, item.Count);
                Assert.Throws<WebException>(() => HttpJsonRequest.ReadObject<Item>(missing.Url));
            }
        }
    }

    public class RESTClientTests
    {
        private static string EchoRequest(HttpListenerContext context)
        {
            // The body is read exactly as received, so tests see the JSON the client serialized.
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                return new JavaScriptSerializer().Serialize(new Echo
                {
                    Method = context.Request.HttpMethod,
                    Header = context.Request.Headers["X-Test"],
                    ContentType = context.Request.ContentType,
                    Body = reader.ReadToEnd()
                });
            }
        }

        [Fact]
        public void GetAndDeleteSendMethodAndHeaders()
        {
            var client = new RESTClient.RESTClient();
            var headers = new WebHeaderCollection { { "X-Test", "yes" } };
            using (var server = new TestServer(EchoRequest))
            {
                var echo = client.Get<Echo>(server.Url, headers);
                Assert.Equal("GET", echo.Method);
                Assert.Equal("yes", echo.Header);

                // The untyped Delete returns raw text, so the echoed JSON is searched for the
                // method.
                Assert.Contains("\"Method\":\"DELETE\"", client.Delete(server.Url));
            }
        }

        [Fact]
        public void PostAndPutSendObjectAsJson()
        {
            var client = new RESTClient.RESTClient();
            using (var server = new TestServer(EchoRequest))
            {
                var echo = client.Post<Echo>(server.Url, new Item { Name = "bolt", Count = 3 });
                Assert.Equal("POST", echo.Method);
                Assert.Equal("application/json", echo.ContentType);
                // Properties appear in declaration order, and the content type is the one Send
                // sets whenever there is a body.
                Assert.Equal("{\"Name\":\"bolt\",\"Count\":3}", echo.Body);

                Assert.Contains("\"Method\":\"PUT\"", client.Put(server.Url, new Item { Name = "nut" }));
            }
        }

        [Fact]
        public void CredentialsAnswerBasicAuthentication()
        {
            Func<HttpListenerContext, string> whoAmI = c =>
            {
                var identity = (HttpListenerBasicIdentity)c.User.Identity;
                return identity.Name + ":" + identity.Password;
            };
            // The listener answers the first, unauthenticated request with a Basic challenge.
            // WebRequest then resends the request with the credentials, which the handler reads
            // back from the identity.
            using (var server = new TestServer(whoAmI, AuthenticationSchemes.Basic))
            {
                var body = new RESTClient.RESTClient().Request("GET", server.Url, credentials: new NetworkCredential("user", "secret"));

                Assert.Equal("user:secret", body);
            }
        }

        [Fact]
        public void UseISODatesWritesDatesAsIsoText()
        {
            var client = new RESTClient.RESTClient();
            var o = new { When = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            using (var server = new TestServer(EchoRequest))
            {
                // Without UseISODates, the serializer's millisecond date form is sent unchanged.
                Assert.Equal("{\"When\":\"\\/Date(1577934245000)\\/\"}", client.Post<Echo>(server.Url, o).Body);

                client.UseISODates = true;
                // With the switch on, the same value goes out as round-trip ISO text with a Z
                // suffix.
                Assert.Equal("{\"When\":\"2020-01-02T03:04:05.0000000Z\"}", client.Post<Echo>(server.Url, o).Body);
            }
        }

        [Fact]
        public void NotFoundThrowsWebException()
        {
            using (var server = new TestServer(TestServer.NotFound))
            {
                Assert.Throws<WebException>(() => new RESTClient.RESTClient().Get(server.Url));
            }
        }
    }
}
