using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using PortableManager.App.Pages;
using Xunit;

namespace PortableManager.Tests
{
    /// <summary>The search and source-setup actions through the real engine, against the shared stand-in.</summary>
    public class SearchEngineTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "PortableManager.SearchTests." + Guid.NewGuid().ToString("N"));
        private readonly IUpdaterEngine _engine;

        public SearchEngineTests()
        {
            Assert.StartsWith("http://", UpstreamServer.BaseUrl);
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            File.WriteAllText(Path.Combine(_root, "runtime", "config.json"),
                "{\"SchemaVersion\":4,\"Settings\":{\"DefaultAppDir\":\"Apps\"},\"Apps\":[]}", new UTF8Encoding(true));
            _engine = EmbeddedEngine.CreateEngine(_root);
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        private EngineResponse Run(string action, object data, List<EngineProgress> reports = null)
        {
            EngineRequest request = new EngineRequest { Action = action };
            foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)data) request.Data[pair.Key] = pair.Value;
            Progress progress = new Progress(p => { if (reports != null) lock (reports) reports.Add(p); });
            return _engine.ExecuteStreamingAsync(request, progress, e => false, CancellationToken.None).GetAwaiter().GetResult();
        }

        private static Dictionary<string, object> Data(params object[] pairs)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) data[(string)pairs[i]] = pairs[i + 1];
            return data;
        }

        private static List<IDictionary<string, object>> Rows(IDictionary<string, object> data, string key = "Rows")
        {
            return EngineData.List(data, key).Cast<IDictionary<string, object>>().ToList();
        }

        [Fact]
        public void UnifiedSearchReportsEverySourceAsItEndsAndGroupsRelatedWinGetPackages()
        {
            List<EngineProgress> reports = new List<EngineProgress>();
            EngineResponse response = Run("searchPrograms", Data("Query", "QuickView", "Stream", true), reports);

            Assert.True(response.Success, response.Message);
            List<EngineProgress> ended = reports.Where(p => p.Kind == "searchProvider").ToList();
            Assert.Equal(new[] { "Chocolatey", "FileHorse", "GitHub", "PortableApps", "Scoop", "SourceForge", "WinGet" },
                ended.Select(p => EngineData.String(p.Item, "Provider")).OrderBy(p => p).ToArray());
            Assert.Equal(7, EngineData.Int32(ended.Last().Item, "Done", 0));
            List<IDictionary<string, object>> rows = Rows(response.Data);
            Assert.Equal(ended.Sum(p => Rows(p.Item).Count), rows.Count);
            Assert.Contains(rows, r => EngineData.String(r, "Provider") == "GitHub" && EngineData.String(r, "Id") == "alphasoft/quickview" && EngineData.String(r, "MatchLabel") == "정확");
            Assert.Contains(rows, r => EngineData.String(r, "Provider") == "PortableApps" && EngineData.String(r, "Version") == "2.5.0");
            // The beta package goes under the main one, which is marked as the official package.
            List<IDictionary<string, object>> winget = rows.Where(r => EngineData.String(r, "Provider") == "WinGet").ToList();
            Assert.Equal(new[] { "AlphaSoft.QuickView", "AlphaSoft.QuickView.Beta" }, winget.Select(r => EngineData.String(r, "Id")).ToArray());
            Assert.Equal("정식", EngineData.String(winget[0], "VariantLabel"));
            Assert.True(EngineData.Boolean(winget[1], "VariantChild"));
            Assert.True(Rows(response.Data, "Providers").All(p => EngineData.Boolean(p, "Ok")));
        }

        [Fact]
        public void OneSourceSearchGivesItsRowsWithTheDetailsTheTooltipShows()
        {
            EngineResponse response = Run("searchProvider", Data("Query", "seven", "Provider", "SourceForge"));

            Assert.True(response.Success, response.Message);
            IDictionary<string, object> row = Assert.Single(Rows(response.Data));
            Assert.Equal("sevenpix", EngineData.String(row, "Id"));
            Assert.Equal("Batch image converter and resizer\r\n최근 업데이트 2024-08-20 · 이번 주 다운로드 1,534", AddProgramPage.SourceForgeDetails(row));
        }

        [Fact]
        public void ASourceThatRefusesLookupIsReportedAsRefusedAndTheOthersStillAnswer()
        {
            EngineResponse one = Run("searchProvider", Data("Query", "vault", "Provider", "WinGet"));
            Assert.False(one.Success);
            Assert.True(AddProgramPage.IsRefusal(one.Message), one.Message);

            EngineResponse all = Run("searchPrograms", Data("Query", "vault", "Stream", true));
            Assert.True(all.Success, all.Message);
            List<IDictionary<string, object>> providers = Rows(all.Data, "Providers");
            Assert.Equal(new[] { "PortableApps", "Scoop", "WinGet" },
                providers.Where(p => EngineData.Boolean(p, "Refused")).Select(p => EngineData.String(p, "Provider")).OrderBy(p => p).ToArray());
            Assert.Contains(Rows(all.Data), r => EngineData.String(r, "Provider") == "Chocolatey" && EngineData.String(r, "Id") == "vault");
            Assert.Contains(EngineData.List(all.Data, "Warnings").Cast<object>(), w => Convert.ToString(w).StartsWith("WinGet: "));
        }

        [Fact]
        public void ASearchWithoutAnyResultSaysSo()
        {
            EngineResponse response = Run("searchPrograms", Data("Query", "nosuchprogram", "Stream", true));

            Assert.False(response.Success);
            List<string> notes;
            Assert.StartsWith("통합 검색 결과가 없습니다", AddProgramPage.SplitSearchFailure(response.Message, out notes));
        }

        [Fact]
        public void AChosenResultBecomesADraftWithTheObviousReleaseFile()
        {
            EngineResponse search = Run("searchProvider", Data("Query", "quickview", "Provider", "GitHub"));
            Assert.True(search.Success, search.Message);

            EngineResponse prepared = Run("prepareCandidate", Data("Candidate", Rows(search.Data)[0]));

            Assert.True(prepared.Success, prepared.Message);
            IDictionary<string, object> app = EngineData.Dictionary(prepared.Data, "App");
            Assert.Equal("GitHub", EngineData.String(app, "SourceType"));
            Assert.Equal("alphasoft/quickview", EngineData.String(app, "Repo"));
            Assert.Equal("QuickView-*-win64.zip", EngineData.String(app, "AssetRegex"));
            Assert.Equal(Path.Combine("Apps", "quickview"), EngineData.String(app, "InstallPath"));
        }

        [Fact]
        public void AddPageSearchesAllSourcesPreparesTheChosenRowAddsItAndShowsTheGuideForARefusingSource()
        {
            ConfigRepository repository = new ConfigRepository(Path.Combine(_root, "runtime", "config.json"));
            repository.Load();
            RecordsEngineTests.OnUi(async () =>
            {
                using (AddProgramPage page = new AddProgramPage(repository, _engine))
                {
                    Func<string, Task> search = async query =>
                    {
                        ((TextBox)RecordsEngineTests.Member(page, "_query")).Text = query;
                        RecordsEngineTests.Member(page, "BeginSearch");
                        while (page.BusyForPageRebuild) await Task.Delay(20);
                    };
                    await search("QuickView");
                    Assert.StartsWith("검색 결과 ", page.SearchStatusText);
                    List<string> shown = Enumerable.Range(0, page.ResultCount).Select(page.ResultSummary).ToList();
                    Assert.Contains("WinGet|└ QuickView Beta|AlphaSoft.QuickView.Beta|Beta|관련 버전", shown);
                    page.SelectResult(shown.FindIndex(r => r.StartsWith("GitHub|quickview|")));
                    await (Task)RecordsEngineTests.Member(page, "VerifyAndPopulate");
                    Assert.True(await page.AddPreparedAppAsync(), page.SearchStatusText);
                    string config = File.ReadAllText(Path.Combine(_root, "runtime", "config.json"));
                    Assert.Contains("\"Repo\": \"alphasoft/quickview\"", config);
                    Assert.Contains("\"AssetRegex\": \"QuickView-*-win64.zip\"", config);

                    RecordsEngineTests.Member(page, "SearchInProvider", "WinGet");
                    await search("vault");
                    Assert.True(page.BlockedGuideVisible, page.SearchStatusText);
                    Assert.StartsWith("WinGet가 자동 조회를 차단했습니다.", page.BlockedGuideText);
                }
            });
        }

        [Fact]
        public void ReleaseFilesFeedTheEasyWildcardRule()
        {
            Dictionary<string, object> app = Data("SourceType", "GitHub", "Repo", "https://github.com/alphasoft/quickview");
            EngineResponse response = Run("getGitHubReleaseAssets", Data("App", app));

            Assert.True(response.Success, response.Message);
            Assert.Equal("2.5.0", EngineData.String(response.Data, "Version"));
            List<string> names = Rows(response.Data, "Assets").Select(a => EngineData.String(a, "Name")).ToList();
            Assert.Equal(3, names.Count);
            string picked = "QuickView-2.5.0-win64.zip";
            string rule = WildcardRuleBuilder.BuildRule(picked, new[] { WildcardRuleBuilder.FindVersionSpan(picked) });
            Assert.Equal("QuickView-*-win64.zip", rule);
            Assert.Equal(new[] { picked }, WildcardRuleBuilder.MatchingFiles(rule, names).ToArray());
        }

        [Fact]
        public void SourceForgeProjectFillsFolderAndFileRulesFromTheRecommendedRelease()
        {
            EngineResponse response = Run("sourceForgeAutoConfig", Data("Project", "sevenpix", "Name", "SevenPix"));

            Assert.True(response.Success, response.Message);
            AggregatorAutoSummary summary = AggregatorAutoSummary.From(EngineData.Dictionary(response.Data, "AutoConfig"));
            Assert.Equal("sevenpix", summary.SourceForgeProject);
            Assert.True(summary.Complete);
            Assert.Equal("SevenPix-3.2-win64.zip", summary.FileName);
            Assert.Equal("", summary.Fields["SourceForgePath"]);
            // The rules find the next version's folder and file, and not the release candidate folder.
            Assert.Equal("3.4", Regex.Match("3.4", summary.Fields["SourceForgeFolderVersionRegex"]).Groups["version"].Value);
            Assert.DoesNotMatch(summary.Fields["SourceForgeFolderVersionRegex"], "3.3-rc1");
            Assert.Matches(summary.Fields["SourceForgeFileRegex"], "SevenPix-3.4-win64.zip");
            Assert.Contains(summary.Candidates, c => c.FileName == "SevenPix-3.2-linux.tar.gz" && c.Blockers.Count > 0);
        }

        [Fact]
        public void ChocolateyPackageOffersItsPayloadAndAScriptOnlyPackageIsRejected()
        {
            EngineResponse response = Run("chocolateyAnalyze", Data("PackageId", "quickview.portable"));

            Assert.True(response.Success, response.Message);
            ChocolateyAnalysis analysis = ChocolateyAnalysis.From(EngineData.Dictionary(response.Data, "Chocolatey"));
            Assert.Equal("quickview.portable", analysis.PackageId);
            Assert.Equal("2.5.0", analysis.Version);
            ChocolateyPayloadChoice payload = Assert.Single(analysis.UsableCandidates);
            Assert.Equal("tools/QuickView-2.5.0-win64.zip", payload.Path);
            Assert.Equal("Archive", payload.InstallMode);
            Assert.Equal("x64", payload.ArchitectureLabel);

            // The plain package only downloads from its install script, which is never run.
            EngineResponse rejected = Run("prepareCandidate", Data("Candidate", Data("Provider", "Chocolatey", "Name", "QuickView", "Id", "quickview")));
            Assert.False(rejected.Success);
            Assert.Equal("CHOCOLATEY_UNSUPPORTED", EngineData.String(rejected.Data, "ErrorCode"));
            Assert.StartsWith("사용할 수 없음", ChocolateyAnalysis.From(EngineData.Dictionary(rejected.Data, "Chocolatey")).StatusLabel);
        }

        [Fact]
        public void FileHorsePageGivesTheVersionRuleAndTheVendorsFileButARefusingPageIsLeftAlone()
        {
            const string page = "https://www.filehorse.com/download-quickview/";
            EngineResponse response = Run("aggregatorAutoConfig", Data("Provider", "FileHorse", "PageUrl", page, "Name", ""));

            Assert.True(response.Success, response.Message);
            AggregatorAutoSummary summary = AggregatorAutoSummary.From(EngineData.Dictionary(response.Data, "AutoConfig"));
            Assert.Equal(page, summary.PageUrl);
            Assert.Equal("2.5.0", summary.Version);
            Assert.True(summary.Complete);
            Assert.Equal("QuickView-2.5.0-portable.zip", summary.FileName);
            Assert.Equal("https://www.alpha-soft.example/download/", summary.Fields["FileHorseOfficialPageUrl"]);
            // The download link hands over to the vendor's CDN, so that host is allowed.
            Assert.Equal("dl2.cdn-alpha.example", summary.Fields["FileHorseOfficialAllowedHosts"]);
            Assert.Matches(summary.Fields["FileHorseOfficialHrefRegex"], "https://www.alpha-soft.example/get/QuickView-2.6.0-portable.zip");
            Assert.Equal("2.5.0", Regex.Match("<li>Version: QuickView 2.5.0</li>", summary.Fields["FileHorseVersionRegex"]).Groups["version"].Value);

            EngineResponse refused = Run("aggregatorAutoConfig", Data("Provider", "FileHorse", "PageUrl", "https://www.filehorse.com/download-vault/", "Name", "Vault"));
            Assert.False(refused.Success);
            Assert.Matches(@"HTTP 403\b", refused.Message);
        }

        private sealed class Progress : IProgress<EngineProgress>
        {
            private readonly Action<EngineProgress> _report;
            public Progress(Action<EngineProgress> report) { _report = report; }
            public void Report(EngineProgress value) { _report(value); }
        }
    }
}
