using System.Collections.Generic;
using System.Linq;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    public class SettingsCheckTests
    {
        static AppItem App(string name, params object[] pairs)
        {
            var raw = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) raw[(string)pairs[i]] = pairs[i + 1];
            raw["Name"] = name;
            return new AppItem { Name = name, Raw = raw };
        }

        [Fact]
        public void FindsWhatKeepsTheNextVersionFromBeingFound()
        {
            var items = new List<AppItem>
            {
                App("Pinned", "Repo", "o/p", "InstallPath", "Apps\\P", "AssetRegex", new object[] { "app-1.2.3-win64.zip" }, "ExcludeRegex", "(", "VersionRange", "6-"),
                App("NoSource", "SourceType", "WinGet", "Purpose", "VersionOnly"),
                App("Clean", "Repo", "o/c", "InstallPath", "Apps\\C", "AssetPatternMode", "Regex", "AssetRegex", "app-\\d+(\\.\\d+)+\\.zip"),
            };
            var found = SettingsCheckDialog.Inspect(items, items, null, null).Select(f => f.Name + ":" + f.Field).ToList();
            Assert.Equal(new[] { "Pinned:ExcludeRegex", "Pinned:AssetRegex", "Pinned:VersionRange", "NoSource:WinGetPackageId" }, found);
        }
    }
}
