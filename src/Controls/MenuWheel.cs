using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Mouse-wheel scrolling for drop-down menus too long for the screen. WinForms gives such a
    /// menu scroll arrows but ignores the wheel over it, since the wheel message goes to the
    /// focused window. One application-wide message filter, installed once, sends wheel messages
    /// over an open drop-down menu to the menu's own arrow-button scroll. Where that scroll or the
    /// window lookup is not available (other runtimes), the wheel is left to the system.
    /// </summary>
    internal static class MenuWheel
    {
        private static bool _installed;
        private static readonly MethodInfo ScrollStep = typeof(ToolStripDropDownMenu).GetMethod(
            "ScrollInternal", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            if (ScrollStep != null) Application.AddMessageFilter(new Filter());
        }

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point point);

        private sealed class Filter : IMessageFilter
        {
            private const int WM_MOUSEWHEEL = 0x020A;

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_MOUSEWHEEL) return false;
                ToolStripDropDownMenu menu;
                try { menu = Control.FromChildHandle(WindowFromPoint(Cursor.Position)) as ToolStripDropDownMenu; }
                catch (DllNotFoundException) { return false; }
                catch (EntryPointNotFoundException) { return false; }
                if (menu == null || !menu.Visible) return false;
                // The high word of wParam is the wheel delta: positive when rolled away from the
                // user, which scrolls up. One notch moves one step of the arrow buttons.
                int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                if (delta == 0) return false;
                try { ScrollStep.Invoke(menu, new object[] { delta > 0 }); }
                catch (TargetInvocationException) { return false; }
                return true;
            }
        }
    }
}
