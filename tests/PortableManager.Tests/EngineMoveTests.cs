/*
 * Runs move actions through the embedded engine against a temp folder tree holding two program
 * entries (Alpha, Beta under old) and one installer entry (Setup). The tests cover moving to the
 * default folder, moving to a chosen root with a preview and plan key, moving installer downloads,
 * and undoing a half-finished move at startup. Each test gets fresh files from the constructor and
 * reads results back from disk through ConfigRepository. Writing ALLOW_REAL_UPDATES.flag under
 * runtime with Unlock is what lets the engine move files. Without it, only changes that touch
 * config alone succeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    // Moving programs and installer files, run through the embedded engine as the manager page runs them.
    public class EngineMoveTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder; Dispose
        /// removes it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "pm-moves-" + Guid.NewGuid().ToString("N"));

        public EngineMoveTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "runtime"));
            Folder("old", "Alpha", "a.txt");
            Folder("old", "Beta", "b.txt");
            // Alpha and Beta start at relative paths under old. Setup's download records name
            // setup.exe with Size 3, matching its content abc. They also name other.exe with Size
            // 99, while its 16 bytes of text do not match, and gone.exe, which is never created.
            File.WriteAllText(Path.Combine(_root, "runtime", "config.json"), "{\"SchemaVersion\":4,\"Settings\":{\"DefaultAppDir\":\"Apps\"},\"Apps\":["
                + "{\"Name\":\"Alpha\",\"Id\":\"id-a\",\"InstallPath\":\"old/Alpha\"},{\"Name\":\"Beta\",\"Id\":\"id-b\",\"InstallPath\":\"old/Beta\"},"
                + "{\"Name\":\"Setup\",\"Id\":\"id-s\",\"Purpose\":\"Installer\",\"DownloadFolder\":\"dl\",\"InstallerDownloads\":["
                + "{\"Path\":\"dl/setup.exe\",\"Size\":3},{\"Path\":\"dl/other.exe\",\"Size\":99},{\"Path\":\"dl/gone.exe\",\"Size\":1}]}]}");
            Directory.CreateDirectory(Path.Combine(_root, "dl"));
            File.WriteAllText(Path.Combine(_root, "dl", "setup.exe"), "abc");
            File.WriteAllText(Path.Combine(_root, "dl", "other.exe"), "not the download");
        }

        /// <summary>
        /// Only an IOException during cleanup is ignored; any other exception still fails the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

        [Fact]
        public void DefaultFolderChangesThePathUnderTheDevLockAndMovesTheFolderOnlyWithoutIt()
        {
            // No flag exists yet, so a real Move of Alpha is refused, and the message names the
            // flag file.
            EngineResponse locked = Run("batchDefaultPath", Rows("Move", 0));
            Assert.False(locked.Success);
            Assert.Contains("ALLOW_REAL_UPDATES.flag", locked.Message);

            // PathOnly succeeds under the same lock. Beta's InstallPath becomes DefaultAppDir plus
            // its name, Apps\Beta, while its files stay in old.
            EngineResponse pathOnly = Run("batchDefaultPath", Rows("PathOnly", 1));
            Assert.True(pathOnly.Success, pathOnly.Message);
            Assert.Equal(1, EngineData.Int32(pathOnly.Data, "ChangedCount", -1));
            Assert.Equal(Path.Combine("Apps", "Beta"), InstallPath(1));
            Assert.True(File.Exists(Path.Combine(_root, "old", "Beta", "b.txt")));

            Unlock();
            // After Unlock, the same Move really moves Alpha: one completed move, no recovery
            // needed, the files under Apps and old\Alpha gone.
            EngineResponse moved = Run("batchDefaultPath", Rows("Move", 0));
            Assert.True(moved.Success, moved.Message);
            Assert.Equal(1, EngineData.Int32(moved.Data, "MoveCompletedCount", -1));
            Assert.False(EngineData.Boolean(moved.Data, "RecoveryRequired", true));
            Assert.Equal(Path.Combine("Apps", "Alpha"), InstallPath(0));
            Assert.True(File.Exists(Path.Combine(_root, "Apps", "Alpha", "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(_root, "old", "Alpha")));
        }

        [Fact]
        public void ChosenFolderPreviewBlocksAFullTargetAndAppliesOnlyTheConfirmedPlan()
        {
            // Unlocked first, so the preview's outcome depends only on what the target folder
            // holds.
            Unlock();
            string target = Path.Combine(_root, "target");
            // target\Beta already holds a file, so Beta's row (index 1) is expected to be blocked,
            // and the whole plan cannot be applied.
            Folder("target", "Beta", "taken.txt");
            CustomRootPreview blocked = Preview(target);
            Assert.False(blocked.CanApply);
            Assert.Equal(1, blocked.BlockedCount);
            Assert.Equal("막힘", blocked.Rows[1].Label(true));
            Assert.Contains("이미 파일", blocked.BlockText);

            // Deleting the file leaves an empty target\Beta, which the second preview is expected
            // to accept, planning moves for both apps.
            File.Delete(Path.Combine(target, "Beta", "taken.txt"));
            CustomRootPreview preview = Preview(target);
            Assert.True(preview.CanApply, preview.BlockText);
            Assert.Equal(2, preview.MoveCount);
            Assert.Equal(Path.Combine(target, "Alpha"), preview.Rows[0].NewFull);

            Dictionary<string, object> apply = Rows("Move", 0, 1);
            apply["Root"] = target;
            // The plan key from the blocked preview must be rejected. Only the current preview's
            // key lets batchCustomRoot run, so what is applied is the plan that was shown.
            apply["ExpectedPlanKey"] = blocked.PlanKey;
            Assert.False(Run("batchCustomRoot", apply).Success);
            apply["ExpectedPlanKey"] = preview.PlanKey;
            EngineResponse done = Run("batchCustomRoot", apply);
            Assert.True(done.Success, done.Message);
            Assert.Equal(2, EngineData.Int32(done.Data, "MoveCompletedCount", -1));
            // Although Root was passed as a full path, the stored InstallPath is target\Beta,
            // relative to _root.
            Assert.Equal(Path.Combine("target", "Beta"), InstallPath(1));
            Assert.True(File.Exists(Path.Combine(target, "Beta", "b.txt")));
        }

        [Fact]
        public void InstallerFolderMovesOnlyIdentifiedFilesAndRenamesOnANameClash()
        {
            // Without MoveFiles, Mode Default only changes Setup's DownloadFolder to Installers.
            // The preview counts one record with no file, gone.exe, and still allows the change.
            Dictionary<string, object> request = Installer(false);
            InstallerFolderPreview preview = InstallerFolderPreview.From(Run("installerFolderPreview", request).Data, false, false);
            Assert.Equal("Installers", preview.NewSetting);
            Assert.Equal(1, preview.Items[0].MissingCount);
            Assert.True(preview.CanApply);
            Assert.True(Run("installerFolderChange", request).Success);
            Assert.Equal("Installers", App(2)["DownloadFolder"]);
            // The setting changed, but setup.exe stays in dl because no files were moved.
            Assert.True(File.Exists(Path.Combine(_root, "dl", "setup.exe")));

            // Moving the files themselves is refused while the flag is absent.
            Assert.False(Run("installerFolderChange", Installer(true)).Success);
            Unlock();
            Directory.CreateDirectory(Path.Combine(_root, "Installers"));
            // A different setup.exe already in Installers forces a name clash for the moved file.
            File.WriteAllText(Path.Combine(_root, "Installers", "setup.exe"), "someone else's");
            preview = InstallerFolderPreview.From(Run("installerFolderPreview", Installer(true)).Data, false, true);
            Assert.Equal(1, preview.MoveCount);
            Assert.Equal(1, preview.KeptCount);
            EngineResponse moved = Run("installerFolderChange", Installer(true));
            Assert.True(moved.Success, moved.Message);
            Assert.Equal(1, EngineData.Int32(moved.Data, "MovedCount", -1));
            // Items[0] is Setup's result and its Moved[0] is the single moved file, which must
            // report Renamed.
            IDictionary<string, object> row = (IDictionary<string, object>)EngineData.List((IDictionary<string, object>)EngineData.List(moved.Data, "Items")[0], "Moved")[0];
            Assert.True(EngineData.Boolean(row, "Renamed", false));
            // The clash is resolved by adding " (2)" before the extension. The existing file keeps
            // its content, the moved file keeps abc, and the record's Path becomes the new full
            // path.
            string renamed = Path.Combine(_root, "Installers", "setup (2).exe");
            Assert.Equal("abc", File.ReadAllText(renamed));
            Assert.Equal("someone else's", File.ReadAllText(Path.Combine(_root, "Installers", "setup.exe")));
            Assert.True(File.Exists(Path.Combine(_root, "dl", "other.exe")));
            IDictionary<string, object> record = (IDictionary<string, object>)((IList)App(2)["InstallerDownloads"])[0];
            Assert.Equal(renamed, record["Path"]);
        }

        [Fact]
        public void StartupUndoesAHalfDoneMoveAndReportsTheFolders()
        {
            // A stop after Alpha moved and while Beta was being copied to another drive.
            Folder("new", "Alpha", "a.txt");
            // Alpha's old folder is deleted to match a finished move. Beta's old folder stays
            // intact, while new\Beta holds only a partial file.
            Directory.Delete(Path.Combine(_root, "old", "Alpha"), true);
            Folder("new", "Beta", "partial.txt");
            string journal = Path.Combine(_root, ".updater-transactions");
            Directory.CreateDirectory(journal);
            // The journal in .updater-transactions names Alpha's pending InstallPath change to
            // new/Alpha and two folder moves, Alpha in state Moved and Beta in state Pending.
            File.WriteAllText(Path.Combine(journal, "move-1.json"), "{\"Action\":\"batchCustomRoot\",\"Phase\":\"Move\",\"Apps\":["
                + "{\"Index\":0,\"Id\":\"id-a\",\"Name\":\"Alpha\",\"Field\":\"InstallPath\",\"Value\":\"new/Alpha\"}],\"Moves\":["
                + Move("Alpha", "Moved") + "," + Move("Beta", "Pending") + "]}");
            EngineResponse start = Run("startupRecovery", new Dictionary<string, object>());
            Assert.True(start.Success, start.Message);
            // One notice is expected per journal move. Recovery must put both folders back under
            // old, remove both new copies, delete the journal folder and leave Alpha's InstallPath
            // at old/Alpha.
            List<string> notices = EngineData.List(start.Data, "RecoveryNotices").Cast<string>().ToList();
            Assert.Equal(2, notices.Count);
            Assert.Contains(notices, n => n.StartsWith("'Alpha' 중단된 이동을 되돌렸습니다"));
            Assert.True(File.Exists(Path.Combine(_root, "old", "Alpha", "a.txt")));
            Assert.True(File.Exists(Path.Combine(_root, "old", "Beta", "b.txt")));
            Assert.False(Directory.Exists(Path.Combine(_root, "new", "Alpha")) || Directory.Exists(Path.Combine(_root, "new", "Beta")));
            Assert.False(Directory.Exists(journal));
            Assert.Equal("old/Alpha", InstallPath(0));
        }

        /// <summary>
        /// Builds one Moves entry of the journal as JSON text: a folder move from old\name to
        /// new\name under _root, with the given State.
        /// </summary>
        private string Move(string name, string state)
        {
            return "{\"Name\":\"" + name + "\",\"From\":\"" + Path.Combine(_root, "old", name) + "\",\"To\":\""
                + Path.Combine(_root, "new", name) + "\",\"Folder\":true,\"State\":\"" + state + "\"}";
        }

        /// <summary>
        /// Creates _root\parent\name holding one file whose content is the folder name.
        /// </summary>
        private void Folder(string parent, string name, string file)
        {
            Directory.CreateDirectory(Path.Combine(_root, parent, name));
            File.WriteAllText(Path.Combine(_root, parent, name, file), name);
        }

        /// <summary>
        /// An empty file is written; only the flag file's presence is used.
        /// </summary>
        private void Unlock() { File.WriteAllText(Path.Combine(_root, "runtime", "ALLOW_REAL_UPDATES.flag"), ""); }

        /// <summary>
        /// Indices pick apps by position in config, ExpectedNames come from the same positions, and
        /// ExpectedIds holds one empty string per index. Example: Rows("Move", 0, 1) gives Indices
        /// [0, 1] and ExpectedNames [Alpha, Beta].
        /// </summary>
        private static Dictionary<string, object> Rows(string mode, params int[] indices)
        {
            string[] names = { "Alpha", "Beta", "Setup" };
            return new Dictionary<string, object> {
                { "Indices", indices }, { "ExpectedNames", indices.Select(i => names[i]).ToArray() },
                { "ExpectedIds", indices.Select(i => "").ToArray() }, { "Mode", mode } };
        }

        /// <summary>
        /// Always targets index 2 (Setup) with Mode Default and an empty Target; move decides
        /// whether the files themselves are moved.
        /// </summary>
        private static Dictionary<string, object> Installer(bool move)
        {
            return new Dictionary<string, object> {
                { "Indices", new[] { 2 } }, { "ExpectedNames", new[] { "Setup" } }, { "Mode", "Default" }, { "Target", "" }, { "MoveFiles", move } };
        }

        private CustomRootPreview Preview(string root)
        {
            Dictionary<string, object> request = Rows("Move", 0, 1);
            request["Root"] = root;
            EngineResponse response = Run("batchCustomRootPreview", request);
            Assert.True(response.Success, response.Message);
            // The preview sits under the Preview key of the response data; a failed response fails
            // the test first.
            return CustomRootPreview.From(EngineData.Dictionary(response.Data, "Preview"));
        }

        private IDictionary<string, object> App(int index)
        {
            // A new repository is loaded from disk on each call, so it shows whatever the engine
            // last wrote.
            var config = new ConfigRepository(Path.Combine(_root, "runtime", "config.json"));
            config.Load();
            return (IDictionary<string, object>)config.Apps.ElementAt(index);
        }

        private string InstallPath(int index) { return EngineData.String(App(index), "InstallPath", ""); }

        private EngineResponse Run(string action, Dictionary<string, object> data)
        {
            var request = new EngineRequest { Action = action };
            // Copies the caller's pairs into the request as they are, so int and string arrays
            // keep their types.
            foreach (KeyValuePair<string, object> pair in data) request.Data[pair.Key] = pair.Value;
            // Each call creates a new engine on _root and waits for its result synchronously.
            return EmbeddedEngine.CreateEngine(_root).ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
