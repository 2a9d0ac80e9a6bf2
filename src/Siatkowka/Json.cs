/*
 * Converts between JSON text and a tree of plain objects. Parse reads the text with
 * System.Text.Json and From copies each element into dictionaries, lists, doubles, strings, bools
 * and null. Write walks any object graph by runtime type into compact JSON. The readers pick typed
 * values out of a parsed tree and fall back to null, false or a default when the shape is wrong,
 * so callers need no casts or key checks. Every parsed number comes back as double, whatever type
 * was written.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Siatkowka
{
    /// <summary>Mały JSON gry: obiekt = Dictionary&lt;string, object&gt;, tablica = List&lt;object&gt;,
    /// liczba = double, do tego string, bool i null.</summary>
    public static class Json
    {
        // Throws JsonException on text that is not JSON.
        public static object Parse(string s)
        {
            // From copies everything out before the using block disposes the document, so no
            // JsonElement outlives it.
            using (var doc = JsonDocument.Parse(s)) return From(doc.RootElement);
        }

        static object From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    // With duplicate keys the last value wins, because the indexer overwrites.
                    foreach (var p in e.EnumerateObject()) d[p.Name] = From(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new List<object>();
                    foreach (var x in e.EnumerateArray()) l.Add(From(x));
                    return l;
                case JsonValueKind.String: return e.GetString();
                // Every number becomes double, so integers above 2^53 lose precision.
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // JSON null, and any other kind, becomes C# null.
                default: return null;
            }
        }

        public static string Write(object o)
        {
            var sb = new StringBuilder();
            Write(sb, o);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object o)
        {
            // Case order matters. string and IDictionary are both IEnumerable, so they must be
            // matched before the array case. Numeric types not listed, such as short or decimal,
            // reach default and are written as quoted strings.
            switch (o)
            {
                case null: sb.Append("null"); break;
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                // JSON has no NaN or Infinity; like JSON.stringify they are written as null.
                case double v: sb.Append(double.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : "null"); break;
                case float v: sb.Append(float.IsFinite(v) ? v.ToString("R", CultureInfo.InvariantCulture) : "null"); break;
                case int v: sb.Append(v.ToString(CultureInfo.InvariantCulture)); break;
                case long v: sb.Append(v.ToString(CultureInfo.InvariantCulture)); break;
                case IDictionary d:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry kv in d)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // Keys are written through ToString, so a non-string key becomes its text
                        // form.
                        Quote(sb, kv.Key.ToString());
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                case IEnumerable a:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (object x in a)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Write(sb, x);
                    }
                    sb.Append(']');
                    break;
                default: Quote(sb, o.ToString()); break;
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        // The readers below take any object (often a list element) and give null, false or def
        // when it is not a JSON object or the key is missing.
        static object Get(object o, string k)
        {
            // Only Dictionary<string, object>, the type Parse produces, is read. Other
            // dictionaries and a null key give null.
            return o is Dictionary<string, object> d && k != null && d.TryGetValue(k, out object v) ? v : null;
        }

        /// <summary>
        /// A key present with a JSON null value counts as missing.
        /// </summary>
        public static bool Has(object o, string k) { return Get(o, k) != null; }
        public static string Str(object o, string k) { return Get(o, k) as string; }
        /// <summary>
        /// Only a real true gives true. The string "true" or the number 1 give false.
        /// </summary>
        public static bool Bool(object o, string k) { return Get(o, k) is bool b && b; }
        public static Dictionary<string, object> Obj(object o, string k) { return Get(o, k) as Dictionary<string, object>; }
        public static List<object> Arr(object o, string k) { return Get(o, k) as List<object>; }

        public static double Num(object o, string k, double def = 0)
        {
            object v = Get(o, k);
            // A double is returned as is, int, long and float are converted, and anything else
            // gives def. For example, {"x":"3"} read with Num(o, "x", 5) gives 5.
            return v is double d ? d : v is int or long or float ? System.Convert.ToDouble(v, CultureInfo.InvariantCulture) : def;
        }
    }
}
