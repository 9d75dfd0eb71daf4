/*
 * Lays out the lower rows of the website helper dialog's choice panel and exposes the dialog's
 * state through internal properties. LayoutChoiceRest stacks optional rows from top to bottom by
 * moving a running y coordinate (row2). It shows or hides each row from flags such as _rangeOpen,
 * _versionPageOpen and _hostRowOpen and from the version-only purpose, then resizes _choicePanel
 * to fit. The Toggle and Show methods change those flags and the button captions, then call
 * LayoutChoicePanel so the layout follows them. ApplyPurposeLayout switches the wording, the file
 * list and the filter row between the version-only purpose and the download purposes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;
namespace PortableManager.App.Controls
{
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        /// <summary>
        /// Here pad is the left edge, width is the right-edge x coordinate every row must fit
        /// inside, and row2 is the y where the first row starts. Each block moves row2 past its own
        /// bottom plus a small spacing, so the blocks stay in this fixed order and never overlap.
        /// Hidden rows take no vertical space.
        /// </summary>
        private void LayoutChoiceRest(int pad, int gap, int width, int row2, bool versionOnly)
        {
            // The version result line appears only when it has text. A null Text counts as empty,
            // so the line is hidden and row2 does not move.
            bool any = (_versionResult.Text ?? "").Length > 0;
            _versionResult.Visible = any;
            if (any)
            {
                _versionResult.SetBounds(pad, row2, width, _versionResult.Font.Height + Theme.S(6));
                row2 = _versionResult.Bottom + Theme.S(4);
            }

            // Visibility is set on all three release-type controls before any positioning, so the
            // row vanishes completely when the flag is off or the purpose is version-only.
            bool releaseTypeRow = _releaseTypeRowShown && !versionOnly;
            foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { _releaseTypeLabel, _releaseTypeCombo, _releaseTypeHint })
            { c.Visible = releaseTypeRow; }
            if (releaseTypeRow)
            {
                // The combo width is a third of the row, clamped between S(180) and S(260). For
                // example, width 900 gives 300, which is cut to 260, and width 450 gives 150,
                // which is raised to 180.
                int typeW = Math.Min(Theme.S(260), Math.Max(Theme.S(180), width / 3));
                // Centres the label vertically against the combo, because the two controls have
                // different heights.
                _releaseTypeLabel.Location = new Point(pad, row2 + (_releaseTypeCombo.Height - _releaseTypeLabel.Height) / 2);
                _releaseTypeCombo.SetBounds(_releaseTypeLabel.Right + gap, row2, typeW, _releaseTypeCombo.Height);
                int typeHintLeft = _releaseTypeCombo.Right + Theme.S(12);
                int typeHintW = width - typeHintLeft;
                // The hint sits to the right of the combo only when at least S(200) remains.
                // Otherwise it wraps onto its own line below at full width. For example, width 600
                // with the combo ending at 400 leaves 600 - 412 = 188, so the hint goes below.
                if (typeHintW >= Theme.S(200))
                {
                    // A preferred size with height 0 asks for the wrapped height at the given
                    // width, so long hint text grows downward instead of being clipped.
                    Size pref = _releaseTypeHint.GetPreferredSize(new Size(typeHintW, 0));
                    int typeH = Math.Max(_releaseTypeCombo.Height, pref.Height + Theme.S(2));
                    _releaseTypeHint.SetBounds(typeHintLeft, row2 + Theme.S(2), typeHintW, typeH);
                    // Moves past whichever of the combo and the hint is taller, so a multi-line
                    // hint pushes the next row down.
                    row2 = Math.Max(_releaseTypeCombo.Bottom, _releaseTypeHint.Bottom) + Theme.S(6);
                }
                else
                {
                    row2 = _releaseTypeCombo.Bottom + Theme.S(2);
                    Size pref = _releaseTypeHint.GetPreferredSize(new Size(Math.Max(Theme.S(160), width - pad), 0));
                    int hintH = pref.Height + Theme.S(2);
                    _releaseTypeHint.SetBounds(pad, row2, Math.Max(Theme.S(160), width - pad), hintH);
                    row2 = _releaseTypeHint.Bottom + Theme.S(6);
                }
                // The full hint text is also put in a tooltip, so it can still be read if the
                // label clips it.
                _helperTip.SetToolTip(_releaseTypeHint, _releaseTypeHint.Text);
            }
            // In version-only mode these two buttons are hidden, and the loop below also skips
            // them, so they take no horizontal space.
            _openManualLink.Visible = !versionOnly;
            _openHostRow.Visible = !versionOnly;
            int x = pad;
            // Flows the action buttons left to right and wraps to a new line when the next button
            // would cross width. The x > pad test keeps the first button on each line where it is
            // even if it is too wide, so the loop always places every button.
            foreach (FlatButton b in new FlatButton[] { _pastePhrase, _openVersionPage, _openManualLink, _openHostRow, _openRange })
            {
                bool manualAction = b == _openManualLink || b == _openHostRow;
                if (manualAction && versionOnly) { continue; }
                b.FitWidth();
                // Each wrapped line advances by the paste button's height, whichever button caused
                // the wrap.
                if (x > pad && x + b.Width > width) { x = pad; row2 += _pastePhrase.Height + Theme.S(4); }
                b.Location = new Point(x, row2);
                x = b.Right + gap;
            }
            // Moves below the last line of buttons.
            row2 += _pastePhrase.Height + Theme.S(6);

            // The range row has the same right-or-below hint rule as the release-type row, but
            // with a fixed S(120) input and a wider S(220) threshold for the side-by-side layout.
            foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { _rangeLabel, _rangeInput, _rangeHint })
            { c.Visible = _rangeOpen; }
            if (_rangeOpen)
            {
                int rangeW = Theme.S(120);
                _rangeLabel.Location = new Point(pad, row2 + (_rangeInput.Height - _rangeLabel.Height) / 2);
                _rangeInput.SetBounds(_rangeLabel.Right + gap, row2, rangeW, _rangeInput.Height);
                int rightLeft = _rangeInput.Right + Theme.S(12);
                int rightW = width - rightLeft;
                if (rightW >= Theme.S(220))
                {
                    Size pref = _rangeHint.GetPreferredSize(new Size(rightW, 0));
                    int hintH = Math.Max(_rangeInput.Height, pref.Height + Theme.S(2));
                    _rangeHint.SetBounds(rightLeft, row2 + Theme.S(2), rightW, hintH);
                    row2 = Math.Max(_rangeInput.Bottom, _rangeHint.Bottom) + Theme.S(6);
                }
                else
                {
                    row2 = _rangeInput.Bottom + Theme.S(2);
                    Size pref = _rangeHint.GetPreferredSize(new Size(Math.Max(Theme.S(160), width - pad), 0));
                    int hintH = pref.Height + Theme.S(2);
                    _rangeHint.SetBounds(pad, row2, Math.Max(Theme.S(160), width - pad), hintH);
                    row2 = _rangeHint.Bottom + Theme.S(6);
                }
                _helperTip.SetToolTip(_rangeHint, _rangeHint.Text);
            }

            // The version-page row has four controls that are shown and hidden together.
            foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { _versionPageLabel, _versionPageHint, _versionPageUrl, _versionPageFind })
            { c.Visible = _versionPageOpen; }
            // Every layout pass with the row closed also calls ShowVersionPageChoice(false).
            if (!_versionPageOpen) { ShowVersionPageChoice(false); }
            if (_versionPageOpen)
            {
                // pageLine is the taller of the find button and the url box. Both the label and
                // the url box are centred on it.
                int pageLine = Math.Max(_versionPageFind.Height, _versionPageUrl.Height);
                // The find button is pinned to the right edge. The url box fills the space between
                // the label and the button, with a floor of S(120).
                _versionPageFind.Location = new Point(width - _versionPageFind.Width, row2);
                _versionPageLabel.Location = new Point(pad, row2 + (pageLine - _versionPageLabel.Height) / 2);
                _versionPageUrl.SetBounds(_versionPageLabel.Right + gap, row2 + (pageLine - _versionPageUrl.Height) / 2,
                    Math.Max(Theme.S(120), _versionPageFind.Left - gap - _versionPageLabel.Right - gap), _versionPageUrl.Height);
                row2 += pageLine + Theme.S(2);
                // The hint text is rebuilt from VersionPageHintNow on every layout pass, so it
                // reflects the current state. Its tooltip is refreshed with it.
                _versionPageHint.Text = VersionPageHintNow();
                _helperTip.SetToolTip(_versionPageHint, _versionPageHint.Text);
                _versionPageHint.SetBounds(_versionPageUrl.Left, row2, Math.Max(Theme.S(120), width - _versionPageUrl.Left),
                    _versionPageHint.Font.Height + Theme.S(4));
                row2 = _versionPageHint.Bottom + Theme.S(4);
                // The optional choice control sits under the hint, aligned with the url box
                // column.
                if (_versionPageChoiceShown)
                {
                    _versionPageChoice.SetBounds(_versionPageUrl.Left, row2, Math.Max(Theme.S(160), width - _versionPageUrl.Left), _versionPageChoice.Height);
                    row2 += _versionPageChoice.Height + Theme.S(6);
                }
            }
            _passwordLabel.Visible = _passwordRowShown;
            _passwordChoice.Visible = _passwordRowShown;
            // The free-text password box appears only when the third entry (index 2) of the
            // password choice is selected.
            bool customPassword = _passwordRowShown && _passwordChoice.SelectedIndex == 2;
            _passwordInput.Visible = customPassword;
            if (_passwordRowShown)
            {
                // The combo width is a third of the row, clamped between S(160) and S(300), the
                // same kind of clamp as the release-type combo.
                int passwordControlW = Math.Min(Theme.S(300), Math.Max(Theme.S(160), width / 3));
                _passwordLabel.Location = new Point(pad, row2 + (_passwordChoice.Height - _passwordLabel.Height) / 2);
                // The combo starts at the url box's left edge whether or not the version-page row
                // is visible on this pass, so the two rows share a column.
                _passwordChoice.SetBounds(_versionPageUrl.Left, row2, passwordControlW, _passwordChoice.Height);
                if (customPassword)
                {
                    int passwordInputLeft = _passwordChoice.Right + gap;
                    // The input sits right of the combo, with a width clamped between S(120) and
                    // S(280).
                    _passwordInput.SetBounds(passwordInputLeft, row2, Math.Max(Theme.S(120), Math.Min(Theme.S(280), width - passwordInputLeft)), _passwordInput.Height);
                }
                row2 += _passwordChoice.Height + Theme.S(6);
            }
            _extractText.Visible = _extractRowShown;
            // The download-only button is offered only when the purpose can be switched or the
            // purpose is Installer.
            bool extractIsWholePayload = AllowPurposeSwitch || _purposeNow == "Installer";
            _downloadOnly.Visible = _extractRowShown && extractIsWholePayload;
            _extractTry.Visible = _extractRowShown;
            _otherFile.Visible = _extractRowShown;
            if (_extractRowShown)
            {
                // Places the extract buttons from right to left, starting at width. In array
                // order, _otherFile ends up rightmost and _downloadOnly (when present) leftmost.
                // extractX ends one gap left of the last button placed.
                int extractX = width;
                FlatButton[] extractButtons = extractIsWholePayload
                    ? new FlatButton[] { _otherFile, _extractTry, _downloadOnly }
                    : new FlatButton[] { _otherFile, _extractTry };
                foreach (FlatButton probeButton in extractButtons)
                {
                    probeButton.FitWidth();
                    extractX -= probeButton.Width;
                    probeButton.Location = new Point(extractX, row2);
                    extractX -= gap;
                }
                // The text takes whatever is left of the buttons. Math.Max(0) keeps its width from
                // going negative when the buttons fill the row. The height comes from
                // _downloadOnly even when that button is hidden.
                _extractText.SetBounds(pad, row2, Math.Max(0, extractX - pad), _downloadOnly.Height);
                row2 += _downloadOnly.Height + Theme.S(6);
            }
            _aimpPortableText.Visible = _aimpRowShown;
            _aimpPortableTry.Visible = _aimpRowShown;
            if (_aimpRowShown)
            {
                // The try button is pinned to the right edge, and the text fills the space to its
                // left, again floored at 0.
                _aimpPortableTry.FitWidth();
                _aimpPortableTry.Location = new Point(width - _aimpPortableTry.Width, row2);
                _aimpPortableText.SetBounds(pad, row2, Math.Max(0, _aimpPortableTry.Left - gap - pad), _aimpPortableTry.Height);
                row2 += _aimpPortableTry.Height + Theme.S(6);
            }
            // The host controls show only when the host row is open and the purpose is not
            // version-only.
            bool hostRow = _hostRowOpen && !versionOnly;
            foreach (System.Windows.Forms.Control w in new System.Windows.Forms.Control[] { _hostLabel, _hostInput,
                _hostAllow, _hostNote, _hostListLabel })
            { w.Visible = hostRow; }
            // The remove picker and its button appear only when there is at least one host to
            // remove.
            bool removeRow = hostRow && _hostRemoveChoice.Items.Count > 0;
            _hostRemoveChoice.Visible = removeRow;
            _hostRemove.Visible = removeRow;
            if (hostRow)
            {
                _hostAllow.FitWidth();
                int hostRowHeight = Math.Max(_hostAllow.Height, _hostInput.Height);
                // wanted is the width of a single-line layout with the input at its S(180)
                // minimum. If that does not fit, the label moves up onto its own line. If the
                // input and button still do not fit side by side, everything stacks. For example,
                // with S as identity, a label of 60, a gap of 8 and a button of 90, wanted is 346.
                // At width 300 the second layout is used, since 180 + 8 + 90 = 278 fits in width -
                // pad.
                int wanted = _hostLabel.Width + gap + Theme.S(180) + gap + _hostAllow.Width;
                if (wanted <= width)
                {
                    _hostLabel.Location = new Point(pad, row2 + (hostRowHeight - _hostLabel.Height) / 2);
                    _hostAllow.Location = new Point(width - _hostAllow.Width, row2);
                    _hostInput.SetBounds(_hostLabel.Right + gap, row2 + (hostRowHeight - _hostInput.Height) / 2,
                        Math.Max(Theme.S(120), _hostAllow.Left - gap - _hostLabel.Right - gap), _hostInput.Height);
                }
                else
                {
                    _hostLabel.Location = new Point(pad, row2);
                    row2 = _hostLabel.Bottom + Theme.S(2);
                    if (Theme.S(180) + gap + _hostAllow.Width <= width - pad)
                    {
                        _hostAllow.Location = new Point(width - _hostAllow.Width, row2);
                        _hostInput.SetBounds(pad, row2 + (hostRowHeight - _hostInput.Height) / 2,
                            Math.Max(Theme.S(120), _hostAllow.Left - gap - pad), _hostInput.Height);
                    }
                    else
                    {
                        _hostInput.SetBounds(pad, row2, Math.Max(Theme.S(120), width - pad), _hostInput.Height);
                        row2 = _hostInput.Bottom + Theme.S(4);
                        _hostAllow.Location = new Point(pad, row2);
                        // In the stacked layout row2 already points at the button's top, so only
                        // the button's height remains to be added.
                        hostRowHeight = _hostAllow.Height;
                    }
                }
                // Moves past the input line. The note and the list label after it wrap at full
                // width and take their preferred heights.
                row2 += hostRowHeight + Theme.S(4);
                Size notePref = _hostNote.GetPreferredSize(new Size(Math.Max(Theme.S(160), width - pad), 0));
                int noteH = notePref.Height + Theme.S(2);
                _hostNote.SetBounds(pad, row2, Math.Max(Theme.S(160), width - pad), noteH);
                row2 = _hostNote.Bottom + Theme.S(2);
                Size listPref = _hostListLabel.GetPreferredSize(new Size(Math.Max(Theme.S(160), width - pad), 0));
                int listH = listPref.Height + Theme.S(2);
                _hostListLabel.SetBounds(pad, row2, Math.Max(Theme.S(160), width - pad), listH);
                row2 = _hostListLabel.Bottom + Theme.S(4);
                if (removeRow)
                {
                    _hostRemove.FitWidth();
                    // 다른 버튼들과 같은 줄(pad)에서 시작합니다. 따로 보이는 들여쓰기는 어디에
                    // 붙은 버튼인지 헷갈리게 합니다.
                    int selectW = Math.Max(Theme.S(160), Math.Min(Theme.S(360), width - pad - _hostRemove.Width - gap));
                    _hostRemoveChoice.SetBounds(pad, row2, selectW, _hostRemoveChoice.Height);
                    _hostRemove.Location = new Point(_hostRemoveChoice.Right + gap, row2 + (_hostRemoveChoice.Height - _hostRemove.Height) / 2);
                    // If the button would still cross the right edge, it drops to its own line
                    // under the picker at pad. The next line moves past whichever of the two ends
                    // lower.
                    if (_hostRemove.Right > width) { _hostRemove.Location = new Point(pad, _hostRemoveChoice.Bottom + Theme.S(4)); }
                    row2 = Math.Max(_hostRemoveChoice.Bottom, _hostRemove.Bottom) + Theme.S(6);
                }
            }
            // The pasted-link row is hidden in version-only mode, matching the hidden button that
            // opens it.
            bool manual = _manualOpen && !versionOnly;
            foreach (System.Windows.Forms.Control w in new System.Windows.Forms.Control[] { _manualLabel, _manualHint, _manualHref })
            { w.Visible = manual; }
            if (manual)
            {
                _manualLabel.Location = new Point(pad, row2 + (_manualHref.Height - _manualLabel.Height) / 2);
                _manualHref.SetBounds(_manualLabel.Right + gap, row2, Math.Max(Theme.S(120), width - _manualLabel.Right - gap), _manualHref.Height);
                row2 += _manualHref.Height + Theme.S(2);
                _manualHint.SetBounds(_manualHref.Left, row2, Math.Max(Theme.S(120), width - _manualHref.Left), _manualHint.Font.Height + Theme.S(4));
                row2 = _manualHint.Bottom + Theme.S(4);
            }
            // The test hint always closes the panel, whatever rows were shown above it.
            _testHint.SetBounds(pad, row2 + Theme.S(4), Math.Max(0, width - pad), _testHint.Font.Height + Theme.S(4));
            // The panel is resized, the body minimum recalculated and the split re-applied only
            // when the required height actually changed, so repeated layout passes with the same
            // content do no further resizing. ApplySplitSizes waits until the window handle
            // exists.
            int needed = _testHint.Bottom + Theme.S(10);
            if (_choicePanel.Height != needed)
            {
                _choicePanel.Height = needed;
                UpdateBodyMinimum();
                if (IsHandleCreated) { ApplySplitSizes(); }
            }
        }

        internal Func<string, bool> ConfirmHook { get; set; }

        /// <summary>
        /// A null assignment is stored as an empty string. This holds for every string setter in
        /// this class.
        /// </summary>
        internal string UrlText
        {
            get { return _url.Text; }
            set { _url.Text = value ?? ""; }
        }

        internal string SummaryText { get { return _summary.Text; } }

        internal string PreviewText { get { return _previewText.Text; } }

        internal string StatusText { get { return _status.Text; } }

        internal StatusTone StatusToneValue { get { return _status.Tone; } }

        internal bool ApplyEnabled { get { return _apply.Enabled; } }

        internal bool TestEnabled { get { return _test.Enabled; } }

        internal bool GitHubSwitchVisible { get { return _gitHubShown; } }

        internal bool AllLinks
        {
            get { return _allLinks.Checked; }
            set { _allLinks.Checked = value; }
        }

        internal bool AdvancedShown
        {
            get { return _advanced.Checked; }
            set { _advanced.Checked = value; }
        }

        internal string ManualHref
        {
            get { return _manualHref.Text; }
            set { _manualHref.Text = value ?? ""; }
        }

        internal string CustomRegex
        {
            get { return _customRegex.Text; }
            set { _customRegex.Text = value ?? ""; }
        }

        internal WebsiteHelperAnalysis Analysis { get { return _analysisData; } }

        internal WebsiteHelperPreview LastPreview { get { return _lastPreview; } }

        /// <summary>
        /// Returns a new list, so changes made by a caller do not reach _extraHosts.
        /// </summary>
        internal List<string> AllowedExtraHosts { get { return new List<string>(_extraHosts); } }

        /// <summary>
        /// Maps the selected index onto VersionChoiceValues. With no selection it returns "", and
        /// an index beyond the array, such as an extra custom entry, reads as "Custom".
        /// </summary>
        internal string VersionChoice
        {
            get
            {
                int index = _versionChoice.SelectedIndex;
                if (index < 0) { return ""; }
                return index < VersionChoiceValues.Length ? VersionChoiceValues[index] : "Custom";
            }
            set
            {
                // An unknown or null value selects index 0 instead of clearing the selection.
                int index = Array.IndexOf(VersionChoiceValues, value ?? "");
                _versionChoice.SelectedIndex = index < 0 ? 0 : index;
            }
        }

        internal string StepsText { get { return _steps.DescribeAll(); } }

        internal string StepText(int step)
        {
            return _steps.StepText(step);
        }

        internal string StepStateText(int step)
        {
            return HelperStepStrip.StateWord(_steps.State(step));
        }

        /// <summary>
        /// Empty whenever the guide is hidden, even if _guideText still holds old text.
        /// </summary>
        internal string GuideText { get { return _guideShown ? _guideText.Text : ""; } }

        /// <summary>
        /// Lists only the guide buttons whose slot in _guideActions has an action, keeping the
        /// button order.
        /// </summary>
        internal List<string> GuideButtonTexts
        {
            get
            {
                List<string> texts = new List<string>();
                for (int i = 0; i < _guideButtons.Length; i++)
                {
                    if (_guideActions[i] != null) { texts.Add(_guideButtons[i].Text); }
                }
                return texts;
            }
        }

        internal string VersionResultText { get { return _versionResult.Text; } }

        internal string ChoiceLabelText { get { return _choiceLabel.Text; } }

        internal string VersionChoiceText { get { return Convert.ToString(_versionChoice.SelectedItem); } }

        internal List<string> VersionChoiceTexts
        {
            get
            {
                List<string> texts = new List<string>();
                foreach (object item in _versionChoice.Items) { texts.Add(Convert.ToString(item)); }
                return texts;
            }
        }

        internal bool VersionPageOpen { get { return _versionPageOpen; } }

        /// <summary>
        /// Reports false in version-only mode even if the flag is set, the same rule the layout
        /// uses for the manual row.
        /// </summary>
        internal bool ManualLinkOpen { get { return _manualOpen && _purposeNow != "VersionOnly"; } }

        internal bool ManualLinkOffered { get { return _purposeNow != "VersionOnly"; } }

        /// <summary>
        /// The file list counts as shown exactly when the split's first panel is not collapsed.
        /// </summary>
        internal bool FileListShown { get { return !_split.Panel1Collapsed; } }

        internal string SummaryPlaceholder { get { return PageAddressGuide; } }

        internal string OperationText { get { return _opStatus.Text; } }

        internal WebsiteHelperPhraseResult PhraseRule { get { return _phraseRule; } }

        internal bool PastePhraseEnabled { get { return _pastePhrase.Enabled; } }

        internal void OpenVersionPageRow()
        {
            ToggleVersionPage(true, false);
        }

        internal void OpenManualLinkRow()
        {
            ToggleManualLink(true, false);
        }

        /// <summary>
        /// Picks the address prompt for the current purpose. It is also used as the summary
        /// placeholder.
        /// </summary>
        private string PageAddressGuide
        {
            get
            {
                return _purposeNow == "VersionOnly"
                    ? "버전이 표시된 공식 페이지 주소를 넣어주세요."
                    : "프로그램을 내려받을 수 있는 공식 페이지 주소를 넣어주세요.";
            }
        }

        /// <summary>
        /// Returns early until _split and _steps exist, so calls made during construction do
        /// nothing. The placeholder texts are replaced only before any analysis, so existing
        /// results are not overwritten.
        /// </summary>
        private void ApplyPurposeLayout()
        {
            if (_split == null || _steps == null) { return; }
            bool versionOnly = _purposeNow == "VersionOnly";
            if (_analysisData == null)
            {
                _summary.Text = PageAddressGuide + " '분석'을 누르면 페이지와 링크를 읽기만 하며(파일은 받지 않음), 적용해도 편집 화면에서 저장하기 전까지는 반영되지 않습니다.";
            }
            UiKit.SetCue(_url, versionOnly ? "https://공식 사이트의 버전이 적힌 페이지 주소" : "https://공식 사이트/download 페이지 주소");
            // Assigns only on a change, which avoids re-collapsing the panel when it is already in
            // the right state.
            if (_split.Panel1Collapsed != versionOnly) { _split.Panel1Collapsed = versionOnly; }
            _filterRow.Visible = !versionOnly;
            _testHintDefault = versionOnly
                ? "④ 버전 문구가 하나로 정해지면 '분석'에 이어 시험까지 합니다(여럿이면 고른 뒤 '시험') · 파일은 받지 않음 · 저장 안 함."
                : "④ '시험'은 링크 확인 · 저장 뒤 확인과 같은 실제 확인 · 다음 버전 모의 시험을 합니다 (저장 안 함 · 파일은 추출 가능 여부 확인 때만 임시로 받음).";
            _testHint.Text = _testHintDefault;
            if (_analysisData == null && !_busy)
            {
                _previewText.Text = versionOnly
                    ? "버전 확인 전용: 받을 파일은 고르지 않습니다. '분석'을 누르면 페이지에서 버전 문구를 찾고, 문구가 하나로 정해지면 이어서 저장 뒤 확인과 같은 실제 확인까지 합니다. 여럿이면 쓸 문구를 고른 뒤 '시험'을 누르세요 (파일은 받지 않음 · 저장 안 함)."
                    : "파일을 고르고 '시험'을 누르면 여기에 파일, 버전과 그 근거, 종류, 최종 다운로드 주소와 시험 결과가 표시됩니다.";
            }
            // Lays out first and recalculates the minimum size, then either re-runs the choice
            // logic (when an analysis exists and nothing is busy) or just refreshes the buttons.
            LayoutChoicePanel();
            UpdateBodyMinimum();
            if (_analysisData != null && !_busy)
            {
                OnChoiceChanged();
                return;
            }
            UpdateButtons();
        }

        /// <summary>
        /// Sets the flag and the caption arrow (▾ open, ▸ closed), re-lays the panel, then focuses.
        /// Focus comes after layout, so the target is already visible.
        /// </summary>
        private void ToggleVersionPage(bool open, bool focus)
        {
            _versionPageOpen = open;
            _openVersionPage.Text = open ? "버전이 적힌 다른 페이지 ▾" : "버전이 적힌 다른 페이지 ▸";
            LayoutChoicePanel();
            if (open && focus) { _versionPageUrl.Focus(); }
        }

        private void ToggleManualLink(bool open, bool focus)
        {
            _manualOpen = open;
            _openManualLink.Text = open ? "다운로드 링크 붙여넣기 ▾" : "다운로드 링크 붙여넣기 ▸";
            LayoutChoicePanel();
            // The Visible check matters because the layout hides the manual row in version-only
            // mode even when _manualOpen is true.
            if (open && focus && _manualHref.Visible) { _manualHref.Focus(); }
        }

        private void ToggleRange(bool open, bool focus)
        {
            _rangeOpen = open;
            _openRange.Text = open ? "버전 범위 ▾" : "버전 범위 ▸";
            // The hint is refreshed before layout, so its wrapped height is measured on the
            // current text.
            UpdateRangeHint();
            LayoutChoicePanel();
            if (open && focus && _rangeInput.Visible) { _rangeInput.Focus(); }
        }

        /// <summary>
        /// Returns null when the user never edited the range. An edited but empty box gives "-", so
        /// that case can be told apart from no edit.
        /// </summary>
        private string RangeSent
        {
            get
            {
                if (!_rangeTouched) { return null; }
                string text = (_rangeInput.Text ?? "").Trim();
                return text.Length != 0 ? text : "-";
            }
        }

        /// <summary>
        /// An empty or whitespace-only range is accepted. Any other text must match RangeForm after
        /// trimming.
        /// </summary>
        internal static bool RangeAccepted(string text)
        {
            string trimmed = (text ?? "").Trim();
            return trimmed.Length == 0 || RangeForm.IsMatch(trimmed);
        }

        /// <summary>
        /// Builds one of three hints: a format warning, a no-range message, or the active range
        /// with where it came from. The source label depends on _rangeFrom being "Field" or "Rule",
        /// and otherwise on whether the user edited the box.
        /// </summary>
        private void UpdateRangeHint()
        {
            string text = (_rangeInput.Text ?? "").Trim();
            string hint;
            if (!RangeAccepted(text))
            {
                hint = "형식이 올바르지 않습니다 · 예: 6 → 6 계열만 · 6.4 → 6.4 계열만 · 6~7 → 6 · 7 계열 · 비우면 제한 없음";
            }
            else if (text.Length == 0)
            {
                hint = (_rangeTouched ? "범위 없음 (여기서 비움) · " : "범위 없음 · ") + RangeExample;
            }
            else
            {
                string source = _rangeFrom == "Field" ? "이 프로그램의 버전 범위"
                    : _rangeFrom == "Rule" ? "지금 설정의 버전 규칙에 고정된 숫자에서 읽음"
                    : _rangeTouched ? "여기서 정함" : "";
                hint = text + " 범위 안에서만 가장 최신 버전을 고릅니다" + (source.Length > 0 ? " (" + source + ")" : "")
                    + " · 적용하면 편집 화면의 '버전 범위'에 들어갑니다 · 예: 6 → 6 계열만 · 6.4 → 6.4 계열만 · 6~7 → 6 · 7 계열 · 비우면 제한 없음";
            }
            _rangeHint.Text = hint;
            // The hint turns to the warning colour only while the text fails RangeAccepted.
            _rangeHint.ForeColor = RangeAccepted(text) ? Theme.Muted : StatusToneLabel.ToneColor(StatusTone.Warning);
        }

        /// <summary>
        /// Does nothing when the user has already edited the range, so a new analysis never
        /// overwrites their entry. _settingRange is raised only around the programmatic assignment,
        /// and the finally block lowers it even if setting Text throws.
        /// </summary>
        private void ShowRangeOf(WebsiteHelperAnalysis analysis)
        {
            if (analysis == null || _rangeTouched) { return; }
            _settingRange = true;
            try
            {
                _rangeInput.Text = analysis.VersionRange ?? "";
            }
            finally
            {
                _settingRange = false;
            }
            _rangeFrom = analysis.VersionRangeFrom ?? "";
            // Opens the range row when the analysis supplies a range. ToggleRange already
            // refreshes the hint, hence the early return.
            if ((analysis.VersionRange ?? "").Length > 0 && !_rangeOpen)
            {
                ToggleRange(true, false);
                return;
            }
            UpdateRangeHint();
        }

        /// <summary>
        /// Always clears the chosen type, but re-lays the panel only if the row was visible.
        /// </summary>
        private void ClearReleaseType()
        {
            _releaseTypeChoice = "";
            if (!_releaseTypeRowShown) { return; }
            _releaseTypeRowShown = false;
            LayoutChoicePanel();
        }

        private void ShowReleaseTypes(WebsiteHelperPreview preview)
        {
            // The row is offered only when the preview found at least two release types and the
            // purpose is not version-only.
            bool show = preview != null && preview.ReleaseTypes.Count >= 2 && preview.Purpose != "VersionOnly";
            if (show)
            {
                // The combo index is set under _settingReleaseType, which the finally block
                // resets. "Newest" maps to index 1 and any other choice to 0.
                _settingReleaseType = true;
                try
                {
                    _releaseTypeCombo.SelectedIndex = preview.ReleaseTypeChoice == "Newest" ? 1 : 0;
                }
                finally
                {
                    _settingReleaseType = false;
                }
                // Release types with empty names are shown with a fixed label instead of a blank
                // between commas.
                string types = string.Join(", ", preview.ReleaseTypes.ConvertAll(t => (t ?? "").Length > 0 ? t : "구분 없음").ToArray());
                _releaseTypeHint.Text = "이 페이지의 배포 구분: " + types
                    + (_releaseTypeChoice.Length == 0 ? " · 지금 설정의 조건으로 정했습니다" : " · 여기서 고름")
                    + " · 제품 · 운영체제 · 아키텍처 조건은 그대로입니다";
            }
            // Re-lays the panel on a visibility change. When the row stays shown it re-lays
            // anyway, because the new hint text can wrap to a different height.
            if (show != _releaseTypeRowShown)
            {
                _releaseTypeRowShown = show;
                LayoutChoicePanel();
                return;
            }
            if (show) { LayoutChoicePanel(); }
        }

        private void ShowEntryRow(WebsiteHelperAnalysis analysis)
        {
            // Uses only the first entry point, and never shows the row for provider pages.
            bool show = analysis != null && analysis.EntryPoints.Count > 0 && !analysis.IsProviderPage;
            _entryShown = show;
            _entryRow.Visible = show;
            if (show)
            {
                WebsiteHelperEntryPoint entry = analysis.EntryPoints[0];
                _entryText.Text = "이 주소는 한 릴리스의 소개 글이라 다음 릴리스 글을 찾지 못할 수 있습니다. 같은 사이트의 "
                    + entry.KindLabel + "(" + entry.Url + ")에서 분석하면 최신 글을 따라갑니다.";
                _helperTip.SetToolTip(_entryText, _entryText.Text);
                _entryButton.FitWidth();
            }
            // Recalculates the minimum size and the row layout even when the row is hidden, so its
            // space is given back.
            UpdateBodyMinimum();
            _entryRow.PerformLayout();
        }

        internal bool RangeRowOpen { get { return _rangeOpen; } }

        internal string RangeText
        {
            get { return _rangeInput.Text; }
            // Opens the range row before filling it, so the text is never set into a hidden row.
            set
            {
                if (!_rangeOpen) { ToggleRange(true, false); }
                _rangeInput.Text = value ?? "";
            }
        }

        internal string RangeHintText { get { return _rangeHint.Text; } }

        internal bool ReleaseTypeRowShown { get { return _releaseTypeRowShown; } }

        internal string ReleaseTypeText { get { return Convert.ToString(_releaseTypeCombo.SelectedItem); } }

        internal int ReleaseTypeIndex
        {
            get { return _releaseTypeCombo.SelectedIndex; }
            set { _releaseTypeCombo.SelectedIndex = value; }
        }

        internal string ReleaseTypeHintText { get { return _releaseTypeHint.Text; } }

        internal bool EntryRowShown { get { return _entryShown; } }

        internal string EntryRowText { get { return _entryText.Text; } }

        internal string GitHubRowText { get { return _gitHubText.Text; } }

        internal string SelectedHref { get { return CurrentHref(); } }

        /// <summary>
        /// Step 0 focuses the address and selects it for overtyping. Step 1 focuses the file list
        /// only when it is shown and can take focus. Step 2 focuses the version choice. Any other
        /// step prefers Apply, then Test, and focuses nothing if both are disabled.
        /// </summary>
        private void FocusStep(int step)
        {
            switch (step)
            {
                case 0:
                    _url.Focus();
                    _url.SelectAll();
                    return;
                case 1:
                    if (!_split.Panel1Collapsed && _list.CanFocus) { _list.Focus(); }
                    return;
                case 2:
                    _versionChoice.Focus();
                    return;
                default:
                    if (_apply.Enabled)
                    {
                        _apply.Focus();
                        return;
                    }
                    if (_test.Enabled) { _test.Focus(); }
                    return;
            }
        }
    }
}
