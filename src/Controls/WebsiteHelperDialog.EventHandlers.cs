/*
 * Handles the website helper dialog's UI events. Most handlers pass the event on to dialog logic
 * held elsewhere in the class, and many end in OnChoiceChanged. The handlers for a new candidate,
 * a new manual link and picking another file first clear the installer, channel, duplicate
 * decisions, product and version-basis confirmations and release type, so confirmations made for
 * the old file are not carried over. The flags _populating, _settingReleaseType, _settingRange,
 * _applyingSplit and _applyingMainSplit let changes made by code pass without counting as user
 * edits. The file also holds the version-choice tables, a version-range pattern, custom painting
 * and a small snapshot type.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        /// <summary>
        /// VersionChoiceValues and VersionChoiceLabels are matched by index, six entries each, so
        /// both must keep the same order and length; the empty first value pairs with the
        /// automatic-detection label.
        /// </summary>
        internal static readonly string[] VersionChoiceValues = new string[] { "", "FileName", "Row", "Heading", "Title", "Custom" };
        private static readonly string[] VersionChoiceLabels = new string[] { "자동으로 찾기", "파일 이름에서 읽기", "다운로드 링크 옆 문구에서 읽기", "다운로드 항목 위 제목에서 읽기", "페이지 제목에서 읽기", "고급: 버전 찾기 규칙 직접 입력" };
        /// <summary>
        /// Accepts one version of one to four numeric parts, each 1 to 9 digits, with an optional
        /// leading "v" and an optional trailing ".x" or ".*"; a second version of the same shape
        /// may follow after "~", and whitespace is allowed only around the "~". Letters match in
        /// any case. For example, "1.2.x" and "v2 ~ 3.0.*" match, "1.2.3.4.x" matches, and
        /// "1.2.3.4.5" fails because it has five parts.
        /// </summary>
        private static readonly Regex RangeForm = new Regex(@"^(?i)v?[0-9]{1,9}(?:\.[0-9]{1,9}){0,3}(?:\.(?:x|\*))?(?:\s*~\s*v?[0-9]{1,9}(?:\.[0-9]{1,9}){0,3}(?:\.(?:x|\*))?)?$");

        private void EntryRow_Layout(object sender, LayoutEventArgs e)
        {
            int pad = Theme.S(16);
            // The button sits a scaled 16 from the right edge and is centred vertically; the text
            // box fills from the left padding up to 8 scaled units before the button, and Math.Max
            // keeps its width from going negative when the row is narrower than the button.
            _entryButton.Location = new Point(_entryRow.ClientSize.Width - pad - _entryButton.Width, (_entryRow.Height - _entryButton.Height) / 2);
            _entryText.SetBounds(pad, 0, Math.Max(0, _entryButton.Left - pad - Theme.S(8)), _entryRow.Height);
        }

        private void List_SelectedIndexChanged(object sender, EventArgs e)
        {
            Populate(SelectedCandidate());
        }

        private void CandidateChoice_Changed(object sender, EventArgs e)
        {
            // Changes raised while _populating is set are ignored, so refilling the controls does
            // not wipe the user's confirmations.
            if (_populating) return;
            _installerChoice = "";
            ResetDuplicateDecisions();
            _channelChoice = "";
            _productConfirmed = false;
            _versionBasisConfirmed = false;
            ClearReleaseType();
            OnChoiceChanged();
        }

        private async void TestClick(object sender, EventArgs e)
        {
            await TestAsync();
        }

        private void VersionChoice_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Choosing the custom-rule entry switches on advanced mode, because
            // Advanced_CheckedChanged moves the choice off the custom entry whenever advanced mode
            // is off.
            if (_versionChoice.SelectedIndex == CustomChoiceIndex && !_advanced.Checked)
                _advanced.Checked = true;
            OnChoiceChanged();
        }

        private void Advanced_CheckedChanged(object sender, EventArgs e)
        {
            // Setting SelectedIndex here raises VersionChoice_SelectedIndexChanged, which calls
            // OnChoiceChanged; index 0 is the automatic entry.
            if (!_advanced.Checked && _versionChoice.SelectedIndex == CustomChoiceIndex)
                _versionChoice.SelectedIndex = 0;
            LayoutChoicePanel();
            // Shows the last preview again so that details depending on advanced mode appear or
            // disappear without running a new test.
            if (_lastPreview != null)
                ShowPreview(_lastPreview);
        }

        private void Choice_Changed(object sender, EventArgs e)
        {
            OnChoiceChanged();
        }

        private void VersionPageToggle_Click(object sender, EventArgs e)
        {
            ToggleVersionPage(!_versionPageOpen, true);
        }

        private void ManualToggle_Click(object sender, EventArgs e)
        {
            ToggleManualLink(!_manualOpen, true);
        }

        private void ManualHref_TextChanged(object sender, EventArgs e)
        {
            // Typing a link opens the manual section with the second argument false, unlike the
            // toggle click, and then resets the choices as a new candidate would.
            if ((_manualHref.Text ?? "").Trim().Length > 0 && !_manualOpen)
                ToggleManualLink(true, false);
            _installerChoice = "";
            ResetDuplicateDecisions();
            _channelChoice = "";
            _productConfirmed = false;
            _versionBasisConfirmed = false;
            ClearReleaseType();
            OnChoiceChanged();
        }

        private void HostToggle_Click(object sender, EventArgs e)
        {
            ToggleHostRow(!_hostRowOpen, true);
        }

        private void HostInput_TextChanged(object sender, EventArgs e)
        {
            UpdateHostNote();
        }

        private void RemoveHost_Click(object sender, EventArgs e)
        {
            RemoveAllowedHost();
        }

        private void ChoiceInput_Changed(object sender, EventArgs e)
        {
            OnChoiceChanged();
        }

        private void VersionPageUrl_TextChanged(object sender, EventArgs e)
        {
            if ((_versionPageUrl.Text ?? "").Trim().Length > 0 && !_versionPageOpen)
                ToggleVersionPage(true, false);
            // If no version page is loaded and no page choice list is shown, there is nothing
            // stale to discard.
            if (_versionPage == null && !_versionPageChoiceShown)
            {
                OnChoiceChanged();
                return;
            }
            // Otherwise the loaded page and its choices belong to the old URL and are cleared, and
            // a phrase rule tied to a page URL is dropped with them.
            _versionPage = null;
            _versionPageChoice.Items.Clear();
            ShowVersionPageChoice(false);
            if (_phraseRule != null && _phrasePageUrl.Length > 0)
                DropPhraseRule();
            LayoutChoicePanel();
            OnChoiceChanged();
        }

        private void PasswordChoice_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The password box shows only when the password row is shown and the third option,
            // index 2, is selected.
            _passwordInput.Visible = _passwordRowShown && _passwordChoice.SelectedIndex == 2;
            LayoutChoicePanel();
            OnChoiceChanged();
        }

        private void PickOtherFile_Click(object sender, EventArgs e)
        {
            _installerChoice = "";
            ResetDuplicateDecisions();
            _channelChoice = "";
            _productConfirmed = false;
            _versionBasisConfirmed = false;
            ClearReleaseType();
            // Clears the confirmations but does not call OnChoiceChanged; it moves focus to the
            // list so that a new selection drives the update.
            SetStatus("목록에서 다른 파일을 고르세요.");
            _list.Focus();
        }

        private void ReleaseType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_settingReleaseType) return;
            // Index 1 maps to "Newest"; any other index, including -1, maps to "Same".
            _releaseTypeChoice = _releaseTypeCombo.SelectedIndex == 1 ? "Newest" : "Same";
            OnChoiceChanged();
        }

        private void RangeClick(object sender, EventArgs e)
        {
            ToggleRange(!_rangeOpen, true);
        }

        private void RangeChanged(object sender, EventArgs e)
        {
            // Only user edits mark the range as touched and clear _rangeFrom; changes made by code
            // under _settingRange leave both alone.
            if (_settingRange) return;
            _rangeTouched = true;
            _rangeFrom = "";
            UpdateRangeHint();
            OnChoiceChanged();
        }

        private void GuidePanel_Paint(object s, PaintEventArgs pe)
        {
            Color back = _choicePanel.BackColor;
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset puts the 1-pixel border on whole pixels, and the extra
            // subtraction keeps the right and bottom edges inside the panel.
            var box = new RectangleF(0.5f, 0.5f, _guidePanel.Width - 1.5f, _guidePanel.Height - 1.5f);
            bool passed = _guideKind == GuidePassed;
            // Only GuidePassed gets the success tone; any other guide kind draws as a warning.
            StatusTone tone = passed ? StatusTone.Success : StatusTone.Warning;
            Theme.FillRound(pe.Graphics, StatusToneLabel.ToneBackColor(tone, back), box, Theme.Sf(6f));
            // The border blends the background toward the tone colour, at 45 in dark themes and 35
            // otherwise.
            Theme.DrawRound(pe.Graphics, Theme.Blend(back, passed ? Theme.Success : Theme.Warning, Theme.IsDark ? 45 : 35), box, Theme.Sf(6f), 1f);
            // Draws a 16-unit icon at a 10-unit inset, with a stroke width of at least 1.5.
            Glyphs.Draw(pe.Graphics, passed ? Glyph.Check : Glyph.Warning,
                new RectangleF(Theme.S(10), Theme.S(10), Theme.S(16), Theme.S(16)),
                StatusToneLabel.IconColor(tone, StatusToneLabel.ToneBackColor(tone, back)),
                Math.Max(1.5f, Theme.Sf(1.8f)));
        }

        private void ChoicePanel_Resize(object sender, EventArgs e)
        {
            LayoutChoicePanel();
        }

        private void Dialog_Disposed(object sender, EventArgs e)
        {
            _helperTip.Dispose();
        }

        private void Split_SplitterMoving(object sender, SplitterCancelEventArgs e)
        {
            // Marks a drag only when the user moves the splitter, not while _applyingSplit is set.
            if (!_applyingSplit)
                _splitDragging = true;
        }

        private void Split_SplitterMoved(object sender, SplitterEventArgs e)
        {
            // _splitMoved is set only after a user drag, and the drag flag is cleared after every
            // move.
            if (!_applyingSplit && _splitDragging)
                _splitMoved = true;
            _splitDragging = false;
        }

        private void DetailProvider_Click(object sender, EventArgs e)
        {
            SwitchToDetailProvider();
        }

        private void DetailProviderRow_Paint(object s, PaintEventArgs pe)
        {
            Color back = _detailProviderRow.BackColor;
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The card starts 4 scaled units below the top and ends about 6 above the bottom,
            // because the height takes off 10 units in total.
            var cr = new RectangleF(0.5f, Theme.S(4) + 0.5f, _detailProviderRow.Width - 1.5f, _detailProviderRow.Height - Theme.S(10) - 1.5f);
            Theme.FillRound(pe.Graphics, Theme.Blend(back, Theme.Accent, Theme.IsDark ? 14 : 9), cr, Theme.Sf(6f));
            Theme.DrawRound(pe.Graphics, Theme.Blend(back, Theme.Accent, Theme.IsDark ? 45 : 35), cr, Theme.Sf(6f), 1f);
        }

        private void DetailProviderRow_Resize(object sender, EventArgs e)
        {
            FitDetailStatus();
            LayoutDetailProvider();
        }

        private void Apply_Click(object sender, EventArgs e)
        {
            ApplyChoice();
        }

        private void Steps_StepClick(object s, int step)
        {
            FocusStep(step);
        }

        private void MainSplit_SplitterMoving(object sender, SplitterCancelEventArgs e)
        {
            // Works the same way as the inner splitter, using the main-split flags.
            if (!_applyingMainSplit)
                _mainSplitDragging = true;
        }

        private void MainSplit_SplitterMoved(object sender, SplitterEventArgs e)
        {
            if (!_applyingMainSplit && _mainSplitDragging)
                _mainSplitMoved = true;
            _mainSplitDragging = false;
        }

        private void FxTimer_Tick(object sender, EventArgs e)
        {
            FxTick();
        }

        /// <summary>
        /// Activation, deactivation and visibility changes all call RefreshFx.
        /// </summary>
        private void FxRefresh_Activated(object sender, EventArgs e)
        {
            RefreshFx();
        }

        private void FxRefresh_Deactivate(object sender, EventArgs e)
        {
            RefreshFx();
        }

        private void FxRefresh_VisibleChanged(object sender, EventArgs e)
        {
            RefreshFx();
        }

        private static bool HasFullSha256(WebsiteHelperConflictMember m)
        {
            // Treats a hash as complete only when it is 64 characters long, the hex length of a
            // SHA-256 digest; null counts as empty, and the characters themselves are not checked.
            return (m.Sha256 ?? "").Length == 64;
        }

        private sealed class GuideSnapshot
        {
            public string VersionPageUrl = "";
            /// <summary>
            /// Starts at -1, which is outside the range of the version choice indexes.
            /// </summary>
            public int VersionChoiceIndex = -1;
            public string CustomRegex = "";
            public string ChoiceFor = "";
        }
    }
}
