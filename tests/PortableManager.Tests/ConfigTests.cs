/*
 * Tests for ConfigRepository reading settings and apps, ConfigJson round-trips and errors, and
 * RegistrationRemoval rewriting a config file. Each test instance gets its own temporary root with
 * a runtime folder holding config.json, and Dispose deletes that root.
 */
using System;
using System.IO;
using System.Linq;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    public class ConfigTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-config-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;

        public ConfigTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            _config = Path.Combine(_root, "runtime", "config.json");
        }

        /// <summary>
        /// A cleanup failure is ignored so it cannot fail a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        // The engine's layout: what ConfigJson.Write produces.
        private static string Layout(params string[] apps)
        {
            string list = apps.Length == 0 ? "[]" : "[\r\n" + string.Join(",\r\n", apps.Select(a => "    {\r\n      \"Name\": \"" + a + "\",\r\n      \"Size\": 1.50\r\n    }")) + "\r\n  ]";
            return "{\r\n  \"SchemaVersion\": 4,\r\n  \"Settings\": {\r\n    \"GitHubToken\": \"\",\r\n    \"Note\": \"\\u00e9 \\\"q\\\" \\/\"\r\n  },\r\n  \"Apps\": " + list + "\r\n}";
        }

        [Fact]
        public void RepositoryReadsSettingsAndAppsWithDefaultsAndRefusesADamagedFile()
        {
            // The file starts with a byte-order mark and uses the key "theme", while the lookup
            // below asks for "Theme". The column widths mix in a string, which is dropped to give
            // [100, 200].
            File.WriteAllText(_config, "\uFEFF{\"Settings\":{\"theme\":\"Dark\",\"ManagerWindowWidth\":1200,\"ManagerWindowMaximized\":true,"
                + "\"ManagerGridColumnWidths\":[100,\"x\",200]},\"Apps\":[{\"Name\":\"Alpha\"},{\"Name\":\"Beta\",\"Purpose\":\"VersionOnly\"}]}");
            var repository = new ConfigRepository(_config);
            repository.Load();
            Assert.Equal("Dark", repository.GetSettingString("Theme", "Normal"));
            Assert.Equal("Backups", repository.GetSettingString("BackupDir", "Backups"));
            Assert.Equal(1200, repository.GetSettingInt("ManagerWindowWidth", 1480));
            Assert.Equal(900, repository.GetSettingInt("ManagerWindowHeight", 900));
            Assert.True(repository.GetSettingBool("ManagerWindowMaximized", false));
            Assert.Equal(new[] { 100, 200 }, repository.GetSettingIntArray("ManagerGridColumnWidths"));
            Assert.Empty(repository.GetSettingIntArray("Missing"));

            var store = new AppLibraryStore(repository);
            store.Reload(true);
            Assert.Equal(new[] { "Alpha", "Beta" }, store.Items.Select(i => i.Name).ToArray());
            // Index is the app's position in the Apps array.
            Assert.Equal(1, store.Items[1].Index);

            // A trailing comma and a missing closing brace: Load and Refresh both throw with the
            // file name in the message, and AppCount still shows the two apps loaded earlier.
            File.WriteAllText(_config, "{\"Settings\":{},\"Apps\":[{\"Name\":\"Alpha\"},]");
            var error = Assert.Throws<InvalidOperationException>(() => repository.Load());
            Assert.Contains("config.json", error.Message);
            Assert.Throws<InvalidOperationException>(() => repository.Refresh());
            Assert.Equal(2, repository.AppCount);
            // Settings as an array instead of an object is refused too.
            File.WriteAllText(_config, "{\"Settings\":[],\"Apps\":[]}");
            Assert.Throws<InvalidOperationException>(() => repository.Load());
        }

        [Fact]
        public void JsonTreeRoundTripsTheEngineLayoutAndRefusesRepeatedKeys()
        {
            string text = Layout("A", "B");
            Assert.Equal(text, ConfigJson.Write(ConfigJson.Parse(text)));
            // The shipped config is found by walking five levels up from the test assembly's
            // folder into src/runtime.
            string shipped = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(ConfigTests).Assembly.Location), "../../../../../src/runtime/config.json"));
            Assert.Equal(shipped, ConfigJson.Write(ConfigJson.Parse(shipped)));

            // Another layout is normalized, keeping member order and scalar text.
            var compact = (JsonObjectNode)ConfigJson.Parse(" {\"b\":[1e5,-0,true,null],\"a\":{\"x\":\"\\u0041\"}} ");
            Assert.Equal(new[] { "b", "a" }, compact.Members.Select(m => m.Key).ToArray());
            var x = (JsonScalar)((JsonObjectNode)compact.Get("a")).Get("x");
            Assert.True(x.IsString);
            Assert.Equal("A", x.StringValue);
            Assert.Equal("\"\\u0041\"", x.Raw);
            string written = ConfigJson.Write(compact);
            Assert.Equal("{\r\n  \"b\": [\r\n    1e5,\r\n    -0,\r\n    true,\r\n    null\r\n  ],\r\n  \"a\": {\r\n    \"x\": \"\\u0041\"\r\n  }\r\n}", written);
            // Same compares scalar text, so the reparsed output matches the original tree.
            Assert.True(ConfigJson.Same(ConfigJson.Parse(written), compact));

            Assert.StartsWith("같은 키", Assert.Throws<ConfigJsonException>(() => ConfigJson.Parse("{\"a\":1,\"a\":2}")).Message);
            // In order: a trailing comma, a leading zero, a raw tab inside a string, content after
            // the root value, and 300 brackets that are never closed.
            foreach (string bad in new[] { "{\"a\":1,}", "[01]", "{\"a\":\"\t\"}", "[1] 2", new string('[', 300) })
            {
                Assert.Throws<ConfigJsonException>(() => ConfigJson.Parse(bad));
            }
        }

        [Fact]
        public void RemovalDeletesTheNamedRowsKeepingEveryOtherByteAndRefusesChangedNames()
        {
            File.WriteAllText(_config, Layout("A", "B", "C"));
            // The indexes are given out of order with names that differ in case and spacing; the
            // removal succeeds and reports the stored names in the order requested.
            RegistrationRemovalResult done = RegistrationRemoval.TryRemove(_config, new[] { 2, 0 }, new[] { " c ", "a" });
            Assert.True(done.Outcome == RegistrationRemovalOutcome.Done, done.Note + done.Message);
            Assert.Equal("engine layout", done.Note);
            Assert.Equal(new[] { "C", "A" }, done.RemovedNames);
            Assert.Equal(Layout("B"), File.ReadAllText(_config));
            // The previous content is kept beside the file with a .bak suffix.
            Assert.Equal(Layout("A", "B", "C"), File.ReadAllText(_config + ".bak"));

            // Index 0 now holds B, so the name A no longer matches, the removal is refused and the
            // file is left as it was.
            RegistrationRemovalResult refused = RegistrationRemoval.TryRemove(_config, new[] { 0 }, new[] { "A" });
            Assert.Equal(RegistrationRemovalOutcome.Refused, refused.Outcome);
            Assert.Equal(Layout("B"), File.ReadAllText(_config));
        }
    }
}
