/*
 * Sends HTTP requests with WebRequest and returns the response body as a string, or as an object
 * deserialized from it with JavaScriptSerializer. The verb helpers forward to the Request
 * overloads, the overloads that take an object serialize it to JSON first, and every path ends in
 * Send, which writes any body and reads the whole response. When UseISODates is set, dates in
 * outgoing JSON are rewritten from the serializer's own form to ISO 8601 text; response bodies are
 * never rewritten.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EVVEVAN.Common.Data.RESTClient
{
    public class RESTClient : IRESTClient
    {
        // JavaScriptSerializer writes a DateTime as "\/Date(milliseconds since 1970 UTC)\/".
        private static readonly Regex SerializedDate = new Regex(@"""\\/Date\((-?\d+)\)\\/""");

        /// <summary>
        /// Only request bodies built by the object overloads are affected.
        /// </summary>
        public bool UseISODates { get; set; }

        public string Request(string method, string url, WebHeaderCollection headers = null, NetworkCredential credentials = null)
        {
            return Send(method, url, null, headers, credentials);
        }

        public T Request<T>(string method, string url, WebHeaderCollection headers = null, NetworkCredential credentials = null) where T : class
        {
            return new JavaScriptSerializer().Deserialize<T>(Request(method, url, headers, credentials));
        }

        public string Request(string method, string url, object o, WebHeaderCollection headers = null, NetworkCredential credentials = null)
        {
            var body = new JavaScriptSerializer().Serialize(o);
            if (UseISODates)
            {
                // The regex match includes the surrounding quotes, so the whole quoted value is
                // replaced. The captured millisecond count, which may be negative for times before
                // the epoch, is added to the Unix epoch in UTC. The result is formatted with the
                // round-trip "o" pattern, which ends in Z for a UTC value.
                body = SerializedDate.Replace(body, m => "\"" + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    .AddMilliseconds(long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToString("o") + "\"");
            }
            return Send(method, url, body, headers, credentials);
        }

        public T Request<T>(string method, string url, object o, WebHeaderCollection headers = null, NetworkCredential credentials = null) where T : class
        {
            return new JavaScriptSerializer().Deserialize<T>(Request(method, url, o, headers, credentials));
        }

        public string Get(string url, WebHeaderCollection headers = null)
        {
            // A WebHeaderCollection argument binds more specifically to the headers parameter than
            // to object, so this call resolves to the overload without a body.
            return Request("GET", url, headers);
        }

        public T Get<T>(string url, WebHeaderCollection headers = null) where T : class
        {
            return Request<T>("GET", url, headers);
        }

        public string Delete(string url, WebHeaderCollection headers = null)
        {
            return Request("DELETE", url, headers);
        }

        public T Delete<T>(string url, WebHeaderCollection headers = null) where T : class
        {
            return Request<T>("DELETE", url, headers);
        }

        public string Post(string url, object o, WebHeaderCollection headers = null)
        {
            return Request("POST", url, o, headers);
        }

        public T Post<T>(string url, object o, WebHeaderCollection headers = null) where T : class
        {
            return Request<T>("POST", url, o, headers);
        }

        public string Put(string url, object o, WebHeaderCollection headers = null)
        {
            return Request("PUT", url, o, headers);
        }

        public T Put<T>(string url, object o, WebHeaderCollection headers = null) where T : class
        {
            return Request<T>("PUT", url, o, headers);
        }

        /// <summary>
        /// A non-success status throws WebException from GetResponse, as in HttpJsonRequest.
        /// </summary>
        private static string Send(string method, string url, string body, WebHeaderCollection headers, NetworkCredential credentials)
        {
            var req = WebRequest.Create(url);

            req.Method = method;
            if (headers != null)
            {
                // The caller's headers are added to those the request already has.
                req.Headers.Add(headers);
            }
            if (credentials != null)
            {
                req.Credentials = credentials;
            }
            // A content type is set and a body written only when there is one, so GET and DELETE
            // go out with neither. The using block closes the request stream before GetResponse is
            // called.
            if (body != null)
            {
                req.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var requestStream = req.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
            }

            // The reader decodes the whole response, UTF-8 by default. The usings dispose the
            // response, its stream and the reader even if reading throws.
            using (var res = req.GetResponse())
            {
                using (var stream = res.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
