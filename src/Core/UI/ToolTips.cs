/*
 * Extends the WinForms ToolTip with pixel-width text wrapping and a process-wide on/off switch.
 * SetToolTip unwraps wrapper controls and hooks MouseEnter/MouseLeave so the tip restarts when the
 * pointer really re-enters a control. Unless single newlines show the text is already laid out,
 * SetToolTip also wraps it through FormatText. Batch and ApplyBatched queue tips, format them on a
 * low-priority background thread, then after a pause marshal them to the UI thread through the
 * first open form. DefaultFormatText cuts at NUL and can strip HTML tags and decode entities;
 * WrapText then measures with WPF FormattedText to break and hyphenate lines, ending with "..."
 * when a line limit runs out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Quarelix.Core.Utils;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Quarelix.Core.Win32;

namespace Quarelix.Core.UI
{
    public class ToolTips : ToolTip
    {
        /// <summary>
        /// Pixel width FormatText uses whenever an instance's MaxLineWidth is null; being static, a
        /// change affects every instance's later formatting, while tips already set keep their
        /// text.
        /// </summary>
        public static int GlobalMaxLineWidth = 200;

        /// <summary>
        /// Starts with an empty handler so the setter can raise it with no subscribers; the sender
        /// is null because the switch is static.
        /// </summary>
        public static event EventHandler ShowToolTipsChanged = delegate { };

        private static bool _showTips = true;
        public static bool ShowToolTips
        {
            set
            {
                // The event fires only on a real change. Existing instances are not touched here;
                // c_MouseEntered reads the value the next time the pointer enters a control.
                if (value == _showTips)
                    return;
                _showTips = value;
                ShowToolTipsChanged(null, EventArgs.Empty);
            }

            get { return _showTips; }
        }

        /// <summary>
        /// Null means fall back to GlobalMaxLineWidth; see FormatText.
        /// </summary>
        private int? maxLineWidth = null;
        public int? MaxLineWidth { get => maxLineWidth; set => maxLineWidth = value; }

        /// <summary>
        /// One queued request from Batch. AssignToolTips fills formattedText on the worker thread
        /// before the UI thread applies it to item.
        /// </summary>
        private class TData
        {
            public object item;
            public string text;
            public bool wrap;
            public string formattedText;
            public bool stripHtmlTags = true;
            public int? maxLines = null;
        }

        /// <summary>
        /// Delays are in milliseconds: tips stay up to 30 seconds and show after 5 ms, and
        /// ShowAlways lets them appear even when the owning form is not active.
        /// </summary>
        public ToolTips()
        {
            this.AutoPopDelay = 30000;
            this.InitialDelay = 5;
            this.ReshowDelay = 5;
            this.ShowAlways = true;
        }

        public virtual void Add(Control c, string text, bool wrapText = true)
        {
            this.SetToolTip(c, text, wrapText);
        }

        public virtual string FormatText(string text, bool stripHtmlTags = true, int? maxLines = null)
        {
            // Example: with MaxLineWidth null the width is GlobalMaxLineWidth, 200 px by default;
            // setting MaxLineWidth to 0 turns wrapping off, since DefaultFormatText only wraps
            // positive widths below int.MaxValue.
            int lw = this.MaxLineWidth.HasValue ? this.MaxLineWidth.Value : GlobalMaxLineWidth;
            return DefaultFormatText(text, lw, stripHtmlTags, maxLines);
        }

        /// <summary>
        /// Holds each control whose mouse handlers are hooked, mapped to whether the pointer has
        /// really left it. SetToolTip adds and removes entries together with the handlers, so
        /// c_MouseEntered can index it without a missing key.
        /// </summary>
        Dictionary<Control, Boolean> trulyLeft = new Dictionary<Control, Boolean>();

        /// <summary>
        /// MouseLeave also fires when the pointer moves onto a child control. If the cursor is
        /// still inside the client rectangle the flag goes back to false, so the MouseEnter raised
        /// on returning from the child does not restart the tip.
        /// </summary>
        void c_MouseLeave(Object src, EventArgs e)
        {
            Control c = (Control)src;
            trulyLeft[c] = true;

            if (c.ClientRectangle.Contains(c.PointToClient(Cursor.Position)))
            {
                trulyLeft[c] = false;
            }
        }

        void c_MouseEntered(Object src, EventArgs e)
        {
            Control c = (Control)src;

            if (!trulyLeft[c])
                return;  // prevents the tooltip from flickering if the mouse moves over a child of c, then back onto c

            // Switching Active off and back on resets the tip so it shows again for this control;
            // while ShowToolTips is false it stays off.
            this.Active = false;
            this.Active = ToolTips.ShowToolTips;
        }

        /// <summary>
        /// Hides the base method rather than overriding it, so a call through a ToolTip-typed
        /// reference skips the unhooking below. Handlers come off every tracked control before the
        /// dictionary is cleared.
        /// </summary>
        public new void RemoveAll()
        {
            base.RemoveAll();

            foreach (KeyValuePair<Control, Boolean> kvp in trulyLeft)
            {
                Control c = kvp.Key;
                c.MouseEnter -= this.c_MouseEntered;
                c.MouseLeave -= this.c_MouseLeave;
            }

            trulyLeft.Clear();
        }

        /// <summary>
        /// Also hides the base overload: called through this type it wraps text and hooks handlers,
        /// called through a ToolTip reference it goes straight to the base.
        /// </summary>
        public new void SetToolTip(Control c, string text)
        {
            SetToolTip(c, text, true);
        }

        /// <summary>
        /// Null or empty text clears the tip: the control leaves trulyLeft and loses its handlers,
        /// and the base call with that text removes the tip. Non-empty text is wrapped only when
        /// wrapText is true and no single newline shows the text is already laid out.
        /// </summary>
        public virtual void SetToolTip(Control c, string text, bool wrapText)
        {
            // A wrapper hands over its ContentControl, so the tip and mouse handlers sit on the
            // inner control; only one level is unwrapped.
            c = FindTrueControl(c);

            if (!String.IsNullOrEmpty(text))
            {
                // Starting as left means the first MouseEnter resets the tip.
                trulyLeft[c] = true;
                // A control that already has a tip keeps one copy of each handler.
                c.MouseEnter -= this.c_MouseEntered;
                c.MouseLeave -= this.c_MouseLeave;
                c.MouseEnter += this.c_MouseEntered;
                c.MouseLeave += this.c_MouseLeave;

                // Looks for a lone newline, one whose nearest non-CR neighbours on both sides are
                // not newlines. Examples: "a\nb" turns wrapping off, while "a\n\nb" and
                // "a\r\n\r\nb" keep it on because each newline there touches another, so
                // blank-line paragraph breaks still get wrapped.
                int from = -1;
                int len = text.Length;
                while ((from = text.IndexOf('\n', from + 1)) >= 0)
                {
                    // preceding is set when the first non-CR character after this newline is
                    // another newline; CRs are stepped over so CRLF pairs count like LF.
                    bool preceding = false;
                    int idx = from + 1;
                    while (idx < len)
                    {
                        char next = text[idx];
                        if (next == '\r')
                        {
                            ++idx;
                            continue;
                        }
                        preceding = (next == '\n');
                        break;
                    }

                    bool following = false;
                    // following is set the same way by scanning backwards from the newline.
                    idx = from - 1;
                    while (idx >= 0)
                    {
                        char prev = text[idx];
                        if (prev == '\r')
                        {
                            --idx;
                            continue;
                        }
                        following = (prev == '\n');
                        break;
                    }

                    if ((!preceding) && (!following))
                    {
                        wrapText = false; // newlines are used to format
                        break;
                    }
                }
            }
            else
            {
                trulyLeft.Remove(c);
                c.MouseEnter -= this.c_MouseEntered;
                c.MouseLeave -= this.c_MouseLeave;
            }

            // Wrapping here passes stripHtmlTags false, so markup in the text is kept, and sets no
            // line limit.
            if (wrapText)
                text = FormatText(text, false);

            base.SetToolTip(c, text);
        }

        static Control FindTrueControl(Control c)
        {
            if (c is IControlWrapper)
            {
                IControlWrapper wrapper = (IControlWrapper)c;
                c = wrapper.ContentControl;
            }

            return c;
        }

        List<TData> batchList = new List<TData>();

        /// <summary>
        /// Queues a tip for later. item may be an ISetToolTip or a Control; AssignToolTips ignores
        /// anything else. Unlike FormatText, HTML stripping defaults to off here.
        /// </summary>
        public void Batch(Object item, string text, bool wrapText = true, bool stripHtmlTags = false, int? maxLines = null)
        {
            // The worker of an earlier ApplyBatched may still be taking entries off the list.
            lock (batchList)
                batchList.Add(new TData { item = item, text = text, wrap = wrapText, stripHtmlTags = stripHtmlTags, maxLines = maxLines });
        }

        /// <summary>
        /// Does nothing when nothing is queued. Otherwise each call starts its own background
        /// thread, which does not keep the process alive and drains whatever is queued when it
        /// takes the lock; entries added after that wait for a later call.
        /// </summary>
        public void ApplyBatched()
        {
            if (batchList.Count == 0)
                return;

            Thread t = new Thread(AssignToolTips);
            t.IsBackground = true;
            t.Priority = ThreadPriority.Lowest;
            t.Name = "ToolTips.ApplyBatched";
            t.Start(this);
        }

        /// <summary>
        /// Thread entry point; the instance arrives as object because Thread.Start passes a single
        /// object argument.
        /// </summary>
        static void AssignToolTips(object o)
        {
            ToolTips _this = (ToolTips)o;

            List<TData> tList = new List<TData>();

            lock (_this.batchList)
            {
                // Walking from the end lets RemoveAt run without shifting entries not yet visited,
                // but it reverses the order: after Batch(A) then Batch(B), tList holds B then A.
                // If one item was queued twice, its earlier text is applied last and wins.
                for (int i = _this.batchList.Count - 1; i >= 0; i--)
                {
                    TData tData = _this.batchList[i];
                    // Formatting, including WPF measuring in WrapText, happens here on the worker
                    // while the lock is held, so a Batch call from the UI thread waits until the
                    // whole list is formatted.
                    tData.formattedText = (tData.wrap) ? _this.FormatText(tData.text, tData.stripHtmlTags, tData.maxLines) : tData.text;
                    _this.batchList.RemoveAt(i);
                    tList.Add(tData);
                }
            }

            try
            {
                // The batch is applied no sooner than three seconds after this point.
                Thread.Sleep(3000);

                // The first open form serves only as the target for BeginInvoke; if there is none
                // or it is disposed, the formatted batch is dropped.
                Form[] forms = Application.OpenForms.Cast<Form>().ToArray(); // this line seems to throw an error if we're shutting down
                if (forms.Length == 0 || forms[0].IsDisposed)
                    return;
                Form f = forms[0];
                // BeginInvoke takes a params array of arguments: the outer array is that list and
                // the inner array becomes the single parameter o2, carrying the list and the
                // instance to the UI thread.
                f.BeginInvoke(new Action<object>(delegate (object o2)
                {
                    try
                    {
                        object[] toolArray = (object[])o2;
                        List<TData> tList2 = (List<TData>)toolArray[0];
                        ToolTips _this2 = (ToolTips)toolArray[1];

                        foreach (TData tData in tList2)
                        {
                            Object item = tData.item;
                            // ISetToolTip is checked before Control, so an item that is both sets
                            // its own tip. wrap false is passed because the text was already
                            // formatted on the worker. An exception from one item ends the rest of
                            // this batch and is discarded by the catch.
                            if (item is ISetToolTip)
                                ((ISetToolTip)item).SetToolTip(tData.formattedText, false);
                            else if (item is Control)
                                _this2.SetToolTip((Control)item, tData.formattedText, false);
                        }
                    }
                    catch
                    {
                    }
                }), new Object[] { new Object[] { tList, _this } });
            }
            catch
            {
                // there seems to occasionally be a null-reference exception thrown from inside System.Windows.Forms.Control.BeginInvoke
            }
        }

        /// <summary>
        /// Null or empty text comes back unchanged; otherwise the text is cut at its first NUL,
        /// optionally stripped of tags, then wrapped to maxWidthPixels when WPF loads. maxLines
        /// only matters when wrapping happens.
        /// </summary>
        public static String DefaultFormatText(String text, int maxWidthPixels, bool stripHtmlTags = true, int? maxLines = null)
        {
            if (String.IsNullOrEmpty(text))
                return text;

            // truncate the text at the first null char
            int n = text.IndexOf('\0');
            if (n >= 0)
                text = text.Substring(0, n);

            StringBuilder b = null;
            if (stripHtmlTags)
            {
                // remove HTML tags
                b = new StringBuilder();

                StringComparison ci = StringComparison.InvariantCultureIgnoreCase;
                // A <p> in any letter case becomes a blank line and </p> disappears; all CRs are
                // removed, so only LF breaks reach WrapText.
                text = StringEx.Replace(StringEx.Replace(text, "<p>", "\n\n", ci), "</p>", "", ci).Replace("\r", "");

                // skip turns on at each '<' and off at the next '>', dropping both brackets and
                // everything between. Example: "a<b>x</b>c" becomes "axc".
                bool skip = false;
                foreach (char ch in text)
                {
                    if (ch == '<')
                        skip = true;
                    else if (ch == '>')
                        skip = false;
                    else if (ch == '\0')
                        continue;
                    else if (!skip)
                        b.Append(ch);
                }

                // Entities are decoded only after stripping, so an encoded "&lt;" survives as text
                // instead of opening a tag.
                text = StringEx.UnescapeHtml(b.ToString());
            }

            // Wrapping runs only for widths from 1 to int.MaxValue - 1; zero, negative and
            // int.MaxValue return the text as processed so far.
            if (maxWidthPixels > 0 && maxWidthPixels < int.MaxValue)
            {
                // format the text to remove newlines and line-up on specified column width
                System.Drawing.Font dialogFont = System.Drawing.SystemFonts.DefaultFont; // SystemFonts.DialogFont doesn't look right on win7
                // No line limit is passed on as int.MaxValue lines. Where WPF is missing (Mono), the
                // text stays unwrapped.
                try
                {
                    if (!noWpf)
                        text = WrapText(text, maxWidthPixels, dialogFont.Name, dialogFont.Size, (maxLines.HasValue) ? maxLines.Value : int.MaxValue);
                }
                catch (System.IO.FileNotFoundException)
                {
                    // The flag is static and is never cleared here, so after one failed load every
                    // later call on any thread skips wrapping.
                    noWpf = true;
                }
            }
            return text;
        }

        static bool noWpf = false;

        /// <summary>
        /// Builds the wrapped text a character at a time. Each step measures the space-trimmed run
        /// from pos to i with FormattedText, and whitespace or a hyphen records that run as the
        /// last break point (prevText, prevWidth, prevPre). A newline or the last character flushes
        /// the run as is. Once a run reaches maxWidthPixels, the line is closed by finishing a
        /// short word, breaking at the last break point, moving a lone final letter down, or
        /// hyphenating; pos and i then move to where the next line starts.
        /// </summary>
        static string WrapText(string text, double maxWidthPixels, string fontFamily, float emSize, int maxLines)
        {
            StringBuilder b = new StringBuilder();
            int pos = 0; // the cursor position to the next unwritten character
            Typeface typeface = new Typeface(fontFamily);
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            System.Windows.FlowDirection flow = System.Windows.FlowDirection.LeftToRight;
            SolidColorBrush foreground = Brushes.Black;

            // The width of one "w" is the tolerance used below: a word may run past the limit by
            // up to this much rather than be broken.
            double space = new FormattedText("w", ci, flow, typeface, emSize, foreground).Width;

            IList<char> hyphens = new char[] { '-' };

            // cLines counts line breaks written; breakAt and breakText remember the last line
            // appended so the ellipsis step can replace it.
            int cLines = 0;
            double maxWidthFound = 0;
            List<double> origWidths = new List<double>();

            string prevText = "";
            double prevWidth = 0;
            int prevPre = 0;
            int breakAt = 0;
            string breakText = "";
            int i = 0;
            for (; i < text.Length; i++)
            {
                int sublen = i - pos + 1;
                if (sublen <= 0)
                    continue;
                string subtext = text.Substring(pos, sublen).Trim(new char[] { ' ' });
                if (subtext.Length == 0)
                    continue;
                char c = text[i];

                FormattedText ft = new FormattedText(subtext, ci, flow, typeface, emSize, foreground);
                if (Char.IsWhiteSpace(c) || hyphens.Contains(c))
                {
                    prevText = subtext;
                    prevWidth = ft.Width;
                    prevPre = i;
                }

                // subtext keeps a trailing '\n' because Trim removes only spaces, so the source
                // line break passes into the output and pos restarts after it.
                if (c == '\n' || i == text.Length - 1)
                {
                    b.Append(subtext);
                    if (origWidths != null)
                        origWidths.Add(ft.Width);
                    pos = i + 1;
                }
                else if (ft.Width >= maxWidthPixels)
                {
                    double over = 0;
                    string more = subtext;
                    int o = i + 1;
                    // If the word ends right after the next character, or the text does, that
                    // character is simply added and over stays 0. Otherwise characters are added
                    // until the overrun exceeds one "w" or whitespace or a hyphen is reached.
                    if (i + 2 >= text.Length || Char.IsWhiteSpace(text[i + 2]))
                    {
                        more = subtext + text[i + 1];
                    }
                    else
                    {
                        for (; o < text.Length; o++)
                        {
                            char d = text[o];
                            if (!Char.IsWhiteSpace(d))
                                more += d;
                            FormattedText eFT = new FormattedText(more, ci, flow, typeface, emSize, foreground);
                            over = eFT.Width - maxWidthPixels;
                            if ((over > space) || Char.IsWhiteSpace(d) || hyphens.Contains(d))
                            {
                                break;
                            }
                        }
                    }

                    string addText = "";
                    double addWidth = 0;
                    // Overrun within tolerance: the finished word ends the line and pos jumps past
                    // the character where the look-ahead stopped; addWidth stays the width
                    // measured before the look-ahead.
                    if (over <= space)
                    {
                        addText = more;
                        addWidth = ft.Width;
                        pos = o + 1;
                    }
                    else
                    {
                        double remainWidth = ft.Width - prevWidth; // not counting final hyphen to be added

                        // Only a sliver no wider than one "w" follows the last break, so the line
                        // ends at that break and the word moves down. A break before pos belongs
                        // to a line already written.
                        if (remainWidth <= space && prevPre >= pos)
                        {
                            // prev text + a space doesn't break, use it:
                            addText = prevText;
                            addWidth = prevWidth;
                            pos = prevPre + 1;
                            i = pos;
                        }
                        else
                        {
                            addText = subtext;
                            addWidth = ft.Width;

                            // When the run ends in a space plus one letter, the line is cut before
                            // the space and pos steps back to that space; the loop's increment
                            // lands i on the letter, and the trim drops the space from the next
                            // line.
                            if (addText[addText.Length - 2] == ' ')
                            {
                                addText = addText.Substring(0, addText.Length - 2).Trim();
                                addWidth = new FormattedText(addText, ci, flow, typeface, emSize, foreground).Width;
                                --i;
                                pos = i;

                            }
                            else
                            {
                                // Otherwise the last character is swapped for a hyphen. If that
                                // line still reaches the limit and no space sits two places before
                                // the hyphen, the swapped character starts the next line, as --i
                                // is undone by the loop's increment. Else the whole run plus a
                                // hyphen is kept and the next line starts after it.
                                addText = addText.Substring(0, addText.Length - 1);
                                addText += '-';
                                addWidth = new FormattedText(addText, ci, flow, typeface, emSize, foreground).Width;

                                if (addWidth >= maxWidthPixels && addText[addText.Length - 3] != ' ')
                                {
                                    pos = i;
                                    --i;
                                }
                                else
                                {
                                    addText = subtext + '-';
                                    addWidth = new FormattedText(addText, ci, flow, typeface, emSize, foreground).Width;

                                    pos = i + 1;
                                }
                            }
                        }
                    }

                    // keep track of where we are so if we break out we can fix it
                    breakAt = b.Length;
                    breakText = addText;

                    b.Append(addText);
                    if (origWidths != null)
                        origWidths.Add(addWidth);
                    if (addWidth > maxWidthFound)
                        maxWidthFound = addWidth;

                    // No break is written after the final line. When the count reaches maxLines
                    // the loop stops with i short of the end, which triggers the ellipsis step
                    // below; maxLines 2 yields two lines, the second ending in "...".
                    if (pos < text.Length)
                    {
                        ++cLines;
                        if (cLines == maxLines)
                            break;

                        b.AppendLine();
                    }
                }
            }

            if (i < text.Length)
            {
                // there are more characters to show but maxLines
                // have been exhausted, so chop a few characters and
                // ellipse extra text

                b.Remove(breakAt, breakText.Length);

                // The last appended line loses one character at a time until it plus "..." is no
                // wider, after rounding up, than the widest line written. Example: widest 180.2 px
                // rounds to 181; a candidate measuring 181.4 rounds to 182 and loses another
                // character.
                while (true)
                {
                    string moreText = breakText + "...";
                    FormattedText eFT = new FormattedText(moreText, ci, flow, typeface, emSize, foreground);
                    double width = eFT.Width;
                    if (Math.Ceiling(width) <= Math.Ceiling(maxWidthFound))
                    {
                        if (origWidths != null) { origWidths.RemoveAt(origWidths.Count - 1); origWidths.Add(width); }
                        b.Append(moreText);
                        break;
                    }
                    breakText = breakText.Substring(0, breakText.Length - 1);
                }
            }

            return b.ToString().Trim();
        }

        public static string WrapText2(string text, double maxWidthPixels, string fontFamily, float emSize, int maxLines)
        {
            Typeface typeface = new Typeface(fontFamily);
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
            System.Windows.FlowDirection flow = System.Windows.FlowDirection.LeftToRight;
            SolidColorBrush foreground = Brushes.Black;

            int len = text.Length;
            int pos = 0;

            int breakAt = 0;
            StringBuilder b = new StringBuilder();

            string prevText = "";
            double prevWidth = 0;
            for (int i = 0; i <= len; i++)
            {
                char c = (i == len) ? ' ' : text[i];

                if (c == ' ')
                {
                    if (i == pos)
                    {
                        ++pos;
                    }
                    else
                    {
                        string subtext = text.Substring(pos, i - pos);
                        double tWidth = new FormattedText(subtext, ci, flow, typeface, emSize, foreground).Width;

                        if (tWidth > maxWidthPixels || i == len)
                        {
                            b.AppendLine(prevWidth.ToString("f0") + "\t" + prevText);
                            pos = breakAt + 1;
                        }
                        
                        prevText = subtext;
                        prevWidth = tWidth;
                        breakAt = i;
                    }
                }
            }

            Debug.WriteLine(b);

            return "";
        }

        /// <summary>
        /// Splits the text into lines of words with ToWords, passes each line to the list overload
        /// and joins the results with line breaks, none after the last.
        /// </summary>
        private static string WrapText(string text, int maxWidth)
        {
            List<List<string>> lines = ToWords(text);
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
            {
                List<String> words = lines[i];
                string wrapped = WrapText(words, maxWidth);
                if (i > 0)
                    b.AppendLine();
                b.Append(wrapped);
            }

            return b.ToString();
        }

        private static string WrapText(List<String> words, int maxWidth)
        {
            StringBuilder b = new StringBuilder();
            double width = 0;
            bool writeNewLine = false;
            double kSpaceWidth = maxWidth;

            for (int i = 0; i < words.Count; i++)
            {
                if (writeNewLine)
                {
                    writeNewLine = false;
                    b.AppendLine();
                }
                string word = words[i];

                Double wordWidth = 0;
                if (wordWidth > maxWidth)
                {
                    // big word, will overflow the tooltip borders

                    // new line
                    if (width > 0)
                        b.AppendLine();

                    b.Append(word);

                    writeNewLine = true; // don't write a trailing newline
                }
                else if (width + wordWidth > maxWidth)
                {
                    if ((width + wordWidth) <= (kSpaceWidth))
                    {
                        continue;
                    }

                    continue;
                }
                else // fits on current line
                {
                    b.Append(word);
                    width += wordWidth;
                }
            }

            return b.ToString();
        }

        /// <summary>
        /// Splits text into lines, each a list of word strings. A space closes the current word and
        /// starts a new one with that space, and further spaces join it, so words carry their
        /// leading spaces.
        /// </summary>
        private static List<List<String>> ToWords(String text)
        {
            List<List<String>> lines = new List<List<string>>();

            List<String> words = new List<string>();
            string w = "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == ' ')
                {
                    if ((w.Length > 0) && (w[w.Length - 1] == ' '))
                        w += c;
                    else
                    {
                        words.Add(w);
                        w = " ";
                    }
                }
                else switch (c)
                    {
                        // A break character stays with the word before it: followed by another
                        // break character it is kept in the word, otherwise the word closes with
                        // it. Example: "a--b" yields the word "a--" and then starts "b".
                        case '-':
                        case '=':
                        case '+':
                        case '\\':
                        case '/':
                            {
                                // append binary break-chars with last word
                                if (i + 1 < text.Length)
                                {
                                    char next = text[i + 1];
                                    switch (next)
                                    {
                                        case '-':
                                        case '=':
                                        case '+':
                                        case '\\':
                                        case '/':
                                            w += c;
                                            break;
                                        default:
                                            words.Add(w + c);
                                            w = "";
                                            break;
                                    }
                                }
                                else
                                {
                                    words.Add(w + c);
                                    w = "";
                                }
                            }
                            break;
                        case '\r':
                        case '\n':
                            {
                                // A CR directly before an LF is skipped so a CRLF pair counts
                                // once. A break moves the current word list into lines when it
                                // holds any; breaks before the first recorded line are ignored.
                                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                                    continue; // CR followed by LF, let the LF handle the newline

                                if (words.Count == 0)
                                {
                                    if (lines.Count > 0)
                                        lines.Add(words);
                                }
                                else
                                {
                                    lines.Add(words);
                                    words = new List<string>();
                                }
                            }
                            break;
                        default:
                            w += c;
                            break;
                    }
            }
            // Words gathered after the last break form the final line.
            if (words.Count > 0)
                lines.Add(words);

            return lines;
        }
    }
}
