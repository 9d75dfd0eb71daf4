/*
 * Shows one card per archive member that unpacks to the same path. Each card has a thumbnail
 * decoded from the member's Base64 Preview, its order, its size, a shortened SHA-256 and a button
 * to pick it. Clicking a card's button stores "path=sha256" in Chosen, with forward slashes turned
 * into backslashes, and closes with OK. The footer button or Escape closes with Cancel and leaves
 * Chosen empty. Decoded thumbnails are Bitmap copies held by the picture boxes and freed in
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
    // 압축 파일 안에 같은 경로로 풀리는 파일이 여럿이고 내용이 다른 경우를 고르는 창입니다.
    // 설치 파일은 설치 구성(언어 등)에 따라 그중 하나만 두지만, 압축 정보에는 어느 것인지가
    // 적혀 있지 않으므로 추측하지 않고 사람이 고릅니다. 그림은 고르기 전에 보여야 하므로 섬네일을 함께 냅니다.
    internal sealed class ArchiveDuplicateChoiceDialog : ThemedDialog
    {
        public ArchiveDuplicateChoiceDialog(string path, IList<WebsiteHelperConflictMember> members)
        {
            Text = "압축 중복 항목 선택";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            // A null list counts as zero members: no cards are built and the title shows 0.
            int count = members == null ? 0 : members.Count;
            const int card = 340;
            // Width grows by one card plus its 16 margin per member, then goes through Theme.S.
            // Two members give 32 + 2 × 356 = 744, while one member gives 388, which is raised to
            // the 560 floor.
            Size size = Theme.S(Math.Max(560, 32 + count * (card + 16)), 520);
            Rectangle area = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea : new Rectangle(0, 0, size.Width, size.Height);
            // The wanted size is capped to stay 80 inside the primary screen's working area, but
            // never below 520 × 420 through Theme.S, the same floor as MinimumSize.
            ClientSize = new Size(Math.Min(size.Width, Math.Max(Theme.S(520), area.Width - Theme.S(80))),
                                  Math.Min(size.Height, Math.Max(Theme.S(420), area.Height - Theme.S(80))));
            MinimumSize = Theme.S(520, 420);

            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(118), Padding = Theme.P(16, 12, 16, 6), BackColor = Theme.Background };
            Label title = new Label
            {
                AutoSize = false,
                Left = Theme.S(16),
                Top = Theme.S(10),
                Height = Theme.S(26),
                Text = "같은 경로의 서로 다른 파일 " + count + "개: " + (path ?? ""),
                ForeColor = Theme.Text,
                Font = Theme.BodyFont
            };
            Label explain = new Label
            {
                AutoSize = false,
                Left = Theme.S(16),
                Top = Theme.S(38),
                Height = Theme.S(74),
                ForeColor = Theme.Muted,
                Font = Theme.MetaFont,
                Text = "설치 파일 안에 같은 경로로 풀리는 파일이 여럿 있고 내용이 다릅니다. " +
                       "설치 프로그램은 설치 구성(언어 등)에 따라 하나만 두지만, 어느 것인지 압축 정보에는 적혀 있지 않습니다.\r\n" +
                       "둘 중 쓸 것을 고르면 EXE 추출 시험을 그 선택으로 다시 하고, 적용 · 저장하면 업데이트할 때도 같은 항목을 둡니다. " +
                       "새 판에서 이 항목들의 내용이 바뀌면 다시 묻습니다(예전 선택을 쓰지 않음).\r\n" +
                       "자동으로 고르지 않습니다. 지금 쓰는 설치본과 같은 그림을 고르면 모양이 바뀌지 않습니다."
            };
            header.Controls.Add(title);
            header.Controls.Add(explain);
            // The labels have AutoSize off, so their widths follow the header here, keeping 16 on
            // each side.
            header.Resize += delegate
            {
                title.Width = header.ClientSize.Width - Theme.S(32);
                explain.Width = header.ClientSize.Width - Theme.S(32);
            };

            // 후보를 나란히 놓아 비교하기 쉽게 합니다. 개수만큼 창을 넓히고(위), 넘치면 줄을 바꿔 스크롤합니다.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = Theme.P(16, 8, 16, 8),
                BackColor = Theme.Background,
                WrapContents = true
            };
            if (members != null)
            {
                foreach (WebsiteHelperConflictMember member in members)
                {
                    // Each click handler captures this local, so it reads the member of its own
                    // card.
                    WebsiteHelperConflictMember m = member;
                    Panel box = new Panel { Width = Theme.S(card), Height = Theme.S(330), Margin = Theme.P(0, 0, 16, 16), BackColor = Theme.Card };
                    PictureBox pic = new PictureBox
                    {
                        Left = Theme.S(10),
                        Top = Theme.S(10),
                        Width = Theme.S(card - 20),
                        Height = Theme.S(220),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BackColor = Theme.Background
                    };
                    Image image = null;
                    // A null or empty Preview skips decoding and leaves the picture box blank.
                    if ((m.Preview ?? "").Length > 0)
                    {
                        // Bad Base64 or bytes that are not an image throw. Any exception leaves
                        // image null, and the label below then says no picture can be shown.
                        try
                        {
                            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(m.Preview)))
                            using (Image loaded = Image.FromStream(stream))
                            {
                                image = new Bitmap(loaded); // 스트림에서 풀려 원본이 사라지므로 복사본을 둡니다
                            }
                        }
                        catch (Exception) { image = null; }
                    }
                    if (image != null) pic.Image = image;

                    // Size uses invariant grouping, so 1234567 shows as 1,234,567. Only the first
                    // 16 characters of the hash are shown, with an ellipsis, while the full hash
                    // goes into Chosen.
                    Label meta = new Label
                    {
                        AutoSize = false,
                        Left = Theme.S(10),
                        Top = Theme.S(236),
                        Width = Theme.S(card - 20),
                        Height = Theme.S(46),
                        ForeColor = Theme.Text,
                        Font = Theme.MetaFont,
                        Text = m.Order + "번째 항목 · " + m.Size.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " 바이트\r\n" +
                               "SHA-256 " + (m.Sha256.Length >= 16 ? m.Sha256.Substring(0, 16) + "…" : m.Sha256) +
                               (image == null ? " · 그림을 보여 줄 수 없음" : "")
                    };
                    FlatButton pick = new FlatButton("이 항목 사용", ButtonVariant.Primary, Glyph.Check);
                    pick.Left = Theme.S(10);
                    pick.Top = Theme.S(288);
                    // With path res/a.png and hash H, Chosen becomes res\a.png=H. DialogResult is
                    // set to OK before Close so the caller sees OK.
                    pick.Click += delegate
                    {
                        _chosen = (path ?? "").Replace('/', '\\') + "=" + m.Sha256;
                        DialogResult = DialogResult.OK;
                        Close();
                    };
                    box.Controls.Add(pic);
                    box.Controls.Add(meta);
                    box.Controls.Add(pick);
                    flow.Controls.Add(box);
                }
            }

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(52), Padding = Theme.P(16, 8, 16, 8), BackColor = Theme.Background };
            FlatButton skip = new FlatButton("고르지 않음", ButtonVariant.Secondary, Glyph.None);
            // Cancel leaves _chosen at its empty initial value.
            skip.DialogResult = DialogResult.Cancel;
            skip.Dock = DockStyle.Right;
            footer.Controls.Add(skip);

            // The Fill panel is added before the Top and Bottom panels because WinForms docks
            // later-added controls first, so the cards take only the space between header and
            // footer.
            Controls.Add(flow);
            Controls.Add(header);
            Controls.Add(footer);
            CancelButton = skip;
        }

        public string Chosen { get { return _chosen; } }
        private string _chosen = "";

        /// <summary>
        /// Walks three levels down from the form: the docked panels, their children (the cards in
        /// the flow panel) and those children's controls. It disposes the Bitmap of each PictureBox
        /// found and clears the reference before the base disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Control panel in Controls)
                {
                    foreach (Control flow in panel.Controls)
                    {
                        foreach (Control card in flow.Controls)
                        {
                            PictureBox pic = card as PictureBox;
                            if (pic != null && pic.Image != null)
                            {
                                pic.Image.Dispose();
                                pic.Image = null;
                            }
                        }
                    }
                }
            }
            base.Dispose(disposing);
        }
    }
}
