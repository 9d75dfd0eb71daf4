/*
 * Tests drive the embedded engine against throwaway project roots, each holding a
 * runtime/config.json built from literal app records, and read the file back through
 * AppLibraryStore to see what the engine wrote. Engine actions are called by name with key/value
 * data through Run, and results are judged by Success, Message and Data. The later tests drive
 * WinForms pages on the shared UI thread through OnUi and reach private fields and methods by
 * reflection through Member. Every root is listed in _roots and removed in Dispose, and
 * ProgramShareAction's static hooks are replaced for one test and reset to null afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using PortableManager.App.Pages;
using Xunit;

namespace PortableManager.Tests
{
    // The records jobs through the real engine: add, edit, inactive, delete, order, backup, share.
    public class RecordsEngineTests : IDisposable
    {
        /// <summary>
        /// A GitHub record with a fixed Id, CurrentVersion "1.0" and ETag "e1", so tests can check
        /// which of these values survive edits, backups and shares.
        /// </summary>
        private const string X = "{\"Name\":\"Xed\",\"SourceType\":\"GitHub\",\"Repo\":\"o/xed\",\"InstallPath\":\"Apps\\\\Xed\",\"Id\":\"11111111-1111-1111-1111-111111111111\",\"CurrentVersion\":\"1.0\",\"ETag\":\"e1\"}";
        /// <summary>
        /// A WinGet record with no Id; tests derive more records from it with string Replace, such
        /// as "Bee" or a second "yak" under another package id.
        /// </summary>
        private const string Y = "{\"Name\":\"yak\",\"SourceType\":\"WinGet\",\"WinGetPackageId\":\"y.yak\",\"InstallPath\":\"Apps\\\\yak\"}";
        /// <summary>
        /// Every root made by NewRoot, kept so Dispose can delete them all when the test class is
        /// disposed.
        /// </summary>
        private readonly List<string> _roots = new List<string>();

        /// <summary>
        /// Delete failures are swallowed, so a file still in use only leaves a temp folder behind
        /// and doesn't fail the test.
        /// </summary>
        public void Dispose() { foreach (string root in _roots) { try { Directory.Delete(root, true); } catch { } } }

        /// <summary>
        /// Writes a schema 4 config whose default app folder is "Apps" and whose Apps array holds
        /// the given records in order, so argument positions are the indices tests pass later:
        /// NewRoot(Y, X) puts yak at 0 and Xed at 1.
        /// </summary>
        private string NewRoot(params string[] apps)
        {
            string root = Path.Combine(Path.GetTempPath(), "pm-records-" + Guid.NewGuid().ToString("N"));
            _roots.Add(root);
            Directory.CreateDirectory(Path.Combine(root, "runtime"));
            File.WriteAllText(ConfigOf(root), "{\"SchemaVersion\":4,\"Settings\":{\"DefaultAppDir\":\"Apps\"},\"Apps\":[" + string.Join(",", apps) + "]}");
            return root;
        }

        private static string ConfigOf(string root) { return Path.Combine(root, "runtime", "config.json"); }

        /// <summary>
        /// Each call builds a fresh engine and blocks until the request finishes, so every Run sees
        /// the config exactly as the previous call left it.
        /// </summary>
        private static EngineResponse Run(string root, string action, params object[] pairs)
        {
            EngineRequest request = new EngineRequest { Action = action };
            // Pairs alternate key and value: ("Indices", new[] { 1 }) sets Data["Indices"]; an odd
            // count would read past the end of the array.
            for (int i = 0; i < pairs.Length; i += 2) request.Data[(string)pairs[i]] = pairs[i + 1];
            return EmbeddedEngine.CreateEngine(root).ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
        }

        private static AppLibraryStore Store(string root)
        {
            // Reloading with true rereads the file, so a store built after a Run sees the engine's
            // writes rather than an earlier state.
            AppLibraryStore store = new AppLibraryStore(new ConfigRepository(ConfigOf(root)));
            store.Reload(true);
            return store;
        }

        /// <summary>
        /// The comma-joined names in list order, so one assertion checks both which records exist
        /// and their order.
        /// </summary>
        private static string Names(string root) { return string.Join(",", Store(root).Items.Select(i => i.Name)); }

        [Fact]
        public void EditorSaveKeepsRecordsAnUpdateWroteAndRefusesAnOverlappingFolder()
        {
            string root = NewRoot(Y, X);
            // A copy of the stored dictionary, so edits to it stand for the editor's unsaved state
            // and don't touch the store.
            Dictionary<string, object> edited = new Dictionary<string, object>(Store(root).FindByName("Xed").Raw);
            // The snapshot the editor opened with; the engine compares it with the current record
            // to tell the editor's changes from changes made meanwhile.
            Dictionary<string, object> loaded = new Dictionary<string, object> { { "Id", edited["Id"] }, { "CurrentVersion", "1.0" }, { "ETag", "e1" } };
            edited["Name"] = "Xed2";
            edited["ProcessName"] = "xed.exe";
            // An update finished while the editor was open.
            File.WriteAllText(ConfigOf(root), File.ReadAllText(ConfigOf(root)).Replace("\"1.0\"", "\"2.0\""));
            // Index 1 with ExpectedName "Xed" matches Xed's slot, since NewRoot(Y, X) put it
            // second.
            EngineResponse saved = Run(root, "saveExistingApp", "App", edited, "Index", 1, "ExpectedName", "Xed", "Base", loaded);
            Assert.True(saved.Success, saved.Message);
            IDictionary<string, object> raw = Store(root).FindByName("Xed2").Raw;
            // The update's "2.0" is kept while the editor's Name and ProcessName are applied, and
            // the Id is left unchanged.
            Assert.Equal("2.0", raw["CurrentVersion"]);
            Assert.Equal("xed.exe", raw["ProcessName"]);
            Assert.Equal("11111111-1111-1111-1111-111111111111", raw["Id"]);
            // Saving again with ExpectedName "Xed" after the rename to Xed2 is refused with a
            // message.
            Assert.Contains("변경되었습니다", Run(root, "saveExistingApp", "App", edited, "Index", 1, "ExpectedName", "Xed", "Base", loaded).Message);
            // A folder nested inside yak's "Apps\yak" counts as overlapping, and the refusal
            // message quotes the other record's name.
            edited["InstallPath"] = "Apps\\yak\\sub";
            Assert.Contains("'yak'", Run(root, "saveExistingApp", "App", edited, "Index", 1, "ExpectedName", "Xed2", "Base", loaded).Message);
        }

        [Fact]
        public void RegistrationsAreDeletedByTheFastPathOrByTheEngine()
        {
            // Zed has no SourceType or Id, so removal can match it by name alone.
            string root = NewRoot(X, Y, "{\"Name\":\"Zed\",\"Repo\":\"o/z\",\"InstallPath\":\"Apps\\\\Zed\"}");
            // The fast path removes index 0 straight from the config without the engine; the list
            // is then yak, Zed, so Zed sits at index 1.
            Assert.Equal(RegistrationRemovalOutcome.Done, RegistrationRemoval.TryRemove(ConfigOf(root), new[] { 0 }, new[] { "Xed" }).Outcome);
            // Test-ready artefacts send the removal to the engine.
            File.WriteAllText(Path.Combine(root, "runtime", "ALLOW_REAL_UPDATES.flag"), "");
            Assert.Equal(RegistrationRemovalOutcome.UseEngine, RegistrationRemoval.TryRemove(ConfigOf(root), new[] { 1 }, new[] { "Zed" }).Outcome);
            // A pending file under .updater-transactions makes the engine refuse the removal
            // below.
            Directory.CreateDirectory(Path.Combine(root, ".updater-transactions"));
            File.WriteAllText(Path.Combine(root, ".updater-transactions", "txn-1.json"), "{}");
            Assert.False(Run(root, "removeApps", "Indices", new[] { 1 }, "ExpectedNames", new[] { "Zed" }, "ExpectedIds", new[] { "" }).Success);
            File.Delete(Path.Combine(root, ".updater-transactions", "txn-1.json"));
            // Index 1 appears twice but is removed once, so Removed is 1 and only yak remains.
            EngineResponse removed = Run(root, "removeApps", "Indices", new[] { 1, 1 }, "ExpectedNames", new[] { "Zed", "Zed" }, "ExpectedIds", new[] { "", "" });
            Assert.True(removed.Success, removed.Message);
            Assert.Equal(1, EngineData.Int32(removed.Data, "Removed", 0));
            Assert.Equal("yak", Names(root));
            // Removing records leaves the project root in place.
            Assert.True(Directory.Exists(root));
        }

        [Fact]
        public void BackupOfSelectedProgramsRestoresIntoAnotherConfigWithTheirMemos()
        {
            // Xed gains a stored archive password whose protected value is "blob", so the test can
            // show that value never reaches the backup file.
            string source = NewRoot(Y, X.Replace("\"ETag\"", "\"ArchivePasswordMode\":\"Stored\",\"ArchivePasswordProtected\":\"blob\",\"ETag\""));
            // The target's only record, "Other", already uses Xed's Id, so restoring Xed there has
            // to give it a new Id.
            string target = NewRoot(Y.Replace("yak", "Other").Replace("}", ",\"Id\":\"11111111-1111-1111-1111-111111111111\"}"));
            string file = Path.Combine(source, "Backups", "AppSettings.json");
            AppItem xed = Store(source).FindByName("Xed");
            MemoStore memos = new MemoStore(Path.Combine(source, "runtime"));
            // Memos are keyed by engine id and program name.
            memos.Set(xed.EngineId, "Xed", "메모");
            EngineResponse exported = Run(source, "exportAppSettings", "Indices", new[] { 1 }, "ExpectedNames", new[] { "Xed" }, "OutputPath", file);
            Assert.True(exported.Success, exported.Message);
            // WriteSidecar writes the memo next to the backup path the engine reported and returns
            // how many it wrote, here 1.
            Assert.Equal(1, memos.WriteSidecar(EngineData.String(exported.Data, "Path"), new[] { xed }));
            Assert.DoesNotContain("blob", File.ReadAllText(file));

            EngineResponse restored = Run(target, "importAppSettings", "InputPath", file);
            Assert.True(restored.Success, restored.Message);
            IDictionary<string, object> raw = Store(target).FindByName("Xed").Raw;
            // A restored record drops its ETag and gets a fresh Id, which the response also lists
            // under "Ids".
            Assert.False(raw.ContainsKey("ETag"));
            Assert.NotEqual("11111111-1111-1111-1111-111111111111", raw["Id"]);
            Assert.Equal(raw["Id"], EngineData.List(restored.Data, "Ids")[0]);
            MemoStore restoredMemos = new MemoStore(Path.Combine(target, "runtime"));
            // Memos are matched to restored programs by name and stored under the Id each one got
            // in the target.
            restoredMemos.ImportSidecar(file, new List<RestoredProgram> { new RestoredProgram { Name = "Xed", EngineId = (string)raw["Id"] } });
            Assert.Equal("메모", restoredMemos.Get((string)raw["Id"], "Xed"));
            // A memo the user wrote here before the program had an id is kept, not hidden by the imported one.
            MemoStore ownMemos = new MemoStore(Path.Combine(target, "own"));
            ownMemos.Set("", "Xed", "내 메모");
            // The count of 0 shows the sidecar memo was skipped because a memo for "Xed" already
            // existed here.
            Assert.Equal(0, ownMemos.ImportSidecar(file, new List<RestoredProgram> { new RestoredProgram { Name = "Xed", EngineId = (string)raw["Id"] } }));
            Assert.Equal("내 메모", ownMemos.Get((string)raw["Id"], "Xed"));
            // A name already in the list cancels the whole restore.
            Assert.Contains("Xed", Run(target, "importAppSettings", "InputPath", file).Message);
            // The refused second restore left the list as it was after the first.
            Assert.Equal("Other,Xed", Names(target));
        }

        [Fact]
        public void SharedSettingsTravelAsPmshareAndRegisterAllOrNothing()
        {
            // yak gains an allowed host and a DeleteItems list, so the share review can report
            // them as effects.
            string source = NewRoot(X, Y.Replace("}", ",\"WebsiteAllowedHosts\":\"cdn.example.org\",\"DeleteItems\":[\"old\"]}"));
            EngineResponse exported = Run(source, "shareExport", "Indices", new[] { 0, 1 }, "ExpectedNames", new[] { "Xed", "yak" }, "ExpectedIds", new[] { "", "" });
            Assert.True(exported.Success, exported.Message);
            string json = EngineData.String(exported.Data, "Json");
            // A share holds only settings that travel, so machine-specific values such as the
            // install folder and installed version stay out.
            Assert.DoesNotContain("InstallPath", json);
            Assert.DoesNotContain("CurrentVersion", json);
            // Encode wraps the JSON in a text block with "Bytes:" and "Version: 1" header lines; a
            // wrong byte count reads as Damaged and a higher format version as NeedsNewerApp.
            string text = ProgramShareCodec.Encode(json, EngineData.Int32(exported.Data, "Count", 0));
            Assert.Equal(ShareReadKind.Damaged, ProgramShareCodec.Decode(text.Replace("Bytes: ", "Bytes: 1"), AppVersion.Display).Kind);
            Assert.Equal(ShareReadKind.NeedsNewerApp, ProgramShareCodec.Decode(text.Replace("\r\nVersion: 1", "\r\nVersion: 2"), AppVersion.Display).Kind);
            ShareReadResult read = ProgramShareCodec.Decode(text, AppVersion.Display);
            Assert.Equal(ShareReadKind.Ok, read.Kind);

            // The receiver already has Xed from the same repository and another "yak".
            string target = NewRoot(X, Y.Replace("y.yak", "other.yak"));
            ShareInspection inspection = ShareInspection.From(Run(target, "shareInspect", "Json", read.Json).Data);
            // Xed matches an existing record from the same repository, so it is reported as a
            // duplicate.
            Assert.Equal("Duplicate", inspection.Rows[0].Status);
            ShareRow yak = inspection.Rows[1];
            Assert.Equal("NameTaken", yak.Status);
            // yak's name is taken by a different package, so the review proposes "yak (2)" with a
            // matching folder under Apps.
            Assert.Equal("yak (2)", yak.Name);
            Assert.Equal(Path.Combine("Apps", "yak (2)"), yak.InstallPath);
            Assert.Equal("cdn.example.org", yak.Hosts.Single().Host);
            // The allowed host is listed alongside a warning line among the row's effects.
            Assert.Contains(yak.Effects, e => e.StartsWith("[주의]"));
            // One decision per row, keyed by Position, including only the rows the review marked
            // registrable.
            object[] decisions = inspection.Rows.Select(r => (object)new Dictionary<string, object> { { "Position", r.Position }, { "Include", r.Registrable } }).ToArray();
            // ConfigKey ties registration to the config state the review saw.
            EngineResponse registered = Run(target, "shareRegister", "Json", read.Json, "Decisions", decisions, "ConfigKey", inspection.ConfigKey);
            Assert.True(registered.Success, registered.Message);
            // The duplicate Xed is counted rather than registered, and yak (2) is saved with the
            // folder the review proposed.
            Assert.Equal(1, EngineData.Int32(registered.Data, "Duplicates", 0));
            Assert.Equal(Path.Combine("Apps", "yak (2)"), Store(target).FindByName("yak (2)").InstallPath);
            // The list changed since the review: nothing more is registered.
            Assert.False(Run(target, "shareRegister", "Json", read.Json, "Decisions", decisions, "ConfigKey", inspection.ConfigKey).Success);
            // Only the first registration added a record.
            Assert.Equal("Xed,yak,yak (2)", Names(target));
        }

        [Fact]
        public void TheRowGuardRefusesAStaleBatchAndABusyLockAnswersEngineBusy()
        {
            string root = NewRoot(X, Y);
            // Taken before any call, so the final assertion can show that every refused call left
            // the file untouched.
            string before = File.ReadAllText(ConfigOf(root));
            // Index 0 expects "Other" but holds Xed, so the whole batch is refused, including
            // index 1, which does match.
            Assert.Contains("외부에서 변경", Run(root, "setAppsInactive", "Indices", new[] { 1, 0 }, "ExpectedNames", new[] { "yak", "Other" }, "ExpectedIds", new[] { "", "" }, "Inactive", true).Message);
            // Xed's name matches but its expected Id doesn't, and that alone refuses the export.
            Assert.Contains("외부에서 변경", Run(root, "shareExport", "Indices", new[] { 0 }, "ExpectedNames", new[] { "Xed" }, "ExpectedIds", new[] { "22222222-2222-2222-2222-222222222222" }).Message);
            // Index 5 is past the end of a two-record list.
            Assert.Contains("바뀌었습니다", Run(root, "removeApps", "Indices", new[] { 0, 5 }, "ExpectedNames", new[] { "Xed", "yak" }).Message);
            // Expected keys are "#position:name"; the list is Xed, yak, so the stated order is
            // wrong and the move is refused.
            Assert.Contains("목록이 바뀌었습니다", Run(root, "moveAppOrder", "ExpectedKeys", new[] { "#0:yak", "#1:Xed" }, "NewOrder", new[] { 1, 0 }).Message);
            // Another engine process holds the mutation lock meanwhile.
            string held = Path.Combine(root, "held");
            // The helper process loads the engine core, takes the mutation lock, writes the marker
            // file, then polls until the marker is gone, holding the lock all the while.
            string script = ". '" + EmbeddedEngine.Prepare().CorePath + "'; Initialize-EngineContext -ProjectRoot '" + root
                + "'; [void](Enter-EngineMutationLock); Set-Content '" + held + "' 1; while (Test-Path '" + held + "') { Start-Sleep -Milliseconds 50 }";
            using (Process holder = Process.Start(new ProcessStartInfo(ProcessPowerShellEngine.FindPowerShell(), "-NoProfile -Command \"" + script + "\"") { UseShellExecute = false }))
            {
                // Waits up to 600 × 50 ms, that is 30 seconds, for the marker that proves the lock
                // is held.
                for (int i = 0; i < 600 && !File.Exists(held); i++) Thread.Sleep(50);
                Assert.True(File.Exists(held), "the holder did not take the lock");
                // While the other process holds the lock, this call returns an ENGINE_BUSY error
                // code.
                EngineResponse busy = Run(root, "removeApps", "Indices", new[] { 0 }, "ExpectedNames", new[] { "Xed" });
                // Deleting the marker ends the helper's loop so it exits and frees the lock, and
                // this happens before the assertion so a failure can't leave the helper running.
                File.Delete(held);
                holder.WaitForExit(10000);
                Assert.Equal("ENGINE_BUSY", EngineData.String(busy.Data, "ErrorCode"));
            }
            // Neither the refused batches nor the busy call changed the config.
            Assert.Equal(before, File.ReadAllText(ConfigOf(root)));
        }

        // Page scenarios run on the one UI thread of the test run (Mono keeps its windowing on one
        // thread), pumping messages until each ends.
        private static readonly BlockingCollection<Action> UiWork = UiThread.Queue;

        /// <summary>
        /// Queues the scenario on the UI thread and blocks the calling thread until it ends; there
        /// the task is started and messages are pumped every 5 ms, so continuations posted to the
        /// UI thread can run until the task completes.
        /// </summary>
        internal static void OnUi(Func<Task> scenario)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        Task task = scenario();
                        while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                        // Rethrows the task's own exception rather than an AggregateException, so
                        // the catch below records the real failure.
                        task.GetAwaiter().GetResult();
                    }
                    catch (Exception error) { failure = error; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            // Rethrows on the test thread with the UI thread's stack trace kept, so xUnit reports
            // the scenario's own assertion.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Looks up a private instance field by name first and reads it; otherwise it invokes the
        /// private instance method of that name with args, and a name matching neither makes the
        /// call throw.
        /// </summary>
        internal static object Member(object page, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo field = page.GetType().GetField(name, flags);
            return field != null ? field.GetValue(page) : page.GetType().GetMethod(name, flags).Invoke(page, args);
        }

        [Fact]
        public void AddPageCreatesAManualEntryForEachListAddsItAndRefusesAnEmptyName()
        {
            string root = NewRoot(X);
            ConfigRepository repository = new ConfigRepository(ConfigOf(root));
            repository.Load();
            OnUi(async () =>
            {
                using (AddProgramPage page = new AddProgramPage(repository, EmbeddedEngine.CreateEngine(root)))
                {
                    // Picks the GitHub provider, so the manual entry treats the name field as a
                    // GitHub repository.
                    Member(page, "SearchInProvider", "GitHub");
                    TextBox name = (TextBox)Member(page, "_manualName");
                    name.Text = " ";
                    // The click handler is called with a null sender and awaited, because it
                    // returns a Task.
                    await (Task)Member(page, "ManualCreateClick", null, EventArgs.Empty);
                    Assert.Equal("프로그램 이름을 입력해주세요.", ((Label)Member(page, "_manualGuide")).Text);
                    // The empty purpose is the plain list; each purpose adds its own "tool" entry.
                    foreach (string purpose in new[] { "", "VersionOnly", "Installer" })
                    {
                        page.Purpose = purpose;
                        // A repository address goes into Repo; "tool" becomes the name.
                        name.Text = "https://github.com/owner/tool";
                        await (Task)Member(page, "ManualCreateClick", null, EventArgs.Empty);
                        Assert.True(await page.AddPreparedAppAsync(), purpose);
                        // FindByName with the purpose tells apart the three entries named "tool".
                        Assert.Equal("owner/tool", Store(root).FindByName("tool", purpose).Raw["Repo"]);
                    }
                }
            });
        }

        [Fact]
        public void SharedSettingsGoToClipboardAndFileAndTheAddPageRegistersThemAfterThePreview()
        {
            string source = NewRoot(X, Y);
            string target = NewRoot();
            string clipboard = null;
            string file = Path.Combine(source, "shared.pmshare");
            List<string> told = new List<string>();
            int previewRows = 0;
            // Hooks replace the clipboard, save dialog, notification and import preview, so the
            // test runs without real dialogs; the finally block puts them back to null.
            ProgramShareAction.ClipboardWriter = text => { clipboard = text; return true; };
            ProgramShareAction.SavePathPicker = suggested => file;
            ProgramShareAction.Notify = (title, text, icon) => told.Add(text);
            ProgramShareAction.ImportConfirm = dialog => { previewRows = dialog.RowCount; return DialogResult.OK; };
            try
            {
                OnUi(async () =>
                {
                    IUpdaterEngine engine = EmbeddedEngine.CreateEngine(source);
                    // false sends all records to the clipboard; the returned status names the
                    // count and the target.
                    Assert.Equal("설정 공유 2개 · 클립보드", await ProgramShareAction.ExportAsync(null, engine, Store(source).Items, false, CancellationToken.None));
                    // true writes only the first record to the path the picker hook returns.
                    Assert.Equal("설정 공유 1개 · 파일", await ProgramShareAction.ExportAsync(null, engine, Store(source).Items.Take(1).ToList(), true, CancellationToken.None));
                    Assert.Equal(ShareReadKind.Ok, ProgramShareCodec.Decode(File.ReadAllText(file), AppVersion.Display).Kind);
                    ConfigRepository repository = new ConfigRepository(ConfigOf(target));
                    repository.Load();
                    using (AddProgramPage page = new AddProgramPage(repository, EmbeddedEngine.CreateEngine(target)))
                    {
                        string damaged = clipboard;
                        // A copy with a wrong byte count is rejected before any preview, and the
                        // notification carries the codec's damaged message.
                        ProgramShareAction.ClipboardReader = () => damaged.Replace("Bytes: ", "Bytes: 9");
                        await page.PressImportAsync(false);
                        Assert.Equal(ProgramShareCodec.DamagedMessage, told.Last());
                        ProgramShareAction.ClipboardReader = () => clipboard;
                        await page.PressImportAsync(false);
                        // With the intact text, the preview confirms and both records register.
                        Assert.Equal("2개 등록 · 0개 이미 등록됨", page.ImportStatusText);
                    }
                });
                // Checked after OnUi returns, so the values set by the hooks are read once the
                // page work is done.
                Assert.Equal(2, previewRows);
                Assert.Equal("Xed,yak", Names(target));
            }
            finally
            {
                ProgramShareAction.ClipboardWriter = null;
                ProgramShareAction.ClipboardReader = null;
                ProgramShareAction.SavePathPicker = null;
                ProgramShareAction.Notify = null;
                ProgramShareAction.ImportConfirm = null;
            }
        }

        /// <summary>
        /// Loads the config and fills the page, so its private _store holds the records before a
        /// test reaches into it.
        /// </summary>
        private static ProgramManagerPage ManagerPage(string root)
        {
            ConfigRepository repository = new ConfigRepository(ConfigOf(root));
            repository.Load();
            ProgramManagerPage page = new ProgramManagerPage(repository, EmbeddedEngine.CreateEngine(root));
            page.RefreshPage();
            return page;
        }

        [Fact]
        public void ManagerPageEditorFillsTheDefaultFolderAsksBeforeLeavingAndSaves()
        {
            // Xed starts under "Old", so asking for the default folder visibly changes it to
            // "Apps\Xed".
            string root = NewRoot(X.Replace("Apps\\\\Xed", "Old\\\\Xed"), Y);
            List<string> asked = new List<string>();
            OnUi(async () =>
            {
                using (ProgramManagerPage page = ManagerPage(root))
                {
                    AppLibraryStore store = (AppLibraryStore)Member(page, "_store");
                    Member(page, "BeginEditRow", store.FindByName("Xed"));
                    await page.RequestDefaultInstallPathAsync();
                    Assert.Equal(Path.Combine("Apps", "Xed"), ((AppEditorControl)Member(page, "_editor")).InstallPathText);
                    // The first prompt answers KeepEditing, so leaving fails; the second answers
                    // Save, so the edit is written and leaving succeeds.
                    page.UnsavedPrompt = name => { asked.Add(name); return asked.Count == 1 ? UnsavedChoice.KeepEditing : UnsavedChoice.Save; };
                    Assert.False(await page.TryLeaveEditorAsync());
                    Assert.True(await page.TryLeaveEditorAsync());
                }
            });
            // Both prompts named the record being edited.
            Assert.Equal(new[] { "Xed", "Xed" }, asked);
            IDictionary<string, object> raw = Store(root).FindByName("Xed").Raw;
            Assert.Equal(Path.Combine("Apps", "Xed"), raw["InstallPath"]);
            // The save changed the folder and kept the installed version.
            Assert.Equal("1.0", raw["CurrentVersion"]);
        }

        [Fact]
        public void ManagerPageMovesToInactiveAndBackSortsByNameAndKeepsADraggedOrder()
        {
            // The list starts as yak, Xed, Bee, so sorting and dragging both change the order
            // visibly.
            string root = NewRoot(Y, X, Y.Replace("yak", "Bee"));
            OnUi(async () =>
            {
                using (ProgramManagerPage page = ManagerPage(root))
                {
                    AppLibraryStore store = (AppLibraryStore)Member(page, "_store");
                    List<AppItem> xed = new List<AppItem> { store.FindByName("Xed") };
                    // A null result means the work ran without an error message; the config is
                    // reread each time to confirm the flag.
                    Assert.Null(await (Task<string>)Member(page, "SetInactiveWork", xed, true));
                    Assert.True(AppStates.IsInactive(Store(root).FindByName("Xed").Raw));
                    Assert.Null(await (Task<string>)Member(page, "SetInactiveWork", new List<AppItem> { store.FindByName("Xed") }, false));
                    Assert.False(AppStates.IsInactive(Store(root).FindByName("Xed").Raw));
                    await (Task)Member(page, "SortByNameAsync");
                    Assert.Equal("Bee,Xed,yak", Names(root));
                    // The move isn't awaited, so the loop polls for up to 200 × 25 ms, five
                    // seconds, until the config shows the new order.
                    Member(page, "MoveRowToIndexAsync", store.FindByName("yak"), 0);
                    for (int i = 0; i < 200 && Names(root) != "yak,Bee,Xed"; i++) await Task.Delay(25);
                    Assert.Equal("yak,Bee,Xed", Names(root));
                }
            });
        }
    }
}
