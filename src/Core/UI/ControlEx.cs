using System;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    public static class ControlEx
    {
        /// <summary>
        /// The innermost active control of the form, following ActiveControl through nested
        /// containers; null for no form.
        /// </summary>
        public static Control FindActiveControl(Form form)
        {
            Control c = form == null ? null : form.ActiveControl;
            while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null)
                c = ((ContainerControl)c).ActiveControl;
            return c;
        }
    }

    public static class ComboBoxAutoSelectEx
    {
        /// <summary>
        /// Stops the combo from selecting all of its edit text when it is resized while it does not
        /// have the focus.
        /// </summary>
        public static void AutoSelectOff(ComboBox combo)
        {
            combo.Resize -= combo_Resize;
            combo.Resize += combo_Resize;
        }

        public static void AutoSelectOn(ComboBox combo)
        {
            combo.Resize -= combo_Resize;
        }

        private static void combo_Resize(object sender, EventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            if (combo.DropDownStyle == ComboBoxStyle.DropDownList || combo.Focused || !combo.IsHandleCreated)
                return;
            // The selection is made by the resize itself, so it is cleared after it.
            combo.BeginInvoke(new Action(() =>
            {
                if (!combo.IsDisposed && !combo.Focused) combo.SelectionLength = 0;
            }));
        }
    }

    public static class ToolStripEx
    {
        /// <summary>
        /// The height that the strip takes beyond its item area: borders, padding and the scroll
        /// buttons of a tall drop-down.
        /// </summary>
        public static int TotalButtonsHeight(ToolStrip strip)
        {
            return strip.Height - strip.DisplayRectangle.Height;
        }

        /// <summary>
        /// Makes the scroll buttons of a drop-down as tall as a menu item, so they are easy to hit.
        /// </summary>
        public static void BigButtons(ToolStrip strip)
        {
            int h = strip.Items.Count > 0 ? strip.Items[0].Height : strip.Font.Height + 6;
            foreach (string name in new string[] { "UpScrollButton", "DownScrollButton" })
            {
                PropertyInfo pi = typeof(ToolStrip).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic);
                Control button = pi == null ? null : pi.GetValue(strip, null) as Control;
                if (button != null) button.MinimumSize = new Size(0, h);
            }
        }
    }

    public static class HelpWindowUtil
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// Moves this process's HTML Help window ("HH Parent") into the rectangle. Where there is no
        /// such window, or no user32, nothing happens.
        /// </summary>
        public static void MoveHelpWindow(Rectangle bounds)
        {
            int pid = Process.GetCurrentProcess().Id;
            try
            {
                EnumWindows(delegate(IntPtr h, IntPtr l)
                {
                    int p;
                    GetWindowThreadProcessId(h, out p);
                    StringBuilder cls = new StringBuilder(32);
                    GetClassName(h, cls, cls.Capacity);
                    if (p == pid && cls.ToString() == "HH Parent")
                        MoveWindow(h, bounds.X, bounds.Y, bounds.Width, bounds.Height, true);
                    return true;
                }, IntPtr.Zero);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
            }
        }
    }
}
