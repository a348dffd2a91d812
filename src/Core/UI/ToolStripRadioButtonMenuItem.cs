using System;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// A menu item that acts as a radio button among the radio items next to it: checking it
    /// unchecks them. AllowUncheck lets a click clear the checked item.
    /// </summary>
    public class ToolStripRadioButtonMenuItem : ToolStripMenuItem
    {
        public bool AllowUncheck { get; set; }

        public ToolStripRadioButtonMenuItem(string text)
            : base(text)
        {
            CheckOnClick = true;
        }

        /// <summary>
        /// The state a click gives: an unchecked item becomes checked; a checked one stays checked
        /// unless AllowUncheck is set.
        /// </summary>
        public CheckState NextState(CheckState state)
        {
            if (state != CheckState.Checked) return CheckState.Checked;
            return AllowUncheck ? CheckState.Unchecked : CheckState.Checked;
        }

        protected override void OnClick(EventArgs e)
        {
            if (CheckOnClick)
            {
                // The base would toggle; a radio item takes its next state instead.
                CheckOnClick = false;
                CheckState = NextState(CheckState);
                base.OnClick(e);
                CheckOnClick = true;
            }
            else
                base.OnClick(e);
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            if (!Checked || Owner == null) return;

            // The group is the run of radio items around this one.
            int index = Owner.Items.IndexOf(this);
            for (int i = index - 1; i >= 0 && Owner.Items[i] is ToolStripRadioButtonMenuItem; i--)
                ((ToolStripRadioButtonMenuItem)Owner.Items[i]).Checked = false;
            for (int i = index + 1; i < Owner.Items.Count && Owner.Items[i] is ToolStripRadioButtonMenuItem; i++)
                ((ToolStripRadioButtonMenuItem)Owner.Items[i]).Checked = false;
        }
    }
}
