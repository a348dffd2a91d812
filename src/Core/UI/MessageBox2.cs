/*
 * Wraps MessageBox.Show to add an auto-close timeout, replacement button captions, placement on
 * owner, cursor or screen, extra controls laid over the box, and muting of the beep. Each Show
 * call runs Initialize, which builds one MData and hooks the calling thread's window messages;
 * then MessageBox.Show; then AfterShow. The hook arms a timer that sends WM_CLOSE, and on
 * WM_INITDIALOG resizes and moves the box, then unhooks. Captions and control layout are applied
 * from a helper thread after 100 ms. Where GetCurrentThreadId can't be bound, a WinForms timer
 * closes newly opened forms instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Timers;
using Quarelix.Core.Utils;
using Quarelix.Core.Media;
using Quarelix.Core.Win32;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// All state shared across calls lives in statics: dictHook is guarded by a lock, managedTimers
    /// is per thread, and DisableBeeps is global; everything else lives in one MData per Show call.
    /// </summary>
    public static class MessageBox2
    {
        /// <summary>
        /// If GetCurrentThreadId can't be bound at run time, Initialize treats user32 hooking as
        /// unavailable and uses StartManagedTimeout instead.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hWnd, string lpString);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref Point pPoint);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll")]
        private static extern int MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

        [DllImport("user32.dll")]
        private static extern int UnhookWindowsHookEx(IntPtr idHook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, short cmdShow);

        [DllImport("user32.dll")]
        private static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxLength);

        private delegate void TimerProc(IntPtr hWnd, uint uMsg, UIntPtr nIDEvent, uint dwTime);

        private delegate bool EnumChildProc(IntPtr hWnd, IntPtr lParam);

        private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Field order follows the Win32 CWPRETSTRUCT, which the hook proc copies out of lParam for
        /// each hooked message.
        /// </summary>
        private struct CWPRETSTRUCT
        {
            public IntPtr lResult;
            public IntPtr lParam;
            public IntPtr wParam;
            public uint message;
            public IntPtr hwnd;
        };

        public enum CbtHookAction : int
        {
            HCBT_MOVESIZE = 0,
            HCBT_MINMAX = 1,
            HCBT_QS = 2,
            HCBT_CREATEWND = 3,
            HCBT_DESTROYWND = 4,
            HCBT_ACTIVATE = 5,
            HCBT_CLICKSKIPPED = 6,
            HCBT_KEYSKIPPED = 7,
            HCBT_SYSCOMMAND = 8,
            HCBT_SETFOCUS = 9
        }

        /// <summary>
        /// Hook type for SetWindowsHookEx whose procedure runs after a window procedure has handled
        /// a message, so the box's own initialisation has already run when the hook sees
        /// WM_INITDIALOG.
        /// </summary>
        private const int WH_CALLWNDPROCRET = 12;
        // The hook sees window messages, not CBT codes: a dialog box has just been set up.
        private const uint WM_INITDIALOG = 0x0110;

        /// <summary>
        /// When true, Initialize briefly mutes this process in the volume mixer for the
        /// Information, Error and Warning icons; since Asterisk, Hand, Stop and Exclamation are
        /// aliases of those enum values, they are covered too.
        /// </summary>
        public static bool DisableBeeps = false;

        // A private class, With configuration and environment data that instances will need to find it

        class MData
        {
            /// <summary>
            /// Cleared in the hook's finally block once the box has been placed.
            /// </summary>
            public IWin32Window Owner;
            /// <summary>
            /// Hook handle from SetWindowsHookEx; it is also the key of this object in dictHook,
            /// and it is zeroed when the hook is removed.
            /// </summary>
            public IntPtr _hHook = IntPtr.Zero;
            public string[] ButtonText = null;
            /// <summary>
            /// Zero or less means no timeout; the hook arms a timer only when this is positive.
            /// </summary>
            public int TimeoutMillis = 0;
            /// <summary>
            /// Set once the timer is armed, so later hooked messages don't start a second one.
            /// </summary>
            public bool timerStarted = false;
            /// <summary>
            /// Start of the mute window; the unmute thread compares the current time to this and
            /// unmutes after 1.5 seconds.
            /// </summary>
            public DateTime _muteTime = DateTime.MinValue;
            /// <summary>
            /// Placement mode used by MoveWindow when an owner handle exists; the other field
            /// applies when the owner is null.
            /// </summary>
            public MessageBoxCenterOn OwnerNotNullCenterOn = MessageBoxCenterOn.ParentWindow;
            public MessageBoxCenterOn OwnerNullCenterOn = MessageBoxCenterOn.ScreenFromCursor;
            /// <summary>
            /// Guards the one-time resize and placement done on the first WM_INITDIALOG.
            /// </summary>
            public bool Activated = false;
            /// <summary>
            /// Set by either timeout path before the box closes; the Show overloads that take a
            /// default button read it to replace the result.
            /// </summary>
            public bool MessageTimedOut = false;

            public MessageBoxCustomControls CustomControls = null;
            public MessageBoxButtons Buttons = MessageBoxButtons.OK;
            /// <summary>
            /// Held in the MData, and the MData in dictHook, so the delegate handed to native code
            /// stays reachable while the hook is installed.
            /// </summary>
            public HookProc _hookProc = null;

            public MData()
            {
                _hookProc = new HookProc(MessageBoxHookProc);
            }

            /// <summary>
            /// Runs on the thread that called Show for every message handled there. Negative codes
            /// go straight to the next hook. It may arm the close timer, place the box on
            /// WM_INITDIALOG and then unhook, and start the caption and layout thread.
            /// </summary>
            private IntPtr MessageBoxHookProc(int nCode, IntPtr wParam, IntPtr lParam)
            {
                if (nCode < 0)
                {
                    return CallNextHookEx(_hHook, nCode, wParam, lParam);
                }

                CWPRETSTRUCT msg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));
                // Copied before the finally block below sets _hHook to zero, so the CallNextHookEx
                // at the end still gets the handle this hook was installed with.
                IntPtr hook = _hHook;

                if (TimeoutMillis > 0 && !timerStarted)
                {
                    // only arm the timer if there are no open forms and no main window 
                    if ((Application.OpenForms.Count == 0 && (System.Windows.Application.Current == null || System.Windows.Application.Current.MainWindow == null)) || msg.message == WM_INITDIALOG)
                    {
                        // Set before the timer exists, so a nested message can't arm a second
                        // timer.
                        timerStarted = true;
                        // A System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI
                        // thread. With AutoReset false it fires once. It captures msg, so it
                        // closes the window of the message that armed it.
                        var timer = new System.Timers.Timer(TimeoutMillis);
                        timer.AutoReset = false;
                        timer.Elapsed += delegate
                        {
                            timerStarted = false;
                            // A zero handle means there is nothing to close; the timer is still
                            // disposed.
                            if (msg.hwnd != IntPtr.Zero)
                            {
                                // kill the message box by sending back close
                                uint WM_CLOSE = 0x0010;
                                // Show reads this flag as soon as MessageBox.Show returns, which
                                // the close can make happen before SendMessage returns here, so it
                                // is set first.
                                MessageTimedOut = true;
                                // SendMessage to a window owned by another thread blocks until
                                // that thread handles WM_CLOSE, which ends the modal loop inside
                                // MessageBox.Show.
                                unchecked { SendMessage(msg.hwnd, (UInt32) WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }
                            }
                            timer.Dispose();
                        };
                        timer.Enabled = true;
                    }
                }

                // if the MessageBox has just been set up, and it has not yet been activated, move the window
                if (msg.message == WM_INITDIALOG && !Activated)
                {
                    try
                    {
                        // Growing the window here, before anything is drawn, lets the box's later
                        // layout include the added height; the custom controls are also parented
                        // to the box at this point.
                        if (!this.Activated)
                        {
                            this.Activated = true;

                            // at this point the message box has measured its text and set its dimensions but nothing is drawn yet
                            // we draw all other controls now so the message box will resize itself for them
                            MessageBox2.DoPlacement(CustomControls, msg.hwnd, Buttons, true);
                        }

                        // The owner's handle decides which placement field MoveWindow uses:
                        // OwnerNotNullCenterOn if there is an owner, OwnerNullCenterOn if not.
                        IntPtr owner = this.Owner == null ? IntPtr.Zero : this.Owner.Handle;

                        MoveWindow(msg.hwnd, owner);

                        // Attempting to restore alert sound functionality to MessageBox = MB_SYSTEMMODAL?
                        SetForegroundWindow(msg.hwnd);

                    }
                    finally
                    {
                        // stop hooking other instances
                        lock (dictHook)
                        {
                            // Removing the entry lets the MData be collected once Show returns,
                            // because the native hook no longer refers to it.
                            dictHook.Remove(_hHook);
                        }

                        // Unhooking on the first WM_INITDIALOG means dialogs opened later on this
                        // thread, including from the owner's code, are not affected by this call's
                        // settings.
                        UnhookWindowsHookEx(_hHook);
                        _hHook = IntPtr.Zero;
                        Owner = null;
                    }
                }

                // setting the button text and drawing the customcontrols must wait until the messagebox has measured itself
                if (ButtonText.Length > 0 || (CustomControls != null && CustomControls.Count > 0))
                {
                    // Same gate as the timer: with no WinForms or WPF windows open, any hooked
                    // message may qualify; otherwise only WM_INITDIALOG does.
                    if ((Application.OpenForms.Count == 0 && (System.Windows.Application.Current == null || System.Windows.Application.Current.MainWindow == null)) || msg.message == WM_INITDIALOG)
                    {
                        // A 10-character buffer holds at most 9 characters plus the terminator,
                        // enough to match "#32770", the standard dialog class name, so child
                        // windows of the box are skipped.
                        StringBuilder className = new StringBuilder(10);
                        GetClassName(msg.hwnd, className, className.Capacity);

                        if (className.ToString() == "#32770")
                        {
                            // set the text in a background thread using the invoke method because there is a sleep before
                            // for some reason, setting the text (WM_NCCALCSIZE) sometimes interferes with the wind boxes size calculation
                            Thread setTextThread = new Thread(delegate(object o)
                            {
                                // The helper thread receives its values as an object array: a
                                // clone of the captions, the custom controls and the button set.
                                Object[] objects = (Object[]) o;
                                string[] buttonText = (string[]) objects[0];
                                MessageBoxCustomControls customControls = (MessageBoxCustomControls) objects[1];
                                MessageBoxButtons buttons = (MessageBoxButtons) objects[2];
 
                                System.Threading.Thread.Sleep(100);

                                // sets button text
                                if (buttonText.Length > 0)
                                {
                                    // Enumerates the dialog's Button-class children in enumeration
                                    // order; the list and the caption array are paired by index.
                                    List<IntPtr> buttons_ = GetChildWindows(msg.hwnd);
                                   

                                    // This code relies on the buttons being listed in the same order as the strings we will set, which is true in Windows 7 at least (12/29/15)
                                    // The order somehow corresponds with Tab order, but setting tab order & tab stops doesn't seem to change the order the buttons are returned
                                    // Alas, this means you can't make the cancel button the default button by changing Tab Order, as you can with WinForms -- at least not that I know
                                    for (int i = 0; i < buttons_.Count && i < buttonText.Length; i++)
                                        SetWindowText(buttons_[i], buttonText[i]); // this is why we need EnumChildWindows, to find the order we must set the button text
                                }

                                // Second DoPlacement pass (heightOnly false), which lays the
                                // custom controls over the box once its own controls are placed.
                                DoPlacement(customControls, msg.hwnd, buttons, false);
                            });

                            // Passes a clone of the caption array, so changes the caller makes to
                            // that array after Show starts don't reach the thread.
                            setTextThread.Start(new Object[]{ButtonText.Clone(), this.CustomControls, this.Buttons});
                        }
                    }
                }

                return CallNextHookEx(hook, nCode, wParam, lParam);
            }

            /// <summary>
            /// Chooses the placement mode by whether an owner handle exists, then computes a
            /// top-left corner and moves the box without resizing it. Every branch except
            /// PrimaryScreen passes through Fit, so the box stays on screen.
            /// </summary>
            private void MoveWindow(IntPtr hWnd, IntPtr owner)
            {
                MessageBoxCenterOn co = owner == IntPtr.Zero ? OwnerNullCenterOn : OwnerNotNullCenterOn;

                if (co == MessageBoxCenterOn.Cursor || co == MessageBoxCenterOn.CursorCaption)
                {
                    RECT r = new RECT();
                    GetWindowRect(hWnd, ref r);

                    Point pt = Cursor.Position;

                    if (co == MessageBoxCenterOn.Cursor)
                    {
                        // Cursor centres the box on the pointer: with the cursor at (500,400) and
                        // a 300x150 box, the corner is (350,325).
                        pt.X -= r.Width / 2;
                        pt.Y -= r.Height / 2;
                    }
                    else
                    {
                        // CursorCaption centres the box horizontally but puts the middle of the
                        // caption bar under the pointer, so the box hangs below the cursor.
                        pt.X -= r.Width / 2;
                        pt.Y -= SystemInformation.CaptionHeight / 2;
                    }

                    pt = Fit(pt, r.Width, r.Height);
                    MessageBox2.MoveWindow(hWnd, pt.X, pt.Y, r.Width, r.Height, false);
                }
                else if (co == MessageBoxCenterOn.PrimaryScreen)
                {
                    // Leaves the position the system chose for the box unchanged.
                    return;
                }
                else if (co == MessageBoxCenterOn.ScreenFromCursor)
                {
                    Point pt = Cursor.Position;
                    // Centres on the working area of the monitor under the pointer, which excludes
                    // the taskbar.
                    Screen screen = Screen.FromPoint(pt);

                    if (screen != null)
                    {
                        CenterOn(hWnd, screen.WorkingArea);
                    }
                }
                else if (co == MessageBoxCenterOn.ParentWindow)
                {
                    // With no owner handle this mode leaves the box where the system put it.
                    if (owner != IntPtr.Zero)
                    {
                        RECT r = new RECT();
                        GetWindowRect(owner, ref r);
                        CenterOn(hWnd, (Rectangle)r);
                    }
                }
            }

        }

        /// <summary>
        /// Maps each installed hook handle to its MData; an entry exists from Initialize until that
        /// box's WM_INITDIALOG has been handled.
        /// </summary>
        static Dictionary<IntPtr, MData> dictHook = new Dictionary<IntPtr, MData>();
        /// <summary>
        /// A single static delegate for EnumChildWindows, kept for the type's lifetime so the
        /// callback stays reachable while native code enumerates.
        /// </summary>
        static EnumChildProc enumProc = new EnumChildProc(MessageBoxEnumProc);

        static MessageBox2()
        {
            // force message queue creation on this thread
            // otherwise SetWindowsHookEx returns null on other threads
            NativeWindow w = new NativeWindow();
            w.CreateHandle(new CreateParams() { Caption = "" }); // Mono needs a caption
            w.ReleaseHandle();
        }

        /// <summary>
        /// Shows an exception with the Error icon and an OK button. A non-Form control is replaced
        /// by its containing form, which may be null, giving an unowned box. Exceptions that
        /// ExceptionEx.IsKnownException doesn't recognise get an "Oops!" caption on the button, and
        /// the known flag also decides what GetAllMessages adds to the text.
        /// </summary>
        public static void ShowError(Control c, Exception ex, string title = "Error", int timeoutMillis = 0, StackTrace callingThreadStackTrace = null, int startFrameIndex = 0)
        {
            if (c != null && !(c is Form)) // must return a Form
                c = c.FindForm();

            bool known = ExceptionEx.IsKnownException(ex);
            string msg = ExceptionEx.GetAllMessages(ex, !known, AppendStackTrace.YesIfUnknown, true, callingThreadStackTrace, startFrameIndex);
            string[] buttonText = null;
            if (!known)
                buttonText = new string[] {"Oops!"};

            Show(c, msg, title, MessageBoxButtons.OK, MessageBoxIcon.Error, null, timeoutMillis, buttonText);
        }

        /// <summary>
        /// The Show overloads all follow one order: Initialize must install the hook before
        /// MessageBox.Show creates the dialog, and AfterShow runs after it returns. Overloads
        /// without a default button return the raw result even after a timeout.
        /// </summary>
        public static DialogResult Show(string text, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(null, timeoutMillis, buttonText, MessageBoxIcon.None);
            DialogResult r = MessageBox.Show(text);
            AfterShow();
            return r;
        }

        public static DialogResult Show(string text, string caption, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(null, timeoutMillis, buttonText, MessageBoxIcon.None);
            var r = MessageBox.Show(text, caption);
            AfterShow();
            return r;
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(null, timeoutMillis, buttonText, MessageBoxIcon.None);
            var r = MessageBox.Show(text, caption, buttons);
            AfterShow();
            return r;
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(null, timeoutMillis, buttonText, icon);
            var r = MessageBox.Show(text, caption, buttons, icon);
            AfterShow();
            return r;
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(null, timeoutMillis, buttonText, icon);
            var r = MessageBox.Show(text, caption, buttons, icon, defaultButton);

            // After a timeout the system's result comes from the WM_CLOSE or Close call, not a
            // button press, so it is replaced by the result of the default button.
            if (data.MessageTimedOut)
                r = MapResult(r, buttons, defaultButton);

            AfterShow();
            return r;
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(null, timeoutMillis, buttonText, icon);
            var r = MessageBox.Show(text, caption, buttons, icon, defaultButton, options);

            if (data.MessageTimedOut)
                r = MapResult(r, buttons, defaultButton);

            AfterShow();
            return r;
        }

        public static DialogResult Show(IWin32Window owner, string text, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(owner, timeoutMillis, buttonText, MessageBoxIcon.None);
            var r = MessageBox.Show(owner, text);
            AfterShow();
            return r;
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(owner, timeoutMillis, buttonText, MessageBoxIcon.None);
            var r = MessageBox.Show(owner, text, caption);
            AfterShow();
            return r;
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, 
            MessageBoxButtons buttons, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(owner, timeoutMillis, buttonText, MessageBoxIcon.None);
            var r = MessageBox.Show(owner, text, caption, buttons);
            AfterShow();
            return r;
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxCustomControls customControls = null, int timeoutMillis = 0, params string[] buttonText)
        {
            // The only overload that passes the button set and custom controls to Initialize; the
            // others leave MData.Buttons at OK and CustomControls null, so DoPlacement does
            // nothing for them.
            Initialize(owner, timeoutMillis, buttonText, icon, buttons, customControls);
            var r = MessageBox.Show(owner, text, caption, buttons, icon);
            AfterShow();
            return r;
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(owner, timeoutMillis, buttonText, icon);
            var r = MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);

            if (data.MessageTimedOut)
                r = MapResult(r, buttons, defaultButton);

            AfterShow();
            return r;
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options, int timeoutMillis = 0, params string[] buttonText)
        {
            var data = Initialize(owner, timeoutMillis, buttonText, icon);
            var r = MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, options);

            if (data.MessageTimedOut)
                r = MapResult(r, buttons, defaultButton);

            AfterShow();
            return r;
        }

        /// <summary>
        /// Maps a button set and default button to the result a press on that button gives. YesNo
        /// with Button2 gives No; OK with Button2 matches no branch and returns r unchanged, as do
        /// button sets not listed here.
        /// </summary>
        private static DialogResult MapResult(DialogResult r, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            if (buttons == MessageBoxButtons.AbortRetryIgnore)
            {
                if (defaultButton == MessageBoxDefaultButton.Button1)
                    r = DialogResult.Abort;
                else if (defaultButton == MessageBoxDefaultButton.Button2)
                    r = DialogResult.Retry;
                else if (defaultButton == MessageBoxDefaultButton.Button3)
                    r = DialogResult.Ignore;
            }
            else if (buttons == MessageBoxButtons.OK)
            {
                if (defaultButton == MessageBoxDefaultButton.Button1)
                    r = DialogResult.OK;
            }
            else if (buttons == MessageBoxButtons.OKCancel)
            {
                if (defaultButton == MessageBoxDefaultButton.Button1)
                    r = DialogResult.OK;
                else if (defaultButton == MessageBoxDefaultButton.Button2)
                    r = DialogResult.Cancel;
            }
            else if (buttons == MessageBoxButtons.RetryCancel)
            {
                if (defaultButton == MessageBoxDefaultButton.Button1)
                    r = DialogResult.Retry;
                else if (defaultButton == MessageBoxDefaultButton.Button2)
                    r = DialogResult.Cancel;
            }
            else if (buttons == MessageBoxButtons.YesNo)
            {
                if (defaultButton == MessageBoxDefaultButton.Button1)
                    r = DialogResult.Yes;
                else if (defaultButton == MessageBoxDefaultButton.Button2)
                    r = DialogResult.No;
            }
            else if (buttons == MessageBoxButtons.YesNoCancel)
            {
                if (defaultButton == MessageBoxDefaultButton.Button1)
                    r = DialogResult.Yes;
                else if (defaultButton == MessageBoxDefaultButton.Button2)
                    r = DialogResult.No;
                else if (defaultButton == MessageBoxDefaultButton.Button3)
                    r = DialogResult.Cancel;
            }

            return r;
        }

        /// <summary>
        /// Title of the foreground window, whichever process owns it.
        /// </summary>
        private static string GetActiveWindowTitle()
        {
            return GetWindowTitle(GetForegroundWindow());
        }

        private static string GetWindowTitle(IntPtr hWnd)
        {
            // Titles longer than 255 characters come back truncated; an empty title or a failed
            // call returns null.
            StringBuilder title = new StringBuilder(256);
            if (GetWindowText(hWnd, title, title.Capacity) > 0)
                return title.ToString();
            else
                return null;
        }

        /// <summary>
        /// Each hookless Show pushed one entry, possibly null, in StartManagedTimeout, so popping
        /// one here keeps nested calls on a thread paired with their own timers; on the hook path
        /// the stack is null or empty and nothing happens.
        /// </summary>
        private static void AfterShow()
        {
            // Stops the managed timer of the box that has just closed, so it cannot close a later
            // form.
            if (managedTimers != null && managedTimers.Count > 0)
            {
                var timer = managedTimers.Pop();
                if (timer != null) timer.Dispose();
            }
        }

        /// <summary>
        /// Timers of the boxes shown without the hook, innermost last; Show calls nest on a thread.
        /// </summary>
        [ThreadStatic]
        static Stack<System.Windows.Forms.Timer> managedTimers;

        /// <summary>
        /// Where user32's hook is missing (Mono), a managed timer closes the box after the
        /// timeout: the box is the form that has opened since this call.
        /// </summary>
        private static void StartManagedTimeout(MData data)
        {
            // Pushes an entry even when there is no timeout, so AfterShow's pop always matches the
            // call that made it.
            if (managedTimers == null) managedTimers = new Stack<System.Windows.Forms.Timer>();
            System.Windows.Forms.Timer timer = null;
            if (data.TimeoutMillis > 0)
            {
                // Snapshot of the forms open before the box, so the tick closes only forms that
                // appeared afterwards.
                List<Form> before = new List<Form>(Application.OpenForms.Cast<Form>());
                timer = new System.Windows.Forms.Timer() { Interval = data.TimeoutMillis };
                // A WinForms timer ticks on the UI thread through the message loop that the modal
                // box runs, so closing forms here needs no marshalling.
                timer.Tick += delegate
                {
                    // Stopped first so the handler runs only once even though the timer itself
                    // would repeat.
                    timer.Stop();
                    // Iterates a copy because closing a form removes it from Application.OpenForms
                    // during the loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (before.Contains(f)) continue;
                        data.MessageTimedOut = true;
                        f.Close();
                    }
                };
                timer.Start();
            }
            managedTimers.Push(timer);
        }

        /// <summary>
        /// Builds the per-call MData, applies optional muting, and installs the hook on the calling
        /// thread. It returns early with a managed timer when GetCurrentThreadId can't be bound.
        /// The returned MData lets the caller read MessageTimedOut after the box closes.
        /// </summary>
        private static MData Initialize(IWin32Window owner, int timeoutMillis, string[] buttonText, MessageBoxIcon icon, 
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxCustomControls customControls = null)
        {
            MData data = new MData();
            data.Buttons = buttons;
            data.Activated = false;
            data.CustomControls = customControls;
            // Reset so the second DoPlacement pass lays the controls out again for this box.
            if (customControls != null)
                customControls.LayoutDone = false;

            bool doBeep = icon == MessageBoxIcon.Information || icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Warning;

            if (DisableBeeps && doBeep)
            { 
                // sometimes, e.g. debug.fail, MessageBox calls Beep() even if you set the button and icon properties to none
                // all messageboxes call MessageBeep on the unmanaged side
                // MessageBeep returns immediately so setting a Sleep will not change anything
                // see http://www.pinvoke.net/default.aspx/user32.messagebeep

                // also, how to make a program show up in Windows Volume Mixer
                // http://stackoverflow.com/questions/4410796/c-sharp-how-to-make-a-program-play-sound-through-windows-7-volume-mixer

                try
                {
                    bool? appMute = VolumeMixer.GetApplicationMute(0); // null if there's no sound card

                    // No sound card, or an application already muted, both skip muting, so a mute
                    // that was set elsewhere is never undone by the thread below.
                    bool noSoundCard = !appMute.HasValue || appMute.Value == true;

                    // Set before the thread starts, since the thread measures its 1.5 seconds from
                    // this value.
                    data._muteTime = DateTime.UtcNow;

                    if (!noSoundCard)
                    {
                        VolumeMixer.SetApplicationMute(0, true); // does not change a master volume of 0; can't be done without admin privilege

                        ThreadStart ts = delegate
                        {
                            try
                            {
                                // Checks every 500 ms; muted at t=0, the check after roughly 1.5 s
                                // finds the elapsed time reaches 1.5 and unmutes, so the beep
                                // played when the box opens stays silent.
                                while (true)
                                {
                                    Thread.Sleep(500);
                                    if ((DateTime.UtcNow - data._muteTime).TotalSeconds >= 1.5)
                                        break;
                                }

                                VolumeMixer.SetApplicationMute(0, false);
                            }
                            catch { }
                        };

                        Thread thread = new Thread(ts);
                        thread.Start();
                    }
                }
                catch { }
            }

            data.Owner = owner;
            data.TimeoutMillis = timeoutMillis;
            // A null params array becomes an empty one, so the hook proc can read
            // ButtonText.Length without a null check.
            data.ButtonText = buttonText == null ? new string[0] : buttonText;
            data.MessageTimedOut = false;
            data.timerStarted = false;

            int threadId;
            try
            {
                threadId = GetCurrentThreadId();
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                StartManagedTimeout(data);
                return data;
            }
            // Thread-local hook (null module, current thread id), so only windows of the thread
            // calling Show reach the hook proc.
            data._hHook = SetWindowsHookEx(WH_CALLWNDPROCRET, data._hookProc, IntPtr.Zero, threadId);

            lock (dictHook)
            {
                // Assignment rather than Add, so a handle equal to an existing key overwrites that
                // entry instead of throwing.
                dictHook[data._hHook] = data;
            }

            return data;
        }

        /// <summary>
        /// The list is pinned behind a GCHandle so its address can travel through EnumChildWindows'
        /// lParam to MessageBoxEnumProc; the handle is freed even if enumeration throws.
        /// </summary>
        private static List<IntPtr> GetChildWindows(IntPtr parent)
        {
            List<IntPtr> result = new List<IntPtr>();
            GCHandle listHandle = GCHandle.Alloc(result);
            try
            {
                EnumChildWindows(parent, enumProc, GCHandle.ToIntPtr(listHandle));
            }
            finally
            {
                if (listHandle.IsAllocated)
                    listHandle.Free();
            }
            return result;
        }

        /// <summary>
        /// Collects only windows whose class name is exactly "Button", which is how the standard
        /// box's push buttons are found. Returning true continues the enumeration over all
        /// descendants.
        /// </summary>
        private static bool MessageBoxEnumProc(IntPtr hWnd, IntPtr lParam)
        {
            StringBuilder className = new StringBuilder(10);
            GetClassName(hWnd, className, className.Capacity);
            if (className.ToString() == "Button")
            {
                GCHandle gch = GCHandle.FromIntPtr(lParam);
                List<IntPtr> list = gch.Target as List<IntPtr>;
                if (list == null)
                {
                    // Reached only if lParam doesn't carry the list that GetChildWindows
                    // allocated.
                    throw new InvalidCastException("GCHandle Target could not be cast as List<IntPtr>");
                }
                list.Add(hWnd);
            }

            return true;
        }

        /// <summary>
        /// Centres the child on a rectangle in screen coordinates without resizing it: a parent at
        /// X 100, width 800 and a child of width 300 give X = 100 + (800 - 300) / 2 = 350.
        /// </summary>
        private static void CenterOn(IntPtr hChildWnd, Rectangle recParent)
        {
            RECT recChild = new RECT();
            bool success = GetWindowRect(hChildWnd, ref recChild);
            int width = recChild.Width;
            int height = recChild.Height;

            Point ptNew = new Point();
            ptNew.X = recParent.X + (recParent.Width - width) / 2;
            ptNew.Y = recParent.Y + (recParent.Height - height) / 2;

            ptNew = Fit(ptNew, width, height);
            MoveWindow(hChildWnd, ptNew.X, ptNew.Y, width, height, false);
        }

        /// <summary>
        /// FitOnScreen's result is added to pt, so it acts as an offset that moves the rectangle;
        /// an offset of (0,0) leaves the point unchanged.
        /// </summary>
        private static Point Fit(Point pt, int w, int h)
        {
            Point p = ScreenUtils.FitOnScreen(pt.X, pt.Y, w, h);

            pt.X += p.X;
            pt.Y += p.Y;

            return pt;
        }


        /// <summary>
        /// Called twice per box. With heightOnly true (from WM_INITDIALOG) it records the box's
        /// handles, changes the window height and parents the custom controls. With heightOnly
        /// false (from the caption thread) it computes each control's client position and lays the
        /// controls out.
        /// </summary>
        private static void DoPlacement(MessageBoxCustomControls customControls, IntPtr hWnd,
            MessageBoxButtons buttons, bool heightOnly)
        {
            if (customControls == null || customControls.Count == 0)
                return;

            RECT windowRect = new RECT();
            GetWindowRect(hWnd, ref windowRect);

            if (heightOnly)
            {
                // Positive grows the box and fills the added strip with a coloured control,
                // negative shrinks it, and zero keeps the height.
                int windowHeightDelta = customControls.WindowHeightDelta;

                customControls.handles = new MessageBoxHandles(hWnd, buttons);

                if (windowHeightDelta != 0)
                {
                    RECT windowClientRect = new RECT();

                    // The client rectangle is read before the resize, so its height is the old
                    // client bottom where the new strip starts.
                    if (windowHeightDelta > 0)
                        GetClientRect(hWnd, ref windowClientRect);

                    MoveWindow(hWnd, windowRect.X, windowRect.Y, windowRect.Width, windowRect.Height + windowHeightDelta, false);

                    if (windowHeightDelta > 0)
                    {
                        DControl dBackColor = new DControl();
                        dBackColor.BackColor = customControls.BaseBoardColor;
                        SetParent(dBackColor.Handle, hWnd);
                        // With an old client height of 150 and a delta of 40, the strip spans y
                        // 150 to 190 across the full window width.
                        MoveWindow(dBackColor.Handle, 0, windowClientRect.Height, windowRect.Width, windowHeightDelta, true);
                        customControls.BaseBoardControl = dBackColor;
                    }

                }

                // parent all sub items to hWnd
                for (int i = customControls.Count - 1; i >= 0; i--)
                    SetParent(customControls[i].Item.Handle, hWnd);
            }

            else // overlay controls on top of message box controls
            {
                // just return if layout is done, or if there is no button control handle yet
                MessageBoxHandles h = customControls.handles;
                

                // Returns without layout if it was already done for this box, or if
                // MessageBoxHandles found no leftmost button yet.
                if (customControls.LayoutDone || h.GetHandle(MBElement.LeftmostButton) == IntPtr.Zero)
                    return;

                customControls.BeforeCustomControlLayout(h);
                
                Point[] allPoints = new Point[customControls.Count];

                Control controlNeedsInvoke = null;

                Point ptMsgboxOrigin = Point.Empty;
                // Screen position of the box's client origin; every anchor rectangle below is in
                // screen coordinates and is turned into client coordinates by subtracting it.
                ClientToScreen(hWnd, ref ptMsgboxOrigin);

                RECT rClient = new RECT();
                GetClientRect(hWnd, ref rClient);
                rClient.Location = ptMsgboxOrigin;

                for (int i = 0; i < allPoints.Length; i++)
                {
                    MessageBoxCustomControl c = customControls[i];

                    // calculate positions everything in screen coords
                    RECT vRect = new RECT(), hRect = new RECT();

                    MBElement vAnchor = c.VAnchor;

                    if (vAnchor == MBElement.ClientArea)
                        vRect = rClient;
                    else
                    {
                        IntPtr vAnchorHwnd = h.GetHandle(vAnchor);
                        GetWindowRect(vAnchorHwnd, ref vRect);
                    }

                    // When both anchors are the same element, its rectangle is reused rather than
                    // fetched twice.
                    if (c.HAnchor == vAnchor)
                        hRect = vRect;
                    else
                    {
                        MBElement hAnchor = c.HAnchor;

                        if (hAnchor == MBElement.ClientArea)
                            hRect = rClient;
                        else
                        {
                            IntPtr hAnchorHwnd = h.GetHandle(hAnchor);
                            GetWindowRect(hAnchorHwnd, ref hRect);
                        }
                    }

                    // convert all to client coords by subtracting client origin pt
                    int xo = ptMsgboxOrigin.X, yo = ptMsgboxOrigin.Y; 

                    
                    // LayoutCustomControls later shifts the text, icon and buttons by their
                    // TranslateY values; lowering yo by that amount places the control as if its
                    // vertical anchor were already shifted. With yo 200 and TranslateYButtons 10,
                    // py ends 10 pixels lower. Only the vertical offset is applied here.
                    if (vAnchor == MBElement.MessageText)
                        yo -= customControls.TranslateYMessageText;

                    if (vAnchor == MBElement.Icon)
                        yo -= customControls.TranslateYIcon;
                    
                    if (IsButton(vAnchor))
                        yo -= customControls.TranslateYButtons;
                  
                    
                    // now we're in client coords (Point (0, 0) is the left/top of the msgbox window)
                    // calculate x coord

                    Control item = c.Item;
                    Padding margin = item.Margin;
                    
                    Size s = item.Size;

                    int px = 0, py = 0;

                    // Center splits the spare width equally, Left adds the left margin to the
                    // anchor's left edge, and every other value aligns the right edge inside the
                    // right margin.
                    if (c.HAlign == MBHAlign.Center)
                        px = hRect.Left + (hRect.Width - s.Width) / 2;
                    else if (c.HAlign == MBHAlign.Left)
                        px = margin.Left + hRect.Left;
                    else
                        px = hRect.Right - s.Width - margin.Right;

              
                    // calculate y coord

                    MBVPlacement vPlacement = c.VPlacement;

                    // An anchor top of 300, a control height of 20 and a bottom margin of 5 give
                    // Above at y 275 in screen coordinates; a placement matching no branch keeps
                    // py at 0 before the offset.
                    if (vPlacement == MBVPlacement.Above)
                        py = vRect.Y - (s.Height + margin.Bottom);
                    else if (vPlacement == MBVPlacement.Below)
                        py = vRect.Bottom + margin.Top;
                    else if (vPlacement == MBVPlacement.InlineTop)
                        py = vRect.Y + margin.Top;
                    else if (vPlacement == MBVPlacement.InlineBottom)
                        py = vRect.Bottom - (s.Height + margin.Bottom);
                    else if (vPlacement == MBVPlacement.InlineCenter)
                        py = vRect.Y + (vRect.Height - s.Height) / 2;

                    px -= xo;
                    py -= yo;

                    // Only the last control found on another thread is kept, and the whole layout
                    // is then run on that control's thread.
                    if (item.InvokeRequired)
                        controlNeedsInvoke = item;

                    allPoints[i] = new Point(px, py);
                }

                if (controlNeedsInvoke != null)
                {
                    // from hWnd thread call the hWnd thread of the control
                    controlNeedsInvoke.BeginInvoke(new Action<object>(delegate(object o)
                    {
                        Object[] objects = (Object[]) o;
                        Point[] points = (Point[])objects[0];
                        MessageBoxCustomControls controls = (MessageBoxCustomControls)objects[1];
                        LayoutCustomControls(controls, points, windowRect);
                    }), new Object[] { new Object[] {allPoints, customControls} });
                }
                else
                {
                    // When no control needs invoking, layout runs on the thread that called
                    // DoPlacement.
                    LayoutCustomControls(customControls, allPoints, windowRect);
                }
            }
        }

        /// <summary>
        /// Moves the box's own buttons, text and icon by their configured offsets relative to the
        /// window rectangle r, then puts each custom control at the point DoPlacement computed,
        /// which already allows for those offsets. It then runs the after-layout callback and sets
        /// focus. points must be indexed like controls.
        /// </summary>
        private static void LayoutCustomControls(MessageBoxCustomControls controls, Point[] points, RECT r)
        {
            controls.BeforeCustomControlLayout(controls.handles);
            controls.TranslateInternal(r, new MBElement[] { MBElement.Button1, MBElement.Button2, MBElement.Button3 }, controls.TranslateXButtons, controls.TranslateYButtons);
            controls.TranslateInternal(r, new MBElement[] { MBElement.MessageText }, controls.TranslateXMessageText, controls.TranslateYMessageText);
            controls.TranslateInternal(r, new MBElement[] { MBElement.Icon }, controls.TranslateXIcon, controls.TranslateYIcon);

            for (int i = 0; i < points.Length; i++)
            {
                Point p = points[i];
                Control item = controls[i].Item;
                Size s = item.Size;
                // Moves without resizing, keeping each control's own size, and repaints it
                // straight away.
                MoveWindow(item.Handle, p.X, p.Y, s.Width, s.Height, true);
                item.Refresh();
            }

            controls.AfterCustomControlLayout(controls.handles);
            controls.SetFocusInternal();
            
        }

        /// <summary>
        /// Plain coloured control used as the background of the strip added below the box's client
        /// area.
        /// </summary>
        private class DControl : Control
        {
            public DControl()
            {
                // http://stackoverflow.com/questions/326678/can-a-wpf-element-be-non-focusable
                SetStyle(ControlStyles.Selectable, false);
                TabStop = false;
            }

            protected override void WndProc(ref Message m)
            {
                const int WM_NCHITTEST = 0x0084;

                // A hit-test result of -1 is HTTRANSPARENT, so mouse input goes to the window
                // beneath the strip.
                if (m.Msg == WM_NCHITTEST)
                {
                    // Tells the system not to give focus to this control when it's clicked
                    m.Result = (IntPtr)(-1); 
                }
                else
                {
                    base.WndProc(ref m);
                }
            }

        }

        /// <summary>
        /// Used to decide which vertical translation applies to an anchor; all six button elements
        /// count, including the positional ones such as CenterButton.
        /// </summary>
        private static bool IsButton(MBElement e)
        {
            return e == MBElement.Button1 || e == MBElement.Button2 || e == MBElement.Button3 || e == MBElement.CenterButton ||
                e == MBElement.LeftmostButton || e == MBElement.RightmostButton;
        }
    }
}
