using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>
    /// Loose JSON for the ACME and DNS provider APIs: objects become Dictionary&lt;string,object&gt;,
    /// arrays List&lt;object&gt;, numbers long or double.
    /// </summary>
    public static class AcmeJson
    {
        /// <summary>The parsed document, or null when the text is not valid JSON.</summary>
        public static object TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                    return Convert(doc.RootElement);
            }
            catch (JsonException) { return null; }
        }

        static object Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var o = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) o[p.Name] = Convert(p.Value);
                    return o;
                case JsonValueKind.Array:
                    return e.EnumerateArray().Select(Convert).ToList();
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    return e.TryGetInt64(out long l) ? (object)l : e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        public static Dictionary<string, object> Obj(object o) => o as Dictionary<string, object>;

        public static object Get(object o, string name)
            => Obj(o) != null && Obj(o).TryGetValue(name, out object v) ? v : null;

        /// <summary>A string member; numbers and booleans are given as text, objects and arrays as null.</summary>
        public static string Str(object o, string name)
        {
            var v = Get(o, name);
            if (v is string s) return s;
            if (v is bool b) return b ? "true" : "false";
            return v is long || v is double ? System.Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        public static bool Bool(object o, string name) => Get(o, name) is bool b && b;

        /// <summary>The array, or an empty list when the value is missing or not an array.</summary>
        public static List<object> Arr(object o) => o as List<object> ?? new List<object>();

        public static string Serialize(object o) => JsonSerializer.Serialize(o);
    }

    public static class Base64Url
    {
        public static string Encode(byte[] data) => OAuth.OAuthTokenProvider.Base64Url(data);
    }
}
