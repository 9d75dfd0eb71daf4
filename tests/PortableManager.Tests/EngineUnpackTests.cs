using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    // The folder picker's tree, the EXE extraction trial and recognising an existing install, through the
    // embedded engine and the stand-in server (stubs/upstream.py), read back by the C# readers the editor uses.
    public class EngineUnpackTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-unpack-" + Guid.NewGuid().ToString("N"));

        public EngineUnpackTests()
        {
            Assert.StartsWith("http://127.0.0.1:", UpstreamServer.BaseUrl);
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            string stubs = Path.GetDirectoryName(typeof(EngineUnpackTests).Assembly.Location);
            while (!File.Exists(Path.Combine(stubs, "stubs", "innounp"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");
            File.WriteAllText(ConfigPath, ("{'Settings':{'7ZipPath':'/usr/bin/7z','InnounpPath':'" + stubs + "/innounp','LessmsiPath':'" + stubs + "/lessmsi'},"
                + "'Apps':[{'Name':'Pix','InstallPath':'Apps/Pix','CurrentVersion':'1.0'}]}").Replace('\'', '"'));
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void LayoutTreeShowsTheNestedFoldersAndKeepsTheListUntilRecheck()
        {
            var portable = App("{'Name':'QV Portable','SourceType':'PortableApps','PortableAppsFolder':'QuickView Portable','PortableAppsFilePrefix':'QuickViewPortable'}");
            PromoteFolderTree tree = Layout(portable, false);
            // PortableApps is read with the move-up, which a launcher beside App\ skips.
            Assert.True(tree.ForMoveDirUp);
            Assert.True(tree.MoveDirUpSkipped);
            Assert.Null(tree.Alternate);
            Assert.Equal(new[] { "QuickViewPortable_2.5.0.paf.exe" }, tree.Assets);
            Assert.Equal(new[] { "QuickViewPortable.exe" }, tree.RootFiles);
            Assert.Equal(new[] { "App", @"App\QuickView" }, tree.Folders.Select(f => f.Path));
            Assert.Equal(new[] { "QuickView.exe" }, tree.Find(@"App\QuickView").Sample);
            Assert.Empty(tree.Find(@"App\QuickView").Conflicts);
            Assert.False(tree.FromCache);
            Assert.True(tree.DownloadedBytes > 0);
            Assert.True(Layout(portable, false).FromCache);
            Assert.False(Layout(portable, true).FromCache);

            // A single top folder: the tree for the other setting comes along.
            tree = Layout(App("{'Name':'Notely','Repo':'betaworks/notely','AssetRegex':'*_x64.7z'}"), false);
            Assert.Equal("Notely", tree.SingleTopFolder);
            Assert.Equal(new[] { "Notely.exe", "notely.ini" }, tree.ForSetting(true).RootFiles);
            Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "runtime", "work")).Where(d => !d.EndsWith("layout-cache")));
        }

        [Fact]
        public void ExtractionTrialUnpacksASelfExtractingInstallerWithoutRunningIt()
        {
            ExtractionTrialResult trial = Trial("nestpad/files/1.4/NestPad-1.4-setup.exe", "NestPad");
            Assert.True(trial.Usable, trial.Detail);
            Assert.Equal("MainExe", trial.Outcome);
            Assert.Equal("NestPad.exe", trial.ExpectedFile);
            // innounp is tried first and fails; 7-Zip opens it; everything sat in one top folder.
            Assert.False(trial.UseInnounp);
            Assert.False(trial.UseLessmsi);
            Assert.True(trial.MoveDirUp);
            Assert.Contains("파일 2개", trial.Detail);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "runtime", "work")));
        }

        [Fact]
        public void ExtractionTrialOfAFileNoToolOpensIsNotUsable()
        {
            ExtractionTrialResult trial = Trial("sevenpix/files/3.2/SevenPix-3.2-setup.exe", "SevenPix");
            Assert.False(trial.Usable);
            Assert.Equal("NotExtractable", trial.Outcome);
            Assert.Equal(new[] { "innounp(으)로 풀지 못했습니다.", "7-Zip(으)로 풀지 못했습니다." }, trial.Notes);
        }

        [Fact]
        public void RecognisesAnExistingInstallAndRecordsItsVersionForTheList()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Apps", "Pix"));
            // A managed EXE carries a version resource the engine can read on every platform.
            File.Copy(typeof(ExtractionTrialResult).Assembly.Location, Path.Combine(_root, "Apps", "Pix", "Pix.exe"));
            File.WriteAllText(Path.Combine(_root, "Apps", "Pix", "unins000.exe"), "MZ");
            var request = new EngineRequest { Action = "recognizeInstall" };
            request.Data["App"] = App("{'Name':'Pix','InstallPath':'Apps/Pix','CurrentVersion':'1.0'}");
            EngineResponse response = Run(request);
            Assert.True(response.Success, response.Message);
            RecognizeScan scan = RecognizeScan.From(response.Data);
            Assert.Equal("", scan.Refusal());
            Assert.Equal(new[] { "Pix.exe", "unins000.exe" }, scan.Candidates.Select(c => c.RelativePath));
            Assert.True(scan.Candidates[1].IsTool);
            RecognizeCandidate exe = scan.Candidates[0];
            Assert.StartsWith("1.4.", exe.Version);
            Assert.Equal("FileVersion", exe.Field);

            EngineResponse applied = Apply(exe.Version);
            Assert.True(applied.Success, applied.Message);
            var repository = new ConfigRepository(ConfigPath);
            repository.Load();
            var store = new AppLibraryStore(repository);
            store.Reload(true);
            AppItem row = store.Items.Single();
            Assert.Equal(exe.Version, row.CurrentVersion);
            Assert.Contains("Pix.exe의 파일 버전 " + exe.Version, AppStates.ExternalDescription(row.ExternalInstall));

            // An install this manager made is not replaced by a recognised one.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("\"Name\": \"Pix\",", "\"Name\": \"Pix\", \"LastTransactionId\": \"t1\","));
            Assert.Contains("이 관리자가 설치한 기록", Apply("2.0").Message);
        }

        private string ConfigPath { get { return Path.Combine(_root, "runtime", "config.json"); } }

        private static IDictionary<string, object> App(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json.Replace('\'', '"'));
        }

        private EngineResponse Run(EngineRequest request)
        {
            return EmbeddedEngine.CreateEngine(_root).ExecuteStreamingAsync(request, null, null, CancellationToken.None).GetAwaiter().GetResult();
        }

        private PromoteFolderTree Layout(IDictionary<string, object> app, bool refresh)
        {
            var request = new EngineRequest { Action = "layoutTree" };
            request.Data["App"] = app;
            if (refresh) request.Data["Refresh"] = true;
            EngineResponse response = Run(request);
            Assert.True(response.Success, response.Message);
            return PromoteFolderTree.From(EngineData.Dictionary(response.Data, "Tree"));
        }

        // As ProviderSwitchAction sends it for a picked SourceForge file, with the editor's delete list.
        private ExtractionTrialResult Trial(string file, string product)
        {
            var request = new EngineRequest { Action = "extractionTrial" };
            request.Data["SourceType"] = "SourceForge";
            request.Data["Url"] = "https://sourceforge.net/projects/" + file + "/download";
            request.Data["FileName"] = Path.GetFileName(file);
            request.Data["ProductName"] = product;
            request.Data["DeleteItems"] = new[] { "readme.txt" };
            request.Data["ArchiveDuplicateChoice"] = "";
            request.Data["MoveDirUp"] = false;
            request.Data["PromoteFolder"] = "";
            EngineResponse response = Run(request);
            Assert.True(response.Success, response.Message);
            return ExtractionTrialResult.From(EngineData.Dictionary(response.Data, "ExtractTrial"));
        }

        // As RecognizeExternalInstallNow records the choice of the dialog.
        private EngineResponse Apply(string version)
        {
            var request = new EngineRequest { Action = "applyExternalInstall" };
            request.Data["Index"] = 0;
            request.Data["ExpectedName"] = "Pix";
            request.Data["ExpectedId"] = "";
            request.Data["ExePath"] = "Pix.exe";
            request.Data["Version"] = version;
            request.Data["Source"] = "Exe";
            request.Data["Field"] = "FileVersion";
            return EmbeddedEngine.CreateEngine(_root).ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
