/*
 * Reads attribute values from XML nodes with optional text substitution, and turns an XML file
 * made of Objects, Object and Property elements into a dictionary that maps one key per object to
 * a dictionary of that object's properties. ConvertPSXmlToDic logs and loads the file, passes its
 * Objects root to ParseObjects and then deletes the file. ParseObjects reads each property name
 * through GetAttributeValue. Exceptions are caught and written to Global.log instead of
 * propagating, and one raised while loading or parsing leaves the result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Collections;

namespace GalreTix
{
    /// <summary>
    /// Utility methods related to xml parsing.
    /// </summary>
    class XMLUtil
    {
        /// <summary>
        /// Receives the node and attribute info and returns the value for the corresponding data.
        /// </summary>
        /// <param name="node"><see cref="XmlNode"/>node from which the attribute value has to be retrieved!.</param>
        /// <param name="attribute">Name of the attribute for which the value has to retrieved.</param>
        public static string GetAttributeValue(XmlNode node, string attribute, Dictionary<string, string> replacePatterns = null)
        {
            string result = null;

            // A null node or an empty attribute name gives null, while a missing attribute gives
            // an empty string, so the two cases stay distinguishable.
            if (node == null || string.IsNullOrEmpty(attribute))
            {
                return result;
            }

            if (node.Attributes != null && node.Attributes[attribute] != null)
            {
                result = node.Attributes[attribute].Value;
            }
            else
            {
                result = string.Empty;
            }

            if (replacePatterns != null && !string.IsNullOrEmpty(result))
            {
                result = XMLUtil.GetReplacedValue(result, replacePatterns);
            }

            return result;
        }

        /// <summary>
        /// Pairs are applied in the dictionary's enumeration order, but each key is tested against
        /// the original value rather than the running result, so text produced by one replacement
        /// is not replaced again: "$a" with $a→$b and then $b→x yields "$b".
        /// </summary>
        internal static string GetReplacedValue(string orgValue, Dictionary<string, string> replacePatterns)
        {
            string modifiedValue = orgValue;

            if (string.IsNullOrEmpty(orgValue))
            {
                return modifiedValue;
            }

            if (replacePatterns != null && replacePatterns.Count > 0)
            {
                foreach (var pattern in replacePatterns)
                {
                    if (orgValue.Contains(pattern.Key))
                    {
                        modifiedValue = modifiedValue.Replace(pattern.Key, pattern.Value);
                    }
                }
            }

            return modifiedValue;
        }

        /// <summary>
        /// Returns null without deleting anything when the file is missing. The file is deleted
        /// only after parsing returns, so a missing Objects root still removes it, while an
        /// exception during loading leaves it in place. If the delete itself throws, the parsed
        /// result is still returned.
        /// </summary>
        internal static Dictionary<string, object> ConvertPSXmlToDic(string file, ArrayList uniqueKeys, string keyName)
        {
            Dictionary<string, object> result = null;
            try
            {
                GalreTix.Global.log.PrintText("ConvertPSXmlToDic :: file - " + file, Global.NORMAL_LEVEL);

                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    GalreTix.Global.log.PrintText("ConvertPSXmlToDic :: file not found!!! - " + file, Global.NORMAL_LEVEL);
                    return null;
                }

                GalreTix.Global.log.PrintText("ConvertPSXmlToDic :: file content - " + File.ReadAllText(file), Global.NORMAL_LEVEL);

                XmlDocument xmlDocument = new XmlDocument();
                string xmlContent = File.ReadAllText(file);
                xmlDocument.LoadXml(xmlContent);

                // On the document, this matches only a root element named Objects; any other root
                // gives ParseObjects a null node, which makes it return null.
                XmlNode objects = xmlDocument.SelectSingleNode("Objects");
                result = XMLUtil.ParseObjects(objects, uniqueKeys, keyName);
                File.Delete(file);
            }
            catch (Exception e)
            {
                GalreTix.Global.log.PrintText("ConvertPSXmlToDic :: " + e.Message, Global.NORMAL_LEVEL);
            }

            return result;
        }

        /// <summary>
        /// Builds one entry per Object: the values of properties listed in uniqueKeys, taken in
        /// document order and joined by "_", form the entry's key and are left out of its inner
        /// dictionary. With uniqueKeys Name and Id, an Object holding Name=svc, Id=7 and
        /// State=Running becomes "svc_7" mapped to {State: Running}.
        /// </summary>
        private static Dictionary<string, object> ParseObjects(XmlNode objectsNode, ArrayList uniqueKeys, string keyName)
        {
            try
            {
                //UniqueKeys and Key Name cannot be null together!!!
                if (uniqueKeys == null && string.IsNullOrEmpty(keyName))
                {
                    return null;
                }

                if (objectsNode != null)
                {
                    Dictionary<string, object> propDict = new Dictionary<string, object>();
                    XmlNodeList objectList = objectsNode.SelectNodes("Object");
                    foreach (XmlNode childNode in objectList)
                    {
                        Dictionary<string, object> rowDict = new Dictionary<string, object>();
                        XmlNodeList properties = childNode.SelectNodes("Property");
                        string rowKey = null;

                        foreach (XmlNode node in properties)
                        {
                            string propertyKey = XMLUtil.GetAttributeValue(node, "Name");

                            if (!string.IsNullOrEmpty(propertyKey))
                            {
                                XmlNodeList childProperties = node.SelectNodes("Property");
                                // A property with child Property nodes becomes an ArrayList of
                                // their inner texts and is always stored in the row, even when its
                                // name is in uniqueKeys.
                                if (childProperties.Count > 0)
                                {
                                    //case where "Property" node contains child "Property" nodes
                                    ArrayList collection = new ArrayList();
                                    foreach (XmlNode childProperty in childProperties)
                                    {
                                        collection.Add(childProperty.InnerText);
                                    }

                                    if (collection.Count > 0)
                                    {
                                        rowDict.Add(propertyKey, collection);
                                    }
                                }
                                else
                                {
                                    string propertyValue = node.InnerText;

                                    // Empty values are skipped entirely: they are neither stored
                                    // nor added to the key.
                                    if (!string.IsNullOrEmpty(propertyValue))
                                    {
                                        if (uniqueKeys != null && uniqueKeys.Contains(propertyKey))
                                        {
                                            if (string.IsNullOrEmpty(rowKey))
                                            {
                                                rowKey = propertyValue;
                                            }
                                            else
                                            {
                                                rowKey += "_" + propertyValue;
                                            }
                                        }
                                        else
                                        {
                                            // Add throws on a repeated property name within one
                                            // Object, and the catch below then makes the whole
                                            // result null.
                                            rowDict.Add(propertyKey, propertyValue);
                                        }
                                    }
                                }
                            }
                        }

                        // An Object left with no non-key properties is dropped, even if it
                        // produced a key.
                        if (rowDict.Count > 0)
                        {
                            if (!string.IsNullOrEmpty(rowKey))
                            {
                                // Two Objects with the same composite key make Add throw, which
                                // also ends in a null result.
                                propDict.Add(rowKey, rowDict);
                            }
                            else
                            {
                                // Objects without a key share the single keyName slot, so each one
                                // overwrites the previous; a null keyName throws here and yields
                                // null.
                                propDict[keyName] = rowDict;
                            }
                        }
                    }
                    return propDict;
                }
            }
            catch (Exception e)
            {
                GalreTix.Global.log.PrintText("ParseObjects :: " + e.Message, Global.NORMAL_LEVEL);
            }

            return null;
        }
    }
}
