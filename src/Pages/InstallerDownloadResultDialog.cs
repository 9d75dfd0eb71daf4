/*
 * Shows the outcome of an installer download batch in a resizable window: a title and note from
 * the result, five count cards, a read-only grid with one row per item, a detail box and a footer
 * with actions. Each grid row keeps its item in Tag. Selecting a row rebuilds the detail text from
 * that item through BuildDetailText, and once the window is shown the first failed row, or else
 * the first row, is selected. The footer label is shared: it starts with the elapsed time, and the
 * copy and log-folder actions later overwrite it. Public read-only members expose the banner, card
 * counts, headers, row text and detail text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // 설치 파일 다운로드가 끝난 뒤 보여 주는 결과 창 — 요약 카드, 항목별 결과 표, 고른 행의 상세 내용을 보여 준다
    public sealed class InstallerDownloadResultDialog : Form
    {
        /// <summary>
        /// Required and never replaced; the banner, cards, rows, footer, error copy and default
        /// selection all read from it.
        /// </summary>
        private readonly InstallerDownloadResult _result;
        /// <summary>
        /// May be null; in that case the log-folder button is disabled and OpenLogFolderAsync
        /// returns at once.
        /// </summary>
        private readonly IUpdaterEngine _engine;

        private readonly Label _banner;
        private readonly Label _bannerNote;
        /// <summary>
        /// Count labels in card order: total, saved, failed, cancelled, not started;
        /// CardCountValues reads them back in the same order.
        /// </summary>
        private readonly Label[] _cardCounts = new Label[5];
        private readonly DataGridView _grid;
        private readonly TextBox _detail;
        private readonly Button _copyErrors;
        private readonly Button _openLogs;
        private readonly Button _close;
        private readonly Label _footerNote;

        public InstallerDownloadResultDialog(InstallerDownloadResult result, IUpdaterEngine engine)
        {
            // Only the result is checked; a null engine is accepted.
            if (result == null) throw new ArgumentNullException("result");
            _result = result;
            _engine = engine;

            Text = "설치 파일 다운로드 결과";
            Name = "InstallerDownloadResultDialog";
            AutoScaleMode = AutoScaleMode.None;
            Theme.ApplyWindowChrome(this);
            UiKit.FollowActivationForToolTips(this);
            Font = Theme.BodyFont; BackColor = Theme.Background; ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            MinimizeBox = false; MaximizeBox = true; FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = new Size(Theme.S(1060), Theme.S(700));
            MinimumSize = new Size(Theme.S(880), Theme.S(600));
            // Runs on Load, when the handle exists, so the fixed starting client size is shrunk
            // and moved to fit a smaller screen.
            Load += delegate { FitToWorkingArea(this); };

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
                Padding = Theme.P(22, 16, 22, 16), BackColor = Theme.Background
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Grid and detail split the height left over by the autosized banner, card and footer
            // rows in a 62:38 ratio.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var bannerPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 0, 0, 8) };
            _banner = new Label { Name = "DownloadResultBanner", Dock = DockStyle.Top, AutoSize = true, Font = Theme.Font(16, FontStyle.Bold), ForeColor = BannerColor(result), Text = result.Title };
            _bannerNote = new Label { Name = "DownloadResultBannerNote", Dock = DockStyle.Top, AutoSize = true, Font = Theme.MetaFont, ForeColor = Theme.Muted, Padding = new Padding(0, 4, 0, 0), Text = result.Note };
            // With Dock Top, the control added last is placed at the top edge, so the note is
            // added first to end up below the title.
            bannerPanel.Controls.Add(_bannerNote);
            bannerPanel.Controls.Add(_banner);
            // 줄바꿈 글자 폭을 창을 넓히거나 좁힐 때마다 다시 맞춘다. 줄 수가 바뀌면 화면을 마저 맞춘다.
            bannerPanel.Resize += delegate { WrapBannerNote(this, root, bannerPanel, _bannerNote); };
            root.Controls.Add(bannerPanel, 0, 0);

            var cardRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 5, RowCount = 1, Margin = Theme.P(0, 0, 0, 12)
            };
            // Five equal 20% columns, so every card gets the same width whatever the counts are.
            for (int c = 0; c < 5; c++) cardRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            string[] captions = { "총 대상", "받기 완료", "실패", "취소", "시작 안 함" };
            int[] values = { result.Total, result.SavedCount, result.FailedCount, result.CancelledCount, result.NotStartedCount };
            // A zero count is drawn muted, so only outcomes that actually happened get a colour;
            // the total always uses the normal text colour.
            Color[] accents =
            {
                Theme.Text,
                result.SavedCount > 0 ? Theme.Success : Theme.Muted,
                result.FailedCount > 0 ? Theme.Danger : Theme.Muted,
                result.CancelledCount > 0 ? Theme.Info : Theme.Muted,
                result.NotStartedCount > 0 ? Theme.Warning : Theme.Muted
            };
            string[] cardNames = { "DownloadCardTotal", "DownloadCardSaved", "DownloadCardFailed", "DownloadCardCancelled", "DownloadCardNotStarted" };
            for (int i = 0; i < 5; i++)
            {
                var card = new Surface
                {
                    Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Card,
                    Padding = Theme.P(16, 10, 16, 10),
                    Margin = new Padding(i == 0 ? 0 : Theme.S(6), 0, i == 4 ? 0 : Theme.S(6), 0),
                    MinimumSize = new Size(Theme.S(120), 0), AccentStrip = accents[i]
                };
                _cardCounts[i] = new Label { Name = cardNames[i], Dock = DockStyle.Top, AutoSize = true, Font = Theme.Font(24, FontStyle.Bold), ForeColor = accents[i], Text = values[i].ToString() };
                var caption = new Label { Name = cardNames[i] + "Caption", Dock = DockStyle.Top, AutoSize = true, Font = Theme.MetaFont, ForeColor = Theme.Muted, Text = captions[i] };
                // Same reversed docking order: the count number ends up above its caption.
                card.Controls.Add(caption);
                card.Controls.Add(_cardCounts[i]);
                cardRow.Controls.Add(card, i, 0);
            }
            root.Controls.Add(cardRow, 0, 1);

            _grid = new DataGridView
            {
                Name = "DownloadResultGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
                MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Theme.Card, BorderStyle = BorderStyle.FixedSingle,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                Margin = new Padding(0, 0, 0, 8)
            };
            Theme.StyleGrid(_grid);
            // Column order fixes cell order: Rows.Add below passes values in this order, StyleRow
            // treats Cells[0] as the result cell, and SelectDefaultRow uses Cells[1].
            AddColumn("Result", "결과", Theme.S(104), DataGridViewAutoSizeColumnMode.None, 0F);
            // The three Fill columns share the leftover width 26:34:40, while Result and Version
            // keep fixed widths.
            AddColumn("Program", "프로그램", Theme.S(180), DataGridViewAutoSizeColumnMode.Fill, 26F);
            // 머리글 좌우 여백과 정렬 화살표가 쓰는 폭만큼을 더해 머리글이 말줄임으로 잘리지 않게 함
            AddColumn("Version", "받은 파일의 버전",
                Math.Max(Theme.S(130), TextRenderer.MeasureText("받은 파일의 버전", _grid.ColumnHeadersDefaultCellStyle.Font ?? _grid.Font).Width + Theme.S(28)),
                DataGridViewAutoSizeColumnMode.None, 0F);
            // Wrapping is off so the version header stays on one line within its measured width.
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            AddColumn("File", "저장된 파일 이름", Theme.S(200), DataGridViewAutoSizeColumnMode.Fill, 34F);
            AddColumn("Folder", "저장 폴더", Theme.S(220), DataGridViewAutoSizeColumnMode.Fill, 40F);
            foreach (InstallerDownloadItem item in result.Items)
            {
                // An empty file name or folder shows as "-"; outcome and version text are shown
                // exactly as the item gives them.
                int rowIndex = _grid.Rows.Add(
                    item.OutcomeText, item.Name,
                    item.VersionText,
                    string.IsNullOrEmpty(item.FileName) ? "-" : item.FileName,
                    string.IsNullOrEmpty(item.Folder) ? "-" : item.Folder);
                DataGridViewRow row = _grid.Rows[rowIndex];
                // The item rides on the row, so detail and default selection still find the right
                // item after the user sorts the grid.
                row.Tag = item;
                StyleRow(row, item.Outcome);
            }
            // Attached only after the rows are filled, so adding rows never triggers detail
            // updates.
            _grid.SelectionChanged += delegate { ShowSelectedDetail(); };
            root.Controls.Add(_grid, 0, 2);

            var detailHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            var detailCaption = new Label { Dock = DockStyle.Top, AutoSize = true, Font = Theme.CaptionFont, ForeColor = Theme.Text, Text = "상세 내용", Padding = Theme.P(0, 0, 0, 6) };
            _detail = new TextBox
            {
                Name = "DownloadResultDetail", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Theme.Card, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle, Font = Theme.MetaFont
            };
            // The Fill text box is added before the Top caption so the caption is placed first and
            // the text box takes the remaining space.
            detailHost.Controls.Add(_detail);
            detailHost.Controls.Add(detailCaption);
            root.Controls.Add(detailHost, 0, 3);

            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 1, Margin = Theme.P(0, 12, 0, 0)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The note column takes whatever width the autosized button column leaves.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _footerNote = new Label
            {
                Name = "DownloadResultFooterNote", Dock = DockStyle.Fill, AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Theme.Muted,
                Text = string.IsNullOrEmpty(result.ElapsedText) ? "" : "총 소요 시간 " + result.ElapsedText
            };
            footer.Controls.Add(_footerNote, 0, 0);

            var actions = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(0)
            };
            _copyErrors = CreateButton("오류 내용 복사", "DownloadResultCopyErrors", Theme.S(150));
            // Enabled only when the result reports failures, since there is nothing to copy
            // otherwise.
            _copyErrors.Enabled = result.HasFailures;
            _copyErrors.Click += delegate { CopyErrors(); };
            _openLogs = CreateButton("로그 폴더 열기", "DownloadResultOpenLogs", Theme.S(150));
            _openLogs.Enabled = _engine != null;
            // Any exception from opening the folder is caught inside OpenLogFolderAsync, so this
            // async handler does not let it escape.
            _openLogs.Click += async delegate { await OpenLogFolderAsync(); };
            _close = CreateButton("닫기", "DownloadResultClose", Theme.S(100));
            // Close is both AcceptButton and CancelButton below, so Enter and Esc close the window
            // with OK as well.
            _close.DialogResult = DialogResult.OK;
            actions.Controls.Add(_copyErrors);
            actions.Controls.Add(_openLogs);
            actions.Controls.Add(_close);
            footer.Controls.Add(actions, 1, 0);
            root.Controls.Add(footer, 0, 4);

            Controls.Add(root);
            Theme.ApplyControlTree(this);

            AcceptButton = _close;
            CancelButton = _close;
            // The default selection waits until the window has been shown.
            Shown += delegate { SelectDefaultRow(); };
        }

        // 로그 폴더를 연다 — 여는 동안 버튼을 막고, 결과 문구나 오류를 아래 안내 줄에 적는다
        private async Task OpenLogFolderAsync()
        {
            // The disabled check stops a second click while an open is still running; a null
            // engine also stops here.
            if (_engine == null || !_openLogs.Enabled) return;
            _openLogs.Enabled = false;
            try
            {
                try
                {
                    // The opener's returned message replaces the footer text; a thrown exception
                    // shows its message instead.
                    _footerNote.Text = await LogFolderOpener.OpenAsync(_engine);
                }
                catch (Exception ex)
                {
                    _footerNote.Text = "로그 폴더 열기 오류: " + ex.Message;
                }
            }
            finally
            {
                // Runs on success and on error, but skips the button if the window was closed and
                // disposed while the await was pending.
                if (!IsDisposed) _openLogs.Enabled = true;
            }
        }

        /// <summary>
        /// Picks the owner's screen when the owner has a handle, otherwise the window's own screen.
        /// It clamps the size to that screen's working area and then moves the window inside it.
        /// Example: working area 1366x728 at (0,0), window 1100x760 with top 100: height becomes
        /// 728, and top becomes max(0, min(100, 728-728)) = 0.
        /// </summary>
        internal static void FitToWorkingArea(Form window)
        {
            Form owner = window.Owner;
            Rectangle area = (owner != null && owner.IsHandleCreated
                    ? Screen.FromHandle(owner.Handle)
                    : Screen.FromHandle(window.Handle))
                .WorkingArea;
            // An empty working area leaves the window unchanged.
            if (area.Width <= 0 || area.Height <= 0) return;

            int width = Math.Min(window.Width, area.Width);
            int height = Math.Min(window.Height, area.Height);
            // MinimumSize is lowered first; otherwise the old minimum would block the smaller size
            // set next.
            window.MinimumSize = new Size(
                Math.Min(window.MinimumSize.Width, width),
                Math.Min(window.MinimumSize.Height, height));
            if (window.Width != width || window.Height != height)
                window.Size = new Size(width, height);

            // Width is at most area.Width, so area.Right - width is never less than area.Left, and
            // the clamp always lands inside the area.
            int left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
            int top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
            if (window.Left != left || window.Top != top)
                window.Location = new Point(left, top);
        }

        // 본문 줄 수에 맞춰 화면도 맞춘다 — 빈 줄이 남거나 본문이 잘리지 않게
        internal static void WrapBannerNote(Form window, Control root, Control bannerPanel, Label note)
        {
            // The old height shows whether the new width changed the number of wrapped lines.
            int beforeHeight = note.Height;
            // Height 0 leaves the height unlimited, so the auto-sized label wraps to the panel
            // width but is never narrower than the floor.
            note.MaximumSize = new Size(Math.Max(Theme.S(200), bannerPanel.ClientSize.Width), 0);
            if (note.Height != beforeHeight && window.IsHandleCreated && !window.IsDisposed)
            {
                // The layout is queued rather than run inside the current resize. The disposed
                // check covers a window that closes before the queued call runs.
                window.BeginInvoke(new MethodInvoker(delegate { if (!root.IsDisposed) root.PerformLayout(); }));
            }
        }

        // ===== 표와 상세 내용의 모양을 확인할 때 쓰는 공개 조사 =====
        public int GridRowCount { get { return _grid.Rows.Count; } }
        /// <summary>
        /// A label whose text is not an integer reports -1 for that slot.
        /// </summary>
        public int[] CardCountValues
        {
            get
            {
                int[] values = new int[5];
                for (int i = 0; i < 5; i++)
                {
                    int value;
                    values[i] = int.TryParse(_cardCounts[i].Text, out value) ? value : -1;
                }
                return values;
            }
        }
        public string BannerText { get { return _banner.Text; } }
        public string BannerNoteText { get { return _bannerNote.Text; } }
        public bool CopyErrorsEnabled { get { return _copyErrors.Enabled; } }
        public string ElapsedFooterText { get { return _footerNote.Text; } }
        public int JobId { get { return _result.JobId; } }
        public string[] ColumnHeaders()
        {
            List<string> headers = new List<string>();
            foreach (DataGridViewColumn column in _grid.Columns) headers.Add(column.HeaderText);
            return headers.ToArray();
        }
        /// <summary>
        /// An out-of-range index returns an empty string instead of throwing. Cells are joined with
        /// " | " in column order, and null values become empty.
        /// </summary>
        public string RowText(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return "";
            List<string> cells = new List<string>();
            foreach (DataGridViewCell cell in _grid.Rows[rowIndex].Cells) cells.Add(Convert.ToString(cell.Value));
            return string.Join(" | ", cells.ToArray());
        }
        public string DetailTextForRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return "";
            // The index is the current display position, so after a sort it refers to the sorted
            // row.
            return BuildDetailText(_grid.Rows[rowIndex].Tag as InstallerDownloadItem);
        }
        // ===================================================================

        private static Color BannerColor(InstallerDownloadResult result)
        {
            // Checks run in order: cancellation wins, then no saves with failures is Danger, then
            // any failure is Warning. Example: 3 saved and 1 failed, not cancelled, gives Warning.
            if (result.Cancelled) return Theme.Info;
            if (result.SavedCount == 0 && result.HasFailures) return Theme.Danger;
            if (result.FailedCount > 0) return Theme.Warning;
            return Theme.Success;
        }

        private void AddColumn(string name, string header, int width, DataGridViewAutoSizeColumnMode mode, float fillWeight)
        {
            // Automatic sort mode lets header clicks sort each column; 70 is the narrowest a
            // column can be dragged.
            var column = new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, Width = width, MinimumWidth = 70,
                SortMode = DataGridViewColumnSortMode.Automatic, AutoSizeMode = mode
            };
            // The weight is set only for Fill columns; fixed columns keep their given width.
            if (mode == DataGridViewAutoSizeColumnMode.Fill) column.FillWeight = fillWeight;
            _grid.Columns.Add(column);
        }

        private static void StyleRow(DataGridViewRow row, InstallerDownloadOutcome outcome)
        {
            // Cell 0 is the Result column because it was added first.
            DataGridViewCell outcomeCell = row.Cells[0];
            outcomeCell.Style.Font = Theme.BadgeFont;
            switch (outcome)
            {
                case InstallerDownloadOutcome.Saved:
                    outcomeCell.Style.ForeColor = Theme.Success;
                    break;
                case InstallerDownloadOutcome.Failed:
                    // A failed row gets a tinted background over the whole row, and the amount
                    // differs between dark and light themes.
                    row.DefaultCellStyle.BackColor = Theme.Blend(Theme.Card, Theme.Danger, Theme.IsDark ? 14 : 8);
                    row.DefaultCellStyle.ForeColor = Theme.Danger;
                    // 선택한 실패 행도 바탕색과 글씨색을 함께 정해 선택했을 때 실패 표시가 사라지지 않게 한다
                    row.DefaultCellStyle.SelectionBackColor = Theme.Blend(Theme.Card, Theme.Danger, Theme.IsDark ? 26 : 18);
                    row.DefaultCellStyle.SelectionForeColor = Theme.Danger;
                    break;
                case InstallerDownloadOutcome.Cancelled:
                    outcomeCell.Style.ForeColor = Theme.Info;
                    break;
                // Covers not-started and any other outcome: the whole row is muted, not just the
                // result cell.
                default:
                    row.DefaultCellStyle.ForeColor = Theme.Muted;
                    outcomeCell.Style.ForeColor = Theme.Muted;
                    break;
            }
        }

        // 버전을 고른 근거를 운영자가 읽는 우리말로 바꾼다 — 영문 기호를 그대로 보여 주지 않는다
        private static string EvidenceWords(string evidence)
        {
            // Null becomes empty and spaces are trimmed; any unknown or empty value gives "",
            // which BuildDetailText treats as no evidence.
            switch ((evidence ?? "").Trim())
            {
                case "ReleaseTag": return "릴리스 태그";
                case "PageText": return "페이지에 표시된 버전 문구";
                case "FileName": return "파일 이름";
                case "ReleaseNotes": return "릴리스 설명의 고른 파일 줄";
                case "Provider": return "출처가 알려 준 버전";
                default: return "";
            }
        }

        // 행 하나의 상세 내용(실패·취소 이유, 저장 경로·크기·버전·무결성값)을 만든다
        internal static string BuildDetailText(InstallerDownloadItem item)
        {
            // A row without an item gives an empty detail.
            if (item == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("프로그램: " + item.Name);
            sb.AppendLine("결과: " + item.OutcomeText);
            switch (item.Outcome)
            {
                case InstallerDownloadOutcome.Saved:
                    // The full path is preferred; the bare file name is the fallback.
                    sb.AppendLine("저장한 파일: " + (string.IsNullOrEmpty(item.Path) ? item.FileName : item.Path));
                    // Shown only for a positive size. Example: 5242880 bytes gives "5,242,880 바이트
                    // (5.0 MB)", with grouping from the current culture.
                    if (item.Size > 0) sb.AppendLine("파일 크기: " + item.Size.ToString("N0") + " 바이트 (" + (item.Size / (1024.0 * 1024.0)).ToString("0.0") + " MB)");
                    // NoVersion is checked first, so an item set to skip versions is never
                    // reported as a version that could not be read.
                    if (item.NoVersion)
                    {
                        sb.AppendLine("받은 파일의 버전: 버전 없이 받기 - 이 항목은 버전을 비교하지 않고 파일만 받도록 설정되어 있습니다.");
                    }
                    else if (string.IsNullOrWhiteSpace(item.Version))
                    {
                        sb.AppendLine("받은 파일의 버전: 확인 못함 - 이번 받기에서 버전을 읽지 못했습니다.");
                    }
                    else
                    {
                        string how = EvidenceWords(item.VersionEvidence);
                        // Example: version "1.2.3" with evidence "FileName" gives "1.2.3 (근거: 파일
                        // 이름)"; without known evidence the parentheses are left out.
                        sb.AppendLine("받은 파일의 버전: " + item.Version + (how.Length > 0 ? " (근거: " + how + ")" : ""));
                    }
                    if (item.Renamed) sb.AppendLine("같은 이름의 파일이 이미 있어 새 이름으로 저장했습니다(원래 파일은 그대로 둠).");
                    if (!string.IsNullOrEmpty(item.Sha256)) sb.AppendLine("SHA-256: " + item.Sha256);
                    sb.AppendLine("설치 프로그램은 실행하지 않았습니다.");
                    break;
                case InstallerDownloadOutcome.Failed:
                    sb.AppendLine();
                    sb.AppendLine("실패 이유:");
                    sb.AppendLine(item.Reason ?? "");
                    break;
                case InstallerDownloadOutcome.Cancelled:
                    sb.AppendLine();
                    sb.AppendLine("취소: " + (item.Reason ?? ""));
                    break;
                default:
                    sb.AppendLine();
                    sb.AppendLine("시작 안 함: " + (item.Reason ?? ""));
                    break;
            }
            // Trailing line breaks are dropped, then every line ending becomes CRLF for the
            // multiline text box. Collapsing existing CRLF to LF first keeps the second replace
            // from doubling them.
            return sb.ToString().TrimEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        // 처음 펼칠 때 첫 실패 행(없으면 첫 행)을 고르고 그 상세 내용을 보여 준다(표가 비었으면 일괄 작업 오류를 적는다)
        private void SelectDefaultRow()
        {
            // With no rows, the batch-level error is shown in the detail box instead, or nothing
            // if it is null.
            if (_grid.Rows.Count == 0)
            {
                _detail.Text = _result.BatchError ?? "";
                return;
            }
            // Stays 0, the first row, when no row failed; otherwise the loop stops at the first
            // failed row.
            int index = 0;
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                InstallerDownloadItem item = _grid.Rows[i].Tag as InstallerDownloadItem;
                if (item != null && item.Outcome == InstallerDownloadOutcome.Failed)
                {
                    index = i;
                    break;
                }
            }
            _grid.ClearSelection();
            _grid.Rows[index].Selected = true;
            // Also moves the current cell to this row's program cell, so keyboard navigation
            // starts from the selected row.
            if (_grid.Columns.Count > 1) _grid.CurrentCell = _grid.Rows[index].Cells[1];
            // Called directly so the detail matches the chosen row even if no selection event
            // fired.
            ShowSelectedDetail();
        }

        private void ShowSelectedDetail()
        {
            // With no selection the previous detail text is kept.
            if (_grid.SelectedRows.Count == 0) return;
            _detail.Text = BuildDetailText(_grid.SelectedRows[0].Tag as InstallerDownloadItem);
            // Puts the caret at the start so the box shows the top of the detail, not the end.
            _detail.SelectionStart = 0;
            _detail.SelectionLength = 0;
        }

        private Button CreateButton(string text, string name, int width)
        {
            // AutoSize is off, so each button keeps the width passed in and the same height.
            return new FlatButton { Name = name, Text = text, Width = width, Height = Theme.S(36), Margin = Theme.P(8, 0, 0, 0), AutoSize = false };
        }

        // 실패 내용을 클립보드로 복사하고 결과를 아래 안내 줄에 적는다
        private void CopyErrors()
        {
            try
            {
                // The failure text comes from the result, not from the grid, so sorting or
                // selection does not change what is copied.
                Clipboard.SetText(_result.BuildFailureText());
                _footerNote.Text = "오류 내용을 클립보드에 복사했습니다.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                _footerNote.Text = "클립보드를 사용할 수 없어 복사하지 못했습니다.";
            }
            catch (ThreadStateException)
            {
                _footerNote.Text = "클립보드를 사용할 수 없어 복사하지 못했습니다.";
            }
        }
    }
}
