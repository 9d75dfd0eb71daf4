using System;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // 통합 다운로드 페이지 출처의 자동 설정 동작을 화면과 떼어 둔 곳. 실제 분석은 엔진
    // (aggregatorAutoConfig)이 한다.
    internal static class AggregatorAutoConfigAction
    {
        internal const string AnalysingStatus = "페이지를 분석해 공식 다운로드 설정을 준비하는 중... (온라인 확인 · 저장 안 함)";

        // 이 앱이 엔진에 보낼 요청. 입력창의 공급자·페이지 주소·앱 이름만 담는다(저장하지 않음).
        public static EngineRequest Request(AggregatorAutoFillEventArgs e)
        {
            EngineRequest request = new EngineRequest { Action = "aggregatorAutoConfig" };
            // A missing argument or field is sent as an empty string, never null.
            request.Data["Provider"] = e == null ? "" : (e.Provider ?? "");
            request.Data["PageUrl"] = e == null ? "" : (e.PageUrl ?? "");
            request.Data["Name"] = e == null ? "" : (e.Name ?? "");
            return request;
        }

        // 엔진을 불러 자동 설정을 채운다. 응답이 오기 전에 다른 출처가 불러졌으면 결과를 버린다(로딩 번호 대조).
        public static async Task RunAsync(AppEditorControl editor, IUpdaterEngine engine, AggregatorAutoFillEventArgs e, CancellationToken token)
        {
            if (editor == null || engine == null || e == null) { return; }
            // Taken before the await so that a load happening while waiting can be detected
            // afterwards.
            int loadGeneration = editor.LoadGeneration;
            editor.SetBusy(true, AnalysingStatus);
            try
            {
                EngineResponse response = await engine.ExecuteAsync(Request(e), token);
                // A stale result is dropped without touching the newer load's status, and finally
                // still re-enables the editor.
                if (editor.LoadGeneration != loadGeneration) { return; }
                if (!response.Success)
                {
                    editor.SetBusy(false, "자동 설정 실패: " + response.Message);
                    return;
                }
                AggregatorAutoSummary summary = AggregatorAutoSummary.From(EngineData.Dictionary(response.Data, "AutoConfig"));
                editor.SetBusy(false, "");
                editor.ApplyAggregatorAutoConfig(summary);
                // 내려받을 파일을 골라야 하면 선택을 띄운다.
                if (summary.NeedsChoice) { editor.OfferDownloadChoice(); }
            }
            catch (OperationCanceledException)
            {
                // This handler sits before the general one so that cancellation gets its own
                // message.
                editor.SetBusy(false, "자동 설정이 취소되었습니다.");
            }
            catch (Exception error)
            {
                editor.SetBusy(false, "자동 설정 오류: " + error.Message);
            }
            finally
            {
                // Runs on every path, including the stale return and failures.
                editor.Enabled = true;
            }
        }
    }
}
