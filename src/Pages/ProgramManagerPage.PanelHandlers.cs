/*
 * Event handlers for the program manager page's panels, context menu, status strip, host window
 * and timers, plus the small nested types they use. Most handlers pass straight on to members of
 * the other parts of the partial class. They share page fields such as _editingRow,
 * _contextTargetRow, _inspector and _checks. For the row context menu, the Opening handler
 * rebuilds each item's enabled state for the current target row. The Closed handler then clears
 * that target, so later actions fall back to the grid selection.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        private void OnEditorChanged(object sender, EventArgs e) { var _this = this; _this.EditMemo(_this._editingRow); }
        /// <summary>
        /// The editor title is only refreshed while a row is being edited in an open inspector.
        /// When the typed program name is empty, the title falls back to the row's stored Name.
        /// </summary>
        private void OnEditorModeChanged(object sender, EventArgs e)
        {
            var _this = this;
            if (_this._editingRow == null || _this._inspector == null || !_this._inspector.Editing) { return; }
            string name = _this._editor.ProgramNameText;
            _this._inspector.ShowEditor(true, "설정 편집 · " + (name.Length == 0 ? _this._editingRow.Name : name));
        }
        private void OnInspectorResized(object sender, EventArgs e) { var _this = this; _this.ApplyInspectorWidth(); }
        private void OnOpenFolderRequested(object sender, EventArgs e) { var _this = this; _this.OpenInstallFolder(_this.SelectedRow()); }
        private void OnOpenSourceRequested(object sender, EventArgs e) { var _this = this; _this.OpenSourcePage(_this.SelectedRow()); }
        private void OnCategoryRequested(object sender, EventArgs e) { var _this = this; _this.ShowAssignCategoryMenu(_this._inspector.CategoryButton, new Point(0, _this._inspector.CategoryButton.Height)); }
        private void OnSelectCheckedRowsClicked(object sender, EventArgs e) { var _this = this; _this.SelectRowsByCheckStatus(true); }
        private void OnSelectUncheckedRowsClicked(object sender, EventArgs e) { var _this = this; _this.SelectRowsByCheckStatus(false); }
        private void OnClearCheckResultsClicked(object sender, EventArgs e) { var _this = this; _this.ClearVersionCheckResults(); }
        private void OnCancelChecksClicked(object sender, EventArgs e) { var _this = this; _this._checks.Cancel(); }
        private void OnSummaryStatusActivated(AppStatus? status) { var _this = this; _this.ApplyStatusFilterFromSummary(status); }
        /// <summary>
        /// The collapsed state is saved only when a user toggles it. Changes made while restoring
        /// saved state or by auto-collapse are skipped, so they cannot overwrite the saved
        /// preference.
        /// </summary>
        private void OnSummaryCollapsedChanged(object sender, EventArgs e) { var _this = this; if (!_this._restoringState && !_this._summaryAutoCollapsed) { _this._uiState.Set("SummaryCollapsed", _this._summary.Collapsed); } }

        private void OnCancelUpdateClicked(object sender, EventArgs e) { var _this = this; _this.RequestSafeUpdateCancellation(); }

        /// <summary>
        /// If the last operation was an installer download, its result is shown only when no update
        /// is running. The method returns either way, so the update result is never shown in place
        /// of the installer result.
        /// </summary>
        private void OnShowLastResultClicked(object sender, EventArgs e)
        {
            var _this = this;
            if (_this._lastOperationWasInstaller)
            {
                if (!_this._updateInProgress) { _this.ShowInstallerDownloadResult(_this._lastInstallerResult, _this._lastInstallerLines); }
                return;
            }
            _this.ShowLastUpdateResult();
        }

        private void OnProgressPanelResized(object sender, EventArgs e) { var _this = this; _this.LayoutProgressPanel(); }

        /// <summary>
        /// The right label keeps a fixed scaled width of 360, inset by pad from the right edge. The
        /// left label fills the rest, with pad on both sides and a minimum width of 40. For
        /// example, at a strip width of 1000 with a scale factor of 1, _statusRight.Left is 1000 -
        /// 360 - 14 = 626 and _status is 626 - 28 = 598 wide.
        /// </summary>
        private void OnStatusStripResized(object sender, EventArgs e)
        {
            var _this = this;
            int pad = Theme.S(14);
            _this._statusRight.SetBounds(_this._statusStrip.Width - Theme.S(360) - pad, 1, Theme.S(360), _this._statusStrip.Height - 1);
            _this._status.SetBounds(pad, 1, Math.Max(40, _this._statusRight.Left - pad * 2), _this._statusStrip.Height - 1);
        }

        /// <summary>
        /// The context menu handlers act on the right-clicked row when there is one, and otherwise
        /// on the current grid selection.
        /// </summary>
        private void OnContextEditClicked(object sender, EventArgs e) { var _this = this; _this.BeginEditRow(_this._contextTargetRow ?? _this.SelectedRow()); }
        private void OnContextOpenFolderClicked(object sender, EventArgs e) { var _this = this; _this.OpenInstallFolder(_this._contextTargetRow ?? _this.SelectedRow()); }
        private void OnContextOpenSourceClicked(object sender, EventArgs e) { var _this = this; _this.OpenSourcePage(_this._contextTargetRow ?? _this.SelectedRow()); }
        private async void OnContextDownloadInstallersClicked(object sender, EventArgs e) { var _this = this; await _this.DownloadInstallersAsync().ConfigureAwait(true); }

        /// <summary>
        /// The menu is cancelled if it has no target row or nothing is selected. Every action needs
        /// MenuIdle. Version check, installer download, update and force update are also disabled
        /// while a check is running. The last three also need _realUpdatesAllowed. Open source is
        /// enabled only when a non-blank source URL can be built for the target row.
        /// </summary>
        private void OnManagerMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var _this = this;
            if (_this._contextTargetRow == null || _this._grid.SelectedCount == 0) { e.Cancel = true; return; }
            bool idle = _this.MenuIdle; bool checking = _this._checks.IsRunning;
            _this._ctxEdit.Enabled = idle; _this._ctxOpenFolder.Enabled = idle; _this._ctxOpenSource.Enabled = idle && !String.IsNullOrWhiteSpace(_this.BuildSourceUrl(_this._contextTargetRow));
            _this._ctxCheckVersion.Enabled = idle && !checking;
            _this._ctxDownloadInstallers.Enabled = idle && !checking && _this._realUpdatesAllowed;
            _this._ctxUpdate.Enabled = idle && !checking && _this._realUpdatesAllowed; _this._ctxForceUpdate.Enabled = idle && !checking && _this._realUpdatesAllowed;
            _this._ctxSortByName.Enabled = _this.CanSortByName();
            _this.UpdateFolderMenuItems(_this._ctxFolders, true); _this._ctxDeleteRegistration.Enabled = _this.CanDeleteSelection();
            bool canShare = _this.CanShareSelection(); _this._ctxShare.Enabled = canShare; _this._ctxShareClipboard.Enabled = canShare; _this._ctxShareFile.Enabled = canShare;
            _this._ctxInactive.Enabled = _this.InactiveChangeIdle(); _this.BuildAssignCategoryItems(_this._ctxCategory.DropDownItems);
            PortableManager.App.Controls.UiKit.StyleMenu(_this._managerMenu);
        }

        /// <summary>
        /// Clearing the target here makes the menu-item handlers fall back to SelectedRow() the
        /// next time they run without a right-click target.
        /// </summary>
        private void OnManagerMenuClosed(object sender, ToolStripDropDownClosedEventArgs e) { var _this = this; _this._contextTargetRow = null; }

        /// <summary>
        /// The summary is auto-collapsed before the inspector width is applied, so the width is
        /// computed after the summary's new state.
        /// </summary>
        private void OnPageResized(object sender, EventArgs e)
        {
            var _this = this;
            _this.AutoCollapseSummary();
            _this.ApplyInspectorWidth();
        }

        /// <summary>
        /// The operation toast is repositioned whenever the host window moves or resizes.
        /// </summary>
        private void OnHostMoved(object sender, EventArgs e) { var _this = this; _this.PlaceOperationToast(); }
        private void OnHostResized(object sender, EventArgs e) { var _this = this; _this.PlaceOperationToast(); }
        /// <summary>
        /// The timer is stopped before the worker starts, so a burst of order changes starts the
        /// save worker once per debounce interval, not on every tick.
        /// </summary>
        private void OnOrderSaveDebounceTick(object sender, EventArgs e) { var _this = this; _this._orderSaveDebounce.Stop(); _this.StartOrderSaveWorker(); }
        private void OnGridCheckStateChanged(object sender, EventArgs e) { var _this = this; _this.OnCheckStateChanged(); }
        private void OnViewChanged(object sender, EventArgs e) { var _this = this; _this.ApplyView(); }
        /// <summary>
        /// A category change can alter how rows and the inspector display, so both are redrawn. The
        /// message argument is not used.
        /// </summary>
        private void OnCategoriesChanged(string m) { var _this = this; _this._grid.Invalidate(); _this.RefreshInspector(); }
        /// <summary>
        /// The category id comes from the category resolver for the row, not from a field stored on
        /// the row.
        /// </summary>
        private string CategoryIdOf(AppItem r) { var _this = this; return _this._categories.Resolve(r).Id; }
        /// <summary>
        /// Always returns an empty string, whatever row is passed.
        /// </summary>
        private static string AssignedNameOf(AppItem r) { return ""; }

        /// <summary>
        /// Holds one row's identity, record key, version and job sequence number between a check
        /// and the work that follows it.
        /// </summary>
        sealed class PendingPostCheck
        {
            public AppItem Row;
            public string Id;
            public string RecordKey;
            public string Version;
            public long JobSequence;
        }

        /// <summary>
        /// Groups the six folder menu entries so the same set can be built and updated for each
        /// menu that shows folder options.
        /// </summary>
        sealed class FolderMenuItems { public ToolStripMenuItem DefaultPath, DefaultPathOnly, DefaultPathMove, CustomRoot, CustomRootOnly, CustomRootMove; }

        /// <summary>
        /// Compaction thresholds for the action bar, from level 0 up to Last. The flags are
        /// cumulative: at level 3, AuxIcon, Tight, SortIcon and InfoHidden are true, while MainIcon
        /// and CheckIcon stay false until levels 4 and 5.
        /// </summary>
        static class ActionBarLevel
        {
            public const int Last = 5;
            public static bool AuxIcon(int level) { return level >= 1; }
            public static bool Tight(int level) { return level >= 1; }
            public static bool SortIcon(int level) { return level >= 2; }
            public static bool InfoHidden(int level) { return level >= 3; }
            public static bool MainIcon(int level) { return level >= 4; }
            public static bool CheckIcon(int level) { return level >= 5; }
        }

        /// <summary>
        /// Records a single reorder step as a source index, a target index and the moved item's
        /// name.
        /// </summary>
        sealed class OrderMove { public int SourceIndex { get; set; } public int TargetIndex { get; set; } public string Name { get; set; } }
        internal sealed partial class SearchPopupForm : Form
        {
            /// <summary>
            /// These constants are named after Win32 IMM values and are passed to ImmNotifyIME and
            /// ImmGetCompositionString.
            /// </summary>
            const int NI_COMPOSITIONSTR = 0x15, CPS_COMPLETE = 1, GCS_COMPSTR = 0x8;
            readonly TextBox _box; readonly Button _ok; readonly Label _title, _close; bool _done;
            /// <summary>
            /// Raised with the entered text when the popup is confirmed.
            /// </summary>
            public event Action<string> Confirmed;
            /// <summary>
            /// These imm32 imports let the popup get and release the input method context for a
            /// window handle, check whether the IME is open, and read or finish the current
            /// composition string. ImmGetCompositionString fills a byte buffer rather than a
            /// string.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern IntPtr ImmGetContext(IntPtr hWnd);
            [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);
            [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern bool ImmNotifyIME(IntPtr hIMC, int dwAction, int dwIndex, int dwValue);
            [System.Runtime.InteropServices.DllImport("imm32.dll")] static extern bool ImmGetOpenStatus(IntPtr hIMC);
            [System.Runtime.InteropServices.DllImport("imm32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern int ImmGetCompositionString(IntPtr hIMC, int dwIndex, byte[] lpBuf, int dwBufLen);
        }
    }
}
