/*
 * Runs two editor-triggered engine requests: reading a SourceForge project's file list into an
 * automatic configuration, and test-extracting one chosen file. Each method records the editor's
 * LoadGeneration, marks the editor busy, sends an EngineRequest and drops the response if the
 * generation has changed, so results never land on a later load. Failure, cancellation and
 * exceptions each end in SetBusy(false, message), and the finally block re-enables the editor on
 * every path once the try is entered, including the stale-generation return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    internal static class ProviderSwitchAction
    {
        /// <summary>
        /// Busy-status texts shown while each request runs.
        /// </summary>
        internal const string FilesStatus = "SourceForge 프로젝트의 파일 목록을 읽고 판단하는 중... (온라인 확인 · 저장 안 함)";
        internal const string TrialStatus = "EXE 추출 시험 중... (고른 파일 하나를 임시 폴더에 받아 설치 프로그램을 실행하지 않고 풀어 봄 · 저장 안 함)";

        /// <summary>
        /// Does nothing if any argument is null. On success it parses the "AutoConfig" dictionary
        /// from the response and hands it to the editor.
        /// </summary>
        public static async Task LoadSourceForgeFilesAsync(AppEditorControl editor, IUpdaterEngine engine, SourceForgeFilesEventArgs e, CancellationToken token)
        {
            if (editor == null || engine == null || e == null) return;
            // Captured before the await. If the editor reloads meanwhile, LoadGeneration differs
            // and the reply is ignored.
            int generation = editor.LoadGeneration;
            editor.SetBusy(true, FilesStatus);
            try
            {
                EngineRequest req = new EngineRequest();
                req.Action = "sourceForgeAutoConfig";
                req.Data["Project"] = e.Project ?? "";
                req.Data["Name"] = e.Name ?? "";
                EngineResponse r = await engine.ExecuteAsync(req, token);
                // A stale reply returns without touching status. The finally block still sets
                // Enabled back to true.
                if (editor.LoadGeneration != generation) return;
                if (!r.Success)
                {
                    editor.SetBusy(false, "SourceForge 파일 목록 확인 실패: " + r.Message + " · 다운로드 파일 규칙을 직접 입력하거나 다시 시도하세요.");
                    return;
                }
                AggregatorAutoSummary s = AggregatorAutoSummary.From(EngineData.Dictionary(r.Data, "AutoConfig"));
                // Status is cleared before the summary is applied.
                editor.SetBusy(false, "");
                editor.ApplySourceForgeFiles(s);
            }
            catch (OperationCanceledException) { editor.SetBusy(false, "SourceForge 파일 목록 확인을 취소했습니다."); }
            catch (Exception ex) { editor.SetBusy(false, "SourceForge 파일 목록 확인 오류: " + ex.Message); }
            finally { editor.Enabled = true; }
        }

        public static async Task RunExtractionTrialAsync(AppEditorControl editor, IUpdaterEngine engine, ExtractionTrialEventArgs e, CancellationToken token)
        {
            // A trial needs a chosen file, so a null Choice aborts before the editor is marked
            // busy.
            if (editor == null || engine == null || e == null || e.Choice == null) return;
            int generation = editor.LoadGeneration;
            editor.SetBusy(true, TrialStatus);
            try
            {
                EngineRequest req = new EngineRequest();
                req.Action = "extractionTrial";
                req.Data["SourceType"] = e.SourceType ?? "";
                req.Data["Url"] = e.Choice.Url ?? "";
                req.Data["FileName"] = e.Choice.FileName ?? "";
                req.Data["ProductName"] = e.ProductName ?? "";
                // Sends the editor's current, possibly unsaved, post-extraction settings so the
                // trial reflects what the user sees now.
                req.Data["DeleteItems"] = editor.DeleteItemsNow.ToArray();
                req.Data["ArchiveDuplicateChoice"] = editor.DuplicateChoiceText;
                req.Data["MoveDirUp"] = editor.MoveDirUpNow;
                req.Data["PromoteFolder"] = editor.PromoteFolderNow;
                // Each progress report appends the engine's status text to the trial message.
                var prog = new Progress<EngineProgress>(delegate(EngineProgress p)
                {
                    // Progress from an outdated request is filtered out by the same generation
                    // check.
                    if (p != null && editor.LoadGeneration == generation)
                        editor.SetStatus("EXE 추출 시험 중... (고른 파일 하나를 임시 폴더에 받아 설치 프로그램을 실행하지 않고 풀어 봄 · 저장 안 함) · " + (p.Status ?? ""));
                });
                EngineResponse r = await engine.ExecuteStreamingAsync(req, prog, null, token);
                if (editor.LoadGeneration != generation) return;
                if (!r.Success)
                {
                    editor.SetBusy(false, "EXE 추출 시험 실패: " + r.Message + " (바꾼 설정 없음)");
                    return;
                }
                // The result is passed with the original Choice so the editor can relate it to the
                // file that was tested.
                ExtractionTrialResult tr = ExtractionTrialResult.From(EngineData.Dictionary(r.Data, "ExtractTrial"));
                editor.SetBusy(false, "");
                editor.ApplyExtractionTrial(e.Choice, tr);
            }
            catch (OperationCanceledException) { editor.SetBusy(false, "EXE 추출 시험을 취소했습니다 (바꾼 설정 없음)."); }
            catch (Exception ex) { editor.SetBusy(false, "EXE 추출 시험 오류: " + ex.Message + " (바꾼 설정 없음)"); }
            finally { editor.Enabled = true; }
        }
    }
}
