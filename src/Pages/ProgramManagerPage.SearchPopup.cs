/*
 * A borderless popup for editing a search string. It shows a title, a close glyph, a text box and
 * an OK button, and reports each edit to TextEdited handlers. Return, Tab, Escape on an empty box,
 * the close glyph and OK all lead to Confirm. Confirm completes any pending IME composition first,
 * then Finish raises Confirmed once with the box text, sets DialogResult to OK and closes the
 * form. SettingField is a separate holder for a setting's key, caption and defaults.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages {
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage {
        internal sealed partial class SearchPopupForm : Form {
            // Handlers of TextEdited; raised from the box's TextChanged until the popup commits.
            Action<string> anl;
            /// <summary>
            /// The accessors combine handlers into anl by hand; removing a handler that was never
            /// added leaves anl unchanged.
            /// </summary>
            public event Action<string> TextEdited {
                add { anl = (Action<string>)Delegate.Combine(anl, value); }
                remove { anl = (Action<string>)Delegate.Remove(anl, value); }
            }
            internal TextBox Input { get { return _box; } }
            internal Button OkButton { get { return _ok; } }
            internal Label CloseButton { get { return _close; } }
            /// <summary>
            /// Set only when Return, Tab or Escape closes the popup; closing by OK or the close
            /// glyph leaves the default Keys.None.
            /// </summary>
            internal Keys ClosedByKey { get; private set; }

            public SearchPopupForm(string text) {
                UiKit.FollowActivationForToolTips(this);
                Text = SearchPopupTitle;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                ShowIcon = false;
                ControlBox = false;
                MinimizeBox = false;
                MaximizeBox = false;
                KeyPreview = false;
                AutoScaleMode = AutoScaleMode.None;
                BackColor = Theme.SurfaceElevated;
                ForeColor = Theme.Text;
                Font = Theme.BodyFont;
                Padding = new Padding(1);
                // The button height is at least S(32) and grows with the font: a 24-pixel body
                // font with S(12)=12 gives 36.
                int pad = Theme.S(14), btnW = Theme.S(76), btnH = Math.Max(Theme.S(32), Theme.BodyFont.Height + Theme.S(12));
                int width = Theme.S(440), titleH = Theme.S(26), gap = Theme.S(10);
                // The height stacks the rows with no extra space: unscaled, 14+26+10+32+14 = 96.
                ClientSize = new Size(width, pad + titleH + gap + btnH + pad);

                _title = new Label { Text = SearchPopupTitle, AutoSize = false,
                    Location = new Point(pad, pad - Theme.S(2)), Size = new Size(width - pad * 2 - Theme.S(30), Theme.S(26)),
                    Font = Theme.Font(10.5f, FontStyle.Bold), ForeColor = Theme.Text,
                    BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
                _close = new Label { Text = "✕", AutoSize = false, Size = new Size(Theme.S(28), Theme.S(26)),
                    Location = new Point(width - pad - Theme.S(26), pad - Theme.S(4)),
                    TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted,
                    BackColor = Color.Transparent, Cursor = Cursors.Hand, Font = Theme.Font(11f),
                    UseMnemonic = false };
                _close.MouseEnter += (sender, e) => _close.ForeColor = Theme.Text;
                _close.MouseLeave += (sender, e) => _close.ForeColor = Theme.Muted;
                // The close glyph commits the current text exactly as OK does; it does not discard
                // the edit.
                _close.Click += (sender, e) => Confirm();

                int inputY = pad + titleH + gap;
                _box = new TextBox { Text = text ?? "", BorderStyle = BorderStyle.FixedSingle, Font = Theme.BodyFont,
                    BackColor = Theme.ControlBack, ForeColor = Theme.Text,
                    Location = new Point(pad, inputY + Math.Max(0, (btnH - (Theme.BodyFont.Height + Theme.S(8))) / 2)),
                    Width = width - pad * 2 - btnW - Theme.S(8) };
                _ok = new Button { Text = SearchPopupOkText, Location = new Point(width - pad - btnW, inputY),
                    Size = new Size(btnW, btnH), FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent,
                    ForeColor = Theme.AccentText, Font = Theme.BodyFont, UseMnemonic = false,
                    TabStop = false };
                _ok.FlatAppearance.BorderSize = 0;
                _ok.Click += (sender, e) => Confirm();

                Controls.Add(_title); Controls.Add(_close); Controls.Add(_box); Controls.Add(_ok);
                // Selecting all on Shown lets typing replace the prefilled text.
                Shown += (sender, e) => { _box.Focus(); _box.SelectAll(); };
                // Once _done is set, later text changes are not reported. Copying anl to h before
                // the null check keeps a concurrent removal from nulling it mid-call.
                _box.TextChanged += (sender, e) => { if (_done) return; Action<string> h = anl; if (h != null) h((_box.Text ?? "")); };
            }
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                using (Pen pen = new Pen(Theme.Border))
                    e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
            protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
                // 0x0100 is WM_KEYDOWN, and bit 30 of lParam marks an auto-repeated keystroke.
                bool repeat = msg.Msg == 0x0100 && (((long)msg.LParam & 0x40000000L) != 0);
                if (keyData == Keys.Return || keyData == Keys.Tab || keyData == Keys.Escape) {
                    // Repeats are swallowed, so holding Escape clears the box without also closing
                    // the popup.
                    if (repeat) return true;
                    // Escape clears non-empty text first, and a second Escape commits the empty
                    // string.
                    if (keyData == Keys.Escape && (_box.Text ?? "").Length > 0) {
                        _box.Text = ""; _box.Focus(); return true;
                    }
                    ClosedByKey = keyData; Confirm(); return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
            /// <summary>
            /// Commits the text, but if an IME still holds uncommitted characters, it asks the IME
            /// to complete them and then defers Finish.
            /// </summary>
            internal void Confirm() {
                if (_done) return;
                bool composing = false;
                if (_box.IsHandleCreated) {
                    // Where imm32 is missing (Mono) there is no composition to complete.
                    IntPtr hImc = IntPtr.Zero;
                    // A context of IntPtr.Zero means there is nothing to complete.
                    try { hImc = ImmGetContext(_box.Handle); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
                    if (hImc != IntPtr.Zero) {
                        try {
                            if (ImmGetCompositionString(hImc, 0x0008 /* GCS_COMPSTR */, null, 0) > 0) {
                                composing = true;
                                ImmNotifyIME(hImc, NI_COMPOSITIONSTR, 1 /* CPS_COMPLETE */, 0);
                            }
                        } finally { ImmReleaseContext(_box.Handle, hImc); }
                    }
                }
                if (composing) {
                    // Deferring Finish through the message queue lets the completed characters
                    // land in _box before its Text is read.
                    BeginInvoke((MethodInvoker)Finish);
                    return;
                }
                Finish();
            }
            /// <summary>
            /// _done is set before handlers run, so any reentrant Confirm or Finish returns early.
            /// The finally block closes the form even if a handler throws, and the exception still
            /// propagates.
            /// </summary>
            private void Finish() {
                if (_done) return;
                _done = true;
                string value = _box.Text ?? "";
                Action<string> h = Confirmed;
                try { if (h != null) h(value); }
                finally { DialogResult = DialogResult.OK; Close(); }
            }
        }

        /// <summary>
        /// Kind and Purposes start with fixed defaults, while Sources and Map stay null until
        /// assigned.
        /// </summary>
        private sealed class SettingField {
            public string Key;
            public string Kind = "s";
            public string Purposes = "MVI";
            public string[] Sources;
            public string[,] Map;
            public string Caption;
            public SettingField(string key, string caption) { Key = key; Caption = caption; }
        }
    }
}
