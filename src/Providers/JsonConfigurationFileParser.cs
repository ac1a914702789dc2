/*
 * Flattens a JSON document into a case-insensitive map from colon-joined paths to string values.
 * For example, {"a":{"b":[1,true]}} becomes a:b:0 = "1" and a:b:1 = "True". Parse loads the whole
 * stream as a JObject and walks it recursively. Each property name or array index is pushed as a
 * path segment before its value is visited and popped afterwards, and every primitive value is
 * stored under the current path. Because this walk state lives in fields, an instance handles one
 * parse at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    internal sealed class JsonConfigurationFileParser
    {
        /// <summary>
        /// The comparer makes keys that differ only in case collide, so "A" and "a" count as a
        /// duplicate.
        /// </summary>
        private readonly IDictionary<string, string> _data = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Stack<string> _context = new Stack<string>();
        private string _currentPath;
        private JsonTextReader _reader;

        private static readonly string KeyDelimiter = ":";

        public IDictionary<string, string> SafeParse(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                                                 1,
                                                 FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    return Parse(file);
                }
            }
            catch (Exception)
            {
                // A missing file, invalid JSON, a non-object root or a duplicate key all give
                // null, so callers cannot tell these failures apart.
                return null;
            }
        }

        /// <summary>
        /// Parses the given JSON stream into a set of key-value pairs.
        /// </summary>
        /// <param name="input">The JSON stream.</param>
        /// <returns>The combined key-value pairs in the JSON file.</returns>
        public IDictionary<string, string> Parse(Stream input)
        {
            // The same dictionary is cleared and returned on each parse, so an earlier result
            // changes when the parser is used again. The path is cleared too, as a parse that
            // threw leaves its segments behind.
            _data.Clear();
            _context.Clear();

            // DateParseHandling.None keeps date-like text as String tokens, so such values are
            // stored exactly as written and do not reach the unsupported-token branch.
            _reader = new JsonTextReader(new StreamReader(input)) { DateParseHandling = DateParseHandling.None };

            // JObject.Load requires an object at the root, so a root array or bare value throws.
            VisitJObject(JObject.Load(_reader));

            return _data;
        }

        private void VisitJObject(JObject jObject)
        {
            foreach (var property in jObject.Properties())
            {
                EnterContext(property.Name);
                VisitProperty(property);
                ExitContext();
            }
        }

        private void VisitProperty(JProperty property)
        {
            VisitToken(property.Value);
        }

        private void VisitToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    VisitJObject(token.Value<JObject>());
                    break;
                case JTokenType.Array:
                    VisitArray(token.Value<JArray>());
                    break;
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.String:
                case JTokenType.Boolean:
                case JTokenType.Null:
                case JTokenType.Raw:
                case JTokenType.Bytes:
                    VisitPrimitive(token);
                    break;

                default:
                    throw new FormatException(
                        string.Format(
                            "Unsupported JSON token: {0} at {1}, on line #{2}, at {3}",
                            _reader.TokenType,
                            _reader.Path,
                            _reader.LineNumber,
                            _reader.LinePosition));
            }
        }

        private void VisitArray(JArray array)
        {
            for (var i = 0; i < array.Count; i++)
            {
                EnterContext(i.ToString());
                VisitToken(array[i]);
                ExitContext();
            }
        }

        private void VisitPrimitive(JToken data)
        {
            var key = _currentPath;

            // A repeated path throws instead of letting the later value win.
            if (_data.ContainsKey(key))
                throw new FormatException("Duplicate key");

            // A JSON null is stored as an empty string.
            _data[key] = ((JValue)data).ToString(CultureInfo.InvariantCulture);
        }

        private void EnterContext(string context)
        {
            _context.Push(context);
            // A stack enumerates top first, so it is reversed to put the outermost segment first;
            // for example, a stack holding "b" above "a" gives "a:b".
            _currentPath = string.Join(KeyDelimiter, _context.Reverse());
        }

        private void ExitContext()
        {
            // An empty object or array adds no key, because only primitives write entries.
            _context.Pop();
            _currentPath = string.Join(KeyDelimiter, _context.Reverse());
        }
    }
}
