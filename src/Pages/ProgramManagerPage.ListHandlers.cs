/*
 * Masks sign-in data in text shown to the user, lays out and sorts the inactive list's action bar,
 * builds its context menu, and moves links to the inactive state. After a change whose result is
 * uncertain, it re-reads the config file to pick the status message. AfterUncertainChange may
 * leave a note in _uncertainChangeNote, which TakeUncertainNote reads once and clears. Most
 * remaining members are event handlers that forward control events to this page's layout, view,
 * selection and menu methods. Busy flags such as _updateInProgress, _operationCancellation,
 * _linkOpening and pending order saves gate inactive changes and the website helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>관리 목록 - 단일 검색 목록 뷰</summary>
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>주소 · 쿼리 · 헤더에 든 로그인 정보와 토큰을 ***로 가립니다</summary>
        internal static string HideSignIn(string value, out bool hidden)
        {
            // Reset first so that the early return for empty input reports that nothing was
            // masked.
            hidden = false;
            if (string.IsNullOrEmpty(value))
            {
                // Null comes back as "" and empty stays empty, so callers never receive null.
                return value ?? "";
            }
            // The untouched input is kept so that, after every replacement has run, a single
            // comparison can tell whether anything was masked.
            string original = value;
            string text = value;
            text = Regex.Replace(text, "(?i)\\b([a-z][a-z0-9+.-]{0,31}://)[^/\\s?#]{1,512}@", "$1***@");
            // Parameters after ?, &, ; or # whose name matches the sensitive-name list (token,
            // password, key variants, sig, code, x-amz-, x-goog- and so on) keep the separator and
            // name, and only the value is replaced. The value ends at &, # or whitespace. For
            // example, "?a=1&token=abc" becomes "?a=1&token=***".
            text = Regex.Replace(text, "(?i)([?&;#])((?:[a-z0-9_.%-]*(?:token|secret|signature|credential|passw(?:or)?d|passcode|pass[_.-]?phrase|session|sessid|jwt|hmac|ticket|nonce|verifier)(?:[_.-][a-z0-9_.%-]*|id|s)?|(?:[a-z0-9_.%-]*[_.-])?(?:x-)?(?:api|access|auth|secret|private|client|app|resource|license|sas|signing|download|dl|product|serial|subscription|user|aws|awsaccess|account|shared|sharedaccess|storage|master|consumer|oauth|enc|encryption|decryption|merchant|partner|licence|activation|registration|reg|cd|unlock|developer|dev|admin|service|customer|priv)[_-]?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|[a-z0-9_.%-]*(?:secret|private|access|api|signing|encryption|pass|session|token|login|install|secure|licen[cs]e)[_.-]?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|(?:access|activation|licen[cs]e|unlock|verification)[_-]?code|(?:x-)?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|key-pair-id|(?:[a-z0-9_.-]*[_.-])?sig|(?:o?auth[_-]?)?code|auth|authorization|pwd|pw|pass|torrent[_-]?pass|(?:x-)?sign|sid|t?otp|hdnts|hdnea|verify|x-goog-[a-z-]+|x-amz-[a-z-]+))=([^&#\\s]+)", "$1$2=***");
            // For Authorization, Cookie and Set-Cookie headers, the spacing around the colon is
            // kept and everything after it up to the end of the line is masked.
            text = Regex.Replace(text, "(?i)\\b(authorization|cookie|set-cookie)(\\s*:\\s*)[^\\r\\n]+", "$1$2***");
            // Only bearer values of 8 or more allowed characters are masked; shorter ones are left
            // as they are.
            text = Regex.Replace(text, "(?i)\\b(bearer\\s+)[a-z0-9._~+/=-]{8,}", "$1***");
            // GitHub-style tokens with at least 20 characters after the prefix are replaced whole,
            // prefix included.
            text = Regex.Replace(text, "\\b(?:gh[pousr]_[A-Za-z0-9]{20,}|github_pat_[A-Za-z0-9_]{20,})", "***");
            // Ordinal comparison means any change counts. The flag says whether masking happened,
            // not how often.
            hidden = !string.Equals(original, text, StringComparison.Ordinal);
            return text;
        }

        /// <summary>
        /// anyHidden is only ever set to true, never reset, so a caller can pass one flag through
        /// several fields and learn whether any of them was masked.
        /// </summary>
        private static string ShowText(string value, ref bool anyHidden)
        {
            bool hidden;
            string text = HideSignIn(value ?? "", out hidden);
            if (hidden)
            {
                anyHidden = true;
            }
            return text;
        }

        internal static string ExternalInstallDescription(IDictionary<string, object> external)
        {
            return AppStates.ExternalDescription(external);
        }

        private static string LocalTimeText(string utc)
        {
            DateTime parsed;
            // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts correctly. Blank
            // or unparseable input gives "-".
            if (!string.IsNullOrWhiteSpace(utc) && DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            return "-";
        }

        /// <summary>비활성 동작 줄: 선택 전체와 선택 정보는 왼쪽, 정렬은 오른쪽에 두고, 자리가 모자라면 아이콘만 보입니다.</summary>
        private void LayoutInactiveActionBar()
        {
            // The key holds every input that affects positions. When it is unchanged, the early
            // return skips repeated layout on resize or refresh.
            string key = "inactive|" + _actionBar.Width + "|" + _actionBar.Height + "|" + _selectionInfo.Text + "|" + Theme.UiScale + "|" + _sortButton.Text;
            if (string.Equals(key, _actionBarLayoutKey, StringComparison.Ordinal)) return;
            // Active-list and link-mode buttons are hidden again on every inactive layout pass.
            FlatButton[] hiddenButtons = new[] { _checkVersion, _checkAllVersions, _update, _forceUpdate,
                _dbVersionToggle, _downloadInstallers, _edit, _linkOpenSelected, _linkOpenAll, _linkRegister, _more };
            foreach (FlatButton button in hiddenButtons) { button.Visible = false; }
            _viewSwitch.Visible = false;

            int margin = Theme.S(20);
            // Centers the select-all button vertically, then lifts it by 2 scaled pixels.
            int top = (_actionBar.Height - _selectAll.Height) / 2 - Theme.S(2);
            int right = _actionBar.Width - margin;
            int infoWidth = Math.Max(Theme.S(90), MeasureSelectionInfo() + Theme.S(4));
            // Example at scale 1 with select-all 80, info 90 and sort 100: 20+80+6+90+12+100+12 =
            // 320. A 300-pixel bar leaves 280, so 320 > 280 makes the layout compact: icons only
            // and the info label hidden.
            int needed = margin + _selectAll.MeasureWidth(_selectAll.Text, false) + Theme.S(6) + infoWidth
                + Theme.S(12) + _sortButton.MeasureWidth(_sortButton.Text, false) + Theme.S(12);
            bool compact = needed > _actionBar.Width - margin;

            _selectAll.IconOnly = compact;
            _sortButton.IconOnly = compact;
            // FitWidth runs after IconOnly is set, so the width matches the icon-only or text
            // state.
            _selectAll.FitWidth();
            _selectAll.Location = new Point(margin, top);
            _selectionInfo.Visible = !compact;
            if (!compact)
            {
                // A fixed size matching the select-all height keeps the info text vertically
                // aligned with the button.
                _selectionInfo.AutoSize = false;
                _selectionInfo.Size = new Size(infoWidth, _selectAll.Height);
                _selectionInfo.TextAlign = ContentAlignment.MiddleLeft;
                _selectionInfo.Location = new Point(_selectAll.Right + Theme.S(6), top);
            }
            _sortButton.FitWidth();
            _sortButton.Location = new Point(right - _sortButton.Width, top);
            // The key is stored only once layout has finished.
            _actionBarLayoutKey = key;
            _actionBar.Invalidate();
        }

        /// <summary>비활성 정렬 메뉴: 목록 순서와 이름 중 하나를 고릅니다.</summary>
        private void ShowInactiveSortMenu()
        {
            // The menu is rebuilt on every open so that the check mark follows the current mode.
            _sortMenu.Items.Clear();
            string[,] modes = new string[,] { { "Order", "목록 순서" }, { "Name", "이름" } };
            for (int index = 0; index < modes.GetLength(0); index++)
            {
                // A fresh local on each pass gives every click delegate its own mode value.
                string mode = modes[index, 0];
                _sortMenu.Items.Add(new ToolStripMenuItem(modes[index, 1], null, delegate
                {
                    _inactiveSortMode = mode;
                    _sortButton.Text = "정렬: " + (mode == "Name" ? "이름" : "목록 순서");
                    // 정렬 글이 바뀌면 버튼 폭도 바뀌므로 배치를 다시 계산합니다.
                    _actionBarLayoutKey = null;
                    // The choice is saved under "InactiveSort" only when a UI state store exists.
                    if (_uiState != null) _uiState.Set("InactiveSort", _inactiveSortMode);
                    ApplyInactiveView();
                    LayoutActionBar();
                }) { Checked = _inactiveSortMode == mode });
            }
            UiKit.StyleMenu(_sortMenu);
            _sortMenu.Show(_sortButton, new Point(0, _sortButton.Height + Theme.S(2)));
        }

        /// <summary>비활성 목록에서 선택이 있을 때 오른쪽 클릭 메뉴(활성화)를 채웁니다.</summary>
        internal bool BuildInactiveMenu(LinkItem item)
        {
            // The menu is cleared before the empty check so no stale item remains. A false return
            // tells the caller there is nothing to show.
            _inactiveMenu.Items.Clear();
            List<LinkItem> selected = _inactiveView.SelectedItems;
            if (selected.Count == 0) return false;
            ToolStripMenuItem activate = UiKit.MenuItem("활성화", Glyph.Check, async delegate { await ActivateSelectedAsync(); });
            // The item is shown but disabled while InactiveChangeIdle is false.
            activate.Enabled = InactiveChangeIdle();
            _inactiveMenu.Items.Add(activate);
            UiKit.StyleMenu(_inactiveMenu);
            return true;
        }

        private bool InactiveChangeIdle()
        {
            // Idle means no update, no cancellable operation, no version check, no link opening
            // and no pending order save.
            return !_updateInProgress && _operationCancellation == null && !_checks.IsRunning && !_linkOpening && !HasPendingOrderSave;
        }

        private string InactiveBusyText()
        {
            // A running version check takes priority over an update in the message. Anything else
            // gets the generic text.
            if (_checks.IsRunning) return "버전 확인이 끝난 뒤 다시 하세요(진행 중인 작업에는 손대지 않았습니다).";
            if (_updateInProgress) return "설치 / 업데이트가 끝난 뒤 다시 하세요(진행 중인 작업에는 손대지 않았습니다).";
            return "다른 작업이 끝난 뒤 다시 하세요(바꾼 것 없음).";
        }

        /// <summary>선택한 링크를 비활성으로 옮깁니다</summary>
        internal void DeactivateSelectedLinks()
        {
            List<LinkItem> rows = _linkView.SelectedItems;
            if (rows.Count == 0) return;
            // Refuses while links are opening and leaves the status message as the only effect.
            if (_linkOpening) { _status.Text = "링크를 여는 중입니다. 끝난 뒤 다시 하세요."; return; }
            List<string> ids = new List<string>();
            foreach (LinkItem item in rows) { ids.Add(item.Id); }
            try
            {
                // The returned count is what gets reported, and it may differ from the number of
                // selected rows. On failure ShowLinkSaveError handles the message and the status
                // is not updated.
                int count = _links.SetInactive(ids, true, null, null);
                _status.Text = count + "개 링크를 비활성으로 옮겼습니다. 비활성 탭에서 볼 수 있고 '활성화'로 되돌립니다.";
            }
            catch (Exception error) { ShowLinkSaveError(error); }
        }

        /// <summary>결과가 확실하지 않은 바꾸기 뒤 설정 파일을 다시 읽어, 요청한 행이 목표 상태인지로 안내 글을 정합니다</summary>
        private string AfterUncertainChange(List<AppItem> rows, bool inactive, string why, bool answered = false)
        {
            // 설정 파일 자체를 먼저 봅니다. 목표 상태로 바뀌어 있으면 실패가 아니라 저장된 것으로 봅니다.
            try
            {
                // A missing file is thrown so that it takes the same reload-failure path as a bad
                // load.
                if (!File.Exists(_repository.FilePath)) throw new FileNotFoundException("config.json이 없습니다");
                // The repository is loaded before the store reloads, so the lookups below see what
                // was actually saved.
                _repository.Load();
                _store.Reload(false);
            }
            catch (Exception error)
            {
                AppDiagnostics.LogException("Inactive.Reload", error);
                // If reload fails, rows are not checked at all; the message asks the user to
                // refresh.
                return why + " · 목록을 다시 읽지 못했습니다(" + error.Message + ") - 새로고침으로 현재 상태를 확인하세요";
            }
            int confirmed = 0, unresolved = 0;
            foreach (AppItem asked in rows)
            {
                // Looks up by key first, then falls back to name plus purpose. A row found by
                // neither counts as unresolved.
                AppItem row = _store.FindByKey(asked.Key) ?? _store.FindByName(asked.Name, asked.Purpose);
                if (row == null) { unresolved++; continue; }
                if (row.IsInactive == inactive) confirmed++;
            }
            AppDiagnostics.Log("INACTIVE uncertain change: asked " + rows.Count + ", in that state now " + confirmed + ", not found " + unresolved + " - " + why);
            // Example: 3 asked and 3 confirmed returns null, which marks success. The note then
            // explains either a redraw error (answered) or a missing engine reply.
            if (confirmed == rows.Count)
            {
                _uncertainChangeNote = answered
                    ? " (저장 뒤 목록을 다시 그리다 오류가 있었습니다: " + why + ")"
                    : " (엔진의 완료 응답은 받지 못했지만 설정 파일에는 저장되어 있습니다)";
                return null;
            }
            // Example: 3 asked, 1 confirmed and 1 unresolved appends both suffixes. With none
            // confirmed and none unresolved, only why is returned.
            string line = confirmed == 0 ? why : why + " · 그중 " + confirmed + "개는 설정 파일에 바뀌어 있습니다";
            if (unresolved > 0) line += " · " + unresolved + "개는 설정 파일에서 찾지 못했습니다 - 새로고침으로 현재 상태를 확인하세요";
            return line;
        }

        /// <summary>남아 있는 확인 안내 글을 꺼내고 비웁니다</summary>
        private string TakeUncertainNote()
        {
            // Read-once: the note is cleared so it is shown at most once.
            string note = _uncertainChangeNote ?? "";
            _uncertainChangeNote = null;
            return note;
        }

        /// <summary>일부만 바뀌었거나 현재 상태 확인이 필요한 안내인지</summary>
        private static bool IsPartlyChanged(string error)
        {
            // Matches the suffix phrases that AfterUncertainChange appends. Editing either text
            // without the other breaks this check.
            return error.Contains("설정 파일에 바뀌어 있습니다") || error.Contains("현재 상태를 확인하세요");
        }

        private bool PendingOrderSaveExists()
        {
            return _orderSaveWorkerRunning || _pendingOrderMoves.Count > 0;
        }

        private void OnPageDisposed(object sender, EventArgs e)
        {
            _toolTip.Dispose();
            _orderSaveDebounce.Dispose();
            // Icons and UI state are disposed only when this page created them.
            if (_ownsServices)
            {
                _icons.Dispose();
                _uiState.Dispose();
            }
            if (_memoView != null && !_memoView.IsDisposed)
            {
                _memoView.Close();
            }
        }

        private void OnCategoryButtonClick(object sender, EventArgs e)
        {
            ShowCategoryMenu();
        }

        private void OnStatusFilterChanged(object sender, EventArgs e)
        {
            // While _settingStatusView is set by code, the combo index does not overwrite
            // _statusView. The state is still saved and the view reapplied.
            if (!_settingStatusView)
            {
                _statusView = ViewOfTopIndex(_statusFilter.SelectedIndex);
            }
            SaveViewState();
            ApplyView();
        }

        private void OnStatusFilterMouseClick(object sender, MouseEventArgs e)
        {
            // Only left clicks inside the control, minus its last pixel, are handled.
            if (e.Button != MouseButtons.Left || e.X < 0 || e.X >= _statusFilter.Width - 1) return;
            // Clicking the update-work entry while it is already selected raises no index change,
            // so this applies that view directly when the current view differs.
            if (_statusFilter.SelectedIndex == TopIndexOf(StatusView.UpdateWork) && _statusView != StatusView.UpdateWork)
            {
                SetStatusView(StatusView.UpdateWork);
            }
        }

        private void OnListChangedEvent(object sender, EventArgs e)
        {
            OnListChanged();
        }

        private void OnSortButtonClick(object sender, EventArgs e)
        {
            ShowSortMenu();
        }

        private void OnApplyViewRequested(object sender, EventArgs e)
        {
            ApplyView();
        }

        private void OnHeaderResized(object sender, EventArgs e)
        {
            LayoutHeader();
        }

        private void OnSelectAllClick(object sender, EventArgs e)
        {
            ToggleSelectAll();
        }

        private void OnDbVersionToggleClick(object sender, EventArgs e)
        {
            SetDbDisplay(!_session.DbDisplayOn);
        }

        private void OnEditClick(object sender, EventArgs e)
        {
            ToggleEditorForSelection();
        }

        private void OnManageCategoriesClick(object sender, EventArgs e)
        {
            ManageCategories();
        }

        private void OnMoreMenuOpening(object sender, CancelEventArgs e)
        {
            UpdateMoreMenuItems(true);
        }

        private void OnMoreClick(object sender, EventArgs e)
        {
            // In inactive mode the button does nothing; link mode opens its own menu.
            if (_inactiveMode) return;
            if (_linkMode)
            {
                ShowLinkMoreMenu();
                return;
            }
            UiKit.StyleMenu(_moreMenu);
            _moreMenu.Show(_more, new Point(0, _more.Height + Theme.S(2)));
        }

        private void OnActionBarResized(object sender, EventArgs e)
        {
            LayoutActionBar();
        }

        private void OnActionBarPaint(object sender, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Theme.Border))
            {
                // Draws a one-pixel bottom border across the action bar.
                e.Graphics.DrawLine(pen, 0, _actionBar.Height - 1, _actionBar.Width, _actionBar.Height - 1);
            }
        }

        private CategoryInfo ResolveCategory(AppItem item)
        {
            return _categories.Resolve(item);
        }

        private Image ResolveIcon(AppItem item)
        {
            // The icon is looked up with the runtime-resolved install path.
            return _icons.Get(item, _store.ResolveRuntimePath(item.InstallPath));
        }

        private bool HasMemo(AppItem item)
        {
            return _memos.HasForDisplay(item.EngineId, item.Name);
        }

        private void OnIconsChanged(object sender, EventArgs e)
        {
            // The event may arrive from another thread, so the repaint is marshalled to the grid's
            // thread.
            if (_grid.IsDisposed) return;
            if (_grid.InvokeRequired)
            {
                _grid.BeginInvoke(new Action(_grid.Invalidate));
                return;
            }
            _grid.Invalidate();
        }

        private void OnGridSelectionChanged(object sender, EventArgs e)
        {
            OnSelectionChanged();
        }

        private void OnGridSelectAllRequested(object sender, EventArgs e)
        {
            // The grid's select-all shortcut only works in the normal program list.
            if (!_inactiveMode && !_linkMode)
            {
                ToggleSelectAll();
            }
        }

        private void OnGridItemActivated(object sender, LibraryItemEventArgs e)
        {
            OnItemActivated(e);
        }

        private void OnGridContextMenuRequested(object sender, LibraryItemEventArgs e)
        {
            ShowContextMenu(e);
        }

        private void OnGridReorderRequested(object sender, LibraryReorderEventArgs e)
        {
            OnReorderRequested(e);
        }

        private void OnGridColumnWidthsChanged(object sender, EventArgs e)
        {
            // Column widths are saved on every change.
            _uiState.Set("ListColumnWidths", _grid.GetColumnWidths());
        }

        private void OnWebsiteHelperClick(object sender, EventArgs e)
        {
            // Ignored when no row is being edited or when another operation or update is running.
            if (_editingRow == null || _operationCancellation != null || _updateInProgress) return;
            // Setting _operationCancellation marks the page as busy, which InactiveChangeIdle
            // checks, for the duration of the helper.
            _operationCancellation = new CancellationTokenSource();
            try
            {
                WebsiteHelperAction.Run(_editor, _engine, _operationCancellation.Token);
            }
            finally
            {
                // Runs even if the helper throws: the token source is released and cleared, then
                // the action buttons are re-enabled unless an update is in progress.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }
    }
}
