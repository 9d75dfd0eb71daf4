/*
 * Parses JSON text into a tree of object, array and scalar nodes that keeps member order and each
 * scalar's source text, writes such a tree back in one fixed indented layout, and compares two
 * trees. Parsing is recursive descent over one string with a shared position passed by ref:
 * ParseValue skips whitespace, looks at one character and hands off to ParseObject, ParseArray,
 * ParseString or ParseNumber. Each of these leaves the position just past what it consumed.
 * Scalars keep Raw and members keep RawKey, so Write emits the same tokens that were read, and
 * only the whitespace between tokens is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// A JSON value read by ConfigJson. Unlike JavaScriptSerializer's result, the tree keeps the
    /// member order and the literal text of every scalar.
    /// </summary>
    internal abstract class JsonNode
    {
    }

    internal sealed class JsonObjectNode : JsonNode
    {
        /// <summary>
        /// Filled by ParseObject in file order; the list itself is handed out, so callers edit the
        /// tree in place.
        /// </summary>
        private readonly List<JsonMember> _members = new List<JsonMember>();

        /// <summary>
        /// In file order.
        /// </summary>
        public List<JsonMember> Members { get { return _members; } }

        /// <summary>
        /// The value of the member whose name equals key exactly, or null.
        /// </summary>
        public JsonNode Get(string key)
        {
            // A linear scan that returns the first match; Parse refuses repeated names, so a
            // parsed object holds at most one.
            foreach (JsonMember member in _members)
            {
                // Ordinal and case-sensitive, so Get("Theme") does not find a member named
                // "theme".
                if (string.Equals(member.Key, key, StringComparison.Ordinal))
                {
                    return member.Value;
                }
            }
            return null;
        }
    }

    internal sealed class JsonArrayNode : JsonNode
    {
        private readonly List<JsonNode> _items = new List<JsonNode>();

        /// <summary>
        /// The live list, in file order, which callers may change directly.
        /// </summary>
        public List<JsonNode> Items { get { return _items; } }
    }

    /// <summary>
    /// A string, number, true, false or null. Raw is the token as written, quotes and escapes
    /// included, so numbers are compared by their text.
    /// </summary>
    internal sealed class JsonScalar : JsonNode
    {
        public JsonScalar(string raw, bool isString, string stringValue)
        {
            Raw = raw;
            IsString = isString;
            StringValue = stringValue;
        }

        public string Raw { get; private set; }

        /// <summary>
        /// False for numbers, true, false and null, which all leave StringValue null.
        /// </summary>
        public bool IsString { get; private set; }

        /// <summary>
        /// The decoded text of a string; null for any other scalar.
        /// </summary>
        public string StringValue { get; private set; }
    }

    internal sealed class JsonMember
    {
        /// <summary>
        /// The decoded name.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The name token as written, quotes included. Write uses it when it is set.
        /// </summary>
        public string RawKey { get; set; }

        public JsonNode Value { get; set; }
    }

    internal sealed class ConfigJsonException : Exception
    {
        public ConfigJsonException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads and writes JSON keeping member order and scalar text. Write produces the engine's
    /// layout (two-space indent, CRLF, "key": value, [] and {} for empty containers, no final
    /// newline), so a file in that layout is reproduced byte for byte.
    /// </summary>
    internal static class ConfigJson
    {
        /// <summary>
        /// Strict JSON (RFC 8259) with one leading U+FEFF allowed. Throws ConfigJsonException;
        /// a repeated name in one object gives a message starting with "같은 키".
        /// </summary>
        public static JsonNode Parse(string json)
        {
            // A null input raises the parser's own exception type, so callers catch one kind of
            // error.
            if (json == null) { throw new ConfigJsonException("JSON 내용이 없습니다."); }
            // A byte-order mark is skipped only as the very first character; one anywhere else is
            // a parse error.
            int pos = json.Length > 0 && json[0] == '\uFEFF' ? 1 : 0;
            JsonNode node = ParseValue(json, ref pos);
            // After the root value only whitespace may follow: "[1] 2" fails at position 4.
            SkipSpace(json, ref pos);
            if (pos < json.Length) { throw Error(json, pos, "값 뒤에 다른 내용이 있습니다"); }
            return node;
        }

        public static string Write(JsonNode node)
        {
            StringBuilder sb = new StringBuilder();
            WriteNode(sb, node, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Same shape, same names in the same order and the same scalar text.
        /// </summary>
        public static bool Same(JsonNode left, JsonNode right)
        {
            JsonObjectNode leftObject = left as JsonObjectNode;
            if (leftObject != null)
            {
                JsonObjectNode rightObject = right as JsonObjectNode;
                if (rightObject == null || rightObject.Members.Count != leftObject.Members.Count) { return false; }
                for (int i = 0; i < leftObject.Members.Count; i++)
                {
                    if (!string.Equals(leftObject.Members[i].Key, rightObject.Members[i].Key, StringComparison.Ordinal)
                        || !Same(leftObject.Members[i].Value, rightObject.Members[i].Value)) { return false; }
                }
                return true;
            }
            JsonArrayNode leftArray = left as JsonArrayNode;
            if (leftArray != null)
            {
                JsonArrayNode rightArray = right as JsonArrayNode;
                if (rightArray == null || rightArray.Items.Count != leftArray.Items.Count) { return false; }
                for (int i = 0; i < leftArray.Items.Count; i++)
                {
                    if (!Same(leftArray.Items[i], rightArray.Items[i])) { return false; }
                }
                return true;
            }
            JsonScalar leftScalar = left as JsonScalar;
            JsonScalar rightScalar = right as JsonScalar;
            // Two scalars match only when both are scalars with identical text; a container
            // against a scalar is false.
            return leftScalar != null && rightScalar != null && string.Equals(leftScalar.Raw, rightScalar.Raw, StringComparison.Ordinal);
        }

        private static void WriteNode(StringBuilder sb, JsonNode node, int depth)
        {
            JsonObjectNode obj = node as JsonObjectNode;
            if (obj != null)
            {
                // Empty containers stay on one line; otherwise each entry starts a new line
                // indented two spaces per level.
                if (obj.Members.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                for (int i = 0; i < obj.Members.Count; i++)
                {
                    JsonMember member = obj.Members[i];
                    // For {"a":1} at depth 0 this produces "{", CRLF, two spaces, "a": 1, CRLF,
                    // "}", and there is no trailing newline.
                    sb.Append(i == 0 ? "\r\n" : ",\r\n").Append(' ', (depth + 1) * 2);
                    // A member built in code without RawKey is quoted fresh; a parsed one keeps
                    // its original escapes.
                    sb.Append(member.RawKey ?? Quote(member.Key)).Append(": ");
                    WriteNode(sb, member.Value, depth + 1);
                }
                sb.Append("\r\n").Append(' ', depth * 2).Append('}');
                return;
            }
            JsonArrayNode array = node as JsonArrayNode;
            if (array != null)
            {
                if (array.Items.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < array.Items.Count; i++)
                {
                    sb.Append(i == 0 ? "\r\n" : ",\r\n").Append(' ', (depth + 1) * 2);
                    WriteNode(sb, array.Items[i], depth + 1);
                }
                sb.Append("\r\n").Append(' ', depth * 2).Append(']');
                return;
            }
            JsonScalar scalar = node as JsonScalar;
            // A null node is written as the literal null.
            sb.Append(scalar == null ? "null" : scalar.Raw);
        }

        private static string Quote(string text)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in text ?? "")
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c < 0x20) { sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                else { sb.Append(c); }
            }
            return sb.Append('"').ToString();
        }

        private static ConfigJsonException Error(string json, int pos, string what)
        {
            // The position is a zero-based character index into the input, and a leading
            // byte-order mark counts toward it.
            return new ConfigJsonException("JSON 형식이 올바르지 않습니다(" + what + ", 위치 " + pos + ").");
        }

        private static void SkipSpace(string json, ref int pos)
        {
            // Only the four JSON whitespace characters are skipped, so other Unicode spaces stop
            // parsing with an error.
            while (pos < json.Length && (json[pos] == ' ' || json[pos] == '\t' || json[pos] == '\n' || json[pos] == '\r')) { pos++; }
        }

        private static JsonNode ParseValue(string json, ref int pos)
        {
            SkipSpace(json, ref pos);
            if (pos >= json.Length) { throw Error(json, pos, "값이 없습니다"); }
            char c = json[pos];
            if (c == '{') { return ParseObject(json, ref pos); }
            if (c == '[') { return ParseArray(json, ref pos); }
            if (c == '"')
            {
                int start = pos;
                string value = ParseString(json, ref pos);
                // The slice from the opening quote to the position after the closing one is the
                // raw token.
                return new JsonScalar(json.Substring(start, pos - start), true, value);
            }
            foreach (string word in new[] { "true", "false", "null" })
            {
                // The comparison covers at most the remaining characters, so "tru" at the end of
                // the input fails here and ParseNumber reports it as an unknown value.
                if (string.CompareOrdinal(json, pos, word, 0, word.Length) == 0)
                {
                    pos += word.Length;
                    return new JsonScalar(word, false, null);
                }
            }
            return ParseNumber(json, ref pos);
        }

        private static JsonObjectNode ParseObject(string json, ref int pos)
        {
            JsonObjectNode obj = new JsonObjectNode();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Steps past the opening brace.
            pos++;
            SkipSpace(json, ref pos);
            if (pos < json.Length && json[pos] == '}') { pos++; return obj; }
            while (true)
            {
                SkipSpace(json, ref pos);
                // This check also rejects a trailing comma: "{\"a\":1,}" loops back here and finds
                // '}' instead of a name.
                if (pos >= json.Length || json[pos] != '"') { throw Error(json, pos, "이름이 와야 합니다"); }
                int start = pos;
                string key = ParseString(json, ref pos);
                // The repeat is detected before the colon is checked, and this message carries no
                // position.
                if (!seen.Add(key)) { throw new ConfigJsonException("같은 키가 두 번 있습니다: " + key); }
                string rawKey = json.Substring(start, pos - start);
                SkipSpace(json, ref pos);
                if (pos >= json.Length || json[pos] != ':') { throw Error(json, pos, "':'가 와야 합니다"); }
                pos++;
                JsonNode value = ParseValue(json, ref pos);
                obj.Members.Add(new JsonMember { Key = key, RawKey = rawKey, Value = value });
                SkipSpace(json, ref pos);
                // A comma continues the loop and a closing brace ends it; anything else, including
                // the end of input, is an error.
                if (pos < json.Length && json[pos] == ',') { pos++; continue; }
                if (pos < json.Length && json[pos] == '}') { pos++; return obj; }
                throw Error(json, pos, "',' 또는 '}'가 와야 합니다");
            }
        }

        private static JsonArrayNode ParseArray(string json, ref int pos)
        {
            JsonArrayNode array = new JsonArrayNode();
            pos++;
            SkipSpace(json, ref pos);
            // A trailing comma in an array reaches ParseValue at ']', which falls through to
            // ParseNumber and fails as an unknown value.
            if (pos < json.Length && json[pos] == ']') { pos++; return array; }
            while (true)
            {
                array.Items.Add(ParseValue(json, ref pos));
                SkipSpace(json, ref pos);
                if (pos < json.Length && json[pos] == ',') { pos++; continue; }
                if (pos < json.Length && json[pos] == ']') { pos++; return array; }
                throw Error(json, pos, "',' 또는 ']'가 와야 합니다");
            }
        }

        /// <summary>
        /// Starts on the opening quote and ends past the closing one.
        /// </summary>
        private static string ParseString(string json, ref int pos)
        {
            StringBuilder sb = new StringBuilder();
            // Steps past the opening quote; the caller guarantees it is there.
            pos++;
            while (pos < json.Length)
            {
                // The position advances before the checks, so error positions use pos - 1 to point
                // at the offending character.
                char c = json[pos++];
                if (c == '"') { return sb.ToString(); }
                // A raw control character such as a literal tab must be escaped; this is what
                // rejects a tab written inside quotes.
                if (c < 0x20) { throw Error(json, pos - 1, "문자열 안에 제어 문자가 있습니다"); }
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the loop and is reported as an
                // unterminated string.
                if (pos >= json.Length) { break; }
                char e = json[pos++];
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
                        // Exactly four hex digits are read and parsed as hex, giving 0 to 0xFFFF,
                        // which always fits a char. A surrogate pair arrives as two escapes, each
                        // appended on its own.
                        if (pos + 4 > json.Length || !int.TryParse(json.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            throw Error(json, pos, "\\u 뒤에 16진수 네 자리가 와야 합니다");
                        }
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    // Reports the position of the unknown escape letter itself.
                    default: throw Error(json, pos - 1, "알 수 없는 이스케이프입니다");
                }
            }
            throw Error(json, pos, "문자열이 닫히지 않았습니다");
        }

        /// <summary>
        /// -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
        /// </summary>
        private static JsonScalar ParseNumber(string json, ref int pos)
        {
            int start = pos;
            // Only a minus sign is allowed, so "+1" and ".5" fail below as unknown values.
            if (pos < json.Length && json[pos] == '-') { pos++; }
            // A leading zero consumes one digit only: in "[01]" this returns "0", and ParseArray
            // then fails on the '1'.
            if (pos < json.Length && json[pos] == '0') { pos++; }
            else if (!SkipDigits(json, ref pos)) { throw Error(json, start, "알 수 없는 값입니다"); }
            if (pos < json.Length && json[pos] == '.')
            {
                pos++;
                // "1." with no digits after the dot is refused.
                if (!SkipDigits(json, ref pos)) { throw Error(json, pos, "소수점 뒤에 숫자가 와야 합니다"); }
            }
            if (pos < json.Length && (json[pos] == 'e' || json[pos] == 'E'))
            {
                pos++;
                // The exponent sign is optional, but at least one digit must follow, so "1e" and
                // "1e+" fail.
                if (pos < json.Length && (json[pos] == '+' || json[pos] == '-')) { pos++; }
                if (!SkipDigits(json, ref pos)) { throw Error(json, pos, "지수에 숫자가 와야 합니다"); }
            }
            // The text is kept unnormalised: 1.50 stays "1.50" and 1e5 stays "1e5".
            return new JsonScalar(json.Substring(start, pos - start), false, null);
        }

        private static bool SkipDigits(string json, ref int pos)
        {
            int start = pos;
            while (pos < json.Length && json[pos] >= '0' && json[pos] <= '9') { pos++; }
            // True when at least one digit was consumed.
            return pos > start;
        }
    }
}
