/*
 * JSON text helpers. MergeJson overlays one JSON object onto another, and InfofileJsontoHash loads
 * a JSON object from a file beside the executable. Both log failures and return a fallback instead
 * of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using JSONAdaptor;
using JSONAdaptor.JSONParser;

namespace GalreTix.Utils
{
    class JSonUtil
    {
        public static string MergeJson(string Json1, string Json2)
        {
            // If one input is empty the other is returned verbatim, without parsing.
            if (!string.IsNullOrEmpty(Json1) && !string.IsNullOrEmpty(Json2))
            {
                try
                {
                    Hashtable json1 = JSONFormatter.Instance.ToObject(Json1) as Hashtable;
                    Hashtable json2 = JSONFormatter.Instance.ToObject(Json2) as Hashtable;

                    // When only one side parses as an object, that side is returned re-serialized;
                    // a parse exception, or neither side parsing, gives an empty string.
                    if (json1 != null && json2 != null)
                    {
                        foreach (string key in json2.Keys)
                        {
                            // Nested objects merge through HashUtil.AddtoHash; other non-null
                            // values from Json2 replace Json1's as strings, so a number 5 becomes
                            // "5".
                            if (json2[key] != null && json2[key].GetType() == typeof(Hashtable))
                            {
                                HashUtil.AddtoHash(ref json1, key, json2[key] as Hashtable);
                            }
                            else
                            {
                                // A null is added only where Json1 lacks the key. An existing key
                                // makes Add throw, the error is logged and Json1's value is kept.
                                if(json2[key]==null)
                                {
                                    try
                                    {
                                        json1.Add(key, json2[key]);
                                    }
                                    catch(Exception e)
                                    {
                                        Global.log.PrintText("Adding key in MergeJson ::" + e.ToString(), Global.NORMAL_LEVEL);
                                    }
                                }
                              
                                else
                                
                               { 
                                try
                                {
                                    json1[key] = json2[key].ToString();
                                }
                                catch (Exception e)
                                {
                                    Global.log.PrintText("Changing string in MergeJson ::" + e.ToString(), Global.NORMAL_LEVEL);
                                }
                            }
                            }
                        }
                        return JSONFormatter.Instance.ToJSON(json1);
                   }
                    else if (json1 != null)
                        return JSONFormatter.Instance.ToJSON(json1);
                    else if(json2!=null)
                        return JSONFormatter.Instance.ToJSON(json2);
                }
                catch (Exception e)
                {
                    Global.log.PrintText("Merging in MergeJson ::" +e.ToString(), Global.NORMAL_LEVEL);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(Json1))
                    return Json1;

                if (!string.IsNullOrEmpty(Json2))
                    return Json2;
            }
            return string.Empty;
        }
            

        /// <summary>
        /// Reads Global.appExecutableDirectory + infofile as UTF-16. A read or parse failure
        /// returns the empty Hashtable, and parsed JSON that is not an object makes the cast yield
        /// null, which is returned.
        /// </summary>
        public static Hashtable InfofileJsontoHash(string infofile)
        {
            string json = null;
            string infofilepath = Global.appExecutableDirectory + infofile;
            Hashtable jsonVal = new Hashtable();

            try
            {
                json = File.ReadAllText(infofilepath, Encoding.Unicode);
                if (json != null)
                {
                    try
                    {
                        jsonVal = JSONFormatter.Instance.ToObject(json) as Hashtable;
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("Reading Json File Details..... " + e.Message, Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Make info file Dictionary ..... " + e.Message, Global.NORMAL_LEVEL);
            }

            return jsonVal;
        }
    }
}
