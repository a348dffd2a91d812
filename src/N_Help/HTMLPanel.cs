/*
 * Edits the HTML header, footer and body tag, with separate header and footer text for the first
 * page, the middle pages and the last page. The three header boxes overlap in one grid cell and
 * the three footer boxes in another, and radio buttons choose which set is visible. InitFields and
 * ApplyValues move all six header and footer texts, the body tag and the Use Middle Always flag
 * between the controls and Settings, whichever set is showing.
 */
using System;
using Quarelix.Core.UI;
using System.Windows.Forms;
using System.Drawing.Design;

namespace Quarelix.NüHelp
{
    public class HtmlPanel : Pane
    {
        /// <summary>
        /// In these label formats, {0} takes the text of the radio button that raised the change,
        /// giving for example "HTML Header First Page:".
        /// </summary>
        static readonly string LB_HEADER = "HTML Header {0}:";
        static readonly string LB_FOOTER = "HTML Footer {0}:";

        // other
        RadioButton rbFirst = new RadioButton() { AutoSize = true, Text = "First Page" };
        RadioButton rbMiddle = new RadioButton() { AutoSize = true, Text = "Middle Pages" };
        RadioButton rbLast = new RadioButton() { AutoSize = true, Text = "Last Page" };
        CheckBox cbUseMiddleAlways = new CheckBox() { AutoSize = true, Text = "Use Middle Always" };

        Label lbHeaderHtml = new Label() { Text = "HTML Header Code:" };
        Label lbFooterHtml = new Label() { Text = "HTML Footer Code:" };

        RichTextBoxControl tbFooterHtml = new RichTextBoxControl()
        {
            Multiline = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both
        };

        RichTextBoxControl tbHeaderHtml = new RichTextBoxControl()
        {
            Multiline = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both
        };

        /// <summary>
        /// The first- and last-page boxes start hidden, so only the middle-page boxes show until
        /// another radio button is chosen.
        /// </summary>
        RichTextBoxControl tbFooterHtmlFirst = new RichTextBoxControl()
        {
            Multiline = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both,
            Visible = false,
        };

        RichTextBoxControl tbHeaderHtmlFirst = new RichTextBoxControl()
        {
            Multiline = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both,
            Visible = false,
        };

        RichTextBoxControl tbFooterHtmlLast = new RichTextBoxControl()
        {
            Multiline = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both,
            Visible = false,
        };

        RichTextBoxControl tbHeaderHtmlLast = new RichTextBoxControl()
        {
            Multiline = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both,
            Visible = false,
        };

        Label lbBodyTag = new Label() { Text = "HTML Body Tag:" };
        RichTextBoxControl tbBodyTag = new RichTextBoxControl()
        {
            Multiline = true,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both
        };

        public HtmlPanel() 
        {
            // One column of seven rows: options, header label, header boxes, footer label, footer
            // boxes, body tag label and body tag.
            RCLayout layout = new RCLayout(1);
            this.setLayout(layout);
            layout.OverallInsets = new Insets(10);

            foreach (RichTextBoxControl t in new RichTextBoxControl[]{ tbHeaderHtml, tbHeaderHtmlFirst, tbHeaderHtmlLast })
            {
                // RCCover pins all three header boxes to the single cell at column 0, row 2, so
                // they stack on top of each other and visibility decides which one is seen. The
                // footer boxes do the same in row 4.
                layout[t].cover = new RCCover(0, 2, 1, 1);
                layout[t].fillX = 1.0;
                layout[t].fillY = 1.0;
            }

            foreach (RichTextBoxControl t in new RichTextBoxControl[] { tbFooterHtml, tbFooterHtmlFirst, tbFooterHtmlLast })
            {
                layout[t].cover = new RCCover(0, 4, 1, 1);
                layout[t].fillX = 1.0;
                layout[t].fillY = 1.0;
            }

            layout[tbBodyTag].fillX = 1.0;
            layout[tbBodyTag].fillY = 1.0;

            layout.Col[0].expand = 1.0;
            layout.Col[0].shrink = 1.0;
            // Extra or missing height goes to the text rows: 35% each to the header and footer
            // rows and 30% to the body tag row.
            layout.Row[2].expand = layout.Row[2].shrink = 0.35;
            layout.Row[4].expand = layout.Row[4].shrink = 0.35;
            layout.Row[6].expand = layout.Row[6].shrink = 0.3;
            
            // The radio buttons share this Pane, so checking one unchecks the other two.
            add( new Pane(rbFirst, rbMiddle, rbLast, cbUseMiddleAlways) );

            add(lbHeaderHtml );

            add( tbHeaderHtml, tbHeaderHtmlFirst, tbHeaderHtmlLast);

            add(lbFooterHtml);

            add(tbFooterHtml, tbFooterHtmlFirst, tbFooterHtmlLast);

            add(lbBodyTag);

            add( tbBodyTag );

            rbFirst.CheckedChanged += rbCheckedChanged;
            rbLast.CheckedChanged += rbCheckedChanged;
            rbMiddle.CheckedChanged += rbCheckedChanged;
            // This is set after the handlers are attached so that the handler runs and fills in
            // the label texts.
            rbMiddle.Checked = true;
        }

        /// <summary>
        /// Raised for both the button being checked and the one being unchecked. Visibility follows
        /// whichever button is now checked, not src.
        /// </summary>
        void rbCheckedChanged(Object src, EventArgs e)
        {
            lbFooterHtml.Text = string.Format(LB_FOOTER, ((Control)src).Text);
            lbHeaderHtml.Text = string.Format(LB_HEADER, ((Control)src).Text);

            if (rbFirst.Checked)
            {
                tbFooterHtmlFirst.Visible = true;
                tbHeaderHtmlFirst.Visible = true;
                tbFooterHtml.Visible = false;
                tbHeaderHtml.Visible = false;
                tbFooterHtmlLast.Visible = false;
                tbHeaderHtmlLast.Visible = false;
            }
            else if (rbLast.Checked)
            {
                tbFooterHtmlFirst.Visible = false;
                tbHeaderHtmlFirst.Visible = false;
                tbFooterHtml.Visible = false;
                tbHeaderHtml.Visible = false;
                tbFooterHtmlLast.Visible = true;
                tbHeaderHtmlLast.Visible = true;
            }
            else if (rbMiddle.Checked)
            {
                tbFooterHtmlFirst.Visible = false;
                tbHeaderHtmlFirst.Visible = false;
                tbFooterHtml.Visible = true;
                tbHeaderHtml.Visible = true;
                tbFooterHtmlLast.Visible = false;
                tbHeaderHtmlLast.Visible = false;
            }
        }

        /// <summary>
        /// Loads all six variants, not just the visible set, so switching radio buttons needs no
        /// reload.
        /// </summary>
        public void InitFields(Settings s)
        {
            tbHeaderHtml.Text = s.HtmlHeader;
            tbHeaderHtmlFirst.Text = s.HtmlHeaderFirstPage;
            tbHeaderHtmlLast.Text = s.HtmlHeaderLastPage;
            
            tbFooterHtml.Text = s.HtmlFooter;
            tbFooterHtmlFirst.Text = s.HtmlFooterFirstPage;
            tbFooterHtmlLast.Text = s.HtmlFooterLastPage;

            cbUseMiddleAlways.Checked = s.UseMiddleHeaderFooterAlways;

            tbBodyTag.Text = s.HtmlBodyOpenTag;
        }

        public void ApplyValues(Settings s)
        {
            s.HtmlHeader = tbHeaderHtml.Text;
            s.HtmlHeaderFirstPage = tbHeaderHtmlFirst.Text;
            s.HtmlHeaderLastPage = tbHeaderHtmlLast.Text;

            s.HtmlFooter = tbFooterHtml.Text;
            s.HtmlFooterFirstPage = tbFooterHtmlFirst.Text;
            s.HtmlFooterLastPage = tbFooterHtmlLast.Text;

            s.UseMiddleHeaderFooterAlways = cbUseMiddleAlways.Checked;

            s.HtmlBodyOpenTag = tbBodyTag.Text;
        }
    }
}
