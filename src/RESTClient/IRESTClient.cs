/*
 * Declares a REST client contract. Request takes an HTTP method name and URL, with or without a
 * body object o. Get, Delete, Post and Put are shortcuts for it. Each call has a string-returning
 * form and a generic form limited to reference types.
 */
using System.Net;

namespace EVVEVAN.Common.Data.RESTClient
{
    public interface IRESTClient
    {
        /// <summary>
        /// headers and credentials default to null so callers can omit them; the shortcut methods
        /// take no credentials at all.
        /// </summary>
        string Request(string method, string url, WebHeaderCollection headers = null, NetworkCredential credentials = null);
        T Request<T>(string method, string url, WebHeaderCollection headers = null, NetworkCredential credentials = null) where T : class;
        string Request(string method, string url, object o, WebHeaderCollection headers = null, NetworkCredential credentials = null);
        T Request<T>(string method, string url, object o, WebHeaderCollection headers = null, NetworkCredential credentials = null) where T : class;
        string Get(string url, WebHeaderCollection headers = null);
        T Get<T>(string url, WebHeaderCollection headers = null) where T : class;
        string Delete(string url, WebHeaderCollection headers = null);
        T Delete<T>(string url, WebHeaderCollection headers = null) where T : class;
        string Post(string url, object o, WebHeaderCollection headers = null);
        T Post<T>(string url, object o, WebHeaderCollection headers = null) where T : class;
        string Put(string url, object o, WebHeaderCollection headers = null);
        T Put<T>(string url, object o, WebHeaderCollection headers = null) where T : class;
        bool UseISODates { get; set; }
    }
}
