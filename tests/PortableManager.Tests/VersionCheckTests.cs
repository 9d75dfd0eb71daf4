using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using PortableManager.App.Pages;
using Xunit;

namespace PortableManager.Tests
{
    // Version checks of every source kind and the editor's two tests, through the embedded engine and the
    // stand-in server (stubs/upstream.py), as the Programs page and the editor run them.
    public class VersionCheckTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-checks-" + Guid.NewGuid().ToString("N"));
        // The stand-in's known token, so GitHub reads do not use up the unauthenticated limit.
        private const string Settings = "'Settings':{'GitHubToken':'ghp_stubToken0123456789abcdefABCDEF0123','MainDbPath':'db/main.json'}";

        public VersionCheckTests()
        {
            Assert.StartsWith("http://127.0.0.1:", UpstreamServer.BaseUrl);
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            Directory.CreateDirectory(Path.Combine(_root, "db"));
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        private AppLibraryStore Store(string apps)
        {
            File.WriteAllText(Path.Combine(_root, "runtime", "config.json"), ("{'SchemaVersion':4," + Settings + ",'Apps':[" + apps + "]}").Replace('\'', '"'));
            var repository = new ConfigRepository(Path.Combine(_root, "runtime", "config.json"));
            repository.Load();
            var store = new AppLibraryStore(repository);
            store.Reload(true);
            return store;
        }

        [Fact]
        public void CheckSelectedThenAllReadsEveryKindAndKeepsGoingPastRefusedSources()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Apps", "QV"));
            File.WriteAllText(Path.Combine(_root, "db", "main.json"), "{\"programs\":[{\"name\":\"NOTELY\",\"version\":\"1.0.0\"},"
                + "{\"name\":\"quickview.portable\",\"version\":\"2.5.0\"},{\"name\":\"QuickView.Portable\",\"version\":\"2.4.0\"}]}");
            AppLibraryStore store = Store(@"
{'Name':'QuickView','Repo':'alphasoft/quickview','AssetRegex':'QuickView-*-win64.zip','CurrentVersion':'2.5.0-rc1','InstallPath':'Apps/QV'},
{'Name':'QV WinGet','SourceType':'WinGet','WinGetPackageId':'AlphaSoft.QuickView','WinGetInstallerType':'zip','CurrentVersion':'v2.5.0'},
{'Name':'Notely Scoop','SourceType':'Scoop','ScoopManifest':'notely','CurrentVersion':'1.0.0'},
{'Name':'QV Portable','SourceType':'PortableApps','PortableAppsFolder':'QuickView Portable','PortableAppsFilePrefix':'QuickViewPortable','CurrentVersion':'2.5.0'},
{'Name':'SevenPix','SourceType':'SourceForge','SourceForgeProject':'sevenpix','SourceForgeFolderVersionRegex':'(?<version>.+)','SourceForgeFileRegex':'SevenPix-[0-9.]+-win64\\.zip','CurrentVersion':'3.1'},
{'Name':'QV Site','SourceType':'Website','WebsitePageUrl':'https://www.alpha-soft.example/download/','WebsiteFileRegex':'QuickView-(?<version>.+)-portable\\.zip'},
{'Name':'Notely','Purpose':'VersionOnly','SourceType':'FileHorse','FileHorsePageUrl':'https://www.filehorse.com/download-notely/','FileHorseVersionRegex':'Notely\\s+(?<version>[0-9.]+)'},
{'Name':'QuickView.Portable','Purpose':'Installer','SourceType':'Chocolatey','ChocolateyPackageId':'quickview.portable'},
{'Name':'TinyFTP','Purpose':'VersionOnly','SourceType':'SourceForge','SourceForgeProject':'https://sourceforge.net/projects/tinyftp/','SourceForgeFileRegex':'TinyFTP_(?<version>[0-9.]+)\\.zip'},
{'Name':'Vault Site','SourceType':'Website','WebsitePageUrl':'https://www.gamma-tools.example/','WebsiteFileRegex':'Vault-(?<version>[0-9.]+)\\.zip'},
{'Name':'Vault','Repo':'betaworks/missing','AssetRegex':'*.zip'}");
            var checks = new VersionCheckService(EmbeddedEngine.CreateEngine(_root), store);
            List<AppItem> rows = store.Items;

            checks.RunAsync(new[] { rows[0] }, false).GetAwaiter().GetResult();
            Assert.Equal("선택 1개 버전 확인", checks.Label);
            Assert.Equal("업데이트 확인", rows[0].CheckStatus);
            Assert.Equal("", rows[1].CheckStatus);

            checks.RunAsync(rows, true).GetAwaiter().GetResult();
            Assert.Equal("전체 11개 버전 확인", checks.Label);
            // Online versions; PortableApps' Dev Test, SourceForge's 3.3-rc1 folder and the site's beta are passed over.
            Assert.Equal(new[] { "2.5.0", "2.5.0", "1.1.0", "2.5.0", "3.2", "2.5.0", "1.1.0", "2.5.0", "2.1", "", "" },
                rows.Select(r => r.LatestVersion).ToArray());
            Assert.Equal(new[] { "업데이트 확인", "최신", "업데이트 확인", "최신", "업데이트 확인", "설치 필요", "업데이트 확인", "온라인 버전 확인", "온라인 버전 확인", "오류", "오류" },
                rows.Select(r => r.CheckStatus).ToArray());
            Assert.Contains("HTTP 403 Forbidden", rows[9].CheckError);
            Assert.Contains("HTTP 404 Not Found", rows[10].CheckError);
            Assert.Equal(2, checks.LastErrorCount);
            // The main DB: a name in other case is found, one listed twice and one missing are not.
            Assert.Equal("1.0.0", rows[6].DbVersion);
            Assert.Equal("메인 DB에 같은 이름이 여러 개 있습니다.", rows[7].DbVersionReason);
            Assert.Equal("메인 DB에 같은 이름이 없습니다.", rows[8].DbVersionReason);
            // The list's "메인 DB 버전 표시" reads the same file in C#.
            MainDbSnapshot snapshot = MainDbReader.Read("db/main.json", _root);
            Assert.True(snapshot.Ok, snapshot.Error);
            Assert.Equal("1.0.0", snapshot.Lookup("notely").Version);
            Assert.Equal(rows[7].DbVersionReason, snapshot.Lookup("QuickView.Portable").Reason);
        }

        [Fact]
        public void CancelStopsTheCheckAndMarksTheRestCancelled()
        {
            AppLibraryStore store = Store(string.Join(",", Enumerable.Range(1, 30).Select(i => "{'Name':'Site " + i
                + "','SourceType':'Website','WebsitePageUrl':'https://www.alpha-soft.example/download/','WebsiteFileRegex':'QuickView-(?<version>[0-9.]+)-portable\\\\.zip'}")));
            var engine = new CancelAtFirstRow(EmbeddedEngine.CreateEngine(_root));
            var checks = new VersionCheckService(engine, store);
            engine.Cancel = checks.Cancel;
            checks.RunAsync(store.Items, true).GetAwaiter().GetResult();
            Assert.Equal("버전 확인이 취소되었습니다.", checks.LastSummary);
            Assert.Contains(store.Items, r => r.CheckStatus == "취소");
            // The engine itself stopped between rows (it was not left to finish or killed).
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(_root, "logs"), "Engine_*.log").Single());
            Assert.Contains("[checkVersions] END Success=False", log);
        }

        [Fact]
        public void EditorTestsCheckUnsavedGitHubAndWebsiteSettings()
        {
            Store("");
            IUpdaterEngine engine = EmbeddedEngine.CreateEngine(_root);
            // 버전 확인 테스트: the version rule's capture wins over the release tag.
            EngineResponse version = Run(engine, "versionTest", new Dictionary<string, object> { { "Name", "QuickView" }, { "Purpose", "VersionOnly" },
                { "Repo", "https://github.com/alphasoft/quickview" }, { "AssetRegex", "QuickView-*-win64.zip" }, { "VersionRegex", @"QuickView-(?<version>\d+\.\d+)" } });
            Assert.True(version.Success, version.Message);
            Assert.Equal("2.5", EngineData.String(version.Data, "LatestVersion", ""));
            Assert.Equal("FileName", EngineData.String(version.Data, "VersionEvidence", ""));
            Assert.Equal("온라인 버전 확인", EngineData.String(version.Data, "CheckStatus", ""));
            Assert.Equal("메인 DB 파일이 없습니다.", EngineData.String(version.Data, "CurrentVersionReason", "").Substring("메인 DB를 읽지 못했습니다: ".Length));

            // 파일 찾기 테스트 on GitHub: one file per rule.
            EngineResponse files = Run(engine, "verifyApp", new Dictionary<string, object> { { "Name", "QuickView" }, { "Repo", "alphasoft/quickview" },
                { "AssetRegex", new[] { "QuickView-*-win64.zip", "QuickView-*-win32.zip" } } });
            Assert.True(files.Success, files.Message);
            Assert.Equal("2.5.0", EngineData.String(files.Data, "Version", ""));
            Assert.Equal(2, EngineData.Int32(files.Data, "AssetCount", 0));

            // 파일 찾기 테스트 on a Website page: the candidates, the current rule's pick, then the link check.
            var site = new Dictionary<string, object> { { "Name", "QV Site" }, { "SourceType", "Website" }, { "WebsitePageUrl", "https://www.alpha-soft.example/download/" },
                { "WebsiteHrefRegex", @"https://www\.alpha-soft\.example/get/QuickView-2\.5\.0-portable\.zip" } };
            WebsitePickerData picker = WebsitePickerData.From(Run(engine, "websiteLinkCandidates", site).Data);
            Assert.Equal(4, picker.Candidates.Count);
            Assert.StartsWith("파일 찾기 테스트 완료 (저장 안 함) · 최신 버전 2.5.0 · 선택 파일 QuickView-2.5.0-portable.zip", WebsiteTestAction.Summary(picker));
            WebsiteLinkCandidate chosen = picker.CandidateByIndex(picker.SelectedIndex);
            WebsiteLinkProbeResult stopped = WebsiteTestAction.ProbeAsync(engine, picker.EffectivePageUrl, chosen, "").GetAwaiter().GetResult();
            Assert.Equal(new[] { "dl2.cdn-alpha.example" }, stopped.SuggestedHosts.ToArray());
            Assert.False(stopped.ReachedFile);
            WebsiteLinkProbeResult reached = WebsiteTestAction.ProbeAsync(engine, picker.EffectivePageUrl, chosen, "dl2.cdn-alpha.example").GetAwaiter().GetResult();
            Assert.True(reached.ReachedFile, reached.StopReason);
            Assert.Equal("QuickView-2.5.0-portable.zip", reached.SuggestedFileName);

            // The href rule must match the whole address: a path alone picks nothing.
            site["WebsiteHrefRegex"] = @"/get/QuickView-2\.5\.0-portable\.zip";
            picker = WebsitePickerData.From(Run(engine, "websiteLinkCandidates", site).Data);
            Assert.Equal(-1, picker.SelectedIndex);
            Assert.Equal("다운로드 링크 후보 4개 · 현재 설정: 현재 조건에 맞는 링크가 없습니다.", WebsiteTestAction.Summary(picker));
        }

        // Presses "확인 취소" as the first row result is read, while the engine still has rows to go.
        private sealed class CancelAtFirstRow : IUpdaterEngine
        {
            private readonly IUpdaterEngine _engine;
            public Action Cancel;
            public CancelAtFirstRow(IUpdaterEngine engine) { _engine = engine; }
            public Task<EngineResponse> ExecuteAsync(EngineRequest request, CancellationToken token) { return _engine.ExecuteAsync(request, token); }
            public Task<EngineResponse> ExecuteStreamingAsync(EngineRequest request, IProgress<EngineProgress> progress,
                Func<EngineInteraction, bool> handler, CancellationToken token)
            {
                return _engine.ExecuteStreamingAsync(request, new Reporter(p => { progress.Report(p); if (p.Kind == "checkItem") Cancel(); }), handler, token);
            }
        }

        private sealed class Reporter : IProgress<EngineProgress>
        {
            private readonly Action<EngineProgress> _report;
            public Reporter(Action<EngineProgress> report) { _report = report; }
            public void Report(EngineProgress value) { _report(value); }
        }

        private static EngineResponse Run(IUpdaterEngine engine, string action, IDictionary<string, object> app)
        {
            var request = new EngineRequest { Action = action };
            request.Data["App"] = app;
            return engine.ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
