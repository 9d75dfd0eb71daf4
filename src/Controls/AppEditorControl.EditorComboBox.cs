/*
 * Extends the editor's combo box so its drop-down fits on screen, can open after a click on the
 * text, and passes the scroll wheel to the enclosing editor; it also defines the entries the combo
 * box holds. OnDropDown sets the native list's row count before the base call opens it.
 * OnMouseDown arms a polling timer that opens the list once no mouse button is held. That timer is
 * created once per control and released in Dispose. OnMouseWheel looks up the parent chain for the
 * owning AppEditorControl.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;
using PortableManager.App.Engine;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        private sealed partial class EditorComboBox : ComboBox
        {
            // Asks the native list for as many visible rows as fit on the
            // screen above or below the combo box, at most 30.
            protected override void OnDropDown(EventArgs e)
            {
                try {
                    // The handle is needed for SendMessage, and with no items there is nothing to
                    // size.
                    if (IsHandleCreated && Items.Count > 0) {
                        Rectangle bounds = Screen.FromControl(this).WorkingArea;
                        Rectangle combo = RectangleToScreen(ClientRectangle);
                        int edgeMargin = Theme.S(8);
                        // The list can open above or below the box, so the larger of the two free
                        // spaces is used, less a scaled margin.
                        int availableHeight = Math.Max(
                            bounds.Bottom - combo.Bottom,
                            combo.Top - bounds.Top) - edgeMargin;
                        // In Normal draw mode the font height can exceed ItemHeight, so the larger
                        // is taken; Max(1) keeps the division below from dividing by zero.
                        int itemHeight = Math.Max(1, DrawMode == DrawMode.Normal
                            ? Math.Max(ItemHeight, Font.Height)
                            : ItemHeight);
                        int availableRows = Math.Max(1, (availableHeight - 2) / itemHeight);
                        // Example: 398 free pixels, 20-pixel rows and 50 items give min(min(50,
                        // 30), 396 / 20 = 19) = 19 rows; the outer Max keeps at least one row when
                        // no space is left.
                        int minimumVisibleRows = Math.Max(1, Math.Min(Math.Min(Items.Count, 30), (availableHeight - 2) / itemHeight));
                        SendMessage(Handle, CB_SETMINVISIBLE, (IntPtr)minimumVisibleRows, IntPtr.Zero);
                    }
                } catch (Exception ex) {
                    // A failure only leaves the native row count in place; the list still opens
                    // below.
                    AppDiagnostics.LogException("EditorComboBox.OnDropDown", ex);
                }
                // Runs even when sizing failed, so the drop-down still opens normally.
                base.OnDropDown(e);
            }

            public bool OpenOnTextClick { get; set; }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                // Only a left click on a closed, non-empty, editable (DropDown style) box
                // schedules opening, and only when OpenOnTextClick is set.
                if (!OpenOnTextClick || e.Button != MouseButtons.Left || DroppedDown
                    || DropDownStyle != ComboBoxStyle.DropDown || Items.Count == 0) {
                    return;
                }
                // The timer and its handler are created on the first qualifying click and reused
                // afterwards.
                if (_openWhenReleased == null) {
                    _openWhenReleased = new Timer { Interval = 40 };
                    _openWhenReleased.Tick += delegate {
                        // Each 40 ms tick checks whether a button is still held; the timer keeps
                        // ticking until release, then opens the list once.
                        if (MouseButtons != MouseButtons.None) {
                            return;
                        }
                        _openWhenReleased.Stop();
                        try {
                            // Between the click and the release the box may have been hidden,
                            // disabled, disposed or opened another way.
                            if (!IsDisposed && Visible && Enabled && !DroppedDown) {
                                DroppedDown = true;
                            }
                        } catch (Exception ex) {
                            AppDiagnostics.LogException("EditorComboBox.OpenOnTextClick", ex);
                        }
                    };
                }
                // Stop then Start restarts any wait still pending from an earlier click.
                _openWhenReleased.Stop();
                _openWhenReleased.Start();
            }

            protected override void Dispose(bool disposing)
            {
                // Stopping and disposing the timer here keeps its tick from running against a
                // disposed control.
                if (disposing && _openWhenReleased != null) {
                    _openWhenReleased.Stop();
                    _openWhenReleased.Dispose();
                    _openWhenReleased = null;
                }
                base.Dispose(disposing);
            }

            // The scroll wheel normally changes the combobox value. Inside the
            // options editor it scrolls the editor instead, unless the list is
            // already open.
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // With the list open, the wheel moves through the list as usual.
                if (DroppedDown) {
                    base.OnMouseWheel(e);
                    return;
                }
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null) {
                    // Marking the event handled keeps the default wheel handling from changing the
                    // selected value.
                    handled.Handled = true;
                }
                // Walks up to the nearest AppEditorControl ancestor; if none exists, the wheel is
                // consumed with no effect.
                Control walk = Parent;
                while (walk != null && !(walk is AppEditorControl)) {
                    walk = walk.Parent;
                }
                AppEditorControl owner = walk as AppEditorControl;
                if (owner != null) {
                    owner.ScrollByWheel(e.Delta);
                }
            }
        }

        // A combo box entry: the stored value and the label shown for it.
        private sealed class EditorChoice
        {
            public EditorChoice(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; private set; }
            public string Label { get; private set; }

            /// <summary>
            /// The combo box displays each item's ToString, so users see Label while Value is what
            /// gets stored.
            /// </summary>
            public override string ToString() { return Label; }
        }

        private interface IEditorRow
        {
            void ApplyWidth(int width);
        }
    }
}
