// Stand-in for the maker's JSONAdaptor library (not available): hands the work on to Newtonsoft.Json.
// Objects come back as Hashtable, arrays as ArrayList, an integral number that fits an int as Int32,
// any other number as Double.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JSONAdaptor
{
    public class JSONFormatter
    {
        public static readonly JSONFormatter Instance = new JSONFormatter();

        public object ToObject(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                return Convert(JToken.Load(reader));
            }
        }

        public string ToJSON(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        private static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    Hashtable hash = new Hashtable();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        hash[property.Name] = Convert(property.Value);
                    }
                    return hash;
                case JTokenType.Array:
                    ArrayList list = new ArrayList();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(Convert(item));
                    }
                    return list;
                case JTokenType.Integer:
                    object number = ((JValue)token).Value;
                    if (number is long l && l >= int.MinValue && l <= int.MaxValue)
                    {
                        return (int)l;
                    }
                    return System.Convert.ToDouble(number);
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}

namespace JSONAdaptor.JSONParser
{
    public static class SimpleJSON
    {
        public static Dictionary<string, object> ConvertHashTableToDictionary(Hashtable hash)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            foreach (DictionaryEntry entry in hash)
            {
                dictionary[entry.Key.ToString()] = entry.Value;
            }
            return dictionary;
        }
    }
}
