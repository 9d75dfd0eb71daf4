/*
 * Turns an engine update response into a per-item result list, totals, a terminal state and a
 * title for display, and tracks whether a single update operation is running. FromResponse reads
 * the response's top-level flags, builds one UpdateItemResult per summary row through ItemFromRow
 * and Classify, then fills in requested names the engine did not report. Every factory ends by
 * calling ResolveState, which derives State and Title from the flags and counts. SummaryLine,
 * ElapsedText and BuildFailureText only read that finished state. UpdateOperationTracker is
 * separate bookkeeping that gates begin, cancel, finalize and result display for one operation at
 * a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    public sealed class UpdateBatchResult
    {
        /// <summary>
        /// Full cleanup note, which ItemFromRow places above the cleanup reason in an item's
        /// detail; the two short constants below are the one-word forms used in list text.
        /// </summary>
        public const string CleanupPendingNote = "복구용 폴더 정리가 남아 있습니다. 자세한 내용은 로그를 확인하세요.";
        public const string CleanupPendingShort = "정리 대기";
        public const string InstallNoteShort = "설치 파일 내부 항목 제외";

        /// <summary>
        /// Only the factories in this class add items; the Items property hands out this same list,
        /// so callers can still change it.
        /// </summary>
        private readonly List<UpdateItemResult> _items = new List<UpdateItemResult>();

        public UpdateBatchResult()
        {
            // -1 means no elapsed time is known, and ElapsedText then returns an empty string.
            ElapsedMilliseconds = -1;
            Title = "";
            Message = "";
            FatalError = "";
        }

        public List<UpdateItemResult> Items { get { return _items; } }
        public UpdateTerminalState State { get; set; }
        public bool Force { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string FatalError { get; set; }
        public bool Cancelled { get; set; }
        public bool ErrorsOccurred { get; set; }
        public bool RecoveryRequired { get; set; }
        public bool TerminationUncertain { get; set; }
        public long ElapsedMilliseconds { get; set; }

        public int Total { get { return _items.Count; } }
        public int NewInstallCount { get { return Count(UpdateItemCategory.NewInstall); } }
        public int UpdatedCount { get { return Count(UpdateItemCategory.Updated); } }
        public int UpToDateCount { get { return Count(UpdateItemCategory.UpToDate); } }
        public int FailedCount { get { return Count(UpdateItemCategory.Failed); } }
        public int NotRunCount { get { return Count(UpdateItemCategory.NotRun); } }
        public int HeldCount { get { return Count(UpdateItemCategory.Held); } }
        /// <summary>
        /// Processed means every item that is not NotRun, including failed and held ones.
        /// </summary>
        public int ProcessedCount { get { return Total - NotRunCount; } }
        public bool HasFailures { get { return FailedCount > 0; } }
        public bool RanToCompletion { get { return State == UpdateTerminalState.Completed || State == UpdateTerminalState.CompletedWithErrors; } }
        /// <summary>
        /// A cancelled batch is shown only if something was processed; three items that are all
        /// NotRun after a cancel give ProcessedCount 0 and so false.
        /// </summary>
        public bool HasResultsToShow { get { return Total > 0 && (State != UpdateTerminalState.Cancelled || ProcessedCount > 0); } }

        /// <summary>
        /// Linear scan on each call; every count property above goes through here, so each read
        /// walks the whole list.
        /// </summary>
        public int Count(UpdateItemCategory category)
        {
            int count = 0;
            foreach (UpdateItemResult item in _items)
                if (item.Category == category) count++;
            return count;
        }

        public static string CategoryLabel(UpdateItemCategory category)
        {
            switch (category)
            {
                case UpdateItemCategory.NewInstall: return "새 설치";
                case UpdateItemCategory.Updated: return "업데이트";
                case UpdateItemCategory.UpToDate: return "최신 유지";
                case UpdateItemCategory.Failed: return "실패";
                case UpdateItemCategory.Held: return "보류";
                // Any category not listed, NotRun included, gets the not-run label.
                default: return "미실행";
            }
        }

        public string ElapsedText
        {
            get
            {
                if (ElapsedMilliseconds < 0) return "";
                // 1234 ms becomes 1.234 s and is formatted as "1.2" plus the seconds suffix; the
                // number format follows the current culture.
                return TimeSpan.FromMilliseconds(ElapsedMilliseconds).TotalSeconds.ToString("0.0") + "초";
            }
        }

        public string SummaryLine
        {
            get
            {
                List<string> parts = new List<string>();
                // A failed batch with no items shows a single reason, taken from FatalError first,
                // then Message, then Title.
                if (State == UpdateTerminalState.Failed && Total == 0)
                {
                    string failureDetail = !string.IsNullOrWhiteSpace(FatalError) ? FatalError : Message;
                    if (!string.IsNullOrWhiteSpace(failureDetail)) return failureDetail;
                    return Title;
                }
                if (State == UpdateTerminalState.Cancelled) parts.Add("사용자 취소로 작업이 중단되었습니다.");
                if (RecoveryRequired) parts.Add("중단된 업데이트 복구가 필요합니다. 새 작업을 시작하지 말고 복구 상태를 확인하세요.");
                if (TerminationUncertain) parts.Add("외부 도구 종료 여부를 확인할 수 없습니다. 관련 프로세스와 설치 폴더 상태를 확인하세요.");
                if (!string.IsNullOrWhiteSpace(FatalError)) parts.Add("치명적 오류: " + FatalError);
                // Held and NotRun counts show up only when they are non-zero, while the other
                // counts always appear.
                parts.Add("총 " + Total + "개 · 새 설치 " + NewInstallCount + " · 업데이트 " + UpdatedCount +
                    " · 최신 유지 " + UpToDateCount + " · 실패 " + FailedCount +
                    (HeldCount > 0 ? " · 보류 " + HeldCount : "") +
                    (NotRunCount > 0 ? " · 미실행 " + NotRunCount : ""));
                if (!string.IsNullOrEmpty(ElapsedText)) parts.Add("소요 " + ElapsedText);
                return string.Join(" | ", parts.ToArray());
            }
        }

        /// <summary>
        /// Builds a copyable report: the title in brackets, the fatal or message detail when the
        /// batch failed, then one numbered block per Failed item.
        /// </summary>
        public string BuildFailureText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[" + Title + "]");
            // The detail line also appears on a non-failed state when FatalError is set.
            if (State == UpdateTerminalState.Failed || !string.IsNullOrWhiteSpace(FatalError))
            {
                string failureDetail = !string.IsNullOrWhiteSpace(FatalError) ? FatalError : Message;
                if (!string.IsNullOrWhiteSpace(failureDetail)) sb.AppendLine(failureDetail);
            }
            int index = 0;
            foreach (UpdateItemResult item in _items)
            {
                if (item.Category != UpdateItemCategory.Failed) continue;
                index++;
                sb.AppendLine();
                // Numbering counts only failed items, so they read 1), 2), ... no matter where
                // they sit in the list.
                sb.AppendLine(index + ") " + item.Name);
                if (!string.IsNullOrWhiteSpace(item.PreviousVersion)) sb.AppendLine("   이전 버전: " + item.PreviousVersion);
                sb.AppendLine("   " + (item.Detail ?? ""));
                if (!string.IsNullOrWhiteSpace(item.Hint)) sb.AppendLine("   해결 방법: " + item.Hint);
            }
            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Passes an empty kind, which reaches the default branch and yields an empty hint.
        /// </summary>
        public static string GetFailureHint(string detail)
        {
            return GetFailureHint("", detail);
        }

        /// <summary>
        /// Picks the hint from the error kind alone; the detail argument does not affect the
        /// result.
        /// </summary>
        public static string GetFailureHint(string kind, string detail)
        {
            switch ((kind ?? "").Trim())
            {
                case "ArchiveToolMissing":
                    return "[설정 → 압축 도구]에서 이 도구의 경로를 확인하세요.";
                case "ArchiveToolFailed":
                    return "압축 도구는 있지만 이 파일을 풀지 못했습니다. 로그에서 도구의 출력을 확인하세요.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Status words are matched case-insensitively after trimming; "New" and "New/Updated" both
        /// count as a new install, and "Skipped" means up to date.
        /// </summary>
        public static UpdateItemCategory Classify(string status, string error)
        {
            string value = (status ?? "").Trim();
            if (value.Equals("New/Updated", System.StringComparison.OrdinalIgnoreCase) || value.Equals("New", System.StringComparison.OrdinalIgnoreCase))
                return UpdateItemCategory.NewInstall;
            if (value.Equals("Updated", System.StringComparison.OrdinalIgnoreCase))
                return UpdateItemCategory.Updated;
            if (value.Equals("Skipped", System.StringComparison.OrdinalIgnoreCase))
                return UpdateItemCategory.UpToDate;
            if (value.Equals("Held", System.StringComparison.OrdinalIgnoreCase))
                return UpdateItemCategory.Held;
            // An unmatched status whose error text contains the not-run phrase becomes NotRun;
            // anything else, including an empty status, is Failed.
            if (!string.IsNullOrEmpty(error) && error.IndexOf("실행하지 않았습니다", System.StringComparison.Ordinal) >= 0)
                return UpdateItemCategory.NotRun;
            return UpdateItemCategory.Failed;
        }

        /// <summary>
        /// Reads one summary row and builds two texts: Detail, which is multi-line for the full
        /// view, and ListDetail, a single line joined with " · " for lists.
        /// </summary>
        private static UpdateItemResult ItemFromRow(IDictionary<string, object> row)
        {
            string name = EngineData.String(row, "Name");
            string status = EngineData.String(row, "Status");
            string oldVersion = EngineData.String(row, "OldVer");
            string newVersion = EngineData.String(row, "NewVer");
            string error = EngineData.String(row, "Error");
            bool cleanupPending = EngineData.Boolean(row, "CleanupPending");
            // The cleanup reason is read only when the pending flag is set, so the reason text is
            // ignored without that flag.
            string cleanupReason = cleanupPending ? EngineData.String(row, "CleanupReasonText") : "";
            string cleanupDetail = cleanupPending ? JoinLines(CleanupPendingNote, cleanupReason) : "";
            string versionNote = EngineData.String(row, "VersionNote");
            string installNote = EngineData.String(row, "InstallNote");
            string errorKind = EngineData.String(row, "ErrorKind");
            UpdateItemCategory category = Classify(status, error);
            string detail;
            string listDetail = "";
            switch (category)
            {
                case UpdateItemCategory.UpToDate:
                    detail = JoinLines("이미 최신 버전입니다.", cleanupDetail);
                    listDetail = JoinParts("이미 최신 버전입니다.", cleanupPending ? CleanupPendingShort : "");
                    break;
                case UpdateItemCategory.Failed:
                case UpdateItemCategory.NotRun:
                case UpdateItemCategory.Held:
                    // Failed, NotRun and Held take the engine error as their detail; with no error
                    // they report an unknown result and add the raw status when one exists, and
                    // ListDetail stays empty.
                    detail = string.IsNullOrWhiteSpace(error) ? (string.IsNullOrWhiteSpace(status) ? "알 수 없는 결과입니다." : "알 수 없는 결과 상태: " + status) : error;
                    break;
                default:
                    string actionText = category == UpdateItemCategory.NewInstall ? "설치 완료" : "업데이트 완료";
                    detail = JoinLines(actionText, cleanupDetail, versionNote, installNote);
                    listDetail = JoinParts(actionText, cleanupPending ? CleanupPendingShort : "", versionNote,
                        installNote.Length > 0 ? InstallNoteShort : "");
                    break;
            }
            UpdateItemResult item = new UpdateItemResult
            {
                Name = name,
                PreviousVersion = oldVersion,
                ResultVersion = (category == UpdateItemCategory.Failed || category == UpdateItemCategory.NotRun || category == UpdateItemCategory.Held) ? "" : newVersion,
                Category = category,
                RawStatus = status,
                Detail = detail,
                CleanupPending = cleanupPending,
                ListDetail = listDetail,
                Id = EngineData.String(row, "Id"),
                PostCheck = EngineData.Dictionary(row, "PostCheck"),
                PostCheckWhy = EngineData.String(row, "PostCheckWhy")
            };
            // Only Failed items get a hint; Held and NotRun keep the default.
            if (category == UpdateItemCategory.Failed)
                item.Hint = GetFailureHint(errorKind, detail);
            return item;
        }

        /// <summary>
        /// Blank parts are dropped and the rest are trimmed and joined with "\n"; ("a", " ", "b ")
        /// gives "a\nb".
        /// </summary>
        private static string JoinLines(params string[] parts)
        {
            List<string> lines = new List<string>();
            foreach (string p in parts)
                if (!string.IsNullOrWhiteSpace(p)) lines.Add(p.Trim());
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Every part is also split on line breaks, so ("a\nb", "", "c") gives "a · b · c", which
        /// keeps list text on one line.
        /// </summary>
        private static string JoinParts(params string[] parts)
        {
            List<string> pieces = new List<string>();
            foreach (string p in parts)
                if (!string.IsNullOrWhiteSpace(p))
                    foreach (string line in p.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
                        if (line.Trim().Length > 0) pieces.Add(line.Trim());
            return string.Join(" · ", pieces.ToArray());
        }

        /// <summary>
        /// With a null response, all requested names become failed items through FromFailure.
        /// </summary>
        public static UpdateBatchResult FromResponse(EngineResponse response, IList<string> requestedNames, bool force)
        {
            if (response == null) return FromFailure("업데이트 응답을 받지 못했습니다.", requestedNames, force);
            IDictionary<string, object> data = response.Data;
            UpdateBatchResult result = new UpdateBatchResult();
            result.Force = force;
            result.Message = response.Message ?? "";
            result.Cancelled = EngineData.Boolean(data, "Cancelled");
            result.ErrorsOccurred = EngineData.Boolean(data, "ErrorsOccurred");
            result.RecoveryRequired = EngineData.Boolean(data, "TransactionRecoveryRequired");
            result.TerminationUncertain = EngineData.Boolean(data, "ExternalToolTerminationUncertain");
            result.FatalError = EngineData.String(data, "FatalError");
            result.ElapsedMilliseconds = EngineData.Int32(data, "ElapsedMilliseconds", -1);
            // Reported names are tracked case-insensitively, so a requested "app" matches a
            // returned "App" and gets no extra entry.
            HashSet<string> returned = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            IList rows = EngineData.List(data, "Summary");
            if (rows != null)
            {
                foreach (object raw in rows)
                {
                    IDictionary<string, object> row = raw as IDictionary<string, object>;
                    // Summary entries that are not dictionaries are skipped without notice.
                    if (row == null) continue;
                    UpdateItemResult item = ItemFromRow(row);
                    result._items.Add(item);
                    returned.Add(item.Name ?? "");
                }
            }
            // An unsuccessful response that reports a cancel is handled as a cancel, not as an
            // unavailable pipeline.
            bool pipelineUnavailable = !response.Success && !result.Cancelled;
            bool blockingFailure = !string.IsNullOrWhiteSpace(result.FatalError);
            if (requestedNames != null)
            {
                foreach (string name in requestedNames)
                {
                    if (returned.Contains(name ?? "")) continue;
                    // Unreported names become Failed when the run could not proceed, using
                    // FatalError before Message as the detail, or NotRun when the run was
                    // cancelled; in any other case they are left out of the list.
                    if (pipelineUnavailable || blockingFailure)
                    {
                        string d = blockingFailure ? result.FatalError : result.Message;
                        result._items.Add(new UpdateItemResult
                        {
                            Name = name, PreviousVersion = "", ResultVersion = "", Category = UpdateItemCategory.Failed,
                            RawStatus = "Failed", Detail = string.IsNullOrWhiteSpace(d) ? "업데이트를 실행하지 못했습니다." : d,
                            Hint = GetFailureHint(d)
                        });
                    }
                    else if (result.Cancelled)
                    {
                        result._items.Add(new UpdateItemResult
                        {
                            Name = name, PreviousVersion = "", ResultVersion = "", Category = UpdateItemCategory.NotRun,
                            RawStatus = "NotRun", Detail = "취소되어 실행하지 않았습니다."
                        });
                    }
                }
            }
            // State has to be resolved after the fill-in above, because FailedCount and
            // ProcessedCount feed into both State and Title.
            result.ResolveState(response.Success);
            return result;
        }

        /// <summary>
        /// Every requested name becomes a Failed item carrying the message; a null list gives an
        /// empty batch.
        /// </summary>
        public static UpdateBatchResult FromFailure(string message, IList<string> requestedNames, bool force)
        {
            UpdateBatchResult result = new UpdateBatchResult();
            result.Force = force;
            result.Message = message ?? "";
            result.FatalError = "";
            if (requestedNames != null)
            {
                foreach (string name in requestedNames)
                    result._items.Add(new UpdateItemResult
                    {
                        Name = name, PreviousVersion = "", ResultVersion = "", Category = UpdateItemCategory.Failed,
                        RawStatus = "Failed", Detail = string.IsNullOrWhiteSpace(message) ? "업데이트를 실행하지 못했습니다." : message,
                        Hint = GetFailureHint(message)
                    });
            }
            // ResolveState with false makes State Failed, and the Title set after it replaces
            // whatever ResolveState picked; with no names ProcessedCount is 0, which would
            // otherwise select the start-failure title.
            result.ResolveState(false);
            result.Title = "업데이트 오류";
            return result;
        }

        public static UpdateBatchResult FromCancelledBeforeStart(bool force)
        {
            UpdateBatchResult result = new UpdateBatchResult();
            result.Force = force;
            result.Cancelled = true;
            // Passing true keeps the state from depending on success; because Cancelled is set,
            // State becomes Cancelled and the batch has no items.
            result.ResolveState(true);
            return result;
        }

        /// <summary>
        /// State and Title follow separate priority chains: a cancel wins in both, then recovery,
        /// uncertain termination, fatal error and an unsuccessful response make the state Failed,
        /// then errors or failed items give CompletedWithErrors; held items change only the title.
        /// </summary>
        private void ResolveState(bool responseSuccess)
        {
            if (Cancelled) State = UpdateTerminalState.Cancelled;
            else if (RecoveryRequired || TerminationUncertain || !string.IsNullOrWhiteSpace(FatalError) || !responseSuccess)
                State = UpdateTerminalState.Failed;
            else if (ErrorsOccurred || FailedCount > 0) State = UpdateTerminalState.CompletedWithErrors;
            else State = UpdateTerminalState.Completed;
            if (Cancelled) Title = "취소됨";
            else if (RecoveryRequired) Title = "업데이트 복구 필요";
            else if (TerminationUncertain) Title = "업데이트 상태 확인 필요";
            else if (!string.IsNullOrWhiteSpace(FatalError)) Title = "업데이트 오류";
            else if (!responseSuccess) Title = ProcessedCount == 0 ? "업데이트 시작 실패" : "업데이트 오류";
            else if (State == UpdateTerminalState.CompletedWithErrors) Title = "업데이트 완료 (오류 포함)";
            else if (HeldCount > 0) Title = "업데이트 완료 (보류 포함)";
            else Title = "업데이트 완료";
        }
    }

    /// <summary>
    /// Gates one update operation at a time; its counters let callers see how many begins,
    /// finalizes and result displays took place.
    /// </summary>
    public sealed class UpdateOperationTracker
    {
        private bool _running;
        private bool _cancelRequested;
        private bool _resultShown;
        private int _finalizeCount;
        private int _resultShownCount;
        private int _operationCount;

        public bool IsRunning { get { return _running; } }
        public bool CancelRequested { get { return _cancelRequested; } }
        public int FinalizeCount { get { return _finalizeCount; } }
        public int ResultShownCount { get { return _resultShownCount; } }
        public int OperationCount { get { return _operationCount; } }

        /// <summary>
        /// Refuses a second start while one is running; a successful start clears the cancel and
        /// shown flags for the new operation.
        /// </summary>
        public bool TryBegin()
        {
            if (_running) return false;
            _running = true;
            _cancelRequested = false;
            _resultShown = false;
            _operationCount++;
            return true;
        }

        /// <summary>
        /// Succeeds once per started operation, so a repeated finalize does not count twice.
        /// </summary>
        public bool TryFinalize()
        {
            if (!_running) return false;
            _running = false;
            _finalizeCount++;
            return true;
        }

        /// <summary>
        /// Accepts only the first cancel request of a running operation.
        /// </summary>
        public bool TryRequestCancel()
        {
            if (!_running || _cancelRequested) return false;
            _cancelRequested = true;
            return true;
        }

        /// <summary>
        /// Allows one result display per begin, and because it does not check whether an operation
        /// is running, it also works after the operation has been finalized.
        /// </summary>
        public bool TryMarkResultShown()
        {
            if (_resultShown) return false;
            _resultShown = true;
            _resultShownCount++;
            return true;
        }
    }
}
