using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using PortableManager.App.Pages;
using Xunit;

namespace PortableManager.Tests
{
    // The Website setup helper through the embedded engine and the stand-in vendor sites, called as the
    // helper dialog calls it (WebsiteHelperAction) and read by the C# readers; what it makes is saved and
    // checked as the Programs page checks it.
    public class WebsiteHelperTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-helper-" + Guid.NewGuid().ToString("N"));
        private readonly IUpdaterEngine _engine;

        public WebsiteHelperTests()
        {
            Assert.StartsWith("http://127.0.0.1:", UpstreamServer.BaseUrl);
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            File.WriteAllText(Path.Combine(_root, "runtime", "config.json"), "{\"SchemaVersion\":4,\"Settings\":{},\"Apps\":[]}");
            _engine = EmbeddedEngine.CreateEngine(_root);
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void AnalyzePickTestApplySaveAndTheNextCheckUsesTheRules()
        {
            // The home page has no file links: its download page is followed; the ad and the portal are not offered.
            WebsiteHelperAnalysis analysis = Analyze("https://www.alpha-soft.example/", "");
            Assert.Equal("https://www.alpha-soft.example/download/ (다운로드 링크 \"Download QuickView\")", analysis.FollowedPages.Single());
            Assert.Equal(new[] { "광고", "다운로드 포털" }, analysis.Candidates.Where(c => c.Origin == "Ad" || c.Origin == "ThirdParty").Select(c => c.Judgement));
            WebsiteHelperCandidate pick = analysis.Candidates.Single(c => c.Recommended);
            Assert.Equal("QuickView-2.5.0-portable.zip", pick.FileName);
            Assert.Equal("권장 · 휴대용", pick.Judgement);
            Assert.Equal("구판", analysis.Candidates.Single(c => c.FileName == "QuickView-2.4.0-portable.zip").Judgement);
            Assert.Equal("베타", analysis.Candidates.Single(c => c.FileName.Contains("beta")).Judgement);

            // 시험: the file is served by a CDN host that is not allowed yet; allowed, every test passes.
            var choice = new WebsiteHelperPreviewRequest { PageUrl = analysis.EffectivePageUrl, Href = pick.Href, ViaHref = pick.Via };
            WebsiteHelperPreview first = Preview(choice);
            Assert.False(first.Ready);
            Assert.Equal(new[] { "dl2.cdn-alpha.example" }, first.Cause("HostNotAllowed").Texts("Hosts").ToArray());
            Assert.StartsWith("허용하지 않은 다운로드 호스트", first.Blockers.Single());
            // The numbered CDN host is allowed as a family (its number may change with the next release).
            Assert.Equal("dl2.cdn-alpha.example → dl#.cdn-alpha.example", first.FamilyOfferHost + " → " + first.FamilyOffer);
            // A server typed by hand is judged as DNS reads it: full-width letters do not hide an internal name.
            List<string> typed;
            string refusal;
            Assert.False(WebsiteHostInput.TryParse("dl.build.\uFF43\uFF4F\uFF52\uFF50", out typed, out refusal));
            Assert.Equal("내부 네트워크 이름은 허용하지 않습니다: dl.build.corp", refusal);
            choice.ExtraHostFamilies = first.FamilyOffer;
            WebsiteHelperPreview ready = Preview(choice);
            Assert.True(ready.Ready, string.Join(" / ", ready.Blockers.Concat(ready.Tests.Select(t => t.Detail))));
            Assert.Equal(3, ready.TestsPassed);

            // 적용 and 저장: the download page becomes the page; a later release is found by the same rule.
            WebsiteHelperResult result = WebsiteHelperResult.FromPreview(ready);
            Assert.Equal("https://www.alpha-soft.example/download/", result.PageUrl);
            Assert.Equal(@"QuickView-(?<version>[0-9]+(?:\.[0-9]+)+)-portable\.zip", result.FileRegex);
            Assert.Equal("dl#.cdn-alpha.example", result.AllowedHostFamilies);
            Assert.Equal("2.5.0 (파일 이름)", result.Version + " (" + result.VersionFromLabel + ")");
            var app = new Dictionary<string, object> { { "Name", "QuickView" }, { "SourceType", "Website" }, { "CurrentVersion", "2.4.0" },
                { "WebsitePageUrl", result.PageUrl }, { "WebsiteVersionSource", result.VersionSource }, { "WebsiteFileRegex", result.FileRegex },
                { "WebsiteHrefRegex", result.HrefRegex }, { "WebsiteAllowedHosts", result.AllowedHosts } };
            AppItem row = CheckSaved(app);
            Assert.Equal("2.5.0", row.LatestVersion);
            Assert.Equal("업데이트 확인", row.CheckStatus);
        }

        [Fact]
        public void VersionStatementsFromAVersionPageAndFromAPastedPhrase()
        {
            // The http-only site: read over http with a notice; its version page is a separate page.
            WebsiteHelperAnalysis analysis = Analyze("https://www.beta-works.example/download.html", "Notely");
            Assert.Equal("http://www.beta-works.example/download.html", analysis.PageUrl);
            Assert.StartsWith("HTTPS 사이트가 없어", analysis.HttpNotice);
            WebsiteHelperCandidate zip = analysis.Candidates.Single(c => c.Recommended);
            Assert.Equal("Notely-1.1.0-x64.zip", zip.FileName);

            WebsiteHelperVersionPage page = WebsiteHelperAction.VersionPageAsync(_engine, "http://www.beta-works.example/version.html", "Notely", "", null, CancellationToken.None).GetAwaiter().GetResult();
            WebsiteHelperVersionStatement statement = page.Candidates[page.Recommended];
            Assert.Equal("1.1.0 · Latest version: Notely 1.1.0 (2024-05-20)", statement.Version + " · " + statement.Text);
            Assert.True(page.Candidates.Single(c => c.Version == "1.0.0").Legacy);

            // 시험 with that statement: the version comes from the version page, the file from the download page;
            // the zip is encrypted and the page publishes its password.
            var choice = new WebsiteHelperPreviewRequest { PageUrl = analysis.EffectivePageUrl, Href = zip.Href, VersionPageUrl = page.VersionPageUrl, VersionPageRule = statement.Rule };
            WebsiteHelperPreview locked = Preview(choice, "Notely");
            Assert.Equal("True", locked.Cause("ArchivePassword").Text("Public"));
            Assert.Equal("betaworks", locked.ArchivePasswordSuggestion);
            choice.ArchivePasswordChoice = "Page";
            WebsiteHelperPreview ready = Preview(choice, "Notely");
            Assert.True(ready.Ready, string.Join(" / ", ready.Blockers.Concat(ready.Tests.Select(t => t.Detail))));
            Assert.Equal("1.1.0 (버전 확인 페이지)", ready.Version + " (" + ready.VersionFromLabel + ")");
            WebsiteHelperResult result = WebsiteHelperResult.FromPreview(ready);
            Assert.Equal("PageText", result.VersionSource);
            Assert.Equal("http://www.beta-works.example/version.html", result.VersionPageUrl);
            Assert.Equal("Page", result.ArchivePasswordMode);

            // 버전 문구 붙여넣기 on the news page: dates and line breaks are not part of the rule's version.
            WebsiteHelperPhraseResult phrase = Phrase("https://www.alpha-soft.example/news.html", "QuickView 2.5.0 has been released.", "", -1);
            Assert.True(phrase.Ok, string.Join(" / ", phrase.Problems));
            Assert.Equal("QuickView [버전] has been released.", phrase.RuleLabel);
            Assert.Equal("2.5.1", phrase.MockRead);
            // The phrase window opened on the other page (the version page) switches back to the analysed page.
            RecordsEngineTests.OnUi(async () =>
            {
                using (var dialog = new VersionPhraseDialog("https://www.alpha-soft.example/news.html", "", "", "http://www.beta-works.example/version.html",
                    (request, progress, stop) => WebsiteHelperAction.PhraseRuleAsync(_engine, request, progress, stop)))
                {
                    dialog.PhraseText = "QuickView 2.5.0 has been released.";
                    dialog.Shown += async delegate { ((RadioButton)RecordsEngineTests.Member(dialog, "_onPage")).PerformClick(); await dialog.FindAsync(); dialog.Close(); };
                    dialog.ShowDialog();
                    Assert.Equal(phrase.RuleLabel + " · ", dialog.Last.RuleLabel + " · " + dialog.OtherPageUrl);
                }
            });

            // Both rules, saved, give the next check its versions (version only and with a file).
            AppItem row = CheckSaved(new Dictionary<string, object> { { "Name", "QuickView" }, { "SourceType", "Website" }, { "Purpose", "VersionOnly" },
                { "WebsitePageUrl", "https://www.alpha-soft.example/news.html" }, { "WebsiteVersionSource", "PageText" }, { "WebsiteVersionRegex", phrase.Rule } },
                new Dictionary<string, object> { { "Name", "Notely" }, { "SourceType", "Website" }, { "CurrentVersion", "1.1.0" }, { "WebsitePageUrl", result.PageUrl },
                { "WebsiteVersionSource", result.VersionSource }, { "WebsiteVersionRegex", result.VersionRegex }, { "WebsiteFileRegex", result.FileRegex },
                { "WebsiteVersionPageUrl", result.VersionPageUrl } });
            Assert.Equal("2.5.0", row.LatestVersion);
        }

        [Fact]
        public void TheProgramsEditorOpensTheHelperAppliesItsTestedChoiceAndSavesWhatTheNextCheckUses()
        {
            string config = Path.Combine(_root, "runtime", "config.json");
            File.WriteAllText(config, "{\"SchemaVersion\":4,\"Settings\":{},\"Apps\":[{\"Name\":\"QuickView\",\"SourceType\":\"Website\",\"CurrentVersion\":\"2.4.0\","
                + "\"InstallPath\":\"Apps\\\\QuickView\",\"WebsitePageUrl\":\"https://www.alpha-soft.example/\"}]}");
            var repository = new ConfigRepository(config);
            repository.Load();
            RecordsEngineTests.OnUi(async () =>
            {
                using (var page = new ProgramManagerPage(repository, _engine))
                {
                    var rows = (AppLibraryStore)RecordsEngineTests.Member(page, "_store");
                    rows.Reload(true);
                    RecordsEngineTests.Member(page, "OpenEditorForRow", rows.Items[0]);
                    var editor = (AppEditorControl)RecordsEngineTests.Member(page, "_editor");
                    string shown = "";
                    // The real dialog, shown modally: analyze the vendor page, paste its version phrase (the file is on the download
                    // page it leads to), test (allowing the CDN), apply; then the editor saves.
                    editor.WebsiteHelperShowOverride = dialog =>
                    {
                        dialog.ConfirmHook = question => true;
                        dialog.PhraseDialogOverride = phrase =>
                        {
                            phrase.PhraseText = "Current version: 2.5.0";
                            phrase.Shown += async delegate { await phrase.FindAsync(); if (!phrase.MakeRule()) phrase.Close(); };
                            return phrase.ShowDialog();
                        };
                        dialog.Shown += async delegate
                        {
                            await dialog.AnalyzeAsync();
                            await dialog.PastePhraseAsync();
                            shown = dialog.StatusText;
                            if (!dialog.ApplyChoice()) dialog.Close();
                        };
                        return dialog.ShowDialog();
                    };
                    ((Button)RecordsEngineTests.Member(editor, "_websiteHelperButton")).PerformClick();
                    Assert.True(await (Task<bool>)RecordsEngineTests.Member(page, "SaveExistingAppAsync"), shown);
                }
            });
            var store = new AppLibraryStore(repository);
            store.Reload(true);
            new VersionCheckService(_engine, store).RunAsync(store.Items, true).GetAwaiter().GetResult();
            Assert.Equal("2.5.0 · https://www.alpha-soft.example/", store.Items[0].LatestVersion + " · " + EngineData.String(store.Items[0].Raw, "WebsiteVersionPageUrl"));
        }

        [Fact]
        public void NothingFoundAndSeveralMatchesAreExplained()
        {
            // A page without links, a blocked site, a link that leads to a page, a phrase that is not there.
            Assert.Equal("페이지에 링크가 없습니다 (스크립트로 만드는 페이지일 수 있음).", Analyze("https://www.alpha-soft.example/news.html", "").Issues.Single());
            WebsiteHelperAnalysis blocked = Analyze("https://www.gamma-tools.example/", "");
            Assert.Equal("Unavailable", blocked.Kind);
            Assert.Equal("페이지를 읽지 못했습니다: HTTP 403 Forbidden", blocked.Issues.Single());
            WebsiteHelperPreview page = Preview(new WebsiteHelperPreviewRequest { PageUrl = "https://www.alpha-soft.example/", Href = "https://www.alpha-soft.example/news.html" });
            Assert.False(page.Ready);
            Assert.True(page.HasCause("HtmlPage"));
            WebsiteHelperPhraseResult missing = Phrase("https://www.alpha-soft.example/news.html", "QuickView 3.0 is out", "", -1);
            Assert.Equal("NotFound", missing.State);

            // Several version numbers in a phrase: the user picks one; that rule still reads the newest.
            WebsiteHelperPhraseResult choose = Phrase("http://www.beta-works.example/version.html", "Notely 1.1.0 (2024-05-20) Notely 1.0.0", "", -1);
            Assert.Equal("NeedsChoice", choose.State);
            Assert.Equal(new[] { "1.1.0=Version", "2024-05-20=Date", "1.0.0=Version" }, choose.Numbers.Select(n => n.Value + "=" + n.Kind));
            Assert.Equal("Notely [버전] (#) Notely #", Phrase("http://www.beta-works.example/version.html", choose.Phrase, "1.1.0", -1).RuleLabel);

            // A bare number found in several places: the user picks the place; words before it anchor the rule.
            WebsiteHelperPhraseResult places = Phrase("https://www.alpha-soft.example/download/", "2.5.0", "", -1);
            Assert.Equal("NeedsLocation", places.State);
            Assert.Equal(3, places.Places.Count);
            WebsiteHelperPhraseResult placed = Phrase("https://www.alpha-soft.example/download/", "2.5.0", "2.5.0", 0);
            Assert.True(placed.Ok && !placed.Weak);
            Assert.Equal("Download QuickView 2.5.0", placed.Context);
            Assert.Equal("2.5.1", placed.MockRead);
        }

        private WebsiteHelperAnalysis Analyze(string url, string name)
        {
            return WebsiteHelperAction.AnalyzeAsync(_engine, new WebsiteHelperAnalyzeRequest { PageUrl = url }, name, null, CancellationToken.None).GetAwaiter().GetResult();
        }

        private WebsiteHelperPreview Preview(WebsiteHelperPreviewRequest choice, string name = "QuickView")
        {
            return WebsiteHelperAction.PreviewAsync(_engine, choice, name, new Dictionary<string, object> { { "Name", name }, { "SourceType", "Website" } }, CancellationToken.None).GetAwaiter().GetResult();
        }

        private WebsiteHelperPhraseResult Phrase(string url, string phrase, string version, int occurrence)
        {
            var request = new WebsiteHelperPhraseRequest { PageUrl = url, Phrase = phrase, Version = version, Occurrence = occurrence };
            return WebsiteHelperAction.PhraseRuleAsync(_engine, request, null, CancellationToken.None).GetAwaiter().GetResult();
        }

        // Saves the apps in runtime\config.json and runs the Programs page's check over them; the first row.
        private AppItem CheckSaved(params Dictionary<string, object>[] apps)
        {
            string config = Path.Combine(_root, "runtime", "config.json");
            File.WriteAllText(config, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "SchemaVersion", 4 }, { "Settings", new Dictionary<string, object>() }, { "Apps", apps } }));
            var repository = new ConfigRepository(config);
            repository.Load();
            var store = new AppLibraryStore(repository);
            store.Reload(true);
            new VersionCheckService(_engine, store).RunAsync(store.Items, true).GetAwaiter().GetResult();
            Assert.All(store.Items, r => Assert.Equal("", r.CheckError));
            return store.Items[0];
        }
    }
}
