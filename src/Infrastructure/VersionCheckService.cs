using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Sole owner of version-check runs: cancellation, generation, progress, cancel
    /// and final state are reported here so the UI never uses CheckVersions as a
    /// proxy for "some check is running".
    /// </summary>
    public sealed class VersionCheckService
    {
        public const int ChunkSize = 3;
        private readonly IUpdaterEngine _engine;
        private readonly AppLibraryStore _store;
        private CancellationTokenSource _cancellation;
        private int _runId;
        private long _runSequence;
        private int _changedRows;
        private bool _runAfterUpdate;
        private Dictionary<AppItem, string> _idAtStart;
        private Dictionary<string, MainDbEntry> _mainDb;
        private List<string> _mainDbNames;
        private List<AppItem> _checkRows;
        public event EventHandler StateChanged;
        public event EventHandler<VersionCheckRunInfo> RunCompleted;

        public VersionCheckService(IUpdaterEngine engine, AppLibraryStore store)
        {
            _engine = engine;
            _store = store;
            LastSummary = "";
        }

        public bool IsRunning { get; private set; }
        public int Total { get; private set; }
        public int Completed { get; private set; }
        public string Label { get; private set; }
        public string LastSummary { get; private set; }
        public int LastErrorCount { get; private set; }
        /// <summary>Which list the running/finished check belongs to, so notifications say the right thing.</summary>
        public string RunPurpose { get; private set; }
        /// <summary>The store's result sequence when the last run started, so a summary can say which click it was.</summary>
        public long LastStartedSequence { get; private set; }
        /// <summary>How many times the engine check command was invoked.</summary>
        internal int EngineCalls { get; private set; }
        /// <summary>Consulted before the engine is called while the update controller wants to dispatch a child. A Func rather than a reference so this type stays free of UpdateController and trivially testable.</summary>
        public Func<bool> DispatchBlocked { get; set; }

        public void Cancel()
        {
            // The local copy guards against finally nulling the field. ObjectDisposedException is
            // caught because finally disposes the source.
            var source = _cancellation;
            if (source == null) return;
            try { source.Cancel(); } catch (ObjectDisposedException) { }
        }

        public Task RunAsync(IList<AppItem> requested, bool all)
        {
            return RunAsync(requested, all, false);
        }

        /// <summary>
        /// Executes the check for the requested rows with a single streamed engine call,
        /// applying each row's result as it arrives.
        /// </summary>
        public async Task RunAsync(IList<AppItem> requested, bool all, bool afterUpdate)
        {
            // This is reset before the guards, so a call that starts no run reports 0.
            LastStartedSequence = 0;
            // A call made while a run is active is dropped, not queued.
            if (IsRunning || requested == null || requested.Count == 0) return;
            var rows = new List<AppItem>();
            var seenRows = new HashSet<AppItem>();
            foreach (var item in requested)
            {
                // Duplicates are removed by reference, and nulls are skipped.
                if (item != null && seenRows.Add(item)) rows.Add(item);
            }
            if (rows.Count == 0) return;
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            IsRunning = true;
            // Streamed callbacks compare against this id to ignore results from a previous run.
            int runId = ++_runId;
            Total = rows.Count;
            Completed = 0;
            Label = afterUpdate ? ("업데이트한 " + rows.Count + "개 상태 확인") : ((all ? "전체 " : "선택 ") + rows.Count + "개 버전 확인");
            // A run mixing purposes reports the purpose of its first row.
            RunPurpose = rows[0].Purpose;
            LastErrorCount = 0;
            _changedRows = 0;
            // Any row that later carries a higher sequence has been taken over by a newer run.
            long sequence = _store.NextResultSequence();
            _runSequence = sequence;
            LastStartedSequence = sequence;
            _runAfterUpdate = afterUpdate;
            _idAtStart = new Dictionary<AppItem, string>();
            foreach (AppItem row in rows)
            {
                row.CheckStatus = "확인 중";
                row.CheckError = "";
                row.CheckNote = "";
                row.ResultSequence = sequence;
                // This is consulted only for after-update runs, to drop rows whose engine id
                // changed in between.
                _idAtStart[row] = (row.EngineId ?? "").Trim();
            }
            _store.Raise(LibraryChange.Results);
            RaiseState();
            int errors = 0;
            bool aborted = false;
            bool cancelled = false;
            _mainDb = null;
            try
            {
                _mainDbNames = MainDbNamesOf(rows);
                _checkRows = rows;
                token.ThrowIfCancellationRequested();
                // This wait throws OperationCanceledException on cancel, which ends the run as
                // cancelled.
                await WaitUntilDispatchAllowedAsync(token);
                errors += await CheckStreamedAsync(rows, runId, token);
                foreach (var row in rows)
                {
                    // Any row still showing the placeholder got no result from the engine and
                    // counts as an error.
                    if (row.CheckStatus == "확인 중")
                    {
                        row.CheckStatus = "응답 없음";
                        row.CheckError = "엔진이 이 항목의 결과를 반환하지 않았습니다.";
                        errors++;
                    }
                }
                LastErrorCount = errors;
                int maskedNotDetected = 0;
                foreach (var row in rows)
                {
                    if (row.CheckStatus == "세부 버전 확인 불가") maskedNotDetected++;
                }
                // "완료" excludes rows refused for changed settings. Example: 10 rows with 2 changed
                // gives "완료 8". "세부 버전 확인 불가" rows are shown apart from "버전 없음".
                LastSummary = "완료 " + (rows.Count - _changedRows)
                    + " · 최신 " + CountStatus(rows, AppStatus.Latest)
                    + " · 업데이트 " + CountStatus(rows, AppStatus.UpdateAvailable)
                    + " · 설치 필요 " + CountStatus(rows, AppStatus.InstallNeeded)
                    + (CountStatus(rows, AppStatus.Reapply) > 0 ? " · 재적용 필요 " + CountStatus(rows, AppStatus.Reapply) : "")
                    + (CountStatus(rows, AppStatus.Repair) > 0 ? " · 복구 필요 " + CountStatus(rows, AppStatus.Repair) : "")
                    + (CountStatus(rows, AppStatus.NeedsCheck) > 0 ? " · 확인 필요 " + CountStatus(rows, AppStatus.NeedsCheck) : "")
                    + " · 버전 없음 " + (CountStatus(rows, AppStatus.NoVersion) - maskedNotDetected)
                    + (maskedNotDetected > 0 ? " · 세부 버전 확인 불가 " + maskedNotDetected : "")
                    + " · 오류 " + errors
                    + (_changedRows > 0 ? " · 설정 변경으로 미반영 " + _changedRows : "");
                _store.LastCheckCompleted = DateTime.Now;
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                foreach (var row in rows)
                {
                    if (row.CheckStatus == "확인 중") row.CheckStatus = "취소";
                }
                LastSummary = "버전 확인이 취소되었습니다.";
            }
            catch (Exception exception)
            {
                aborted = true;
                AppDiagnostics.LogException("VersionCheckService", exception);
                foreach (var row in rows)
                {
                    if (row.CheckStatus == "확인 중")
                    {
                        row.CheckStatus = "오류";
                        row.CheckError = exception.Message;
                    }
                }
                LastSummary = "버전 확인 오류: " + exception.Message;
            }
            finally
            {
                // Per-run state is cleared before IsRunning drops, so a late stream callback finds
                // no run to write into.
                _mainDb = null;
                _mainDbNames = null;
                _checkRows = null;
                _cancellation.Dispose();
                _cancellation = null;
                IsRunning = false;
                // Progress always ends full, also after a cancel or failure.
                Completed = Total;
                AppDiagnostics.Log("VERSION_CHECK_END run=" + runId + " targets=" + rows.Count + " errors=" + errors + " notApplied=" + _changedRows + (cancelled ? " cancelled" : "") + (aborted ? " aborted" : "") + (afterUpdate ? " afterUpdate" : ""));
                _store.Raise(LibraryChange.Results);
                RaiseState();
                // This is raised last, after the store and state notifications. Subscriber
                // exceptions are logged, not rethrown.
                RaiseCompleted(new VersionCheckRunInfo { RunId = runId, Targets = rows.Count, Succeeded = CountSucceeded(rows), Failed = errors, Cancelled = cancelled, Aborted = aborted, AfterUpdate = afterUpdate });
            }
        }

        /// <summary>
        /// Waits while the update controller is dispatching a child. Polled every 120 ms
        /// and ends early when the run is cancelled.
        /// </summary>
        private async Task WaitUntilDispatchAllowedAsync(CancellationToken token)
        {
            // DispatchBlocked is read once per wait. When it is null, the engine is called at
            // once.
            Func<bool> blocked = DispatchBlocked;
            while (blocked != null && blocked())
            {
                token.ThrowIfCancellationRequested();
                await Task.Delay(120, token);
            }
        }

        /// <summary>
        /// How many times a check run asked the engine to read MainDb.
        /// </summary>
        internal int MainDbReads { get; private set; }

        /// <summary>The non-managed names a run compares against MainDb, trimmed and deduplicated.</summary>
        private static List<string> MainDbNamesOf(List<AppItem> rows)
        {
            var names = new List<string>();
            // Names are deduplicated ignoring case, matching how TakeMainDb keys its reading.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                string name = (row.Name ?? "").Trim();
                if (!row.IsManaged && name.Length > 0 && seen.Add(name)) names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Keeps the MainDb reading returned with the result data and seeds DbVersion,
        /// DbVersionReason and DbVersionSource for every non-managed row of the run.
        /// </summary>
        private void TakeMainDb(EngineResponse response)
        {
            var mainDb = EngineData.Dictionary(response.Data, "MainDb");
            var db = new Dictionary<string, MainDbEntry>(StringComparer.OrdinalIgnoreCase);
            var items = mainDb == null ? null : EngineData.List(mainDb, "Items");
            if (items != null)
            {
                foreach (var value in items)
                {
                    var entry = value as IDictionary<string, object>;
                    if (entry == null) continue;
                    string entryName = EngineData.String(entry, "Name", "").Trim();
                    if (entryName.Length == 0) continue;
                    // A later item with the same name, ignoring case, replaces an earlier one.
                    db[entryName] = new MainDbEntry
                    {
                        Version = EngineData.String(entry, "Version", "").Trim(),
                        Reason = EngineData.String(entry, "Reason", "")
                    };
                }
            }
            // A requested name the reading does not cover still gets an entry, with a
            // definite reason when the engine returned no reading at all.
            string missing = mainDb == null
                ? "메인 DB를 읽지 못했습니다: 엔진이 읽은 결과를 돌려주지 않았습니다."
                : "";
            foreach (string name in _mainDbNames)
            {
                // A name the reading left out gets an empty version. Its reason stays empty unless
                // the engine returned no reading at all.
                if (!db.ContainsKey(name)) db[name] = new MainDbEntry { Version = "", Reason = missing };
            }
            _mainDb = db;
            var rows = _checkRows;
            if (rows == null) return;
            foreach (var row in rows)
            {
                if (row.IsManaged) continue;
                MainDbEntry entry;
                if (!db.TryGetValue((row.Name ?? "").Trim(), out entry)) continue;
                row.DbVersion = entry.Version;
                // A found version clears any reason, so the reason is shown only when the version
                // is empty.
                row.DbVersionReason = entry.Version.Length > 0 ? "" : entry.Reason;
                row.DbVersionSource = entry.Version.Length > 0 ? "MainDb" : "";
            }
        }

        private sealed class MainDbEntry
        {
            public string Version;
            public string Reason;
        }

        /// <summary>
        /// Applies each streamed row result as it arrives. The return value is the number of
        /// error rows produced here (typed responses, drops, and failures), so the
        /// caller's LastErrorCount agrees with what the grid shows and with the run log.
        /// </summary>
        private async Task<int> CheckStreamedAsync(List<AppItem> rows, int runId, CancellationToken token)
        {
            int errors = 0;
            var request = new EngineRequest { Action = "checkVersions" };
            var indices = new List<int>();
            var expectedNames = new List<string>();
            // Resolve each requested item to the row the store actually holds for its
            // (name, purpose): an update/repair may have replaced the row object with a
            // refreshed one. The request's Index values and the row to apply into must
            // agree, so a stale row (id changed since the run began) is excluded rather
            // than applying under a foreign value.
            var byIndex = new Dictionary<int, AppItem>();
            // Rows already given a definite outcome (applied, superseded, or excluded)
            // so that the handling below never double-counts them.
            var applied = new HashSet<AppItem>();
            // What each target row's settings said when its identity was captured. A
            // result applied after the settings have changed is refused rather than
            // stamped with results that describe a configuration nobody selected.
            var identityAtStart = new Dictionary<AppItem, string>();
            // Count of targets deliberately excluded at request time, so the
            // denominator "done/total" never loses a resolved row.
            int excluded = 0;
            bool includeMainDb = _mainDbNames != null && _mainDbNames.Count > 0;
            // The streamed callback writes rows while the run's own code may read or
            // write the same rows afterwards; this lock serializes them per row.
            int streamedErrors = 0;
            object applyLock = new object();
            var streamedOk = new HashSet<AppItem>();
            var progress = new Progress<EngineProgress>(p =>
            {
                if (p == null || p.Item == null || !string.Equals(p.Kind, "checkItem", StringComparison.Ordinal)) return;
                AppItem row;
                lock (applyLock)
                {
                    // A result still arriving after Cancel/stop or after a newer run began must never
                    // write into the current run's store.
                    if (!IsRunning || runId != _runId) return;
                    if (!byIndex.TryGetValue(EngineData.Int32(p.Item, "Index", -1), out row)) return;
                    // A row counts once per run. A row taken here is skipped when Summary lists it
                    // again, and it is not marked failed when the response fails.
                    if (!applied.Add(row)) return;
                    // A row whose ResultSequence is above this run's sequence was claimed by a
                    // newer run. It counts as done here but is left unwritten.
                    if (row.ResultSequence <= _runSequence)
                    {
                        if (!SameIdentity(identityAtStart[row], row))
                        {
                            // Same (name, purpose) but different settings since the run began.
                            MarkChanged(row);
                            _changedRows++;
                        }
                        else if (!ApplyRow(row, p.Item)) streamedErrors++;
                        else streamedOk.Add(row);
                    }
                    // Example: 5 targets, 1 excluded, 3 applied gives Completed 4.
                    Completed = Math.Min(Total, excluded + applied.Count);
                }
                _store.Raise(LibraryChange.Results);
                RaiseState();
            });
            for (int i = 0; i < rows.Count; i++)
            {
                AppItem row = _store.FindByName(rows[i].Name, rows[i].Purpose);
                if (_runAfterUpdate)
                {
                    string idAtStart;
                    _idAtStart.TryGetValue(rows[i], out idAtStart);
                    // After an update, a target is dropped without error when it is gone, had no
                    // engine id at start, now has a different id, or resolves to a store row
                    // already requested. Only a placeholder this run wrote is cleared back to
                    // blank.
                    if (row == null || string.IsNullOrEmpty(idAtStart) || !string.Equals((row.EngineId ?? "").Trim(), idAtStart, StringComparison.OrdinalIgnoreCase) || byIndex.ContainsKey(row.Index))
                    {
                        if (rows[i].CheckStatus == "확인 중" && rows[i].ResultSequence == _runSequence)
                        {
                            rows[i].CheckStatus = "";
                            rows[i].CheckError = "";
                            rows[i].CheckNote = "";
                            rows[i].ResultSequence = 0;
                        }
                        excluded++;
                        continue;
                    }
                }
                // A duplicate Index means two requested items resolve to the same store row. Only
                // the first is sent; later ones are reported as errors.
                if (row == null || byIndex.ContainsKey(row.Index))
                {
                    rows[i].CheckStatus = "응답 없음";
                    rows[i].CheckError = "목록이 변경되어 확인하지 못했습니다.";
                    errors++;
                    excluded++;
                    continue;
                }
                // The store holds a refreshed row object. It takes over the placeholder and the
                // run's sequence, and rows[i] is replaced so the sweeps in RunAsync see the live
                // row.
                if (!ReferenceEquals(row, rows[i]))
                {
                    row.CheckStatus = "확인 중";
                    row.ResultSequence = _runSequence;
                    rows[i] = row;
                }
                byIndex[row.Index] = row;
                // The settings snapshot is taken when the request is built, not when the run
                // started.
                identityAtStart[row] = IdentityOf(row);
                indices.Add(row.Index);
                expectedNames.Add(row.Name);
            }
            // When nothing is left to request, the engine is not called. Only errors from excluded
            // rows are returned.
            if (indices.Count == 0) return errors;
            request.Data["Indices"] = indices.ToArray();
            request.Data["ExpectedNames"] = expectedNames.ToArray();
            request.Data["Stream"] = true;
            // The engine reads MainDb once for the run and seeds DbVersion for every
            // non-managed row (TakeMainDb).
            bool readMainDb = includeMainDb;
            if (readMainDb)
            {
                request.Data["MainDbNames"] = _mainDbNames.ToArray();
                MainDbReads++;
            }
            streamedErrors = 0;
            EngineCalls++;
            // Progress<T> posts callbacks through the context captured when it was built, so some
            // may still arrive after this await returns. The lock, the IsRunning/runId test and
            // the applied set keep such late callbacks from writing or counting a row twice.
            EngineResponse response = await _engine.ExecuteStreamingAsync(request, progress, null, token);
            // Cancellation after the engine returns discards the whole response, including rows
            // not yet applied.
            token.ThrowIfCancellationRequested();
            bool apply = false;
            try
            {
                // The ref flag makes finally release the lock only when it was taken.
                Monitor.Enter(applyLock, ref apply);
                errors += streamedErrors;
                // This runs after the streamed rows were applied, so only rows without a successful
                // streamed result are seeded; those keep the DbVersion fields ApplyRow set.
                // Rows applied from Summary below set them again from their own data.
                if (readMainDb && response.Success)
                {
                    _checkRows = rows.Where(r => !streamedOk.Contains(r)).ToList();
                    TakeMainDb(response);
                }
                if (!response.Success)
                {
                    // A failed response marks every row still unresolved in this run with the
                    // response message. Rows whose settings changed are marked as changed instead.
                    foreach (AppItem row in byIndex.Values)
                    {
                        if (applied.Contains(row)) continue;
                        if (row.ResultSequence > _runSequence) continue;
                        if (!SameIdentity(identityAtStart[row], row))
                        {
                            MarkChanged(row);
                            _changedRows++;
                        }
                        else
                        {
                            row.CheckStatus = "확인 실패";
                            row.CheckError = response.Message;
                            row.CheckedAt = DateTime.Now;
                            errors++;
                        }
                    }
                    return errors;
                }
                var summary = EngineData.List(response.Data, "Summary");
                if (summary != null)
                {
                    foreach (object value in summary)
                    {
                        var data = value as IDictionary<string, object>;
                        if (data == null) continue;
                        AppItem row;
                        if (!byIndex.TryGetValue(EngineData.Int32(data, "Index", -1), out row) || !applied.Add(row)) continue;
                        if (row.ResultSequence > _runSequence) continue; // superseded by a newer run mid-flight
                        if (!SameIdentity(identityAtStart[row], row))
                        {
                            MarkChanged(row);
                            _changedRows++;
                        }
                        else if (!ApplyRow(row, data)) errors++;
                    }
                }
                // Rows a success response omitted, rows skipped above because
                // the target list changed mid-run, and rows whose stream progress
                // was dropped above all keep a definite count the UI can move on from.
                Completed = Math.Min(Total, excluded + applied.Count);
                return errors;
            }
            finally { if (apply) Monitor.Exit(applyLock); }
        }

        /// <summary>
        /// Paints the warning a result earned the moment a setting change was noticed, instead of
        /// leaving its plausible-looking update status standing against settings nobody selected.
        /// CheckedAt stays untouched.
        /// </summary>
        private static void MarkChanged(AppItem item)
        {
            item.CheckStatus = "";
            item.CheckError = "";
            item.CheckNote = "확인하는 동안 이 프로그램의 설정이 바뀌어 이 결과를 쓰지 않았습니다. 다시 확인하세요.";
        }

        /// <summary>
        /// The settings a check ran with, as the JSON the identity comparison reads. Empty when
        /// the row carried no settings or they could not be serialized.
        /// </summary>
        private static string IdentityOf(AppItem item)
        {
            if (item == null || item.Raw == null) return "";
            // There is one shared serializer, and every use goes through this lock.
            lock (IdentityJson)
            {
                try { return IdentityJson.Serialize(item.Raw); }
                catch (Exception) { return ""; }
            }
        }

        /// <summary>
        /// <see cref="ProgramSettingsComparer.SameSettings"/> over the captured snapshot and the
        /// row's current settings.
        /// </summary>
        private static bool SameIdentity(string atStart, AppItem item)
        {
            string now = IdentityOf(item);
            // Equal JSON is a fast match. Two empty identities also match, including a row that
            // had no settings before and after.
            if (string.Equals(atStart, now, StringComparison.Ordinal)) return true;
            // A blank snapshot against settings that now exist never matches.
            if (String.IsNullOrEmpty(atStart) || item == null || item.Raw == null) return false;
            IDictionary<string, object> captured;
            try
            {
                lock (IdentityJson) captured = IdentityJson.DeserializeObject(atStart) as IDictionary<string, object>;
                return captured != null && ProgramSettingsComparer.SameSettings(captured, item.Raw);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Returns false when the result could not produce a usable row.</summary>
        private static bool ApplyRow(AppItem target, IDictionary<string, object> data)
        {
            // CheckedAt is stamped on failed results too.
            target.CheckedAt = DateTime.Now;
            if (EngineData.Boolean(data, "Success", false))
            {
                target.LatestVersion = EngineData.String(data, "LatestVersion", "");
                var status = EngineData.String(data, "CheckStatus", "");
                // An empty or missing status is decided here from the current and latest versions.
                target.CheckStatus = string.IsNullOrWhiteSpace(status)
                    ? BuildVersionCheckStatus(target.CurrentVersion, target.LatestVersion)
                    : status;
                target.CheckError = "";
                target.CheckNote = EngineData.String(data, "Note", "");
                if (!target.IsManaged)
                {
                    // On success, the engine's per-row values replace the MainDb seed, even when
                    // they are empty.
                    target.DbVersion = EngineData.String(data, "CurrentVersion", "");
                    target.DbVersionReason = EngineData.String(data, "CurrentVersionReason", "");
                    target.DbVersionSource = EngineData.String(data, "CurrentVersionSource", "");
                    // The reason for a missing version is appended to any note with " · ".
                    if (String.IsNullOrWhiteSpace(target.DbVersion) && !String.IsNullOrWhiteSpace(target.DbVersionReason))
                    {
                        target.CheckNote = String.IsNullOrWhiteSpace(target.CheckNote)
                            ? target.DbVersionReason
                            : target.CheckNote + " · " + target.DbVersionReason;
                    }
                }
                return true;
            }
            target.LatestVersion = EngineData.String(data, "LatestVersion", "");
            var failureStatus = EngineData.String(data, "CheckStatus", "");
            // A failed result without its own status shows "오류". A missing error text becomes "버전
            // 실패" wording from the default.
            target.CheckStatus = string.IsNullOrWhiteSpace(failureStatus) ? "오류" : failureStatus;
            target.CheckError = EngineData.String(data, "Error", "버전 확인 실패");
            target.CheckNote = "";
            return false;
        }

        private void RaiseState()
        {
            var handler = StateChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Subscribers run inside the completion path of RunAsync; an exception thrown by one
        /// is logged instead of escaping the run.
        /// </summary>
        private void RaiseCompleted(VersionCheckRunInfo info)
        {
            var handler = RunCompleted;
            if (handler == null) return;
            try { handler(this, info); }
            catch (Exception exception) { AppDiagnostics.LogException("VersionCheckService.RunCompleted", exception); }
        }

        private static int CountStatus(List<AppItem> rows, AppStatus status)
        {
            int count = 0;
            foreach (var row in rows) if (row.Status == status) count++;
            return count;
        }

        private static int CountSucceeded(List<AppItem> rows)
        {
            int count = 0;
            // Any row that reached a settled status other than failed or cancelled counts as
            // succeeded.
            foreach (var row in rows) if (row.Status != AppStatus.Failed && row.Status != AppStatus.Cancelled && row.Status != AppStatus.Checking && row.Status != AppStatus.Unchecked) count++;
            return count;
        }

        /// <summary>
        /// Headless check-status policy; called by ApplyRow on a successful check when the
        /// engine gave no status of its own.
        /// </summary>
        public static string BuildVersionCheckStatus(string currentVersion, string latestVersion)
        {
            string current = (currentVersion ?? "").Trim();
            string latest = (latestVersion ?? "").Trim();
            // Missing latest wins over missing current, so two empty inputs give "버전 없음".
            if (latest.Length == 0) return "버전 없음";
            if (current.Length == 0) return "설치 필요";
            int? comparison = CompareUpdaterVersions(current, latest);
            if (comparison.HasValue)
            {
                // Equal or newer installed versions both read as latest.
                if (comparison.Value < 0) return "업데이트 확인";
                return "최신";
            }
            // Fallback for unparseable versions: only a case-insensitive match after leading v/V
            // are stripped counts as latest. Any other difference reads as an update.
            string c = current.TrimStart('v', 'V');
            string l = latest.TrimStart('v', 'V');
            if (String.Equals(c, l, StringComparison.OrdinalIgnoreCase)) return "최신";
            return "업데이트 확인";
        }

        /// <summary>
        /// Compares two updater version strings: numeric comparison of the core, then Build,
        /// then prerelease (a version without prerelease is newer), then Rev. Returns null when
        /// either string cannot be parsed, so "1.4.2.9838 extra" stays unparseable.
        /// </summary>
        public static int? CompareUpdaterVersions(string left, string right)
        {
            // Unnamed groups are numbered before the named "build" group: 1 is the core of up to
            // four parts, 2 is a dash prerelease, 3 is a word prerelease such as "beta2", and 4 is
            // the Rev number. "+metadata" is accepted and ignored.
            const string Pattern = @"^\s*[vV]?([0-9]+(?:\.[0-9]+){0,3})(?:\s*,?\s*(?:(?i:build)\s*[.:]?\s*(?<build>[0-9]{1,6})|\(\s*(?i:build)\s*[.:]?\s*(?<build>[0-9]{1,6})\s*\)))?(?:-([0-9A-Za-z.-]+)|(?:[._]|\s+)?((?i:alpha|beta|rc|preview|pre)(?:[._ -]?[0-9]+)?))?(?:\s+(?i:Rev)\s*([0-9]{1,9}))?(?:\+[0-9A-Za-z.-]+)?\s*$";
            // A non-breaking space counts as ordinary whitespace.
            Match a = Regex.Match((left ?? "").Replace('\u00A0', ' '), Pattern);
            Match b = Regex.Match((right ?? "").Replace('\u00A0', ' '), Pattern);
            if (!a.Success || !b.Success) return null;
            long[] ac = ParseVersionCore(a.Groups[1].Value);
            long[] bc = ParseVersionCore(b.Groups[1].Value);
            if (ac == null || bc == null) return null;
            for (int i = 0; i < 4; i++)
            {
                long x = i < ac.Length ? ac[i] : 0;
                long y = i < bc.Length ? bc[i] : 0;
                if (x < y) return -1;
                if (x > y) return 1;
            }
            long aBuild = 0, bBuild = 0;
            // The regex limits build to six digits, so this parse always fits.
            if (a.Groups["build"].Success) Int64.TryParse(a.Groups["build"].Value, out aBuild);
            if (b.Groups["build"].Success) Int64.TryParse(b.Groups["build"].Value, out bBuild);
            // Build outranks prerelease: "1.0 build 5-beta" is newer than "1.0 build 4".
            if (aBuild != bBuild) return aBuild < bBuild ? -1 : 1;
            string aPre = a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Value;
            string bPre = b.Groups[2].Success ? b.Groups[2].Value : b.Groups[3].Value;
            long aRev = 0, bRev = 0;
            if (a.Groups[4].Success) Int64.TryParse(a.Groups[4].Value, out aRev);
            if (b.Groups[4].Success) Int64.TryParse(b.Groups[4].Value, out bRev);
            int revisionDifference = aRev < bRev ? -1 : (aRev > bRev ? 1 : 0);
            bool aHasPre = aPre.Trim().Length > 0;
            bool bHasPre = bPre.Trim().Length > 0;
            // Rev decides only when the prerelease parts are absent or equal. "1.0 Rev 3" is newer
            // than "1.0 Rev 2".
            if (!aHasPre && !bHasPre) return revisionDifference;
            if (!aHasPre) return 1;
            if (!bHasPre) return -1;
            string[] ar = PrereleaseRuns(aPre);
            string[] br = PrereleaseRuns(bPre);
            // When every shared run matches, the side with fewer runs is older. "beta" (runs beta)
            // is older than "beta2" (runs beta, 2).
            for (int i = Math.Max(ar.Length, br.Length), k = 0; k < i; k++)
            {
                if (k >= ar.Length) return -1;
                if (k >= br.Length) return 1;
                long xv, yv;
                bool xn = Int64.TryParse(ar[k], out xv);
                bool yn = Int64.TryParse(br[k], out yv);
                if (xn && yn)
                {
                    if (xv < yv) return -1;
                    if (xv > yv) return 1;
                    continue;
                }
                // A numeric run is older than a word run, so "1.0-1" is older than "1.0-rc".
                if (xn) return -1;
                if (yn) return 1;
                // Word runs compare ordinally without case: alpha < beta < pre < preview < rc.
                int cmp = String.Compare(ar[k], br[k], StringComparison.OrdinalIgnoreCase);
                if (cmp < 0) return -1;
                if (cmp > 0) return 1;
            }
            return revisionDifference;
        }

        private static string[] PrereleaseRuns(string value)
        {
            var list = new List<string>();
            foreach (Match match in Regex.Matches(value ?? "", "[0-9]+|[A-Za-z]+")) list.Add(match.Value);
            return list.ToArray();
        }

        private static long[] ParseVersionCore(string value)
        {
            string[] parts = (value ?? "").Split('.');
            if (parts.Length == 0 || parts.Length > 4) return null;
            long[] result = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                long number;
                // A part too large for Int64 fails to parse. The whole comparison then returns
                // null and BuildVersionCheckStatus uses its string fallback.
                if (!Int64.TryParse(parts[i], out number) || number < 0) return null;
                result[i] = number;
            }
            return result;
        }

        /// <summary>
        /// The unlimited length keeps large settings from failing serialization, which would turn
        /// the identity into "".
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer IdentityJson = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
    }
}
