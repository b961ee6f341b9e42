/*
 * Counts repeated error reports in an in-process memory cache. Each distinct combination of
 * message, location, method and custom text gets one entry whose count rises with each report.
 * Every entry expires at the next 16:00 local time, so GetAll returns what has been gathered since
 * the last cutoff.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;

#endregion

namespace EVVEVAN.Common.Data.Cache
{
    public class ExceptionCache
    {
        private static readonly ObjectCache Cache = new MemoryCache("ExceptionMemoryCache");

        /// <summary>
        /// At 15:30 this gives 16:00 today, and at 17:00 it gives 16:00 tomorrow, so all entries
        /// share one daily cutoff.
        /// </summary>
        private static DateTime CacheDate()
        {
            var dateTime = DateTime.Now;
            return dateTime.Hour < 16 ? new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 16, 0, 0, 0) : new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 16, 0, 0, 0).AddDays(1);
        }

        // One report at a time, so that the read, remove and add below don't lose a count.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddException(string errorMessage, string customMessage, string tryCatchLocation, string methodName)
        {
            // The key is the hash of the four texts concatenated, written as an invariant-culture
            // string.
            var valueHashCode = (errorMessage + tryCatchLocation + methodName + customMessage).GetHashCode().ToString(CultureInfo.InvariantCulture);
            var exceptionCacheDto = (ExceptionCacheDto)Cache[valueHashCode];
            if (exceptionCacheDto != null)
            {
                // The entry is replaced rather than edited. The new one carries the old count plus
                // one and the latest time, and its expiry is recomputed to the same cutoff.
                Cache.Remove(valueHashCode);
                var occurrences = exceptionCacheDto.Occurrences + 1;
                var valueCacheDto = new ExceptionCacheDto { ErrorMessage = errorMessage, LatestDateTime = DateTime.Now, LatestFormatedDateTime = DateTime.Now.ToString("HH:mm dd. MMM. yyyy"), CustomMessage = customMessage, TryCatchLocation = tryCatchLocation, MethodName = methodName, Occurrences = occurrences };
                Cache.Add(valueHashCode, valueCacheDto, CacheDate());
            }
            else
            {
                var valueCacheDto = new ExceptionCacheDto { ErrorMessage = errorMessage, LatestDateTime = DateTime.Now, LatestFormatedDateTime = DateTime.Now.ToString("HH:mm dd. MMM. yyyy"), CustomMessage = customMessage, TryCatchLocation = tryCatchLocation, MethodName = methodName, Occurrences = 1 };
                Cache.Add(valueHashCode, valueCacheDto, CacheDate());
            }
        }

        public static List<ExceptionCacheDto> GetAll()
        {
            var list = new List<ExceptionCacheDto>();
            var cachedExceptions = Cache.ToList();
            if (cachedExceptions.Any())
                list.AddRange(cachedExceptions.Select(valuePair => (ExceptionCacheDto)valuePair.Value));
            return list;
        }
    }

    /// <summary>
    /// Describes one tracked error: its texts, the number of reports, and the time of the latest
    /// report, both as a value and preformatted for display.
    /// </summary>
    public class ExceptionCacheDto
    {
        public DateTime LatestDateTime { get; set; }
        public string LatestFormatedDateTime { get; set; }
        public string ErrorMessage { get; set; }
        public string CustomMessage { get; set; }
        public string TryCatchLocation { get; set; }
        public string MethodName { get; set; }
        public int Occurrences { get; set; }
    }
}
