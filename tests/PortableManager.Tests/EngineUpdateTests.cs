using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    // Installing and updating the managed list, downloading the installer list and recovering interrupted
    // updates, through the embedded engine and the stand-in server (stubs/upstream.py), as the Programs page,
    // the start window and the scheduled run call them.
    public class EngineUpdateTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-update-" + Guid.NewGuid().ToString("N"));
        private const string QuickView = "{'Name':'QuickView','Repo':'alphasoft/quickview','AssetRegex':'QuickView-*-win64.zip','InstallPath':'Apps/QuickView','CurrentVersion':'2.4.0','DeleteItems':['readme.txt']}";
        private const string Notely = "{'Name':'Notely','Repo':'betaworks/notely','AssetRegex':'*_x64.7z','InstallPath':'Apps/Notely','CurrentVersion':'1.0.0','MoveDirUp':true,'PreserveItems':['notely.ini']}";

        public EngineUpdateTests()
        {
            Assert.StartsWith("http://127.0.0.1:", UpstreamServer.BaseUrl);
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            File.WriteAllText(Path.Combine(_root, "runtime", "ALLOW_REAL_UPDATES.flag"), "");
            Put("Apps/QuickView/QuickView.exe", "old");
            Put("Apps/Notely/Notely.exe", "old");
            Put("Apps/Notely/notely.ini", "user=1");
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void UpdatesZip7zTopFolderAndKeptItemsThenFindsThemCurrentAndForceReinstalls()
        {
            Config("Direct", QuickView, Notely, "{'Name':'SevenPix','SourceType':'SourceForge','SourceForgeProject':'sevenpix','SourceForgeFolderVersionRegex':'(?<version>[0-9.]+)',"
                + "'SourceForgeFileRegex':'SevenPix-.*-win64\\\\.zip','InstallPath':'Apps/SevenPix','MoveDirUp':true,'CreateFolders':['profile'],'ExpectedFiles':['SevenPix.exe']}");
            string[] names = { "QuickView", "Notely", "SevenPix" };
            EngineResponse response = Update(new[] { 0, 1, 2 }, names, false);
            UpdateBatchResult result = UpdateBatchResult.FromResponse(response, names, false);
            Assert.True(response.Success, response.Message);
            Assert.Equal("업데이트 완료", result.Title);
            // The batch runs in name order; a program without a version is a new install.
            Assert.Equal(new[] { "Notely", "QuickView", "SevenPix" }, result.Items.Select(i => i.Name).ToArray());
            Assert.Equal(new[] { "1.1.0", "2.5.0", "3.2" }, result.Items.Select(i => i.ResultVersion).ToArray());
            Assert.Equal(new[] { UpdateItemCategory.Updated, UpdateItemCategory.Updated, UpdateItemCategory.NewInstall }, result.Items.Select(i => i.Category).ToArray());
            Assert.NotEqual("old", Read("Apps/QuickView/QuickView.exe"));
            Assert.False(File.Exists(Path.Combine(_root, "Apps/QuickView/readme.txt")));
            Assert.NotEqual("old", Read("Apps/Notely/Notely.exe"));
            Assert.Equal("user=1", Read("Apps/Notely/notely.ini"));
            Assert.True(File.Exists(Path.Combine(_root, "Apps/SevenPix/SevenPix.exe")));
            Assert.True(Directory.Exists(Path.Combine(_root, "Apps/SevenPix/profile")));
            Assert.False(Directory.Exists(Path.Combine(_root, ".updater-transactions")));

            // The list reads the engine's statement against the record it wrote; a check finds all current.
            AppLibraryStore store = Store();
            foreach (UpdateItemResult item in result.Items.Where(i => i.Category == UpdateItemCategory.Updated))
                Assert.Equal(PostUpdateOutcome.Applied, store.ApplyPostUpdate(item.Id, item.PostCheck, 1));
            new VersionCheckService(EmbeddedEngine.CreateEngine(_root), store).RunAsync(store.Items, true).GetAwaiter().GetResult();
            Assert.All(store.Items, row => Assert.Equal("최신", row.CheckStatus));

            string transaction = Store().Items[0].RecordKey;
            result = UpdateBatchResult.FromResponse(Update(new[] { 0, 1 }, new[] { "QuickView", "Notely" }, false), names, false);
            Assert.All(result.Items, item => Assert.Equal(UpdateItemCategory.UpToDate, item.Category));
            result = UpdateBatchResult.FromResponse(Update(new[] { 0 }, new[] { "QuickView" }, true), new[] { "QuickView" }, true);
            Assert.Equal("2.5.0", result.Items.Single().ResultVersion);
            Assert.Equal(UpdateItemCategory.Updated, result.Items.Single().Category);
            Assert.NotEqual(transaction, Store().Items[0].RecordKey);
        }

        [Fact]
        public void ScheduledRunUpdatesBothProgramsAndAnswersABrokenSourceWithErrors()
        {
            // As RunScheduledUpdate sends it: the active managed rows, every question answered no.
            Config("Direct", QuickView, Notely, "{'Name':'Vault','Repo':'closedorg/vault','AssetRegex':'*.zip','InstallPath':'Apps/Vault'}");
            EngineResponse clean = Update(new[] { 0, 1 }, new[] { "QuickView", "Notely" }, false);
            Assert.True(clean.Success, clean.Message);
            Assert.False(EngineData.Boolean(clean.Data, "ErrorsOccurred", true));
            Assert.Equal(new[] { "Updated", "Updated" }, EngineData.List(clean.Data, "Summary").Cast<IDictionary<string, object>>().Select(r => EngineData.String(r, "Status")).ToArray());
            EngineResponse broken = Update(new[] { 0, 1, 2 }, new[] { "QuickView", "Notely", "Vault" }, false);
            Assert.True(broken.Success, broken.Message);
            Assert.True(EngineData.Boolean(broken.Data, "ErrorsOccurred", false));
            Assert.False(EngineData.Boolean(broken.Data, "TransactionRecoveryRequired", true));
            Assert.Contains("HTTP 403", UpdateBatchResult.FromResponse(broken, new[] { "Vault" }, false).Items.Single(i => i.Name == "Vault").Detail);
        }

        [Fact]
        public void CancelStopsADownloadAndWaitsForAnApplyToFinish()
        {
            Config("Direct", QuickView, Notely, "{'Name':'SlowPad','Repo':'slowworks/slowpad','AssetRegex':'*.zip','InstallPath':'Apps/SlowPad','CurrentVersion':'1.0.0'}");
            Put("Apps/SlowPad/SlowPad.exe", "old");
            string config = File.ReadAllText(ConfigPath);
            EngineResponse response = Update(new[] { 2 }, new[] { "SlowPad" }, false, p => p.Status == "내려받는 중");
            UpdateBatchResult result = UpdateBatchResult.FromResponse(response, new[] { "SlowPad" }, false);
            Assert.Equal(UpdateTerminalState.Cancelled, result.State);
            Assert.Equal(UpdateItemCategory.NotRun, result.Items.Single().Category);
            Assert.Equal("old", Read("Apps/SlowPad/SlowPad.exe"));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "runtime", "work")));

            // Notely comes first; its apply finishes, QuickView is not started.
            response = Update(new[] { 0, 1 }, new[] { "QuickView", "Notely" }, false, p => p.CommitInProgress);
            result = UpdateBatchResult.FromResponse(response, new[] { "QuickView", "Notely" }, false);
            Assert.Equal(UpdateTerminalState.Cancelled, result.State);
            Assert.Equal(UpdateItemCategory.Updated, result.Items.Single(i => i.Name == "Notely").Category);
            Assert.Equal(UpdateItemCategory.NotRun, result.Items.Single(i => i.Name == "QuickView").Category);
            Assert.Equal("1.1.0", Store().Items[1].CurrentVersion);
            Assert.Equal("old", Read("Apps/QuickView/QuickView.exe"));
        }

        [Fact]
        public void DownloadsTheInstallerListUnderFreeNamesWithoutRunningThem()
        {
            Config("Direct", "{'Name':'QV Setup','Purpose':'Installer','Repo':'alphasoft/quickview','AssetRegex':'QuickView-*-setup.exe'}",
                "{'Name':'Pix Setup','Purpose':'Installer','SourceType':'SourceForge','SourceForgeProject':'sevenpix','SourceForgeFolderVersionRegex':'(?<version>[0-9.]+)',"
                + "'SourceForgeFileRegex':'SevenPix-.*-setup\\\\.exe','DownloadFolder':'Setups'}");
            var items = new Dictionary<int, IDictionary<string, object>>();
            for (int run = 0; run < 2; run++)
            {
                var request = new EngineRequest { Action = "downloadInstallerStream" };
                request.Data["Indices"] = new[] { 0, 1 };
                request.Data["ExpectedNames"] = new[] { "QV Setup", "Pix Setup" };
                EngineResponse response = Engine().ExecuteStreamingAsync(request, new Sync(p => { if (p.Kind == "installerItem") items[EngineData.Int32((IDictionary<string, object>)p.Item, "Index", -1)] = (IDictionary<string, object>)p.Item; }),
                    null, CancellationToken.None).GetAwaiter().GetResult();
                Assert.True(response.Success, response.Message);
                Assert.Equal(0, EngineData.Int32(response.Data, "NotRun", -1));
            }
            InstallerDownloadResult result = InstallerDownloadResult.Build(new[] { 0, 1 }, new[] { "QV Setup", "Pix Setup" }, items, false, "", 10, 1);
            Assert.Equal(2, result.SavedCount);
            InstallerDownloadItem quickView = result.Items.Single(i => i.Index == 0);
            Assert.Equal("QuickView-2.5.0-setup (2).exe", quickView.FileName);
            Assert.True(quickView.Renamed);
            Assert.Equal("2.5.0", quickView.Version);
            Assert.Equal(Read("Installers/QuickView-2.5.0-setup.exe"), File.ReadAllText(quickView.Path));
            Assert.True(File.Exists(Path.Combine(_root, "Setups", "SevenPix-3.2-setup.exe")));
            Assert.Equal("3.2", ConfigValue.String(Store().Items[1].Raw, "LastDownloadVersion"));
        }

        [Fact]
        public void WithoutTheDevFlagTheEngineRefusesRealUpdatesItself()
        {
            Config("Direct", QuickView);
            File.Delete(Path.Combine(_root, "runtime", "ALLOW_REAL_UPDATES.flag"));
            EngineResponse response = Update(new[] { 0 }, new[] { "QuickView" }, false);
            Assert.False(response.Success);
            Assert.Contains("ALLOW_REAL_UPDATES.flag", response.Message);
            var request = new EngineRequest { Action = "downloadInstallerStream" };
            request.Data["Indices"] = new[] { 0 };
            request.Data["ExpectedNames"] = new[] { "QuickView" };
            Assert.False(Engine().ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult().Success);
            Assert.Equal("old", Read("Apps/QuickView/QuickView.exe"));
        }

        [Fact]
        public void IncomparableVersionsAskAndANoHoldsTheProgram()
        {
            Config("Direct", QuickView.Replace("'2.4.0'", "'build-abc'"));
            var asked = new List<EngineInteraction>();
            EngineResponse held = Update(new[] { 0 }, new[] { "QuickView" }, false, null, i => { asked.Add(i); return false; });
            UpdateItemResult item = UpdateBatchResult.FromResponse(held, new[] { "QuickView" }, false).Items.Single();
            Assert.Equal("VersionIncomparable", asked.Single().Kind);
            Assert.Equal("build-abc", EngineData.String(asked[0].Data, "Current"));
            Assert.Equal("2.5.0", EngineData.String(asked[0].Data, "Release"));
            Assert.Equal(UpdateItemCategory.Held, item.Category);
            Assert.Equal("build-abc", Store().Items[0].CurrentVersion);
            EngineResponse installed = Update(new[] { 0 }, new[] { "QuickView" }, false, null, i => true);
            Assert.Equal(UpdateItemCategory.Updated, UpdateBatchResult.FromResponse(installed, new[] { "QuickView" }, false).Items.Single().Category);
        }

        [Fact]
        public void SafeModeRollsBackAFailedApplyAndKeepsPreservedItems()
        {
            Config("Safe", Notely.Replace("'MoveDirUp':true", "'MoveDirUp':true,'ExpectedFiles':['Missing.exe']"));
            Put("Apps/Notely/own.txt", "mine");
            UpdateItemResult item = UpdateBatchResult.FromResponse(Update(new[] { 0 }, new[] { "Notely" }, false), new[] { "Notely" }, false).Items.Single();
            Assert.Equal(UpdateItemCategory.Failed, item.Category);
            Assert.Contains("Missing.exe", item.Detail);
            Assert.Contains("이전 상태로 되돌렸습니다", item.Detail);
            Assert.Equal("old", Read("Apps/Notely/Notely.exe"));
            Assert.Equal("1.0.0", Store().Items[0].CurrentVersion);
            Assert.DoesNotContain(Directory.GetDirectories(Path.Combine(_root, "Apps")), d => d.Contains(".pm-"));

            // A clean install replaces the folder but keeps the preserved item.
            Config("Safe", Notely.Replace("'MoveDirUp':true", "'MoveDirUp':true,'CleanInstall':true"));
            Assert.True(Update(new[] { 0 }, new[] { "Notely" }, false).Success);
            Assert.Equal("user=1", Read("Apps/Notely/notely.ini"));
            Assert.False(File.Exists(Path.Combine(_root, "Apps/Notely/own.txt")));
            Assert.Equal("1.1.0", Store().Items[0].CurrentVersion);
        }

        [Fact]
        public void AKilledSafeUpdateIsRolledBackAtTheNextStartAndADirectOneIsReported()
        {
            Config("Safe", QuickView);
            KillUpdateWhen(p => p.Status == "새 파일 준비 중");
            Assert.Single(Directory.GetFiles(Path.Combine(_root, ".updater-transactions"), "txn-*"));

            // A direct overwrite that stopped is reported, and that program's next update runs in Safe mode.
            File.WriteAllText(Path.Combine(_root, ".updater-transactions", "direct-1.json"), "{\"Kind\":\"direct\",\"Name\":\"QuickView\",\"AppId\":\"\",\"InstallPath\":\"x\"}");
            EngineResponse start = Engine().ExecuteStreamingAsync(new EngineRequest { Action = "startupRecovery" }, null, i => false, CancellationToken.None).GetAwaiter().GetResult();
            Assert.True(start.Success, start.Message);
            Assert.True(EngineData.Boolean(start.Data, "DirectRepairRequired", false));
            Assert.Equal(new object[] { "QuickView" }, EngineData.List(start.Data, "DirectRepairApps").Cast<object>().ToArray());
            Assert.Equal("old", Read("Apps/QuickView/QuickView.exe"));
            Assert.Equal(4000, Directory.GetFiles(Path.Combine(_root, "Apps/QuickView/data")).Length);
            Assert.DoesNotContain(Directory.GetDirectories(Path.Combine(_root, "Apps")), d => d.Contains(".pm-"));
            Assert.False(Directory.Exists(Path.Combine(_root, ".updater-transactions")));

            Config("Direct", QuickView);
            Assert.True(Update(new[] { 0 }, new[] { "QuickView" }, false).Success);
            Assert.NotEqual("old", Read("Apps/QuickView/QuickView.exe"));
            Assert.False(File.Exists(Path.Combine(_root, "runtime", "direct-repair.json")));
        }

        [Fact]
        public void AKilledFastOverwriteOfAProgramWithoutIdIsReinstalledInSafeModeAndTheMarkCleared()
        {
            // A hand-written entry without an Id: the Id the interrupted run gave it is the one the mark names.
            Config("DirectClean", QuickView);
            string journals = Path.Combine(_root, ".updater-transactions");
            KillUpdateWhen(p =>
            {
                if (p.Status != "설치 반영 중") return false;
                SpinWait.SpinUntil(() => Directory.Exists(journals) && Directory.GetFiles(journals, "direct-*").Length > 0, 30000);
                return true;
            });
            EngineResponse start = Engine().ExecuteStreamingAsync(new EngineRequest { Action = "startupRecovery" }, null, i => false, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(new object[] { "QuickView" }, EngineData.List(start.Data, "DirectRepairApps").Cast<object>().ToArray());
            string mark = Read("runtime/direct-repair.json");
            string id = ConfigValue.String(Store().Items[0].Raw, "Id");
            Assert.NotEqual("", id);
            Assert.Contains(id, mark);

            var statuses = new List<string>();
            var request = new EngineRequest { Action = "runUpdate" };
            request.Data["Indices"] = new[] { 0 };
            request.Data["ExpectedNames"] = new[] { "QuickView" };
            EngineResponse response = Engine().ExecuteStreamingAsync(request, new Sync(p => statuses.Add(p.Status)), i => false, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(UpdateItemCategory.Updated, UpdateBatchResult.FromResponse(response, new[] { "QuickView" }, false).Items.Single().Category);
            Assert.Contains("새 파일 준비 중", statuses);
            Assert.False(File.Exists(Path.Combine(_root, "runtime", "direct-repair.json")));
            Assert.Equal(id, ConfigValue.String(Store().Items[0].Raw, "Id"));
        }

        [Fact]
        public void AWebsiteUpdateFollowsTheAgreedNumberedMirrorFamilyAndNoOtherHost()
        {
            // The page's /get/ links redirect to dl2.cdn-alpha.example; only the helper's agreed family allows it.
            string site = "{'Name':'QuickView','SourceType':'Website','WebsitePageUrl':'https://www.alpha-soft.example/download/','InstallPath':'Apps/QuickView',"
                + "'WebsiteFileRegex':'QuickView-(?<version>[0-9]+(?:\\\\.[0-9]+)+)-portable\\\\.zip','CurrentVersion':'2.4.0','WebsiteAllowedHostFamilies':'";
            Config("Direct", site + "dl#.cdn-beta.example'}");
            UpdateItemResult refused = UpdateBatchResult.FromResponse(Update(new[] { 0 }, new[] { "QuickView" }, false), new[] { "QuickView" }, false).Items.Single();
            Assert.Equal(UpdateItemCategory.Failed, refused.Category);
            Assert.Contains("허용되지 않은 호스트로 이동해 받지 않았습니다: dl2.cdn-alpha.example", refused.Detail);
            Assert.Equal("old", Read("Apps/QuickView/QuickView.exe"));
            Config("Direct", site + "dl#.cdn-alpha.example'}");
            UpdateItemResult updated = UpdateBatchResult.FromResponse(Update(new[] { 0 }, new[] { "QuickView" }, false), new[] { "QuickView" }, false).Items.Single();
            Assert.Equal("2.5.0", updated.ResultVersion);
            Assert.Equal(UpdateItemCategory.Updated, updated.Category);
        }

        // Kills the engine process of a QuickView update (4,000 extra files) at the first progress `when` accepts.
        private void KillUpdateWhen(Func<EngineProgress, bool> when)
        {
            for (int i = 0; i < 4000; i++) Put("Apps/QuickView/data/f" + i + ".txt", "x");
            // The engine script notes its process id before the real bridge runs the request.
            string wrapper = Path.Combine(_root, "wrapper.ps1");
            File.WriteAllText(wrapper, "param([string]$RequestFile,[string]$ProjectRoot,[string]$ControlDirectory='')\n"
                + "[IO.File]::WriteAllText((Join-Path $ProjectRoot 'engine.pid'), [string]$PID)\n"
                + "& '" + EmbeddedEngine.Prepare().BridgePath + "' -RequestFile $RequestFile -ProjectRoot $ProjectRoot -ControlDirectory $ControlDirectory\n", new UTF8Encoding(true));
            var request = new EngineRequest { Action = "runUpdate" };
            request.Data["Indices"] = new[] { 0 };
            request.Data["ExpectedNames"] = new[] { "QuickView" };
            bool killed = false;
            new ProcessPowerShellEngine(wrapper, _root).ExecuteStreamingAsync(request, new Sync(p =>
            {
                if (!killed && when(p)) { killed = true; System.Diagnostics.Process.GetProcessById(int.Parse(Read("engine.pid"))).Kill(); }
            }), null, CancellationToken.None).GetAwaiter().GetResult();
        }

        private sealed class Sync : IProgress<EngineProgress>
        {
            private readonly Action<EngineProgress> _action;
            public Sync(Action<EngineProgress> action) { _action = action; }
            public void Report(EngineProgress value) { _action(value); }
        }

        private string ConfigPath { get { return Path.Combine(_root, "runtime", "config.json"); } }

        private void Config(string mode, params string[] apps)
        {
            // The stand-in's known token, so GitHub reads do not use up the unauthenticated limit.
            File.WriteAllText(ConfigPath, ("{'SchemaVersion':4,'Settings':{'7ZipPath':'/usr/bin/7z','InstallApplyMode':'" + mode
                + "','GitHubToken':'ghp_stubToken0123456789abcdefABCDEF0123'},'Apps':[" + string.Join(",", apps) + "]}").Replace('\'', '"'));
        }

        private void Put(string path, string text)
        {
            string full = Path.Combine(_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        private string Read(string path) { return File.ReadAllText(Path.Combine(_root, path)); }

        private IUpdaterEngine Engine() { return EmbeddedEngine.CreateEngine(_root); }

        private AppLibraryStore Store()
        {
            var repository = new ConfigRepository(ConfigPath);
            repository.Load();
            var store = new AppLibraryStore(repository);
            store.Reload(true);
            return store;
        }

        // runUpdate as the Programs page sends it; cancelWhen cancels at the first progress it accepts.
        private EngineResponse Update(int[] indices, string[] names, bool force, Func<EngineProgress, bool> cancelWhen = null,
            Func<EngineInteraction, bool> answer = null)
        {
            var request = new EngineRequest { Action = "runUpdate" };
            request.Data["Indices"] = indices;
            request.Data["ExpectedNames"] = names;
            request.Data["Force"] = force;
            using (var cancel = new CancellationTokenSource())
            {
                var progress = new Sync(p => { if (cancelWhen != null && cancelWhen(p)) cancel.Cancel(); });
                return Engine().ExecuteStreamingAsync(request, progress, answer ?? (i => false), cancel.Token).GetAwaiter().GetResult();
            }
        }
    }
}
