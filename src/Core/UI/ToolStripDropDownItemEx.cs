/*
 * Delays closing a drop-down menu while the mouse is over it or has recently moved, then closes it
 * from a background timer thread. AutoCloseDelay wires handlers on the item and its drop-down, and
 * these share a DelayHelper and the captured moveTime and onMouse values. Closing cancels an
 * automatic close and starts a thread that polls once per delay period. Any left click in the
 * application, an item click or ForceClose interrupts that thread, which then closes the menu on
 * the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;

namespace Quarelix.Core.UI {

    public static class ToolStripDropDownItemEx {

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// As a message filter it sees left-button presses anywhere in the application's message
        /// loop. Returning false lets those presses continue to their windows.
        /// </summary>
        private class DelayHelper : IMessageFilter {
            const int WM_NCLBUTTONDOWN = 0xA1;
            const int WM_LBUTTONDOWN = 0x201;
            public DateTime ClickTime = DateTime.Now;
            public Thread CloseThread = null;
            public bool PreFilterMessage(ref Message m) {
                if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_NCLBUTTONDOWN)
                    Interrupt();
                return false;
            }
            /// <summary>
            /// Stamps the click time and detaches the thread before interrupting it, so the Closing
            /// handler sees no running timer.
            /// </summary>
            public void Interrupt() {
                ClickTime = DateTime.Now;
                Thread thread = this.CloseThread;
                this.CloseThread = null;
                if (thread != null)
                    thread.Interrupt();
            }
        }

        private static Hashtable htItems = new Hashtable();

        /// <summary>
        /// Hides the drop-down at once and stops any pending timer thread. Items without
        /// AutoCloseDelay have no helper and are only hidden.
        /// </summary>
        public static void ForceClose(this ToolStripDropDownItem item) {
            item.HideDropDown();
            DelayHelper delayHelper = (DelayHelper)htItems[item];
            if (delayHelper != null)
                delayHelper.Interrupt();
        }

        public static void AutoCloseDelay(this ToolStripDropDownItem item, int delayMillis=1500) {

            DelayHelper delayHelper = new DelayHelper();
            // The filter and the table entry stay in place until the item is disposed, when both
            // are removed.
            Application.AddMessageFilter(delayHelper);
            htItems[item] = delayHelper;
            item.Disposed += (o, e) =>
            {
                htItems.Remove(item);
                Application.RemoveMessageFilter(delayHelper);
            };

            item.DropDown.AutoClose = true;
            item.DropDownItemClicked += delegate(object o, ToolStripItemClickedEventArgs e) {
                delayHelper.Interrupt();
            };

            DateTime moveTime = DateTime.Now;

            item.DropDown.Opened += delegate(Object o, EventArgs e) {
                moveTime = DateTime.Now;
            };
            item.MouseMove += delegate(object o, MouseEventArgs e) {
                if (item.DropDown.Visible)
                    moveTime = DateTime.Now;
            };
            item.DropDown.MouseMove += delegate(object o, MouseEventArgs e) {
                moveTime = DateTime.Now;
            };

            bool onMouse = false;
            item.MouseEnter += delegate(object o, EventArgs e) {
                onMouse = true;
            };
            item.MouseLeave += delegate(object o, EventArgs e) {
                onMouse = false;
            };

            item.DropDown.Closing += delegate(object o, ToolStripDropDownClosingEventArgs e) {
                var reason = e.CloseReason;
                // Clicks on items and keyboard closes pass through immediately.
                if (reason == ToolStripDropDownCloseReason.ItemClicked || reason == ToolStripDropDownCloseReason.Keyboard)
                    return;

                if (reason == ToolStripDropDownCloseReason.AppFocusChange) {
                    ToolStrip ownerToolStrip = item.GetCurrentParent();
                    if (ownerToolStrip != null) {
                        Control ownerControl = ownerToolStrip.Parent;
                        if (ownerControl != null) {
                            Form form = ownerControl.FindForm();
                            if (form != null) {
                                // When another window has the foreground, returning leaves Cancel
                                // unset, so the close proceeds now. With this form in front, the
                                // delayed path below runs.
                                IntPtr handle = GetForegroundWindow();
                                if (handle != form.Handle)
                                    return; // do not close
                            }
                        }
                    }
                }

                try {
                    TimeSpan ts = DateTime.Now - delayHelper.ClickTime;
                    // A close within 0.1 seconds of a click is let through, since the click caused
                    // it. Otherwise the close is cancelled, and a timer thread is started unless
                    // one is already running.
                    if (ts.TotalSeconds > .1 || delayHelper.CloseThread != null) {
                        if (delayHelper.CloseThread == null) {
                            delayHelper.CloseThread = new Thread(new ThreadStart(delegate {
                                try {
                                    while (true) {
                                        // Each wake checks for idleness: with 1500 ms, a mouse
                                        // move 1200 ms ago means another sleep. The loop ends only
                                        // when no move has happened for longer than the delay and
                                        // the cursor is outside both the drop-down and the item.
                                        Thread.Sleep(delayMillis); // interrupted if clicked
                                        ts = DateTime.Now - moveTime;
                                        Point p = Cursor.Position;
                                        Rectangle r = item.DropDown.Bounds;
                                        if (ts.TotalMilliseconds > delayMillis && !r.Contains(p) && !onMouse) { // don't hide if mouse has recently moved
                                            break;
                                        }
                                    }
                                }
                                catch {
                                }

                                // An interrupt from a click lands in the empty catch and also ends
                                // up here. Resetting ClickTime makes the Close below look like a
                                // click-driven close, so the Closing handler lets it through
                                // instead of restarting the timer.
                                delayHelper.CloseThread = null;
                                delayHelper.ClickTime = DateTime.Now;
                                if (item.Owner != null && item.Owner.IsHandleCreated && !item.Owner.IsDisposed && !item.Owner.Disposing) {
                                    // The drop-down is closed on the UI thread, and only if the
                                    // cursor is still outside it at that moment.
                                    item.Owner.BeginInvoke(new Action(delegate() {
                                        if (!item.DropDown.Bounds.Contains(Cursor.Position))
                                            item.DropDown.Close();
                                    }));
                                }
                            }));
                            // A background thread does not keep the process alive.
                            delayHelper.CloseThread.IsBackground = true;
                            delayHelper.CloseThread.Start();
                        }
                        e.Cancel = true;
                    }
                }
                catch {
                }
            };
        }
    }
}
