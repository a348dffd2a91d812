/*
 * A find bar that searches a content control, either a TextBoxBase (including RichTextBox) or a
 * WebBrowser, and can color every match. The constructor builds every control and menu item once,
 * and RebuildLayout then moves them between the panel and two drop-down menus. This gives either a
 * compact layout (a search box plus a split button) or a full layout, and the nested LE engine
 * places the visible children from left to right. Buttons, menu items, Enter and F3 all reach
 * btnFind_Click, which stores its sender in LastFindSender so that later keys repeat the same
 * direction. DoHighlightAll colors RichTextBox matches through selections, or wraps WebBrowser
 * matches in the open and close tags while keeping the original InnerHtml so the change can be
 * undone. The nested HighlightColorsPanel dialog edits the colors and tags that DoHighlightAll
 * reads.
 */
using mshtml;
using Quarelix.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// Its children are positioned only by the nested LE engine returned from LayoutEngine. Its
    /// preferred width is the sum of the visible children's preferred widths plus margins and
    /// padding, and the dummy2 spacer can widen it when FillWidth is on.
    /// </summary>
    public class FindTextPanel : Panel
    {
        /// <summary>
        /// Used only by BeginUpdate and EndUpdate, which send WM_SETREDRAW to suspend and resume
        /// painting of a RichTextBox.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        /// <summary>
        /// Only key-down messages are routed to the public ProcessCmdKey(Keys) overload, so key-up
        /// and character messages go straight to the base handling.
        /// </summary>
        private const int WM_KEYDOWN = 0x100;

        /// <summary>
        /// Sent with wParam 0 to stop the control repainting, and with wParam 1 to let it repaint
        /// again.
        /// </summary>
        private const int WM_SETREDRAW = 0xB;

        /// <summary>
        /// Shared tooltip host: it shows the match count and the "No matches found." message, and
        /// HighlightColorsPanel adds its own tooltips through it.
        /// </summary>
        private ToolTips tips = new ToolTips();
        private Label lbFind = new Label2 { AutoSize = true, TextAlign = ContentAlignment.MiddleCenter };
        private ComboFind comboFind = new ComboFind { Margin = new Padding(3, 0, 3, 0) };
        private Button btnFindPrev = new IButton { Text = "<", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false, Margin = new Padding(3, 0, 0, 0) };
        private Button btnFindNext = new IButton { Text = ">", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false, Margin = new Padding(3, 0, 3, 0) };
        private CheckBox cbCaseSensitive = new CheckBox { Text = "Aa", AutoSize = true, Anchor = AnchorStyles.None };
        private SplitToggleButton cbHighlightAll = new SplitToggleButton("Highlight All") { AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Bottom, Margin = new Padding(0, 0, 3, 0) };
        /// <summary>
        /// Spacer placed just before the escape button and right resize bar when FillWidth is on;
        /// UpdateDummySize sets its width to the panel's unused width.
        /// </summary>
        private DControl dummy2 = new DControl();
        private Button btnEscape = new Button { AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Top | AnchorStyles.Bottom, Padding = new Padding(6), Margin = new Padding(3, 0, 0, 0) };
        /// <summary>
        /// Each of the three resize bars is at most 7 pixels wide; dragging any of them changes
        /// comboFind.deltaWidth, the search box's extra width.
        /// </summary>
        private ResizeBar resizeBarLeft = new ResizeBar { MinimumSize = new Size(7, 4), MaximumSize = new Size(7, int.MaxValue), Dock = DockStyle.Fill, Cursor = Cursors.SizeWE, Margin = new Padding(0, 0, 3, 0) };
        private ResizeBar resizeBarRight = new ResizeBar { MinimumSize = new Size(7, 4), MaximumSize = new Size(7, int.MaxValue), Dock = DockStyle.Fill, Cursor = Cursors.SizeWE, Margin = new Padding(3, 0, 0, 0) };
        private ResizeBar resizeBarMiddle = new ResizeBar { MinimumSize = new Size(7, 4), MaximumSize = new Size(7, int.MaxValue), Dock = DockStyle.Fill, Cursor = Cursors.SizeWE, Margin = new Padding(3, 0, 3, 0) };
        /// <summary>
        /// The pending debounce thread started by typing; while it is still alive, further text
        /// changes start no new one.
        /// </summary>
        private Thread lastThread = null;

        private ToolStripMenuItem miWholeWord = new ToolStripMenuItem("Whole Word") { CheckOnClick = true, ToolTipText = "Option to match whole words only." };
        private ToolStripMenuItem miHighlightColors = new ToolStripMenuItem("Highlight Colors...") { ToolTipText = "Opens dialog to choose colors." };
        /// <summary>
        /// Its Checked state is the CompactLayout value, and it starts checked, so the panel opens
        /// in the compact layout.
        /// </summary>
        private ToolStripMenuItem miCompactLayout = new ToolStripMenuItem("Compact Layout") { CheckOnClick = true, ToolTipText = "Decreases the width by nesting\ncontrols in a menu.", Checked = true };

        /// <summary>
        /// Visible only in the compact layout, where it replaces the previous and next buttons; its
        /// drop-down holds the option items.
        /// </summary>
        private SplitButton btnFind = new SplitButton(">");

        /// <summary>
        /// Created in the constructor, with the search glyph when the font supports it and as plain
        /// text otherwise.
        /// </summary>
        private ToolStripMenuItem miFindPrevious = null;
        private ToolStripMenuItem miCaseSensitive = new ToolStripMenuItem("Case Sensitive") { CheckOnClick = true, ToolTipText = "Option to match case exactly." };
        private ToolStripMenuItem miHighlightAll = new ToolStripMenuItem("Highlight All") { CheckOnClick = true, ToolTipText = "Color all matches." };
        private ToolStripSeparator miSeparator = new ToolStripSeparator();
        /// <summary>
        /// Created only when the escape option is not None, and RebuildLayout adds it to a menu
        /// only in that case.
        /// </summary>
        private ToolStripMenuItem2 miEscape = null;

        /// <summary>
        /// The drop-down of cbHighlightAll; in the full layout it holds the options that have no
        /// button of their own.
        /// </summary>
        private ToolStripDropDownMenu menuHighlightAll = null;

        /// <summary>
        /// Created on the first click of Highlight Colors and reused afterwards; its button handler
        /// hides it rather than closing it.
        /// </summary>
        private Dialog<HighlightColorsPanel> dialogColors = null;

        /// <summary>
        /// Drag state for the resize bars: the cursor position at mouse-down, the search box width
        /// at that moment, and whether a drag is in progress.
        /// </summary>
        private Point ptResize = Point.Empty;
        private int origDeltaWidth = 0;
        private bool resize = false;

        /// <summary>
        /// Set while one of a mirrored pair (check box and menu item) is being updated, so that the
        /// other's CheckedChanged handler returns at once instead of echoing back.
        /// </summary>
        private bool isAdjusting = false;

        private LE layoutEngine = null;
        /// <summary>
        /// The body html saved before the first WebBrowser highlight, and whether the document
        /// currently carries highlight tags that must be undone.
        /// </summary>
        private string originalWebBrowserText = null;
        private bool isWebBrowserHighlighting = false;

        public FindTextPanel(Control parent, FindTextPanelEscapeButtonOption escapeButtonOption)
        {
            // Must be created before any layout runs, because the LayoutEngine override returns
            // this instance.
            layoutEngine = new LE(this);

            menuHighlightAll = cbHighlightAll.DropDownMenu;

            ComboBoxAutoSelectEx.AutoSelectOff(comboFind);

            Font fScribble = null;
            // The magnifier label is two points larger than the parent font, e.g. a 9 pt parent
            // gives 11 pt; with no parent, 13 pt is used.
            float size = (parent == null ? 13f : parent.Font.Size + 2);
            try
            {
                fScribble = FontEx.New("Segoe UI Symbol", size);
                // When the font lacks the glyph, the label shows no text; if font creation throws,
                // the label keeps its defaults.
                if (FontEx.HasGlyphs(fScribble, "🔍"))
                {
                    lbFind.Font = fScribble;
                    lbFind.Iconify("🔍");
                }
                else
                    lbFind.Text = "";
            }
            catch
            {
            }

            try
            {
                // The arrow glyph replaces the "<" and ">" button text only when the font has it;
                // otherwise the buttons keep their text and miFindPrevious is created plain
                // further down.
                float fontSize = parent == null ? 11f : parent.Font.Size;
                var glyph = "\uE111";
                Font fGlyph = FontEx.New("Segoe UI Symbol", fontSize);
                if (FontEx.HasGlyphs(fGlyph, glyph))
                {
                    btnFindNext.Font = fGlyph;
                    btnFindPrev.Font = fGlyph;

                    btnFindNext.Iconify(glyph);
                    // The previous button reuses the next button's glyph, rotated by 180 degrees.
                    btnFindPrev.Iconify(glyph, RotateFlipType.Rotate180FlipNone);

                    btnFindNext.Text = "";
                    btnFindPrev.Text = "";

                    btnFindPrev.Padding = new Padding(7, 10, 8, 10);
                    btnFindNext.Padding = new Padding(8, 10, 7, 10);

                    btnFind.Padding = new Padding(4, 6, 4, 6);
                    btnFind.Font = fGlyph;
                    btnFind.MenuFontSizeOffset = -3f;
                    btnFind.Text = "";
                    btnFind.Iconify(glyph);
                    btnFind.DropDownMenu.Font = FontEx.NewSize(fGlyph, 9f);
                    miFindPrevious = new ToolStripMenuItem2("Find Previous", glyph, fGlyph, null, RotateFlipType.Rotate180FlipNone);

                    // In the compact layout the previous and next buttons, escape button and label
                    // have no parent, so they would not follow font changes. Copying btnFind's
                    // font to them keeps switching layouts visually consistent, and the second
                    // handler does the same for btnFind in the full layout.
                    btnFind.FontChanged += (_s, _e) =>
                    {
                        if (btnFindNext.Parent == null)
                        {
                            btnFindNext.Font = btnFind.Font;
                            btnFindPrev.Font = btnFind.Font;
                            btnEscape.Font = FontEx.NewSize(btnFind.Font, btnFind.Font.Size + 2);
                            lbFind.Font = btnEscape.Font;
                        }
                    };
                    btnFindNext.FontChanged += (_s, _e) =>
                    {
                        if (btnFind.Parent == null)
                            btnFind.Font = btnFindNext.Font;
                    };
                }
            }
            catch
            {
            }

            // The fallback when the glyph branch did not run or threw before creating the item.
            if (miFindPrevious == null)
                miFindPrevious = new ToolStripMenuItem("Find Previous");
            // Shift+F3 here matches the Shift+F3 case in ProcessCmdKey(Keys), which searches
            // backwards.
            miFindPrevious.ShortcutKeys = Keys.F3 | Keys.Shift;

            // Must be set before RebuildLayout runs, because RebuildLayout reads it to decide
            // whether to add the escape button and menu item.
            EscapeButtonOption = escapeButtonOption;

            // Paired with the ResumeLayout(false) after RebuildLayout, so building the panel
            // triggers no layout passes part-way.
            SuspendLayout();

            this.Padding = new Padding(2);
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // These defaults feed DoHighlightAll. An Empty fore color makes HighlightText leave
            // the matched text's own color unchanged.
            this.TextHighlightBackColor = Color.Yellow;
            this.TextHighlightForeColor = Color.Empty;
            this.BrowserHighlightOpenTag = "<span style='color:red;background-color:yellow;font-weight:bolder'>";
            this.BrowserHighlightCloseTag = "</span>";

            this.Cursor = Cursors.Default;

            // Find buttons are enabled only while there is text. With Highlight All on and
            // RichTextBox content, the highlight is refreshed 300 ms after the first change that
            // finds no debounce thread pending.
            comboFind.TextChanged += (s, e) =>
            {
                int len = comboFind.Text.Length;
                btnFindNext.Enabled = (len > 0);
                btnFindPrev.Enabled = (len > 0);

                Control content = ContentControl;
                if (cbHighlightAll.Checked && content is RichTextBox)
                {
                    // wait 300 ms in case the user is still typing.
                    if (lastThread == null || !lastThread.IsAlive)
                    {
                        // The variable is assigned before the thread starts, so the lambda can
                        // compare itself with lastThread.
                        Thread t = null;
                        t = new Thread(() =>
                        {
                            // DoHighlightAll reads comboFind.Text when it runs, so keys typed
                            // during the 300 ms are included in that single refresh.
                            Thread.Sleep(300);
                            if (t == lastThread)
                            {
                                try
                                {
                                    // BeginInvoke moves the work onto the UI thread that owns the
                                    // RichTextBox. Failures, for example when the panel's handle
                                    // is already gone, are swallowed by the surrounding catch
                                    // blocks.
                                    BeginInvoke((Action)(() =>
                                    {
                                        try
                                        {
                                            DoHighlightAll(true);
                                        }
                                        catch
                                        {
                                        }
                                    }));
                                }
                                catch
                                {
                                }
                            }
                        });
                        lastThread = t;
                        t.Priority = System.Threading.ThreadPriority.Highest;
                        t.IsBackground = true;
                        t.Start();
                    }
                }
            };

            tips.SetToolTip(btnFindNext, "Find Next (F3)");
            tips.SetToolTip(btnFindPrev, "Find Previous (F3 after click)");
            tips.SetToolTip(cbCaseSensitive, "Case Sensitive");

            if (escapeButtonOption != FindTextPanelEscapeButtonOption.None)
            {
                // When fScribble lacks the escape glyph, or was never created, a character from
                // the Wingdings 2 font is used instead for the menu item's icon.
                Font bigger = fScribble;
                var iconify = "\uE21C";
                try
                {
                    if (fScribble == null || !FontEx.HasGlyphs(fScribble, iconify))
                    {
                        iconify = "" + '\u00D0';
                        var w2MetricData = FontEx.CreateFont(new string[] { "Wingdings 2" }, new string[] { iconify }, new float[] { 12f }, null);
                        var w2Font = w2MetricData.Font;
                        bigger = w2Font;
                    }
                }
                catch
                {
                }

                // Close mode closes the owning form, while the other mode removes the panel from
                // its parent through HideFindTextPanel.
                if (escapeButtonOption == FindTextPanelEscapeButtonOption.Close)
                {
                    miEscape = new ToolStripMenuItem2("Close Window", iconify, bigger);

                    string toolTip = "Close Window (Esc)";
                    tips.SetToolTip(btnEscape, toolTip);

                    btnEscape.Text = "&Close";
                    miEscape.ToolTipText = toolTip;

                    btnEscape.Click += btnEscape_ClickClose;
                    miEscape.Click += btnEscape_ClickClose;
                }
                else
                {
                    // hide, show
                    miEscape = new ToolStripMenuItem2("&Hide Find", iconify, bigger);

                    string toolTip = "Hide Find (Esc)";
                    tips.SetToolTip(btnEscape, toolTip);

                    miEscape.ToolTipText = toolTip;

                    var glyph = "\uE21C";
                    if (fScribble != null && FontEx.HasGlyphs(fScribble, glyph))
                    {
                        btnEscape.Font = fScribble;
                        btnEscape.Iconify(glyph);
                    }
                    else
                        btnEscape.Text = "&Hide";

                    btnEscape.Click += btnEscape_ClickHide;
                    miEscape.Click += btnEscape_ClickHide;
                }
            }

            // RebuildLayout clears and refills Controls. This set matters because the left and
            // right resize bars are present and the middle bar is not, so RebuildLayout reads
            // AllowResizeLeft and AllowResizeRight as true and AllowResizeMiddle as false.
            Controls.AddRange(new Control[] { resizeBarLeft, lbFind, comboFind, btnFind, btnFindPrev, btnFindNext, cbCaseSensitive, cbHighlightAll, btnEscape, resizeBarRight });

            RebuildLayout(miCompactLayout.Checked, false, false);
            this.ResumeLayout(false);

            // All four find sources share one handler, and btnFind_Click decides the direction
            // from the sender: btnFind and btnFindNext search forward, the other two search
            // backward.
            btnFindNext.Click += btnFind_Click;
            btnFindPrev.Click += btnFind_Click;
            btnFind.Click += btnFind_Click;
            miFindPrevious.Click += btnFind_Click;

            // The first F3 or Enter, before any click, therefore searches forward.
            LastFindSender = this.FindNextButton;

            cbHighlightAll.CheckedChanged += cbHighlightAll_CheckedChanged;
            miHighlightAll.CheckedChanged += miHighlightAll_CheckedChanged;
            miWholeWord.CheckedChanged += miWholeWord_CheckedChanged;
            cbCaseSensitive.CheckedChanged += cbCaseSensitive_CheckedChanged;
            miCaseSensitive.CheckedChanged += miCaseSensitive_CheckedChanged;
            // Both drop-downs use the same handler because miHighlightColors sits in either menu
            // depending on the layout.
            menuHighlightAll.ItemClicked += menuHighlightAll_ItemClicked;

            btnFind.DropDownMenu.ItemClicked += menuHighlightAll_ItemClicked;

            miCompactLayout.CheckedChanged += miCompactLayout_CheckedChanged;

            // Enter in the search box repeats the last search direction.
            comboFind.KeyDown += (o, e) =>
            {
                if (e.KeyData == Keys.Return)
                {
                    DoFindText(null);
                }
            };

            // All three bars share one set of drag handlers; resizeBar_MouseMove reverses the
            // direction for the left bar.
            foreach (Control c in new Control[] { resizeBarLeft, resizeBarMiddle, resizeBarRight })
            {
                c.MouseDown += resizeBar_MouseDown;
                c.MouseUp += resizeBar_MouseUp;
                c.MouseMove += resizeBar_MouseMove;
            }
        }

        /// <summary>
        /// True when the last find sender, either a control or a menu item, is enabled; false for
        /// any other sender, including null. ProcessCmdKey uses it to decide whether F3 or Enter
        /// may search.
        /// </summary>
        public bool LastFindSenderEnabled
        {
            get
            {
                if (LastFindSender is Control)
                    return ((Control)LastFindSender).Enabled;
                else if (LastFindSender is ToolStripItem)
                    return ((ToolStripItem)LastFindSender).Enabled;
                return false;
            }
        }

        /// <summary>
        /// Closes the form that hosts the panel; nothing happens when the panel is not on a form.
        /// </summary>
        void btnEscape_ClickClose(object sender, EventArgs e)
        {
            Form form = FindForm();
            if (form != null)
                form.Close();
        }

        void btnEscape_ClickHide(object sender, EventArgs e)
        {
            HideFindTextPanel();
        }

        /// <summary>
        /// Rebuilds for the new layout while keeping the current FillWidth, lays out the parent,
        /// then returns focus to the search box.
        /// </summary>
        void miCompactLayout_CheckedChanged(object sender, EventArgs e)
        {
            RebuildLayout(miCompactLayout.Checked, FillWidth, true);
            comboFind.Focus();
        }

        /// <summary>
        /// Detaches every child control and every item of both menus, then adds back the ones the
        /// chosen layout uses. LE places children in Controls order, so the order of the Add calls
        /// is the order on screen.
        /// </summary>
        private void RebuildLayout(bool compactLayout, bool fillWidth, bool performLayout)
        {
            // These flags are read before Controls is cleared because each is computed from the
            // bar having a parent, so they would all read false afterwards.
            bool l = AllowResizeLeft;
            bool m = AllowResizeMiddle;
            bool r = AllowResizeRight;

            SuspendLayout();
            btnFind.DropDownMenu.SuspendLayout();
            menuHighlightAll.SuspendLayout();

            // Every menu item is also removed from both menus before being added back, so each
            // item, including the shared miSeparator, ends up in only the menu of the chosen
            // layout.
            for (int i = Controls.Count - 1; i >= 0; i--)
                Controls.RemoveAt(i);
            for (int i = menuHighlightAll.Items.Count - 1; i >= 0; i--)
                menuHighlightAll.Items.RemoveAt(i);
            for (int i = btnFind.DropDownMenu.Items.Count - 1; i >= 0; i--)
                btnFind.DropDownMenu.Items.RemoveAt(i);

            if (compactLayout)
            {
                // Compact layout: the search box and the split button are the only controls on the
                // panel, and every option moves into btnFind's drop-down.
                List<Control> number_one = new List<Control>();
                if (l) number_one.Add(ResizeBarLeft);
                number_one.Add(comboFind);
                if (m) number_one.Add(resizeBarMiddle);
                number_one.Add(btnFind);
                if (fillWidth) number_one.Add(dummy2);
                if (r) number_one.Add(ResizeBarRight);
                Controls.AddRange(number_one.ToArray());

                ToolStripDropDownMenu menu = btnFind.DropDownMenu;
                menu.Items.Add(miFindPrevious);
                menu.Items.Add(miWholeWord);
                menu.Items.Add(miCaseSensitive);
                menu.Items.Add(miHighlightAll);
                menu.Items.Add(miHighlightColors);
                menu.Items.Add(miCompactLayout);
                if (EscapeButtonOption != FindTextPanelEscapeButtonOption.None)
                {
                    menu.Items.Add(miSeparator);
                    menu.Items.Add(miEscape);
                }
            }
            else
            {
                // Full layout: the label, the previous and next buttons, the case check box and
                // the highlight toggle sit on the panel, and the remaining options go in
                // menuHighlightAll.
                List<Control> number_two = new List<Control>();
                if (l) number_two.Add(ResizeBarLeft);
                number_two.AddRange(new Control[] { lbFind, comboFind });
                if (m) number_two.Add(resizeBarMiddle);
                number_two.AddRange(new Control[] { btnFindPrev, btnFindNext, cbCaseSensitive, cbHighlightAll });
                if (fillWidth) number_two.Add(dummy2);

                if (EscapeButtonOption != FindTextPanelEscapeButtonOption.None)
                    number_two.Add(btnEscape);
                if (r) number_two.Add(ResizeBarRight);
                Controls.AddRange(number_two.ToArray());

                menuHighlightAll.Items.Add(miHighlightColors);
                menuHighlightAll.Items.Add(miSeparator);
                menuHighlightAll.Items.Add(miWholeWord);
                menuHighlightAll.Items.Add(miCompactLayout);
            }

            // When performLayout is false, as during construction and FillWidth changes, the
            // caller is left to trigger layout.
            menuHighlightAll.ResumeLayout(performLayout);
            btnFind.DropDownMenu.ResumeLayout(performLayout);
            ResumeLayout(performLayout);

            if (performLayout)
            {
                Control parent = this.Parent;
                if (parent != null)
                {
                    parent.PerformLayout();
                }
            }
        }

        /// <summary>
        /// Spare width is filled by the dummy2 spacer, so the property is true exactly when the
        /// spacer is a child; setting it rebuilds the layout without running layout.
        /// </summary>
        public bool FillWidth
        {
            get
            {
                return dummy2.Parent != null;
            }
            set
            {
                if (value == FillWidth)
                    return;
                RebuildLayout(CompactLayout, value, false);
            }
        }
        /// <summary>
        /// The setter inserts the bar at index 0 so that LE draws it first, at the far left.
        /// </summary>
        public bool AllowResizeLeft
        {
            get
            {
                return resizeBarLeft.Parent != null;
            }
            set
            {
                if (value == AllowResizeLeft)
                    return;
                this.SuspendLayout();
                if (value)
                {
                    this.Controls.Add(resizeBarLeft);
                    this.Controls.SetChildIndex(resizeBarLeft, 0);
                }
                else
                    this.Controls.Remove(resizeBarLeft);
                this.ResumeLayout(false);
            }
        }
        /// <summary>
        /// The setter inserts the bar right after the search box, which puts it between the search
        /// box and the buttons.
        /// </summary>
        public bool AllowResizeMiddle
        {
            get
            {
                return resizeBarMiddle.Parent != null;
            }
            set
            {
                if (value == AllowResizeMiddle)
                    return;
                this.SuspendLayout();
                if (value)
                {
                    this.Controls.Add(resizeBarMiddle);
                    this.Controls.SetChildIndex(resizeBarMiddle, this.Controls.IndexOf(comboFind) + 1);
                }
                else
                    this.Controls.Remove(resizeBarMiddle);
                this.ResumeLayout(false);
            }
        }
        /// <summary>
        /// The setter moves the bar to the last index so that LE places it at the far right.
        /// </summary>
        public bool AllowResizeRight
        {
            get
            {
                return resizeBarRight.Parent != null;
            }
            set
            {
                if (value == AllowResizeRight)
                    return;
                this.SuspendLayout();
                if (value)
                {
                    this.Controls.Add(resizeBarRight);
                    this.Controls.SetChildIndex(resizeBarRight, this.Controls.Count - 1);
                }
                else
                    this.Controls.Remove(resizeBarRight);
                this.ResumeLayout(false);
            }
        }

        /// <summary>
        /// The setter only changes the menu item's Checked state; the item's CheckedChanged handler
        /// then rebuilds the layout.
        /// </summary>
        public bool CompactLayout
        {
            get
            {
                return miCompactLayout.Checked;
            }
            set
            {
                if (value == CompactLayout)
                    return;
                miCompactLayout.Checked = value;
            }
        }

        /// <summary>
        /// The extra width that ComboFind adds to its MinimumSize width; it starts at 100 and the
        /// resize bars change it.
        /// </summary>
        public int ComboFindDefaultWidth
        {
            get
            {
                return comboFind.deltaWidth;
            }
            set
            {
                comboFind.deltaWidth = value;
            }
        }

        /// <summary>
        /// Records the screen cursor position and the current extra width, which each move compares
        /// against.
        /// </summary>
        void resizeBar_MouseDown(object sender, MouseEventArgs e)
        {
            ptResize = Cursor.Position;
            origDeltaWidth = comboFind.deltaWidth;
            resize = true;
        }

        void resizeBar_MouseUp(object sender, MouseEventArgs e)
        {
            resize = false;
        }

        /// <summary>
        /// Dragging the left bar leftward widens the search box, while the other bars widen it when
        /// dragged rightward. For example, a drag from X 500 to 480 with extra width 100 gives 120
        /// on the left bar and 80 on the others; the result never goes below 0.
        /// </summary>
        void resizeBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (resize)
            {
                Point pt = Cursor.Position;
                int delta = sender == resizeBarLeft ? ptResize.X - pt.X : pt.X - ptResize.X;
                int newDeltaWidth = Math.Max(origDeltaWidth + delta, 0);
                if (newDeltaWidth == comboFind.deltaWidth)
                    return;
                comboFind.deltaWidth = newDeltaWidth;
                Control parent = this.Parent;
                if (parent != null)
                {
                    // Docked top or bottom, the panel's width is set by its parent, so only the
                    // spacer is resized and the panel is laid out directly. Otherwise the parent's
                    // layout lets the autosized panel grow or shrink.
                    switch (this.Dock)
                    {
                        case DockStyle.Top:
                        case DockStyle.Bottom:
                            {
                                UpdateDummySize();
                                layoutEngine.Layout(this, null);
                                break; 
                            }
                        default:
                            parent.PerformLayout();
                            break;
                    }
                }
            }
        }

        public override LayoutEngine LayoutEngine
        {
            get
            {
                return layoutEngine;
            }
        }

        /// <summary>
        /// The proposed size is ignored; the result is the children's summed widths and tallest
        /// height plus this panel's padding.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size sz = LE.GetHostPreferredSize(this, null, true);
            return sz;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (msg.Msg == WM_KEYDOWN)
            {
                bool handled = ProcessCmdKey(keyData);
                if (handled)
                    return handled;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// When an Image is set, the preferred size is that image's size plus Padding, so glyph
        /// buttons hug their icon; otherwise the normal button sizing applies.
        /// </summary>
        private class IButton : Button
        {
            public override Size GetPreferredSize(Size proposedSize)
            {
                if (this.Image != null)
                {
                    Size sz = this.Image.Size;
                    Padding padding = Padding;
                    sz.Height += padding.Vertical;
                    sz.Width += padding.Horizontal;
                    return sz;
                }
                return base.GetPreferredSize(proposedSize);
            }
        }

        /// <summary>
        /// A single-row layout that places visible children left to right in Controls order and
        /// centres each one vertically in the row.
        /// </summary>
        private class LE : LayoutEngine
        {
            /// <summary>
            /// Left empty because all placement happens in Layout.
            /// </summary>
            public override void InitLayout(object child, BoundsSpecified specified)
            {
            }

            private Control host = null;

            public LE(Control host)
            {
                this.host = host;
            }

            /// <summary>
            /// Returning false tells WinForms that the parent does not need to lay itself out again
            /// because of this pass.
            /// </summary>
            public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
            {
                DoActualLayout(container);
                return false;
            }

            private void DoActualLayout(object container)
            {
                // The parent is suspended as well, so setting MaximumSize and child bounds here
                // does not start a parent layout in the middle.
                Control host = (Control)container;

                Control parent = host.Parent;
                if (parent != null)
                    parent.SuspendLayout();

                host.SuspendLayout();

                // The array is indexed like Controls; entries for hidden children stay empty and
                // are skipped in the loop below.
                Size[] szArr = new Size[host.Controls.Count];
                Size sz = GetHostPreferredSize(host, szArr, false);
                Padding padding = host.Padding;
                // Caps the panel's height at the tallest child plus vertical padding, while
                // leaving the width unlimited.
                host.MaximumSize = new Size(int.MaxValue, sz.Height + padding.Vertical);
                int x = padding.Left;
                for (int i = 0; i < host.Controls.Count; i++)
                {
                    Control c = host.Controls[i];
                    if (!c.Visible)
                        continue;
                    Size szC = szArr[i];
                    int height = szC.Height;
                    // Children docked Fill, or anchored top and bottom, are stretched to the full
                    // row height. Others keep their own height and are centred: with a row 30
                    // high, padding 2 and a child 23 high, the child's y is 2 + (30 - 23) / 2 = 5.
                    if (c.Dock == DockStyle.Fill || c.Anchor == (AnchorStyles.Top | AnchorStyles.Bottom))
                    {
                        height = sz.Height;
                    }
                    int y = padding.Top + (sz.Height - height) / 2;
                    Padding margin = c.Margin;
                    x += margin.Left;
                    c.SuspendLayout();
                        c.SetBounds(x, y, szC.Width, height);
                    c.ResumeLayout(false);
                    x += szC.Width + margin.Right;
                }

                host.ResumeLayout(false);
                if (parent != null)
                    parent.ResumeLayout(false);
            }

            /// <summary>
            /// Width is the sum of each visible child's preferred width plus its horizontal margin,
            /// and height is the largest preferred height without margins. When szArr is given, it
            /// also collects the per-child sizes for DoActualLayout.
            /// </summary>
            public static Size GetHostPreferredSize(Control host, Size[] szArr, bool includePadding)
            {
                int height = 0;
                int width = 0;
                for (int i = 0; i < host.Controls.Count; i++)
                {
                    Control c = host.Controls[i];
                    if (!c.Visible)
                        continue;
                    Size sz = GetPreferredSize(c, true, true);
                    if (szArr != null)
                        szArr[i] = sz;
                    Padding margin = c.Margin;
                    int height2 = sz.Height + margin.Vertical;
                    int width2 = sz.Width + margin.Horizontal;
                    if (sz.Height > height)
                        height = sz.Height;
                    width += width2;
                }
                if (includePadding)
                {
                    Padding padding = host.Padding;
                    return new Size(width + padding.Horizontal, height + padding.Vertical);
                }
                else
                    return new Size(width, height);
            }

            /// <summary>
            /// Clamps PreferredSize to MinimumSize and MaximumSize. A maximum dimension of 0 means
            /// no limit, so it is applied only when positive.
            /// </summary>
            private static Size GetPreferredSize(Control c, bool obeyMin, bool obeyMax)
            {
                Size ret = c.PreferredSize;
                if (obeyMin)
                {
                    Size min = c.MinimumSize;
                    if (ret.Width < min.Width)
                        ret.Width = min.Width;
                    if (ret.Height < min.Height)
                        ret.Height = min.Height;
                }
                if (obeyMax)
                {
                    Size max = c.MaximumSize;
                    if (max.Width > 0 && ret.Width > max.Width)
                        ret.Width = max.Width;
                    if (max.Height > 0 && ret.Height > max.Height)
                        ret.Height = max.Height;
                }
                return ret;
            }
        }

        /// <summary>
        /// The search box's preferred width is MinimumSize.Width plus deltaWidth, ignoring the base
        /// width; with no minimum and the default of 100, it asks for 100 pixels.
        /// </summary>
        private class ComboFind : ComboBox
        {
            private int _deltaWidth = 100;

            public ComboFind()
            {
                SetAutoSizeMode(AutoSizeMode.GrowAndShrink);
            }

            public int deltaWidth
            {
                get
                {
                    return _deltaWidth;
                }
                set
                {
                    _deltaWidth = value;
                }
            }

            public override Size GetPreferredSize(Size proposedSize)
            {
                Size ret = base.GetPreferredSize(proposedSize);
                ret.Width = this.MinimumSize.Width;
                ret.Width += deltaWidth;
                return ret;
            }
        }

        /// <summary>
        /// The FillWidth spacer: it is not selectable, has no margin or padding, and asks for
        /// deltaWidth pixels by 1.
        /// </summary>
        private class DControl : Control
        {
            public int deltaWidth = 0;
            public DControl()
            {
                Margin = Padding.Empty;
                Padding = Padding.Empty;
                SetAutoSizeMode(AutoSizeMode.GrowAndShrink);
                SetStyle(ControlStyles.Selectable, false);
            }
            public override Size GetPreferredSize(Size proposedSize)
            {
                return new Size(deltaWidth, 1);
            }
        }

        /// <summary>
        /// The menu item and the check box mirror each other. isAdjusting keeps the echoed
        /// CheckedChanged from running DoHighlightAll a second time, and existing highlights are
        /// kept (false) because toggling adds or clears them.
        /// </summary>
        private void miHighlightAll_CheckedChanged(object sender, EventArgs e)
        {
            if (isAdjusting)
                return;
            isAdjusting = true;
            cbHighlightAll.Checked = miHighlightAll.Checked;
            isAdjusting = false;

            DoHighlightAll(false);
        }

        private void cbHighlightAll_CheckedChanged(object sender, EventArgs e)
        {
            if (isAdjusting)
                return;
            isAdjusting = true;
            miHighlightAll.Checked = cbHighlightAll.Checked;
            isAdjusting = false;

            DoHighlightAll(false);
        }

        /// <summary>
        /// Changing case sensitivity or whole-word matching passes true, so old highlights are
        /// cleared before matching again with the new rules.
        /// </summary>
        private void cbCaseSensitive_CheckedChanged(object sender, EventArgs e)
        {
            if (isAdjusting)
                return;
            isAdjusting = true;
            miCaseSensitive.Checked = cbCaseSensitive.Checked;
            isAdjusting = false;

            DoHighlightAll(true);
        }

        private void miCaseSensitive_CheckedChanged(object sender, EventArgs e)
        {
            if (isAdjusting)
                return;
            isAdjusting = true;
            cbCaseSensitive.Checked = miCaseSensitive.Checked;
            isAdjusting = false;

            DoHighlightAll(true);
        }

        private void miWholeWord_CheckedChanged(object sender, EventArgs e)
        {
            DoHighlightAll(true);
        }

        /// <summary>
        /// Does nothing when the search box is empty. count stays -1 for content that is neither a
        /// RichTextBox nor a WebBrowser, including null.
        /// </summary>
        public void DoHighlightAll(bool resetExisting)
        {
            string text = comboFind.Text;
            if (text.Length == 0)
                return;

            object content = ContentControl;
            int count = -1;
            if (content is RichTextBox)
            {
                RichTextBox rtb = (RichTextBox)content;
                count = HighlightText(text, rtb, cbHighlightAll.Checked, CaseSensitive, resetExisting, WholeWords, TextHighlightBackColor, TextHighlightForeColor);
            }
            else if (content is WebBrowser)
            {
                WebBrowser wb = (WebBrowser)content;
                // highlighting edits the document's InnerHtml, so the original html is kept
                // to restore it when highlighting is turned off or refreshed.
                bool hilite = cbHighlightAll.Checked;
                if (!hilite)
                {
                    count = 0;
                    if (isWebBrowserHighlighting)
                    {
                        wb.Document.Body.InnerHtml = originalWebBrowserText; // undo
                        isWebBrowserHighlighting = false;
                    }
                }
                else
                {
                    // Restoring the saved html before a refresh means FindAll starts from unmarked
                    // markup, so spans from an earlier search are not wrapped a second time.
                    if (!isWebBrowserHighlighting)
                        originalWebBrowserText = wb.Document.Body.InnerHtml;
                    else
                        wb.Document.Body.InnerHtml = originalWebBrowserText; // refresh
                    count = FindAll(text, wb, hilite, CaseSensitive, WholeWords, BrowserHighlightOpenTag, BrowserHighlightCloseTag);
                    isWebBrowserHighlighting = true;
                }
            }

            // The match count is shown only while highlighting is on, and only for content that
            // can be counted (count is not -1). In compact layout
            // cbHighlightAll has no parent, so the tooltip is anchored to btnFind.
            if (cbHighlightAll.Checked && count >= 0)
            {
                string msg = "{0} match(es) found.".Pluralize(count);
                Control control = cbHighlightAll.Parent == null ? btnFind : (Control)cbHighlightAll;
                tips.Show(msg, control, control.Width, -control.Height, 5000);
            }
        }

        /// <summary>
        /// Returns the number of matches it colored. When highlightAll is off or the text is empty,
        /// it clears the colors instead and returns 0. Painting is suspended during the scan
        /// because each match changes the selection.
        /// </summary>
        private static int HighlightText(string text, RichTextBox rtb, 
            bool highlightAll, bool caseSensitive, bool resetExisting, bool wholeWord,
            Color highlightBackcolor, Color highlightForecolor)
        {
            int count = 0;
            if (highlightAll && text.Length > 0)
            {
                int len = rtb.TextLength;
                int start = 0;

                int last = -1;

                BeginUpdate(rtb);

                if (resetExisting)
                {
                    // Clearing resets every character's colors to the control's colors, not just
                    // earlier highlights.
                    ClearHighlightAll(rtb);
                }

                while (true)
                {
                    RichTextBoxFinds flags = RichTextBoxFinds.None;
                    if (caseSensitive)
                        flags = RichTextBoxFinds.MatchCase;
                    if (wholeWord)
                        flags |= RichTextBoxFinds.WholeWord;
                    // RichTextBox.Find selects the match, so the colors set below apply to exactly
                    // that match.
                    int next = rtb.Find(text, start, len, flags);

                    // A match that starts before the end of the previous one also ends the loop,
                    // so the scan only moves forward. For example, "ab" in "ab ab" matches at 0
                    // then 3, giving count 2 and last 5.
                    if (next < 0 || next < last)
                    {
                        break;
                    }
                    last = next + text.Length;
                    count++;
                    if (highlightBackcolor != Color.Empty)
                        rtb.SelectionBackColor = highlightBackcolor;
                    if (highlightForecolor != Color.Empty)
                        rtb.SelectionColor = highlightForecolor;
                    // Clamped so the next start index never passes the text length.
                    start = Math.Min(last, len);
                }

                // After any match, the caret goes to the end of the last match with nothing
                // selected; with no match, the selection is left unchanged.
                if (last >= 0)
                {
                    rtb.SelectionLength = 0;
                    rtb.SelectionStart = last;
                }

                EndUpdate(rtb);
            }
            else
            {
                BeginUpdate(rtb);
                ClearHighlightAll(rtb);
                EndUpdate(rtb);
            }

            return count;
        }

        /// <summary>
        /// Saves the user's selection, recolors the whole text with the control's back and fore
        /// colors, then puts the selection back.
        /// </summary>
        private static void ClearHighlightAll(RichTextBox rtb)
        {
            int initSelectionStart = rtb.SelectionStart;
            int initSelectionLength = rtb.SelectionLength;

            rtb.SelectAll();
            rtb.SelectionBackColor = rtb.BackColor;
            rtb.SelectionColor = rtb.ForeColor;

            if (initSelectionStart >= 0)
            {
                rtb.SelectionStart = initSelectionStart;
                rtb.SelectionLength = initSelectionLength;
            }
            else
            {
                rtb.DeselectAll();
            }
        }

        /// <summary>
        /// Stops the control repainting until EndUpdate.
        /// </summary>
        private static void BeginUpdate(Control c)
        {
            SendMessage(c.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Painting was suspended, so the control is invalidated to redraw everything that changed
        /// meanwhile.
        /// </summary>
        public static void EndUpdate(Control c)
        {
            SendMessage(c.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
            c.Invalidate();
        }

        /// <summary>
        /// The searched text is moved to the top of the combo's history, with any earlier copy
        /// removed. TextBoxBase content is searched in its Text with invariant-culture comparison,
        /// and the match is selected and scrolled into view.
        /// </summary>
        private void btnFind_Click(object src, EventArgs e)
        {
            if (ContentControl == null)
                return;
            string text = comboFind.Text;
            if (text.Length == 0)
                return;

            // A null sender is treated as Find Next. A sender that is no Control, a menu item,
            // anchors the no-match tooltip at btnFind.
            if (src == null)
                src = btnFindNext;

            this.SuspendLayout();
            comboFind.Items.Remove(text);
            comboFind.Items.Insert(0, text);
            this.ResumeLayout(false);

            bool next = (src == btnFind) || (src == btnFindNext);

            bool found = false;
            if (ContentControl is WebBrowser)
            {
                WebBrowser wb = (WebBrowser)ContentControl;
                if (next)
                    found = FindNext(text, wb, CaseSensitive, WholeWords);
                else
                    found = FindPrev(text, wb, CaseSensitive, WholeWords);
            }
            else if (ContentControl is TextBoxBase)
            {
                TextBoxBase tb = (TextBoxBase)ContentControl;
                string all = tb.Text;
                int idx = 0;

                StringComparison comp = cbCaseSensitive.Checked ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase;

                if (next)
                {
                    // Forward search starts at the end of the current selection and wraps to 0.
                    // For "cat" in "cat dog cat" with the second "cat" (8 to 11) selected, the
                    // search from 11 finds nothing and the search from 0 finds index 0.
                    foreach (int L in new int[] { tb.SelectionStart + tb.SelectionLength, 0 })
                    {
                        idx = all.IndexOf(text, L, comp);
                        if (idx >= 0)
                            break;
                    }
                }
                else
                {
                    // Backward search starts one character before the selection and wraps to the
                    // end. At the start of the text, both tries begin at the last character.
                    int L = tb.SelectionStart - 1;
                    if (L < 0)
                        L = all.Length - 1;
                    foreach (int L2 in new int[] { L, all.Length - 1 })
                    {
                        idx = all.LastIndexOf(text, L2, comp);
                        if (idx >= 0)
                        {
                            break;
                        }
                    }
                }

                if (idx >= 0)
                {
                    found = true;
                    tb.Select(idx, comboFind.Text.Length);
                    tb.ScrollToCaret();
                }
            }

            if (!found)
            {
                Control c = src as Control ?? btnFind;
                tips.Show("No matches found.", c, c.Width, -c.Height, 5000);
            }

            // Stored so that F3 and Enter repeat this direction later.
            LastFindSender = src;
        }

        /// <summary>
        /// null repeats the last find direction; true or false forces Find Next or Find Previous.
        /// </summary>
        public void DoFindText(bool? findNext)
        {
            object src = LastFindSender;
            if (findNext != null)
                src = findNext.Value ? btnFindNext : btnFindPrev;

            this.btnFind_Click(src, EventArgs.Empty);
        }

        public object LastFindSender { get; private set; }

        /// <summary>
        /// Collapsing the range to the end of the current selection makes the search begin just
        /// after it. With no further match, FindFirst restarts from the top of the document.
        /// </summary>
        private static bool FindNext(string text, WebBrowser webBrowser, bool caseSensitive, bool wholeWords)
        {
            IHTMLDocument2 doc = (IHTMLDocument2)webBrowser.Document.DomDocument;
            IHTMLSelectionObject selection = doc.selection;

            IHTMLTxtRange range = (IHTMLTxtRange)selection.createRange();
            range.collapse(false);
            // 1000000000 is a slam-dunk.  the search ends when we run out of text to search.
            if (range.findText(text, 1000000000, GetFlags(caseSensitive, wholeWords)))
            {
                range.select();
                return true;
            }

            return FindFirst(text, webBrowser, caseSensitive, wholeWords);
        }

        /// <summary>
        /// Emptying the selection first makes the new range cover the start of the document.
        /// </summary>
        private static bool FindFirst(string text, WebBrowser webBrowser, bool caseSensitive, bool wholeWords)
        {
            IHTMLDocument2 doc = (IHTMLDocument2)webBrowser.Document.DomDocument;
            IHTMLSelectionObject selection = doc.selection;
            selection.empty();
            IHTMLTxtRange range = (IHTMLTxtRange)selection.createRange();
            // 1000000000 is a slam-dunk.  the search ends when we run out of text to search.
            if (range.findText(text, 1000000000, GetFlags(caseSensitive, wholeWords)))
            {
                range.select();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each match is replaced by openTag + its html + closeTag, then the range is collapsed
        /// past the pasted html to continue. This changes the document, which is why DoHighlightAll
        /// keeps and restores the original InnerHtml.
        /// </summary>
        private static int FindAll(string text, WebBrowser webBrowser, bool highlightAll, bool caseSensitive, bool wholeWords, string openTag, string closeTag)
        {
            IHTMLDocument2 doc = (IHTMLDocument2)webBrowser.Document.DomDocument;
            IHTMLSelectionObject selection = doc.selection;
            selection.empty();

            if (!highlightAll)
                return 0;

            IHTMLTxtRange range = (IHTMLTxtRange)selection.createRange();

            int count = 0;
            // 1000000000 is a slam-dunk.  the search ends when we run out of text to search.
            while (range.findText(text, 1000000000, GetFlags(caseSensitive, wholeWords)))
            {
                range.select();
                count++;

                string greenSpan = openTag + range.htmlText + closeTag;

                range.pasteHTML(greenSpan);

                range.collapse(false);
            }

            return count;
        }

        /// <summary>
        /// Collapses to the start of the selection and searches backwards (count -1); unlike
        /// FindNext, it does not wrap when nothing is found.
        /// </summary>
        private static bool FindPrev(string text, WebBrowser webBrowser, bool caseSensitive, bool wholeWords)
        {
            IHTMLDocument2 doc = (IHTMLDocument2)webBrowser.Document.DomDocument;
            IHTMLSelectionObject selection = doc.selection;
            IHTMLTxtRange range = (IHTMLTxtRange)selection.createRange();
            range.collapse(true);
            if (range.findText(text, -1, GetFlags(caseSensitive, wholeWords)))
            {
                range.select();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the findText flags from the two options: 0x02 for whole words and 0x04 for case;
        /// both together give 6.
        /// </summary>
        private static int GetFlags(bool caseSensitive, bool wholeWords)
        {
            int flags = 0;
            if (wholeWords)
                flags += 0x02;
            if (caseSensitive)
                flags |= 0x04;
            return flags;
        }

        /// <summary>
        /// The spacer's width is recomputed before the base handling, so it matches the new panel
        /// width.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            UpdateDummySize();
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Subtracts the spacer's current width from the preferred width to get the content width,
        /// then gives the spacer whatever is left. For example, panel width 600 with preferred
        /// width 450 including a 50-pixel spacer gives content 400, so the spacer becomes 200; it
        /// is never negative.
        /// </summary>
        private void UpdateDummySize()
        {
            Size sz = this.PreferredSize;
            sz.Width -= dummy2.deltaWidth;
            int width = Math.Max(0, this.Width - sz.Width);

            dummy2.deltaWidth = width;
        }

        /// <summary>
        /// Returns true when the key was handled. Escape hides the panel only in Hide mode while it
        /// has a parent; in Close mode this method does not handle Escape.
        /// </summary>
        public virtual bool ProcessCmdKey(Keys keyData)
        {
            if (keyData == Keys.Escape && EscapeButtonOption == FindTextPanelEscapeButtonOption.Hide && this.Parent != null)
            {
                HideFindTextPanel();
                return true;
            }

            if (keyData == Keys.F3 || keyData == (Keys.F3 | Keys.Shift) || (keyData == Keys.Return && FindTextBox.Focused))
            {
                // F3, Shift+F3 and Enter in the search box search only when the last sender is
                // enabled. For the buttons this is false while the search box is empty, leaving
                // the key unhandled; Shift+F3 forces a backward search.
                bool b = !LastFindSenderEnabled;
                if (!b)
                {
                    DoFindText(keyData == (Keys.F3 | Keys.Shift) ? false : (bool?)null);
                    return true;
                }
            }
            else if (keyData == (Keys.A | Keys.Control))
            {
                // Ctrl+A is taken over only when the content control does not already have focus;
                // it then focuses that control and selects its whole text or document.
                Control c = ContentControl;
                if (c != null && !c.Focused)
                {
                    if (c is TextBoxBase)
                    {
                        TextBoxBase tb = (TextBoxBase)c;
                        tb.Focus();
                        tb.SelectAll();
                        return true;
                    }
                    else if (c is WebBrowser)
                    {
                        WebBrowser wb = (WebBrowser)c;
                        wb.Focus();
                        wb.Document.ExecCommand("SelectAll", false, null);
                        return true;
                    }
                }
            }
            else if (keyData == (Keys.F | Keys.Control))
            {
                FindTextBox.Focus();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The panel is only detached, not disposed, so it can be added back to a parent later.
        /// </summary>
        private void HideFindTextPanel()
        {
            Control parent = this.Parent;
            if (parent != null)
                parent.Controls.Remove(this);
        }

        /// <summary>
        /// The dialog is created on the first use. Its fields are reloaded from the panel's current
        /// settings on every opening, and it is shown without blocking.
        /// </summary>
        private void menuHighlightAll_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem == miHighlightColors)
            {
                if (dialogColors == null)
                {
                    dialogColors = new Dialog<HighlightColorsPanel>(new HighlightColorsPanel(this),
                            MessageBoxButtons.OKCancel, false, false)
                        {
                            Text = "Highlight Colors",
                            Owner = this.FindForm()
                        };

                    dialogColors.ButtonClicked += dialogColors_ButtonClicked;
                }

                dialogColors.Content.InitFields(this);
                dialogColors.Show();
            }
        }

        /// <summary>
        /// On OK, the chosen colors go to the RichTextBox settings and the tags to the WebBrowser
        /// settings, each only when its Apply To box is checked; highlights are then redrawn from
        /// scratch. The dialog is hidden, not closed, so it can be reused.
        /// </summary>
        private void dialogColors_ButtonClicked(Form2 dialog, DialogResult dr, object src)
        {
            if (dr == DialogResult.OK)
            {
                HighlightColorsPanel hcp = dialogColors.Content;
                Color bg = hcp.SampleBackColor;
                Color fg = hcp.SampleForeColor;
                if (hcp.ApplyToText)
                {
                    TextHighlightBackColor = bg;
                    TextHighlightForeColor = fg;
                }

                if (hcp.ApplyToHtml)
                {
                    BrowserHighlightOpenTag = hcp.BrowserHighlightOpenTag;
                    BrowserHighlightCloseTag = hcp.BrowserHighlightCloseTag;
                }

                this.DoHighlightAll(true);
            }

            dialog.Hide();
        }

        /// <summary>
        /// Controls that RebuildLayout has detached are not children at dispose time, so each
        /// control and menu item is disposed explicitly here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                tips = IDisposableEx.Dispose(tips);
                dialogColors = IDisposableEx.Dispose(dialogColors);
                lbFind = IDisposableEx.Dispose(lbFind);
                comboFind = IDisposableEx.Dispose(comboFind);
                btnFindPrev = IDisposableEx.Dispose(btnFindPrev);
                btnFindNext = IDisposableEx.Dispose(btnFindNext);
                cbCaseSensitive = IDisposableEx.Dispose(cbCaseSensitive);
                cbHighlightAll = IDisposableEx.Dispose(cbHighlightAll);
                dummy2 = IDisposableEx.Dispose(dummy2);
                btnEscape = IDisposableEx.Dispose(btnEscape);
                resizeBarLeft = IDisposableEx.Dispose(resizeBarLeft);
                resizeBarRight = IDisposableEx.Dispose(resizeBarRight);
                resizeBarMiddle = IDisposableEx.Dispose(resizeBarMiddle);
                menuHighlightAll = IDisposableEx.Dispose(menuHighlightAll);
                miWholeWord = IDisposableEx.Dispose(miWholeWord);
                miHighlightColors = IDisposableEx.Dispose(miHighlightColors);
                miCompactLayout = IDisposableEx.Dispose(miCompactLayout);
                btnFind = IDisposableEx.Dispose(btnFind);
                miFindPrevious = IDisposableEx.Dispose(miFindPrevious);
                miCaseSensitive = IDisposableEx.Dispose(miCaseSensitive);
                miHighlightAll = IDisposableEx.Dispose(miHighlightAll);
                miSeparator = IDisposableEx.Dispose(miSeparator);
                miEscape = IDisposableEx.Dispose(miEscape);
            }
        }

        /// <summary>
        /// Set once in the constructor, before the first RebuildLayout.
        /// </summary>
        public FindTextPanelEscapeButtonOption EscapeButtonOption { get; private set; }

        public Button FindNextButton
        {
            get
            {
                return btnFindNext;
            }
        }
        public Button FindPrevButton
        {
            get
            {
                return btnFindPrev;
            }
        }

        public Button EscapeButton
        {
            get
            {
                return btnEscape;
            }
        }

        public ComboBox FindTextBox
        {
            get
            {
                return comboFind;
            }
        }

        public bool CaseSensitive
        {
            get { return cbCaseSensitive.Checked; }
        }

        public bool WholeWords
        {
            get { return miWholeWord.Checked; }
        }

        public CheckBox HighlightAllCheckBox { get { return cbHighlightAll; } }

        public ResizeBar ResizeBarRight
        {
            get
            {
                return resizeBarRight;
            }
        }

        public ResizeBar ResizeBarLeft
        {
            get
            {
                return resizeBarLeft;
            }
        }

        public ResizeBar ResizeBarMiddle
        {
            get
            {
                return resizeBarMiddle;
            }
        }

        public Label FindLabel { get { return lbFind; } }

        /// <summary>
        /// The control that is searched; searching does nothing while it is null.
        /// </summary>
        public Control ContentControl { get; set; }

        /// <summary>
        /// The tags that FindAll wraps around every WebBrowser match.
        /// </summary>
        public String BrowserHighlightOpenTag { get; set; }

        public String BrowserHighlightCloseTag { get; set; }

        public Color TextHighlightForeColor { get; set; }
        public Color TextHighlightBackColor { get; set; }

        /// <summary>
        /// Edits the highlight settings. The sample label shows the chosen colors, and for HTML the
        /// color is written into the open tag's style text. The Apply To boxes decide which
        /// settings the owner takes on OK.
        /// </summary>
        private class HighlightColorsPanel : Pane
        {
            private Label lbApplyTo = new Label2("Apply To");
            private CheckBox cbText = new CheckBox2("Text");
            private CheckBox cbHtml = new CheckBox2("HTML/XML");

            private Button btnForeground = new Button2("&Foreground");
            private Button btnBackground = new Button2("&Background");

            private LabelHost lbSample = new LabelHost("Sample Text", null, null, 1, 2);

            private Label2 lbOpenTag = new Label2("Open Tag");
            private TextBox2 tbOpenTag = new TextBox2("", "0123456789001234567890");
            private Label2 lbCloseTag = new Label2("Close Tag");
            private TextBox2 tbCloseTag = new TextBox2("", "0123456789001234567890");

            private AlphaColorDialog colorDialog = null;

            private bool updateForeColor = true;

            public HighlightColorsPanel(FindTextPanel findTextPanel)
            {
                lbSample.Label.TextAlign = ContentAlignment.MiddleCenter;
                RCLayout layout = new RCLayout(4);

                // The sample label spans two columns and each tag box spans three; the tag boxes
                // and the sample fill their cells horizontally.
                layout[lbSample].cover = new RCCover(2, 1);
                layout[tbOpenTag].cover = new RCCover(3, 1, new double[] { 0.2, 0.2, 0.2 }, null);
                layout[tbCloseTag].cover = new RCCover(3, 1, new double[] { 0.2, 0.2, 0.2 }, null);

                layout[3].expand = 1;
                layout[3].shrink = 1;

                layout[lbSample].fillX = 1;
                layout[tbOpenTag].fillX = 1;
                layout[tbCloseTag].fillX = 1;

                setLayout(layout);

                add(new Control[] { lbApplyTo, cbText, cbHtml, null });

                add(new Control[] { null, btnForeground, btnBackground, null });

                add(new Control[] { null, lbSample, null });

                add(new Control[] { lbOpenTag, tbOpenTag });
                add(new Control[] { lbCloseTag, tbCloseTag });

                cbHtml.CheckedChanged += cb_CheckedChanged;
                cbText.CheckedChanged += cb_CheckedChanged;

                btnBackground.Click += btn_Clicked;
                btnForeground.Click += btn_Clicked;

                // Run once so that the enabled states match the check boxes before the dialog is
                // first shown.
                cb_CheckedChanged(null, null);

                findTextPanel.tips.Add(cbText, "Apply selected colors to text box.", true);
                findTextPanel.tips.Add(cbHtml, "Apply selected colors to web browser.", true);
                findTextPanel.tips.Add(tbOpenTag, "Only for web browser. The found text is wrapped in the specified open and close tags.", true);
            }

            /// <summary>
            /// Either button opens the shared color dialog, and ColorChanged previews the choice on
            /// the sample label. Cancel restores the sample's previous color. OK with HTML checked
            /// writes the color into the open tag, as the background color when the background
            /// button was used.
            /// </summary>
            private void btn_Clicked(object sender, EventArgs e)
            {
                if (colorDialog == null)
                {
                    colorDialog = new AlphaColorDialog(false);
                    colorDialog.ColorChanged += colorDialog_ColorChanged;
                }

                updateForeColor = (sender == btnForeground);

                Color initColor = updateForeColor ? lbSample.ForeColor : lbSample.BackColor;
                colorDialog.Color = initColor;

                DialogResult dr = colorDialog.ShowDialog(FindForm());
                if (dr == DialogResult.OK)
                {
                    Color c = colorDialog.Color;
                    if (cbHtml.Checked)
                    {
                        ParseColor(tbOpenTag, !updateForeColor, c);
                    }
                }
                else
                {
                    if (updateForeColor)
                        lbSample.ForeColor = initColor;
                    else
                        lbSample.BackColor = initColor;
                }
            }

            /// <summary>
            /// Empty colors are ignored, so the sample never loses its current color.
            /// </summary>
            private void colorDialog_ColorChanged(object sender, ColorEventArgs e)
            {
                if (e.Color.IsEmpty)
                    return;
                if (updateForeColor)
                    lbSample.ForeColor = e.Color;
                else
                    lbSample.BackColor = e.Color;
            }

            /// <summary>
            /// The tag boxes are enabled only with HTML checked; the color buttons are enabled when
            /// either target is checked.
            /// </summary>
            private void cb_CheckedChanged(object sender, EventArgs e)
            {
                bool enableColors = cbText.Checked;
                bool enableTags = cbHtml.Checked;

                tbCloseTag.Enabled = enableTags;
                tbOpenTag.Enabled = enableTags;
                lbOpenTag.Enabled = enableTags;
                lbCloseTag.Enabled = enableTags;

                btnBackground.Enabled = enableColors || enableTags;
                btnForeground.Enabled = enableColors || enableTags;
            }

            /// <summary>
            /// With Text checked, the sample shows the panel's text highlight colors; otherwise it
            /// shows the colors parsed from the open tag. A missing foreground becomes Black so the
            /// sample stays readable.
            /// </summary>
            public void InitFields(FindTextPanel findTextPanel)
            {
                tbOpenTag.Text = findTextPanel.BrowserHighlightOpenTag;
                tbCloseTag.Text = findTextPanel.BrowserHighlightCloseTag;

                Color fg = Color.Empty;
                Color bg = Color.Empty;
                if (cbText.Checked)
                {
                    fg = findTextPanel.TextHighlightForeColor;
                    bg = findTextPanel.TextHighlightBackColor;
                }
                else
                {
                    fg = ParseColor(tbOpenTag, false, null);
                    bg = ParseColor(tbOpenTag, true, null);
                }

                if (fg.IsEmpty)
                    fg = Color.Black;

                lbSample.ForeColor = fg;
                lbSample.BackColor = bg;
            }

            /// <summary>
            /// Finds the "color:" or "background-color:" entry in the tag text and returns its
            /// value as a Color (Empty when absent). When replace is given, it writes that color in
            /// instead and returns Empty.
            /// </summary>
            private static Color ParseColor(TextBox tb, bool backColor, Color? replace)
            {
                // e.g. <span style='color:red;background-color:yellow;font-weight:bolder'>
                string prefixRaw = tb.Text;
                string darkHorse = backColor ? "background-color:" : "color:";
                int beginColor = 0;
                // The property name must follow a quote, double quote or semicolon, so "color:" is
                // not matched inside "background-color:". In the default tag, "'color:" and
                // ";background-color:" are the matches.
                foreach (char c in new char[] { '\'', '"', ';' })
                {
                    string checkFor = c + darkHorse;
                    beginColor = prefixRaw.IndexOf(checkFor, StringComparison.InvariantCultureIgnoreCase);
                    if (beginColor >= 0)
                    {
                        darkHorse = checkFor;
                        break;
                    }
                }

                Color ret = Color.Empty;
                if (beginColor >= 0)
                {
                    // The value ends at the next semicolon, else at a quote, else at the end of
                    // the text.
                    int endColor = prefixRaw.IndexOf(';', beginColor + darkHorse.Length);
                    if (endColor < 0)
                    {
                        endColor = prefixRaw.IndexOf('\'', beginColor + darkHorse.Length);
                        if (endColor < 0)
                            endColor = prefixRaw.IndexOf('"', beginColor + darkHorse.Length);
                        if (endColor < 0)
                            endColor = prefixRaw.Length;
                    }

                    if (replace != null)
                    {
                        // The text before the entry, the entry itself including its leading
                        // character, the new hex value, and everything from the old value's end
                        // are joined to form the new tag.
                        string prefixNew = prefixRaw.Substring(0, beginColor).Trim();
                        prefixNew += darkHorse + replace.Value.ToHex() + prefixRaw.Substring(endColor);
                        tb.Text = prefixNew;
                    }
                    else
                    {
                        // With the default tag this gives "red" for the foreground. A value that
                        // ColorUtil.ToColor turns into Empty is tried as a Color name through
                        // GetColorByName.
                        string wilbur = prefixRaw.Substring(beginColor + darkHorse.Length, endColor - (beginColor + darkHorse.Length)).Trim();
                        string desiredColorAsString = wilbur.TrimStart(':');
                        ret = Quarelix.Core.Utils.ColorUtil.ToColor(desiredColorAsString, RGBOrder.RGB);
                        if (ret.IsEmpty)
                            ret = GetColorByName(desiredColorAsString);
                    }
                }
                else
                {
                    if (replace != null)
                    {
                        // Without an existing entry, it is added before the last quote with a
                        // separating semicolon. For example, "<span style='font-weight:bold'>"
                        // with a background color becomes "<span
                        // style='font-weight:bold;background-color:" followed by the hex value and
                        // "'>". With no quote at all, it is appended at the end.
                        int endColor = prefixRaw.LastIndexOf('\'');
                        if (endColor < 0)
                        {
                            endColor = prefixRaw.LastIndexOf('"');
                            if (endColor < 0)
                                endColor = prefixRaw.Length;
                        }

                        prefixRaw = prefixRaw.Substring(0, endColor).TrimEnd(';') + ";" + darkHorse + replace.Value.ToHex() + prefixRaw.Substring(endColor);
                        tb.Text = prefixRaw;
                    }
                }

                return ret;
            }

            public string BrowserHighlightOpenTag
            {
                get
                {
                    return tbOpenTag.Text;
                }
            }

            public string BrowserHighlightCloseTag
            {
                get
                {
                    return tbCloseTag.Text;
                }
            }

            public Color SampleForeColor
            {
                get
                {
                    return lbSample.ForeColor;
                }
            }
            public Color SampleBackColor
            {
                get
                {
                    return lbSample.BackColor;
                }
            }

            public bool ApplyToText
            {
                get
                {
                    return cbText.Checked;
                }
            }

            public bool ApplyToHtml
            {
                get
                {
                    return cbHtml.Checked;
                }
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    colorDialog = IDisposableEx.Dispose(colorDialog);
                }
            }
        }

        /// <summary>
        /// Maps the names of Color's public static Color properties to their values, ignoring case;
        /// it is filled on the first lookup.
        /// </summary>
        private static Hashtable htColors = null;

        /// <summary>
        /// Returns Color.Empty when the name is not one of the property names in the table.
        /// </summary>
        private static Color GetColorByName(string name)
        {
            Color ret = Color.Empty;

            // pre-load the built-in colors, only once
            if (htColors == null)
            {
                // maps each color name to its color
                htColors = new Hashtable(StringComparer.OrdinalIgnoreCase);
                Type typ = typeof(Color);
                PropertyInfo[] pi = typ.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty);
                foreach (PropertyInfo p in pi)
                {
                    // browse all static members of Color structure
                    if (p.PropertyType == typ)
                    {
                        Color val = (Color)p.GetValue(null, null);
                        htColors[p.Name] = val;
                    }
                }
            }

            // get the color from the name
            object c = htColors[name];
            if (c is Color)
                ret = (Color)c;
            return ret;
        }
    }
}
