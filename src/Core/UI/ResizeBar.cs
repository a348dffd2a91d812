using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// A thin drag handle; its owner handles the mouse and resizes what it stands beside. It paints
    /// a column of grip dots and never takes the focus.
    /// </summary>
    public class ResizeBar : Control
    {
        public ResizeBar()
        {
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int x = Width / 2 - 1;
            using (Brush b = new SolidBrush(SystemColors.ControlDark))
            {
                for (int y = Height / 2 - 8; y <= Height / 2 + 8; y += 4)
                    e.Graphics.FillRectangle(b, x, y, 2, 2);
            }
        }
    }

    /// <summary>
    /// The library's tab control: its preferred size fits the largest tab page.
    /// </summary>
    public class TabControl2 : TabControl
    {
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size max = Size.Empty;
            foreach (TabPage p in TabPages)
            {
                Size s = p.Controls.Count == 1 ? p.Controls[0].GetPreferredSize(Size.Empty) : p.GetPreferredSize(Size.Empty);
                s += p.Padding.Size;
                max = new Size(Math.Max(max.Width, s.Width), Math.Max(max.Height, s.Height));
            }
            // The tab strip and the page border come on top of the page.
            Rectangle display = DisplayRectangle;
            return new Size(max.Width + Width - display.Width, max.Height + Height - display.Height);
        }
    }

    public class ColorEventArgs : EventArgs
    {
        public Color Color { get; private set; }

        public ColorEventArgs(Color color)
        {
            Color = color;
        }
    }

    /// <summary>
    /// A colour picker with a slider for each channel, alpha included when showAlpha is set. It
    /// raises ColorChanged while a slider moves, for a live preview.
    /// </summary>
    public class AlphaColorDialog : Dialog<Pane>
    {
        private TrackBar[] bars = new TrackBar[4];
        private Label[] values = new Label[4];
        private Panel panelSample = new Panel { BorderStyle = BorderStyle.FixedSingle, MinimumSize = new Size(60, 40) };
        private bool isAdjusting = false;

        public event EventHandler<ColorEventArgs> ColorChanged;

        public AlphaColorDialog(bool showAlpha)
            : base(new Pane(new RCLayout(3)), MessageBoxButtons.OKCancel)
        {
            Text = "Color";
            RCLayout layout = _content.layout;
            layout.OverallInsets = new Insets(10);
            layout[1].expand = 1;
            layout[1].shrink = 1;
            layout[1].fillX = 1;
            string[] names = { "&Alpha", "&Red", "&Green", "&Blue" };
            for (int i = 0; i < 4; i++)
            {
                bars[i] = new TrackBar { Minimum = 0, Maximum = 255, TickFrequency = 32, Value = 255, MinimumSize = new Size(200, 0) };
                values[i] = new Label { Text = "255", AutoSize = true };
                bars[i].ValueChanged += bar_ValueChanged;
                if (i > 0 || showAlpha)
                    _content.add(new Label { Text = names[i], AutoSize = true }, bars[i], values[i]);
            }
            layout[panelSample].cover = new RCCover(3, 1);
            layout[panelSample].fillX = 1;
            _content.add(panelSample);
        }

        public Color Color
        {
            get { return Color.FromArgb(bars[0].Value, bars[1].Value, bars[2].Value, bars[3].Value); }
            set
            {
                isAdjusting = true;
                bars[0].Value = value.A;
                bars[1].Value = value.R;
                bars[2].Value = value.G;
                bars[3].Value = value.B;
                isAdjusting = false;
                UpdateSample();
            }
        }

        private void UpdateSample()
        {
            for (int i = 0; i < 4; i++)
                values[i].Text = bars[i].Value.ToString();
            panelSample.BackColor = Color;
        }

        private void bar_ValueChanged(object sender, EventArgs e)
        {
            if (isAdjusting) return;
            UpdateSample();
            if (ColorChanged != null) ColorChanged(this, new ColorEventArgs(Color));
        }
    }
}
