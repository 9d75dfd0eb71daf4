/*
 * A dialog where the user pastes a phrase that contains a program version. It sends that phrase,
 * together with either the page already read or another URL, to an injected analyzer delegate, and
 * offers the returned result as a rule. FindAsync builds a WebsiteHelperPhraseRequest from the
 * inputs and any earlier answer, then awaits the analyzer under a cancellation source. Mark
 * highlights the numbers in the phrase, AskIfNeeded shows a follow-up choice, and ShowResult
 * writes the summary. Choosing an item stores a version or a place and runs FindAsync again. Any
 * input edit calls ResultOutdated, which drops the last result, and the _busy flag blocks re-entry
 * while an analysis is pending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed class VersionPhraseDialog : ThemedDialog
    {
        /// <summary>
        /// Shown in the label at the top of the dialog; being internal, the same wording is
        /// reachable from elsewhere in the assembly.
        /// </summary>
        internal const string Guide =
            "사이트에서 프로그램 이름과 버전이 함께 적힌 문구를 복사해 넣으세요. " +
            "숫자만 넣어도 찾을 수 있지만 주변 글자가 있으면 더 정확합니다.";

        /// <summary>
        /// Called once per search with a null progress argument; when it is null, FindAsync returns
        /// false without doing anything.
        /// </summary>
        private readonly Func<WebsiteHelperPhraseRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperPhraseResult>> _analyzer;
        private readonly string _pageUrl;
        /// <summary>
        /// Normalized to "" in the constructor; when empty, FindAsync may ask for rendering and its
        /// status says the page must be read.
        /// </summary>
        private readonly string _plainText;
        private readonly string _extraHosts;

        private readonly TextBox _phrase;
        private readonly RadioButton _onPage;
        private readonly RadioButton _onOther;
        private readonly TextBox _otherUrl;
        private readonly FlatButton _find;
        private readonly RichTextBox _marked;
        private readonly Label _question;
        private readonly ComboBox _choices;
        private readonly TextBox _result;
        private readonly CheckBox _showRule;
        private readonly FlatButton _make;
        private readonly FlatButton _close;
        private readonly OperationStatusPill _status;

        /// <summary>
        /// Latest non-null analyzer result; null before the first search, after a failed call and
        /// after any input edit. Make, ChooseAsync and MarkedNumbers all depend on it.
        /// </summary>
        private WebsiteHelperPhraseResult _last;
        /// <summary>
        /// Answers to a follow-up question, sent with the next request; they are reset whenever the
        /// phrase text changes.
        /// </summary>
        private string _chosenVersion = "";
        /// <summary>
        /// -1 means no place was chosen; otherwise it is the combo index, which matches the index
        /// in _last.Places.
        /// </summary>
        private int _chosenPlace = -1;
        /// <summary>
        /// True only while the analyzer is awaited; ResultOutdated, FindAsync, ChooseAsync and Make
        /// do nothing while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Replaced for every search; OnFormClosing cancels it and Dispose releases it.
        /// </summary>
        private CancellationTokenSource _stop;
        /// <summary>
        /// Kept so the Resize handler and later relayouts reach the same label that the constructor
        /// laid out.
        /// </summary>
        private readonly Label _guideLabel;

        /// <summary>
        /// Set only by Make, so it stays null unless the dialog closed with OK.
        /// </summary>
        public WebsiteHelperPhraseResult Result { get; private set; }
        /// <summary>
        /// Updated after each non-null result: the other URL when that option was used, otherwise
        /// "".
        /// </summary>
        public string OtherPageUrl { get; private set; }
        /// <summary>
        /// Cached text of the other page; FindAsync uses it only when OtherPageTextUrl matches the
        /// typed URL.
        /// </summary>
        internal string OtherPagePlainText { get; set; }
        internal string OtherPageTextUrl { get; set; }
        /// <summary>
        /// Rendering is requested only when this is set and the selected source has no plain text
        /// to search.
        /// </summary>
        internal bool RenderPages { get; set; }

        /// <summary>
        /// Builds every control, wires the handlers, lays the form out once and shows the
        /// instructions, because _last starts null.
        /// </summary>
        public VersionPhraseDialog(string pageUrl, string plainText, string extraHosts, string otherPageUrl,
            Func<WebsiteHelperPhraseRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperPhraseResult>> analyzer)
        {
            _analyzer = analyzer;
            _pageUrl = pageUrl ?? "";
            _plainText = plainText ?? "";
            _extraHosts = extraHosts ?? "";
            OtherPageUrl = "";

            Text = "버전 문구 붙여넣기";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ClientSize = Theme.S(760, 600);
            MinimumSize = Theme.S(560, 480);

            int pad = Theme.S(16);

            var guide = new Label
            {
                Text = Guide,
                AutoSize = false,
                UseMnemonic = false,
                ForeColor = Theme.Text,
                Font = Theme.BodyFont,
                BackColor = Color.Transparent,
                Location = new Point(pad, Theme.S(12)),
                Height = Theme.S(42)
            };
            // The same label is passed to LayoutParts on every resize.
            _guideLabel = guide;

            _phrase = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = Theme.BodyFont,
                Location = new Point(pad, Theme.S(58)),
                Height = Theme.S(60),
                MaxLength = 400
            };
            UiKit.SetCue(_phrase, "예: MyApp 2.5.0 has been released.");
            // Earlier answers refer to the numbers and places of the old phrase, so any edit
            // forgets them before marking the result as stale.
            _phrase.TextChanged += (s, e) =>
            {
                _chosenVersion = "";
                _chosenPlace = -1;
                ResultOutdated();
            };

            _onPage = new RadioButton
            {
                Text = "지금 분석한 페이지에서 찾기",
                Checked = true,
                AutoSize = true,
                ForeColor = Theme.Text,
                Font = Theme.BodyFont,
                BackColor = Color.Transparent
            };
            _onOther = new RadioButton
            {
                Text = "버전이 적힌 다른 페이지에서 찾기",
                AutoSize = true,
                ForeColor = Theme.Text,
                Font = Theme.BodyFont,
                BackColor = Color.Transparent
            };
            _otherUrl = new TextBox
            {
                Font = Theme.BodyFont,
                Text = (otherPageUrl ?? "").Trim()
            };
            UiKit.SetCue(_otherUrl, "https://공식 사이트의 소식 · 업데이트 내역 페이지");
            // A preset other URL selects the other-page option. This runs before the handler below
            // is attached, so no stale handling fires here.
            if (_otherUrl.Text.Length > 0) { _onOther.Checked = true; _onPage.Checked = false; }
            // A single handler is enough: both buttons share a parent, so picking either one
            // changes _onPage and raises this event.
            _onPage.CheckedChanged += (s, e) =>
            {
                _otherUrl.Enabled = _onOther.Checked;
                ResultOutdated();
            };
            _otherUrl.TextChanged += (s, e) => ResultOutdated();
            // Needed because the preset at construction did not raise the handler that normally
            // keeps this in sync.
            _otherUrl.Enabled = _onOther.Checked;

            _find = new FlatButton("문구 위치 찾기", ButtonVariant.Secondary, Glyph.Search);
            // The boolean result is discarded; failures are reported through the status pill and
            // the result box.
            _find.Click += async (s, e) => await FindAsync();

            _marked = new RichTextBox
            {
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Font = Theme.BodyFont,
                Height = Theme.S(46),
                ScrollBars = RichTextBoxScrollBars.Vertical,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                TabStop = false
            };

            _question = new Label
            {
                AutoSize = false,
                UseMnemonic = false,
                ForeColor = Theme.Text,
                Font = Theme.BodyBoldFont,
                BackColor = Color.Transparent,
                Visible = false,
                Height = Theme.S(24)
            };
            _choices = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Theme.BodyFont,
                Visible = false
            };
            // This event fires only for user selections, not when SelectedIndex is set in code,
            // which is why PickAsync calls ChooseAsync itself.
            _choices.SelectionChangeCommitted += async (s, e) => await ChooseAsync();

            _result = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                Font = Theme.BodyFont,
                BackColor = Theme.Card,
                ForeColor = Theme.Text
            };

            _showRule = new CheckBox
            {
                Text = "고급: 만든 규칙(정규식) 보기",
                AutoSize = true,
                ForeColor = Theme.Text,
                Font = Theme.BodyFont,
                BackColor = Color.Transparent
            };
            // Rebuilds the text so the regex line appears or disappears without running a new
            // search.
            _showRule.CheckedChanged += (s, e) => ShowResult();

            // Stays disabled until a search returns a result whose Ok is true.
            _make = new FlatButton("규칙 만들기", ButtonVariant.Primary, Glyph.Check) { Enabled = false };
            _make.Click += (s, e) => Make();
            _close = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };

            _status = new OperationStatusPill { BackColor = Theme.Background };

            Controls.AddRange(new Control[]
            {
                guide, _phrase, _onPage, _onOther, _otherUrl, _find, _marked, _question, _choices,
                _result, _showRule, _make, _close, _status
            });
            // Escape presses the close button, whose DialogResult of Cancel closes the dialog.
            CancelButton = _close;
            Resize += (s, e) => LayoutParts(_guideLabel);
            LayoutParts(guide);
            ShowResult();
        }

        /// <summary>
        /// Stacks the controls downward from the phrase box and anchors the button row to the
        /// bottom. The result box gets whatever height remains. The question and choice rows keep a
        /// position even when hidden, but y advances past them only when they are visible.
        /// </summary>
        private void LayoutParts(Label guide)
        {
            int pad = Theme.S(16), gap = Theme.S(8), width = ClientSize.Width - pad * 2;
            guide.Width = width;
            _phrase.Width = width;

            int y = _phrase.Bottom + gap;
            _onPage.Location = new Point(pad, y);
            y = _onPage.Bottom + Theme.S(4);
            _onOther.Location = new Point(pad, y + Theme.S(3));
            _find.Location = new Point(ClientSize.Width - pad - _find.Width, y);
            // Fills the gap between the second radio button and Find, centred on the button's
            // height, and is never narrower than Theme.S(120).
            _otherUrl.SetBounds(_onOther.Right + gap, y + (_find.Height - _otherUrl.Height) / 2,
                Math.Max(Theme.S(120), _find.Left - gap - _onOther.Right - gap), _otherUrl.Height);
            y = Math.Max(_find.Bottom, _otherUrl.Bottom) + gap;

            _marked.SetBounds(pad, y, width, _marked.Height);
            y = _marked.Bottom + gap;
            _question.SetBounds(pad, y, width, _question.Height);
            if (_question.Visible) { y = _question.Bottom + Theme.S(2); }
            _choices.SetBounds(pad, y, width, _choices.Height);
            if (_choices.Visible) { y = _choices.Bottom + gap; }

            // Height of the bottom band; the close button is centred vertically inside it.
            int bottomRow = Theme.S(52);
            _close.Location = new Point(ClientSize.Width - pad - _close.Width,
                ClientSize.Height - bottomRow + (bottomRow - _close.Height) / 2);
            _make.Location = new Point(_close.Left - gap - _make.Width, _close.Top);
            // Math.Max keeps the status width at 1 or more when the window is so narrow that the
            // buttons reach the left padding.
            _status.SetBounds(pad, _close.Top, Math.Max(1, _make.Left - gap - pad), _close.Height);
            _showRule.Location = new Point(pad, _close.Top - gap - _showRule.Height);
            // Takes the space down to the checkbox but never less than Theme.S(60), so on a short
            // window it may overlap the lower controls.
            _result.SetBounds(pad, y, width, Math.Max(Theme.S(60), _showRule.Top - gap - y));
        }

        /// <summary>
        /// These internal members let assembly code drive and read the dialog state without
        /// clicking.
        /// </summary>
        internal string PhraseText { get { return _phrase.Text; } set { _phrase.Text = value ?? ""; } }
        internal string OtherUrlText
        {
            get { return _otherUrl.Text; }
            set
            {
                _otherUrl.Text = value ?? "";
                // Also selects the matching option: a non-blank value picks the other page.
                // Setting the text raises TextChanged as well, which clears the current result.
                _onOther.Checked = (value ?? "").Trim().Length > 0;
                _onPage.Checked = !_onOther.Checked;
            }
        }
        internal string ResultText { get { return _result.Text; } }
        /// <summary>
        /// Returns "" while no question is shown, even if the label still holds older text.
        /// </summary>
        internal string QuestionText { get { return _question.Visible ? _question.Text : ""; } }
        internal List<string> ChoiceTexts
        {
            get
            {
                var items = new List<string>();
                foreach (object item in _choices.Items) { items.Add(Convert.ToString(item)); }
                return items;
            }
        }
        internal string MarkedText { get { return _marked.Text; } }
        /// <summary>
        /// Lists each number of the last result as Value=Kind, or an empty list when there is no
        /// result.
        /// </summary>
        internal List<string> MarkedNumbers
        {
            get
            {
                var marks = new List<string>();
                if (_last != null)
                {
                    foreach (WebsiteHelperPhraseNumber number in _last.Numbers) { marks.Add(number.Value + "=" + number.Kind); }
                }
                return marks;
            }
        }
        internal bool MakeEnabled { get { return _make.Enabled; } }
        internal WebsiteHelperPhraseResult Last { get { return _last; } }

        /// <summary>
        /// Returns false only for an index outside the items. Otherwise it returns true whatever
        /// the search outcome, because ChooseAsync does not report one.
        /// </summary>
        internal async Task<bool> PickAsync(int index)
        {
            if (index < 0 || index >= _choices.Items.Count) { return false; }
            _choices.SelectedIndex = index;
            await ChooseAsync();
            return true;
        }

        internal bool MakeRule() { return Make(); }

        /// <summary>
        /// Skips while an analysis runs, so the pending result survives, and skips before _make
        /// exists during construction.
        /// </summary>
        private void ResultOutdated()
        {
            if (_busy || _make == null) { return; }
            _last = null;
            _make.Enabled = false;
            _question.Visible = false;
            _choices.Visible = false;
            ShowResult();
            LayoutParts(_guideLabel);
        }

        /// <summary>
        /// Returns true only when the analyzer's result has Ok set. Invalid input is reported
        /// through the status pill, and the method returns false before any request is made.
        /// </summary>
        internal async Task<bool> FindAsync()
        {
            if (_busy || _analyzer == null) { return false; }
            string phrase = (_phrase.Text ?? "").Trim();
            if (phrase.Length == 0)
            {
                // Begin followed at once by Finish shows a warning without a lasting operation.
                _status.Finish(_status.Begin("문구 확인"), StatusTone.Warning, "문구를 넣어 주세요");
                _phrase.Focus();
                return false;
            }

            bool onOther = _onOther.Checked;
            string otherUrl = (_otherUrl.Text ?? "").Trim();
            if (onOther)
            {
                Uri target;
                // The other URL must parse as an absolute URI and pass
                // WebsiteHelperDialog.IsWebAddress.
                if (!Uri.TryCreate(otherUrl, UriKind.Absolute, out target) || !WebsiteHelperDialog.IsWebAddress(target))
                {
                    _status.Finish(_status.Begin("문구 확인"), StatusTone.Warning, "다른 페이지 주소는 https:// (HTTPS가 없는 사이트는 http://)로 시작해야 합니다");
                    _otherUrl.Focus();
                    return false;
                }
            }

            // Cached text is reused only if it came from the same URL, trimmed and compared
            // ignoring case; otherwise the request carries empty text.
            string otherText = onOther && (OtherPagePlainText ?? "").Length > 0
                && string.Equals((OtherPageTextUrl ?? "").Trim(), otherUrl, StringComparison.OrdinalIgnoreCase)
                    ? OtherPagePlainText : "";
            var request = new WebsiteHelperPhraseRequest
            {
                PageUrl = onOther ? otherUrl : _pageUrl,
                PlainText = onOther ? otherText : _plainText,
                Phrase = phrase,
                Version = _chosenVersion,
                Occurrence = _chosenPlace,
                ExtraHosts = _extraHosts,
                Render = RenderPages && (onOther ? otherText.Length == 0 : _plainText.Length == 0)
            };

            // The message depends on whether the page text still has to be read.
            int operation = _status.Begin(onOther || _plainText.Length == 0 ? "페이지를 읽고 문구 찾는 중" : "문구 위치 찾는 중");
            _busy = true;
            SetEnabled(false);
            // _busy allows only one search at a time, so the previous source is no longer in use
            // here.
            if (_stop != null) { _stop.Dispose(); }
            _stop = new CancellationTokenSource();
            WebsiteHelperPhraseResult result = null;
            string crashed = null;
            try { result = await _analyzer(request, null, _stop.Token); }
            catch (OperationCanceledException) { crashed = "중지했습니다"; }
            catch (Exception exception) { crashed = exception.Message; }
            // Closing cancels the token, and once the form is disposed its controls must not be
            // touched.
            if (IsDisposed) { return false; }
            _busy = false;
            SetEnabled(true);
            // Reached on an exception or when the analyzer returns null.
            if (result == null)
            {
                _last = null;
                _status.Finish(operation, StatusTone.Error, "문구 확인 실패");
                _result.Text = "문구를 확인하지 못했습니다: " + (crashed ?? "엔진이 결과를 반환하지 않았습니다.");
                _make.Enabled = false;
                return false;
            }
            _last = result;
            OtherPageUrl = onOther ? otherUrl : "";
            Mark(result);
            AskIfNeeded(result);
            ShowResult();
            // Tone rule: Ok and not Weak gives Success, Ok and Weak gives Warning, the two
            // follow-up states give Warning, and anything else gives Error.
            _status.Finish(operation,
                result.Ok ? (result.Weak ? StatusTone.Warning : StatusTone.Success)
                    : (result.State == "NeedsChoice" || result.State == "NeedsLocation" ? StatusTone.Warning : StatusTone.Error),
                result.Ok ? "문구 확인 완료 · 버전 " + result.Version
                    : (result.State == "NeedsChoice" ? "문구 확인 · 버전 숫자 선택 필요"
                        : (result.State == "NeedsLocation" ? "문구 확인 · 위치 선택 필요" : "문구로 규칙을 만들지 못함")));
            _make.Enabled = result.Ok;
            // AskIfNeeded may have shown or hidden the question rows, so the stack is rebuilt.
            LayoutParts(_guideLabel);
            return result.Ok;
        }

        /// <summary>
        /// The URL box is re-enabled only when the other-page option is chosen, and _make only when
        /// the last result is Ok.
        /// </summary>
        private void SetEnabled(bool on)
        {
            _phrase.Enabled = on;
            _onPage.Enabled = on;
            _onOther.Enabled = on;
            _otherUrl.Enabled = on && _onOther.Checked;
            _find.Enabled = on;
            _choices.Enabled = on;
            _make.Enabled = on && _last != null && _last.Ok;
            UseWaitCursor = !on;
        }

        /// <summary>
        /// Resets the whole phrase to default colours, then formats each number span. A span is
        /// skipped if it has no length or does not fit: for "MyApp 2.5.0", Index 6 and Length 5 end
        /// at 11, which equals the text length and is accepted.
        /// </summary>
        private void Mark(WebsiteHelperPhraseResult r)
        {
            _marked.Text = r.Phrase;
            _marked.SelectAll();
            _marked.SelectionBackColor = Theme.Card;
            _marked.SelectionColor = Theme.Text;
            foreach (WebsiteHelperPhraseNumber number in r.Numbers)
            {
                if (number.Index < 0 || number.Index + number.Length > _marked.TextLength || number.Length <= 0) { continue; }
                _marked.Select(number.Index, number.Length);
                if (number.Kind == "Version")
                {
                    // Version numbers are bolded on a card/accent blend with weight 30 in the dark
                    // theme and 22 otherwise; all other kinds are muted and struck out.
                    _marked.SelectionBackColor = Theme.Blend(Theme.Card, Theme.Accent, Theme.IsDark ? 30 : 22);
                    _marked.SelectionFont = Theme.BodyBoldFont;
                }
                else
                {
                    _marked.SelectionColor = Theme.Muted;
                    _marked.SelectionFont = new Font(Theme.BodyFont, FontStyle.Strikeout);
                }
            }
            // Collapses the selection so no span looks selected afterwards.
            _marked.Select(0, 0);
        }

        /// <summary>
        /// Rebuilds the follow-up row for the two states that need an answer and hides it for all
        /// others. NeedsChoice offers only Version-kind values. NeedsLocation offers the places in
        /// order, so the combo index equals the place index. If nothing can be offered, the
        /// question still shows without the combo box.
        /// </summary>
        private void AskIfNeeded(WebsiteHelperPhraseResult r)
        {
            _choices.Items.Clear();
            _question.Visible = false;
            _choices.Visible = false;
            if (r.State == "NeedsChoice")
            {
                _question.Text = "어느 숫자가 프로그램 버전인가요?";
                foreach (WebsiteHelperPhraseNumber number in r.Numbers)
                {
                    if (number.Kind == "Version") { _choices.Items.Add(number.Value); }
                }
            }
            else if (r.State == "NeedsLocation")
            {
                _question.Text = "이 문구가 페이지 여러 곳에 있습니다. 프로그램 버전이 적힌 자리를 고르세요.";
                foreach (WebsiteHelperPhrasePlace place in r.Places) { _choices.Items.Add(place); }
            }
            else { return; }
            _question.Visible = true;
            _choices.Visible = _choices.Items.Count > 0;
        }

        /// <summary>
        /// A version choice resets the place, because places belong to the earlier result. A place
        /// choice keeps any chosen version. The new search then sends these answers.
        /// </summary>
        private async Task ChooseAsync()
        {
            if (_busy || _last == null || _choices.SelectedIndex < 0) { return; }
            if (_last.State == "NeedsChoice") { _chosenVersion = Convert.ToString(_choices.SelectedItem); _chosenPlace = -1; }
            else if (_last.State == "NeedsLocation") { _chosenPlace = _choices.SelectedIndex; }
            await FindAsync();
        }

        /// <summary>
        /// With no result it shows the instructions. When the result is Ok, it adds the mock test
        /// only if MockNext is non-empty, the page only if it differs from the dialog's URL, and
        /// the regex only if the checkbox is ticked. Otherwise it lists the problems and a hint for
        /// the follow-up state. Notes and a request count are added in both cases.
        /// </summary>
        private void ShowResult()
        {
            WebsiteHelperPhraseResult r = _last;
            var text = new StringBuilder();
            if (r == null)
            {
                text.Append("문구를 넣고 '문구 위치 찾기'를 누르면 문구 속 버전 숫자를 표시하고, 페이지에서 그 자리를 찾아 버전을 읽는 규칙을 만듭니다(날짜는 버전으로 쓰지 않음). 이미 읽은 페이지 내용이 있으면 그것으로 찾고, 없으면(다른 페이지 · 아주 큰 페이지) 페이지를 한 번 읽습니다.");
                _result.Text = text.ToString();
                return;
            }
            if (r.Ok)
            {
                text.Append("읽은 버전: ").Append(r.Version).Append(" (페이지에 적힌 버전)\r\n");
                text.Append("자리: \"").Append(r.Context).Append("\"\r\n");
                text.Append("규칙: ").Append(r.RuleLabel).Append(" - [버전] 자리의 숫자만 바뀌어도 다시 찾습니다(# 자리는 아무 숫자 - 날짜·다른 숫자가 바뀌어도 됨).\r\n");
                if (r.MockNext.Length > 0)
                {
                    text.Append("다음 버전 모의 시험: ").Append(r.MockNext).Append("로 바꾸고 날짜 · 줄바꿈 · 다른 제품의 높은 버전 · 구판을 섞어도 ").Append(r.MockRead).Append("을(를) 읽음\r\n");
                }
                text.Append(r.EffectiveUrl.Length > 0 && !string.Equals(r.EffectiveUrl, _pageUrl, StringComparison.OrdinalIgnoreCase) ? "페이지: " + r.EffectiveUrl + "\r\n" : "");
                text.Append("\r\n'규칙 만들기'를 누르면 도우미에 넣고 바로 시험합니다(저장 전).");
                if (_showRule.Checked) { text.Append("\r\n\r\n정규식: ").Append(r.Rule); }
            }
            else
            {
                foreach (string problem in r.Problems) { text.Append(problem).Append("\r\n"); }
                if (r.State == "NeedsChoice") { text.Append("문구에 버전처럼 보이는 숫자가 여럿 있습니다. 위에서 프로그램 버전을 고르세요.\r\n"); }
                if (r.State == "NeedsLocation") { text.Append("숫자만 넣으면 페이지의 여러 곳과 맞을 수 있습니다. 위에서 자리를 고르거나, 프로그램 이름이 함께 적힌 문구를 넣으세요.\r\n"); }
            }
            if (r.Notes.Count > 0) { text.Append("\r\n참고:\r\n  - ").Append(string.Join("\r\n  - ", r.Notes.ToArray())); }
            if (r.Requests > 0) { text.Append("\r\n\r\n요청 ").Append(r.Requests).Append("회"); }
            _result.Text = text.ToString();
        }

        /// <summary>
        /// Refuses while busy or without a successful result; otherwise it hands that result to
        /// Result and closes with OK.
        /// </summary>
        private bool Make()
        {
            if (_busy || _last == null || !_last.Ok) { return false; }
            Result = _last;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// Cancelling lets the pending FindAsync finish, after which it sees IsDisposed and leaves
        /// the controls alone.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_busy && _stop != null && !_stop.IsCancellationRequested) { _stop.Cancel(); }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Releases the current cancellation source with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _stop != null) { _stop.Dispose(); _stop = null; }
            base.Dispose(disposing);
        }
    }
}
