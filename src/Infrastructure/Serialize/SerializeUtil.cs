using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorveNo.Infrastructure.Serialize
{
    /// <summary>
    /// JSON and collection helpers for the token provider and the controllers.
    /// </summary>
    public static class SerializeUtil
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Copies the items into a new list, keeping their order.
        /// </summary>
        public static List<T> ToList<T>(this IEnumerable<T> source)
        {
            return new List<T>(source);
        }
    }
}
