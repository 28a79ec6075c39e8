/*
 * Reads and writes JSON by recursive descent over plain .NET objects. Parse runs a Reader cursor
 * through the text, choosing the kind of value from its first character and throwing
 * FormatException with the cursor position on any error; only whitespace may follow the value.
 * Serialize walks values by runtime type: null, string, bool, any IDictionary as an object, any
 * other IEnumerable as an array, and everything else converted to double. Parsed numbers always
 * come back as double and objects as ordinal-keyed dictionaries, which is exactly what the
 * JsonExtensions accessors test for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EvvoNia.HomeManager.Core
{
    // ============================================================
    //  JSON
    // ============================================================
    /// <summary>
    ///  JSON to and from plain objects: Dictionary&lt;string, object&gt;, List&lt;object&gt;,
    ///  string, double, bool and null. Broken text throws FormatException.
    /// </summary>
    public static class MiniJson
    {
        public static object Parse(string json)
        {
            // Null input is read as empty text, so it fails with a FormatException rather than a
            // NullReferenceException.
            var reader = new Reader(json ?? string.Empty);
            var value = reader.Value();
            // Trailing whitespace is allowed but nothing else, e.g. "1 2" reads 1, skips to
            // position 2 and throws there.
            reader.Skip();
            if (!reader.End) throw reader.Error("fim esperado");
            return value;
        }

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value)
        {
            // Order matters: string is tested before IEnumerable because strings are enumerable,
            // and IDictionary before IEnumerable because dictionaries enumerate too.
            if (value == null) sb.Append("null");
            else if (value is string s) WriteString(sb, s);
            else if (value is bool b) sb.Append(b ? "true" : "false");
            else if (value is IDictionary dict)
            {
                sb.Append('{');
                var first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys are turned into text with the invariant culture, so non-string keys are
                    // written in their string form.
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, e.Value);
                }
                sb.Append('}');
            }
            else if (value is IEnumerable list)
            {
                sb.Append('[');
                var first = true;
                foreach (var item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
            }
            else sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private sealed class Reader
        {
            private readonly string _text;
            /// <summary>
            /// The cursor is the reader's only state: every method reads from and advances it, and
            /// errors report it.
            /// </summary>
            private int _pos;

            public Reader(string text) { _text = text; }

            public bool End { get { return _pos >= _text.Length; } }

            public FormatException Error(string what)
            {
                return new FormatException("JSON inválido na posição " + _pos + ": " + what);
            }

            public void Skip()
            {
                while (!End && char.IsWhiteSpace(_text[_pos])) _pos++;
            }

            /// <summary>
            /// Anything that is not an object, array, string or literal goes to Number, which
            /// raises the error for stray characters.
            /// </summary>
            public object Value()
            {
                Skip();
                if (End) throw Error("valor esperado");
                var c = _text[_pos];
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                return Number();
            }

            private bool Word(string word)
            {
                // CompareOrdinal with a length stops at the end of the text, so a short remainder
                // such as "tr" simply does not match. No word boundary is checked, so "trueX"
                // reads true and the caller then fails on X.
                if (string.CompareOrdinal(_text, _pos, word, 0, word.Length) != 0) return false;
                _pos += word.Length;
                return true;
            }

            private void Expect(char c)
            {
                Skip();
                if (End || _text[_pos] != c) throw Error("'" + c + "' esperado");
                _pos++;
            }

            private Dictionary<string, object> Object()
            {
                // Keys are ordinal, so "Name" and "name" are distinct; a repeated key keeps its
                // last value because the indexer overwrites.
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                Expect('{');
                Skip();
                // The empty object is handled up front, so a trailing comma as in {"a":1,} still
                // fails: after a comma a quoted name is required.
                if (!End && _text[_pos] == '}') { _pos++; return o; }
                while (true)
                {
                    Skip();
                    if (End || _text[_pos] != '"') throw Error("nome esperado");
                    var key = String();
                    Expect(':');
                    o[key] = Value();
                    Skip();
                    if (!End && _text[_pos] == ',') { _pos++; continue; }
                    Expect('}');
                    return o;
                }
            }

            private List<object> Array()
            {
                var list = new List<object>();
                Expect('[');
                Skip();
                // Likewise "[]" returns at once, while "[1,]" fails because Value then meets "]"
                // and Number finds no number characters.
                if (!End && _text[_pos] == ']') { _pos++; return list; }
                while (true)
                {
                    list.Add(Value());
                    Skip();
                    if (!End && _text[_pos] == ',') { _pos++; continue; }
                    Expect(']');
                    return list;
                }
            }

            private string String()
            {
                var sb = new StringBuilder();
                // Steps over the opening quote, which every caller has already checked.
                _pos++;
                while (true)
                {
                    if (End) throw Error("texto sem fim");
                    var c = _text[_pos++];
                    if (c == '"') return sb.ToString();
                    // Raw characters, including control characters and newlines, are taken as they
                    // are.
                    if (c != '\\') { sb.Append(c); continue; }
                    if (End) throw Error("escape sem fim");
                    var e = _text[_pos++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (_pos + 4 > _text.Length || !int.TryParse(_text.Substring(_pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw Error("escape \\u inválido");
                            sb.Append((char)code);
                            _pos += 4;
                            break;
                        default: throw Error("escape inválido");
                    }
                }
            }

            private double Number()
            {
                var start = _pos;
                while (!End && "+-0123456789.eE".IndexOf(_text[_pos]) >= 0) _pos++;
                double value;
                if (start == _pos || !double.TryParse(_text.Substring(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    throw Error("valor inválido");
                return value;
            }
        }
    }

    /// <summary>Typed reads from a parsed object; a missing key or another type gives null.</summary>
    public static class JsonExtensions
    {
        public static string Str(Dictionary<string, object> o, string key)
        {
            object v;
            // Each accessor matches the exact type Parse produces, so a number read with Str gives
            // null rather than its text; a null dictionary counts as a missing key.
            return o != null && o.TryGetValue(key, out v) ? v as string : null;
        }

        public static double? Num(Dictionary<string, object> o, string key)
        {
            object v;
            // Only double counts, because Parse yields no other numeric type; a hand-built
            // dictionary holding an int reads as null here.
            return o != null && o.TryGetValue(key, out v) && v is double d ? d : (double?)null;
        }

        public static bool? Bool(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && v is bool b ? b : (bool?)null;
        }

        public static List<object> Arr(Dictionary<string, object> o, string key)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) ? v as List<object> : null;
        }

        /// <summary>The strings of an array, skipping other items; empty when the key is missing.</summary>
        public static List<string> StrList(Dictionary<string, object> o, string key)
        {
            // Non-string items, nulls included, are dropped, e.g. ["a", 1, null, "b"] gives a and
            // b; a key that holds something other than an array also gives an empty list.
            return (Arr(o, key) ?? new List<object>()).OfType<string>().ToList();
        }
    }
}
