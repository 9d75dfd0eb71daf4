using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using PortableManager.App.Infrastructure;
using Orientation = System.Windows.Forms.Orientation;

namespace PortableManager.App.Controls
{
    // 보조 도우미 대화상자 — 앱 페이지 주소를 분석해 버전 찾기 방법을 후보로 보여 주고,
    // 고른 방법으로 버전이 잡히는지 시험한 뒤 선택을 결과로 돌려준다.
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        // 버전 검색 관리자(후보 목록) 최소 높이
        private static int ListMinimum { get { return Theme.S(140); } }

        // 오른쪽 화면에서 시험 결과 자리로 남기는 최소 높이
        private static int PreviewMinimum { get { return Theme.S(140); } }

        // 부분이 호스트 안에서 충분히 보이지 않으면 호스트를 스크롤해 보이게 한다
        private void BringIntoView(ScrollableControl host, Control part)
        {
            // Scrolling needs real screen positions, so this waits until both handles exist, and a
            // hidden part is never scrolled to.
            if (host == null || part == null || !host.IsHandleCreated || !part.IsHandleCreated || !part.Visible) return;
            Rectangle partBounds = host.RectangleToClient(part.RectangleToScreen(part.ClientRectangle));
            Rectangle visible = Rectangle.Intersect(partBounds, host.ClientRectangle);
            // The visible part must be half the host's height, at least 120 scaled, but never more
            // than the part's own height. Example: a 300-high part in a 400-high host needs 200
            // visible; with 200 or more showing, the view does not jump.
            int want = Math.Min(partBounds.Height, Math.Max(Theme.S(120), host.ClientSize.Height / 2));
            if (visible.Height >= want) return;
            host.ScrollControlIntoView(part);
        }

        // 작업 화면 최소 크기: 위쪽 줄들 + 목록 최소 높이 + 버전 선택 구역.
        // 창이 이보다 작으면 창을 키우지 않고 이 호스트에서만 스크롤한다.
        private void UpdateBodyMinimum()
        {
            if (_body == null || _choicePanel == null) return;
            bool versionOnly = _purposeNow == "VersionOnly";
            int fixedTop = (_steps == null ? 0 : _steps.Height) + _summaryPanel.Height
                + (_gitHubShown ? _gitHubRow.Height : 0) + (_nameShown ? _nameRow.Height : 0)
                + (versionOnly ? 0 : _filterRow.Height) + (_entryShown && _entryRow != null ? _entryRow.Height : 0);
            // 버전 확인 전용은 목록 최소 높이가 없다
            int splitMin = (versionOnly ? 0 : ListMinimum + _split.SplitterWidth) + _choicePanel.Height;
            Size need = new Size(Theme.S(660), fixedTop + splitMin);
            if (_body.AutoScrollMinSize != need) _body.AutoScrollMinSize = need;
        }

        // 가운데(분석·파일 목록) / 오른쪽(확인 방식·시험 결과) 나눔 배치. 창이 넓으면 옆으로,
        // 좁으면 위아래로 나눈다. 방향을 바꿀 때는 먼저 최소값을 줄여 둔다 — 이전 최소값이 새 방향
        // 크기에 맞지 않으면 예외가 난다.
        private void ApplyMainSplit()
        {
            if (_mainSplit == null || !IsHandleCreated) return;
            bool side = ClientSize.Width >= Theme.S(1000);
            Orientation want = side ? Orientation.Vertical : Orientation.Horizontal;
            // This stays set while the method moves the splitter, and the finally clears it even
            // when the split control throws.
            _applyingMainSplit = true;
            try
            {
                if (_mainSplit.Orientation != want)
                {
                    // 25 is low enough for either axis, so flipping the orientation cannot clash
                    // with the old minimums.
                    _mainSplit.Panel1MinSize = 25;
                    _mainSplit.Panel2MinSize = 25;
                    _mainSplit.Orientation = want;
                    // A new orientation drops the old user drag, so the default distance below is
                    // applied again.
                    _mainSplitMoved = false;
                }
                int total = side ? _mainSplit.Width : _mainSplit.Height;
                int bodyMin = side ? Theme.S(660) : Theme.S(200);
                int detailMin = side ? Theme.S(320) : Theme.S(150);
                // With no room for both minimums, nothing more is set. After a flip the minimums
                // stay at 25 until a later resize.
                if (total < bodyMin + detailMin + _mainSplit.SplitterWidth) return;
                // Panel1 gets 62% side by side or 60% stacked, kept between bodyMin and total
                // minus detailMin minus the splitter. Example at scale 1 with a 4 px splitter: total
                // 1200 side by side gives min(876, 744) = 744.
                int distance = Math.Max(bodyMin, Math.Min(total - detailMin - _mainSplit.SplitterWidth, (int)(total * (side ? 0.62 : 0.60))));
                // A distance the user dragged is kept. A difference of 1 px or less is left alone
                // to avoid needless moves.
                if (!_mainSplitMoved && Math.Abs(_mainSplit.SplitterDistance - distance) > 1) _mainSplit.SplitterDistance = distance;
                // Real minimums go in only after the distance fits them; setting them first could
                // throw against the old distance.
                _mainSplit.Panel1MinSize = bodyMin;
                _mainSplit.Panel2MinSize = detailMin;
            }
            catch (InvalidOperationException) { }
            catch (ArgumentOutOfRangeException) { }
            finally { _applyingMainSplit = false; }
        }

        // 시험 결과 칸의 높이를 글의 줄 수에 맞추고(상한 있음), 결과 칸이 위로 잘려 보이면 호스트를 스크롤한다.
        private void FitDetailStatus()
        {
            if (_detailStatus == null || _detailHost == null) return;
            string text = _detailStatus.Text ?? "";
            // Empty text hides the box, and the minimum below then leaves out its height.
            if (text.Length == 0)
            {
                if (_detailStatus.Visible) _detailStatus.Visible = false;
                UpdateDetailMinimum();
                return;
            }
            // When the host has no scrollbar yet, its width is reserved anyway, so the wrapping
            // does not change once the bar appears.
            int width = Math.Max(Theme.S(120), _detailHost.ClientSize.Width - _detailHost.Padding.Horizontal
                - (_detailHost.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth));
            Size prefer = _detailStatus.GetPreferredSize(new Size(width, 0));
            // 8 scaled of padding on the measured height, capped at 140 scaled.
            int height = Math.Min(prefer.Height + Theme.S(8), Theme.S(140));
            if (_detailStatus.Height != height) _detailStatus.Height = height;
            if (!_detailStatus.Visible) _detailStatus.Visible = true;
            UpdateDetailMinimum();
            if (_detailHost.IsHandleCreated && _detailStatus.IsHandleCreated)
            {
                Rectangle part = _detailHost.RectangleToClient(_detailStatus.RectangleToScreen(_detailStatus.ClientRectangle));
                // This scrolls only when the box straddles the top edge, not when it is wholly
                // above or inside the view.
                if (part.Top < 0 && part.Bottom > 0) _detailHost.ScrollControlIntoView(_detailStatus);
            }
        }

        // 오른쪽 화면 최소 크기(제목·출처 안내줄·결과 칸·시험 결과 자리). 작은 화면이면 이 호스트가 스크롤한다.
        private void UpdateDetailMinimum()
        {
            if (_detailHost == null || _detailTitle == null || _detailProviderRow == null || _detailStatus == null) return;
            // The provider row counts only while a provider kind is set, and the status box only
            // while it has text.
            int need = _detailHost.Padding.Vertical + _detailTitle.Height + (_detailProviderKind.Length > 0 ? _detailProviderRow.Height : 0)
                + ((_detailStatus.Text ?? "").Length > 0 ? _detailStatus.Height : 0) + PreviewMinimum;
            Size minimum = new Size(Theme.S(280), need);
            if (_detailHost.AutoScrollMinSize != minimum) _detailHost.AutoScrollMinSize = minimum;
        }

        // 출처 안내줄의 문구·단추 자리를 잡고 줄 높이를 맞춘다.
        private void LayoutDetailProvider()
        {
            // && binds tighter than ||. A hidden row is still laid out once a kind is set, just
            // before it is shown.
            if (_detailProviderRow == null || !_detailProviderRow.Visible && _detailProviderKind.Length == 0) return;
            int margin = Theme.S(12);
            int width = Math.Max(Theme.S(160), (_detailHost == null ? _detailProviderRow.Width : _detailHost.ClientSize.Width - _detailHost.Padding.Horizontal) - margin * 2);
            // The button is sized first, because its height fixes where the row ends.
            _detailProviderButton.FitWidth();
            Size text = TextRenderer.MeasureText(_detailProviderText.Text ?? "", _detailProviderText.Font, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            _detailProviderText.SetBounds(margin, Theme.S(4) + Theme.S(8), width, text.Height + Theme.S(2));
            _detailProviderButton.Location = new Point(margin, _detailProviderText.Bottom + Theme.S(6));
            int height = _detailProviderButton.Bottom + Theme.S(10) + Theme.S(6);
            if (_detailProviderRow.Height != height) _detailProviderRow.Height = height;
            _detailProviderRow.Invalidate();
            UpdateDetailMinimum();
        }

        // 고른 파일이 SourceForge 프로젝트나 GitHub 릴리스 파일이면 그 출처로 옮기라는 안내줄을 보인다
        // (직접 적은 버전 문구가 있거나 이미 같은 출처의 선택줄이 있으면 숨긴다).
        private void UpdateDetailProvider()
        {
            if (_detailProviderRow == null || _manualHref == null) return;
            string kind = "", id = "";
            WebsiteHelperCandidate chosen = SelectedCandidate();
            // Advice shows only for an analysed page that is not itself a provider page, with a
            // candidate chosen and no manual version text.
            if (_analysisData != null && !_analysisData.IsProviderPage && chosen != null && (_manualHref.Text ?? "").Trim().Length == 0)
            {
                // A SourceForge project wins over a GitHub release link.
                if (chosen.SourceForgeProject.Length > 0) { kind = "SourceForge"; id = chosen.SourceForgeProject; }
                else
                {
                    string gh = GitHubReleaseRepo(chosen.Href);
                    if (gh.Length > 0) { kind = "GitHub"; id = gh; }
                }
            }
            if (kind.Length > 0 && _gitHubShown && string.Equals(kind, PageProviderKind(), StringComparison.OrdinalIgnoreCase) && string.Equals(id, PageProviderId(), StringComparison.OrdinalIgnoreCase)) kind = ""; // 이미 그 출처의 선택줄이 있다
            _detailProviderKind = kind;
            // The id is cleared along with the kind, so the switch and the test readers never see
            // a stale value.
            _detailProviderId = kind.Length > 0 ? id : "";
            bool wanted = kind.Length > 0;
            if (wanted)
            {
                _detailProviderText.Text = kind == "SourceForge"
                    ? "선택한 파일은 SourceForge 프로젝트 '" + id + "'의 파일입니다. 받을 때마다 다른 미러로 넘어가므로 SourceForge 출처로 등록하세요 - 그 프로젝트의 파일 목록에서 받을 파일(판 · 형식)을 다시 고릅니다 (저장 전 · 프로그램 이름과 등록할 목록은 그대로)."
                    : "선택한 파일은 GitHub 저장소 '" + id + "'의 릴리스 파일입니다. GitHub 출처로 등록하면 릴리스에서 받을 파일을 다시 고르고, 다운로드 서버를 따로 허용하지 않아도 됩니다 (저장 전 · 프로그램 이름과 등록할 목록은 그대로).";
                string button = kind + "로 등록하기";
                if (_detailProviderButton.Text != button) _detailProviderButton.Text = button;
            }
            if (_detailProviderRow.Visible != wanted) _detailProviderRow.Visible = wanted;
            if (wanted) LayoutDetailProvider();
            else UpdateDetailMinimum();
        }

        // https://github.com/{owner}/{repo}/releases/download/{tag}/{파일} → "{owner}/{repo}"(아니면 빈 문자열)
        internal static string GitHubReleaseRepo(string href)
        {
            Match m = Regex.Match(href ?? "", @"^https://github\.com/(?<owner>[A-Za-z0-9](?:[A-Za-z0-9-]{0,38}))/(?<repo>[A-Za-z0-9._-]{1,100})/releases/download/[^/?#]+/[^/?#]+$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups["owner"].Value + "/" + m.Groups["repo"].Value : "";
        }

        // 지금 앱 페이지의 출처(빈 문자열 = 출처를 모름 — 보편 처리)
        private string PageProviderKind()
        {
            if (_analysisData == null) return "";
            if (ProviderIsSourceForge) return "SourceForge";
            // && binds tighter than ||. IsGitHub alone is enough, but a ProviderKind of "GitHub"
            // counts only with a non-empty ProviderRepo.
            if (_analysisData.IsGitHub || string.Equals(_analysisData.ProviderKind, "GitHub", StringComparison.OrdinalIgnoreCase) && _analysisData.ProviderRepo.Length > 0) return "GitHub";
            return "";
        }

        private string PageProviderId()
        {
            if (_analysisData == null) return "";
            if (_analysisData.IsSourceForge) return _analysisData.SourceForgeProject;
            if (_analysisData.IsGitHub) return _analysisData.GitHubRepo;
            // Any provider kind other than SourceForge falls back to ProviderRepo.
            return String.Equals(_analysisData.ProviderKind, "SourceForge", StringComparison.OrdinalIgnoreCase) ? _analysisData.ProviderProject : _analysisData.ProviderRepo;
        }

        // 출처 안내줄의 단추 누름
        private bool SwitchToDetailProvider()
        {
            if (_detailProviderKind == "SourceForge") return SwitchToSourceForgeProject(_detailProviderId, false);
            if (_detailProviderKind == "GitHub") return SwitchToGitHubRepo(_detailProviderId);
            // With no provider kind set, the click does nothing.
            return false;
        }

        // 시험용 — 오른쪽 화면의 상태를 읽는다
        internal string DetailProviderKind { get { return _detailProviderKind; } }
        internal string DetailProviderId { get { return _detailProviderId; } }
        internal string DetailProviderText { get { return _detailProviderKind.Length > 0 ? _detailProviderText.Text : ""; } }
        internal string DetailProviderButtonText { get { return _detailProviderKind.Length > 0 ? _detailProviderButton.Text : ""; } }
        internal bool ClickDetailProvider() { return SwitchToDetailProvider(); }
        internal string DetailStatusText { get { return _detailStatus.Text; } }
        internal bool DetailSideBySide { get { return _mainSplit.Orientation == Orientation.Vertical; } }
        internal string MainSplitInfo { get { return _mainSplit.Orientation + " " + _mainSplit.SplitterDistance + "/" + (_mainSplit.Orientation == Orientation.Vertical ? _mainSplit.Width : _mainSplit.Height) + " moved=" + _mainSplitMoved; } }
        internal Rectangle DetailBounds { get { return _detailHost.RectangleToScreen(_detailHost.ClientRectangle); } }

        // 대화상자의 결과
        public WebsiteHelperResult Result { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The window is fitted before the splits so they are sized from the final client size.
            FitToWorkingArea(); // 작은 화면·큰 글씨에서도 창을 작업 영역에 맞춘다
            ApplyMainSplit();
            ApplySplitSizes();
        }

        // 시험 결과 칸 모양을 맞추고, 주소가 이미 있으면 분석 단추에, 없으면 주소 칸에 포커스를 둔다.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _previewText.BorderStyle = BorderStyle.None;
            _previewText.BackColor = Theme.Card;
            _previewText.ForeColor = Theme.Text;
            if (_url.Text.Trim().Length > 0) _analyzeButton.Focus();
            else _url.Focus();
        }

        // 크기가 바뀌면 나눔 배치와 진행 표시 자리를 다시 맞춘다.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Resize can arrive before the handle exists, and split sizes set then would be wrong.
            if (_mainSplit != null && IsHandleCreated) ApplyMainSplit();
            if (_split != null && IsHandleCreated) ApplySplitSizes();
            if (_centerBusy != null) { PlaceCenterBusy(); RefreshFx(); }
        }

        // 화면 크기에 맞춰 버전 검색 관리자와 버전 선택 구역의 세로를 나눈다(목록이 접혀 있으면 건너뜀)
        private void ApplySplitSizes()
        {
            UpdateBodyMinimum();
            if (_split.Panel1Collapsed) return;
            int height = _split.Height;
            int min1 = ListMinimum;
            int want2 = _choicePanel.Height; // 버전 선택 구역 높이
            // 나눔 상자에 올바르게 나눌 자리가 없는 실제 크기(초기 0×0)에서는 SplitterDistance 대입이 예외를 낸다
            if (height < min1 + want2 + _split.SplitterWidth) return;
            _applyingSplit = true;
            try
            {
                // 새 최소값을 먼저 적고 나눔 위치를 맞춘다.
                _split.Panel1MinSize = min1;
                _split.Panel2MinSize = want2;
                // Example at scale 1 with a 4 px splitter: a height of 500 and a choice area of
                // 200 put the boundary at 296, never below the list minimum.
                int boundary = Math.Max(min1, height - want2 - _split.SplitterWidth);
                if (boundary > 0 && Math.Abs(_split.SplitterDistance - boundary) > 1 && !_splitMoved) _split.SplitterDistance = boundary; // 사용자가 끌어 바꾼 배치는 유지
            }
            catch (InvalidOperationException) { }
            catch (ArgumentOutOfRangeException) { }
            finally { _applyingSplit = false; }
        }

        // 버전 선택 구역 배치 — 안내 줄, 방식 선택 줄, 고급 칸을 폭에 맞춰 놓고 나머지는 LayoutChoiceRest가 놓는다.
        private void LayoutChoicePanel()
        {
            if (_choicePanel == null || _guidePanel == null) return;
            int x = 0, gap = Theme.S(8);
            int w = _choicePanel.ClientSize.Width;
            bool versionOnly = _purposeNow == "VersionOnly";
            int y = Theme.S(8);
            _guidePanel.Visible = _guideShown;
            if (_guideShown)
            {
                int boxX = Theme.S(36), buttonY = 0, buttonX = boxX, buttonHeight = 0;
                // Only buttons with an action are sized and placed; the row height is the tallest
                // of them.
                for (int i = 0; i < _guideButtons.Length; i++)
                    if (_guideActions[i] != null) { _guideButtons[i].FitWidth(); buttonHeight = Math.Max(buttonHeight, _guideButtons[i].Height); }
                int textWidth = Math.Max(Theme.S(160), w - boxX - Theme.S(12));
                Size text = _guideText.GetPreferredSize(new Size(textWidth, 0));
                int line = TextRenderer.MeasureText("가", _guideText.Font).Height;
                int textHeight = Math.Min(text.Height + Theme.S(2), line * 8 + Theme.S(2)); // 안내문은 최대 여덟 줄
                _guideText.SetBounds(boxX, Theme.S(8), textWidth, textHeight);
                buttonY = _guideText.Bottom + Theme.S(6);
                // 줄에 더 못 들어가는 단추부터 다음 줄로
                for (int i = 0; i < _guideButtons.Length; i++)
                {
                    if (_guideActions[i] == null) continue;
                    // Only a button that is not first on its row wraps, so an over-wide button
                    // still gets a row of its own.
                    if (buttonX > boxX && buttonX + _guideButtons[i].Width > w - Theme.S(8)) { buttonX = boxX; buttonY += buttonHeight + Theme.S(6); }
                    _guideButtons[i].Location = new Point(buttonX, buttonY);
                    buttonX = _guideButtons[i].Right + gap;
                }
                // With no buttons, the panel ends at the text.
                _guidePanel.SetBounds(x, y, w, buttonY + (buttonHeight > 0 ? buttonHeight + Theme.S(8) : 0));
                y = _guidePanel.Bottom + Theme.S(8);
                _helperTip.SetToolTip(_guideText, _guideText.Text); // 좁아서 다 못 그릴 수 있으니 풍선 글도 같이 둔다
            }
            // 방식 드롭다운이 너무 넓지 않게
            int comboMax = Math.Min(Theme.S(300), Math.Max(Theme.S(200), w / 3));
            _choiceLabel.Visible = !versionOnly;
            _versionChoice.Visible = !versionOnly;
            _advanced.Visible = !versionOnly;
            if (versionOnly)
            {
                // 버전 확인 전용은 페이지의 버전 문구로 버전을 읽는다는 말을 목록 위에 둔다
                _customLabel.Visible = false;
                _customRegex.Visible = false;
                if (!string.Equals(_choiceHint.Text, VersionOnlyMethodHint, StringComparison.Ordinal)) _choiceHint.Text = VersionOnlyMethodHint;
                Size differ = TextRenderer.MeasureText(VersionOnlyMethodHint, _choiceHint.Font, new Size(Math.Max(Theme.S(120), w), 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                int differH = differ.Height + Theme.S(2);
                _choiceHint.SetBounds(x, y, Math.Max(Theme.S(120), w), differH);
                _choiceHint.Visible = true;
                _helperTip.SetToolTip(_choiceHint, VersionOnlyMethodHint);
                LayoutChoiceRest(x, gap, w, _choiceHint.Bottom + Theme.S(6), versionOnly);
                return;
            }
            // 방식 줄 + 고급 체크 — 참고 글은 남은 폭에 들어가면 체크 뒤에, 아니면 아래 줄에 둔다
            if (!string.Equals(_choiceHint.Text, VersionMethodHint, StringComparison.Ordinal)) _choiceHint.Text = VersionMethodHint;
            _choiceLabel.Location = new Point(x, y + Theme.S(6));
            _versionChoice.SetBounds(_choiceLabel.Right + gap, y, comboMax, _versionChoice.Height);
            int rowBottom = y + Math.Max(_versionChoice.Height, _test.Height) + Theme.S(6);
            int advTop = y;
            // The checkbox sits after the drop-down if it fits with a 16 scaled gap; otherwise it
            // starts the next row.
            if (_versionChoice.Right + Theme.S(16) + _advanced.Width <= w)
                _advanced.Location = new Point(_versionChoice.Right + Theme.S(16), y + Theme.S(4));
            else
            {
                _advanced.Location = new Point(x, rowBottom);
                advTop = _advanced.Top - Theme.S(4);
                rowBottom = _advanced.Bottom + Theme.S(6);
            }
            int labelH = _choiceLabel.Height + Theme.S(2);
            // Single-line width decides whether the hint fits after the checkbox.
            int hintWidth = TextRenderer.MeasureText(_choiceHint.Text ?? "", _choiceHint.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + Theme.S(4);
            if (_advanced.Right + Theme.S(12) + hintWidth <= w)
                _choiceHint.SetBounds(_advanced.Right + Theme.S(12), advTop + Theme.S(6), w - _advanced.Right - Theme.S(12), labelH); // 체크 바로 뒤
            else
            {
                // 자리가 모자라면 체크 아래 줄로 내려보낸다
                _choiceHint.SetBounds(x, rowBottom, w, labelH);
                rowBottom = _choiceHint.Bottom + Theme.S(4);
            }
            _choiceHint.Visible = true;
            bool adv = _advanced.Checked;
            _customLabel.Visible = adv;
            _customRegex.Visible = adv;
            if (adv)
            {
                _customLabel.Location = new Point(x, rowBottom + Theme.S(4));
                // The regex box takes the rest of the row, at least 120 scaled.
                _customRegex.SetBounds(_customLabel.Right + gap, rowBottom, Math.Max(Theme.S(120), w - _customLabel.Right - gap), _customRegex.Height);
                rowBottom += _customRegex.Height + Theme.S(8);
            }
            LayoutChoiceRest(x, gap, w, rowBottom, versionOnly);
        }
    }
}
