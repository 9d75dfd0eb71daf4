/*
 * Runs a version-check test for one app through the engine without saving, then reports the result
 * as a single status line on the editor. RunAsync marks the editor busy and sends a versionTest
 * request carrying the whole app dictionary. It reads string fields from the response and builds
 * the message, using EvidenceWords to turn the evidence code into readable words. It also hands
 * any page text, and for Website sources the latest version, to the editor. Every path ends the
 * busy state with a message, and true comes back only when the engine reports success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // 버전 확인 테스트 동작. 엔진에 시험(versionTest)을 맡기고, 그 결과를 버전·받을 파일·근거와 함께
    // 화면에 한 줄로 보인다. 저장하지 않는다.
    internal static class PurposeTestAction
    {
        // 버전을 어디서 읽었는지(근거)를 사람이 읽을 말로 바꾼다.
        internal static string EvidenceWords(string evidence)
        {
            // Null becomes empty and the code is trimmed before matching, so " ReleaseTag " still
            // maps to its words.
            switch ((evidence ?? "").Trim())
            {
                case "": return "";
                case "PageText": return "페이지에 표시된 버전 문구";
                case "ReleaseTag": return "릴리스 태그";
                case "ReleaseNotes": return "릴리스 설명의 고른 파일 줄";
                case "FileName": return "파일 이름";
                case "Provider": return "출처가 알려 준 버전";
                // Unknown codes are shown as they came, trimmed; evidence cannot be null here
                // because null already matched the empty case.
                default: return evidence.Trim();
            }
        }

        /// <summary>
        /// Returns false for null arguments, engine failure, cancellation or any exception.
        /// </summary>
        public static async Task<bool> RunAsync(AppEditorControl editor, IUpdaterEngine engine, IDictionary<string, object> app, CancellationToken token)
        {
            if (editor == null || engine == null || app == null) { return false; }
            // The purpose decides which parts of the message appear below.
            string purpose = AppPurposes.Of(app);
            editor.SetBusy(true, "버전 확인 테스트 중... (" + AppPurposes.ListLabel(purpose) + " · 파일은 받지 않음 · 저장 안 함)");
            try
            {
                EngineRequest request = new EngineRequest { Action = "versionTest" };
                request.Data["App"] = app;
                EngineResponse response = await engine.ExecuteAsync(request, token);
                if (!response.Success)
                {
                    editor.SetBusy(false, "버전 확인 테스트 실패: " + response.Message);
                    return false;
                }
                string latest = EngineData.String(response.Data, "LatestVersion", "");
                string current = EngineData.String(response.Data, "CurrentVersion", "");
                string currentReason = EngineData.String(response.Data, "CurrentVersionReason", "");
                string checkStatus = EngineData.String(response.Data, "CheckStatus", "");
                string assetName = EngineData.String(response.Data, "AssetName", "");
                string evidence = EngineData.String(response.Data, "VersionEvidence", "");
                string note = EngineData.String(response.Data, "Note", "");
                StringBuilder message = new StringBuilder("버전 확인 테스트 완료 (저장 안 함) · 온라인 버전 ");
                message.Append(latest.Length > 0 ? latest : "(읽지 못함)");
                string evidenceWords = EvidenceWords(evidence);
                // Evidence words longer than 80 characters are cut to 80 plus an ellipsis, so a
                // 100-character unknown code shows only its first 80.
                if (evidenceWords.Length > 0) { message.Append(" (근거: ").Append(evidenceWords.Length > 80 ? evidenceWords.Substring(0, 80) + "…" : evidenceWords).Append(")"); }
                // VersionOnly always shows the current version. Installer shows it only when the
                // engine gave a version or a reason, so an empty current with reason "x" prints
                // "(없음: x)".
                if (purpose == "VersionOnly" || (purpose == "Installer" && (current.Length > 0 || currentReason.Length > 0)))
                {
                    message.Append(" · 메인 DB 현재 버전 ").Append(current.Length > 0 ? current : "(없음" + (currentReason.Length > 0 ? ": " + currentReason : "") + ")");
                }
                // The file to download is named only for installer apps.
                if (purpose == "Installer" && assetName.Length > 0) { message.Append(" · 받을 파일 ").Append(assetName); }
                if (checkStatus.Length > 0) { message.Append(" · ").Append(checkStatus); }
                if (note.Length > 0) { message.Append(" · ").Append(note); }
                // 엔진이 살펴본 출처 페이지의 본문을 편집기에 넘겨 둔다.
                string pageText = EngineData.String(response.Data, "PageText", "");
                if (pageText.Length > 0)
                {
                    editor.SetWebsitePageText(EngineData.String(app, "WebsitePageUrl", ""), pageText);
                }
                // 웹페이지 출처에서 읽은 버전은 확인 표시로 보인다.
                if (latest.Length > 0 && string.Equals(EngineData.String(app, "SourceType", ""), "Website", StringComparison.OrdinalIgnoreCase))
                {
                    editor.SetWebsiteDetection(latest, "");
                }
                // The status is set last, after the page text and detection updates.
                editor.SetBusy(false, message.ToString());
                return true;
            }
            catch (OperationCanceledException)
            {
                editor.SetBusy(false, "버전 확인 테스트를 취소했습니다.");
                return false;
            }
            catch (Exception error)
            {
                editor.SetBusy(false, "버전 확인 테스트 오류: " + error.Message);
                return false;
            }
        }
    }
}
