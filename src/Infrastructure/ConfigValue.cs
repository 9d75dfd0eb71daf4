/*
 * Reads a value as text through EngineData.String, falling back to an empty string.
 */
using System.Collections.Generic;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    internal static class ConfigValue
    {
        public static string String(IDictionary<string, object> data, string key) { return EngineData.String(data, key, ""); }
    }
}
