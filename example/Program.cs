/*
 * Reads a JSON object from the URL given on the command line twice through a TPLCache keyed by
 * that URL, counting how often the loader really ran, then fetches the same URL again without the
 * cache through RESTClient. A WebException from those requests is recorded in the static
 * ExceptionCache instead of ending the run, so the program still goes on to create a random Order
 * with Generator and print every recorded exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using EVVEVAN.Common.Data.Cache;
using EVVEVAN.Common.Data.DataGenerator;
using EVVEVAN.Common.Data.RESTClient;
using EVVEVAN.Common.Data.Serialization;

namespace Example
{
    public class Order
    {
        public string Customer { get; set; }
        public int Quantity { get; set; }
        public DateTime Placed { get; set; }
        public bool Shipped { get; set; }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument is accepted; any other count prints usage and exits with code
            // 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe URL");
                return 2;
            }
            var url = args[0];
            var cache = new TPLCache<Dictionary<string, object>>(60);
            var loads = 0;
            try
            {
                for (var i = 1; i <= 2; i++)
                {
                    // Both iterations use the same key, so, as the cache tests expect, the second
                    // read is served from the cache and loads should print 1.
                    var value = cache.GetStaleOrWait(() =>
                    {
                        loads++;
                        return HttpJsonRequest.ReadObject<Dictionary<string, object>>(url);
                    }, url);
                    Console.WriteLine("cached read " + i + ": " + new JavaScriptSerializer().Serialize(value));
                }
                Console.WriteLine("loads: " + loads);
                // This request bypasses the cache and always goes to the server.
                Console.WriteLine("RESTClient.Get: " + new RESTClient().Get(url));
            }
            catch (WebException ex)
            {
                // The entry recorded here is printed by the loop at the end.
                ExceptionCache.AddException(ex.Message, "reading " + url, "Program.Main", "Main");
            }

            var order = new Generator().Create<Order>();
            Console.WriteLine("generated order: " + order.Customer + ", quantity " + order.Quantity + ", placed " +
                              order.Placed.ToString("yyyy-MM-dd HH:mm") + ", shipped " + order.Shipped);

            foreach (var entry in ExceptionCache.GetAll())
            {
                Console.WriteLine("exception: " + entry.ErrorMessage + " (" + entry.CustomMessage + ", " + entry.Occurrences + " time(s))");
            }
            return 0;
        }
    }
}
