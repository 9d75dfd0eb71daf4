using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    // The start, close and settings actions, run through the embedded engine as the program runs them.
    public class EngineStartSettingsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-startsettings-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;
        // The token variable this config names (GitHubTokenEnv), so the test's token reaches only its own engine.
        private readonly string _tokenVariable = "PM_TEST_TOKEN_" + Guid.NewGuid().ToString("N");

        public EngineStartSettingsTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            _config = Path.Combine(_root, "runtime", "config.json");
            File.WriteAllText(_config, "{\"SchemaVersion\":4,\"Settings\":{\"Theme\":\"Normal\",\"ManagerGridColumnWidths\":[120,300],"
                + "\"GitHubTokenEnv\":\"" + _tokenVariable + "\",\"Extra\":\"kept\"},\"Apps\":[]}");
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void StartupRecoveryAnswersTheDevLockAndStopsAtAnUnknownRecord()
        {
            EngineResponse start = Run("startupRecovery");
            Assert.True(start.Success, start.Message);
            IDictionary<string, object> capability = EngineData.Dictionary(start.Data, "UpdateCapability");
            Assert.False(EngineData.Boolean(capability, "AllowRealUpdates", true));
            Assert.Contains("ALLOW_REAL_UPDATES.flag", EngineData.String(capability, "LockReason", ""));
            Assert.Empty(EngineData.List(start.Data, "DirectRepairApps"));
            Assert.Equal(Path.Combine(_root, "logs"), EngineData.String(start.Data, "LogDir", ""));
            Assert.True(start.Data.ContainsKey("LogDirSetting"));

            File.WriteAllText(Path.Combine(_root, "runtime", "ALLOW_REAL_UPDATES.flag"), "");
            Assert.True(EngineData.Boolean(Run("updateCapability").Data, "AllowRealUpdates", false));

            string journal = Path.Combine(_root, ".updater-transactions");
            Directory.CreateDirectory(journal);
            File.WriteAllText(Path.Combine(journal, "unknown-1.json"), "{}");
            EngineResponse stopped = Run("startupRecovery");
            Assert.False(stopped.Success);
            Assert.Contains("unknown-1.json", stopped.Message);
        }

        [Fact]
        public void ClosingSavesTheClampedWindowAndHelpFontSize()
        {
            var state = new Dictionary<string, object> {
                { "ManagerWindowWidth", 500 }, { "ManagerWindowHeight", 700 }, { "ManagerWindowX", -1 }, { "ManagerWindowY", 99999 },
                { "ManagerWindowDpi", 144 }, { "ManagerWindowMaximized", true }, { "ManagerGridColumnWidths", new int[0] } };
            Assert.True(Run("saveUiState", "State", state).Success);
            Assert.True(Run("saveHelpFontSize", "Tenths", 200).Success);
            ConfigRepository config = Config();
            Assert.Equal(980, config.GetSettingInt("ManagerWindowWidth", 0));
            Assert.Equal(-1, config.GetSettingInt("ManagerWindowX", 0));
            Assert.Equal(32767, config.GetSettingInt("ManagerWindowY", 0));
            Assert.True(config.GetSettingBool("ManagerWindowMaximized", false));
            // An empty width list is "not known": the stored widths stay.
            Assert.Equal(new[] { 120, 300 }, config.GetSettingIntArray("ManagerGridColumnWidths"));
            Assert.Equal(1, config.GetSettingInt("CSharpUiStateVersion", 0));
            Assert.Equal(160, config.GetSettingInt("HelpTextFontSizeTenths", 0));
        }

        [Fact]
        public void SaveSettingsStoresThePageValuesAndRefusesABadOneWhole()
        {
            Dictionary<string, object> settings = PageSettings("");
            EngineResponse saved = Run("saveSettings", "Settings", settings);
            Assert.True(saved.Success, saved.Message);
            Assert.Equal("Dark", EngineData.String(saved.Data, "Theme", ""));
            ConfigRepository config = Config();
            Assert.Equal("TC_New", config.GetSettingString("FolderOpenMethod", ""));
            Assert.Equal(@"Tools\7z.exe", config.GetSettingString("7ZipPath", ""));
            Assert.Equal(1, config.GetSettingInt("MakeVersionFolder", 0));
            Assert.Equal("kept", config.GetSettingString("Extra", ""));

            settings["InstallApplyMode"] = "Fastest";
            settings["DefaultAppDir"] = "Other";
            EngineResponse refused = Run("saveSettings", "Settings", settings);
            Assert.False(refused.Success);
            Assert.Contains("설치 반영 방식", refused.Message);
            Assert.Equal("Programs", Config().GetSettingString("DefaultAppDir", ""));
        }

        [Fact]
        public void PortableTokenIsSavedShownAndDeletedButNeverWrittenToTheRequest()
        {
            string token = "ghp_test" + Guid.NewGuid().ToString("N");
            // The engine script copies its request file before the real bridge handles it.
            string spy = Path.Combine(_root, "spy.ps1");
            File.WriteAllText(spy, "param([string]$RequestFile,[string]$ProjectRoot,[string]$ControlDirectory='')\n"
                + "Copy-Item -LiteralPath $RequestFile -Destination (Join-Path $ProjectRoot 'request.copy')\n"
                + "& '" + EmbeddedEngine.Prepare().BridgePath + "' -RequestFile $RequestFile -ProjectRoot $ProjectRoot -ControlDirectory $ControlDirectory\n",
                new UTF8Encoding(true));
            Dictionary<string, object> settings = PageSettings(token);
            settings["GitHubTokenStorage"] = "Portable";
            EngineResponse saved = Execute(new ProcessPowerShellEngine(spy, _root), "saveSettings", "Settings", settings);
            Assert.True(saved.Success, saved.Message);
            Assert.True(EngineData.Boolean(saved.Data, "TokenChanged", false));
            Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(_root, "request.copy")));
            Assert.DoesNotContain(token, File.ReadAllText(_config));

            EngineResponse status = Run("settingsStatus");
            Assert.True(EngineData.Boolean(status.Data, "StoredTokenReadable", false));
            Assert.Equal("Portable", EngineData.String(status.Data, "TokenSource", ""));
            string file = Path.Combine(_root, Config().GetSettingString("GitHubTokenFile", "").Replace('\\', Path.DirectorySeparatorChar));
            Assert.Equal(token, File.ReadAllText(file));

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // No Windows protection here: moving the token there is refused and nothing changes.
                settings = PageSettings("");
                settings["GitHubTokenStorage"] = "Windows";
                EngineResponse refused = Run("saveSettings", "Settings", settings);
                Assert.False(refused.Success);
                Assert.Contains("포터블 저장", refused.Message);
                Assert.True(File.Exists(file));
            }

            EngineResponse cleared = Run("clearStoredToken");
            Assert.True(cleared.Success, cleared.Message);
            Assert.False(EngineData.Boolean(cleared.Data, "StoredTokenPresent", true));
            Assert.False(File.Exists(file));
            Assert.Equal("Portable", Config().GetSettingString("GitHubTokenStorage", ""));
        }

        [Fact]
        public void OpenLogFolderMakesTheConfiguredFolder()
        {
            File.WriteAllText(_config, File.ReadAllText(_config).Replace("\"Extra\"", "\"LogDir\":\"diag\",\"Extra\""));
            EngineResponse response = Run("openLogFolder");
            Assert.True(response.Success, response.Message);
            Assert.Equal("diag", EngineData.String(response.Data, "LogDirSetting", ""));
            Assert.True(Directory.Exists(Path.Combine(_root, "diag")));
        }

        [Fact]
        public void GitHubAuthCheckReportsAGoodTokenAndARefusedOne()
        {
            Assert.StartsWith("http://", UpstreamServer.BaseUrl);
            try
            {
                Environment.SetEnvironmentVariable(_tokenVariable, "ghp_stubToken0123456789abcdefABCDEF0123");
                EngineResponse good = Run("githubAuthCheck");
                Assert.True(good.Success, good.Message);
                Assert.Equal("Authenticated", EngineData.String(good.Data, "Status", ""));
                Assert.Equal("stub-user", EngineData.String(good.Data, "Login", ""));
                Assert.Equal(5000L, EngineData.Int64(good.Data, "Limit", -1L));
                Assert.Equal("Environment", EngineData.String(good.Data, "Source", ""));

                Environment.SetEnvironmentVariable(_tokenVariable, "ghp_revoked");
                EngineResponse refused = Run("githubAuthCheck");
                Assert.Equal("AuthFailed", EngineData.String(refused.Data, "Status", ""));
                Assert.Equal(401, EngineData.Int32(refused.Data, "HttpStatus", 0));
            }
            finally
            {
                Environment.SetEnvironmentVariable(_tokenVariable, null);
            }
        }

        private static Dictionary<string, object> PageSettings(string token)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
                { "DefaultAppDir", "Programs" }, { "MainDbPath", "" }, { "7ZipPath", @"Tools\7z.exe" }, { "BandizipPath", "" },
                { "InnounpPath", "" }, { "LessmsiPath", @"Unpack\lessmsi\lessmsi.exe" }, { "FolderOpenMethod", "TC_New" },
                { "TotalCommanderPath", "" }, { "Theme", "Dark" }, { "InstallApplyMode", "Safe" }, { "MakeVersionFolder", 1 },
                { "NewProgramCleanInstall", 0 }, { "CompletionSound", 1 }, { "CompletionSoundMinCount", 0 }, { "GitHubToken", token } };
        }

        private ConfigRepository Config()
        {
            var config = new ConfigRepository(_config);
            config.Load();
            return config;
        }

        private EngineResponse Run(string action, string key = null, object value = null)
        {
            return Execute(EmbeddedEngine.CreateEngine(_root), action, key, value);
        }

        private static EngineResponse Execute(IUpdaterEngine engine, string action, string key, object value)
        {
            var request = new EngineRequest { Action = action };
            if (key != null) request.Data[key] = value;
            return engine.ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
