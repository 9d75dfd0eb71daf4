/*
 * Handles the program manager page's editor-pane and inspector button events. The five tool
 * handlers share one pattern: return early when no row is being edited, another operation already
 * holds `_operationCancellation`, or an update is running. Otherwise they create a cancellation
 * source, await a static action with `_editor` and `_engine`, then release the source and
 * re-enable the action buttons. The close, hide and cancel handlers first await
 * `TryLeaveEditorAsync` and stop when it returns false. The secondary action picks between
 * installer download and update by the kind of list shown.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using PortableManager;
using PortableManager.App.Infrastructure;
using System.Web.Script.Serialization;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {

        private async void OnEditorAggregatorAutoFillClicked(object sender, AggregatorAutoFillEventArgs e)
        {
            // A non-null `_operationCancellation` serves as the busy marker, so a second click
            // while any of these actions is running is ignored instead of starting a concurrent
            // one.
            if (_editingRow == null || _operationCancellation != null || _updateInProgress)
            {
                return;
            }

            // Assigned before the await so the guard above sees the slot as taken for the whole
            // run. Its token goes to the action, so cancelling this source can stop it.
            _operationCancellation = new CancellationTokenSource();
            try
            {
                await AggregatorAutoConfigAction.RunAsync(_editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                // The finally block runs even if the action throws or is cancelled. Without
                // clearing the field here, every later guard would return early. The buttons are
                // re-enabled only when no update is in progress.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }

        private async void OnEditorChocolateyAnalyzeClicked(object sender, ChocolateyAnalyzeEventArgs e)
        {
            if (_editingRow == null || _operationCancellation != null || _updateInProgress)
            {
                return;
            }

            _operationCancellation = new CancellationTokenSource();
            try
            {
                await ChocolateyAnalyzeAction.RunAsync(_editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }

        /// <summary>
        /// Same guard-and-run pattern as the handlers above, here loading SourceForge files through
        /// `ProviderSwitchAction`.
        /// </summary>
        private async void OnEditorSourceForgeFilesRequested(object sender, SourceForgeFilesEventArgs e)
        {
            if (_editingRow == null || _operationCancellation != null || _updateInProgress)
            {
                return;
            }

            _operationCancellation = new CancellationTokenSource();
            try
            {
                await ProviderSwitchAction.LoadSourceForgeFilesAsync(_editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }

        /// <summary>
        /// Same pattern, here running an extraction trial through `ProviderSwitchAction`.
        /// </summary>
        private async void OnEditorExtractionTrialRequested(object sender, ExtractionTrialEventArgs e)
        {
            if (_editingRow == null || _operationCancellation != null || _updateInProgress)
            {
                return;
            }

            _operationCancellation = new CancellationTokenSource();
            try
            {
                await ProviderSwitchAction.RunExtractionTrialAsync(_editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }

        private async void OnEditorPromoteFolderClicked(object sender, EventArgs e)
        {
            if (_editingRow == null || _operationCancellation != null || _updateInProgress)
            {
                return;
            }

            _operationCancellation = new CancellationTokenSource();
            try
            {
                await PromoteFolderAction.RunAsync(_editor, _engine, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }

        private async void OnEditorCloseClicked(object sender, EventArgs e)
        {
            // Unlike the tool handlers, this checks only `_updateInProgress`, not
            // `_operationCancellation`.
            if (_updateInProgress)
            {
                return;
            }
            if (!await TryLeaveEditorAsync())
            {
                return;
            }
            // Checked after the leave prompt. When nothing was being edited, the editor is not
            // reset and no status message is shown.
            if (_editingRow == null)
            {
                return;
            }
            _editingRow = null;
            // Loading null clears the editor's current app before the inspector details are shown
            // again.
            _editor.LoadApp(null);
            ShowInspectorDetails();
            _status.Text = "설정 수정을 닫았습니다.";
        }

        private async void OnEditorPaneHideClicked(object sender, EventArgs e)
        {
            if (!await TryLeaveEditorAsync())
            {
                return;
            }
            // Only hides the pane. `_editingRow` is kept, so the edited row is not discarded.
            SetEditorPaneVisible(false);
        }

        private async void OnInspectorCancelEditClicked(object sender, EventArgs e)
        {
            if (!await TryLeaveEditorAsync())
            {
                return;
            }
            // Continues when either the page has an editing row or the inspector reports editing
            // mode, so either state alone is reset.
            if (_editingRow == null && !_inspector.Editing)
            {
                return;
            }
            _editingRow = null;
            _editor.LoadApp(null);
            ShowInspectorDetails();
        }

        private async void OnInspectorSecondaryActionClicked(object sender, EventArgs e)
        {
            // Acts only while the inspector's update button is enabled. An installer list
            // downloads installers. A managed list runs the update only if `_update` is also
            // enabled. Any other list does nothing.
            if (_inspector.UpdateButton.Enabled)
            {
                if (IsInstallerList)
                {
                    await DownloadInstallersAsync();
                }
                else if (IsManagedList && _update.Enabled)
                {
                    await RunUpdateAsync(false);
                }
            }
        }

    }
}
