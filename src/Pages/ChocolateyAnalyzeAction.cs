using System;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // Chocolatey 패키지 분석 동작을 화면과 떼어 둔 곳. 실제 분석은 엔진(chocolateyAnalyze)이 한다 —
    // 패키지를 받아 안의 파일을 확인하고, 설치 스크립트는 실행하지 않는다.
    internal static class ChocolateyAnalyzeAction
    {
        internal const string AnalysingStatus = "Chocolatey 패키지를 받아 안의 파일을 확인하는 중... (온라인 확인 · 설치 스크립트 실행 안 함 · 저장 안 함)";

        // 이 앱이 엔진에 보낼 요청. 입력창의 패키지 식별자만 담는다(저장하지 않음).
        public static EngineRequest Request(ChocolateyAnalyzeEventArgs e)
        {
            EngineRequest request = new EngineRequest { Action = "chocolateyAnalyze" };
            // A missing argument or package identifier is sent as an empty string.
            request.Data["PackageId"] = e == null ? "" : (e.PackageId ?? "");
            return request;
        }

        // 엔진을 불러 분석하고, 그 결과를 편집기에 넘긴다. 응답이 오기 전에 다른 앱이 불러졌으면
        // 결과를 버린다(로딩 번호 대조).
        public static async Task RunAsync(AppEditorControl editor, IUpdaterEngine engine, ChocolateyAnalyzeEventArgs e, CancellationToken token)
        {
            if (editor == null || engine == null || e == null) { return; }
            // Captured before the await and compared afterwards, so results from an earlier load
            // are dropped.
            int loadGeneration = editor.LoadGeneration;
            editor.SetBusy(true, AnalysingStatus);
            try
            {
                EngineResponse response = await engine.ExecuteAsync(Request(e), token);
                if (editor.LoadGeneration != loadGeneration) { return; }
                if (!response.Success)
                {
                    editor.SetBusy(false, "Chocolatey 패키지 확인 실패: " + response.Message);
                    return;
                }
                ChocolateyAnalysis analysis = ChocolateyAnalysis.From(EngineData.Dictionary(response.Data, "Chocolatey"));
                // Busy state is cleared before the null check, so both outcomes replace the
                // progress text.
                editor.SetBusy(false, "");
                // Without an analysis nothing is applied and no choice is offered, and the status
                // explains why.
                if (analysis == null) { editor.SetStatus("엔진이 Chocolatey 패키지 분석 결과를 반환하지 않았습니다."); return; }
                editor.SetChocolateyAnalysis(analysis);
                // A choice is always offered once an analysis is set.
                editor.OfferChocolateyChoice();
            }
            catch (OperationCanceledException)
            {
                editor.SetBusy(false, "Chocolatey 패키지 확인이 취소되었습니다.");
            }
            catch (Exception error)
            {
                editor.SetBusy(false, "Chocolatey 패키지 확인 오류: " + error.Message);
            }
            finally
            {
                // Re-enables the editor on every path, including stale, failed and cancelled runs.
                editor.Enabled = true;
            }
        }
    }
}
