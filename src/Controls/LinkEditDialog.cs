/*
 * Builds a modal form for editing one link, with three captioned text boxes for name, version and
 * URL stacked top to bottom, an error label, and save/cancel buttons. AddField places each caption
 * and box at a running vertical offset and advances it, so fields appear in call order. The form
 * does no checking itself: a caller reads the trimmed LinkName, LinkVersion and LinkUrl values and
 * can call ShowError to show a message under the fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace PortableManager.App.Controls
{
    /// <summary>
    /// Modal form that edits one link. Name/URL required, version optional and never compared.
    /// </summary>
    internal sealed class LinkEditDialog : ThemedDialog
    {
        private readonly TextBox _name;
        private readonly TextBox _version;
        private readonly TextBox _url;
        private readonly ThemedLabel _error;

        public LinkEditDialog(string title, string name, string version, string url)
        {
            Text = title;
            ClientSize = Theme.S(560, 300);
            int x = Theme.S(20);
            int w = Theme.S(520);
            int y = Theme.S(16);
            // y is passed by ref and each AddField call moves it 64 scaled units down, so after
            // three fields the error label lands just below the URL box.
            _name = AddField("이름 (필수)", name, x, w, ref y, new TextBox());
            _version = AddField("버전 (선택 · 보여 주기만 함)", version, x, w, ref y, new LinkVersionTextBox());
            _url = AddField("링크 (필수 · http:// 또는 https://)", url, x, w, ref y, new TextBox());
            _error = new ThemedLabel { Text = "", Role = "muted", Location = new Point(x, y), Size = new Size(w, Theme.S(36)), ForeColor = Theme.Danger };
            Controls.Add(_error);

            var ok = new FlatButton("저장", ButtonVariant.Primary, Glyph.Check) { DialogResult = DialogResult.OK };
            var cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            // Buttons are right-aligned: cancel sits 20 units from the right edge and 52 units up
            // from the bottom, and OK sits 8 units to its left on the same row.
            cancel.Location = new Point(ClientSize.Width - Theme.S(20) - cancel.Width, ClientSize.Height - Theme.S(52));
            ok.Location = new Point(cancel.Left - Theme.S(8) - ok.Width, cancel.Top);
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter triggers save and Esc triggers cancel, each closing the form with the button's
            // DialogResult.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private TextBox AddField(string caption, string value, int x, int w, ref int y, TextBox box)
        {
            var label = new ThemedLabel { Text = caption, Role = "caption", Location = new Point(x, y), AutoSize = true };
            // A null starting value is shown as an empty box.
            box.Text = value ?? "";
            box.Location = new Point(x, y + Theme.S(24));
            box.Width = w;
            box.Font = Theme.BodyFont;
            Controls.Add(label);
            Controls.Add(box);
            label.ApplyTheme();
            y = y + Theme.S(64);
            return box;
        }

        /// <summary>
        /// Values are trimmed on every read, so " a " yields "a" and null text yields an empty
        /// string.
        /// </summary>
        public string LinkName { get { return (_name.Text ?? "").Trim(); } }
        public string LinkVersion { get { return (_version.Text ?? "").Trim(); } }
        public string LinkUrl { get { return (_url.Text ?? "").Trim(); } }
        /// <summary>Shows a validation message below the fields.</summary>
        public void ShowError(string message) { _error.Text = message ?? ""; }
    }
}
