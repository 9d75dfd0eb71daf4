/*
 * Defines the request, response, progress and interaction objects passed between the app and the
 * engine, each carrying loosely typed dictionaries. EngineData reads typed values out of those
 * dictionaries. Each reader returns its fallback, or null, when the dictionary is null, the key is
 * missing, the value is null, or the value cannot be converted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PortableManager.App.Engine
{
    public sealed class EngineRequest
    {
        public string Action { get; set; }
        public Dictionary<string, object> Data { get; set; }

        public EngineRequest()
        {
            // Keys compare with OrdinalIgnoreCase, so "AppId" and "appid" name the same entry, and
            // adding both throws.
            Data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public sealed class EngineResponse
    {
        public bool Success { get; set; }
        public string Action { get; set; }
        public string Message { get; set; }
        public Dictionary<string, object> Data { get; set; }

        public EngineResponse()
        {
            Data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public sealed class EngineProgress
    {
        public string Status { get; set; }
        public string Detail { get; set; }
        public int Percent { get; set; }
        public bool CommitInProgress { get; set; }
        public bool CancelRequested { get; set; }
        public long Files { get; set; }
        public long FilesTotal { get; set; }
        public long Bytes { get; set; }
        public long BytesTotal { get; set; }
        // The phase or just-finished unit of work the engine reports alongside its free-text status.
        public string Kind { get; set; }
        // The item the engine says this progress is about, reported by the phases that have one (a
        // download, a transfer, a launch).
        public IDictionary<string, object> Item { get; set; }

        public EngineProgress()
        {
            // -1 means the engine did not report this count, which keeps it apart from a real
            // zero.
            Files = -1;
            FilesTotal = -1;
            Bytes = -1;
            BytesTotal = -1;
        }
    }

    public sealed class EngineInteraction
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Kind { get; set; }
        public IDictionary<string, object> Data { get; set; }
        public string Answer { get; set; }
    }

    internal static class EngineData
    {
        /// <summary>
        /// These overloads read a missing value as an empty string or false.
        /// </summary>
        public static string String(IDictionary<string, object> data, string key) { return String(data, key, ""); }

        public static bool Boolean(IDictionary<string, object> data, string key) { return Boolean(data, key, false); }

        public static string String(IDictionary<string, object> data, string key, string fallback)
        {
            if (data == null)
                return fallback;
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
                return fallback;
            return Convert.ToString(value);
        }

        public static bool Boolean(IDictionary<string, object> data, string key, bool fallback)
        {
            if (data == null)
                return fallback;
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
                return fallback;
            // A real bool is returned as is. Any other value is parsed from its text, so "True"
            // and "false" work, while "1" or "yes" return the fallback.
            if (value is bool)
                return (bool)value;
            bool parsed;
            return bool.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        public static int Int32(IDictionary<string, object> data, string key, int fallback)
        {
            if (data == null)
                return fallback;
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
                return fallback;
            int parsed;
            // The value is formatted and parsed with the current culture. A value of 3.5 becomes
            // "3.5", which fails to parse, so the fallback is returned instead of a truncated 3. A
            // number beyond the int range also returns the fallback.
            return int.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        public static long Int64(IDictionary<string, object> data, string key, long fallback)
        {
            if (data == null)
                return fallback;
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
                return fallback;
            long parsed;
            // Unlike Int32, both the formatting and the parsing use the invariant culture, so a
            // number's text does not change with the user's locale.
            return long.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed) ? parsed : fallback;
        }

        public static System.Collections.IList List(IDictionary<string, object> data, string key)
        {
            if (data == null)
                return null;
            object value;
            if (!data.TryGetValue(key, out value))
                return null;
            // A value of any other type returns null, the same as a missing key. A string is not
            // an IList, so text such as "a,b" does not count as a list.
            return value as System.Collections.IList;
        }

        public static IDictionary<string, object> Dictionary(IDictionary<string, object> data, string key)
        {
            if (data == null)
                return null;
            object value;
            if (!data.TryGetValue(key, out value) || value == null)
                return null;
            // Only values that implement IDictionary<string, object> come back. A Hashtable or a
            // dictionary with other key or value types returns null.
            return value as IDictionary<string, object>;
        }
    }
}
