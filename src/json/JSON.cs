/*
 * Converts JSON text to plain .NET values by walking a JsonDocument recursively, and converts
 * values back to text with JsonSerializer. parse copies every value out before the document is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace com.gallavik.csbox.json
{
    /// <summary>
    /// parse gives Dictionary&lt;String,Object&gt; for objects, List&lt;Object&gt; for arrays, and
    /// for numbers an int where it fits, else a long, else a double.
    /// </summary>
    class JSON
    {
        public static Object parse(String json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return toObject(doc.RootElement);
            }
        }

        /// <summary>
        /// Serialize&lt;Object&gt; writes by the value's runtime type, so a
        /// Dictionary&lt;String,Object&gt; becomes a JSON object and its null values become JSON
        /// null.
        /// </summary>
        public static String stringify(Object o)
        {
            return JsonSerializer.Serialize(o);
        }

        private static Object toObject(JsonElement e)
        {
            switch (e.ValueKind)
            {
            case JsonValueKind.Object:
                var dic = new Dictionary<String, Object>();
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    // A repeated property name keeps its last value, since the indexer overwrites:
                    // {"a":1,"a":2} gives a = 2.
                    dic[p.Name] = toObject(p.Value);
                }
                return dic;
            case JsonValueKind.Array:
                var list = new List<Object>();
                foreach (JsonElement item in e.EnumerateArray())
                {
                    list.Add(toObject(item));
                }
                return list;
            case JsonValueKind.String:
                return e.GetString();
            case JsonValueKind.Number:
                int i;
                long l;
                // The narrowest type is tried first: 5 gives int 5, 5000000000 overflows int and
                // gives a long, and 1.5 fits neither and gives a double.
                if (e.TryGetInt32(out i))
                {
                    return i;
                }
                if (e.TryGetInt64(out l))
                {
                    return l;
                }
                return e.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // JSON null, and any other kind, becomes null.
            default:
                return null;
            }
        }
    }
}
