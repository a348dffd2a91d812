/*
 * Tooltip for one control that shows after 5 ms and stays up for as long as 30 seconds.
 */
using System;
using System.Windows.Forms;

namespace Quarelix.Core.UI {

    public class ToolTip2 : ToolTip {

        public ToolTip2(Control c, string text) {
            SetToolTip(c, text);
            c.MouseEnter += new EventHandler(mouseEntered);
            this.AutoPopDelay = 30000;
            this.InitialDelay = 5;
            this.ReshowDelay = 5;
            this.ShowAlways = true;
        }

        private void mouseEntered(object src, EventArgs e) {
            // Toggling Active resets the tooltip, so it shows again on every mouse entry.
            this.Active = false;
            this.Active = true;
        }
    }
}
