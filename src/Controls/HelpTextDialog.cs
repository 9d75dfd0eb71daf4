/*
 * Shows a help text in a resizable dialog with a wrapping title and a read-only, selectable
 * rich-text body. Body lines that start with "## " or that UiKit.IsHelpSubheading accepts are
 * written bold in the accent colour, and the rest in the body style. The constructor writes the
 * body once; OnShown applies the theme colours and writes it again with redrawing suspended, then
 * scrolls to the top. ShowHelp finds the working area of the owner's screen, and the constructor
 * uses it to shrink the window so it fits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>Themed help window — selectable text.</summary>
    internal sealed class HelpTextDialog : ThemedDialog
    {
        /// <summary>
        /// Win32 message ids sent to the rich text box's handle.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;
        private const int EM_SETSCROLLPOS = 0x04DE;

        private readonly ThemedLabel _title;
        private readonly RichTextBox _body;
        private readonly FlatButton _ok;
        private readonly Panel _footer;
        private readonly string _sourceBody;
        /// <summary>
        /// Guards FitTitleHeight against re-entry, since changing the title's Height raises Resize
        /// again.
        /// </summary>
        private bool _fittingTitle;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref Point lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr region, uint flags);

        // Where user32 is missing (Mono) the native calls do nothing; the body is still written.
        private static void SafeSendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            // Only a missing library or entry point is ignored; any other exception still
            // propagates.
            try { SendMessage(hWnd, msg, wParam, lParam); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        private static void SafeScrollTo(IntPtr hWnd, Point pos)
        {
            try { SendMessage(hWnd, EM_SETSCROLLPOS, IntPtr.Zero, ref pos); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        private static void SafeRedraw(IntPtr hWnd, uint flags)
        {
            try { RedrawWindow(hWnd, IntPtr.Zero, IntPtr.Zero, flags); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        public HelpTextDialog(string title, string body, Rectangle workingArea)
        {
            Text = title ?? "";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            Padding = Theme.P(20, 16, 20, 0);

            _title = new ThemedLabel
            {
                Text = title ?? "", Role = "section", AutoSize = false,
                Dock = DockStyle.Top, Height = Theme.S(40), UseMnemonic = false
            };

            _body = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true,
                BorderStyle = BorderStyle.None,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                WordWrap = true, DetectUrls = false,
                ShortcutsEnabled = true,
                Font = Theme.BodyFont, TabStop = true
            };

            Surface surface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(12, 10, 4, 10) };
            surface.Controls.Add(_body);

            _footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(64), BackColor = Theme.Background };
            _ok = new FlatButton("확인", ButtonVariant.Primary, Glyph.Check)
            {
                DialogResult = DialogResult.OK,
                MinTextWidth = Theme.S(56)
            };
            _ok.FitWidth();
            _footer.Controls.Add(_ok);
            _footer.Resize += delegate
            {
                _ok.Location = new Point(
                    _footer.Width - _ok.Width,
                    (_footer.Height - _ok.Height) / 2);
            };

            // The Fill surface is added first so the later-added footer and title are docked first
            // and keep their edges.
            Controls.Add(surface);
            Controls.Add(_footer);
            Controls.Add(_title);
            // Enter and Esc both press the single OK button, so the dialog always returns OK.
            AcceptButton = _ok; CancelButton = _ok;

            _title.ApplyTheme();
            _title.Resize += delegate { FitTitleHeight(); };
            Resize += delegate { FitTitleHeight(); };

            _sourceBody = body ?? "";
            WriteBody(_sourceBody);

            Size desired = Theme.S(700, 640);
            ClientSize = desired;
            // The minimum size never exceeds the current size; it is reduced again below once the
            // working-area clamp has run.
            MinimumSize = new Size(Math.Min(Width, Theme.S(420)), Math.Min(Height, Theme.S(320)));

            if (!workingArea.IsEmpty)
            {
                // The window may be no larger than the working area less 24 units, with a floor of
                // 360 by 280 units. For example, a working-area height of 600 caps the height at
                // 576; the floor wins only on very small screens.
                int maxUsableWidth = Math.Max(Theme.S(360), workingArea.Width - Theme.S(24));
                int maxUsableHeight = Math.Max(Theme.S(280), workingArea.Height - Theme.S(24));
                if (Width > maxUsableWidth) Width = maxUsableWidth;
                if (Height > maxUsableHeight) Height = maxUsableHeight;
                MinimumSize = new Size(
                    Math.Min(MinimumSize.Width, Width),
                    Math.Min(MinimumSize.Height, Height));
            }
        }

        internal string BodyText { get { return _body.Text; } }
        internal RichTextBox BodyBox { get { return _body; } }
        internal FlatButton OkButton { get { return _ok; } }
        internal ThemedLabel TitleLabel { get { return _title; } }

        /// <summary>
        /// Sizes the title to its wrapped text plus a 10-unit margin, at least 40 units and at most
        /// half the client height. For example, text 52 tall in a client area 600 tall gives 62,
        /// well under the cap of 300.
        /// </summary>
        private void FitTitleHeight()
        {
            if (_fittingTitle || _title.Width <= 0) return;
            _fittingTitle = true;
            try
            {
                Size measured = TextRenderer.MeasureText(
                    _title.Text ?? "",
                    _title.Font,
                    new Size(Math.Max(1, _title.Width - _title.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                int desired = Math.Max(Theme.S(40), measured.Height + Theme.S(10));
                int cap = Math.Max(Theme.S(40), ClientSize.Height / 2);
                if (desired > cap) desired = cap;
                if (_title.Height != desired)
                    _title.Height = desired;
            }
            finally { _fittingTitle = false; }
        }

        /// <summary>
        /// Uses the same measurement as FitTitleHeight but without the margin or cap; it is true
        /// when the wrapped text is no taller than the label is now.
        /// </summary>
        internal bool TitleFits
        {
            get
            {
                Size measured = TextRenderer.MeasureText(
                    _title.Text ?? "",
                    _title.Font,
                    new Size(Math.Max(1, _title.Width - _title.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                return measured.Height <= _title.Height;
            }
        }

        private void WriteBody(string body)
        {
            _body.Clear();
            // Both CRLF and bare CR become LF before splitting, so every kind of line break gives
            // one line.
            string[] lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            Font bold = Theme.BodyBoldFont;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                bool markedHeading = line.StartsWith("## ", StringComparison.Ordinal);
                bool heading = markedHeading || UiKit.IsHelpSubheading(line);
                if (markedHeading) line = line.Substring(3);
                // Moves the caret to the end with an empty selection, so the font and colour set
                // next apply only to the text appended after them.
                _body.SelectionStart = _body.TextLength;
                _body.SelectionLength = 0;
                _body.SelectionFont = heading ? bold : Theme.BodyFont;
                _body.SelectionColor = heading ? Theme.Accent : Theme.Text;
                // No newline follows the last line, so the body adds no trailing blank line.
                _body.AppendText(line + (i < lines.Length - 1 ? "\n" : ""));
            }
            // Leaves the caret at the start rather than after the last appended line.
            _body.Select(0, 0);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _body.BackColor = Theme.Card;
            _body.ForeColor = Theme.Text;
            if (_body.Parent != null) _body.Parent.BackColor = Theme.Card;
            _footer.BackColor = Theme.Background;

            // Redrawing is suspended only if the handle already exists, so reading Handle here
            // never forces it to be created early.
            bool hadHandle = _body.IsHandleCreated;
            if (hadHandle) SafeSendMessage(_body.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            try
            {
                // The body is written again after the theme colours are set on the box.
                WriteBody(_sourceBody);
                _body.Select(0, 0);
                if (hadHandle)
                {
                    SafeScrollTo(_body.Handle, new Point(0, 0));
                }
            }
            finally
            {
                // Redrawing is turned back on in finally, so a failure while rewriting cannot
                // leave the box frozen; the RedrawWindow call then repaints it.
                if (hadHandle)
                {
                    SafeSendMessage(_body.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                    SafeRedraw(_body.Handle, 0x0001 | 0x0004 | 0x0100 | 0x0400);
                }
            }
            // Focus goes to the OK button rather than the text box, so Enter and Esc act on the
            // dialog straight away.
            ActiveControl = _ok;
        }

        public static void ShowHelp(IWin32Window owner, string title, string body)
        {
            Rectangle work = Rectangle.Empty;
            try
            {
                // Uses the owner's screen only when the owner is a control with a handle;
                // otherwise it uses the primary screen.
                Control parentControl = owner as Control;
                work = parentControl != null && parentControl.IsHandleCreated
                    ? Screen.FromControl(parentControl).WorkingArea
                    : Screen.PrimaryScreen.WorkingArea;
            }
            catch { work = Rectangle.Empty; }

            using (HelpTextDialog dlg = new HelpTextDialog(title, body, work))
            {
                dlg.ShowDialog(owner);
            }
        }
    }
}
