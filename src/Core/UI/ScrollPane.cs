/*
 * Hosts one control as Controls[0] in a scrolling panel that fills its parent. When the handle is
 * created and after each resize, Layout2 stretches the child to at least the client area and to at
 * least its preferred or minimum size (per UseSize), turning AutoScroll on only when the client is
 * too small. GetPreferredSize reports the child's preferred size, adding visible scroll bar
 * thickness only once three seconds have passed since construction.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Quarelix.Core.UI
{
    public class ScrollPane : Panel
    {
        public enum SizeProperty { MinimumSize, PreferredSize }

        public ScrollPane.SizeProperty UseSize { get; set; }

        private DateTime createTime = DateTime.UtcNow;

        public ScrollPane(Control content, ScrollPane.SizeProperty useSize = SizeProperty.PreferredSize)
        {
            Controls.Add(content);
            AutoScroll = true;
            Dock = DockStyle.Fill;
            UseSize = useSize;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            TabStop = false;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size result = Controls[0].GetPreferredSize(proposedSize);
            if ((DateTime.UtcNow - createTime).TotalSeconds > 3) // This hack is necessary because the HorizontalScroll/VerticalScroll values 
                                                                 // aren't correct /right after/ the control is first added
            {
                if (VerticalScroll.Visible)
                    result.Width += SystemInformation.VerticalScrollBarWidth;
                if (HorizontalScroll.Visible)
                    result.Height += SystemInformation.HorizontalScrollBarHeight;
            }
            return result;
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Layout2();
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // With only Ctrl held, the wheel event is dropped before base handling, so the pane
            // does not scroll.
            if (ModifierKeys == Keys.Control)
                return;
            base.OnMouseWheel(e);
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // BeginInvoke needs a live handle, so resizes before handle creation or after disposal
            // are skipped.
            if (!IsHandleCreated || IsDisposed)
                return;
            // BeginInvoke is for WPF support
            BeginInvoke(new Action(() => Layout2()));
        }
        private void Layout2() // max of preferredSize and ClientSize
        {
            Control c = Controls[0];
            Panel p = this as Panel;
            Size cs = p.ClientSize;
            Size s2 = UseSize == SizeProperty.PreferredSize ? c.PreferredSize : c.MinimumSize;
            int nw = s2.Width;
            int nh = s2.Height;
            // Example: client 300x200 and child size 400x150 give a child of 400x200, and
            // AutoScroll becomes true because 300 < 400.
            Size s3 = new Size(Math.Max(nw, cs.Width), Math.Max(nh, cs.Height));
            c.Size = s3;
            AutoScroll = cs.Width < nw || cs.Height < nh;
        }
    }
}
