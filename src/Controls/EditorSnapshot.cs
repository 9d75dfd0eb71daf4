using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// A canonical text of the editor's settings for dirty checks: two snapshots are equal exactly
    /// when the purpose and every key with its value are equal, whatever order the keys were added in.
    /// </summary>
    internal static class EditorSnapshot
    {
        /// <summary>
        /// The one shared serializer is only used under the lock in Of.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static string Of(IDictionary<string, object> app, string purpose)
        {
            SortedDictionary<string, object> sorted = new SortedDictionary<string, object>(StringComparer.Ordinal);
            if (app != null)
            {
                foreach (KeyValuePair<string, object> pair in app) sorted[pair.Key] = pair.Value;
            }
            lock (Json)
            {
                return (purpose ?? "") + "\n" + Json.Serialize(sorted);
            }
        }
    }
}
