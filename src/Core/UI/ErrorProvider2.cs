/*
 * Extends the standard error provider so long messages are wrapped for the tooltip while the
 * unwrapped text stays available. SetError stores each wrapped text as a key in htText, with the
 * caller's original text as its value. Errors uses that map to rebuild entries from each control's
 * current error. The controls themselves come from GetControls, which reads the base class's
 * non-public items table by reflection. HasErrors, Count and GetDistinctMessages are all derived
 * from that control list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using System.Text;
using System.Linq;
using System.Windows.Forms.Design;
using System.ComponentModel;
using Quarelix.Core.Utils;

namespace Quarelix.Core.UI
{
    public class ErrorProvider2 : ErrorProvider
    {
        public class Entry
        {
            /// <summary>
            /// The text as passed to SetError, before wrapping; ToString returns it so lists show
            /// the unwrapped message.
            /// </summary>
            public string OriginalText { get; private set; }
            public string WrappedText { get; private set; }
            public Control Control { get; private set; }

            internal Entry(Control control, string originalText, string wrappedText)
            {
                Control = control;                
                OriginalText = originalText;
                WrappedText = wrappedText;
            }

            public override string ToString()
            {
                return OriginalText;
            }
        }

        /// <summary>
        /// Shared default wrap width, used by every instance whose MaxLineWidth is null.
        /// </summary>
        public static int GlobalMaxLineWidth = 200;

        public System.Windows.Forms.ErrorIconAlignment IconAlignment { get; set; }
        public int? MaxLineWidth { get; set; }

        /// <summary>
        /// Maps each wrapped text to its original text; two errors that wrap to the same text share
        /// one entry, and the later original wins.
        /// </summary>
        Hashtable htText = new Hashtable();

        public ErrorProvider2(bool UseWarningIcon = false)
        {
            // Keeps the icon still so its tooltip text does not change.
            BlinkStyle = ErrorBlinkStyle.NeverBlink; // blinking makes tooltip text change
            IconAlignment = ErrorIconAlignment.MiddleLeft;

            if (UseWarningIcon)
            {
                ComponentResourceManager resources = new ComponentResourceManager(typeof(Quarelix.Core.UI.ErrorProvider2));
                this.Icon = (System.Drawing.Icon)resources.GetObject("WarningIcon");
            }
        }

        public void SetError(Control control, string text)
        {
            // Passes null alignment and wrapping on, so a two-argument call uses the provider's
            // IconAlignment and wraps to the current line width.
            SetError(control, text, null, true);
        }

        /// <summary>
        /// errors with the same text will be combined together even if they belong to different controls
        /// </summary>
        /// <param name="control"></param>
        /// <param name="text"></param>
        /// <param name="iconAlignment"></param>
        /// <param name="wrapText"></param>
        public void SetError(Control control, string text, ErrorIconAlignment? iconAlignment = null, bool wrapText = true)
        {
            if (iconAlignment == null)
                iconAlignment = this.IconAlignment;

            // Null or empty text skips wrapping and the map, and goes straight to the base call,
            // which clears that control's error.
            if (!string.IsNullOrEmpty(text))
            {
                string original = text;
                // MaxLineWidth overrides the static width; for example, null with the default
                // gives a width of 200.
                int lineWidth = MaxLineWidth ?? GlobalMaxLineWidth;
                if (wrapText)
                    text = ToolTips.DefaultFormatText(text, lineWidth);
                htText[text] = original;
            }

            base.SetError(control, text);
            SetIconAlignment(control, iconAlignment.Value);
        }

        /// <summary>
        /// non-distinct messages
        /// </summary>
        public List<Entry> Errors
        {
            get
            {
                List<Entry> list = new List<Entry>();
                foreach (var ctl in Controls)
                {
                    string text = GetError(ctl);
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Recovers the unwrapped text that SetError recorded for this wrapped
                        // text.
                        string text2 = (string)htText[text];
                        list.Add(new Entry(ctl, text2, text));
                    }
                }
                return list;
            }
        }

        // Unfortunately this seems to be the only way to resolve the type to object conversion problem
        public Control[] Controls { get { return GetControls(this); } }

        public static Control[] GetControls(ErrorProvider ep)
        {
            List<Control> list = new List<Control>();

            Type type = typeof(ErrorProvider);
            // Reads the private items field of ErrorProvider, whose keys are the controls the
            // provider has tracked, including ones whose error is now empty.
            System.Reflection.FieldInfo fi = type.GetField("items", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Hashtable items = (Hashtable)fi.GetValue(ep);
            foreach (DictionaryEntry de in items)
                list.Add((Control)de.Key);

            return list.ToArray();
        }

        public bool HasErrors
        {
            get
            {
                // Returns at the first control with a non-empty error.
                foreach (Control ctl in Controls)
                    if (!string.IsNullOrEmpty(GetError(ctl)))
                        return true;
                return false;
            }
        }

        public int Count
        {
            get
            {
                // Counts controls, not messages: two controls with the same error count twice.
                int count = 0;
                foreach (Control ctl in Controls)
                    if (!string.IsNullOrEmpty(GetError(ctl)))
                        count++;
                return count;
            }
        }

        public string GetDistinctMessages()
        {
            return GetMessages(Errors);
        }
      
        private static string GetMessages(List<Entry> list)
        {
            StringBuilder sb = new StringBuilder();
            Hashtable set = new Hashtable();

            foreach (var entry in list)
            {
                // Each line is kept only at its first occurrence across all entries, in entry
                // order. For example, entries that yield lines A,B and B,C produce A, B and C on
                // separate lines.
                foreach (string line in entry.OriginalText.SplitAndTrim('\n'))
                {
                    if (set[line] == null)
                    {
                        if (sb.Length > 0) sb.AppendLine();
                        sb.Append(line);
                        set[line] = line;
                    }
                }
            }
            return sb.ToString();
        }    
    }
}
