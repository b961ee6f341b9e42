/*
 * Sends a GET request to a URL, reads the whole response body as text, and deserializes it as JSON
 * into T with JavaScriptSerializer. The response, stream and reader are disposed on the way out,
 * including when an exception is thrown.
 */
using System.Net;
using System.IO;
using System.Web.Script.Serialization;

namespace EVVEVAN.Common.Data.Serialization
{
    public class HttpJsonRequest
    {
        public static T ReadObject<T>(string url) where T : class
        {
            var req = WebRequest.Create(url);

            req.Method = "GET";
            req.ContentType = "application/x-www-form-urlencoded";

            using (var res = req.GetResponse())
            {
                using (var stream = res.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var str = reader.ReadToEnd();

                        var ser = new JavaScriptSerializer();
                        return ser.Deserialize<T>(str);
                    }
                }
            }
        }
    }
}
