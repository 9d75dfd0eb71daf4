using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // 설치 경로의 기존 폴더를 엔진으로 읽어, 이미 설치된 같은 프로그램을 찾아 연동할지 고르게 하는 동작입니다.
    //
    // 폴더 읽기는 이벤트 핸들러가 아니라 비동기 작업으로 진행되므로, 읽는 동안 창이 멈추지 않고
    // 멈춤 요청을 받을 수 있습니다. 결과가 도착했을 때 편집기가 다시 불러와졌으면 결과를 버립니다.
    internal static class RecognizeInstallAction
    {
        internal const string Status = "기존 폴더 읽는 중 (실행 파일의 버전 정보만 읽음 · 실행 · 변경 · 다운로드 없음)";

        internal const string StoppedStatus = "기존 프로그램 인식을 멈췄습니다 (바꾼 것 없음).";

        // 테스트가 결정을 흉내 내도록 제공하는 자리입니다. 비어 있으면 대화 상자가 답합니다.
        internal static Func<RecognizeScan, RecognizeChoice> ChooseOverride { get; set; }

        public static async Task<RecognizeChoice> ScanAndChooseAsync(
            AppEditorControl editor, IUpdaterEngine engine, string okText, CancellationToken token)
        {
            if (editor == null || engine == null) return null;

            IDictionary<string, object> app = editor.BuildApp();
            if (app == null) return null;
            if (editor.InstallPathText.Length == 0)
            {
                editor.SetStatus("설치 경로를 먼저 정하세요.");
                return null;
            }

            // The generation is captured here so that any result arriving after the editor has
            // reloaded is dropped rather than applied to the new entry.
            int gen = editor.LoadGeneration;

            // 준비 중 표시를 하고, 멈춤 요청이 오면 읽기를 취소합니다.
            var stopped = new TaskCompletionSource<bool>();
            Action stopRequest = null;
            RecognizeScan scan;
            using (var stop = new CancellationTokenSource())
            {
                // The editor may call this after the stop source is disposed, so
                // ObjectDisposedException is swallowed. TrySetResult keeps repeated calls
                // harmless.
                stopRequest = () =>
                {
                    try
                    {
                        if (!stop.IsCancellationRequested) stop.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    stopped.TrySetResult(true);
                };

                // Either the caller's token or the user's stop cancels the engine call. Both
                // sources are disposed before the dialog opens.
                using (var where = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token))
                {
                    editor.BeginPreparation(Status, stopRequest);
                    Task<EngineResponse> work = null;
                    try
                    {
                        var request = new EngineRequest { Action = "recognizeInstall" };
                        request.Data["App"] = app;
                        work = engine.ExecuteStreamingAsync(request, null, null, where.Token);

                        // WhenAny는 끝난 작업 자체를 돌려줍니다.
                        Task finished = await Task.WhenAny(work, stopped.Task).ConfigureAwait(true);
                        // If a stop was requested, this returns early even when the engine
                        // finished first, so a stop always wins over a result that arrives at the
                        // same moment.
                        if (!ReferenceEquals(finished, work) || stop.IsCancellationRequested)
                        {
                            // 멈춤과 결과가 겹치면 멈춤이 앞섭니다. 멈춘 뒤 온 결과는 쓰지 않습니다.
                            // 기다리지 않은 작업의 예외는 Forget이 관측합니다.
                            Forget(work);
                            // A reloaded editor owns its own status, so only the same generation
                            // ends the preparation.
                            if (editor.LoadGeneration == gen) editor.EndPreparation(StoppedStatus);
                            return null;
                        }

                        // Awaiting rethrows a fault or cancellation from the engine into the catch
                        // blocks below.
                        EngineResponse response = await work.ConfigureAwait(true);
                        if (editor.LoadGeneration != gen) return null;

                        if (!response.Success)
                        {
                            string refusal = ProgramShareCodec.EngineMessage(response.Message, "다시 시도하세요.");
                            editor.EndPreparation("기존 폴더를 읽지 못했습니다: " + refusal + " (바꾼 것 없음)");
                            return null;
                        }

                        scan = RecognizeScan.From(response.Data);
                        editor.EndPreparation("");
                    }
                    catch (OperationCanceledException)
                    {
                        // 취소로 작업이 끝나면 멈춤과 같은 안내를 냅니다. 멈춘 뒤 온 결과는 쓰지 않습니다.
                        if (work != null) Forget(work);
                        if (editor.LoadGeneration == gen) editor.EndPreparation(StoppedStatus);
                        return null;
                    }
                    catch (Exception error)
                    {
                        if (editor.LoadGeneration == gen)
                            editor.EndPreparation("기존 폴더를 읽지 못했습니다: " + error.Message + " (바꾼 것 없음)");
                        return null;
                    }
                } // where가 여기서 닫힙니다.
            } // stop.

            // The override is read once so the null check and the call see the same delegate.
            Func<RecognizeScan, RecognizeChoice> choose = ChooseOverride;
            RecognizeChoice choice;
            if (choose != null)
            {
                choice = choose(scan);
            }
            else
            {
                using (var dialog = new RecognizeInstallDialog(scan, okText))
                {
                    choice = dialog.ShowDialog(editor.FindForm()) == DialogResult.OK ? dialog.Choice : null;
                }
            }

            // The dialog is modal and the editor can reload while it is open, so the generation is
            // checked again.
            if (editor.LoadGeneration != gen) return null;
            if (choice == null)
            {
                // 취소했거나 연동할 것이 없으면 그 사유를 안내합니다.
                string refusal = scan.Refusal();
                editor.SetStatus(refusal.Length > 0
                    ? "기존 프로그램 인식: " + refusal
                    : "기존 프로그램 인식을 취소했습니다 (바꾼 것 없음).");
                return null;
            }

            return choice;
        }

        // 멈춘 뒤 끝난 작업의 예외를 관측만 하고 버립니다.
        private static void Forget(Task task)
        {
            if (task == null) return;
            // Reading Exception marks a fault as observed. Canceled or successful tasks need
            // nothing.
            task.ContinueWith(
                t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    // 공유 코드 가져오기 결과를 담습니다.
    internal sealed class ShareImportOutcome
    {
        public int Duplicates;
        public int NotIncluded;
        public readonly List<KeyValuePair<string, string>> Registered = new List<KeyValuePair<string, string>>();
        public string Message = "";
    }
}
