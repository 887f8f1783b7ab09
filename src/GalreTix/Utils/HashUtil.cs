/*
 * Merges values into a Hashtable under a key, creating the table when the caller passes null.
 */
using JSONAdaptor.JSONParser;
using System.Collections;
using System.Collections.Generic;
namespace GalreTix.Utils
{
    class HashUtil
    {
        /// <summary>
        /// Merges value's entries into a copy of the existing entry for key, overwriting plain
        /// values, and stores the result as a Dictionary&lt;string, object&gt;. The existing entry
        /// may be a Dictionary from an earlier merge, which the IDictionary copy accepts.
        /// </summary>
        public static void AddtoHash(ref Hashtable HashTables, string key, Hashtable value)
        {
            if (HashTables == null)
                HashTables = new Hashtable();

            if (value == null)
                value = new Hashtable();

            if (HashTables.ContainsKey(key))
            {
                Hashtable preValue = new Hashtable(HashTables[key] as IDictionary);

                foreach (string  str in value.Keys)
                {
                    if (preValue.ContainsKey(str))
                    {
                        // A nested Hashtable is recursed into only when the existing entry already
                        // has that key; otherwise it is added as it stands.
                        if (value[str].GetType() == typeof(Hashtable))
                        {
                            // Recursively adding sub-Hash
                            AddtoHash(ref preValue, str, value[str] as Hashtable);
                        }
                        else
                        {
                            preValue[str] = value[str];
                        }
                    }
                    else
                    {
                        preValue.Add(str, value[str]);
                    }
                }
                HashTables[key] = SimpleJSON.ConvertHashTableToDictionary(preValue);
            }
            else
            {
                Dictionary<string, object> aMap = SimpleJSON.ConvertHashTableToDictionary(value);
                HashTables.Add(key, aMap);
            }
        }


        /// <summary>
        /// Appends value's items to a copy of the existing list; for a new key the passed list
        /// itself is stored.
        /// </summary>
        public static void AddtoHash(ref Hashtable HashTables, string key, ArrayList value)
        {
            if (HashTables == null)
                HashTables = new Hashtable();

            if (value == null)
                value = new ArrayList();

            if (HashTables.ContainsKey(key))
            {
                ArrayList values = new ArrayList(HashTables[key] as ArrayList);

                foreach (object o in value)
                    values.Add(o);

                HashTables[key] = values;
            }
            else
                HashTables.Add(key, value);
        }
    }
}
