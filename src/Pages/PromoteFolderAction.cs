/*
 * Prepares the folder tree that the editor's folder-picker dialog shows for the app being edited.
 * RunAsync builds the app settings, derives a shape key and a session key, and reuses a tree from
 * the editor cache or the static session cache. If neither has a usable tree, PrepareAsync sends a
 * "layoutTree" request to the engine and streams its progress into the editor status. A stop
 * callback, the caller's token and the editor's LoadGeneration decide whether a fetched tree may
 * still be used. Choosing Retry in the dialog loops back with a forced refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // [PatcherMgr] 폴더 고르기 준비. 엔진에 이번 배포 파일의 폴더 트리를 요청하고, 받은 트리는 세션에만 둔다.
    // 받지 못하거나 멈추면 아무 것도 쓰지 않고 '바꾼 설정 없음'으로 끝낸다.
    internal static class PromoteFolderAction
    {
        internal const string Status = "폴더 목록 준비 중 (이번 배포 파일로 폴더만 확인 · 설치 · 저장 안 함)";
        internal const string StoppedStatus = "폴더 목록 준비를 멈췄습니다 (바꾼 설정 없음).";

        // [PatcherMgr] 폴더 트리 세션 캐시 — 키는 '앱 식별(Id, 없으면 이름) + 트리 키(TreeKey)'이다.
        // 최근에 쓴 20개만 남긴다.
        private static readonly Dictionary<string, PromoteFolderTree> SessionTrees = new Dictionary<string, PromoteFolderTree>(StringComparer.Ordinal);
        /// <summary>
        /// Keys are held oldest-stored first, so index 0 is evicted first. Reading through
        /// SessionTree does not move a key; only KeepSessionTree does.
        /// </summary>
        private static readonly List<string> SessionOrder = new List<string>();

        internal static string SessionKey(IDictionary<string, object> app, string treeKey)
        {
            var id = EngineData.String(app, "Id", "").Trim();
            // Example: Id " MyApp " gives "id:myapp" plus the unit separator plus treeKey. With no
            // Id and Name "Foo", it gives "draft:Foo"; the name keeps its case and is compared
            // ordinally.
            return (id.Length > 0 ? "id:" + id.ToLowerInvariant() : "draft:" + EngineData.String(app, "Name", "").Trim()) + "\u001F" + treeKey;
        }

        internal static PromoteFolderTree SessionTree(string key)
        {
            PromoteFolderTree tree;
            if (!SessionTrees.TryGetValue(key, out tree))
            {
                return null;
            }
            return tree;
        }

        internal static void KeepSessionTree(string key, PromoteFolderTree tree)
        {
            // Null trees are ignored, so a failed fetch never overwrites or evicts a cached tree.
            if (tree == null)
            {
                return;
            }
            SessionTrees[key] = tree;
            // Remove then Add moves an overwritten key to the newest end of the order list.
            SessionOrder.Remove(key);
            SessionOrder.Add(key);
            // Example: storing a 21st distinct key removes the key stored first from both
            // collections.
            while (SessionOrder.Count > 20)
            {
                SessionTrees.Remove(SessionOrder[0]);
                SessionOrder.RemoveAt(0);
            }
        }

        internal static void ForgetSessionTrees()
        {
            SessionTrees.Clear();
            SessionOrder.Clear();
        }

        // [PatcherMgr] 캐시에 맞는 트리가 있으면 그대로 고르기 창을 열고, 없거나 다시 받기를 고르면 엔진에서 새로 받는다.
        public static async Task RunAsync(AppEditorControl editor, IUpdaterEngine engine, CancellationToken token)
        {
            if (editor == null || engine == null)
            {
                return;
            }
            var app = editor.BuildApp();
            if (app == null)
            {
                return;
            }
            var key = TreeKey(app);
            var session = SessionKey(app, key);
            var moveDirUp = EngineData.Boolean(app, "MoveDirUp", false);
            // A PortableApps source forces moveDirUp to true whatever the stored setting is.
            if (string.Equals(EngineData.String(app, "SourceType", "").Trim(), "PortableApps", StringComparison.OrdinalIgnoreCase))
            {
                moveDirUp = true;
            }
            // The editor's cache, keyed only by tree shape, is checked before the session cache.
            // ForSetting can yield null, which also leads to a fetch.
            var hit = editor.CachedPromoteTree(key) ?? SessionTree(session);
            var tree = hit == null ? null : hit.ForSetting(moveDirUp);
            var refresh = false;
            while (true)
            {
                if (tree == null || refresh)
                {
                    tree = await PrepareAsync(editor, engine, app, refresh, token);
                    if (tree == null)
                    {
                        return;   // 받지 못했거나 멈췄다 — 아무 것도 바꾸지 않고 끝낸다
                    }
                    // The engine may return a tree built for the other MoveDirUp value. It is then
                    // marked as fixed by the engine and loses its alternate variant.
                    if (tree.ForMoveDirUp != moveDirUp)
                    {
                        tree.SettingFixedByEngine = true;
                        tree.Alternate = null;
                    }
                    // The session cache keeps the whole fetched tree before it is narrowed to the
                    // current setting.
                    KeepSessionTree(session, tree);
                    // If no variant matches the setting, the fetched tree is used as it stands.
                    tree = tree.ForSetting(moveDirUp) ?? tree;
                }
                editor.KeepPromoteTree(key, tree);
                // Only Retry loops. Any other dialog result ends the action, leaving the tree
                // cached.
                if (editor.ShowPromoteFolderPicker(tree) != DialogResult.Retry)
                {
                    return;
                }
                refresh = true;   // 다시 받기를 고르면 출처를 다시 확인해 받는다
            }
        }

        // 늦게 끝나는 작업의 예외를 관찰만 해 둔다.
        private static void Forget(Task task)
        {
            if (task == null)
            {
                return;
            }
            // Reading Exception marks a faulted, abandoned task's error as observed, so it is not
            // reported later as an unobserved task exception.
            task.ContinueWith(t => { if (t.IsFaulted) { GC.KeepAlive(t.Exception); } },
                TaskContinuationOptions.ExecuteSynchronously);
        }

        private static async Task<PromoteFolderTree> PrepareAsync(AppEditorControl editor, IUpdaterEngine engine, IDictionary<string, object> app, bool refresh, CancellationToken token)
        {
            // The generation is captured so that a different app loaded during the fetch makes
            // late progress and results be dropped.
            var generation = editor.LoadGeneration;
            var stopped = new TaskCompletionSource<bool>();
            Action<EngineProgress> onProgress = p =>
            {
                // Progress that arrives after EndPreparation, or for an older generation, is
                // ignored.
                if (p != null && editor.LoadGeneration == generation && editor.IsPreparing)
                {
                    editor.SetStatus(DescribeProgress(p));
                }
            };
            Action onStop;
            // The linked source cancels the engine call when either the caller's token or the stop
            // button fires.
            using (var stop = new CancellationTokenSource())
            using (var all = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token))
            {
                onStop = () =>
                {
                    // onStop can run after the using block has disposed stop. The dispose error is
                    // swallowed, and stopped is still completed.
                    try { if (!stop.IsCancellationRequested) { stop.Cancel(); } }
                    catch (ObjectDisposedException)
                    {
                    }
                    stopped.TrySetResult(true);
                };
                editor.BeginPreparation(Status + (refresh ? " · 다시 확인" : ""), onStop);
                Task<EngineResponse> work = null;
                try
                {
                    var request = new EngineRequest { Action = "layoutTree" };
                    request.Data["App"] = app;
                    if (refresh)
                    {
                        request.Data["Refresh"] = true;
                    }
                    var progress = new Progress<EngineProgress>(onProgress);
                    work = engine.ExecuteStreamingAsync(request, progress, null, all.Token);
                    // 멈추기가 눌리면 작업이 끝나기를 기다리지 않고 '바꾼 설정 없음'으로 끝낸다.
                    var winner = await Task.WhenAny(work, stopped.Task);
                    // The work may complete at the same moment as a stop. The stop wins, and the
                    // result is discarded.
                    if (!ReferenceEquals(winner, work) || stop.IsCancellationRequested)
                    {
                        Forget(work);
                        if (editor.LoadGeneration == generation)
                        {
                            editor.EndPreparation(StoppedStatus);
                        }
                        return null;
                    }
                    var response = await work;
                    // No status is written here, because the editor now belongs to another
                    // selection.
                    if (editor.LoadGeneration != generation)
                    {
                        return null;   // 받는 동안 선택 화면이 바뀌었다 — 이 트리는 쓸 수 없다
                    }
                    if (!response.Success)
                    {
                        editor.EndPreparation("폴더 목록을 준비하지 못했습니다: " + ProgramShareCodec.EngineMessage(response.Message, "다시 시도하세요.") + " (바꾼 설정 없음)");
                        return null;
                    }
                    var tree = PromoteFolderTree.From(EngineData.Dictionary(response.Data, "Tree"));
                    editor.EndPreparation("");
                    return tree;
                }
                catch (OperationCanceledException)
                {
                    // This path is reached mainly when the caller's token cancels the awaited
                    // work.
                    if (work != null)
                    {
                        Forget(work);
                    }
                    if (editor.LoadGeneration == generation)
                    {
                        editor.EndPreparation(StoppedStatus);
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    if (editor.LoadGeneration == generation)
                    {
                        editor.EndPreparation("폴더 목록 준비 오류: " + ProgramShareCodec.EngineMessage(ex.Message, "다시 시도하세요.") + " (바꾼 설정 없음)");
                    }
                    return null;
                }
                finally
                {
                    // This is a safety net so the editor is not left in the preparing state for
                    // this generation after any exit path.
                    if (editor.IsPreparing && editor.LoadGeneration == generation)
                    {
                        editor.EndPreparation(null);
                    }
                }
            }
        }

        internal static string DescribeProgress(EngineProgress p)
        {
            var status = (p.Status ?? "").Trim();
            // The engine's own prefix is removed so the text is not repeated after this method's
            // prefix.
            if (status.StartsWith("폴더 선택: ", StringComparison.Ordinal))
            {
                status = status.Substring("폴더 선택: ".Length);
            }
            var detail = (p.Detail ?? "").Trim();
            // Transfer progress always shows the detail, with the "  |  " separators turned into
            // middle dots. For other kinds, details over 80 characters are dropped.
            if (string.Equals(p.Kind, "layoutTransfer", StringComparison.OrdinalIgnoreCase))
            {
                return "폴더 목록 준비 중 · 배포 파일 받는 중" + (detail.Length > 0 ? " · " + detail.Replace("  |  ", " · ") : "") + " · 작업 취소로 멈출 수 있음";
            }
            return "폴더 목록 준비 중 · " + (status.Length > 0 ? status : "진행 중") + (detail.Length > 0 && detail.Length <= 80 ? " · " + detail : "");
        }

        // 트리 모양에 영향을 주지 않는 키를 빼고, 남은 키와 값을 정렬해 하나의 문자열 키로 묶는다.
        internal static string TreeKey(IDictionary<string, object> app)
        {
            // Changing any ignored key reuses the same cached tree. MoveDirUp is resolved
            // separately through ForSetting in RunAsync.
            var ignore = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Name", "Category", "InstallPath", "PromoteFolder", "PreserveItems", "DeleteItems", "RenameOriginal", "RenameTarget",
                "CleanInstall", "ProcessName", "ExpectedFiles", "VersionExePath", "UseExeVersion", "AllowDowngrade", "CreateFolders",
                "CurrentVersion", "ETag", "SelectorFingerprint", "ReleaseId", "AssetFingerprint", "SourceVersion", "RollbackPath",
                "LastUpdateUtc", "LastTransactionId", "InstalledManifest", "SelectorChange", "ArchivePasswordInput", "MoveDirUp"
            };
            var keys = new List<string>();
            foreach (var pair in app.Keys)
            {
                if (!ignore.Contains(pair))
                {
                    keys.Add(pair);
                }
            }
            // Sorting makes the key independent of dictionary order. Example: {Url:"x",
            // SourceType:"Y", Name:"n"} becomes SourceType="Y", then the record separator, then
            // Url="x", then the record separator.
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var sb = new System.Text.StringBuilder();
            foreach (var key in keys)
            {
                sb.Append(key).Append('=').Append(serializer.Serialize(app[key])).Append('\u001E');
            }
            return sb.ToString();
        }
    }
}
