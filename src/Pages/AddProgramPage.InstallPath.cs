using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>
    /// Fills the install path field. A locally computed path appears at once; when that path is
    /// relative or cannot be computed, the engine's answer replaces it.
    /// </summary>
    internal static class DefaultInstallPathAction
    {
        internal const string AppliedStatus = "기본 설치 폴더를 적용했습니다.";
        internal const string ConfirmingStatus = "기본 설치 폴더를 적용했습니다. (엔진 확인 중...)";

        public static async Task RunAsync(AppEditorControl editor,
            IUpdaterEngine engine, ConfigRepository repository)
        {
            if (editor == null)
            {
                return;
            }
            string programName = editor.ProgramNameText;
            if (string.IsNullOrWhiteSpace(programName))
            {
                editor.SetStatus("기본 폴더를 계산하려면 표시 이름을 먼저 입력해주세요.");
                return;
            }

            // The generation and the expected field text let later steps drop the result if the
            // editor was reloaded or the field edited during the await.
            int generation = editor.LoadGeneration;
            string originalValue = editor.InstallPathText;
            string baseDir = repository == null ? "" : repository.GetSettingString("DefaultAppDir", "");
            string immediatePath;
            bool isAbsolute;
            string localPreviewReason;
            string requestedPreviewText = null;
            // An absolute local path is final and needs no engine call.
            if (DefaultInstallPath.TryCompute(editor.RuntimeRoot, baseDir, programName,
                out immediatePath, out isAbsolute, out localPreviewReason))
            {
                editor.SetInstallPath(immediatePath);
                // The field's own text, not immediatePath, is what StillCurrent later compares
                // against.
                requestedPreviewText = editor.InstallPathText;
                if (isAbsolute)
                {
                    editor.SetStatus(AppliedStatus);
                    return;
                }
                editor.SetStatus(ConfirmingStatus);
            }
            else
            {
                editor.SetStatus("기본 설치 폴더를 엔진에서 계산하는 중... (" + localPreviewReason + ")");
            }
            // Without an engine, any local preview stays in place with the confirming status.
            if (engine == null)
            {
                return;
            }

            EngineResponse response;
            try
            {
                EngineRequest request = new EngineRequest();
                request.Action = "defaultAppPath";
                request.Data["Name"] = programName;
                // Not cancellable; stale results are discarded by StillCurrent instead.
                response = await engine.ExecuteAsync(request, CancellationToken.None);
            }
            catch (Exception exception)
            {
                AppDiagnostics.LogException("DefaultInstallPathAction", exception);
                if (StillCurrent(editor, generation, requestedPreviewText ?? originalValue))
                {
                    // The preview is replaced by the value that was in the field before this
                    // action.
                    if (requestedPreviewText != null)
                    {
                        editor.SetInstallPath(originalValue);
                    }
                    editor.SetStatus("기본 폴더 오류: " + exception.Message);
                }
                return;
            }

            if (!StillCurrent(editor, generation, requestedPreviewText ?? originalValue))
            {
                return;
            }
            if (response == null || !response.Success)
            {
                if (requestedPreviewText != null)
                {
                    editor.SetInstallPath(originalValue);
                }
                editor.SetStatus("기본 폴더 계산 실패: " + (response == null ? "엔진 응답 없음" : response.Message));
                return;
            }
            // An empty string is written when the response lacks InstallPath.
            editor.SetInstallPath(EngineData.String(response.Data, "InstallPath", ""));
            editor.SetStatus(AppliedStatus);
        }

        /// <summary>
        /// False once the editor is disposed or reloaded, or its install path text differs from
        /// expectedText. A null expectedText matches only an empty field.
        /// </summary>
        private static bool StillCurrent(AppEditorControl editor, int generation, string expectedText)
        {
            if (editor.IsDisposed || editor.LoadGeneration != generation)
            {
                return false;
            }
            return string.Equals(
                editor.InstallPathText,
                expectedText ?? "",
                StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The local preview of the engine's defaultAppPath answer: DefaultAppDir joined with a folder
    /// name made from the program name. A relative DefaultAppDir gives the relative form, as the
    /// engine returns it (for example Apps\7-Zip), so the two compare equal; only an absolute
    /// DefaultAppDir gives a path that is final without the engine. Relative paths are resolved
    /// against the runtime root only when they are used, so runtimeRoot is not needed here.
    /// </summary>
    internal static class DefaultInstallPath
    {
        // Characters Windows does not allow in a folder name. A fixed list, so the preview is the
        // same on every platform the manager runs on.
        private const string InvalidNameChars = "<>:\"/\\|?*";

        public static bool TryCompute(string runtimeRoot, string defaultAppDir, string programName,
            out string path, out bool isAbsolute, out string reason)
        {
            path = "";
            isAbsolute = false;
            string baseDir = (defaultAppDir ?? "").Trim();
            if (baseDir.Length == 0)
            {
                reason = "기본 설치 폴더 설정이 비어 있음";
                return false;
            }
            string folder = FolderName(programName);
            if (folder.Length == 0)
            {
                reason = "이름으로 폴더 이름을 만들 수 없음";
                return false;
            }
            try
            {
                path = Path.Combine(baseDir, folder);
                isAbsolute = Path.IsPathRooted(baseDir);
            }
            catch (ArgumentException)
            {
                path = "";
                reason = "기본 설치 폴더 설정에 쓸 수 없는 문자가 있음";
                return false;
            }
            reason = "";
            return true;
        }

        // Forbidden and control characters become '_', and trailing dots and spaces are dropped
        // because Windows drops them from folder names. "a/b. " gives "a_b"; "..." gives "".
        internal static string FolderName(string programName)
        {
            StringBuilder name = new StringBuilder();
            foreach (char ch in (programName ?? "").Trim())
            {
                name.Append(ch < ' ' || InvalidNameChars.IndexOf(ch) >= 0 ? '_' : ch);
            }
            return name.ToString().TrimEnd('.', ' ');
        }
    }
}
