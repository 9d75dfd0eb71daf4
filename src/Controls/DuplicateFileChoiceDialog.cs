/*
 * Builds one card per duplicate group, each with a radio button per candidate and one to exclude
 * the whole path. Apply is enabled only once every group has a decision. Each radio's
 * CheckedChanged handler calls Decide, which records the choice for its group in _decided and
 * refreshes the Apply button and the remaining-count label through UpdateApplyState. Apply turns
 * _decided into Decisions in group order. Ask returns that list, or null when there are no groups
 * or the dialog is not confirmed. Thumbnails are decoded into Bitmaps kept in _images and freed in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    // 받은 파일 안에 같은 경로로 풀리는 내용이 다른 파일이 있을 때 설치 대상 후보를 고르는 창입니다.
    // 경로마다 후보 중 하나를 고르거나 그 경로의 항목을 모두 제외합니다. 전부 골라야 적용할 수 있습니다.
    // 이 선택은 이 프로그램에 대해서만 저장되고, 압축 파일에는 담지 않습니다.
    internal sealed class DuplicateFileChoiceDialog : ThemedDialog
    {
        public DuplicateFileChoiceDialog(string programName, string fileName,
                                         IList<DuplicateFileGroup> groups, bool duringUpdate)
        {
            // The groups are copied, so later changes to the caller's list do not change the cards
            // or the count check in Apply. A null list becomes empty.
            _groups = new List<DuplicateFileGroup>(groups ?? new List<DuplicateFileGroup>());
            // Starts as an empty list, so Decisions is never null, even after a cancel.
            Decisions = new List<DuplicateFileDecision>();

            Text = "중복 파일 처리";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            // Without a primary screen, a 1280 × 900 area is assumed. The wanted 760 × 600 is then
            // capped to stay 80 inside the area but kept at least 560 × 440, all through Theme.S.
            Rectangle area = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea : new Rectangle(0, 0, 1280, 900);
            Size wanted = Theme.S(760, 600);
            ClientSize = new Size(Math.Min(wanted.Width, Math.Max(Theme.S(560), area.Width - Theme.S(80))),
                                  Math.Min(wanted.Height, Math.Max(Theme.S(440), area.Height - Theme.S(80))));
            MinimumSize = Theme.S(560, 440);

            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(150), BackColor = Theme.Background };
            Label title = new Label
            {
                AutoSize = false,
                Left = Theme.S(16),
                Top = Theme.S(10),
                Height = Theme.S(24),
                ForeColor = Theme.Text,
                Font = Theme.BodyFont,
                Text = (string.IsNullOrWhiteSpace(programName) ? "" : "'" + programName + "' - ") +
                       "같은 경로에 내용이 다른 파일이 있습니다(" + _groups.Count + "개 경로)" +
                       (string.IsNullOrWhiteSpace(fileName) ? "" : " · " + fileName)
            };
            Label explain = new Label
            {
                AutoSize = false,
                Left = Theme.S(16),
                Top = Theme.S(36),
                Height = Theme.S(110),
                ForeColor = Theme.Muted,
                Font = Theme.MetaFont,
                Text = "경로마다 둘 파일 하나를 고르거나, 그 경로의 항목을 모두 제외하세요. " +
                       "자동으로 고르지 않습니다(크기 · 순서로 정하지 않음).\r\n" +
                       "· 후보 하나 사용: 그 후보의 SHA-256을 이 프로그램 설정(중복 파일 처리)에 저장합니다. " +
                       "다음 판에서 같은 내용의 후보가 있으면 그것을 두고, 내용이 바뀌면 다시 묻습니다(예약 실행은 확인 필요로 보류).\r\n" +
                       "· 모두 제외: 그 설치 경로를 이 프로그램의 삭제 항목에 넣습니다. 풀기 전에 그 경로의 항목을 모두 빼고, " +
                       "설치 반영 때 기존 설치 폴더의 같은 파일도 삭제 항목 규칙대로 지웁니다.\r\n" +
                       (duringUpdate
                            ? "· 취소: 아무것도 저장하지 않고 이 프로그램은 설치하지 않습니다(보류 - 기존 설치와 버전 기록 그대로)."
                            : "· 고르지 않음: 아무것도 저장하지 않습니다.")
            };
            header.Controls.Add(title);
            header.Controls.Add(explain);
            // 창 너비에 맞춰 줄을 다시 쌉니다(고정 높이를 피해 잘리는 글을 막음).
            header.Resize += delegate
            {
                // The labels take the header width less 32, never under 100. Explain's height is
                // its measured wrapped text plus 4, and the header ends 6 below it, all through
                // Theme.S. The equality check stops the Resize raised by this height change from
                // repeating.
                int innerW = Math.Max(Theme.S(100), header.ClientSize.Width - Theme.S(32));
                title.Width = innerW;
                explain.Width = innerW;
                explain.Height = TextRenderer.MeasureText(explain.Text, explain.Font,
                    new Size(innerW, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + Theme.S(4);
                int needed = explain.Top + explain.Height + Theme.S(6);
                if (header.Height != needed) header.Height = needed;
            };

            FlowLayoutPanel list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = Theme.P(16, 4, 16, 8),
                BackColor = Theme.Background
            };
            // Card numbers start at 1 and follow the group order.
            int number = 0;
            foreach (DuplicateFileGroup group in _groups)
            {
                number++;
                list.Controls.Add(BuildGroup(group, number, list));
            }
            // Cards stretch to the list width less 40, but never narrower than 400 through
            // Theme.S. Each card's own Resize then re-sizes its labels and radios.
            list.Resize += delegate
            {
                foreach (Control card in list.Controls) card.Width = Math.Max(Theme.S(400), list.ClientSize.Width - Theme.S(40));
            };

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(52), Padding = Theme.P(16, 8, 16, 8), BackColor = Theme.Background };
            _apply = new FlatButton("적용", ButtonVariant.Primary, Glyph.Check);
            _apply.Dock = DockStyle.Right;
            // Apply starts disabled, and UpdateApplyState at the end of the constructor sets its
            // real state.
            _apply.Enabled = false;
            FlatButton skip = new FlatButton(duringUpdate ? "취소(보류)" : "고르지 않음", ButtonVariant.Secondary, Glyph.None);
            // Skip closes with Cancel, so Decisions stays the empty list and Ask returns null.
            skip.DialogResult = DialogResult.Cancel;
            skip.Dock = DockStyle.Right;
            _left = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, Font = Theme.MetaFont, TextAlign = ContentAlignment.MiddleLeft };
            _apply.Click += delegate
            {
                // 모든 경로가 골라지지 않았으면 누를 수 없지만 창 스냅샷과 맞지 않을 수 있으니 한 번 더 확인합니다.
                if (_decided.Count != _groups.Count) return;
                // Decisions follow the order of _groups, not the order in which the user picked.
                List<DuplicateFileDecision> done = new List<DuplicateFileDecision>();
                foreach (DuplicateFileGroup g in _groups) done.Add(_decided[g]);
                Decisions = done;
                DialogResult = DialogResult.OK;
                Close();
            };
            // The Fill label is added first so it takes the width left of the buttons. The spacer
            // keeps 8 between skip and Apply.
            footer.Controls.Add(_left);
            footer.Controls.Add(skip);
            footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(8), BackColor = Theme.Background });
            footer.Controls.Add(_apply);

            Controls.Add(list);
            Controls.Add(header);
            Controls.Add(footer);
            CancelButton = skip;
            UpdateApplyState();
        }

        // 경로 하나: 머리글 줄(경로 · 후보 수), 압축 계층, 후보별 라디오(섬네일+수신 순서+크기+해시 조각),
        // 모두 제외 라디오. 설치 위치가 정해지지 않은 경로는 제외를 고를 수 없게 막습니다(풀 위치를 알 수 없음).
        private Control BuildGroup(DuplicateFileGroup g, int number, Control parent)
        {
            // Each group has its own Panel, and WinForms makes radio buttons in one container
            // exclusive, so picking a candidate clears only the other radios of this path.
            Panel box = new Panel
            {
                Width = Theme.S(680),
                Margin = Theme.P(0, 0, 0, 12),
                BackColor = Theme.Card,
                Padding = Theme.P(12, 8, 12, 8)
            };
            // y runs down the card and sets box.Height at the end. With two candidates, one with a
            // thumbnail, y adds 24, 24, 52, 26 and 28 after the starting 8, and the box is 4
            // taller, all through Theme.S.
            int y = Theme.S(8);
            Label head = new Label
            {
                AutoSize = false,
                Left = Theme.S(12), Top = y, Height = Theme.S(22),
                ForeColor = Theme.Text, Font = Theme.BodyFont,
                Text = number + ". " + g.Path + " · 후보 " + g.Members.Count + "개"
            };
            box.Controls.Add(head);
            y += Theme.S(24);
            // An empty InstallPath shows InstallPathWhy instead, or a generic unknown-mapping note
            // when that is empty too.
            Label where = new Label
            {
                AutoSize = false,
                Left = Theme.S(12), Top = y, Height = Theme.S(20),
                ForeColor = Theme.Muted, Font = Theme.MetaFont,
                Text = "압축 계층: " + g.LayerText + " · 설치 위치: " +
                       (g.InstallPath.Length > 0 ? g.InstallPath : "정해지지 않음(" + (g.InstallPathWhy.Length > 0 ? g.InstallPathWhy : "경로 대응 불명") + ")")
            };
            box.Controls.Add(where);
            y += Theme.S(24);

            for (int i = 0; i < g.Members.Count; i++)
            {
                WebsiteHelperConflictMember m = g.Members[i];
                int left = Theme.S(12);
                Image img = PreviewOf(m);
                // With a thumbnail, the radio moves 56 right and sits 12 lower beside the 48-high
                // picture, and the row takes 52 instead of 26.
                if (img != null)
                {
                    PictureBox pic = new PictureBox
                    {
                        Left = left, Top = y, Width = Theme.S(48), Height = Theme.S(48),
                        SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Background,
                        Image = img
                    };
                    box.Controls.Add(pic);
                    left += Theme.S(56);
                }
                RadioButton radio = new RadioButton
                {
                    AutoSize = false,
                    Left = left, Top = y + (img != null ? Theme.S(12) : 0), Height = Theme.S(24),
                    ForeColor = Theme.Text, Font = Theme.MetaFont,
                    Checked = false,
                    Text = "후보 " + m.Order + " — " + DuplicateFileChoice.SizeText(m.Size) +
                           " · SHA-256 " + DuplicateFileChoice.ShortHash(m.Sha256) + " 사용"
                };
                // Tag keeps the radio's left offset so the card's Resize can give it the width to
                // its right less a 12 margin.
                radio.Tag = left;
                // A per-iteration copy, so each handler records its own candidate's hash.
                WebsiteHelperConflictMember member = m;
                radio.CheckedChanged += delegate
                {
                    // 선택이 풀릴 때는 기록하지 않습니다.
                    if (!radio.Checked) return;
                    // Checking another radio in the group replaces the entry, so _decided holds at
                    // most one decision per group.
                    Decide(g, new DuplicateFileDecision { Group = g, Exclude = false, Sha256 = member.Sha256 });
                };
                box.Controls.Add(radio);
                // The key is layer|path|candidate index, and -1 below marks the exclude radio.
                Choices[g.Layer + "|" + g.Path + "|" + i] = radio;
                y += img != null ? Theme.S(52) : Theme.S(26);
            }

            // Exclude is disabled when InstallPath is empty, so such a group can only be settled
            // by picking a candidate.
            RadioButton exclude = new RadioButton
            {
                AutoSize = false,
                Left = Theme.S(12), Top = y, Height = Theme.S(24),
                ForeColor = Theme.Text, Font = Theme.MetaFont,
                Checked = false,
                Enabled = g.InstallPath.Length > 0,
                Text = g.InstallPath.Length > 0
                    ? "이 경로의 항목 모두 제외 — 삭제 항목에 '" + g.InstallPath + "' 추가"
                    : "이 경로의 항목 모두 제외 — 쓸 수 없음(설치 위치가 정해지지 않음)"
            };
            exclude.Tag = Theme.S(12);
            exclude.CheckedChanged += delegate
            {
                if (!exclude.Checked) return;
                // An exclude decision carries no hash.
                Decide(g, new DuplicateFileDecision { Group = g, Exclude = true });
            };
            box.Controls.Add(exclude);
            Choices[g.Layer + "|" + g.Path + "|-1"] = exclude;
            y += Theme.S(28);
            box.Height = y + Theme.S(4);
            // Radios are found by type and read their left offset from Tag. The labels keep 12 on
            // each side.
            box.Resize += delegate {
                head.Width = box.ClientSize.Width - Theme.S(24);
                where.Width = box.ClientSize.Width - Theme.S(24);
                foreach (Control c in box.Controls)
                {
                    if (c is RadioButton) c.Width = box.ClientSize.Width - (int)c.Tag - Theme.S(12);
                }
            };
            return box;
        }

        // 원본 파일 경로가 같아도 서로 다른 압축 계층이 있으면 키를 나누어야 합니다.
        internal readonly Dictionary<string, RadioButton> Choices = new Dictionary<string, RadioButton>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null for a missing Preview or any decoding failure, such as bad Base64 or bytes
        /// that are not an image. A successful copy is added to _images so Dispose frees it.
        /// </summary>
        private Image PreviewOf(WebsiteHelperConflictMember m)
        {
            if (string.IsNullOrEmpty(m.Preview)) return null;
            try
            {
                using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(m.Preview)))
                using (Image loaded = Image.FromStream(stream))
                {
                    // Image.FromStream needs its stream kept open, so the picture is copied into a
                    // Bitmap before both are disposed.
                    Image copy = new Bitmap(loaded);
                    _images.Add(copy);
                    return copy;
                }
            }
            catch (Exception) { return null; }
        }

        private void Decide(DuplicateFileGroup g, DuplicateFileDecision d)
        {
            _decided[g] = d;
            UpdateApplyState();
        }

        private void UpdateApplyState()
        {
            // With 3 groups and 2 decided, 1 remains: Apply stays off and the label counts 1 path.
            // An empty group list also keeps Apply off.
            int remaining = _groups.Count - _decided.Count;
            _apply.Enabled = _groups.Count > 0 && remaining == 0;
            _left.Text = remaining > 0 ? "아직 고르지 않은 경로 " + remaining + "개" : "모든 경로를 골랐습니다.";
        }

        // groups가 비면 아무것도 묻지 않고 null을 돌려줍니다. 취소도 null입니다.
        public static List<DuplicateFileDecision> Ask(IWin32Window owner, string programName, string fileName,
                                                      IList<DuplicateFileGroup> groups, bool duringUpdate)
        {
            if (groups == null || groups.Count == 0) return null;
            using (DuplicateFileChoiceDialog dialog = new DuplicateFileChoiceDialog(programName, fileName, groups, duringUpdate))
            {
                // A Decisions count that differs from the groups passed in is treated like a
                // cancel.
                if (dialog.ShowDialog(owner) != DialogResult.OK || dialog.Decisions.Count != groups.Count) return null;
                return dialog.Decisions;
            }
        }

        /// <summary>
        /// Frees each decoded thumbnail, ignoring an exception from one image so the rest are still
        /// freed, before the base disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Image image in _images)
                {
                    try { image.Dispose(); }
                    catch (Exception) { }
                }
                _images.Clear();
            }
            base.Dispose(disposing);
        }

        private readonly List<DuplicateFileGroup> _groups;
        // 경로(그룹)마다 고른 결과.
        private readonly Dictionary<DuplicateFileGroup, DuplicateFileDecision> _decided =
            new Dictionary<DuplicateFileGroup, DuplicateFileDecision>();
        /// <summary>
        /// Holds every thumbnail returned by PreviewOf until Dispose.
        /// </summary>
        private readonly List<Image> _images = new List<Image>();
        private readonly FlatButton _apply;
        private readonly Label _left;

        /// <summary>
        /// Set only by Apply. Otherwise it stays the empty list from the constructor.
        /// </summary>
        public List<DuplicateFileDecision> Decisions { get; private set; }

        /// <summary>
        /// Gives code in the same assembly the Apply button, whose Enabled state follows
        /// UpdateApplyState.
        /// </summary>
        internal FlatButton ApplyButton { get { return _apply; } }
    }
}
