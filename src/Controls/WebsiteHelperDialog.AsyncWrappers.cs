/*
 * Wraps the dialog's async operations so UI events can start them: each async void method awaits
 * one task, the Return-key handlers suppress the key press before awaiting, and two Task<bool>
 * helpers report whether they ran anything.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PortableManager.App.Controls {
    internal sealed partial class WebsiteHelperDialog : ThemedDialog {
        private async void PasteNowAsync() { await PastePhraseAsync(); }
        /// <summary>
        /// SuppressKeyPress keeps Return from also reaching the text box as a normal key press;
        /// other keys are ignored.
        /// </summary>
        private async void KeyUrlAsync(KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await TestAsync(); } }
        private async void KeyTestAsync(KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await TestAsync(); } }
        private async void KeyReportAsync(KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await AllowHostsAndRetestAsync(); } }
        private async void AllowAndRetestAsync() { await AllowHostsAndRetestAsync(); }
        private async void RetestAsync() { await TestAsync(); }
        private async void FindVersionsNowAsync() { await FindVersionStatementsAsync(); }
        /// <summary>
        /// The installer choice is stored before TestAsync, so that test run sees it.
        /// </summary>
        private async void UseExtractAsync() { _installerChoice = "Extract"; await TestAsync(); }
        private async void UseAimpSetupAsync() { _installerChoice = "AimpPortable"; _aimpPortablePressed = true; await TestAsync(); }
        /// <summary>
        /// Returns false without acting when the guide is hidden, the index falls outside
        /// _guideButtons, or that slot has no action.
        /// </summary>
        private async Task<bool> ClickGuideAsync(int index) { if (!_guideShown || index < 0 || index >= _guideButtons.Length || _guideActions[index] == null) return false; await RunGuideActionAsync(_guideActions[index]); return true; }
        private async void TestDownloadOnlyApiAsync() { await ChooseDownloadOnlyAsync(); }
        /// <summary>
        /// Returns false when busy or when there are no entry points; otherwise the first entry
        /// point's URL goes into the URL box before AnalyzeAsync, whose result is returned.
        /// </summary>
        private async Task<bool> AutoAnalyzeAsync() { if (_busy || _analysisData == null || _analysisData.EntryPoints.Count == 0) return false; _url.Text = _analysisData.EntryPoints[0].Url; return await AnalyzeAsync(); }
    }
}
