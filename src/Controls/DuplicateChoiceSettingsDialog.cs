/*
 * Lists the saved duplicate-file choices, one row per line that DuplicateFileChoice.DescribeLines
 * returns, showing archive layer, path and chosen SHA-256, and lets the user drop selected rows.
 * The raw lines are kept in _lines. The remove button deletes the selected rows' lines from
 * _lines, and Fill rebuilds the list from what is left. Edit shows the dialog and returns the
 * remaining lines joined with newlines on OK, or null otherwise. The delete items passed in appear
 * only in the header text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    // 프로그램 설정의 중복 파일 처리에 저장된 선택(설정값)과 삭제 항목을 보고, 잘못된 것을 지우는 창입니다.
    // 적용 버튼은 없고 확인을 누르면 지운 결과를 설정값으로 돌려줍니다.
    // 잘못된 선택을 지우기만 하면 다음 패키지 풀기 때 다시 묻습니다.
    internal sealed class DuplicateChoiceSettingsDialog : ThemedDialog
    {
        public DuplicateChoiceSettingsDialog(string saved, IList<string> deleteItems)
        {
            Text = "중복 파일 처리 설정";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = Theme.S(680, 420);
            MinimumSize = Theme.S(520, 340);

            // _lines는 저장된 '선택:' 줄 원문입니다. 이 창은 삭제 외에는 값을 고치지 않습니다.
            foreach (string[] parts in DuplicateFileChoice.DescribeLines(saved))
            {
                _lines.Add(parts[3]); // 네 번째 칸은 줄 원문(목록 항목의 Tag와 같음)
            }

            // The delete items are listed inline, joined with commas, and are counted only when
            // the list is non-null and non-empty.
            Label header = new Label
            {
                Dock = DockStyle.Top,
                Height = Theme.S(92),
                Padding = Theme.P(16, 10, 16, 4),
                ForeColor = Theme.Muted,
                Font = Theme.MetaFont,
                BackColor = Theme.Background,
                Text = "받은 파일 안에 같은 경로로 풀리는 내용이 다른 파일이 있을 때 고른 후보입니다(이 프로그램에만 적용). " +
                       "다음 판에서 같은 내용의 후보가 있으면 그것을 두고, 내용이 바뀌면 다시 묻습니다.\r\n" +
                       "여기서는 확인하고 지울 수 있습니다. 지운 경로는 다음 업데이트에서 다시 묻고(예약 실행은 확인 필요로 보류), " +
                       "다시 고르려면 도우미의 EXE 추출 시험을 하세요.\r\n" +
                       "모두 제외는 삭제 항목입니다" +
                       (deleteItems != null && deleteItems.Count > 0 ? "(지금 " + deleteItems.Count + "개: " + string.Join(", ", new List<string>(deleteItems).ToArray()) + ")" : "(지금 없음)") +
                       " - 삭제 항목 관리에서 바꿉니다."
            };
            // Sets the header height to the wrapped text height at the current inner width plus
            // padding and 4. The inner width never drops below 100 through Theme.S, and the
            // equality check stops the Resize raised by the height change itself from repeating.
            header.Resize += delegate
            {
                int innerW = Math.Max(Theme.S(100), header.ClientSize.Width - header.Padding.Horizontal);
                int wanted = TextRenderer.MeasureText(header.Text, header.Font, new System.Drawing.Size(innerW, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + header.Padding.Vertical + Theme.S(4);
                if (header.Height != wanted) header.Height = wanted;
            };

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = true,
                HideSelection = false,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                Font = Theme.MetaFont
            };
            // 네이티브 테마를 적용합니다.
            Theme.ApplyNativeTheme(_list);
            _list.Columns.Add("압축 계층", Theme.S(190));
            _list.Columns.Add("경로", Theme.S(260));
            _list.Columns.Add("고른 후보 SHA-256", Theme.S(190));
            Fill();

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(52), Padding = Theme.P(16, 8, 16, 8), BackColor = Theme.Background };
            FlatButton ok = new FlatButton("확인", ButtonVariant.Primary, Glyph.Check);
            ok.DialogResult = DialogResult.OK;
            ok.Dock = DockStyle.Right;
            FlatButton cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None);
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Dock = DockStyle.Right;
            FlatButton remove = new FlatButton("선택 지우기", ButtonVariant.Secondary, Glyph.Trash);
            remove.Dock = DockStyle.Left;
            remove.Click += delegate
            {
                // 선택한 줄을 빼고 다시 그립니다.
                List<string> gone = new List<string>();
                // Row tags hold the raw line, so List.Remove drops one matching entry from _lines
                // per selected row.
                foreach (ListViewItem item in _list.SelectedItems) gone.Add((string)item.Tag);
                foreach (string g in gone) _lines.Remove(g);
                Fill();
            };
            footer.Controls.Add(remove);
            footer.Controls.Add(cancel);
            // The spacer keeps an 8 gap between Cancel and OK.
            footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.S(8), BackColor = Theme.Background });
            footer.Controls.Add(ok);

            Controls.Add(_list);
            Controls.Add(header);
            Controls.Add(footer);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Rebuilds every row by joining _lines with newlines and parsing them again with
        /// DescribeLines, so the rows match what Value returns. BeginUpdate and EndUpdate hold off
        /// repaints while rows change.
        /// </summary>
        private void Fill()
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (string[] parts in DuplicateFileChoice.DescribeLines(string.Join("\n", _lines.ToArray())))
            {
                ListViewItem item = new ListViewItem(new string[] { parts[0], parts[1], parts[2] });
                item.Tag = parts[3];
                _list.Items.Add(item);
            }
            // With no lines left, a single muted placeholder row is shown, and its Tag is empty.
            if (_list.Items.Count == 0)
            {
                _list.Items.Add(new ListViewItem(new string[] { "저장된 선택이 없습니다.", "", "" }) { Tag = "", ForeColor = Theme.Muted });
            }
            _list.EndUpdate();
        }

        // 삭제한 뒤의 값을 돌려줍니다. 취소면 null(설정값을 바꾸지 않음).
        // 빈 값도 돌려줍니다. 적용은 각 호출부가 결정합니다.
        public static string Edit(IWin32Window owner, string saved, IList<string> deleteItems)
        {
            using (DuplicateChoiceSettingsDialog dialog = new DuplicateChoiceSettingsDialog(saved, deleteItems))
            {
                // Anything but OK, including closing the window, returns null so the caller keeps
                // its setting. OK with every line removed returns an empty string.
                if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
                return dialog.Value;
            }
        }

        /// <summary>
        /// Lines are joined with a single \n, in their saved order minus the removed ones.
        /// </summary>
        public string Value { get { return string.Join("\n", _lines.ToArray()); } }

        private readonly ListView _list;
        private readonly List<string> _lines = new List<string>();
    }
}
