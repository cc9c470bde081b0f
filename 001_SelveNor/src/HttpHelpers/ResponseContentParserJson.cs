/*
 * Wraps a JSON response body as a string-keyed dictionary and answers path lookups, error lists
 * and sub-node queries against it. The public constructor parses the text once through ParseValue.
 * Text that does not look like a JSON object or array, or that Json.NET rejects with a reader or
 * serialization error, leaves the parser empty instead of throwing. GetData walks slash-separated
 * paths and converts nested JObject values as it goes. SelectNodes reuses that walk and wraps each
 * object it finds in a new parser through the private dictionary constructor.
 */
using SelveNor.Settings.ValueProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// Format is specific to Json API
    /// </summary>
    public class ResponseContentParserJson : IResponseContentParser, SelveNor.Settings.IResponseContentConverter
    {
        /// <summary>
        /// The detectors only check that the trimmed text starts and ends with the matching
        /// bracket; Singleline lets the dot span line breaks in multi-line JSON.
        /// </summary>
        private static Regex JsonArrayDetector = new Regex(@"^\s*\[.*\]\s*$", RegexOptions.Singleline);
        private static Regex JsonObjectDetector = new Regex(@"^\s*\{.*\}\s*$", RegexOptions.Singleline);

        /// <summary>
        /// Null when the content was empty or could not be parsed; IsEmpty reports this, and also
        /// reports an object with no keys.
        /// </summary>
        private readonly Dictionary<string, object> _value;

        private static Dictionary<string, object> ParseValue(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    if (JsonArrayDetector.IsMatch(value))
                    {
                        // An array of objects is merged into one dictionary, and keys from later
                        // elements are added only when absent, so the first occurrence wins:
                        // [{"a":1},{"a":2,"b":3}] becomes {"a":1,"b":3}. An empty array gives
                        // null.
                        var dicts = JsonConvert.DeserializeObject<Dictionary<string, object>[]>(value);
                        if (dicts.Length == 0)
                        {
                            return null;
                        }
                        Dictionary<string, object> first = dicts[0];
                        for (int i = 1; i < dicts.Length; i++)
                        {
                            Dictionary<string, object> second = dicts[i];
                            foreach (string k in second.Keys)
                            {
                                if (!first.ContainsKey(k))
                                {
                                    first.Add(k, second[k]);
                                }
                            }
                        }
                        return first;
                    }
                    else if (JsonObjectDetector.IsMatch(value))
                    {
                        return JsonConvert.DeserializeObject<Dictionary<string, object>>(value);
                    }
                }
                catch (JsonSerializationException)
                {
                }
                catch (JsonReaderException)
                {
                    // This should not happen either, but better handle errors gracefully
                }
            }
            return null;
        }

        public ResponseContentParserJson(string value) : this(ParseValue(value))
        {
        }

        /// <summary>
        /// Used by ParseJsonObject to wrap an already parsed sub-object without turning it back
        /// into text.
        /// </summary>
        private ResponseContentParserJson(Dictionary<string, object> value)
        {
            _value = value;
        }

        public SelveNor.Settings.ISharedSettingsValueProvider GetSettingsProvider()
        {
            return new ResponseDictionarySettingsProvider(_value);
        }

        public bool IsEmpty
        {
            get
            {
                return _value == null || _value.Count == 0;
            }
        }

        public static string JsonSerialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JsonDeserialize<T>(string response)
        {
            return JsonConvert.DeserializeObject<T>(response);
        }

        public string GetData(string path)
        {
            var value = GetDataInner(path);
            if (value != null)
            {
                return value.ToString();
            }
            return null;
        }

        private object GetDataInner(string path)
        {
            // blah/result => blah -> result
            var pathParts = path.Split('/');

            // Walks the path one segment per dictionary level, and the path must not be null. A
            // first segment missing from the top level is skipped, so with content
            // {"result":{"id":5}} both "result/id" and "data/result/id" give 5, while any later
            // missing segment gives null. If a value along the way is not an object, the walk
            // stops and returns that value even when segments remain.
            Dictionary<string, object> dict = _value;
            object result = null;
            for (int i = 0; dict != null && i < pathParts.Length; i++)
            {
                var key = pathParts[i];
                if (!dict.ContainsKey(key))
                {
                    if (i == 0)
                    {
                        continue;
                    }
                    return null;
                }
                result = dict[key];
                // Json.NET deserializes nested objects as JObject and not as dictionaries, so they
                // are converted here before the next segment is looked up.
                dict = result as Dictionary<string,object>;
                if (dict == null)
                {
                    // This branch is part of the Newtonsoft.Json handling
                    JObject jo1 = result as JObject;
                    if (jo1 != null)
                    {
                        dict = jo1.ToObject<Dictionary<string, object>>();
                    }
                }
            }
            return result;
        }

        private IEnumerable<string> CollectStringValuesByKey(string key)
        {
            // Looks only at the top level. A string value is yielded as is, an enumerable value
            // such as a JSON array yields the text of each element except blank ones, and any
            // other value yields nothing.
            if (_value != null && _value.ContainsKey(key))
            {
                object value = _value[key];
                string s = value as string;
                if (s != null)
                {
                    yield return s;
                }
                else
                {
                    var errorsArray = value as System.Collections.IEnumerable;
                    if (errorsArray != null)
                    {
                        foreach (var v in errorsArray)
                        {
                            string vS = v.ToString();
                            if (!string.IsNullOrWhiteSpace(vS))
                            {
                                yield return vS;
                            }
                        }
                    }
                }
            }
        }

        public string[] ReadErrors()
        {
            // Combines the "errors" and "error" keys, trims each entry and drops blanks and
            // duplicates in first-seen order, so {"errors":["x "],"error":" x"} gives ["x"].
            // Returns null instead of an empty array when nothing is found.
            var list = new List<string>();
            // Yes, we are still sometimes handling two difrerent names
            foreach (var value in CollectStringValuesByKey("errors").Union(CollectStringValuesByKey("error")))
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    string tValue = value.Trim();
                    if (!list.Contains(tValue))
                    {
                        list.Add(tValue);
                    }
                }
            }
            return list.Count == 0 ? null : list.ToArray();
        }

        /// <summary>
        /// Wraps a value in a new parser when it is a dictionary or a JObject. Any other value,
        /// including null, gives null, and SelectNodes uses that to tell objects apart from
        /// collections.
        /// </summary>
        private static IResponseContentParser ParseJsonObject(object data)
        {
            // This fits with dynamic objects when Json.Net is used
            Dictionary<string, object> dict = data as Dictionary<string, object>;
            if (dict == null)
            {
                JObject jo1 = data as JObject;
                if (jo1 != null)
                {
                    dict = jo1.ToObject<Dictionary<string, object>>();
                }
            }
            if (dict != null)
            {
                   return new ResponseContentParserJson(dict);
            }
            return null;
        }

        public IEnumerable<IResponseContentParser> SelectNodes(string collectionFieldPath, string elementName)
        {
            // ignore elementName because it is not relevant for Json

            var parserResults = GetDataInner(collectionFieldPath);
            // A path that leads to an object yields that one object. Otherwise an enumerable value
            // such as a JSON array yields one parser per object element, while non-object
            // elements, missing paths and plain values yield nothing. Results are produced lazily
            // as the caller enumerates them.
            var parser = ParseJsonObject(parserResults);
            if (parser != null)
            {
                yield return parser;
            }
            else
            {
                var collections = parserResults as System.Collections.IEnumerable;
                if (collections != null)
                {
                    foreach (var result in collections)
                    {
                        parser = ParseJsonObject(result);
                        if (parser != null)
                        {
                            yield return parser;
                        }
                    }
                }
            }
        }
    }
}
