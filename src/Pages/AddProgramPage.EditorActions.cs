/*
 * Four async editor handlers share one pattern. Each returns early unless a prepared app exists
 * and no other operation is running. It then stores a new CancellationTokenSource in
 * _operationCancellation, awaits a helper action, and disposes and clears the source in finally,
 * so the field serves as the page's busy flag. Three handlers also bracket their work with
 * _opStatus.Begin and FinishEditorStatus. The recognize handler instead stages the chosen result
 * on the editor.
 */
using System;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Security.Cryptography;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class AddProgramPage : UserControl, INavigationPage
    {

        /// <summary>Scans for an already installed copy and records the chosen result on save; nothing is installed or changed.</summary>
        private async void Btn_RecognizeInstall_Click(object sender, EventArgs e)
        {
            // The check and the assignment both run on the UI thread, so a second trigger while an
            // operation is awaiting is ignored, not queued.
            if (_preparedApp == null || _operationCancellation != null) return;
            _operationCancellation = new CancellationTokenSource();
            RecognizeChoice choice = null;
            try
            {
                choice = await RecognizeInstallAction.ScanAndChooseAsync(_editor, _engine, "인식 결과 사용", _operationCancellation.Token);
            }
            finally
            {
                // Clearing the field in finally keeps an exception from the scan from leaving the
                // page permanently busy. The exception still escapes this async void handler.
                _operationCancellation.Dispose();
                _operationCancellation = null;
            }
            // A null choice leaves the editor and its status untouched.
            if (choice == null) return;
            // The record is only staged here; the status text says it is written when the page is
            // saved.
            _editor.SetPendingExternalInstall(choice.ToRecord());
            _editor.SetStatus("기존 프로그램 인식 결과를 골랐습니다 - 현재 버전 " + choice.Version + ". '추가'로 저장할 때 함께 기록합니다(설치 · 다운로드 · 파일 변경 없음).");
        }

        private async void Editor_AggregatorAutoFill(object sender, AggregatorAutoFillEventArgs e)
        {
            if (_preparedApp == null || _operationCancellation != null) return;
            _operationCancellation = new CancellationTokenSource();
            // The id from Begin is handed to FinishEditorStatus in finally, so this status entry
            // is closed even when the action throws.
            int status = _opStatus.Begin("페이지 분석 중");
            try
            {
                await AggregatorAutoConfigAction.RunAsync(_editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                FinishEditorStatus(status, "페이지 분석", "분석 완료 · 파일 선택 필요");
            }
        }

        private async void Editor_ChocolateyAnalyze(object sender, ChocolateyAnalyzeEventArgs e)
        {
            if (_preparedApp == null || _operationCancellation != null) return;
            _operationCancellation = new CancellationTokenSource();
            int status = _opStatus.Begin("패키지 확인 중");
            try
            {
                await ChocolateyAnalyzeAction.RunAsync(_editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                FinishEditorStatus(status, "패키지 확인", "패키지 확인 완료 · 파일 선택 필요");
            }
        }

        private async void Editor_SourceForgeFiles(object sender, SourceForgeFilesEventArgs e)
        {
            if (_preparedApp == null || _operationCancellation != null) return;
            _operationCancellation = new CancellationTokenSource();
            int status = _opStatus.Begin("출처 전환 조회 중");
            try
            {
                await ProviderSwitchAction.LoadSourceForgeFilesAsync(_editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                FinishEditorStatus(status, "출처 전환 조회", "출처 전환 조회 완료 · 파일 선택 필요");
            }
        }
    }
}
