// Stand-in for DynamicJson (Codeplex.Data.DynamicJson), which no registry serves: only what Rjson.cs
// calls through dynamic. The JSON text is parsed by Newtonsoft.Json. See ../../README.md.
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Codeplex.Data
{
    public class DynamicJson : DynamicObject, IEnumerable
    {
        readonly JToken _token;

        DynamicJson(JToken token)
        {
            _token = token;
        }

        public static dynamic Parse(string json)
        {
            var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return new DynamicJson(JToken.ReadFrom(reader));
        }

        public bool IsArray { get { return _token is JArray; } }

        public bool IsDefined(string name)
        {
            return _token is JObject o && o.Property(name) != null;
        }

        public bool IsDefined(int index)
        {
            return _token is JArray a && index >= 0 && index < a.Count;
        }

        // Numbers come back as double, JSON null as null, objects and arrays as DynamicJson.
        static object Value(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                case JTokenType.Array:
                    return new DynamicJson(token);
                case JTokenType.Integer:
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Null:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>
        /// Only index access is overridden here. Member access such as json.name, which Codeplex's
        /// DynamicJson supports, throws a RuntimeBinderException with this stub.
        /// </summary>
        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = null;
            if (indexes[0] is int index && IsDefined(index))
            {
                result = Value(_token[index]);
                return true;
            }
            if (indexes[0] is string name && IsDefined(name))
            {
                result = Value(_token[name]);
                return true;
            }
            return false;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _token is JObject o ? o.Properties().Select(p => p.Name) : Enumerable.Empty<string>();
        }

        public IEnumerator GetEnumerator()
        {
            if (_token is JObject o)
            {
                return o.Properties().Select(p => new KeyValuePair<string, object>(p.Name, Value(p.Value))).GetEnumerator();
            }
            return _token.Children().Select(Value).GetEnumerator();
        }

        public override string ToString()
        {
            return _token.ToString(Formatting.None);
        }
    }
}
