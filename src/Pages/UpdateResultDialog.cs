using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>
    /// 업데이트 일괄 처리 결과 창입니다.
    ///
    /// 배치 순서(사용자 체감 품질 1순위): 결과 요약(배너) → 카운트 카드 → 항목별 결과 표 → 상세 영역 → 하단 버튼.
    /// 스택트레이스/시그니처/PID는 첫 화면에 두지 않고 '오류 내용 복사' 클립보드 쪽에 넣습니다 —
    /// 설치 프로그램을 여러 개 만지는 실무자가 화면에서 바로 보면 혼란을 주고 민감 정보가 노출될 수 있기 때문입니다.
    ///
    /// 세로 구성: [배너(자동 높이)] / [카드 행(자동 높이)] / [표(비율 62%)] / [상세(비율 38%)] / [버튼 바(자동 높이)].
    /// 표·상세 영역이 정답 확인의 주인공이므로 세로 여유분은 표와 상세에만 배분합니다.
    /// 기본 창 크기는 DPI 배율에 맞춰진(96 DPI 기준 1060×700) 크기이고, 그보다 작은 화면에서는 Load에서 작업 영역에 맞춰 줄입니다.
    ///
    /// 항목별 결과 표는 비개발자가 '항목명/이전→현재 버전/결과'를 그대로 읽을 수 있는 단순 표입니다.
    /// '버전 미상 → 기존 버전 유지'(보류)는 성공처럼 보이지 않도록 경고색으로 구분합니다.
    /// </summary>
    public sealed class UpdateResultDialog : Form
    {
        private readonly UpdateBatchResult _batch;
        private readonly IUpdaterEngine _engine;
        private readonly Label _banner;
        private readonly Label _bannerNote; // 숨김 없음 문구(폭에 맞춰 다시 감싸서 표시 — 어떤 경우에도 배너와 겹치지 않습니다).
        private readonly Label[] _cardCounts; // 카운트 라벨(기본 창에서 사람이 확인할 때 쓰고, 테스트에서는 숫자를 검증합니다).
        private readonly Label[] _cardCaptions;
        private readonly DataGridView _grid;
        private readonly TextBox _detail; // 선택한 항목의 상세(잘림 없이 여러 줄, 복사하기 쉽도록 읽기 전용 여러 줄 입력칸)
        private readonly Button _copyErrors;
        private readonly Button _openLogs;
        private readonly Button _close;
        private readonly Label _footerNote; // 총 소요 시간/클립보드 복사 결과/로그 폴더 열기 결과를 한 줄로 보여 줍니다.

        // 결과 결론은 '색은 의미를 중복해서 전달해야 하므로' 배너·카드·상태칸에 같은 규칙으로 씁니다.
        private static Color SuccessColor { get { return Theme.Success; } }
        private static Color WarningColor { get { return Theme.Warning; } }
        private static Color ErrorColor { get { return Theme.Danger; } }
        private static Color InfoColor { get { return Theme.Info; } }

        // 실패 행 배경은 카드색에 위험색을 옅게 섞습니다.
        private static Color FailedRowBack { get { return Theme.Blend(Theme.Card, Theme.Danger, Theme.IsDark ? 14 : 8); } }

        public UpdateResultDialog(UpdateBatchResult batch, IUpdaterEngine engine)
        {
            // Both arrays always have six slots, even when only five cards are built. The last
            // slot then stays null, and CardCountValues reads that null to tell the layouts apart.
            _cardCounts = new Label[6];
            _cardCaptions = new Label[6];
            if (batch == null) throw new ArgumentNullException("batch");
            _batch = batch;
            _engine = engine;

            Text = "업데이트 결과";
            Name = "UpdateResultDialog";
            // DPI 배율은 Theme.S/Theme.P로 코드가 직접 맞춥니다.
            AutoScaleMode = AutoScaleMode.None;
            Theme.ApplyWindowChrome(this);
            UiKit.FollowActivationForToolTips(this);
            Font = Theme.BodyFont;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = new Size(Theme.S(1060), Theme.S(700));
            MinimumSize = new Size(Theme.S(880), Theme.S(600));
            // The DPI-scaled default size is shrunk on Load when it exceeds the screen's working
            // area.
            Load += delegate { InstallerDownloadResultDialog.FitToWorkingArea(this); };

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 5;
            root.Padding = Theme.P(22, 16, 22, 16);
            root.BackColor = Theme.Background;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The two percent rows split whatever height the auto-sized rows leave. For example,
            // 400 pixels give the grid 248 and the detail area 152.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // 결과 배너(한눈에 결론 + 숨김 없음 안내). 안내 문구는 패널 크기가 바뀔 때마다 다시 감싸서
            // 창 폭을 줄여도 배너와 겹치지 않게 합니다.
            Panel bannerPanel = new Panel();
            bannerPanel.Dock = DockStyle.Top;
            bannerPanel.AutoSize = true;
            bannerPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bannerPanel.Padding = new Padding(0, 0, 0, 8);
            _banner = new Label();
            _banner.Name = "ResultBanner";
            _banner.Dock = DockStyle.Top;
            _banner.AutoSize = true;
            _banner.Font = Theme.Font(16F, FontStyle.Bold);
            _banner.ForeColor = BannerColor(batch.State);
            _banner.Text = batch.Title + (batch.Force ? "  ·  강제 업데이트" : "");
            _bannerNote = new Label();
            _bannerNote.Name = "ResultBannerNote";
            _bannerNote.Dock = DockStyle.Top;
            _bannerNote.AutoSize = true;
            _bannerNote.Font = Theme.MetaFont;
            _bannerNote.ForeColor = Theme.Muted;
            _bannerNote.Padding = new Padding(0, 4, 0, 0);
            _bannerNote.Text = BuildBannerNote(batch);
            bannerPanel.Controls.Add(_bannerNote);
            bannerPanel.Controls.Add(_banner); // Top 도킹은 나중에 추가한 컨트롤이 먼저 위를 차지합니다 → 배너가 위, 숨김 없음 문구가 아래.
            bannerPanel.Resize += delegate { InstallerDownloadResultDialog.WrapBannerNote(this, root, bannerPanel, _bannerNote); };
            root.Controls.Add(bannerPanel, 0, 0);

            // 카운트 카드 — 보류(기존 버전 유지)가 있으면 5칸이 아니라 6칸(2025.0701.02: '보류'도 눈으로 셀 수 있어야 함). 5칸까지는 종전 배치 그대로.
            int cardCount = batch.HeldCount > 0 ? 6 : 5;
            TableLayoutPanel cards = new TableLayoutPanel();
            cards.Dock = DockStyle.Top;
            cards.AutoSize = true;
            cards.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            cards.ColumnCount = cardCount;
            cards.RowCount = 1;
            cards.Margin = Theme.P(0, 0, 0, 12);
            // Cards share the width evenly: 20% each with five cards, about 16.7% with six.
            for (int c = 0; c < cardCount; c++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / cardCount));
            // These four arrays are indexed together and must keep the same order as
            // CardCountValues. Held is last, so the five-card layout only drops the final entry.
            string[] captions = { "총", "새 설치", "업데이트", "최신 유지", "실패", "보류" };
            int[] counts = { batch.Total, batch.NewInstallCount, batch.UpdatedCount, batch.UpToDateCount, batch.FailedCount, batch.HeldCount };
            // The failed card turns red only when something failed; with zero failures it stays
            // muted.
            Color[] accents = { Theme.Text, SuccessColor, SuccessColor, InfoColor, batch.FailedCount > 0 ? ErrorColor : Theme.Muted, WarningColor };
            string[] names = { "CardTotal", "CardNew", "CardUpdated", "CardUpToDate", "CardFailed", "CardHeld" };
            for (int i = 0; i < cardCount; i++)
            {
                Surface card = new Surface();
                card.Dock = DockStyle.Fill;
                card.AutoSize = true;
                card.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                card.BackColor = Theme.Card;
                card.Padding = Theme.P(16, 10, 16, 10);
                // Each card has 6 on its inner sides and 0 on the outer edges, so neighbours are
                // 12 apart and the row lines up with the grid.
                card.Margin = new Padding(i == 0 ? 0 : Theme.S(6), 0, i == cardCount - 1 ? 0 : Theme.S(6), 0);
                // Six cards get a smaller minimum width (100 instead of 120), so the row still
                // fits beside the form's minimum size.
                card.MinimumSize = new Size(Theme.S(cardCount > 5 ? 100 : 120), 0);
                card.AccentStrip = accents[i];
                _cardCounts[i] = new Label();
                _cardCounts[i].Name = names[i];
                _cardCounts[i].Dock = DockStyle.Top;
                _cardCounts[i].AutoSize = true;
                _cardCounts[i].Font = Theme.Font(24F, FontStyle.Bold);
                _cardCounts[i].ForeColor = accents[i];
                _cardCounts[i].Text = counts[i].ToString();
                _cardCaptions[i] = new Label();
                _cardCaptions[i].Name = names[i] + "Caption";
                _cardCaptions[i].Dock = DockStyle.Top;
                _cardCaptions[i].AutoSize = true;
                _cardCaptions[i].Font = Theme.MetaFont;
                _cardCaptions[i].ForeColor = Theme.Muted;
                _cardCaptions[i].Text = captions[i];
                card.Controls.Add(_cardCaptions[i]); // Top 도킹 — 나중에 추가한 숫자가 위, 캡션이 아래.
                card.Controls.Add(_cardCounts[i]);
                cards.Controls.Add(card, i, 0);
            }
            root.Controls.Add(cards, 0, 1);

            // 항목별 결과 표(비개발자도 읽는 단순 표). 읽기 전용, 선택은 한 줄, 열 머리글 클릭으로 정렬됩니다.
            // Theme.StyleGrid가 적용되므로 행 높이·머리글 높이·글꼴은 표준 그리드와 함께 움직입니다.
            _grid = new DataGridView();
            _grid.Name = "ResultGrid";
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.BackgroundColor = Theme.Card;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.EnableHeadersVisualStyles = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.Margin = new Padding(0, 0, 0, 8);
            Theme.StyleGrid(_grid);
            AddColumn("Result", "결과", Theme.S(104), DataGridViewAutoSizeColumnMode.None, 0);
            AddColumn("Program", "프로그램", Theme.S(220), DataGridViewAutoSizeColumnMode.Fill, 34);
            AddColumn("Previous", "이전 버전", Theme.S(120), DataGridViewAutoSizeColumnMode.None, 0);
            AddColumn("Current", "현재/새 버전", Theme.S(140), DataGridViewAutoSizeColumnMode.None, 0);
            AddColumn("Detail", "상세", Theme.S(260), DataGridViewAutoSizeColumnMode.Fill, 66);
            foreach (UpdateItemResult item in batch.Items)
            {
                // The values must follow the order in which the columns were added above: result,
                // program, previous, current, detail. An empty version is shown as "-".
                int rowIndex = _grid.Rows.Add(
                    item.CategoryText,
                    item.Name,
                    string.IsNullOrEmpty(item.PreviousVersion) ? "-" : item.PreviousVersion,
                    string.IsNullOrEmpty(item.ResultVersion) ? "-" : item.ResultVersion,
                    GridDetail(item));
                DataGridViewRow row = _grid.Rows[rowIndex];
                // The item travels with its row through sorting. Category checks and detail text
                // read it from here, not from cell text.
                row.Tag = item;
                StyleRow(row, item.Category);
            }
            // ClearSelection in SelectDefaultRow also raises this event with no row selected.
            // ShowSelectedDetail then returns early and keeps the current text.
            _grid.SelectionChanged += delegate { ShowSelectedDetail(); };
            root.Controls.Add(_grid, 0, 2);

            // 선택 항목의 상세 — 1줄 요약만으로는 비개발자가 '왜 실패했는지'를 알 수 없어서 상세 칸을 둡니다(잘림 없이 전부 줄바꿈 표시).
            Panel detailPanel = new Panel();
            detailPanel.Dock = DockStyle.Fill;
            detailPanel.Margin = new Padding(0);
            Label detailTitle = new Label();
            detailTitle.Dock = DockStyle.Top;
            detailTitle.AutoSize = true;
            detailTitle.Font = Theme.CaptionFont;
            detailTitle.ForeColor = Theme.Text;
            detailTitle.Text = "상세 내용";
            detailTitle.Padding = Theme.P(0, 0, 0, 6);
            _detail = new TextBox();
            _detail.Name = "ResultDetail";
            _detail.Dock = DockStyle.Fill;
            _detail.Multiline = true;
            _detail.ReadOnly = true;
            _detail.ScrollBars = ScrollBars.Vertical;
            _detail.BackColor = Theme.Card;
            _detail.ForeColor = Theme.Text;
            _detail.BorderStyle = BorderStyle.FixedSingle;
            _detail.Font = Theme.MetaFont;
            // Fill is docked after Top controls. Adding the text box first lets the title, added
            // later, take the top and leaves the text box the rest.
            detailPanel.Controls.Add(_detail);
            detailPanel.Controls.Add(detailTitle);
            root.Controls.Add(detailPanel, 0, 3);

            // 하단 버튼 영역: 요약(소요 시간·복사/열기 결과) | 오류 내용 복사 · 로그 폴더 · 닫기. 요약 칸은 남는 폭만 쓰므로 버튼이 겹치지 않습니다.
            TableLayoutPanel footer = new TableLayoutPanel();
            footer.Dock = DockStyle.Top;
            footer.AutoSize = true;
            footer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            footer.ColumnCount = 2;
            footer.RowCount = 1;
            footer.Margin = Theme.P(0, 12, 0, 0);
            // The note column takes only what the auto-sized button column leaves.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _footerNote = new Label();
            _footerNote.Name = "ResultFooterNote";
            _footerNote.Dock = DockStyle.Fill;
            // Without AutoSize, a long copy or open result cannot widen the footer, and the button
            // column keeps its width.
            _footerNote.AutoSize = false;
            _footerNote.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _footerNote.ForeColor = Theme.Muted;
            // With no elapsed text, the footer starts blank.
            _footerNote.Text = string.IsNullOrEmpty(batch.ElapsedText) ? "" : "총 소요 시간 " + batch.ElapsedText;
            footer.Controls.Add(_footerNote, 0, 0);
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttons.FlowDirection = FlowDirection.LeftToRight;
            buttons.WrapContents = false;
            buttons.Margin = new Padding(0);
            _copyErrors = CreateButton("오류 내용 복사", "ResultCopyErrors", Theme.S(150));
            // Copying is also allowed for a batch whose state is Failed even when no single item
            // failed, such as a batch-level fatal error.
            _copyErrors.Enabled = batch.HasFailures || batch.State == UpdateTerminalState.Failed;
            _copyErrors.Click += delegate { CopyErrors(); };
            _openLogs = CreateButton("로그 폴더 열기", "ResultOpenLogs", Theme.S(150));
            _openLogs.Enabled = _engine != null; // 엔진이 없으면(테스트용 껍데기) 누르지 않게 막습니다.
            _openLogs.Click += async delegate { await OpenLogFolderAsync(); };
            _close = CreateButton("닫기", "ResultClose", Theme.S(100));
            // DialogResult closes the modal dialog. With AcceptButton and CancelButton both set to
            // this button, Enter and Esc close it too.
            _close.DialogResult = DialogResult.OK;
            buttons.Controls.Add(_copyErrors);
            buttons.Controls.Add(_openLogs);
            buttons.Controls.Add(_close);
            footer.Controls.Add(buttons, 1, 0);
            root.Controls.Add(footer, 0, 4);

            Controls.Add(root);
            Theme.ApplyControlTree(this);
            AcceptButton = _close;
            CancelButton = _close;
            // The default row is chosen on Shown, after the grid is displayed, so this choice
            // replaces whatever row the grid selected on its own.
            Shown += delegate
            {
                SelectDefaultRow();
            };
        }

        /// <summary>표의 행 수 — 배정·갱신한 항목 수와 붙는지 확인하는 테스트용 진입점입니다.</summary>
        public int GridRowCount { get { return _grid.Rows.Count; } }

        /// <summary>카드가 보여 주는 숫자들(총/새 설치/업데이트/최신 유지/실패/보류 순) — 보류가 없는 결과에서는 5칸이고, 읽지 못한 칸은 -1입니다.</summary>
        public int[] CardCountValues
        {
            get
            {
                // Slot 5 is filled only when the six-card layout was built, so a null there means
                // the five-card layout. This relies on the arrays always being sized 6.
                int cardCount = _cardCounts[5] != null ? 6 : 5;
                int[] result = new int[cardCount];
                for (int i = 0; i < cardCount; i++)
                {
                    int value;
                    // A card whose text is not a whole number reports -1.
                    result[i] = int.TryParse(_cardCounts[i].Text, out value) ? value : -1;
                }
                return result;
            }
        }

        /// <summary>결과 배너 문구(비정상/강제/보류/실패 구분이 한 줄로 드러나는지 검증용)입니다.</summary>
        public string BannerText { get { return _banner.Text; } }

        /// <summary>오류 내용을 클립보드에 복사하기 버튼이 활성인지(실패가 있을 때만 쓸 수 있습니다)입니다. 테스트 진입점입니다.</summary>
        public bool CopyErrorsEnabled { get { return _copyErrors.Enabled; } }

        /// <summary>해당 구분의 행 수를 셉니다 — 새 설치·업데이트·최신 유지·실패가 원하는 만큼 보이는지 테스트하는 진입점입니다(2025.0623.01).</summary>
        public int GridRowsWithCategory(UpdateItemCategory category)
        {
            int count = 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                UpdateItemResult item = row.Tag as UpdateItemResult;
                if (item != null && item.Category == category) count++;
            }
            return count;
        }

        /// <summary>해당 행의 상세 문구(결과 머리글 + 상세)를 돌려줍니다 — '버전 미상 → 기존 버전 유지'의 이유가 설치된 버전과 찾은 버전을 함께 보여 주는지 테스트하는 진입점입니다(2025.0623.01).</summary>
        public string DetailTextForRow(int rowIndex)
        {
            // An out-of-range index gives an empty string rather than an exception.
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return "";
            return BuildDetailText(_grid.Rows[rowIndex].Tag as UpdateItemResult);
        }

        /// <summary>표에 그대로 보이는 상세 칸을 돌려줍니다 — 테스트 진입점입니다(2025.0701.02).</summary>
        public string GridDetailForRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return "";
            // Convert.ToString turns a null cell value into an empty string.
            return Convert.ToString(_grid.Rows[rowIndex].Cells["Detail"].Value);
        }

        private static Color BannerColor(UpdateTerminalState state)
        {
            switch (state)
            {
                case UpdateTerminalState.Completed: return SuccessColor;
                case UpdateTerminalState.CompletedWithErrors: return WarningColor;
                case UpdateTerminalState.Cancelled: return InfoColor;
                // Failed and any state not listed above get the error color.
                default: return ErrorColor;
            }
        }

        /// <summary>
        /// 결과 배너 아래의 짧은 안내. 숨김 없음 원칙을 시각적으로 보여 줍니다 —
        /// 2025.0623.01: "보류는 업데이트 완료가 아니라 확인 필요입니다." 보류를 별도 문장으로 표시합니다.
        /// </summary>
        private static string BuildBannerNote(UpdateBatchResult batch)
        {
            List<string> parts = new List<string>();
            // Exactly one status sentence is chosen, checked in this order. The held sentence
            // below is appended after it, so a CompletedWithErrors batch with 2 held items shows
            // two sentences joined by a space.
            if (batch.State == UpdateTerminalState.Cancelled)
                parts.Add("사용자가 작업을 취소했습니다. 처리된 " + batch.ProcessedCount + "개의 결과만 표시하며, 실행되지 않은 " + batch.NotRunCount + "개는 '미실행'으로 표시합니다.");
            else if (batch.RecoveryRequired)
                parts.Add("중단된 업데이트 복구가 필요합니다. 새 작업을 시작하지 말고 복구 상태를 확인하세요.");
            else if (batch.TerminationUncertain)
                parts.Add("외부 도구 종료 여부를 확인할 수 없습니다. 관련 프로세스와 설치 폴더 상태를 확인하세요.");
            else if (!string.IsNullOrWhiteSpace(batch.FatalError))
                parts.Add("치명적 오류: " + batch.FatalError);
            else if (batch.State == UpdateTerminalState.Failed && !string.IsNullOrWhiteSpace(batch.Message))
                parts.Add(batch.Message);
            else if (batch.State == UpdateTerminalState.CompletedWithErrors)
                parts.Add("일부 프로그램에서 오류가 발생했습니다. 실패한 항목을 선택하면 전체 오류 내용을 볼 수 있습니다.");
            else
                parts.Add("선택한 프로그램의 업데이트 작업이 끝났습니다.");
            if (batch.HeldCount > 0)
                parts.Add("버전을 비교할 수 없어 보류한 프로그램 " + batch.HeldCount + "개는 설치하지 않았습니다(기존 설치와 버전 기록 그대로). 그 항목을 고르면 두 버전과 이유를 볼 수 있습니다.");
            return string.Join(" ", parts.ToArray());
        }

        private void AddColumn(string name, string header, int width, DataGridViewAutoSizeColumnMode mode, float fillWeight)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.Width = width;
            column.MinimumWidth = 70;
            // Automatic sorting reorders rows. Every lookup goes through row.Tag, so a row index
            // in the test entry points refers to the current display order.
            column.SortMode = DataGridViewColumnSortMode.Automatic;
            column.AutoSizeMode = mode;
            // The fixed width does not apply to fill columns. Program and Detail split the
            // leftover width 34:66, so 500 spare pixels give about 170 and 330.
            if (mode == DataGridViewAutoSizeColumnMode.Fill) column.FillWeight = fillWeight;
            _grid.Columns.Add(column);
        }

        private void StyleRow(DataGridViewRow row, UpdateItemCategory category)
        {
            // Index 0 depends on the Result column being added first.
            DataGridViewCell resultCell = row.Cells[0]; // 결과 열(첫 열)
            resultCell.Style.Font = Theme.BadgeFont;
            switch (category)
            {
                case UpdateItemCategory.NewInstall:
                case UpdateItemCategory.Updated:
                    resultCell.Style.ForeColor = SuccessColor;
                    break;
                case UpdateItemCategory.UpToDate:
                    resultCell.Style.ForeColor = InfoColor;
                    break;
                case UpdateItemCategory.Held:
                    resultCell.Style.ForeColor = WarningColor;
                    break;
                case UpdateItemCategory.Failed:
                    // The whole failed row is tinted, including its selection colors, so a
                    // selected failed row still reads as red. The selection mix (26/18) is
                    // stronger than the resting mix (14/8).
                    row.DefaultCellStyle.BackColor = FailedRowBack;
                    row.DefaultCellStyle.ForeColor = ErrorColor;
                    row.DefaultCellStyle.SelectionBackColor = Theme.Blend(Theme.Card, Theme.Danger, Theme.IsDark ? 26 : 18);
                    row.DefaultCellStyle.SelectionForeColor = ErrorColor;
                    break;
                default:
                    row.DefaultCellStyle.ForeColor = Theme.Muted;
                    resultCell.Style.ForeColor = Theme.Muted;
                    break;
            }
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Either CR or LF ends the first line, so "a\r\nb" and "a\nb" both give "a".
            int index = text.IndexOfAny(new char[] { '\r', '\n' });
            return index < 0 ? text : text.Substring(0, index);
        }

        /// <summary>
        /// 결과 행의 상세 칸 — 새 설치·업데이트·최신 유지는 목록용 상세(없으면 상세의 모든 줄을 한 줄로 이음)를 보여 주고,
        /// 그 밖의 결과는 상세의 첫 줄만 보여 줍니다(전체는 상세 영역)(2025.0701.02).
        /// </summary>
        private static string GridDetail(UpdateItemResult item)
        {
            string detail = item.Detail ?? "";
            // Categories other than new install, update and up-to-date get only the first line;
            // the full text appears in the detail box.
            if (item.Category != UpdateItemCategory.NewInstall && item.Category != UpdateItemCategory.Updated
                && item.Category != UpdateItemCategory.UpToDate)
                return FirstLine(detail);
            if (!string.IsNullOrEmpty(item.ListDetail)) return item.ListDetail;
            List<string> parts = new List<string>();
            // RemoveEmptyEntries drops the empty piece between CR and LF, and the trim check drops
            // whitespace-only lines. For example, "Updated\r\n  from 1.2\r\n" becomes "Updated ·
            // from 1.2".
            foreach (string rawLine in detail.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (rawLine.Trim().Length > 0) parts.Add(rawLine.Trim());
            }
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// 상세 영역에 들어갈 줄들을 만듭니다(프로그램, 결과, 이전 버전과 새 버전, 상세/오류, 해결 방법).
        /// 스택트레이스/시그니처/PID는 넣지 않습니다(머리말 주석 참고).
        /// </summary>
        private static string BuildDetailText(UpdateItemResult item)
        {
            if (item == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("프로그램: " + item.Name);
            sb.AppendLine("결과: " + item.CategoryText);
            // The version line appears only when at least one side is known. The missing side
            // shows "-".
            if (!string.IsNullOrEmpty(item.PreviousVersion) || !string.IsNullOrEmpty(item.ResultVersion))
                sb.AppendLine("버전: " + (string.IsNullOrEmpty(item.PreviousVersion) ? "-" : item.PreviousVersion) + " → " + (string.IsNullOrEmpty(item.ResultVersion) ? "-" : item.ResultVersion));
            if (!string.IsNullOrWhiteSpace(item.Detail))
            {
                sb.AppendLine();
                sb.AppendLine(item.Category == UpdateItemCategory.Failed ? "오류 내용:" : "상세:");
                sb.AppendLine(item.Detail);
            }
            if (!string.IsNullOrWhiteSpace(item.Hint))
            {
                sb.AppendLine();
                sb.AppendLine("해결 방법: " + item.Hint);
            }
            // TrimEnd drops the newline left by the last AppendLine. The replace below first
            // collapses CRLF to LF, so existing pairs don't turn into CR CR LF. For example,
            // "a\r\nb\nc" becomes "a\r\nb\r\nc".
            string text = sb.ToString().TrimEnd();
            return text.Replace("\r\n", "\n").Replace("\n", "\r\n"); // 줄바꿈을 CRLF로 통일(여러 줄 입력칸에서 줄이 붙어 보이지 않도록)
        }

        /// <summary>
        /// 창이 열리면 문제 항목(실패 — 없으면 '버전 미상'으로 보류한 항목 — 없으면 첫 행)을 미리 고릅니다.
        /// 행이 없으면 실패한 일괄 작업의 오류 문구를 상세 칸에 보여 줍니다.
        /// </summary>
        private void SelectDefaultRow()
        {
            // With no rows, the detail box falls back to the batch's fatal error, or to its
            // message when that is blank. It does this only for a Failed batch; otherwise the box
            // is left empty.
            if (_grid.Rows.Count == 0)
            {
                _detail.Text = _batch.State == UpdateTerminalState.Failed
                    ? (string.IsNullOrWhiteSpace(_batch.FatalError) ? _batch.Message : _batch.FatalError)
                    : "";
                return;
            }
            int index = 0;
            for (int i = 0; i < _grid.Rows.Count; i++)
            {
                UpdateItemResult item = _grid.Rows[i].Tag as UpdateItemResult;
                if (item != null && item.Category == UpdateItemCategory.Failed) { index = i; break; }
            }
            // An index of 0 is ambiguous: either a failed item sits in row 0 or no failure was
            // found. Checking that row 0 is not Failed separates the two, so the search for a held
            // item runs only when there is no failure at all.
            if (index == 0 && _grid.Rows[0].Tag is UpdateItemResult && ((UpdateItemResult)_grid.Rows[0].Tag).Category != UpdateItemCategory.Failed)
            {
                for (int i = 0; i < _grid.Rows.Count; i++)
                {
                    UpdateItemResult item = _grid.Rows[i].Tag as UpdateItemResult;
                    if (item != null && item.Category == UpdateItemCategory.Held) { index = i; break; }
                }
            }
            _grid.ClearSelection();
            _grid.Rows[index].Selected = true;
            if (_grid.Columns.Count > 1) _grid.CurrentCell = _grid.Rows[index].Cells[1];
            ShowSelectedDetail();
        }

        private void ShowSelectedDetail()
        {
            // If nothing is selected (during ClearSelection or a sort), the previous detail text
            // stays as it is rather than being blanked.
            if (_grid.SelectedRows.Count == 0) return;
            UpdateItemResult item = _grid.SelectedRows[0].Tag as UpdateItemResult;
            _detail.Text = BuildDetailText(item);
            // 상세 칸은 항상 맨 위부터 읽히도록 선택 위치를 처음으로 되돌립니다.
            _detail.SelectionStart = 0;
            _detail.SelectionLength = 0;
        }

        private Button CreateButton(string text, string name, int width)
        {
            FlatButton button = new FlatButton();
            button.Name = name;
            button.Text = text;
            button.Width = width;
            button.Height = Theme.S(36);
            button.Margin = Theme.P(8, 0, 0, 0);
            button.AutoSize = false;
            return button;
        }

        /// <summary>오류 내용을 클립보드에 복사합니다(실패가 없으면 비활성이라 누르지 않음). 결과는 footer에 한 줄로 알립니다.</summary>
        private void CopyErrors()
        {
            try
            {
                Clipboard.SetText(_batch.BuildFailureText());
                _footerNote.Text = "오류 내용을 클립보드에 복사했습니다.";
            }
            catch (ExternalException) { _footerNote.Text = "클립보드를 사용할 수 없어 복사하지 못했습니다."; }
            catch (System.Threading.ThreadStateException) { _footerNote.Text = "클립보드를 사용할 수 없어 복사하지 못했습니다."; }
        }

        /// <summary>
        /// 로그 폴더 열기. 버튼 재활성화는 finally로 보장합니다.
        /// 오류는 삼키지 않고 눈에 보이도록 footer에 무슨 일이 있었는지 적습니다.
        /// </summary>
        private async Task OpenLogFolderAsync()
        {
            if (_engine == null || !_openLogs.Enabled) return;
            // The button stays disabled for the whole await, so a second click can't start another
            // open. The Enabled check above also refuses a call made while one is still running.
            _openLogs.Enabled = false;
            try
            {
                _footerNote.Text = await LogFolderOpener.OpenAsync(_engine);
            }
            catch (Exception ex)
            {
                // The handler is an async delegate, so an escaping exception would not return to
                // the caller. Instead, the message is shown in the footer.
                _footerNote.Text = "로그 폴더 열기 오류: " + ex.Message;
            }
            finally
            {
                // The await can finish after the dialog was closed. Re-enabling a disposed button
                // is skipped.
                if (!IsDisposed)
                {
                    _openLogs.Enabled = true;
                }
            }
        }
    }
}
