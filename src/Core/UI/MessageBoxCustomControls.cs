using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Quarelix.Core.Win32;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// Where MessageBox2 places the message box.
    /// </summary>
    public enum MessageBoxCenterOn
    {
        ParentWindow,
        ScreenFromCursor,
        Cursor,
        CursorCaption,
        PrimaryScreen
    }

    /// <summary>
    /// The parts of a message box that a custom control can be anchored to.
    /// </summary>
    public enum MBElement
    {
        ClientArea,
        MessageText,
        Icon,
        Button1,
        Button2,
        Button3,
        LeftmostButton,
        CenterButton,
        RightmostButton
    }

    public enum MBHAlign
    {
        Left,
        Center,
        Right
    }

    public enum MBVPlacement
    {
        Above,
        Below,
        InlineTop,
        InlineBottom,
        InlineCenter
    }

    /// <summary>
    /// One control put into a message box, with the part it is anchored to and how it is placed
    /// against that part.
    /// </summary>
    public class MessageBoxCustomControl
    {
        public Control Item { get; private set; }
        public MBElement VAnchor { get; private set; }
        public MBElement HAnchor { get; private set; }
        public MBHAlign HAlign { get; private set; }
        public MBVPlacement VPlacement { get; private set; }

        public MessageBoxCustomControl(Control item, MBElement vAnchor, MBVPlacement vPlacement, MBElement hAnchor, MBHAlign hAlign)
        {
            Item = item;
            VAnchor = vAnchor;
            VPlacement = vPlacement;
            HAnchor = hAnchor;
            HAlign = hAlign;
        }
    }

    /// <summary>
    /// The controls that MessageBox2 puts into a native message box: the box grows by
    /// WindowHeightDelta (the new strip gets BaseBoardColor), and its buttons, text and icon can be
    /// moved by the Translate amounts.
    /// </summary>
    public class MessageBoxCustomControls : List<MessageBoxCustomControl>
    {
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        private static extern int MapWindowPoints(IntPtr hWndFrom, IntPtr hWndTo, ref Point pt, int cPoints);

        [DllImport("user32.dll")]
        private static extern int MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        public bool LayoutDone { get; set; }
        public int WindowHeightDelta { get; set; }
        public Color BaseBoardColor { get; set; }
        public Control BaseBoardControl { get; set; }
        public MessageBoxHandles handles { get; set; }

        public int TranslateXButtons { get; set; }
        public int TranslateYButtons { get; set; }
        public int TranslateXMessageText { get; set; }
        public int TranslateYMessageText { get; set; }
        public int TranslateXIcon { get; set; }
        public int TranslateYIcon { get; set; }

        /// <summary>
        /// The control that gets the focus once the layout is done; none when null.
        /// </summary>
        public Control FocusControl { get; set; }

        public event Action<MessageBoxHandles> BeforeLayout;
        public event Action<MessageBoxHandles> AfterLayout;

        public MessageBoxCustomControls()
        {
            BaseBoardColor = SystemColors.Control;
        }

        public void BeforeCustomControlLayout(MessageBoxHandles handles)
        {
            if (BeforeLayout != null) BeforeLayout(handles);
        }

        public void AfterCustomControlLayout(MessageBoxHandles handles)
        {
            LayoutDone = true;
            if (AfterLayout != null) AfterLayout(handles);
        }

        /// <summary>
        /// Moves the box's own windows for the given parts by dx, dy in its client area.
        /// </summary>
        internal void TranslateInternal(RECT windowRect, MBElement[] elements, int dx, int dy)
        {
            if ((dx == 0 && dy == 0) || handles == null) return;
            foreach (MBElement e in elements)
            {
                IntPtr h = handles.GetHandle(e);
                if (h == IntPtr.Zero) continue;
                RECT r = new RECT();
                GetWindowRect(h, ref r);
                Point pt = new Point(r.Left, r.Top);
                MapWindowPoints(IntPtr.Zero, handles.Box, ref pt, 1);
                MoveWindow(h, pt.X + dx, pt.Y + dy, r.Width, r.Height, true);
            }
        }

        internal void SetFocusInternal()
        {
            if (FocusControl != null && FocusControl.IsHandleCreated) FocusControl.Focus();
        }
    }

    /// <summary>
    /// Finds the native windows of a message box: its buttons left to right, its text and its icon.
    /// </summary>
    public class MessageBoxHandles
    {
        private delegate bool EnumChildProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        public IntPtr Box { get; private set; }
        List<IntPtr> buttons = new List<IntPtr>();
        IntPtr text = IntPtr.Zero;
        IntPtr icon = IntPtr.Zero;

        public MessageBoxHandles(IntPtr hWnd, MessageBoxButtons buttons)
        {
            Box = hWnd;
            List<KeyValuePair<int, IntPtr>> found = new List<KeyValuePair<int, IntPtr>>();
            EnumChildWindows(hWnd, delegate(IntPtr h, IntPtr l)
            {
                StringBuilder cls = new StringBuilder(16);
                GetClassName(h, cls, cls.Capacity);
                RECT r = new RECT();
                GetWindowRect(h, ref r);
                if (cls.ToString() == "Button")
                    found.Add(new KeyValuePair<int, IntPtr>(r.Left, h));
                else if (cls.ToString() == "Static")
                {
                    // The icon is the static window without text; the message is the one with it.
                    if (GetWindowTextLength(h) > 0) text = h;
                    else icon = h;
                }
                return true;
            }, IntPtr.Zero);
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var kv in found) this.buttons.Add(kv.Value);
        }

        /// <summary>
        /// The window of the part, IntPtr.Zero when the box has none.
        /// </summary>
        public IntPtr GetHandle(MBElement element)
        {
            switch (element)
            {
                case MBElement.MessageText: return text;
                case MBElement.Icon: return icon;
                case MBElement.ClientArea: return Box;
                case MBElement.Button1: return Button(0);
                case MBElement.Button2: return Button(1);
                case MBElement.Button3: return Button(2);
                case MBElement.LeftmostButton: return Button(0);
                case MBElement.CenterButton: return Button(buttons.Count / 2);
                case MBElement.RightmostButton: return Button(buttons.Count - 1);
            }
            return IntPtr.Zero;
        }

        private IntPtr Button(int i)
        {
            return i >= 0 && i < buttons.Count ? buttons[i] : IntPtr.Zero;
        }
    }
}
