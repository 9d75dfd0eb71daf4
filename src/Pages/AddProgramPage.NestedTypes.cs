/*
 * Holds the nested types and small event handlers behind the add-program page. SourceOptions lists
 * every choice the page offers: one unified-search entry, one entry per provider, and the
 * link-only and import entries. Search state moves through SearchRun, which owns the cancellation
 * source and a partial ScopeResults. ScopeResults gathers SearchCandidate rows, notes and one
 * ProviderStatus per provider. BlockedSearchGuide is the self-laid-out card shown when a provider
 * refuses lookup. SearchCandidate works out its own display text from its Kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;
using PortableManager.App.Controls;

namespace PortableManager.App.Pages {
    public sealed partial class AddProgramPage : UserControl, INavigationPage {
        #region ── Provider option list (single source of truth) ──
        /// <summary>
        /// Three purpose names. OnEditorPurposeChanged sets the purpose switch to index 0, 1 or 2,
        /// so the switch has the same number of positions.
        /// </summary>
        static readonly string[] PurposeStackNames = new string[] { "프로그램 관리", "버전 확인 전용", "설치판 다운로드" };
        // Top-level providers for the unified "통합 검색" tab.
        internal static readonly string[] SearchProviders = new[] { "GitHub", "WinGet", "Scoop", "PortableApps", "SourceForge", "FileHorse", "Chocolatey" };

        /// <summary>
        /// The unified-search, link-only and import entries are marked by the IsSearch, IsLink and
        /// IsImport flags rather than by Value, and they carry an empty Guide. Each provider entry
        /// carries a step-by-step Guide text.
        /// </summary>
        static readonly SourceOption[] SourceOptions = new[] {
            new SourceOption { Value = "", IsSearch = true, Title = "통합 검색 (권장)", Description = "여러 출처를 한 번에 검색", Guide = "" },
            new SourceOption { Value = "Website", Title = "Website", Description = "웹페이지의 다운로드 링크 분석",
                Guide = "'설정 만들기'를 누르면 'Website 설정 도우미'가 바로 열립니다. 공식 페이지 주소를 넣고 받을 파일과 버전(버전 확인 전용은 버전만)을 확인하면, 시험을 통과한 설정이 그대로 들어가므로 'Website 세부 설정'은 보통 펼치지 않아도 됩니다." },
            new SourceOption { Value = "GitHub", Title = "GitHub", Description = "GitHub Releases에서 다운로드",
                Guide = "설정을 만든 뒤 오른쪽 'GitHub 세부 설정'의 'GitHub 저장소'에 owner/repo를 입력하고, '파일 선택'의 'GitHub 최신 릴리스 파일에서 선택'으로 받을 파일을 고릅니다(버전 확인 전용은 파일을 고르지 않음)." },
            new SourceOption { Value = "WinGet", Title = "WinGet", Description = "WinGet 패키지 검색",
                Guide = "오른쪽 'WinGet 세부 설정'의 '프로그램 ID'에 WinGet 패키지 ID(예: 7zip.7zip)를 입력합니다. 아키텍처 · 설치 파일 형식은 자동이 기본입니다." },
            new SourceOption { Value = "Scoop", Title = "Scoop", Description = "Scoop 버킷에서 검색",
                Guide = "Scoop은 통합 검색으로 찾으면 Bucket · 저장소 · 패키지 이름이 자동으로 정해집니다. 직접 추가할 때는 오른쪽 'Scoop 정보'에서 [고급 설정 편집]을 눌러 Bucket(main/extras 등)과 'Scoop 패키지 이름 (manifest)'을 입력하고, 사용자 버킷이면 'Bucket 저장소'에 owner/repo를 지정합니다." },
            new SourceOption { Value = "PortableApps", Title = "PortableApps", Description = "PortableApps.com 패키지 검색",
                Guide = "프로그램 폴더 이름과 파일 이름 접두어를 입력합니다. 프로그램 관리 목록에서는 받은 .paf.exe를 실행하지 않고, Rare Ideas, LLC 서명을 확인한 뒤 7-Zip으로 풉니다(설정의 7-Zip 경로 필요)." },
            new SourceOption { Value = "SourceForge", Title = "SourceForge", Description = "SourceForge 프로젝트 파일 검색",
                Guide = "프로젝트 주소 또는 ID, 필요하면 하위 경로와 다운로드 파일 규칙을 입력합니다." },
            new SourceOption { Value = "FileHorse", Title = "FileHorse", Description = "FileHorse에서 공식 다운로드 링크 찾기",
                Guide = "FileHorse에서 프로그램·최신 버전을 확인하고, 실제 파일은 제작사 공식 사이트에서 받습니다. 설정을 만든 뒤 오른쪽 'FileHorse 세부 설정'에 FileHorse 페이지 주소를 넣고 '페이지 주소로 자동 설정'을 누르면 버전 규칙 · 공식 다운로드 페이지 · 링크 규칙 · 허용 호스트가 채워집니다. 모두 직접 입력할 수도 있습니다." },
            new SourceOption { Value = "Chocolatey", Title = "Chocolatey", Description = "Chocolatey 패키지에서 파일 추출",
                Guide = "프로그램 ID(예: putty.portable)와 패키지 내부 파일 경로를 입력합니다. Chocolatey 설치 스크립트는 실행하지 않습니다." },
            new SourceOption { Value = "LinkOnly", IsLink = true, Title = "링크만 등록", Description = "열어 볼 링크만 등록", Guide = "" },
            new SourceOption { Value = "ShareImport", IsImport = true, Title = "프로그램 설정 불러오기", Description = "공유받은 설정 데이터로 등록", Guide = "" },
        };
        #endregion

        private void OnWebsiteHelperClick(object sender, EventArgs e) { OpenWebsiteHelper(); }

        /// <summary>
        /// The switch-change handler runs before SyncPurposeStack, so the stack sync sees whatever
        /// state that handler has just set.
        /// </summary>
        private void OnPurposeSwitchSelected(object sender, EventArgs e) { OnPurposeSwitchChanged(); SyncPurposeStack(); }
        // Push the editor's Purpose to the switch.
        private void OnEditorPurposeChanged(object sender, EventArgs e) { string v = _editor.Purpose; _purpose = v; _purposeSwitch.SelectedIndex = v == "VersionOnly" ? 1 : (v == "Installer" ? 2 : 0); }
        #region ── Layout ──
        /// <summary>
        /// Panes are laid out first, so the toast is placed against the new pane bounds.
        /// </summary>
        void OnPageResize(object sender, EventArgs e) { LayoutPanes(); PlaceOperationToast(); }
        private void OnToastAnchorMoved(object sender, EventArgs e) { PlaceOperationToast(); }
        // When hidden outside a busy phase, reset the status pill.
        void OnPageVisibleChanged(object sender, EventArgs e) { if (!this.Visible && _opStatus.Phase != OperationPhase.Busy) _opStatus.Reset(); }
        /// <summary>
        /// BeginInvoke needs a window handle, hence the IsHandleCreated check. The refresh is
        /// deferred until the reparenting message finishes, and the lambda checks again because by
        /// then the page may be disposed or hidden.
        /// </summary>
        void OnPageParentChanged(object sender, EventArgs e) {
            if (this.Visible && this.IsHandleCreated)
                this.BeginInvoke(new MethodInvoker(() => { if (!this.IsDisposed && this.Visible) RefreshPage(); }));
        }
        #endregion

        #region ── Search state ──
        /// <summary>
        /// State for one search run. It has its own CancellationTokenSource, so one run can be
        /// cancelled without touching another, and Partial can hold results gathered before the run
        /// ends.
        /// </summary>
        class SearchRun {
            public int Id;
            public string Query = "";
            public CancellationTokenSource Cancel;
            public int Operation;
            public bool PickedRow;
            public bool ShownRows;
            public bool Unified;
            public ScopeResults Partial;
        }
        /// <summary>
        /// Result of a search over one scope. Rows, Notes and Providers start as empty lists, never
        /// null, so callers can add to them without checks.
        /// </summary>
        class ScopeResults {
            public bool Blocked;
            public string Query = "";
            public string Status = "";
            public List<SearchCandidate> Rows = new List<SearchCandidate>();
            public List<string> Notes = new List<string>();
            // One record per provider that was attempted.
            public List<ProviderStatus> Providers = new List<ProviderStatus>();
        }
        // Per-provider outcome of one search.
        class ProviderStatus {
            public string Provider = "";
            /// <summary>
            /// Defaults to true, so a provider counts as successful unless its outcome is
            /// explicitly marked otherwise.
            /// </summary>
            public bool Ok = true;
            public int Count;
            public bool Refused;
            public string Note = "";
        }
        /// <summary>
        /// At most one of the three flags is set on any entry in SourceOptions; provider entries
        /// have none set.
        /// </summary>
        class SourceOption { public string Value, Title, Description, Guide; public bool IsSearch, IsImport, IsLink; }
        // One aggregate per provider while the unified results render.
        class ResultGroup {
            public int Order;
            public string Provider = "";
            public readonly List<SearchCandidate> Rows = new List<SearchCandidate>();
            /// <summary>
            /// Starts at int.MaxValue, so any real value from a row compares lower than the initial
            /// value.
            /// </summary>
            public int BestScore = int.MaxValue, BestMatch = int.MaxValue, BestConfidence = int.MaxValue;
            public int Rank = int.MaxValue;
        }
        // Owner-drawn card shown when a provider refuses automatic lookup: a title, an
        // explanation, four actions and a closing note.
        class BlockedSearchGuide : Panel {
            readonly ThemedLabel _title, _body, _note;
            public readonly FlatButton OpenSite, UseWebsite, SearchWinGet, OtherSource;
            int BoxTop { get; set; }
            int BoxHeight { get; set; }
            /// <summary>
            /// Read-only results of the last LayoutParts pass, exposed so other code can see which
            /// arrangement was chosen.
            /// </summary>
            internal bool TwoColumns { get; private set; }
            internal bool ActionsFirst { get; private set; }
            public BlockedSearchGuide() {
                // UserPaint with double buffering lets OnPaint draw the tinted box without
                // flicker. ResizeRedraw repaints the whole box when the width changes.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Card;
                _title = new ThemedLabel { Role = "strong", AutoSize = false, UseMnemonic = false, BackColor = Color.Transparent };
                _body = new ThemedLabel { Role = "body", AutoSize = false, UseMnemonic = false, BackColor = Color.Transparent };
                // Labels are transparent so the warning-tinted box painted in OnPaint shows
                // through behind the text.
                _note = new ThemedLabel { Role = "muted", AutoSize = false, UseMnemonic = false, BackColor = Color.Transparent, Text = AlternativeSourcesNote };
                OpenSite = new FlatButton("브라우저에서 열기", ButtonVariant.Secondary, Glyph.External); UseWebsite = new FlatButton("Website로 직접 등록", ButtonVariant.Secondary, Glyph.Edit);
                SearchWinGet = new FlatButton("WinGet에서 검색", ButtonVariant.Primary, Glyph.Search); OtherSource = new FlatButton("다른 출처 선택", ButtonVariant.Secondary, Glyph.ChevronLeft);
                Controls.AddRange(new Control[] { _title, _body, OpenSite, UseWebsite, SearchWinGet, OtherSource, _note });
                // Vertical scrolling keeps the note and every action reachable in a short host.
                AutoScroll = true; Theme.ApplyNativeTheme(this); Resize += (s, e) => LayoutParts();
            }
            // Flat summary: title + body + every action + note.
            public string SummaryText { get { return _title.Text + " | " + _body.Text.Replace("\r\n", " ") + " | " + OpenSite.Text + " | " + UseWebsite.Text + " | " + SearchWinGet.Text + " | " + OtherSource.Text + " | " + _note.Text; } }
            /// <summary>
            /// New text changes the label heights, so the card is laid out again and repainted each
            /// time a provider is shown.
            /// </summary>
            public void ShowFor(string provider) {
                _title.Text = provider + "가 자동 조회를 차단했습니다.";
                _body.Text = "브라우저에서 " + provider + "를 열어 수동 등록을 시도하거나, 다른 출처를 선택할 수 있습니다.";
                OpenSite.Text = "브라우저에서 " + provider + " 열기"; _title.ForeColor = CautionColor;
                LayoutParts(); Invalidate();
            }
            /// <summary>
            /// AutoScrollPosition.Y is zero or negative, so adding it makes the box scroll with the
            /// children. Math.Max(1, …) keeps the rectangle non-empty at tiny sizes.
            /// </summary>
            Rectangle Box { get { return new Rectangle(Theme.S(2), BoxTop + AutoScrollPosition.Y, Math.Max(1, ClientSize.Width - Theme.S(4)), Math.Max(1, BoxHeight)); } }

            /// <summary>
            /// Anti-aliasing is turned on only for the rounded fill and border, then set back to
            /// None.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e) {
                e.Graphics.Clear(Theme.Card); Rectangle b = Box;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(e.Graphics, Theme.Blend(Theme.Card, Theme.Warning, Theme.IsDark ? 9 : 7), b, Theme.Sf(8));
                Theme.DrawRound(e.Graphics, Theme.Blend(Theme.Card, Theme.Warning, Theme.IsDark ? 38 : 45), b, Theme.Sf(8), 1);
                e.Graphics.SmoothingMode = SmoothingMode.None;
            }
            #region Layout
            // Two columns when the widest button label fits half the width, one column otherwise.
            // When the natural height does not fit, the actions move above the body text.
            void LayoutParts() {
                // Returns early while the parts are not yet created or the width is zero. Example
                // with S as identity and a client width of 500: outer is 18, left is 20, and width
                // is 500-4-36 = 460, never below S(120).
                if (_title == null || OtherSource == null || ClientSize.Width <= 0) return; int outer = Theme.S(18), left = Theme.S(2) + outer; int width = Math.Max(Theme.S(120), ClientSize.Width - Theme.S(4) - outer * 2);
                var actions = new[] { OpenSite, UseWebsite, SearchWinGet, OtherSource }; int gap = Theme.S(8), textWidth = 0;
                foreach (FlatButton a in actions) textWidth = Math.Max(textWidth, a.MeasureWidth(a.Text, false));
                // With width 460 and gap 8, each column is (460-8)/2 = 226, so two columns are
                // used when the widest label is at most 226. That gives 2 button rows; a single
                // column gives 4.
                bool twoColumns = (width - gap) / 2 >= textWidth; TwoColumns = twoColumns; int column = twoColumns ? (width - gap) / 2 : width, rows = twoColumns ? 2 : actions.Length;
                int titleH = Measure(_title, width), bodyH = Measure(_body, width), noteH = Measure(_note, width);
                // Sum of the top padding, title, body, every button row with its gaps, the note
                // and the bottom padding, in the normal text-first order.
                int naturalH = Theme.S(12) + Theme.S(16) + titleH + Theme.S(8) + bodyH + Theme.S(16) + rows * Theme.S(36) + (rows - 1) * gap + Theme.S(16) + noteH + Theme.S(16);
                // When the natural height exceeds the client height, the buttons move above the
                // body. They also shrink from 36 to 32 and their gap narrows to S(6), which
                // reduces scrolling.
                bool actionsFirst = naturalH > ClientSize.Height; ActionsFirst = actionsFirst; BoxTop = Theme.S(actionsFirst ? 4 : 12); int buttonH = Theme.S(actionsFirst ? 32 : 36), stackGap = actionsFirst ? Theme.S(6) : gap;
                // Children are placed at the scrolled offset sy, so a layout pass while scrolled
                // keeps them aligned with the scrolled content.
                int sy = AutoScrollPosition.Y;
                int y = sy + BoxTop + Theme.S(actionsFirst ? 12 : 16); _title.SetBounds(left, y, width, titleH); y = _title.Bottom + Theme.S(8);
                if (actionsFirst) { y = PlaceButtons(actions, left, y, column, buttonH, twoColumns, stackGap) + Theme.S(12); _body.SetBounds(left, y, width, bodyH); y = _body.Bottom + Theme.S(8); }
                else { _body.SetBounds(left, y, width, bodyH); y = PlaceButtons(actions, left, _body.Bottom + Theme.S(16), column, buttonH, twoColumns, stackGap) + Theme.S(16); }
                // Subtracting sy turns the note's on-screen bottom back into a content-relative
                // height, so BoxHeight does not change with the scroll position.
                _note.SetBounds(left, y, width, noteH); BoxHeight = _note.Bottom - sy + Theme.S(16) - BoxTop;
                Size scroll = new Size(0, BoxTop + BoxHeight + Theme.S(4));
                // The scroll range is assigned only when it differs, since changing it can toggle
                // the scrollbar and resize the client area again.
                if (AutoScrollMinSize != scroll) AutoScrollMinSize = scroll;
                Invalidate();
            }
            #endregion

            /// <summary>
            /// Lays the buttons out in row order. With two columns, four buttons go to (col 0, y),
            /// (col 1, y), then (col 0, y+h+gap), (col 1, y+h+gap). The return value is the last
            /// row's bottom, without a trailing gap.
            /// </summary>
            private static int PlaceButtons(FlatButton[] buttons, int left, int y, int width, int height, bool twoColumns, int gap) {
                int bottom = y;
                for (int i = 0; i < buttons.Length; i++) {
                    int column = twoColumns ? i % 2 : 0; buttons[i].SetBounds(left + column * (width + gap), y, width, height); bottom = y + height;
                    if (!twoColumns || column == 1) y += height + gap;
                }
                return bottom;
            }

            /// <summary>
            /// Empty text is measured as a single space, so an empty label still reserves one line.
            /// NoPrefix matches UseMnemonic = false so an '&amp;' is measured as drawn, and S(2) is
            /// added as padding.
            /// </summary>
            static int Measure(Label label, int width) { return TextRenderer.MeasureText(string.IsNullOrEmpty(label.Text) ? " " : label.Text, label.Font, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + Theme.S(2); }
        }
        /// <summary>
        /// One row of search results. Kind chooses what the row shows: an expander row shows a
        /// collapse text or an expand text with HiddenCount, a NoResult row shows fixed text, and a
        /// candidate shows Name, prefixed with "└ " when VariantChild.
        /// </summary>
        class SearchCandidate { public string Provider { get; set; } public string Name { get; set; } public string Id { get; set; } public string Version { get; set; } public string MatchLabel { get; set; } public string SourceUrl { get; set; } public string Edition { get; set; } public bool VariantChild { get; set; } public SearchRowKind Kind { get; set; } public string GroupProvider { get; set; } public int HiddenCount { get; set; } public bool Expanded { get; set; }
        /// <summary>
        /// DisplayMatch is empty for non-candidate rows. Variant children show a fixed
        /// related-version label instead of MatchLabel, and a null Name or MatchLabel shows as
        /// empty text.
        /// </summary>
        public int Score { get; set; } public int MatchScore { get; set; } public int SourceConfidence { get; set; } public int ProviderRank { get; set; } public string Details { get; set; } public string DisplayName { get { if (Kind == SearchRowKind.Expander) return (Expanded ? "▴ " + ProviderTitle(GroupProvider) + " 결과 접기" : "▸ " + ProviderTitle(GroupProvider) + " 다른 결과 " + HiddenCount + "개 보기"); if (Kind == SearchRowKind.NoResult) return "결과 없음 · 이 출처에서 직접 검색"; return (VariantChild ? "└ " : "") + (Name ?? ""); } } public string DisplayMatch { get { return Kind == SearchRowKind.Candidate ? (VariantChild ? "관련 버전" : (MatchLabel ?? "")) : ""; } } public IDictionary<string, object> Raw { get; set; } }
        #endregion
    }
}
