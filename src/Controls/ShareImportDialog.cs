/*
 * A checkable list of the rows in a ShareInspection that lets the user choose which rows to
 * register and move a managed row's install folder, and hands the choices back through Decisions()
 * once Register sets DialogResult.OK. Per-row state is keyed by row Position in three dictionaries
 * (explicit unchecks, confirmed caution paths, chosen folders), and Fill rebuilds every list item
 * from that state through IsOn. A folder change sends the current Decisions to the reinspect
 * callback, and TakeReinspection accepts the returned inspection only if its ConfigKey matches and
 * no row that was registrable stops being registrable. A ConfigKey mismatch sets listChanged_,
 * which blocks registering and further folder changes, and busy_ guards the asynchronous re-check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
    sealed class ShareImportDialog : ThemedDialog {
        /// <summary>
        /// A null inspection becomes an empty ShareInspection, and a null reinspect makes
        /// ChangeFolderAsync and ApplyFolderChoiceAsync return at once. The constructor ends with
        /// Fill and then ApplyDetailsOpen, so the list, summary and details pane are populated
        /// before the form loads.
        /// </summary>
        public ShareImportDialog(ShareInspection inspection, Func<List<IDictionary<string, object>>, Task<ShareInspection>> reinspect) {
            inspection_ = inspection ?? new ShareInspection();
            reinspect_ = reinspect;
            Text = "프로그램 설정 불러오기";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(1040, 620);
            MinimumSize = Theme.S(760, 480);
            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(106), Padding = Theme.P(16, 12, 16, 6), BackColor = Theme.Background };
            Label intro = new Label {
                Text = Question, AutoSize = false, AutoEllipsis = true,
                Left = Theme.S(16), Top = Theme.S(10), Height = Theme.S(28),
                ForeColor = Theme.Text, Font = Theme.Font(12f, System.Drawing.FontStyle.Bold), BackColor = Color.Transparent, UseMnemonic = false
            };
            summary_ = new Label { AutoSize = false, AutoEllipsis = true, Left = Theme.S(16), Top = Theme.S(44), Height = Theme.S(24), ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent, UseMnemonic = false };
            Label trust = new Label {
                Text = TrustNote, AutoSize = false, AutoEllipsis = true,
                Left = Theme.S(16), Top = Theme.S(72), Height = Theme.S(24),
                ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent, UseMnemonic = false
            };
            header.Controls.AddRange(new Control[] { intro, summary_, trust });
            // The labels have AutoSize off, so on every header resize each is stretched to the
            // header width minus 32 scaled units, keeping a 16-unit margin on both sides so
            // AutoEllipsis trims at the visible edge.
            header.Resize += delegate {
                foreach (Control child in header.Controls) child.Width = header.ClientSize.Width - Theme.S(32);
            };
            list_ = new ListView {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, CheckBoxes = true, ShowItemToolTips = true, BorderStyle = BorderStyle.None,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.BodyFont
            };
            Theme.ApplyNativeTheme(list_);
            list_.Columns.Add("이름", Theme.S(170));
            list_.Columns.Add("목록", Theme.S(110));
            list_.Columns.Add("출처 · 조건", Theme.S(250));
            list_.Columns.Add("설치 · 저장 폴더", Theme.S(200));
            list_.Columns.Add("추가 허용 서버", Theme.S(150));
            list_.Columns.Add("상태", Theme.S(140));
            // ItemCheck fires before the change takes effect, so forcing NewValue to Unchecked
            // means a non-registrable row can never be ticked. The filling_ guard keeps this from
            // fighting the check states that Fill and SetRowChecked set themselves.
            list_.ItemCheck += delegate(object sender, ItemCheckEventArgs e) {
                if (filling_) return;
                if (e.Index < 0 || e.Index >= list_.Items.Count) return;
                ListViewItem item = list_.Items[e.Index];
                ShareRow row = item == null ? null : item.Tag as ShareRow;
                if (row == null || !row.Registrable) e.NewValue = CheckState.Unchecked;
            };
            // ItemChecked fires after the change; any non-registrable item that still ended up
            // checked is cleared here as a second guard.
            list_.ItemChecked += delegate(object sender, ItemCheckedEventArgs e) {
                if (filling_) return;
                if (e.Item == null) return;
                ShareRow row = e.Item.Tag as ShareRow;
                if (row == null || !row.Registrable) {
                    if (e.Item.Checked) e.Item.Checked = false;
                    return;
                }
                // A new state equal to what IsOn already gives records nothing. For example,
                // rechecking a caution row whose confirmed path still equals its InstallPath only
                // refreshes the summary.
                if (e.Item.Checked == IsOn(row)) {
                    UpdateSummary();
                    return;
                }
                SetUserChoice(row, e.Item.Checked);
                UpdateSummary();
            };
            // A selection change refreshes both the details text and whether the folder button is
            // enabled.
            list_.SelectedIndexChanged += delegate { ShowDetails(); };
            Surface tableSurface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            tableSurface.Controls.Add(list_);
            details_ = new TextBox {
                Dock = DockStyle.Bottom, Height = Theme.S(150), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.MetaFont, WordWrap = true
            };
            Panel detailsBar = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(44), BackColor = Theme.Background };
            // The button starts with the collapse label because detailsOpen_ starts true.
            detailsToggle_ = new FlatButton("동작에 영향을 주는 설정 접기", ButtonVariant.Ghost, Glyph.ChevronDown);
            detailsToggle_.Click += delegate {
                detailsOpen_ = !detailsOpen_;
                ApplyDetailsOpen();
            };
            changeFolder_ = new FlatButton("설치 폴더 바꾸기...", ButtonVariant.Secondary, Glyph.Folder);
            // ChangeFolderAsync rechecks busy_ and listChanged_ itself, so a click that lands
            // while a re-check is running does nothing.
            changeFolder_.Click += async delegate { await ChangeFolderAsync(); };
            detailsBar.Controls.AddRange(new Control[] { detailsToggle_, changeFolder_ });
            detailsBar.Resize += delegate {
                // The buttons are centred vertically, e.g. a bar height of 44 and a button height
                // of 32 give y = 6. The folder button is right-aligned but never placed closer
                // than 8 units to the toggle's right edge.
                int y = (detailsBar.Height - detailsToggle_.Height) / 2;
                detailsToggle_.Location = new Point(0, y);
                changeFolder_.Location = new Point(Math.Max(detailsToggle_.Right + Theme.S(8), detailsBar.Width - changeFolder_.Width), y);
            };
            // WinForms docks children in reverse z-order, so details_ (added last) takes the
            // bottom edge first, detailsBar sits above it, and tableSurface fills what is left.
            listHost_ = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 0, 16, 0), BackColor = Theme.Background };
            listHost_.Controls.Add(tableSurface);
            listHost_.Controls.Add(detailsBar);
            listHost_.Controls.Add(details_);
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            register_ = new FlatButton("등록", ButtonVariant.Primary, Glyph.Check);
            // Setting DialogResult.Cancel on the button closes the modal dialog on click with no
            // handler needed.
            cancel_ = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            status_ = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.MetaFont, ForeColor = Theme.Muted, BackColor = Color.Transparent, UseMnemonic = false };
            // Register does not set DialogResult until its checks pass, so a click with nothing
            // checked leaves the dialog open.
            register_.Click += delegate { Register(); };
            footer.Controls.AddRange(new Control[] { status_, register_, cancel_ });
            footer_ = footer;
            footer.Resize += delegate { LayoutFooter(); };
            // By the same reverse-order docking, footer takes the bottom edge, header takes the
            // top, and listHost_ fills the middle.
            Controls.Add(listHost_);
            Controls.Add(header);
            Controls.Add(footer);
            CancelButton = cancel_;
            Fill();
            ApplyDetailsOpen();
        }

        internal const string Question = "설정 데이터가 확인되었습니다. 등록하시겠습니까?";
        internal const string TrustNote = "설정 데이터가 손상되지 않았음을 확인했습니다. 작성자나 다운로드의 안전을 보증하는 것은 아닙니다. 등록은 설정만 추가하며 설치 · 실행 · 다운로드하지 않습니다.";
        internal const string ListChangedMessage = "이 창을 연 뒤에 다른 곳에서 프로그램 목록이나 기본 설치 폴더가 바뀌어 등록할 수 없습니다. 창을 닫고 설정 데이터를 다시 불러와 확인해 주세요.";

        /// <summary>
        /// Not readonly, because TakeReinspection swaps in a newer inspection after a successful
        /// folder change.
        /// </summary>
        ShareInspection inspection_;
        /// <summary>
        /// Takes the current Decisions() list and returns a fresh inspection of the same data with
        /// those choices applied.
        /// </summary>
        readonly Func<List<IDictionary<string, object>>, Task<ShareInspection>> reinspect_;
        readonly ListView list_;
        readonly TextBox details_;
        readonly Label summary_;
        readonly Label status_;
        readonly FlatButton detailsToggle_;
        readonly FlatButton changeFolder_;
        readonly FlatButton register_;
        readonly FlatButton cancel_;
        readonly Panel listHost_;
        readonly Panel footer_;
        /// <summary>
        /// Folder overrides per row Position, sent as InstallPath in Decisions and rolled back when
        /// a re-check fails or is rejected.
        /// </summary>
        readonly Dictionary<int, string> chosenPaths_ = new Dictionary<int, string>();
        /// <summary>
        /// Used as a set: only the presence of a Position matters, and it marks rows the user
        /// explicitly turned off.
        /// </summary>
        readonly Dictionary<int, bool> unchecked_ = new Dictionary<int, bool>();
        /// <summary>
        /// Holds the InstallPath a caution row had when the user checked it. IsOn counts the row as
        /// on only while that path still matches, so moving the folder requires a new confirmation.
        /// </summary>
        readonly Dictionary<int, string> confirmed_ = new Dictionary<int, string>();
        /// <summary>
        /// True while code changes check states, so the ItemCheck and ItemChecked handlers do not
        /// treat those changes as user choices.
        /// </summary>
        bool filling_;
        bool detailsOpen_ = true;
        bool busy_;
        /// <summary>
        /// Set only in TakeReinspection and never cleared anywhere in this class, so once true the
        /// dialog can no longer register.
        /// </summary>
        bool listChanged_;

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            FitToWorkingArea();
            // Runs UpdateSummary again after FitToWorkingArea has sized the form, so the footer is
            // laid out at the loaded width.
            UpdateSummary();
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Only a user close is blocked while a re-check is pending; the Cancel button is also
            // disabled during that time.
            if (busy_ && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        public ShareInspection Inspection { get { return inspection_; } }

        /// <summary>
        /// Builds one decision per inspection row, in inspection order, from the visible check
        /// state rather than from IsOn. For example, a checked caution row 3 confirmed at D:\App
        /// yields Position=3, Include=true, CautionPath=D:\App.
        /// </summary>
        public List<IDictionary<string, object>> Decisions() {
            Dictionary<int, bool> visible = new Dictionary<int, bool>();
            for (int i = 0; i < list_.Items.Count; i++) {
                ListViewItem item = list_.Items[i];
                ShareRow row = item == null ? null : item.Tag as ShareRow;
                if (row != null) visible[row.Position] = item.Checked;
            }
            List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
            foreach (ShareRow row in inspection_.Rows) {
                Dictionary<string, object> decision = new Dictionary<string, object>();
                decision["Position"] = row.Position;
                bool on;
                // The && binds tighter than ?:, so Include is true only for a registrable row that
                // has a list item and is checked; every other row gets false.
                decision["Include"] = row.Registrable && visible.TryGetValue(row.Position, out on) ? on : false;
                string confirmedPath;
                if (row.Caution && confirmed_.TryGetValue(row.Position, out confirmedPath)) decision["CautionPath"] = confirmedPath;
                string chosen;
                // InstallPath is added for any row with a chosen folder, whether or not that row
                // is included.
                if (chosenPaths_.TryGetValue(row.Position, out chosen)) decision["InstallPath"] = chosen;
                result.Add(decision);
            }
            return result;
        }

        internal int RowCount { get { return list_.Items.Count; } }
        internal string RowText(int index, int column) {
            // An out-of-range index or column returns "" instead of throwing.
            if (index < 0 || index >= list_.Items.Count || column >= list_.Items[index].SubItems.Count) return "";
            return list_.Items[index].SubItems[column].Text;
        }
        internal bool RowChecked(int index) { return index >= 0 && index < list_.Items.Count && list_.Items[index].Checked; }
        /// <summary>
        /// Works like a user check but with filling_ set, so the handlers stay out of it. A
        /// non-registrable row always ends unchecked, and the choice is recorded directly before
        /// the summary refreshes.
        /// </summary>
        internal void SetRowChecked(int index, bool value) {
            if (index < 0 || index >= list_.Items.Count) return;
            ListViewItem item = list_.Items[index];
            ShareRow row = item.Tag as ShareRow;
            filling_ = true;
            try { item.Checked = value && row != null && row.Registrable; }
            finally { filling_ = false; }
            if (row != null && row.Registrable) SetUserChoice(row, item.Checked);
            UpdateSummary();
        }
        internal string DetailsFor(int index) { return index < 0 || index >= list_.Items.Count ? "" : DetailText(list_.Items[index].Tag as ShareRow); }
        internal string SummaryText { get { return summary_.Text; } }
        internal string StatusText { get { return status_.Text; } }
        internal void PressRegister() { Register(); }
        /// <summary>
        /// The checks run in order: a pending re-check silently ignores the press, a changed list
        /// shows its warning, and an empty selection shows a hint. Only then does DialogResult.OK
        /// close the modal dialog.
        /// </summary>
        void Register() {
            if (busy_) return;
            if (listChanged_) { SetStatus(ListChangedMessage, true); return; }
            if (CheckedCount() == 0) { SetStatus("등록할 항목을 하나 이상 고르세요(이미 등록된 항목과 등록할 수 없는 항목은 고를 수 없습니다).", true); return; }
            DialogResult = DialogResult.OK;
        }
        /// <summary>
        /// Gives a row's default check state. Non-registrable or explicitly unchecked rows are off,
        /// other non-caution rows are on, and a caution row is on only if its confirmed path equals
        /// the current InstallPath, ignoring case. For example, C:\Apps\Foo against c:\apps\foo is
        /// on, but after a move to D:\Foo it is off.
        /// </summary>
        bool IsOn(ShareRow row) {
            if (row == null || !row.Registrable) return false;
            if (unchecked_.ContainsKey(row.Position)) return false;
            if (!row.Caution) return true;
            string path;
            return confirmed_.TryGetValue(row.Position, out path) && string.Equals(path, row.InstallPath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Checking removes the explicit uncheck and records the current InstallPath as confirmed
        /// for a caution row, or drops any stale confirmation for other rows. Unchecking marks the
        /// row off and always drops its confirmation.
        /// </summary>
        void SetUserChoice(ShareRow row, bool on) {
            if (on) {
                unchecked_.Remove(row.Position);
                if (row.Caution) confirmed_[row.Position] = row.InstallPath;
                else confirmed_.Remove(row.Position);
            } else {
                unchecked_[row.Position] = true;
                confirmed_.Remove(row.Position);
            }
        }
        /// <summary>
        /// Counts only checked rows that are registrable; Register needs at least one, and the
        /// summary and button text show this number.
        /// </summary>
        int CheckedCount() {
            int count = 0;
            for (int i = 0; i < list_.Items.Count; i++) {
                ListViewItem item = list_.Items[i];
                ShareRow row = item == null ? null : item.Tag as ShareRow;
                if (item != null && item.Checked && row != null && row.Registrable) count++;
            }
            return count;
        }
        /// <summary>
        /// Rebuilds every item from inspection_ and takes check states from IsOn, so user choices
        /// carry over to a new inspection as long as row Positions stay the same. The try/finally
        /// ensures EndUpdate runs and filling_ is reset even if building an item throws.
        /// </summary>
        void Fill() {
            filling_ = true;
            list_.BeginUpdate();
            try {
                list_.Items.Clear();
                foreach (ShareRow row in inspection_.Rows) {
                    ListViewItem item = new ListViewItem(row.Name);
                    item.Tag = row;
                    item.SubItems.Add(row.ListLabel);
                    // The source column shows the source type, plus " · " and the condition only
                    // when the condition is non-empty.
                    item.SubItems.Add(row.SourceType + (row.Condition.Length > 0 ? " · " + row.Condition : ""));
                    item.SubItems.Add(row.FolderText);
                    item.SubItems.Add(row.HostsText);
                    item.SubItems.Add(row.StatusText);
                    item.Checked = IsOn(row);
                    if (!row.Registrable) item.ForeColor = Theme.Muted;
                    else if (row.FolderExists || row.Status == "NameTaken" || row.NeedsInput.Count > 0 || row.HasNotice) {
                        item.ForeColor = Theme.Blend(Theme.Warning, Theme.Text, 30);
                    }
                    item.ToolTipText = DetailText(row);
                    list_.Items.Add(item);
                }
            } finally {
                list_.EndUpdate();
                filling_ = false;
            }
            // Selecting the first row ensures the details pane and the folder button reflect a
            // real row right after filling.
            if (list_.Items.Count > 0) {
                list_.Items[0].Selected = true;
                list_.Items[0].Focused = true;
            }
            UpdateSummary();
            ShowDetails();
        }
        void UpdateSummary() {
            int total = inspection_.Rows.Count;
            // Count(null) supplies the figure shown for new registrations, while Duplicate and
            // Invalid are counted by status. The invalid part of the text appears only when that
            // count is above zero.
            int registrable = inspection_.Count(null);
            int duplicate = inspection_.Count("Duplicate");
            int invalid = inspection_.Count("Invalid");
            summary_.Text = "프로그램 " + total + "개 · 새로 등록 " + registrable + "개 · 이미 등록됨 " + duplicate + "개" +
                (invalid > 0 ? " · 등록할 수 없음 " + invalid + "개" : "") +
                " · 체크한 " + CheckedCount() + "개를 등록합니다.";
            register_.Text = "등록 (" + CheckedCount() + "개)";
            // The button text length changes with the count, so the button is refitted and the
            // footer laid out again to keep the buttons right-aligned.
            register_.FitWidth();
            LayoutFooter();
            // The list-changed warning always wins. Otherwise the neutral note is shown unless a
            // re-check is running, so the progress message is not overwritten.
            if (listChanged_) SetStatus(ListChangedMessage, true);
            else if (!busy_) SetStatus("확인 전에는 목록 · 설정 · 파일 · 허용 서버를 바꾸지 않았습니다. 취소하면 아무것도 등록하지 않습니다.", false);
        }
        /// <summary>
        /// Lays out right to left. For example, with footer width 1040, cancel width 90, register
        /// width 110 and margin 16: cancel.Left is 934, register.Left is 816, and the status gets
        /// 816 - 32 = 784 (never negative).
        /// </summary>
        void LayoutFooter() {
            if (footer_ == null) return;
            int margin = Theme.S(16);
            int y = (footer_.Height - register_.Height) / 2;
            cancel_.Location = new Point(footer_.Width - margin - cancel_.Width, y);
            register_.Location = new Point(cancel_.Left - Theme.S(8) - register_.Width, y);
            status_.SetBounds(margin, 0, Math.Max(0, register_.Left - margin * 2), footer_.Height);
        }
        /// <summary>
        /// MultiSelect is off, so the first selected item is the only one.
        /// </summary>
        ShareRow SelectedRow() { return list_.SelectedItems.Count > 0 ? list_.SelectedItems[0].Tag as ShareRow : null; }
        void ShowDetails() {
            ShareRow row = SelectedRow();
            details_.Text = DetailText(row);
            // The folder button is usable only for a selected managed, registrable row while no
            // re-check is running and the list has not changed, matching the guards in
            // ChangeFolderAsync.
            changeFolder_.Enabled = !busy_ && !listChanged_ && row != null && row.Managed && row.Registrable;
        }
        /// <summary>
        /// Static and shared by the details pane, the tooltips and the test hook, and it returns ""
        /// for no row. The shared name is added only when it differs ordinally from the display
        /// name.
        /// </summary>
        internal static string DetailText(ShareRow row) {
            if (row == null) return "";
            StringBuilder b = new StringBuilder();
            b.Append("이름: ").Append(row.Name);
            if (!string.Equals(row.Name, row.SharedName, StringComparison.Ordinal)) b.Append(" (공유된 이름: ").Append(row.SharedName).Append(")");
            b.Append("\r\n목록: ").Append(row.ListLabel).Append(" · 출처: ").Append(row.SourceType);
            if (row.Condition.Length > 0) b.Append("\r\n조건: ").Append(row.Condition);
            // Managed rows show the install path with a note when the folder already exists,
            // "Installer" rows show the download folder, and other purposes show neither.
            if (row.Purpose == AppPurposes.Manage) {
                b.Append("\r\n설치 폴더(이 PC): ").Append(row.InstallPath).Append(row.FolderExists ? " - 이미 있는 폴더입니다. 첫 설치 · 업데이트 때 이 폴더를 씁니다." : "");
            } else if (row.Purpose == "Installer") {
                b.Append("\r\n설치 파일 저장 폴더(이 PC): ").Append(row.DownloadFolder);
            }
            b.Append("\r\n상태: ").Append(row.StatusText);
            if (row.Hosts.Count > 0) {
                b.Append("\r\n추가 허용 서버(등록하면 이 프로그램에만 허용):");
                foreach (ShareHost host in row.Hosts) b.Append("\r\n  - ").Append(host.Host).Append(" (").Append(host.Why).Append(")");
            } else {
                b.Append("\r\n추가 허용 서버: 없음(출처 기본 서버만)");
            }
            if (row.Effects.Count > 0) {
                b.Append("\r\n동작에 영향을 주는 설정:");
                foreach (string effect in row.Effects) b.Append("\r\n  - ").Append(effect);
            }
            if (row.NeedsInput.Count > 0) {
                b.Append("\r\n추가 입력 필요:");
                foreach (string need in row.NeedsInput) b.Append("\r\n  - ").Append(need);
            }
            return b.ToString();
        }
        /// <summary>
        /// Hiding details_ lets the docked list grow into its space. FitWidth is needed because the
        /// two toggle labels differ in length.
        /// </summary>
        void ApplyDetailsOpen() {
            details_.Visible = detailsOpen_;
            detailsToggle_.Text = detailsOpen_ ? "동작에 영향을 주는 설정 접기" : "동작에 영향을 주는 설정 · 허용 서버 자세히 보기";
            detailsToggle_.FitWidth();
        }
        void SetStatus(string text, bool warning) {
            // Null text is shown as an empty status.
            status_.Text = text ?? "";
            status_.ForeColor = warning ? Theme.Warning : Theme.Muted;
        }
        /// <summary>
        /// Returns null when the new inspection is taken, or otherwise the message to show. The
        /// checks run in order: already changed, ConfigKey mismatch (which permanently disables
        /// registering), target row missing or not registrable, then any other row that is
        /// registrable now but would become non-registrable.
        /// </summary>
        string TakeReinspection(ShareInspection again, int position) {
            if (listChanged_) return ListChangedMessage;
            if (!string.Equals(again.ConfigKey, inspection_.ConfigKey, StringComparison.Ordinal)) {
                listChanged_ = true;
                register_.Enabled = false;
                return ListChangedMessage;
            }
            ShareRow row = null;
            // If several rows share the Position, the last one found is used.
            foreach (ShareRow candidate in again.Rows) if (candidate.Position == position) row = candidate;
            if (row == null) return "그 폴더로 바꾸지 않았습니다: 확인하지 못했습니다.";
            if (!row.Registrable) return "그 폴더로 바꾸지 않았습니다: " + row.StatusText;
            foreach (ShareRow other in again.Rows) {
                if (other.Position == position || other.Registrable) continue;
                foreach (ShareRow current in inspection_.Rows) {
                    if (current.Position == other.Position && current.Registrable) {
                        return "그 폴더로 바꾸지 않았습니다: '" + other.Name + "'을(를) 등록할 수 없게 됩니다 - " + other.StatusText;
                    }
                }
            }
            inspection_ = again;
            // busy_ is cleared before Fill so that ShowDetails, which Fill calls, enables the
            // folder button according to the new state.
            busy_ = false;
            Fill();
            // Fill selects the first row, so the changed row is reselected and scrolled into view
            // afterwards.
            foreach (ListViewItem item in list_.Items) {
                ShareRow candidate = item.Tag as ShareRow;
                if (candidate == null || candidate.Position != position) continue;
                item.Selected = true;
                item.Focused = true;
                item.EnsureVisible();
            }
            // The status is tinted as a warning for caution rows, with a hint added when the
            // earlier confirmation no longer matches the new path.
            SetStatus("'" + row.Name + "'의 설치 폴더를 바꿨습니다: " + row.InstallPath + " (저장 전)" +
                (row.Caution && !IsOn(row) ? " - 파일이 있는 폴더라 확인한 뒤 체크해야 등록됩니다." : ""), row.Caution);
            return null;
        }

        internal string TakeReinspectionForTest(ShareInspection again, int position) { return TakeReinspection(again, position); }
        internal Task ChooseFolderForTest(int position, string chosen) { return ApplyFolderChoiceAsync(position, chosen); }
        internal bool RegisterEnabled { get { return register_.Enabled; } }
        internal bool ChangeFolderEnabled { get { return changeFolder_.Enabled; } }
        internal bool CancelEnabled { get { return cancel_.Enabled; } }
        internal bool ListChanged { get { return listChanged_; } }
        /// <summary>
        /// Re-tests the same conditions that enable the button, because state may have changed
        /// since the click. Cancelling the folder browser leaves all state untouched.
        /// </summary>
        async Task ChangeFolderAsync() {
            ShareRow row = SelectedRow();
            if (row == null || !row.Managed || !row.Registrable || reinspect_ == null || busy_ || listChanged_) return;
            string chosen;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog {
                Description = "'" + row.Name + "'을(를) 설치할 폴더를 고르세요. 고른 폴더 안에 바로 설치합니다(새 폴더를 만들어 골라도 됩니다).",
                ShowNewFolderButton = true
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                chosen = dialog.SelectedPath;
            }
            await ApplyFolderChoiceAsync(row.Position, chosen);
        }
        /// <summary>
        /// The chosen path is stored before calling reinspect so that Decisions sends it as
        /// InstallPath, and the previous value is kept so a failure can restore or remove it.
        /// Register, Cancel and the folder button are disabled until the await finishes.
        /// </summary>
        async Task ApplyFolderChoiceAsync(int position, string chosen) {
            if (reinspect_ == null || busy_ || listChanged_) return;
            string previous;
            bool had = chosenPaths_.TryGetValue(position, out previous);
            chosenPaths_[position] = chosen;
            busy_ = true;
            register_.Enabled = false;
            cancel_.Enabled = false;
            changeFolder_.Enabled = false;
            SetStatus("고른 폴더로 다시 확인하는 중... (저장 안 함)", false);
            try {
                ShareInspection again = await reinspect_(Decisions());
                // The form may have been closed during the await; the finally block also checks
                // IsDisposed before touching controls.
                if (IsDisposed) return;
                string problem = TakeReinspection(again, position);
                // A rejected re-check keeps the old inspection and rolls back the folder choice,
                // so the list and Decisions stay consistent with each other.
                if (problem != null) {
                    if (had) chosenPaths_[position] = previous;
                    else chosenPaths_.Remove(position);
                    busy_ = false;
                    SetStatus(problem, true);
                }
            } catch (Exception e) {
                // Any failure of the callback is rolled back the same way as a rejection, and the
                // error text is shown as a warning.
                if (had) chosenPaths_[position] = previous;
                else chosenPaths_.Remove(position);
                busy_ = false;
                if (!IsDisposed) SetStatus("다시 확인하지 못했습니다: " + ProgramShareCodec.EngineMessage(e.Message, "다시 시도하세요."), true);
            } finally {
                // Re-enables the controls on every path. Register stays disabled once the list has
                // changed, ShowDetails recomputes the folder button, and the list-changed warning
                // is shown again.
                busy_ = false;
                if (!IsDisposed) {
                    register_.Enabled = !listChanged_;
                    cancel_.Enabled = true;
                    ShowDetails();
                    if (listChanged_) SetStatus(ListChangedMessage, true);
                }
            }
        }
    }
}
