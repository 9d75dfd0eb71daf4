/*
 * Holds the editor's event handlers, two shared lists of website-detection field names, and the
 * nested controls that lay out and draw the editor's rows and cards. Most value-change handlers
 * return early while `_loadingValues` is set, so loading values into the controls does not
 * re-check whether the form can be saved. Some handlers run even during loading, because layout or
 * enabled state must match the loaded values. An `EditorSection` is a card with a painted title
 * bar that passes its inner width to each child through `IEditorRow.ApplyWidth`. Each row or card
 * then sets its own widths and, where it draws or wraps text, measures its own height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        /// <summary>
        /// Redraws the recognition hint only after loading has finished and only while an external
        /// detection result is pending. If either check fails, this handler does nothing.
        /// </summary>
        private void ExternalFieldChanged(object sender, EventArgs e)
        {
            if (!_loadingValues && _pendingExternal != null)
            {
                // 출처/연결 방식/주소·저장소를 고치면 추가 설정값은 이제 다른 출처의 값이다.
                // 힌트를 지금 출처 기준으로 다시 그린다.
                UpdateRecognizeHint();
            }
        }

        private void InstallModeHelpClicked(object sender, EventArgs e)
        {
            ShowInstallModeHelp();
        }

        private void ExtractExtraChanged(object sender, EventArgs e)
        {
            UpdateExtractExtraState();
        }

        /// <summary>
        /// The preserve and delete handlers open the same relative-item editor with a different
        /// list field, title, description and verb. The two item lists therefore stay separate even
        /// though one dialog edits both.
        /// </summary>
        private void PreserveClicked(object sender, EventArgs e)
        {
            ShowRelativeItemEditor(_preserveItems, "보존할 폴더/파일 관리", "업데이트할 때 남겨 둘 파일이나 폴더를 지정합니다. 새 버전에 같은 이름이 있어도 덮어쓰지 않고, 클린 설치 때도 지우지 않습니다.", "보존");
        }

        private void DeleteClicked(object sender, EventArgs e)
        {
            ShowRelativeItemEditor(_deleteItems, "삭제할 폴더/파일 관리", "업데이트 반영 뒤 설치 폴더에서 제거할 항목을 지정합니다.", "삭제");
        }

        private void DuplicateChoiceClicked(object sender, EventArgs e)
        {
            ShowDuplicateChoiceSettings();
        }

        /// <summary>
        /// `ApplyPromoteFolderRows` runs even while values are loading, so the promote rows match
        /// the loaded choice. Only the save-gate check waits for a real user edit.
        /// </summary>
        private void PromoteRootChanged(object sender, EventArgs e)
        {
            ApplyPromoteFolderRows();
            if (!_loadingValues)
            {
                UpdateSaveGate();
            }
        }

        /// <summary>
        /// The example text is refreshed on every change, including during loading. The save gate
        /// is re-evaluated only outside loading.
        /// </summary>
        private void PromoteFolderChanged(object sender, EventArgs e)
        {
            UpdatePromoteFolderExample();
            if (!_loadingValues)
            {
                UpdateSaveGate();
            }
        }

        private void RenameClicked(object sender, EventArgs e)
        {
            ShowRenameSettings();
        }

        private void OptionHelpClicked(object sender, EventArgs e)
        {
            ShowOptionHelp();
        }

        private void BrowseFolderClicked(object sender, EventArgs e)
        {
            BrowseDownloadFolder();
        }

        /// <summary>
        /// This and `OptionValueChanged` act the same way: each user change re-checks the save
        /// gate. Values set in code while `_loadingValues` is true do not.
        /// </summary>
        private void FieldChanged(object sender, EventArgs e)
        {
            if (!_loadingValues)
            {
                UpdateSaveGate();
            }
        }

        private void OptionValueChanged(object sender, EventArgs e)
        {
            if (!_loadingValues)
            {
                UpdateSaveGate();
            }
        }

        private void ExtraOptionsHeaderClicked(object sender, EventArgs e)
        {
            SetExtraOptionsOpen(!_extraOptionsOpen);
        }

        /// <summary>
        /// Enables the password box only when the chosen value is exactly "Stored", compared
        /// case-sensitively. Any other value, or `string.Empty` from the second argument, disables
        /// it. This is not guarded by `_loadingValues`, so a loaded mode also sets the box's
        /// enabled state.
        /// </summary>
        private void ArchivePasswordModeChanged(object sender, EventArgs e)
        {
            _archivePasswordInput.Enabled = ChoiceValue(_archivePasswordMode, string.Empty) == "Stored";
            UpdateExtraOptionsTitle();
        }

        /// <summary>
        /// These handlers only refresh the extra-options title. They run during loading too, so the
        /// title reflects loaded values.
        /// </summary>
        private void LogButtonContentChanged(object sender, EventArgs e)
        {
            UpdateExtraOptionsTitle();
        }

        private void UninstallLabelChanged(object sender, EventArgs e)
        {
            UpdateExtraOptionsTitle();
        }

        /// <summary>
        /// Applies the patch state before updating the title, so the title reads the state that has
        /// just been applied.
        /// </summary>
        private void ProgramPatchChanged(object sender, EventArgs e)
        {
            ApplyProgramPatchState();
            UpdateExtraOptionsTitle();
        }

        /// <summary>
        /// The source-page button and the download-file summary are refreshed only for user edits.
        /// During loading they keep whatever state the loader gives them.
        /// </summary>
        private void SourcePageUrlChanged(object sender, EventArgs e)
        {
            if (!_loadingValues)
            {
                RefreshSourcePageButton();
            }
        }

        private void DownloadFileChanged(object sender, EventArgs e)
        {
            if (!_loadingValues)
            {
                UpdateDownloadFileSummary();
            }
        }

        private void CapturedLinkChanged(object sender, EventArgs e)
        {
            if (!_loadingValues)
            {
                UpdateDownloadFileSummary();
            }
        }

        // 웹페이지 탐지가 만지는 항목(비우기·다시 채우기)만 이름으로 모은다.
        // 항목을 늘이는 코드마다 여러 곳을 손보지 않도록 원천 하나.
        internal static readonly string[] WebsiteSelectorFields =
        {
            "WebsiteVersionSource", "WebsiteVersionRegex", "WebsiteLinkText",
            "WebsiteLinkQueryName", "WebsiteLinkQueryValue", "WebsiteHrefRegex",
            "WebsiteDownloadFileName"
        };

        // 탐지 결과를 "저장 설정"에 채울 때, 웹페이지 탐지 칸을 비우며 함께 지워야 할
        // 앱별(외부 패키지) 값들. 오른쪽 묶음(WebsiteExtraValues) 곳곳에 분산해 두면 새 값을
        // 넣을 때 지우기를 깜빡해 낡은 값이 남으므로, 여기 이름만 한 곳에 모은다.
        internal static readonly string[] WebsiteExtraFieldNames =
        {
            "WebsiteLinkContext", "WebsiteLinkChannel", "WebsiteVersionScope",
            "WebsiteStepHrefRegex", "WebsiteStepFileRegex", "WebsiteLinkOwnWords",
            "WebsiteLinkKind", "WebsiteStepKind", "WebsiteRenderPage",
            "WebsiteVersionPageRender", "WebsiteStep2HrefRegex", "WebsiteStep2FileRegex",
            "WebsiteStep2Kind", "WebsiteClickNextRegex", "WebsiteClickNext2Regex",
            "WebsiteAllowedHostFamilies", "WebsiteProductAlias"
        };

        /// <summary>
        /// A top-down flow panel drawn as a card. Its top padding reserves a band of `HeaderHeight`
        /// plus a gap, where `OnPaint` draws the icon, the title and an optional note. Child
        /// controls flow below that band.
        /// </summary>
        sealed class EditorSection : FlowLayoutPanel
        {
            /// <summary>제목줄을 눌러 접을 수 있는 영역인지.</summary>
            public bool Foldable { get; set; }

            /// <summary>
            /// Within this class, folding changes only the padding, the arrow after the title and
            /// the divider. Nothing here hides the child controls.
            /// </summary>
            bool _folded;

            /// <summary>접힌 상태에서는 제목줄만 남긴다.</summary>
            bool _headerOnlyWhenFolded;

            /// <summary>
            /// Never null, because the `TitleNote` setter turns null into an empty string.
            /// `OnPaint` relies on this when it reads `Length`.
            /// </summary>
            private string _titleNote = "";

            private readonly string _title;
            private readonly Glyph _glyph;

            public EditorSection(string title, Glyph glyph)
            {
                _title = title;
                _glyph = glyph;
                // ResizeRedraw: 제목줄이 딸린 칸은 폭이 바뀐 뒤 제목줄을 다시 그려야 한다.
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                FlowDirection = FlowDirection.TopDown;
                WrapContents = false;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                BackColor = Theme.Card;
                Margin = new Padding(0, 0, 0, Theme.S(14));
                // These values must match the unfolded branch of `ApplyFoldPadding`. If they
                // differ, the first fold and unfold changes the spacing.
                Padding = new Padding(Theme.S(16), HeaderHeight + Theme.S(10), Theme.S(16), Theme.S(10));
            }

            public string Title { get { return _title; } }

            /// <summary>
            /// Acts only on a real change. It recomputes the padding first, then repaints, so the
            /// arrow and divider match the new padding.
            /// </summary>
            public bool Folded
            {
                get { return _folded; }
                set
                {
                    if (_folded != value)
                    {
                        _folded = value;
                        ApplyFoldPadding();
                        Invalidate();
                    }
                }
            }

            public event EventHandler HeaderClicked;
            /// <summary>
            /// Takes effect only together with `Folded`. Setting it while the section is unfolded
            /// changes nothing visible until the section is folded.
            /// </summary>
            public bool HeaderOnlyWhenFolded
            {
                get { return _headerOnlyWhenFolded; }
                set
                {
                    if (_headerOnlyWhenFolded != value)
                    {
                        _headerOnlyWhenFolded = value;
                        ApplyFoldPadding();
                        Invalidate();
                    }
                }
            }
            /// <summary>
            /// Repaints only the title band, because the note is drawn nowhere else. Setting the
            /// same text, or setting null when the note is already empty, causes no repaint.
            /// </summary>
            public string TitleNote
            {
                get { return _titleNote; }
                set
                {
                    string text = value ?? "";
                    if (_titleNote != text)
                    {
                        _titleNote = text;
                        Invalidate(new Rectangle(0, 0, Width, HeaderHeight));
                    }
                }
            }

            bool HeaderOnly
            {
                get { return _headerOnlyWhenFolded && _folded; }
            }

            /// <summary>
            /// In header-only state the top padding is exactly `HeaderHeight` and the bottom
            /// padding is 0. With `GrowAndShrink` sizing the card can then shrink to the title bar.
            /// Otherwise the extra 10-unit gaps are restored.
            /// </summary>
            void ApplyFoldPadding()
            {
                Padding = HeaderOnly
                    ? new Padding(Theme.S(16), HeaderHeight, Theme.S(16), 0)
                    : new Padding(Theme.S(16), HeaderHeight + Theme.S(10), Theme.S(16), Theme.S(10));
            }

            /// <summary>
            /// The event fires only for clicks above `HeaderHeight`, and only when the section is
            /// foldable. Clicks on the body are passed to the base class and nothing more.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                if (Foldable && e.Y < HeaderHeight && HeaderClicked != null)
                {
                    HeaderClicked(this, EventArgs.Empty);
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                // The hand cursor marks the same band that `OnMouseClick` treats as clickable. The
                // two conditions must stay identical.
                Cursor = Foldable && e.Y < HeaderHeight ? Cursors.Hand : Cursors.Default;
            }

            /// <summary>
            /// Static and scaled, so every section shares one title height. The padding, the click
            /// test and the painting all derive from it.
            /// </summary>
            public static int HeaderHeight
            {
                get { return Theme.S(42); }
            }

            public int InnerWidth
            {
                get { return Width - Padding.Horizontal; }
            }

            /// <summary>
            /// Setting both minimum and maximum width fixes the width, while a height of 0 leaves
            /// the height free for `AutoSize`. The padding is 16 units on each side in both fold
            /// states. For example, if `Theme.S(16)` is 16, a width of 500 gives children 468. Rows
            /// that implement `IEditorRow` lay themselves out; any other child just gets that
            /// width.
            /// </summary>
            public void ApplyWidth(int width)
            {
                MinimumSize = new Size(width, 0);
                MaximumSize = new Size(width, 0);
                int inner = width - Padding.Horizontal;
                foreach (Control child in Controls)
                {
                    IEditorRow row = child as IEditorRow;
                    if (row != null)
                    {
                        row.ApplyWidth(inner);
                    }
                    else
                    {
                        child.Width = inner;
                    }
                }
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                int pad = Theme.S(16);
                int iconSize = Theme.S(17);
                using (Pen border = new Pen(Theme.Border))
                {
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }

                Glyphs.Draw(g, _glyph, new RectangleF(pad, (HeaderHeight - iconSize) / 2f, iconSize, iconSize),
                    Theme.Accent, Theme.Sf(1.7f));

                // The arrow is added only for foldable sections, and the note position is measured
                // from this text with the arrow included.
                string text = _title + (Foldable ? (_folded ? " ▸" : " ▾") : "");
                Font font = Theme.Font(12f, FontStyle.Bold);
                Rectangle textRect = new Rectangle(pad + iconSize + Theme.S(10), 0,
                    Width - pad * 2 - iconSize, HeaderHeight);
                TextRenderer.DrawText(g, text, font, textRect, Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

                // 상태 글씨는 제목 뒤에, 제목줄 높이 안에서만 이어 그린다. 빈 값으로 지우면 전체를 다시 그리지 않는다.
                if (_titleNote.Length > 0)
                {
                    // The note starts 8 units after the measured title. If the title already fills
                    // the rectangle, the note is skipped rather than drawn over it.
                    int gap = TextRenderer.MeasureText(g, text, font, textRect.Size,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter).Width + Theme.S(8);
                    if (gap < textRect.Width)
                    {
                        TextRenderer.DrawText(g, _titleNote, Theme.MetaFont,
                            new Rectangle(textRect.Left + gap, 0, textRect.Width - gap, HeaderHeight),
                            Theme.Muted,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    }
                }

                // The divider under the title is left out in header-only state, because nothing is
                // shown below it.
                if (!HeaderOnly)
                {
                    using (Pen divider = new Pen(Theme.StrongBorder))
                    {
                        g.DrawLine(divider, pad, HeaderHeight - 1, Width - pad, HeaderHeight - 1);
                    }
                }
            }
        }

        // DPI 배율이 100%가 아니면 창을 줄일 때 칸들이 창 폭을 따라 줄지 않아 옆으로 흘러나왔다.
        // 그래서 칸마다 "지금 폭"을 들고 있으면서 줄바꿈도 폭에 맞춰 다시 계산한다.
        sealed class CaptionRow : Panel, IEditorRow
        {
            /// <summary>
            /// Fields are set by whoever builds the row. Any of them may be null, and `ApplyWidth`
            /// checks each one before use.
            /// </summary>
            public Label Caption;
            public Control Marker;
            public Control Note;

            /// <summary>
            /// The caption takes the full width minus the marker and a 6-unit gap, with a minimum
            /// of 40. If a visible note follows, the caption shrinks to its text width plus 8 and
            /// the note fills the rest. With Caption.Left 0, width 300, a 20-wide marker and
            /// 100-wide text at scale 1: the caption is 108, Note.Left is 110 and Note.Width is
            /// 164.
            /// </summary>
            public void ApplyWidth(int width)
            {
                Width = width;
                int markerSpace = Marker == null ? 0 : Marker.Width + Theme.S(6);
                if (Caption != null)
                {
                    Caption.Width = Math.Max(Theme.S(40), width - markerSpace);
                }
                if (Caption != null && Note != null && Note.Visible)
                {
                    Caption.Width = Math.Min(Caption.Width,
                        TextRenderer.MeasureText(Caption.Text ?? "", Caption.Font).Width + Theme.S(8));
                    Note.Left = Caption.Left + Caption.Width + Theme.S(2);
                    Note.Width = Math.Max(0, width - markerSpace - Note.Left);
                }
                if (Marker != null)
                {
                    Marker.Left = width - Marker.Width;
                }
            }
        }

        /// <summary>
        /// A caption and a combo box on one line, with an optional marker aligned to the right
        /// edge.
        /// </summary>
        sealed class ChoiceRow : Panel, IEditorRow
        {
            public Label Caption;
            public ComboBox Combo;
            public Control Marker;

            /// <summary>
            /// The label width is the measured text plus 10, at least 60 and at most the larger of
            /// 60 and half the row. At width 400, a 150 text gives a label of 160, while a 250 text
            /// is capped at 200. The combo takes the rest but never less than 80, so narrow rows
            /// can overflow.
            /// </summary>
            public void ApplyWidth(int width)
            {
                Width = width;
                int markerSpace = Marker == null ? 0 : Marker.Width + Theme.S(6);
                int labelWidth = Caption == null ? 0
                    : Math.Min(Math.Max(Theme.S(60), TextRenderer.MeasureText(Caption.Text ?? "", Caption.Font).Width + Theme.S(10)),
                               Math.Max(Theme.S(60), width / 2));
                if (Caption != null)
                {
                    Caption.Width = labelWidth;
                    Caption.Height = Combo == null ? Caption.Height : Combo.Height;
                    // autosize 에서는 제목 상자가 콤보상자보다 짧으면 세로 정렬이 어긋나 글씨 절반이 잘려 보였다.
                    Caption.Top = 0;
                }
                if (Combo != null)
                {
                    Combo.Left = labelWidth;
                    Combo.Top = 0;
                    Combo.Width = Math.Max(Theme.S(80), width - labelWidth - markerSpace);
                }
                if (Marker != null)
                {
                    Marker.Location = new Point(width - Marker.Width,
                        Math.Max(0, ((Combo == null ? Height : Combo.Height) - Marker.Height) / 2));
                }
                // The row height follows the combo plus 2, or 30 units plus 2 when there is no
                // combo. It is therefore recomputed on every width pass.
                Height = (Combo == null ? Theme.S(30) : Combo.Height) + Theme.S(2);
            }
        }

        // 체크상자는 한 줄을 통째로 쓴다.
        sealed class CheckRow : Panel, IEditorRow
        {
            public CheckBox Check;
            public Control Marker;

            /// <summary>
            /// The check box spans the row except for the marker space, with a minimum of 40. The
            /// marker is pinned to the right edge.
            /// </summary>
            public void ApplyWidth(int width)
            {
                Width = width;
                int markerSpace = Marker == null ? 0 : Marker.Width + Theme.S(6);
                if (Check != null)
                {
                    Check.Width = Math.Max(Theme.S(40), width - markerSpace);
                }
                if (Marker != null)
                {
                    Marker.Left = width - Marker.Width;
                }
            }
        }

        sealed class ManageRow : Panel, IEditorRow
        {
            public FlatButton Button;
            public Control Marker;

            /// <summary>
            /// The button keeps a minimum width of 120 even when the row is narrower. The marker is
            /// centred vertically on the row's existing `Height`, which this method does not
            /// change.
            /// </summary>
            public void ApplyWidth(int width)
            {
                Width = width;
                int markerSpace = Marker == null ? 0 : Marker.Width + Theme.S(8);
                if (Button != null)
                {
                    Button.Width = Math.Max(Theme.S(120), width - markerSpace);
                }
                if (Marker != null)
                {
                    Marker.Location = new Point(width - Marker.Width, (Height - Marker.Height) / 2);
                }
            }
        }

        sealed class ButtonRow : FlowLayoutPanel, IEditorRow
        {
            /// <summary>
            /// Only fixes the width; arranging the buttons is left to the flow panel itself.
            /// </summary>
            public void ApplyWidth(int width)
            {
                MinimumSize = new Size(width, 0);
                MaximumSize = new Size(width, 0);
            }
        }

        // 덧붙임 설명이 한 줄을 넘으면 Dock=Fill 상자의 절반이 밖으로 이어져 보였다.
        // 글의 높이를 재서 상자를 그 높이로 두고, Dock 을 쓰지 않는다.
        sealed class HintLabel : Label, IEditorRow
        {
            /// <summary>
            /// `Width` must be set before `FitHeight`, because the word-wrapped measurement depends
            /// on it.
            /// </summary>
            public void ApplyWidth(int width)
            {
                Width = width;
                FitHeight();
            }

            // 하단 여백은 붙임 설명과 아래 단추 사이를 벌리기 위한 간격이다.
            public void FitHeight()
            {
                if (string.IsNullOrEmpty(Text))
                {
                    Height = Theme.S(4);
                    return;
                }
                Size need = TextRenderer.MeasureText(Text, Font,
                    new Size(Math.Max(1, Width), int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                Height = need.Height + Theme.S(4);
            }

            /// <summary>
            /// Refitting on every text change keeps the height correct even when text is set
            /// without a width pass.
            /// </summary>
            protected override void OnTextChanged(EventArgs e)
            {
                base.OnTextChanged(e);
                FitHeight();
            }
        }

        // 패키지 정보를 카드 그림 안에 줄마다 그리고, 넘치는 값은 끝을 줄임표로 다듬는다.
        sealed class ScoopInfoCard : Control, IEditorRow
        {
            /// <summary>
            /// `Labels` and `_values` are parallel arrays of four entries. Index i pairs a label
            /// with its value in the summary, in the painting and in `SetValues`.
            /// </summary>
            static readonly string[] Labels = { "패키지 (manifest)", "Bucket", "아키텍처", "출처 저장소" };
            readonly string[] _values = { "", "", "", "" };
            string _warning = "";

            public ScoopInfoCard()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = false;
                // Before any width is applied, the height is measured against a 430-unit width, so
                // the card has a sensible size when it is first added.
                Height = MeasureHeight(Theme.S(430));
            }

            public string Warning { get { return _warning; } }

            /// <summary>
            /// Builds text in the form "label=value", with entries joined by " | " in label order.
            /// Empty values still appear, as "label=".
            /// </summary>
            public string SummaryText
            {
                get
                {
                    List<string> lines = new List<string>();
                    for (int i = 0; i < Labels.Length; i++) lines.Add(Labels[i] + "=" + _values[i]);
                    return string.Join(" | ", lines.ToArray());
                }
            }

            /// <summary>
            /// Null arguments become empty strings. Because the warning can change the wrapped
            /// height, the height is remeasured at the current width and assigned only when it
            /// changes.
            /// </summary>
            public void SetValues(string manifest, string bucket, string architecture,
                                  string repository, string warning)
            {
                _values[0] = manifest ?? ""; _values[1] = bucket ?? "";
                _values[2] = architecture ?? ""; _values[3] = repository ?? "";
                _warning = warning ?? "";
                int next = MeasureHeight(Width);
                if (Height != next) Height = next;
                Invalidate();
            }

            public void ApplyWidth(int width)
            {
                Width = width;
                Height = MeasureHeight(width);
                Invalidate();
            }

            int RowHeight { get { return Theme.S(26); } }

            /// <summary>
            /// The base height is 10 units above and below plus 26 per row: 20 + 4×26 = 124 at
            /// scale 1. A warning adds its wrapped height plus 12. It wraps within the width minus
            /// the two 14-unit side paddings, which matches the painted rectangle.
            /// </summary>
            int MeasureHeight(int width)
            {
                int height = Theme.S(10) * 2 + RowHeight * Labels.Length;
                if (_warning.Length > 0)
                {
                    Size warn = TextRenderer.MeasureText(_warning, Theme.MetaFont,
                        new Size(Math.Max(1, width - Theme.S(28)), int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                    height += warn.Height + Theme.S(12);
                }
                return height;
            }

            /// <summary>
            /// Clearing with the parent's colour first makes the corners outside the rounded card
            /// blend in. Values longer than their column are cut with an ellipsis rather than
            /// wrapped.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Parent == null ? Theme.Card : Parent.BackColor);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
                Theme.FillRound(g, Theme.SurfaceAlt, card, Theme.Sf(5));
                Theme.DrawRound(g, Theme.Border, card, Theme.Sf(5), 1f);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

                int pad = Theme.S(14);
                int labelWidth = Theme.S(132);
                int y = Theme.S(10);
                for (int i = 0; i < Labels.Length; i++)
                {
                    TextRenderer.DrawText(g, Labels[i], Theme.MetaFont,
                        new Rectangle(pad, y, labelWidth, RowHeight), Theme.Muted,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, _values[i], Theme.BodyBoldFont,
                        new Rectangle(pad + labelWidth, y, Width - pad * 2 - labelWidth, RowHeight), Theme.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    y += RowHeight;
                }
                // The 4 and 6 units around the divider, plus the rectangle's 4-unit bottom margin,
                // fall within the 12 units added in `MeasureHeight`.
                if (_warning.Length > 0)
                {
                    y += Theme.S(4);
                    using (Pen divider = new Pen(Theme.Border))
                    {
                        g.DrawLine(divider, pad, y, Width - pad, y);
                    }
                    y += Theme.S(6);
                    TextRenderer.DrawText(g, _warning, Theme.MetaFont,
                        new Rectangle(pad, y, Width - pad * 2, Height - y - Theme.S(4)), Theme.Warning,
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                }
            }
        }

        // 자동 설정 결과를 저장 전에 보여 주는 카드. 결과가 없으면 숨긴다.
        // 긴 값은 카드 폭에 맞춰 여러 줄로 나눠 그린다.
        sealed class AutoConfigCard : Control, IEditorRow
        {
            /// <summary>
            /// Replaced rather than cleared by `SetSummary`, so the lists held here are never the
            /// caller's lists.
            /// </summary>
            List<KeyValuePair<string, string>> _lines = new List<KeyValuePair<string, string>>();
            List<string> _warnings = new List<string>();
            string _title = "";

            public AutoConfigCard()
            {
                // 글이 카드 경계를 넘지 않게 그림을 직접 잰다 — 한 줄 그림은 잘린 채 밖으로 이어진다.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = false;
                Visible = false;
                Height = Theme.S(10);
            }

            public string SummaryText
            {
                get
                {
                    List<string> all = new List<string>();
                    foreach (KeyValuePair<string, string> pair in _lines) all.Add(pair.Key + "=" + pair.Value);
                    foreach (string warning in _warnings) all.Add("주의=" + warning);
                    return string.Join(" | ", all.ToArray());
                }
            }

            /// <summary>
            /// Counts only key/value lines. A summary with warnings but no lines is not reported as
            /// having content.
            /// </summary>
            public bool HasSummary { get { return _lines.Count > 0; } }

            /// <summary>
            /// A null summary empties every field and hides the card. Otherwise the title, lines
            /// and a copy of the warnings are stored. Height is measured before `Visible` is set,
            /// so the card appears at its final size.
            /// </summary>
            public void SetSummary(AggregatorAutoSummary summary)
            {
                if (summary == null)
                {
                    _lines = new List<KeyValuePair<string, string>>();
                    _warnings = new List<string>();
                    _title = "";
                    Visible = false;
                    return;
                }
                _title = "자동 설정 결과 · " + summary.Provider + " (저장 전 확인)";
                _lines = summary.CardLines();
                _warnings = new List<string>(summary.Warnings);
                Height = MeasureHeight(Width);
                Visible = true;
                Invalidate();
            }

            public void ApplyWidth(int width)
            {
                Width = width;
                Height = MeasureHeight(width);
                Invalidate();
            }

            int Pad { get { return Theme.S(12); } }
            int LabelWidth { get { return Theme.S(118); } }

            /// <summary>
            /// The value column is the width minus both paddings and the label column, but never
            /// below 60.
            /// </summary>
            int ValueWidth(int width)
            {
                return Math.Max(Theme.S(60), width - Pad * 2 - LabelWidth);
            }

            /// <summary>
            /// The height of one Hangul character in `MetaFont` plus 2. It is measured again on
            /// each access, and both height measurement and painting use it as the row pitch.
            /// </summary>
            int LineHeight
            {
                get { return TextRenderer.MeasureText("가", Theme.MetaFont, Size.Empty, TextFormatFlags.NoPrefix).Height + Theme.S(2); }
            }

            /// <summary>
            /// Mirrors `OnPaint` step by step. The layout is the padding plus 26 for the title,
            /// then per line the wrapped count × `LineHeight` + 4, then per warning the wrapped
            /// count × `LineHeight` + 6, then the bottom padding. With no lines it returns 10, and
            /// warnings are ignored because `OnPaint` draws nothing then.
            /// </summary>
            int MeasureHeight(int width)
            {
                if (_lines.Count == 0) return Theme.S(10);
                int height = Pad + Theme.S(26);
                foreach (KeyValuePair<string, string> pair in _lines)
                {
                    height += Math.Max(1, Wrap(pair.Value, ValueWidth(width)).Count) * LineHeight + Theme.S(4);
                }
                foreach (string warning in _warnings)
                {
                    height += Wrap("주의: " + warning, Math.Max(Theme.S(60), width - Pad * 2)).Count * LineHeight + Theme.S(6);
                }
                return height + Pad;
            }

            /// <summary>
            /// Breaks text greedily into lines using the same font and `NoPadding` flags as
            /// painting. Null or empty text returns one empty line, so callers always get at least
            /// one line.
            /// </summary>
            internal static List<string> Wrap(string text, int width)
            {
                List<string> lines = new List<string>();
                Font font = Theme.MetaFont;
                string remaining = text ?? "";
                while (remaining.Length > 0)
                {
                    if (TextRenderer.MeasureText(remaining, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width <= width)
                    {
                        lines.Add(remaining);
                        break;
                    }
                    // Binary search for the longest prefix that fits. `fit` starts at 1, so even a
                    // single character wider than the width is taken and the loop always advances.
                    int lo = 1;
                    int hi = remaining.Length;
                    int fit = 1;
                    while (lo <= hi)
                    {
                        int mid = (lo + hi) / 2;
                        if (TextRenderer.MeasureText(remaining.Substring(0, mid), font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width <= width)
                        {
                            fit = mid;
                            lo = mid + 1;
                        }
                        else
                        {
                            hi = mid - 1;
                        }
                    }
                    // Looks back from `fit` to just above `fit/2` for the nearest break character
                    // and cuts after it. For example, with fit 20 and a '/' at index 14, the cut
                    // is 15. If no break is found, the line is split mid-word at `fit`.
                    int cut = fit;
                    for (int i = fit; i > fit / 2 && i > 1; i--)
                    {
                        char left = remaining[i - 1];
                        if (left == ' ' || left == '/' || left == '.' || left == '-' || left == '_'
                            || left == '?' || left == '=' || left == '&' || left == ',' || left == '·')
                        {
                            cut = i;
                            break;
                        }
                    }
                    // Trailing spaces are removed from each line and leading spaces from the rest.
                    // If only spaces remain, the loop ends without an empty extra line.
                    lines.Add(remaining.Substring(0, cut).TrimEnd());
                    remaining = remaining.Substring(cut).TrimStart();
                }
                if (lines.Count == 0) lines.Add("");
                return lines;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Parent == null ? Theme.Card : Parent.BackColor);
                // With no lines, only the background is cleared. This matches the 10-unit height
                // from `MeasureHeight`.
                if (_lines.Count == 0) return;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
                Theme.FillRound(g, Theme.SurfaceAlt, card, Theme.Sf(5));
                // The border turns to the warning colour whenever at least one warning exists.
                Theme.DrawRound(g, _warnings.Count > 0 ? Theme.Warning : Theme.Border, card, Theme.Sf(5), 1f);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

                int x = Pad;
                int y = x;
                TextRenderer.DrawText(g, _title, Theme.BodyBoldFont,
                    new Rectangle(x, y, Width - x * 2, Theme.S(22)), Theme.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                y += Theme.S(26);
                int valueWidth = ValueWidth(Width);
                int lineHeight = LineHeight;
                foreach (KeyValuePair<string, string> pair in _lines)
                {
                    // The label is cut with an ellipsis within `LabelWidth` minus 6, keeping a gap
                    // before the value column.
                    TextRenderer.DrawText(g, pair.Key, Theme.MetaFont, new Rectangle(x, y, LabelWidth - Theme.S(6), lineHeight), Theme.Muted,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    List<string> wrapped = Wrap(pair.Value, valueWidth);
                    for (int i = 0; i < wrapped.Count; i++)
                    {
                        // Each wrapped piece is drawn on its own row, with 4 units of slack so
                        // measuring and drawing rounding never clips the last character.
                        TextRenderer.DrawText(g, wrapped[i], Theme.MetaFont,
                            new Rectangle(x + LabelWidth, y + i * lineHeight, valueWidth + Theme.S(4), lineHeight), Theme.Text,
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    }
                    y += Math.Max(1, wrapped.Count) * lineHeight + Theme.S(4);
                }
                foreach (string warning in _warnings)
                {
                    List<string> wrapped = Wrap("주의: " + warning, Math.Max(Theme.S(60), Width - x * 2));
                    for (int i = 0; i < wrapped.Count; i++)
                    {
                        TextRenderer.DrawText(g, wrapped[i], Theme.MetaFont,
                            new Rectangle(x, y + i * lineHeight, Width - x * 2 + Theme.S(4), lineHeight), Theme.Warning,
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                    }
                    y += wrapped.Count * lineHeight + Theme.S(6);
                }
            }
        }

        sealed partial class EditorComboBox : ComboBox
        {
            /// <summary>
            /// Declares the Win32 `SendMessage` call for sending combo box messages to the native
            /// control.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
            static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// The Win32 combo box message that sets the minimum number of items visible in the
            /// drop-down list.
            /// </summary>
            const int CB_SETMINVISIBLE = 0x1701;
            private System.Windows.Forms.Timer _openWhenReleased;

            public EditorComboBox()
            {
                AutoSize = true;
            }

            /// <summary>
            /// Returns the current size, so `AutoSize` never resizes the combo from its content.
            /// Its width comes only from code such as `ChoiceRow.ApplyWidth`.
            /// </summary>
            public override Size GetPreferredSize(Size proposedSize)
            {
                return new Size(Width, Height);
            }

            /// <summary>
            /// Asks the parent to lay out again with the "Bounds" reason, so a row that sizes
            /// itself from the combo's height follows it. This is skipped while the parent is
            /// disposed or disposing, to avoid layout during teardown.
            /// </summary>
            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                if (Parent != null && !Parent.IsDisposed && !Parent.Disposing)
                    Parent.PerformLayout(this, "Bounds");
            }
        }
    }
}
