/*
 * Turns backend responses for a batch of installer downloads into per-row items and aggregate
 * counts, and formats them as localized titles, notes, summary lines and clipboard text. Build
 * walks the requested indices in order, pairs each with its display name by position and with the
 * backend row stored under that index, and classifies it as saved, cancelled, failed or not
 * started. The counts and text properties are recomputed from Items on every read, so they reflect
 * later changes to the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    // Per-row outcome of an installer download: saved, failed, cancelled or
    // not started, with the details of the saved file or the reason.
    public sealed class InstallerDownloadItem
    {
        /// <summary>
        /// Strings start empty rather than null so the display properties can use them directly.
        /// </summary>
        public InstallerDownloadItem() { Name = ""; FileName = ""; Path = ""; Sha256 = ""; Version = ""; VersionEvidence = ""; Reason = ""; }
        public int Index { get; set; }
        public string Name { get; set; }
        public InstallerDownloadOutcome Outcome { get; set; }
        public string FileName { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Version { get; set; }
        public string VersionEvidence { get; set; }
        public bool NoVersion { get; set; }
        public bool Renamed { get; set; }
        public string Reason { get; set; }

        public string OutcomeText { get { return InstallerDownloadResult.OutcomeLabel(Outcome); } }
        /// <summary>
        /// Rows that were not saved show a dash; a saved row shows the no-version label, the
        /// version, or a could-not-determine label when the version is blank.
        /// </summary>
        public string VersionText
        {
            get
            {
                if (Outcome != InstallerDownloadOutcome.Saved) return "-";
                if (NoVersion) return "버전 없이 받기";
                return string.IsNullOrWhiteSpace(Version) ? "확인 못함" : Version;
            }
        }

        /// <summary>
        /// Empty when Path is blank or GetDirectoryName rejects it with an ArgumentException, such
        /// as for invalid path characters.
        /// </summary>
        public string Folder
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Path)) return "";
                try { return System.IO.Path.GetDirectoryName(Path) ?? ""; }
                catch (ArgumentException) { return ""; }
            }
        }
    }

    // Aggregate result of an installer download batch, built from the
    // per-row responses.
    public sealed class InstallerDownloadResult
    {
        private readonly List<InstallerDownloadItem> _items = new List<InstallerDownloadItem>();
        /// <summary>
        /// An ElapsedMilliseconds of -1 means no timing, which ElapsedText renders as empty.
        /// </summary>
        public InstallerDownloadResult() { ElapsedMilliseconds = -1; BatchError = ""; }

        public List<InstallerDownloadItem> Items { get { return _items; } }
        public int JobId { get; set; }
        public bool Cancelled { get; set; }
        public string BatchError { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public int Total { get { return _items.Count; } }
        public int SavedCount { get { return Count(InstallerDownloadOutcome.Saved); } }
        public int FailedCount { get { return Count(InstallerDownloadOutcome.Failed); } }
        public int CancelledCount { get { return Count(InstallerDownloadOutcome.Cancelled); } }
        public int NotStartedCount { get { return Count(InstallerDownloadOutcome.NotStarted); } }
        /// <summary>
        /// A batch error counts as a failure even when no row failed.
        /// </summary>
        public bool HasFailures { get { return FailedCount > 0 || !string.IsNullOrWhiteSpace(BatchError); } }

        /// <summary>
        /// Linear scan on every call; each count property goes through here.
        /// </summary>
        public int Count(InstallerDownloadOutcome outcome)
        {
            int count = 0;
            foreach (InstallerDownloadItem item in _items) if (item.Outcome == outcome) count++;
            return count;
        }

        // Short localized label for one outcome.
        public static string OutcomeLabel(InstallerDownloadOutcome outcome)
        {
            // The default covers NotStarted and any other value.
            switch (outcome)
            {
                case InstallerDownloadOutcome.Saved: return "받기 완료";
                case InstallerDownloadOutcome.Failed: return "실패";
                case InstallerDownloadOutcome.Cancelled: return "취소";
                default: return "시작 안 함";
            }
        }

        public string Title
        {
            get
            {
                // Cancellation takes precedence over failure. For example, 0 saved with 2 failed
                // gives the full failure title, while 1 saved with 1 failed gives the
                // partial-failure title.
                if (Cancelled) return "설치 파일 다운로드 취소";
                if (SavedCount == 0 && (FailedCount > 0 || !string.IsNullOrWhiteSpace(BatchError))) return "설치 파일 다운로드 실패";
                if (FailedCount > 0) return "설치 파일 다운로드 완료 · 일부 실패";
                return "설치 파일 다운로드 완료";
            }
        }

        public string Note
        {
            get
            {
                var parts = new List<string>();
                parts.Add(SavedCount > 0
                    ? "설치 파일을 받아 저장했습니다(" + SavedCount + "개). 설치 프로그램은 실행하지 않았습니다."
                    : "저장한 설치 파일이 없습니다. 설치 프로그램은 실행하지 않았습니다.");
                // Only when cancelled, naming how many rows were never started.
                if (Cancelled) parts.Add("취소로 받던 파일은 지웠고" + (NotStartedCount > 0 ? ", 남은 " + NotStartedCount + "개는 시작하지 않았습니다." : " 남은 항목은 없습니다."));
                if (FailedCount > 0) parts.Add("실패한 항목을 고르면 이유를 볼 수 있습니다.");
                return string.Join(" ", parts.ToArray());
            }
        }

        public string ElapsedText
        {
            get
            {
                if (ElapsedMilliseconds < 0) return "";
                // For example, 12345 ms gives 12.3 seconds; ToString formats with the current
                // culture.
                return TimeSpan.FromMilliseconds(ElapsedMilliseconds).TotalSeconds.ToString("0.0") + "초";
            }
        }

        public string SummaryLine
        {
            get
            {
                // The elapsed part is omitted when no timing is available.
                return "총 " + Total + "개 · 받기 완료 " + SavedCount + " · 실패 " + FailedCount
                    + " · 취소 " + CancelledCount + " · 시작 안 함 " + NotStartedCount
                    + (ElapsedText.Length > 0 ? " · 소요 " + ElapsedText : "");
            }
        }

        // Plain-text list of the failures, suitable for the clipboard.
        public string BuildFailureText()
        {
            var builder = new StringBuilder();
            builder.AppendLine("[" + Title + "]");
            if (!string.IsNullOrWhiteSpace(BatchError)) builder.AppendLine(BatchError);
            int number = 0;
            foreach (InstallerDownloadItem item in _items)
            {
                if (item.Outcome != InstallerDownloadOutcome.Failed) continue;
                number++;
                builder.AppendLine();
                builder.AppendLine(number + ") " + item.Name);
                builder.AppendLine("   " + (item.Reason ?? ""));
            }
            // TrimEnd removes the trailing newline left by the last AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// indices and names are parallel lists matched by position, while rows is keyed by the row
        /// index itself.
        /// </summary>
        public static InstallerDownloadResult Build(
            IList<int> indices,
            IList<string> names,
            IDictionary<int, IDictionary<string, object>> rows,
            bool cancelled,
            string batchError,
            long elapsedMilliseconds,
            int jobId)
        {
            var result = new InstallerDownloadResult();
            result.JobId = jobId;
            result.Cancelled = cancelled;
            result.BatchError = batchError ?? "";
            result.ElapsedMilliseconds = elapsedMilliseconds;
            // A null indices list produces an empty result that still carries the batch fields.
            int count = indices == null ? 0 : indices.Count;
            for (int position = 0; position < count; position++)
            {
                int index = indices[position];
                // A missing or null name becomes empty; a name from the backend row replaces it
                // below.
                string name = names != null && position < names.Count ? (names[position] ?? "") : "";
                IDictionary<string, object> row = null;
                if (rows != null) rows.TryGetValue(index, out row);
                var item = new InstallerDownloadItem { Index = index, Name = name };
                if (row != null)
                {
                    string backendName = EngineData.String(row, "Name", "");
                    if (backendName.Length > 0) item.Name = backendName;
                    // Success is checked first, so a row flagged both successful and cancelled
                    // counts as saved.
                    if (EngineData.Boolean(row, "Success", false))
                    {
                        item.Outcome = InstallerDownloadOutcome.Saved;
                        item.FileName = EngineData.String(row, "File", "");
                        item.Path = EngineData.String(row, "Path", "");
                        item.Size = EngineData.Int64(row, "Size", 0);
                        item.Sha256 = EngineData.String(row, "Sha256", "");
                        item.Version = EngineData.String(row, "OnlineVersion", "");
                        item.VersionEvidence = EngineData.String(row, "VersionEvidence", "");
                        item.NoVersion = EngineData.Boolean(row, "NoVersion", false);
                        item.Renamed = EngineData.Boolean(row, "Renamed", false);
                    }
                    else if (EngineData.Boolean(row, "Cancelled", false))
                    {
                        item.Outcome = InstallerDownloadOutcome.Cancelled;
                        string why = EngineData.String(row, "Error", "");
                        // A blank backend error is replaced by a default cancellation message.
                        item.Reason = why.Length > 0 ? why : "받는 중에 취소했습니다(받던 파일은 지웠습니다).";
                    }
                    else
                    {
                        item.Outcome = InstallerDownloadOutcome.Failed;
                        string why = EngineData.String(row, "Error", "");
                        // A blank backend error is replaced by a default unknown-reason message.
                        item.Reason = why.Length > 0 ? why : "알 수 없는 이유로 받지 못했습니다.";
                    }
                }
                else if (!cancelled && !string.IsNullOrWhiteSpace(batchError))
                {
                    // A batch-level failure may arrive before any row.  Show it
                    // on each requested row rather than implying a cancel.
                    item.Outcome = InstallerDownloadOutcome.Failed;
                    item.Reason = batchError;
                }
                else
                {
                    // A row with no backend response and no batch error was never started, with a
                    // reason worded by whether the batch was cancelled.
                    item.Outcome = InstallerDownloadOutcome.NotStarted;
                    item.Reason = cancelled ? "앞선 취소로 시작하지 않았습니다." : "시작하지 않았습니다.";
                }
                result._items.Add(item);
            }
            return result;
        }
    }
}
