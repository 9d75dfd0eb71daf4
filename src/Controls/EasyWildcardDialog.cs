/*
 * Runs a dialog that turns a release file name into a rule by replacing chosen parts of it, such
 * as a version number, with *. Replaced ranges are kept as spans over the file-name text, with an
 * undo stack of earlier span lists, and the rule text is rebuilt from them through
 * WildcardRuleBuilder. The _updating flag wraps every programmatic write to the two text boxes so
 * their TextChanged handlers can tell program edits from user edits. When a fetch delegate is
 * given, release file names load asynchronously, and UseRule keeps asking for a distinguishing
 * word until the rule matches at most one of them. Callers read the result from Rule and
 * ExcludeWords.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    // 파일명에서 버전처럼 바뀌는 부분을 직접 드래그 선택해 * 규칙을 만드는
    // 교육용 대화상자입니다 (wildcard 용어를 쓰지 않음).
    internal sealed class EasyWildcardDialog : ThemedDialog
    {
        private readonly TextBox _fileName;
        private readonly TextBox _preview;
        private readonly ThemedLabel _hint;
        private readonly ThemedLabel _match;
        private readonly FlatButton _autoFind;
        private readonly FlatButton _replace;
        private readonly FlatButton _undo;
        private readonly FlatButton _copy;
        private readonly FlatButton _use;
        private readonly FlatButton _cancel;
        private readonly FlatButton _loadFiles;
        private readonly ListBox _files;
        private readonly ThemedLabel _filesCaption;
        /// <summary>
        /// Source of the latest release file names; when null, the release list, its caption and
        /// its load button stay hidden and the dialog uses the shorter height.
        /// </summary>
        private readonly System.Func<Task<IList<string>>> _fetchReleaseFiles;
        /// <summary>
        /// Rule the caller already had, trimmed and never null, so length checks against it need no
        /// null test.
        /// </summary>
        private readonly string _currentRule;
        /// <summary>
        /// Kept in the order the fetch returned (trimmed, blanks dropped), unlike the list box,
        /// which shows Windows downloads first.
        /// </summary>
        private readonly List<string> _releaseNames = new List<string>();   // 최신 릴리스 파일명들
        /// <summary>
        /// Filled only by "-word" choices in UseRule; every listed word drops the release files it
        /// matches from RemainingMatches.
        /// </summary>
        private readonly List<string> _excludeWords = new List<string>();   // 여러 파일일 때 직접 고른 구분 단어
        /// <summary>
        /// Character ranges in _fileName.Text that BuildRule replaces with *; they are only
        /// meaningful for the current file name text, so every file-name change resets them.
        /// </summary>
        private List<WildcardRuleBuilder.Span> _spans = new List<WildcardRuleBuilder.Span>();
        /// <summary>
        /// Each entry is a copy of _spans taken before one replacement, so one Undo pops back
        /// exactly one replacement.
        /// </summary>
        private readonly Stack<List<WildcardRuleBuilder.Span>> _history = new Stack<List<WildcardRuleBuilder.Span>>();
        /// <summary>
        /// True while code writes to _fileName or _preview; the TextChanged handlers return early
        /// so a program write neither resets state nor counts as a user edit.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Once set, RefreshPreview leaves _preview alone so a hand-edited or narrowed rule is not
        /// overwritten by a rebuild from _spans.
        /// </summary>
        private bool _previewEditedByUser;

        public EasyWildcardDialog(string initialFileName, string currentRule, System.Func<Task<IList<string>>> fetchReleaseFiles)
        {
            _fetchReleaseFiles = fetchReleaseFiles;
            _currentRule = (currentRule ?? "").Trim();

            Text = "파일명으로 쉬운 선택 규칙 만들기";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // 최신 릴리스 파일 목록을 불러올 수 있을 때는
            // 파일 목록까지 한 화면에 버튼 짤림 없이 보이도록 더 큰 기본 크기를 씁니다.
            ClientSize = Theme.S(760, fetchReleaseFiles == null ? 470 : 648);
            AutoScroll = true;

            var title = new ThemedLabel { Text = "쉬운 파일 선택 규칙 만들기", Role = "section", AutoSize = true };
            var intro = new ThemedLabel { Text = "파일명에서 버전처럼 바뀌는 부분을 *로 바꿉니다.", Role = "muted", AutoSize = true };
            var steps = new ThemedLabel
            {
                Text = "1. 현재 Github 파일명을 확인합니다 (자동으로 채워졌다면 그대로 두세요).\r\n"
                     + "2. 바뀌는 버전 숫자를 드래그해 선택하거나 '버전 부분 자동 찾기'를 누릅니다.\r\n"
                     + "3. '선택 부분을 *로 바꾸기'를 누르면 규칙이 완성됩니다. 선택이 없으면 버전 부분을 자동으로 바꿉니다.",
                Role = "muted",
                AutoSize = false
            };

            var fileLabel = new ThemedLabel { Text = "현재 Github 파일명:", Role = "caption", AutoSize = true };
            _fileName = new TextBox { Font = Theme.Font(11.5f), HideSelection = false, BorderStyle = BorderStyle.FixedSingle };
            _hint = new ThemedLabel
            {
                Text = "버전 숫자를 직접 드래그하거나, 아래 자동 찾기 버튼을 누르세요.",
                Role = "status",
                AutoSize = false,
                AutoEllipsis = true,
                ForeColor = Theme.Accent
            };
            _autoFind = new FlatButton("버전 부분 자동 찾기", ButtonVariant.Secondary, Glyph.Search);
            _replace = new FlatButton("선택 부분을 *로 바꾸기", ButtonVariant.Secondary, Glyph.Edit);
            _undo = new FlatButton("되돌리기", ButtonVariant.Ghost, Glyph.Refresh) { Enabled = false };

            var generatedLabel = new ThemedLabel { Text = "완성된 쉬운 규칙:", Role = "caption", AutoSize = true };
            _preview = new TextBox { Font = Theme.Font(11.5f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle };
            _copy = new FlatButton("완성된 규칙 클립보드로 복사", ButtonVariant.Secondary, Glyph.Check);
            _match = new ThemedLabel { Role = "status", AutoSize = false, AutoEllipsis = true, ForeColor = Theme.Muted };

            _filesCaption = new ThemedLabel
            {
                Text = "최신 Github 릴리스 파일 (클릭하면 위 파일명에 넣습니다)",
                Role = "caption",
                AutoSize = true,
                Visible = fetchReleaseFiles != null
            };
            _loadFiles = new FlatButton("Github에서 불러오기", ButtonVariant.Ghost, Glyph.Download) { Visible = fetchReleaseFiles != null };
            _files = new ListBox
            {
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.BodyFont,
                Visible = fetchReleaseFiles != null
            };

            _use = new FlatButton("이 규칙 사용", ButtonVariant.Primary, Glyph.Check);
            _cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };

            foreach (var label in new[] { title, intro, steps, fileLabel, _hint, generatedLabel, _match, _filesCaption })
            {
                label.ApplyTheme();
            }

            Controls.AddRange(new Control[]
            {
                title, intro, steps, fileLabel, _fileName, _hint, _autoFind, _replace, _undo,
                _copy, generatedLabel, _preview, _match, _filesCaption, _loadFiles, _files, _use, _cancel
            });
            AcceptButton = _use;
            CancelButton = _cancel;

            // If Theme.S returns its argument unchanged, left is 22 and contentWidth is 760 - 44 =
            // 716; y then runs down the form as each row is placed.
            int left = Theme.S(22), contentWidth = ClientSize.Width - left * 2, y = Theme.S(16);
            title.Location = new Point(left, y); y += Theme.S(34);
            intro.Location = new Point(left, y); y += Theme.S(30);
            steps.SetBounds(left, y, contentWidth, Theme.S(64)); y += Theme.S(72);
            fileLabel.Location = new Point(left, y); y += Theme.S(26);
            _fileName.SetBounds(left, y, contentWidth, _fileName.Height);
            y += _fileName.Height + Theme.S(8);
            _hint.SetBounds(left, y, contentWidth, Theme.S(24));
            y += Theme.S(30);

            // The three action buttons sit side by side, each starting 8 (scaled) past the
            // previous button's own width.
            int bx = left;
            foreach (var button in new[] { _autoFind, _replace, _undo })
            {
                button.Height = Theme.S(36);
                button.Location = new Point(bx, y);
                bx += button.Width + Theme.S(8);
            }
            y += Theme.S(50);

            generatedLabel.Location = new Point(left, y); y += Theme.S(26);
            _copy.Height = Theme.S(36);
            // Centers the preview box against the taller copy button: with a 36-high button and a
            // 26-high box the box starts 5 below y, and its width leaves room for the button plus
            // a 10 gap.
            _preview.SetBounds(left, y + (_copy.Height - _preview.Height) / 2, contentWidth - _copy.Width - Theme.S(10), _preview.Height);
            _copy.Location = new Point(left + contentWidth - _copy.Width, y);
            y += _copy.Height + Theme.S(6);
            _match.SetBounds(left, y, contentWidth, Theme.S(24));
            y += Theme.S(34);

            // The release caption, load button and list only take up vertical space when a fetch
            // delegate exists.
            if (fetchReleaseFiles != null)
            {
                _filesCaption.Location = new Point(left, y + Theme.S(6));
                _loadFiles.Height = Theme.S(32);
                _loadFiles.Location = new Point(left + contentWidth - _loadFiles.Width, y);
                y += Theme.S(38);
                _files.SetBounds(left, y, contentWidth, Theme.S(150));
                y += Theme.S(160);
            }

            _cancel.Height = _use.Height = Theme.S(38);
            // Use and Cancel are placed from the bottom of the client area rather than from y, so
            // they stay at the same place whether or not the release section is shown.
            _cancel.Location = new Point(left + contentWidth - _cancel.Width, ClientSize.Height - Theme.S(56));
            _use.Location = new Point(_cancel.Left - Theme.S(8) - _use.Width, _cancel.Top);

            _fileName.TextChanged += delegate
            {
                // Check this before touching state: setting _updating around a write is what keeps
                // SetFileName and RefreshPreview from triggering this reset.
                if (_updating)
                {
                    // 프로그램이 파일명을 넣는 중에는 상태를 그대로 둡니다.
                    return;
                }
                // A typed edit invalidates everything tied to the old text: span indices, undo
                // snapshots, chosen exclude words and the manual-edit flag; the preview is then
                // rebuilt from the new name.
                _excludeWords.Clear();   // 파일명이 바뀌면 예전에 고른 구분 단어는 무효
                _history.Clear();
                _spans = new List<WildcardRuleBuilder.Span>();
                _previewEditedByUser = false;
                RefreshPreview();
            };
            _preview.TextChanged += delegate
            {
                if (_updating)
                {
                    // 프로그램이 *로 바꾼 결과를 넣는 중입니다. 사용자 수정으로 오인하지 않습니다.
                    return;
                }
                // 규칙을 직접 고치면 이후 버튼 기반 수정 대신 직접 입력만 따릅니다.
                _previewEditedByUser = true;
                // Only the match line is refreshed, not the preview, so the user's own text stays
                // as typed.
                RefreshMatch();
            };
            _autoFind.Click += delegate { AutoFind(true); };
            _replace.Click += delegate { ReplaceSelection(); };
            _undo.Click += delegate { Undo(); };
            _copy.Click += delegate { CopyRule(); };
            _use.Click += delegate { UseRule(); };
            _files.SelectedIndexChanged += delegate
            {
                string chosen = _files.SelectedItem as string;
                // SetFileName writes the name under _updating, so choosing a list item goes
                // through SetFileName's reset instead of this TextChanged handler.
                if (!string.IsNullOrEmpty(chosen)) SetFileName(chosen, "릴리스 파일을 넣었습니다. 버전 부분을 찾거나 선택해 *로 바꾸세요.");
            };
            _loadFiles.Click += async delegate { await LoadReleaseFilesAsync(); };

            // Both initial writes run under _updating so neither TextChanged handler fires; the
            // one RefreshMatch call then shows the starting match state.
            _updating = true;
            _fileName.Text = (initialFileName ?? "").Trim();
            _preview.Text = InitialPreview(_fileName.Text);
            _updating = false;
            RefreshMatch();

            Shown += async delegate
            {
                _fileName.Focus();
                // Puts the caret after the prefilled name instead of selecting all of it, so a
                // drag selection can start right away.
                _fileName.SelectionStart = _fileName.TextLength;
                // An empty starting name with a fetch source loads the release list at once;
                // FillReleaseFiles may then fill the name from it.
                if (_fileName.TextLength == 0 && _fetchReleaseFiles != null)
                {
                    await LoadReleaseFilesAsync();   // 비우기로 시작하면 최신 릴리스명을 바로 보여줌
                }
            };
        }

        // 양식을 현재 화면 작업 영역에 맞춰 한 화면에 다 들어오도록 합니다.
        protected override void OnLoad(EventArgs e)
        {
            // The base load runs first, then FitToWorkingArea adjusts the size that the
            // constructor set.
            base.OnLoad(e);
            FitToWorkingArea();
        }

        public string Rule
        {
            // The preview text, trimmed and never null; every emptiness check, match check and
            // clipboard copy in the dialog reads this value.
            get { return (_preview.Text ?? "").Trim(); }
        }

        public IList<string> ExcludeWords
        {
            // A read-only view over the live list, so later changes to the list show through the
            // returned object.
            get { return _excludeWords.AsReadOnly(); }
        }

        // 회귀 테스트가 사용자가 구분 단어를 고른 상황(여러 파일 대화상자)을 재현하는 데만 씁니다.
        internal Func<IList<string>, IList<string>, IList<string>, string> VariantChoiceOverride { get; set; }

        // 회귀 테스트 전용입니다. 화면을 그리지 않고도 입력/출력/선택/상태를 직접 검증합니다.
        internal string FileNameText { get { return _fileName.Text; } set { _fileName.Text = value ?? ""; } }   // test-only: readback
        /// <summary>
        /// Setting FileNameText does not set _updating, so it runs the same TextChanged reset as
        /// typing.
        /// </summary>
        internal string PreviewText { get { return _preview.Text; } }   // test-only: readback
        internal string HintText { get { return _hint.Text; } }   // test-only: readback
        internal string MatchText { get { return _match.Text; } }   // test-only: readback
        internal void SelectFileNamePart(int start, int length) { _fileName.Select(start, length); }   // test-only: drag-equivalent selection
        internal void PerformAutoFind() { AutoFind(true); }   // test-only: rendered button path
        internal void PerformReplace() { ReplaceSelection(); }   // test-only: rendered button path
        internal void PerformUndo() { Undo(); }   // test-only: rendered button path
        internal bool PerformCopy() { return CopyRule(); }   // test-only: rendered copy button path
        internal void PerformUse() { UseRule(); }   // test-only: rendered apply button path
        internal void ShowReleaseFiles(IList<string> names) { FillReleaseFiles(names); }   // test-only: pasted-file UX path
        // 선택/자동 찾기의 실제 결과를 테스트에서 읽기 위한 값입니다.
        internal int SelectionStartForTest { get { return _fileName.SelectionStart; } }
        /// <summary>
        /// Together with SelectionStartForTest, this exposes the range that AutoFind selected or
        /// that SelectFileNamePart set.
        /// </summary>
        internal int SelectionLengthForTest { get { return _fileName.SelectionLength; } }

        // 현재 규칙이 있고 파일명이 비었거나 그 규칙과 일치하면 현재 규칙을 그대로 씁니다.
        // 일치하지 않으면 입력한 파일명 자체를 규칙으로 엽니다.
        private string InitialPreview(string fileName)
        {
            // For example, with current rule "app-*.zip" and file name "app-1.2.zip", the rule is
            // kept whenever Matches reports a match; an empty current rule always falls through to
            // the raw file name.
            if (_currentRule.Length > 0 && (fileName.Length == 0 || WildcardRuleBuilder.Matches(_currentRule, fileName)))
            {
                return _currentRule;
            }
            return fileName;
        }

        // 파일명을 새로 채우면 이전 선택/바꾸기/되돌리기 상태를 비웁니다.
        private void SetFileName(string name, string hint)
        {
            // The name is written under _updating so TextChanged does not run; the same reset is
            // then done here explicitly, followed by the hint and button state.
            _updating = true;
            _fileName.Text = name ?? "";
            _updating = false;
            _excludeWords.Clear();   // 파일명이 바뀌면 예전에 고른 구분 단어는 무효
            _history.Clear();
            _spans = new List<WildcardRuleBuilder.Span>();
            _previewEditedByUser = false;
            // The preview write is guarded as well, so it is not taken for a user edit.
            _updating = true;
            _preview.Text = InitialPreview(_fileName.Text);
            _updating = false;
            RefreshMatch();
            SetHint(hint, Theme.Accent);
            UpdateButtons();
        }

        private void AutoFind(bool applyToPreview)
        {
            string text = _fileName.Text ?? "";
            // A name of only spaces counts as empty, because the spans would index into text that
            // holds no usable name.
            if (text.Trim().Length == 0)
            {
                SetHint("먼저 현재 Github 파일명을 넣어주세요.", Theme.Warning);
                _fileName.Focus();
                return;
            }

            // WildcardRuleBuilder decides what counts as the version part; an empty span means it
            // found none.
            WildcardRuleBuilder.Span span = WildcardRuleBuilder.FindVersionSpan(text);
            if (span.IsEmpty)
            {
                SetHint("버전 부분을 자동으로 찾지 못했습니다. 바뀌는 부분을 직접 드래그해 선택해주세요.", Theme.Warning);
                _fileName.Focus();
                return;
            }

            _fileName.Focus();
            // Selects the found range in the name box so the user sees what will be replaced, even
            // when applyToPreview is false.
            _fileName.Select(span.Start, span.Length);
            if (applyToPreview) ApplySpan(span);
            // The hint quotes the matched substring; span.Start and span.Length index the same
            // text that was passed to FindVersionSpan.
            SetHint("찾은 버전 부분: " + text.Substring(span.Start, span.Length) + "  →  *로 바꾼 규칙을 아래에 만들었습니다. 다르면 직접 선택해 바꾸세요.", Theme.Success);
        }

        private void ReplaceSelection()
        {
            int start = _fileName.SelectionStart;
            int length = _fileName.SelectionLength;
            // With no drag selection the button falls back to automatic detection, which matches
            // step 3 of the on-screen instructions.
            if (length <= 0)
            {
                AutoFind(true);
                return;
            }
            // SelectionStart and SelectionLength are indices into _fileName.Text, the same text
            // BuildRule later cuts up.
            ApplySpan(new WildcardRuleBuilder.Span(start, length));
            SetHint("완성됨: 선택한 부분을 *로 바꿨습니다.", Theme.Success);
        }

        private void ApplySpan(WildcardRuleBuilder.Span span)
        {
            // The snapshot is a copy, so AddSpan's result can replace _spans without changing what
            // Undo will restore.
            _history.Push(new List<WildcardRuleBuilder.Span>(_spans));
            _spans = WildcardRuleBuilder.AddSpan(_spans, span);
            // A new replacement takes back control of the preview from any earlier hand edit.
            _previewEditedByUser = false;
            RefreshPreview();
        }

        private void Undo()
        {
            // Empty history is a no-op; UpdateButtons keeps the button disabled in that state, and
            // this guard covers calls made without the button.
            if (_history.Count == 0) return;
            // For example, after two replacements History holds [] and [span1]; Undo restores
            // [span1] and leaves one entry, so the button stays enabled.
            _spans = _history.Pop();
            _previewEditedByUser = false;
            RefreshPreview();
            SetHint(_spans.Count == 0 ? "되돌렸습니다. 원래 파일명 그대로입니다." : "마지막 바꾸기를 되돌렸습니다.", Theme.Muted);
        }

        private void RefreshPreview()
        {
            if (!_previewEditedByUser)
            {
                _updating = true;
                // With no spans the preview falls back to InitialPreview, so undoing every
                // replacement brings back the caller's rule or the plain name.
                _preview.Text = _spans.Count == 0
                    ? InitialPreview(_fileName.Text ?? "")
                    : WildcardRuleBuilder.BuildRule(_fileName.Text ?? "", _spans);
                _updating = false;
            }
            RefreshMatch();
            UpdateButtons();
        }

        private void RefreshMatch()
        {
            string rule = Rule;
            string fileName = (_fileName.Text ?? "").Trim();
            // The checks run in order: empty rule, then empty file name, then a match test against
            // the trimmed name, each setting the text and the color.
            if (rule.Length == 0)
            {
                _match.Text = "규칙이 비어 있습니다.";
                _match.ForeColor = Theme.Warning;
            }
            else if (fileName.Length == 0)
            {
                _match.Text = WildcardRuleBuilder.IsWildcard(rule)
                    ? "규칙: " + rule
                    : "파일명을 넣으면 규칙과 일치하는지 바로 확인합니다.";
                _match.ForeColor = Theme.Muted;
            }
            else if (WildcardRuleBuilder.Matches(rule, fileName))
            {
                // An exact match without * is shown as a warning, since that rule only fits this
                // one version.
                _match.Text = WildcardRuleBuilder.IsWildcard(rule)
                    ? "✓ 현재 파일명과 일치합니다. 다음 버전 파일도 이 규칙으로 찾습니다."
                    : "현재 파일명과 똑같습니다. 버전이 바뀌면 찾지 못하므로 버전 부분을 *로 바꾸세요.";
                _match.ForeColor = WildcardRuleBuilder.IsWildcard(rule) ? Theme.Success : Theme.Warning;
            }
            else
            {
                _match.Text = "✗ 현재 파일명과 일치하지 않습니다. 규칙을 확인하세요.";
                _match.ForeColor = Theme.Danger;
            }

            // 최신 릴리스 파일 목록이 있으면 규칙이 그중 여러 파일과 일치하는지 경고합니다.
            List<string> remaining = RemainingMatches();
            // This warning replaces whatever the chain above wrote, so an ambiguous rule is
            // flagged even when it matches the current name.
            if (WildcardRuleBuilder.IsWildcard(rule) && remaining.Count > 1)
            {
                _match.Text = "⚠ 이 규칙은 최신 릴리스 파일 " + remaining.Count + "개와 일치합니다("
                    + string.Join(", ", remaining.ToArray()) + ") · '이 규칙 사용'에서 구분 단어를 고르세요.";
                _match.ForeColor = Theme.Warning;
            }
        }

        // 현재 규칙과 직접 고른 구분 단어까지 적용하고도 일치하는 최신 릴리스 파일들
        private List<string> RemainingMatches()
        {
            List<string> matches = WildcardRuleBuilder.MatchingFiles(Rule, _releaseNames);
            // With no exclude words the WildcardRuleBuilder result is returned unfiltered.
            if (_excludeWords.Count == 0) return matches;
            return matches.FindAll(file =>
            {
                foreach (string word in _excludeWords)
                {
                    // A file is dropped as soon as any exclude word's pattern matches it, ignoring
                    // case.
                    if (Regex.IsMatch(file, WildcardRuleBuilder.ExcludePatternFor(word), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        return false;
                }
                return true;
            });
        }

        // 구분되지 않은 첫 파일을 말없이 새 규칙으로 확정하지 않고, 받을 파일(chosen)을
        // 가리는 단어를 사용자에게 묻습니다: "+단어" = 그 단어를 남긴 규칙으로 바꾸기,
        // "-단어" = 그 단어가 든 파일을 제외 규칙에 추가. 선택이 없으면 ""(=사용 안 함).
        private string AskVariant(string chosen, IList<string> matching, IList<string> include, IList<string> exclude)
        {
            using (var dialog = new ThemedDialog())
            using (var list = new ListBox())
            {
                dialog.Text = "규칙이 여러 파일과 일치합니다";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.ClientSize = Theme.S(640, 360);

                var intro = new ThemedLabel
                {
                    Text = "규칙 '" + Rule + "'에 맞는 최신 릴리스 파일:\r\n  "
                        + string.Join("\r\n  ", new List<string>(matching).ToArray())
                        + "\r\n\r\n받을 파일(" + (chosen.Length > 0 ? chosen : "위 파일명")
                        + ")을 구분할 단어를 고르세요. 첫 파일을 임의로 고르지 않습니다.",
                    Role = "body", AutoSize = false,
                    UseMnemonic = false   // '_'(버전 구분자 등)를 단축키용 기호가 아니라 글자 그대로 표시
                };
                intro.SetBounds(Theme.S(16), Theme.S(12), Theme.S(608), Theme.S(150));
                intro.ApplyTheme();

                list.SetBounds(Theme.S(16), Theme.S(168), Theme.S(608), Theme.S(124));
                list.Font = Theme.BodyFont;
                list.IntegralHeight = false;
                // values stays index-aligned with list.Items: a word is added to both or to
                // neither, so list.SelectedIndex can look up the "+word" or "-word" code.
                var values = new List<string>();
                foreach (string word in include)
                {
                    string necessary = WildcardRuleBuilder.RuleKeepingWord(chosen, word);
                    // Skipping such a word in both lists keeps the indices aligned and never
                    // offers a choice that UseRule could not apply.
                    if (necessary.Length == 0) continue;   // 이 단어로는 규칙을 만들 수 없음
                    values.Add("+" + word);
                    list.Items.Add("'" + word + "'가 든 파일만 받기 → 규칙 " + necessary);
                }
                foreach (string word in exclude)
                {
                    values.Add("-" + word);
                    list.Items.Add("'" + word + "'가 든 파일은 빼기 → 제외할 파일 규칙에 추가");
                }
                // Preselects the first choice so Enter accepts it; with no choices OK is disabled
                // and only Cancel can close the dialog.
                if (list.Items.Count > 0) list.SelectedIndex = 0;

                var ok = new FlatButton("이 구분 사용", ButtonVariant.Primary, Glyph.Check) { DialogResult = DialogResult.OK, Enabled = list.Items.Count > 0 };
                var cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
                cancel.Location = new Point(dialog.ClientSize.Width - Theme.S(16) - cancel.Width, Theme.S(304));
                ok.Location = new Point(cancel.Left - Theme.S(8) - ok.Width, Theme.S(304));

                dialog.Controls.AddRange(new Control[] { intro, list, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // Cancel, or OK with nothing selected, returns "", which UseRule treats as no
                // choice.
                return dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0
                    ? values[list.SelectedIndex] : "";
            }
        }

        private void UpdateButtons()
        {
            // Tied to undo history only, so it is re-evaluated after every change to _history made
            // through RefreshPreview or SetFileName.
            _undo.Enabled = _history.Count > 0;
        }

        private bool CopyRule()
        {
            string rule = Rule;
            if (rule.Length == 0)
            {
                SetHint("복사할 규칙이 없습니다.", Theme.Warning);
                return false;
            }
            // A clipboard failure is reported in the hint and returns false instead of
            // propagating.
            try
            {
                Clipboard.SetText(rule);
                SetHint("✓ 클립보드에 복사했습니다: " + rule, Theme.Success);
                return true;
            }
            catch (Exception ex)
            {
                SetHint("클립보드 복사 실패: " + ex.Message, Theme.Danger);
                return false;
            }
        }

        private void UseRule()
        {
            // An empty rule is refused before any release checks run.
            if (Rule.Length == 0)
            {
                SetHint("사용할 규칙이 비어 있습니다.", Theme.Warning);
                return;
            }

            // 규칙이 최신 릴리스 파일 여러 개에 일치하면 받을 파일을 고를 수 없으니,
            // 받을 파일을 가리는 단어로 규칙을 구체화하거나
            // 다른 파일을 제외하도록 제외 단어를 고르게 합니다 — 첫 파일을 임의로 확정하지 않음
            for (List<string> matching = RemainingMatches();
                 WildcardRuleBuilder.IsWildcard(Rule) && matching.Count > 1;
                 matching = RemainingMatches())
            {
                // The name is re-read on each pass; DistinguishingWords fills include and exclude
                // with words that can separate it from the other matching files.
                string fileName = (_fileName.Text ?? "").Trim();
                var include = new List<string>();
                var exclude = new List<string>();
                WildcardRuleBuilder.DistinguishingWords(fileName, matching, include, exclude);

                // A set VariantChoiceOverride replaces the prompt, and a null from it is treated
                // as "".
                string choice = VariantChoiceOverride == null ? AskVariant(fileName, matching, include, exclude) : (VariantChoiceOverride(matching, include, exclude) ?? "");
                // Anything shorter than two characters has no word after the +/- sign, so the rule
                // is not accepted and the dialog stays open.
                if (choice.Length < 2)
                {
                    RefreshMatch();
                    SetHint("규칙이 최신 릴리스 파일 " + matching.Count + "개와 일치해 사용하지 않았습니다 · 구분 단어를 고르거나 규칙을 더 구체적으로 바꾸세요.", Theme.Warning);
                    return;
                }
                string word = choice.Substring(1);
                // "+word" rewrites the rule around the chosen file name; "-word" adds an exclude
                // word, and a word already listed is not added twice.
                if (choice[0] == '+')
                {
                    // 그 단어를 남긴 규칙으로 바꿉니다
                    string narrowed = WildcardRuleBuilder.RuleKeepingWord(fileName, word);
                    if (narrowed.Length == 0)
                    {
                        SetHint("'" + word + "'를 남긴 규칙을 만들지 못했습니다 · 규칙을 직접 고치세요.", Theme.Warning);
                        return;
                    }
                    // The narrowed rule is written under _updating, so the manual-edit flag is set
                    // here by hand to stop RefreshPreview from rebuilding over it.
                    _updating = true;
                    _preview.Text = narrowed;
                    _updating = false;
                    _previewEditedByUser = true;
                }
                else if (!_excludeWords.Contains(word))
                {
                    _excludeWords.Add(word);
                }
                // 실제로 일치하는 파일 수를 줄이지 않는 구분은 거부
                List<string> after = RemainingMatches();
                // The loop only continues when the match count strictly drops, so it cannot repeat
                // forever; a duplicate exclude word or a narrowing that keeps every match is
                // refused here.
                if (after.Count >= matching.Count)
                {
                    RefreshMatch();
                    SetHint("고른 구분으로 일치하는 파일이 줄지 않았습니다 · 다른 구분 단어를 고르세요.", Theme.Warning);
                    return;
                }
            }

            // Reached once the rule has no * or matches at most one remaining release file; the
            // dialog then closes with OK.
            RefreshMatch();
            DialogResult = DialogResult.OK;
            Close();
        }
        // 최신 Github 릴리스 파일명 목록을 불러옵니다(async — UI를 멈추지 않음)
        private async Task LoadReleaseFilesAsync()
        {
            if (_fetchReleaseFiles == null) return;
            // Disabled while the fetch is pending so a second click cannot start an overlapping
            // load.
            _loadFiles.Enabled = false;
            SetHint("Github 최신 릴리스 파일 목록을 불러오는 중...", Theme.Muted);
            try
            {
                IList<string> names = await _fetchReleaseFiles();
                // The form may have been closed while awaiting, so no control is touched once it
                // is disposed.
                if (IsDisposed) return;
                FillReleaseFiles(names);
            }
            catch (Exception ex)
            {
                // Fetch errors only become a hint; typing or pasting a name still works without
                // the list.
                if (!IsDisposed) SetHint("릴리스 파일을 불러오지 못했습니다: " + ex.Message + " · 파일명을 직접 붙여 넣어도 됩니다.", Theme.Warning);
            }
            finally
            {
                if (!IsDisposed) _loadFiles.Enabled = true;
            }
        }

        // 목록을 채운 뒤: Windows 다운로드(.exe/.zip/.7z/.msi) 먼저 · 현재 규칙과
        // 일치하는 파일이 있으면 그것을, 없으면 x64용(또는 첫 Windows 파일)을 자동으로 넣어
        // "규칙 사용"을 눌러도 엉뚱한 파일(.dmg·.rpm·.deb 등)이 채택되지 않게 합니다.
        private void FillReleaseFiles(IList<string> names)
        {
            var list = new List<string>();
            if (names != null)
            {
                foreach (string n in names)
                {
                    if (!string.IsNullOrWhiteSpace(n)) list.Add(n.Trim());
                }
            }
            _releaseNames.Clear();
            _releaseNames.AddRange(list);   // 여러 파일 중 하나를 고르는 규칙을 구체화할 때 씁니다.
            // The list box shows Windows downloads first, keeping the original order within each
            // group, while _releaseNames keeps the fetched order.
            List<string> windows = list.FindAll(IsWindowsDownload);
            List<string> others = list.FindAll(n => !IsWindowsDownload(n));
            _files.BeginUpdate();
            _files.Items.Clear();
            foreach (string n in windows) _files.Items.Add(n);
            foreach (string n in others) _files.Items.Add(n);
            _files.EndUpdate();

            if (_files.Items.Count == 0)
            {
                SetHint("최신 릴리스에 파일이 없습니다. 파일명을 직접 붙여 넣으세요.", Theme.Warning);
                return;
            }

            int chosen = -1;
            // The first displayed file that matches the current rule wins; the loop stops once
            // chosen is set.
            for (int i = 0; i < _files.Items.Count && chosen < 0; i++)
            {
                // 현재 규칙에 일치하는 릴리스 파일을 입력칸에 넣습니다.
                if (_currentRule.Length > 0 && WildcardRuleBuilder.Matches(_currentRule, (string)_files.Items[i])) chosen = i;
            }
            // 현재 규칙이 릴리스 파일명 체계가 바뀌어 더는 일치하지 않더라도, 최신 릴리스에
            // 파일이 하나뿐이면 그 파일이 새 체계의 기준 파일이므로 그대로 넣습니다(규칙이
            // 실제로 그 파일과 맞는지는 대화상자의 일치 표시가 알려줍니다).
            if (chosen < 0 && _files.Items.Count == 1) chosen = 0;
            bool chosenIsWindowsDownload = false;
            if (chosen < 0)
            {
                // The x64 fallback only runs when nothing was chosen above; for ["app.dmg",
                // "app-x64.zip", "app-arm64.zip"] the display order is app-x64.zip, app-arm64.zip,
                // app.dmg and index 0 is picked, since "arm64" matches none of the patterns.
                for (int i = 0; i < _files.Items.Count && chosen < 0; i++)
                {
                    var name = ((string)_files.Items[i]).ToLowerInvariant();
                    if (IsWindowsDownload(name) && Regex.IsMatch(name, @"x64|x86_64|win64|amd64")) chosen = i;
                }
                // Without a 64-bit match, the first listed file is used only if it is a Windows
                // download, which it is whenever any Windows download exists.
                if (chosen < 0 && _files.Items.Count > 0 && IsWindowsDownload((string)_files.Items[0])) chosen = 0;
                // Only this fallback path sets the flag, so a file chosen by the current rule or
                // as the only file gets the generic hint below.
                chosenIsWindowsDownload = chosen >= 0;
            }
            // The list only fills the name box when it is empty, so a name the user already gave
            // is never replaced.
            if (chosen >= 0 && (_fileName.Text ?? "").Trim().Length == 0)
            {
                // The SelectedIndexChanged handler runs SetFileName, whose hint is then
                // overwritten by one of the two hints that follow.
                _files.SelectedIndex = chosen;   // 위의 SelectedIndexChanged가 파일명을 채움
                if (chosenIsWindowsDownload)
                {
                    SetHint("릴리스 파일 " + _files.Items.Count + "개 중 Windows 64비트 파일을 넣었습니다. 다른 파일이면 아래 목록에서 고르세요.", Theme.Accent);
                    return;
                }
            }
            SetHint("릴리스 파일 " + _files.Items.Count + "개를 불러왔습니다. 원하는 파일을 클릭하세요.", Theme.Accent);
        }

        private static bool IsWindowsDownload(string name)
        {
            var n = (name ?? "").ToLowerInvariant();
            // The lower-cased name is tested only for the .exe, .zip, .7z and .msi extensions, so
            // "Setup.EXE" counts and "app.tar.gz" does not.
            return n.EndsWith(".exe") || n.EndsWith(".zip") || n.EndsWith(".7z") || n.EndsWith(".msi");
        }

        private void SetHint(string text, Color color)
        {
            // A null text becomes empty, and the color is set along with it.
            _hint.Text = text ?? "";
            _hint.ForeColor = color;
        }
    }
}
