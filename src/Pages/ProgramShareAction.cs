/*
 * Lets a user share the settings of selected programs and import settings someone else shared,
 * with the engine doing all checking and storage. Export sends the selected rows to the engine,
 * encodes the returned JSON as a share document, and then writes it to the clipboard or to a file,
 * reporting skipped programs and values the receiver must type in. Import decodes the text, asks
 * the engine to inspect it, and opens a confirmation dialog that can re-inspect with the user's
 * decisions. Only the chosen items are then sent for registration. The static Func and Action
 * properties replace the clipboard, the file dialogs, the confirmation dialog and the message box
 * when set, so tests need no real windows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages {
    // 프로그램 설정의 공유/불러오기. 만드는 쪽은 선택한 프로그램의 설정을 엔진에서 받아 클립보드나
    // 파일로 내보내고, 받는 쪽은 파일이나 클립보드의 공유 문서를 엔진으로 확인한 뒤 확인창에서 고른
    // 항목만 등록한다.
    internal static class ProgramShareAction {
        /// <summary>
        /// Caption for import notifications; ShareTitle is used for export.
        /// </summary>
        internal const string Title = "프로그램 설정 불러오기";
        // 목록 대상(저장한 이력 보내기)의 제목 — 프로그램 하나(설정)의 공유와 이름을 구분한다.
        internal const string ShareTitle = "프로그램 설정 공유";
        internal const string FileFilter = "Portable Manager 설정 공유 파일 (*.pmshare)|*.pmshare";
        /// <summary>
        /// The open dialog also offers all files, so a renamed share file can still be picked; the
        /// save dialog offers only .pmshare.
        /// </summary>
        internal const string OpenFilter = "Portable Manager 설정 공유 파일 (*.pmshare)|*.pmshare|모든 파일 (*.*)|*.*";

        // 마지막으로 공유한 원문. 앱을 재시작하면 비워진다.
        internal static string LastSharedText = "";

        // 클립보드 쓰기/읽기와 파일 대화상자 선택을 테스트에서 실제 클립보드·창 없이 검증하기 위한
        // 목 지점. UI 스레드에서 쓴다.
        internal static Func<string, bool> ClipboardWriter { get; set; }        // true면 성공
        /// <summary>
        /// Callers tell "clipboard empty" ("") apart from "clipboard unreadable" (null).
        /// </summary>
        internal static Func<string> ClipboardReader { get; set; }              // 들어 있지 않으면 빈 글자열, 실패하면 null
        internal static Func<string, string> SavePathPicker { get; set; }       // 제안 이름을 받아 선택한 파일 경로
        internal static Func<string> OpenPathPicker { get; set; }               // 선택한 파일 경로(없으면 빈 글자열)

        // 불러오기 확인창을 여는 지점의 목 지점 — 엔진 확인은 실제로 돌리고 창만 건너뛴다.
        internal static Func<ShareImportDialog, DialogResult> ImportConfirm { get; set; }

        // 알림의 목 지점 — 테스트에서 실제 창 없이 문구를 검증한다(UI 스레드에서만 쓴다).
        internal static Action<string, string, MessageBoxIcon> Notify { get; set; }

        /// <summary>
        /// When Notify is set, owner is ignored and no window is shown.
        /// </summary>
        internal static void Tell(IWin32Window owner, string title, string text, MessageBoxIcon icon) {
            if (Notify != null) Notify(title, text, icon);
            else MessageBox.Show(owner, text, title, MessageBoxButtons.OK, icon);
        }

        // 엔진이 공유 문서를 확인하지 못한 경우를 다른 예외와 구분한다.
        private sealed class ShareEngineException : Exception {
            /// <summary>
            /// Thrown only by InspectAsync, so ImportAsync can show the engine's own message and
            /// treat other exceptions as unexpected.
            /// </summary>
            public ShareEngineException(string message) : base(message) { }
        }

        // 선택한 프로그램의 설정을 엔진에서 공유 문서로 받아 클립보드에 쓰거나 선택한 파일에
        // 원자적으로(UTF-8·BOM 없음) 쓴다. 공유하지 않은 항목과 받는 쪽이 직접 입력해야 할 항목을
        // 함께 알려 준다.
        public static async Task<string> ExportAsync(
            IWin32Window owner, IUpdaterEngine engine, IList<AppItem> rows, bool toFile, CancellationToken token
        ) {
            // Returns before calling the engine, so no request is built for an empty selection.
            if (rows == null || rows.Count == 0) return "공유할 프로그램을 하나 이상 선택하세요.";
            var request = new EngineRequest { Action = "shareExport" };
            // The three lists stay parallel, one entry per row in selection order, so the engine
            // can match each index with the name and id it expects.
            var indices = new List<int>();
            var names = new List<string>();
            var engineIds = new List<string>();
            foreach (var row in rows) {
                indices.Add(row.Index);
                names.Add(row.Name);
                // A null EngineId is sent as an empty string, which keeps the arrays the same
                // length.
                engineIds.Add(row.EngineId ?? "");
            }
            request.Data["Indices"] = indices.ToArray();
            request.Data["ExpectedNames"] = names.ToArray();
            request.Data["ExpectedIds"] = engineIds.ToArray();
            var response = await engine.ExecuteAsync(request, token);
            // On failure nothing is written and LastSharedText keeps its previous value.
            if (!response.Success) {
                Tell(owner, ShareTitle, "설정을 공유하지 못했습니다: " + ProgramShareCodec.EngineMessage(response.Message, "다시 시도하세요."), MessageBoxIcon.Warning);
                return "설정 공유 실패";
            }
            string json = EngineData.String(response.Data, "Json");
            int count = EngineData.Int32(response.Data, "Count", 0);
            string skipped = Lines(EngineData.List(response.Data, "Skipped"), "Name", "Reason");
            // 받는 쪽에서 다시 입력해야 할 항목을 함께 알려 준다.
            string manualValues = Lines(EngineData.List(response.Data, "NeedsInput"), "Name", "Input");
            // A missing Json key or a zero count means nothing could be exported; the skipped list
            // still explains why.
            if (count == 0 || json.Length == 0) {
                Tell(owner, ShareTitle, "공유할 수 있는 프로그램이 없습니다." + (skipped.Length > 0 ? "\r\n\r\n공유하지 않은 프로그램:\r\n" + skipped : ""), MessageBoxIcon.Warning);
                return "설정 공유: 공유할 수 있는 프로그램 없음";
            }
            var text = ProgramShareCodec.Encode(json, count);
            string where;
            if (toFile) {
                var exportedNames = EngineData.List(response.Data, "Names");
                // The first exported name comes from the engine's Names list, not from the
                // selected rows, because skipped rows may come first.
                string first = exportedNames != null && exportedNames.Count > 0 ? Convert.ToString(exportedNames[0]) : "";
                // For example, with count 3 and first "Foo" the suggestion is "Foo 외 2개"; with
                // count 1 it is just "Foo".
                string baseName = SafeFileName(count == 1 ? first : first + " 외 " + (count - 1) + "개");
                // The check on first matters: with an empty first name and count 3, the base name
                // would be " 외 2개", which is not empty.
                if (baseName.Length == 0 || first.Length == 0) baseName = "프로그램 설정";
                string path = PickSavePath(owner, baseName + ".pmshare");
                // Cancelling the save dialog returns here, before any file or LastSharedText is
                // touched.
                if (string.IsNullOrEmpty(path)) return "설정 공유를 취소했습니다(파일을 만들지 않았습니다).";
                try {
                    WriteFileAtomic(path, text);
                }
                catch (Exception ex) {
                    // Only file-access failures become a warning. Any other exception propagates
                    // unchanged.
                    if (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException) {
                        Tell(owner, ShareTitle, "파일로 내보내지 못했습니다(접근이 거부되었거나 다른 프로그램이 쓰고 있습니다). 다른 위치를 고르세요.", MessageBoxIcon.Warning);
                        return "설정 공유 실패: 파일을 쓰지 못함";
                    }
                    throw;
                }
                where = "파일로 내보냈습니다: " + path;
            }
            else {
                if (!WriteClipboard(text)) {
                    Tell(owner, ShareTitle, "클립보드에 복사하지 못했습니다. 다른 프로그램이 클립보드를 쓰고 있을 수 있습니다. 잠시 뒤 다시 시도하세요.", MessageBoxIcon.Warning);
                    return "설정 공유 실패: 클립보드에 쓰지 못함";
                }
                where = "클립보드에 복사했습니다. 받는 사람은 '프로그램 추가 ▸ 프로그램 설정 불러오기'에서 붙여 넣으면 됩니다.";
            }
            // Updated only after the file or clipboard write succeeded.
            LastSharedText = text;
            string message = "프로그램 " + count + "개의 설정을 " + where;
            if (manualValues.Length > 0)
                message += "\r\n\r\n받는 사람이 직접 입력해야 하는 항목:\r\n" + manualValues;
            if (skipped.Length > 0)
                message += "\r\n\r\n공유하지 않은 프로그램(이유):\r\n" + skipped;
            message += "\r\n\r\n설치 경로 · 설치된 버전 · 기록 · 토큰 · 저장한 압축 암호는 넣지 않았습니다.";
            // A warning icon signals that at least one program was left out.
            Tell(owner, ShareTitle, message, skipped.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // For example, 2 programs sent to a file with 1 skipped returns "설정 공유 2개 · 파일 · 공유하지
            // 않음 1개".
            return "설정 공유 " + count + "개" + (toFile ? " · 파일" : " · 클립보드") + (skipped.Length > 0 ? " · 공유하지 않음 " + Count(EngineData.List(response.Data, "Skipped")) + "개" : "");
        }

        /// <summary>
        /// Treats a missing list as zero entries.
        /// </summary>
        private static int Count(IList list) { return list == null ? 0 : list.Count; }

        // 목록의 { ... } 조각을 "· 이름: 텍스트" 줄로 만든다.
        private static string Lines(IList list, string nameKey, string textKey) {
            if (list == null) return "";
            var sb = new StringBuilder();
            foreach (var raw in list) {
                var d = raw as IDictionary<string, object>;
                // Entries that are not dictionaries produce no line, and the separator is added
                // only between lines, so there is no trailing newline.
                if (d == null) continue;
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append("· ").Append(EngineData.String(d, nameKey)).Append(": ").Append(EngineData.String(d, textKey));
            }
            return sb.ToString();
        }

        // 저장 대화상자가 제안할 파일 이름 — 금지 문자를 밑줄로 바꾸고 끝 점을 없애며 너무 길면 자른다.
        internal static string SafeFileName(string name) {
            var sb = new StringBuilder();
            // Each invalid character is replaced one for one, so the length is unchanged before
            // trimming.
            foreach (char ch in (name ?? "").Trim())
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch);
            // For example, " a:b. " trims to "a:b.", becomes "a_b.", and ends as "a_b". Trailing
            // dots are removed after the second Trim, so "x ." keeps its space.
            string s = sb.ToString().Trim().TrimEnd('.');
            // The cut at 80 characters is trimmed again, so a space at the cut point is dropped.
            return s.Length <= 80 ? s : s.Substring(0, 80).Trim();
        }

        // 저장 위치를 고르는 대화상자 — 목(SavePathPicker)이 있으면 그 경로, 아니면 실제 대화상
        // 자를 소유창 기준으로 연다.
        private static string PickSavePath(IWin32Window owner, string suggested) {
            // A null from the mock is treated like a cancelled dialog.
            if (SavePathPicker != null) return SavePathPicker(suggested) ?? "";
            using (var dialog = new SaveFileDialog {
                RestoreDirectory = true,
                Filter = FileFilter,
                DefaultExt = "pmshare",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = suggested,
                Title = "설정을 파일로 내보내기",
            }) {
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : "";
            }
        }

        // 완성한 문서를 UTF-8(BOM 없음) 임시 파일로 쓰고 대상으로 옮겨 도중에 잘리지 않게 한다.
        internal static void WriteFileAtomic(string path, string text) {
            string full = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(full);
            // The temporary file sits in the target's directory, so the final Move or Replace
            // stays on one volume. The name gets a leading dot and 8 hex characters of a new GUID
            // to avoid clashes.
            string temp = Path.Combine(directory, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try {
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                // File.Replace requires an existing destination, so a new file is moved into place
                // instead. The null argument means no backup is kept.
                if (File.Exists(full)) File.Replace(temp, full, null);
                else File.Move(temp, full);
            }
            finally {
                // After a successful Move or Replace the temporary file no longer exists. It is
                // deleted only when writing or moving failed, and cleanup errors are swallowed so
                // they never hide the original exception.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // 클립보드에 쓰고 읽어 확인한다 — 다른 프로그램이 잠깐 잡고 있으면 실패할 수 있으니 짧
        // 게 되풀이하고, 다시 읽어 보낸 글과 같은지 확인해 어긋난 채 성공으로 알리지 않는다.
        internal static bool WriteClipboard(string text) {
            // The mock's answer is returned directly, without the read-back check.
            if (ClipboardWriter != null) return ClipboardWriter(text);
            try {
                // copy=true keeps the text on the clipboard after the app exits; the last two
                // arguments retry 5 times with 100 ms between attempts.
                Clipboard.SetDataObject(text, true, 5, 100);
                string back = Clipboard.GetText(TextDataFormat.UnicodeText);
                // Ordinal comparison catches any difference, including another program replacing
                // the text in between.
                return string.Equals(back, text, StringComparison.Ordinal);
            }
            catch (ExternalException) { return false; }
            catch (System.Threading.ThreadStateException) { return false; }
        }

        // 클립보드의 글(공유 문서)을 읽는다 — 들어 있지 않으면 빈 글자열, 읽지 못하면 null.
        internal static string ReadClipboard() {
            if (ClipboardReader != null) return ClipboardReader();
            // Up to 5 attempts with a 100 ms pause after each ExternalException, about half a
            // second in all, before giving up with null.
            for (int attempt = 0; attempt < 5; attempt++) {
                try {
                    return Clipboard.ContainsText(TextDataFormat.UnicodeText) ? Clipboard.GetText(TextDataFormat.UnicodeText) : "";
                }
                catch (ExternalException) { System.Threading.Thread.Sleep(100); }
            }
            return null;
        }

        // 선택한 파일을 읽는다 — 목이 있으면 그 경로, 아니면 파일 열기 대화상자. 너무 큰 파일은
        // 문구로 알리고 거부한다.
        internal static string ReadFile(IWin32Window owner, out string problem) {
            problem = "";
            // When the mock is set, no dialog opens; a null from it means nothing was chosen.
            string path = OpenPathPicker != null ? (OpenPathPicker() ?? "") : "";
            if (OpenPathPicker == null) {
                using (var dialog = new OpenFileDialog {
                    RestoreDirectory = true,
                    Filter = OpenFilter,
                    CheckFileExists = true,
                    Multiselect = false,
                    Title = "설정 공유 파일에서 불러오기",
                }) {
                    path = dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : "";
                }
            }
            // A cancelled choice returns "" with problem still "", which callers can tell apart
            // from a read failure.
            if (path.Length == 0) return "";
            try {
                var info = new FileInfo(path);
                if (!info.Exists) { problem = "파일을 찾지 못했습니다."; return ""; }
                // The limit is 16 × 1024 × 1024 = 16,777,216 bytes of file size. It is checked
                // before reading, so an oversized file is never loaded.
                if (info.Length > 16L * 1024 * 1024) { problem = "설정 데이터가 너무 큽니다(텍스트 최대 16 MiB · 설정 최대 10 MiB)."; return ""; }
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex) {
                // These exception types cover unreadable, locked or malformed paths. Anything else
                // is rethrown.
                if (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException || ex is NotSupportedException || ex is ArgumentException) {
                    problem = "파일을 읽지 못했습니다(접근이 거부되었거나 다른 프로그램이 쓰고 있습니다).";
                    return "";
                }
                throw;
            }
        }

        // 공유 문서를 해석하고 엔진으로 확인한 뒤, 새로 등록할 항목이 있으면 확인창을 열어 고른
        // 항목만 엔진에 등록을 요청한다.
        public static async Task<ShareImportOutcome> ImportAsync(IWin32Window owner, IUpdaterEngine engine, string text, CancellationToken token) {
            // Decoding happens locally, together with the app's display version; a rejected
            // document never reaches the engine.
            var read = ProgramShareCodec.Decode(text, AppVersion.Display);
            if (read.Kind != ShareReadKind.Ok) {
                Tell(owner, Title, read.Message, MessageBoxIcon.Warning);
                return null;
            }
            ShareInspection initial;
            try {
                // The first inspection passes null decisions, so no Decisions key is sent.
                initial = await InspectAsync(engine, read.Json, null, token);
            }
            catch (ShareEngineException ex) {
                Tell(owner, Title, ex.Message, MessageBoxIcon.Warning);
                return null;
            }
            // An inspection with no rows is reported as "not settings data", distinct from data
            // where every row is a duplicate.
            if (initial.Rows.Count == 0) {
                Tell(owner, Title, "설정 데이터가 아닙니다.", MessageBoxIcon.Warning);
                return null;
            }
            // When Count(null) is zero, no dialog opens. For example, 2 duplicates and 1 invalid
            // give "0개 등록 · 2개 이미 등록됨 · 1개 등록할 수 없음", followed by each invalid row's name and
            // reason.
            if (initial.Count(null) == 0) {
                int duplicates = initial.Count("Duplicate");
                int invalid = initial.Count("Invalid");
                var lines = new StringBuilder();
                foreach (var row in initial.Rows)
                    if (row.Status == "Invalid")
                        lines.Append("\r\n· ").Append(row.SharedName).Append(": ").Append(row.Reason);
                string summary = "0개 등록 · " + duplicates + "개 이미 등록됨" + (invalid > 0 ? " · " + invalid + "개 등록할 수 없음" : "");
                Tell(owner, Title, "등록할 새 프로그램이 없습니다. " + summary + (lines.Length > 0 ? "\r\n" + lines : ""), MessageBoxIcon.Information);
                return new ShareImportOutcome { Duplicates = duplicates, Message = summary };
            }
            ShareInspection inspection = initial;
            // The dialog calls this to re-inspect with the user's decisions, reusing the same
            // decoded JSON and cancellation token.
            Func<List<IDictionary<string, object>>, Task<ShareInspection>> inspectWith =
                decisions => InspectAsync(engine, read.Json, decisions, token);
            using (var dialog = new ShareImportDialog(inspection, inspectWith)) {
                DialogResult result = ImportConfirm != null ? ImportConfirm(dialog) : dialog.ShowDialog(owner);
                // Any result other than OK, including closing the window, sends nothing to the
                // engine.
                if (result != DialogResult.OK)
                    return new ShareImportOutcome { Message = "불러오기를 취소했습니다. 아무것도 등록하지 않았습니다." };
                var request = new EngineRequest { Action = "shareRegister" };
                request.Data["Json"] = read.Json;
                request.Data["Decisions"] = dialog.Decisions().ToArray();
                // Decisions and ConfigKey come from the dialog's current inspection, which may
                // have been replaced by a re-inspection after the initial one.
                request.Data["ConfigKey"] = dialog.Inspection.ConfigKey;
                var response = await engine.ExecuteAsync(request, token);
                // A failed registration returns null, like the other error paths, instead of an
                // outcome.
                if (!response.Success) {
                    Tell(owner, Title, "등록하지 못했습니다. 아무것도 등록하지 않았습니다: " + ProgramShareCodec.EngineMessage(response.Message, "다시 시도하세요."), MessageBoxIcon.Warning);
                    return null;
                }
                var outcome = new ShareImportOutcome();
                outcome.Duplicates = EngineData.Int32(response.Data, "Duplicates", 0);
                outcome.NotIncluded = EngineData.Int32(response.Data, "NotIncluded", 0);
                var registered = EngineData.List(response.Data, "Registered");
                if (registered != null)
                    foreach (var raw in registered) {
                        var one = raw as IDictionary<string, object>;
                        // Each registered entry keeps its name and normalized purpose; entries
                        // that are not dictionaries are skipped.
                        if (one != null) outcome.Registered.Add(new KeyValuePair<string, string>(EngineData.String(one, "Name"), AppPurposes.Normalize(EngineData.String(one, "Purpose"))));
                    }
                // For example, 3 registered, 1 duplicate and 0 not included give "3개 등록 · 1개 이미
                // 등록됨", with no third part.
                outcome.Message = outcome.Registered.Count + "개 등록 · " + outcome.Duplicates + "개 이미 등록됨" +
                    (outcome.NotIncluded > 0 ? " · " + outcome.NotIncluded + "개 등록하지 않음" : "");
                return outcome;
            }
        }

        // 엔진에 공유 문서를 보내 검토창이 될 설정 데이터를 받는다. 엔진이 실패하면 그 문구로
        // ShareEngineException을 던진다.
        private static async Task<ShareInspection> InspectAsync(IUpdaterEngine engine, string json, List<IDictionary<string, object>> decisions, CancellationToken token) {
            var request = new EngineRequest { Action = "shareInspect" };
            request.Data["Json"] = json;
            // Decisions are sent only on re-inspection, never on the first call.
            if (decisions != null) request.Data["Decisions"] = decisions.ToArray();
            var response = await engine.ExecuteAsync(request, token);
            // Fails with the engine's message, or with the fallback text when that is empty, so
            // ImportAsync can show it directly.
            if (!response.Success)
                throw new ShareEngineException(ProgramShareCodec.EngineMessage(response.Message, "설정 데이터를 확인하지 못했습니다. 다시 시도하세요."));
            return ShareInspection.From(response.Data);
        }
    }
}
