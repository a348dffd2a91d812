/*
 * Provides a generic combo box that stores each value of type T inside a DummyObject wrapper. The
 * displayed text comes from the owner's CallToString delegate, while the typed accessors unwrap
 * the values again. Adding, inserting and clearing go through helper methods that also mark the
 * cached preferred size as stale, and GetPreferredSize recomputes it from the wrapped texts only
 * when that flag is set. Constructors can fill the list from an array, from all values of an enum
 * type, or with a compiled display expression. A single click arriving within the system
 * double-click time of the last one is reported as a double-click.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq.Expressions;
using Quarelix.Core.Utils;
using System.Drawing;

namespace Quarelix.Core.UI
{
    public class ComboBoxT<T> : ComboBox, IControl2
    {
        public string PreferredTextTemplate
        {
            get
            {
                return preferredTextTemplate;
            }
            set
            {
                recalcPreferredSize = true;
                preferredTextTemplate = value;
            }
        }
        /// <summary>
        /// Every DummyObject calls this at display time, so replacing it changes the text of items
        /// already in the list. By default null shows as empty text.
        /// </summary>
        public Func<T, string> CallToString = (T t) => t == null ? String.Empty : t.ToString();
        /// <summary>
        /// Read only when the handle is created, so it must be set before then to take effect.
        /// </summary>
        public bool AutoSelectText = false; // default false
        private string preferredTextTemplate = null;
        /// <summary>
        /// Dirty flag for szPreferred. Item, font, margin and template changes set it, and
        /// GetPreferredSize clears it.
        /// </summary>
        private bool recalcPreferredSize = true;
        private Size szPreferred = Size.Empty;

        private DateTime lastClickTime = DateTime.UtcNow;

        public ComboBoxT()
        {
            IsEditField = true;
            MaxDropDownItems = 30;
        }

        public ComboBoxT(params T[] arr) : this()
        {
            foreach (T t in arr)
                Add(t);
        }

        /// <summary>
        /// For a nullable enum a default (null) entry comes first. For example, T = DayOfWeek?
        /// yields eight items with null at index 0, which SelectedIndex 0 then selects. A non-enum
        /// T leaves the list empty.
        /// </summary>
        public ComboBoxT(bool populateEnum) : this()
        {
            if (populateEnum)
            {
                Type t = typeof(T);
                bool nullable = false;
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    nullable = true;
                    t = t.GetGenericArguments()[0];
                }
                if (t.IsEnum)
                {
                    if (nullable)
                        Add(default(T));
                    Array arr = Enum.GetValues(t);
                    foreach (object o in arr)
                    {
                        Add((T)o);
                    }
                    SelectedIndex = 0;
                    DropDownStyle = ComboBoxStyle.DropDownList;
                    CallToString = (T tt) => tt == null ? String.Empty : tt.ToString().PrettyText();
                }
            }
        }

        public ComboBoxT(Expression<Func<T, string>> CallToString) : this()
        {
            this.CallToString = CallToString.Compile();
        }

        public ComboBoxT(Expression<Func<T, string>> CallToString, T[] arr) : this()
        {
            this.CallToString = CallToString.Compile();
            foreach (T t in arr)
                Add(t);
        }

        public bool IsEditField { get; set; }

        public T this[int i]
        {
            get
            {
                // Items hold wrappers, so the cast fails for anything added through the base Items
                // collection directly.
                DummyObject<T> d = (DummyObject<T>)Items[i];
                return d.t;
            }
        }

        public int Count
        {
            get
            {
                return Items.Count;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!AutoSelectText)
                ComboBoxAutoSelectEx.AutoSelectOff(this);
        }

        public void Add(T t)
        {
            recalcPreferredSize = true;
            DummyObject<T> d = new DummyObject<T>(t, this);
            Items.Add(d);
        }

        public bool AddDistinct(T t, bool caseSensitive)
        {
            int i = FindInternal(t, caseSensitive);
            if (i >= 0)
                return false;
            else
            {
                Add(t);
                return true;
            }
        }

        public int IndexOf(T t, bool caseSensitive)
        {
            return FindInternal(t, caseSensitive);
        }

        /// <summary>
        /// Unwraps each entry and compares it to t. Two strings match through String.Compare,
        /// ignoring case when caseSensitive is false, so "abc" finds "ABC". Other values match by
        /// reference or by t.Equals. Returns the first matching index, or -1 if none matches.
        /// </summary>
        private int FindInternal(T t, bool caseSensitive)
        {
            object obj = t;
            StringComparer comparer = caseSensitive ? StringComparer.CurrentCulture : StringComparer.OrdinalIgnoreCase;

            for (int i = 0; i < Items.Count; i++)
            {
                Object item = Items[i];

                object obj2 = null;
                if (item is DummyObject<T>)
                    obj2 = ((DummyObject<T>)item).t;
                else
                    obj2 = item;

                if (t is String && obj2 is String)
                {
                    String s1 = (String)obj;
                    String s2 = (String)obj2;
                    if (String.Compare(s1, s2, !caseSensitive) == 0)
                        return i;
                }
                else if (obj2 == obj || (t != null && t.Equals(obj2)))
                {
                    return i;
                }
            }

            return -1;
        }

        public void Insert(T t, int index)
        {
            recalcPreferredSize = true;
            DummyObject<T> d = new DummyObject<T>(t, this);
            Items.Insert(index, d);
        }

        public void Clear()
        {
            recalcPreferredSize = true;
            Items.Clear();
        }

        public void AddRange(IEnumerable<T> list, bool clear = false, bool addNull = false)
        {
            BeginUpdate();

            if (clear)
                Items.Clear();

            if (addNull)
            {
              // For strings an empty string is added instead of null, giving a blank first entry.
              if (typeof(T) == typeof(string))
                Add((T)(object)"");
              else
                Add(default(T));
            }

            foreach (T t in list)
                Add(t);

            EndUpdate();
        }

        public bool Contains(T t)
        {
            foreach (DummyObject<T> i in Items)
            {
                // DummyObject.Equals never matches a null value, so null is tested separately
                // against the wrapped value.
                if (i.Equals(t) || (t == null && i.t == null))
                    return true;
            }
            return false;
        }

        public List<T> AllItems
        {
            get
            {
                // Builds a new list on each read, so changing it does not change the control.
                List<T> list = new List<T>();
                foreach (DummyObject<T> i in Items)
                    list.Add(i.t);
                return list;
            }
        }

        public T SelectedItem
        {
            get
            {
                DummyObject<T> d = (DummyObject<T>)base.SelectedItem;
                // No selection yields default(T).
                if (d == null)
                    return default(T);
                else
                    return d.t;
            }
            set
            {
                base.SelectedItem = value;
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            // Width depends on font and margins, so both changes invalidate the cached size.
            recalcPreferredSize = true;
            base.OnFontChanged(e);
        }

        protected override void OnMarginChanged(EventArgs e)
        {
            recalcPreferredSize = true;
            base.OnMarginChanged(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            DateTime dtNow = DateTime.UtcNow;
            // A click within the system double-click time of the last recorded single click raises
            // MouseDoubleClick instead. lastClickTime is not updated then, so with a 500 ms limit,
            // clicks at 0, 300 and 450 ms give one click and two double-clicks.
            if ((dtNow - lastClickTime).TotalMilliseconds < SystemInformation.DoubleClickTime)
                base.OnMouseDoubleClick(e);
            else
            {
                lastClickTime = dtNow;
                base.OnMouseClick(e);
            }
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // The cached size is returned whatever proposedSize is, until a change sets the flag
            // again.
            if (!recalcPreferredSize)
                return szPreferred;

            recalcPreferredSize = false;

            Graphics g = this.CreateGraphics();

            try
            {
                Font font = this.Font;
                float fltMaxWidth = 0f;

                if (PreferredTextTemplate != null)
                {
                    fltMaxWidth = g.MeasureString(PreferredTextTemplate, font).Width;
                }
                else
                {
                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        // The wrapper's ToString goes through CallToString, so the measured text
                        // matches the displayed text.
                        string s = this.Items[i].ToString();
                        SizeF szText = g.MeasureString(s, font);
                        if (szText.Width > fltMaxWidth)
                            fltMaxWidth = szText.Width;
                    }
                }

                int arrowWidth = SystemInformation.VerticalScrollBarWidth;

                Padding marg = this.Margin;
                Size sz = base.GetPreferredSize(proposedSize);
                // Width is the widest text, truncated, plus the arrow width and the horizontal
                // margins. Height stays as the base computes it.
                sz.Width = (int)fltMaxWidth + arrowWidth + marg.Left + marg.Right;
                szPreferred = sz;
                return sz;
            }
            finally
            {
                if (g != null)
                    g.Dispose();
            }
        }

        public override string Text
        {
            get
            {
                return StringEx.Clean(base.Text, " ");
            }
            set
            {
                base.Text = value;
            }
        }
    }

    /// <summary>
    /// Pairs a value with its owning combo box so the list shows the owner's CallToString text for
    /// it.
    /// </summary>
    public class DummyObject<T>
    {
        public T t = default(T);

        private ComboBoxT<T> owner = null;

        public DummyObject(T t, ComboBoxT<T> owner)
        {
            this.t = t;
            this.owner = owner;
        }

        public override string ToString()
        {
            return owner.CallToString(t);
        }

        /// <summary>
        /// Accepts a raw T or another wrapper. Anything else, or a null value, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            T t2 = default(T);

            if (obj is T)
                t2 = (T)obj;
            else if (obj is DummyObject<T>)
                t2 = ((DummyObject<T>)obj).t;

            if (t2 == null)
                return false;
            else
                return t2.Equals(t);
        }

        public override int GetHashCode()
        {
            return t.GetHashCode();
        }
    }
}
