using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // 웹페이지 출처 편집기의 동작 로직만 모아 둔 곳. 다운로드 링크 후보 요청, 고른 링크 확인,
    // 시험 결과 요약을 화면과 떼어 둔다.
    internal static class WebsiteTestAction
    {
        internal const string AnalysingStatus = "웹페이지의 다운로드 링크 후보를 분석하는 중... (온라인 확인 · 저장 안 함)";

        // 이 앱이 엔진에 보낼 요청. 출처 데이터만 담는다(저장 안 함).
        public static EngineRequest CandidatesRequest(IDictionary<string, object> app)
        {
            EngineRequest request = new EngineRequest { Action = "websiteLinkCandidates" };
            request.Data["App"] = app;
            return request;
        }

        // 고른 후보 링크를 엔진(websiteLinkProbe)으로 확인해 그 결과를 돌려준다. 엔진이 실패하면
        // 엔진의 메시지로 예외를 던진다.
        public static async Task<WebsiteLinkProbeResult> ProbeAsync(IUpdaterEngine engine, string pageUrl, WebsiteLinkCandidate candidate, string allowedHosts)
        {
            // A missing engine or candidate gives null, not an exception, so callers must check
            // the result.
            if (engine == null || candidate == null) { return null; }
            EngineRequest request = new EngineRequest { Action = "websiteLinkProbe" };
            // Null values go out as empty strings, so the engine always receives all three keys.
            request.Data["Href"] = candidate.Href ?? "";
            request.Data["PageUrl"] = pageUrl ?? "";
            request.Data["AllowedHosts"] = allowedHosts ?? "";
            EngineResponse response = await engine.ExecuteAsync(request, CancellationToken.None);
            // A failed response becomes an exception carrying the engine's message, which callers
            // must catch.
            if (!response.Success) { throw new InvalidOperationException(response.Message); }
            return WebsiteLinkProbeResult.From(response.Data);
        }

        // 시험 결과 한 줄. 파일 찾기가 버전을 찾았으면 그쪽 요약, 아니면 링크 후보 요약을 돌려준다.
        public static string Summary(WebsitePickerData data)
        {
            if (data == null) { return ""; }
            if (!string.IsNullOrWhiteSpace(data.PlanVersion))
            {
                // With no chosen file name the asset count is shown instead, e.g. 3 assets gives
                // "3개".
                return "파일 찾기 테스트 완료 (저장 안 함) · 최신 버전 " + data.PlanVersion
                    + " · 선택 파일 " + (data.PlanFileName.Length > 0 ? data.PlanFileName : data.PlanAssetCount + "개")
                    + " · 다운로드 후보 " + data.Candidates.Count + "개";
            }
            // A selector error outranks a plan error, and whitespace-only text counts as none.
            string reason = !string.IsNullOrWhiteSpace(data.SelectorError) ? data.SelectorError : data.PlanError;
            return "다운로드 링크 후보 " + data.Candidates.Count + "개 · "
                + (string.IsNullOrWhiteSpace(reason) ? "받을 링크를 고르세요." : "현재 설정: " + reason);
        }

        // 저장하기에 채울 최신 버전과 받을 파일. 파일 찾기 결과를 먼저 쓰고, 없으면 페이지나 파일에서
        // 읽은 버전, 고른 링크의 파일 이름을 쓴다.
        public static string DetectedVersion(WebsitePickerData data)
        {
            if (data == null) { return ""; }
            if (!string.IsNullOrWhiteSpace(data.PlanVersion)) { return data.PlanVersion; }
            if (!string.IsNullOrWhiteSpace(data.PageVersion)) { return data.PageVersion; }
            // Whitespace-only plan or page versions are skipped, but the file version is returned
            // as is.
            return data.FileVersion ?? "";
        }

        public static string DetectedFile(WebsitePickerData data)
        {
            if (data == null) { return ""; }
            if (!string.IsNullOrWhiteSpace(data.PlanFileName)) { return data.PlanFileName; }
            // An index with no candidate yields an empty file name.
            WebsiteLinkCandidate selected = data.CandidateByIndex(data.SelectedIndex);
            return selected == null ? "" : selected.FileName;
        }
    }
}
