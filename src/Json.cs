/*
 * Wraps one shared serializer with raised size and nesting limits. JObj reads parsed responses and
 * returns null, 0 or false for missing or mistyped keys instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelveLia
{
    static class Json
    {
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Ser =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };

        public static string Write(object o) { return Ser.Serialize(o); }
        public static T Read<T>(string s) { return Ser.Deserialize<T>(s); }
        /// <summary>
        /// JSON whose top level is not an object parses to an empty JObj.
        /// </summary>
        public static JObj Parse(string s) { return new JObj(Ser.DeserializeObject(s) as Dictionary<string, object> ?? new Dictionary<string, object>()); }
    }

    /// Tippsicherer Zugriff auf geparste Antworten.
    class JObj
    {
        readonly Dictionary<string, object> d;
        public JObj(Dictionary<string, object> d) { this.d = d; }
        public bool Has(string k) { return d.ContainsKey(k) && d[k] != null; }
        public string Str(string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
        /// <summary>
        /// Numbers and numeric strings convert; a non-numeric string throws a FormatException.
        /// </summary>
        public long Long(string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0; }
        /// <summary>
        /// Only an actual boolean true counts; the string "true" gives false.
        /// </summary>
        public bool Bool(string k) { object v; return d.TryGetValue(k, out v) && v is bool && (bool)v; }
        public JObj Obj(string k) { object v; return d.TryGetValue(k, out v) && v is Dictionary<string, object> ? new JObj((Dictionary<string, object>)v) : null; }

        public List<JObj> Arr(string k)
        {
            var list = new List<JObj>();
            object v;
            // Strings are excluded because they are enumerable as characters; array elements that
            // are not objects are skipped.
            if (d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (var e in (System.Collections.IEnumerable)v)
                    if (e is Dictionary<string, object>) list.Add(new JObj((Dictionary<string, object>)e));
            return list;
        }
    }
}
