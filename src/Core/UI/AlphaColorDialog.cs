using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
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
