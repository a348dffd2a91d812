/*
 * Shows a list of checkable items in a separate drop menu, while the native combo list holds one
 * placeholder object whose text is a summary of the checked items. Derived classes supply the item
 * collection and the menu through GetItemCollection and GetDropMenu, and open the menu in
 * DoDropDown. A check change goes through OnCheckStateChanged, which raises CheckStateChanged and
 * then repaints the summary and the count tooltip unless SuspendRefresh is set. OnDropDown turns a
 * native open into a cancellable DropDownOpening followed by DoDropDown. The preferred width is
 * cached, and Clear, Add, AddRange and font, padding or margin changes mark the cache stale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;
using System.Security;
using System.Security.Permissions;
using System.Linq;

using Quarelix.Core.Utils;

namespace Quarelix.Core.UI
{
    public abstract class ComboCheckBoxBase<T> : ComboBox, IComboCheckBox, ISetToolTip
    {
        /// <summary>
        /// Indexer wrapper, so callers can write ItemChecked[i] = true or ItemChecked[item] =
        /// false; it reads and writes the item collection directly.
        /// </summary>
        public class PropertyItemChecked
        {
            private ComboCheckBoxBase<T> ccb;

            public PropertyItemChecked(ComboCheckBoxBase<T> ccb)
            {
                this.ccb = ccb;
            }

            public bool this[int index]
            {
                get
                {
                    return ccb.Items.GetIndexChecked(index);
                }
                set
                {
                    ccb.Items.SetIndexChecked(index, value);
                    // When the control has no handle yet or is hidden, the summary is not
                    // repainted here; OnVisibleChanged repaints it once the control becomes
                    // visible.
                    if (ccb.IsHandleCreated && ccb.Visible)
                        ccb.RefreshComboText();
                }
            }

            public bool this[T item]
            {
                get
                {
                    return ccb.Items.GetItemChecked(item);
                }
                set
                {
                    ccb.Items.SetItemChecked(item, value);
                    if (ccb.IsHandleCreated && ccb.Visible)
                        ccb.RefreshComboText();
                }
            }
        }

        /// <summary>
        /// Same wrapper as PropertyItemChecked, but for the three-valued CheckState instead of a
        /// bool.
        /// </summary>
        public class PropertyItemCheckState
        {
            private ComboCheckBoxBase<T> ccb;

            public PropertyItemCheckState(ComboCheckBoxBase<T> ccb)
            {
                this.ccb = ccb;
            }

            public CheckState this[int index]
            {
                get
                {
                    return ccb.Items.GetIndexCheckState(index);
                }
                set
                {
                    ccb.Items.SetIndexCheckState(index, value);
                    if (ccb.IsHandleCreated && ccb.Visible)
                        ccb.RefreshComboText();
                }
            }

            public CheckState this[T item]
            {
                get
                {
                    return ccb.Items.GetItemCheckState(item);
                }
                set
                {
                    ccb.Items.SetItemCheckState(item, value);
                    if (ccb.IsHandleCreated && ccb.Visible)
                        ccb.RefreshComboText();
                }
            }
        }
        
        public event ItemCheckEventHandler2<T> CheckStateChanging = null;
        public event ItemCheckEventHandler2<T> CheckStateChanged = null;
        public PropertyItemChecked ItemChecked;
        public PropertyItemCheckState ItemCheckState;

        private ToolTip tt = new ToolTip();
        private ToolTips tips = new ToolTips();
        /// <summary>
        /// The only object ever put into base.Items; its ToString returns Text, so the closed combo
        /// displays whatever summary was last stored here.
        /// </summary>
        private DummyObject dummy = new DummyObject();
        /// <summary>
        /// Starts true so the first GetPreferredSize call measures the items instead of returning
        /// the empty cached size.
        /// </summary>
        private bool recalcPreferredSize = true;
        private Size szPreferred = Size.Empty;

        protected IComboCheckBoxDropMenu DropMenu = null;
        protected IComboCheckBoxItemCollection<T> ItemCollection = null;
        /// <summary>
        /// OnDropDown opens the menu only while isClosed is true and clears it on opening, so
        /// whatever closes the menu must set it back or later opens are ignored; disableOpen blocks
        /// opening outright.
        /// </summary>
        protected bool disableOpen = false;
        protected bool isClosed = true;

        /// <summary>
        /// Both are called from the base constructor, before any items are added, so derived
        /// constructor bodies have not run yet when they execute.
        /// </summary>
        protected abstract IComboCheckBoxDropMenu GetDropMenu();
        protected abstract IComboCheckBoxItemCollection<T> GetItemCollection();

        /// <summary>
        /// Order matters: the indexer wrappers, the menu and the collection must exist before items
        /// are added, and the dummy must be selected so the summary has something to display.
        /// </summary>
        public ComboCheckBoxBase(IEnumerable<T> items, bool @checked = false, IEnumerable<ToggleAttribute> toggles = null)
        {
            SuspendLayout();

            ItemChecked = new PropertyItemChecked(this);
            ItemCheckState = new PropertyItemCheckState(this);

            DropMenu = GetDropMenu();
            ItemCollection = GetItemCollection();

            base.Items.Add(dummy); // need at least 1 item to trigger "ShowDropDown"
            SelectedIndex = 0;

            if (items != null)
            {
                // With a null items list the control starts empty, and OnDropDown then refuses to
                // open.
                ItemCollection.AddRange(items, @checked, toggles);
            }

            // Without toggles the default key-help tooltip and the checked-count tooltip are
            // enabled; with toggles the count tooltip is off and ToolTip is left unset.
            ShiftDeleteEnabled = true;
            if (toggles == null)
            {
                ToolTip = TIP_DEFAULT;
                ShowNumCheckedToolTip = true;
            }
            else
            {
                ShowNumCheckedToolTip = false;
            }

            // A height of 1 keeps the native list practically invisible, because DropMenu is the
            // real list; DropDownList makes the combo non-editable, so its text can only come from
            // the selected dummy.
            DropDownHeight = 1;
            DropDownStyle = ComboBoxStyle.DropDownList;
            MaxDropDownItems = 30;
            AutoRefreshComboText = true;
            AutoRefreshToolTipText = true;

            ResumeLayout(false);
        }

        protected virtual void OnCheckStateChanging(ItemCheckEventArgs2<T> e)
        {
            if (CheckStateChanging != null) CheckStateChanging(this, e);
        }

        /// <summary>
        /// Handlers run before the refresh; setting SuspendRefresh during a batch of changes avoids
        /// repainting once per item.
        /// </summary>
        protected virtual void OnCheckStateChanged(ItemCheckEventArgs2<T> e)
        {
            if (CheckStateChanged != null) CheckStateChanged(this, e);
            if (!SuspendRefresh)
            {
                if (AutoRefreshComboText) RefreshComboText();
                if (AutoRefreshToolTipText) RefreshToolTipText();
            }
        }

        protected bool SuspendRefresh
        {
            get;
            set;
        }

        public event CancelEventHandler DropDownOpening = null;
        public event CancelEventHandler DropDownClosing = null;

        protected virtual void OnDropDownOpening(CancelEventArgs e)
        {
            if (DropDownOpening != null)
                DropDownOpening(this, e);
        }

        protected virtual void OnDropDownClosing(CancelEventArgs e)
        {
            if (DropDownClosing != null)
                DropDownClosing(this, e);
        }

        protected virtual void RefreshToolTipText()
        {
            // The count is shown only while the menu is open, positioned relative to DropMenu at
            // the combo's width to the right and its height above; the 99999 ms duration keeps it
            // up until OnDropDownClosed hides it.
            if (DropMenu.Visible && ShowNumCheckedToolTip)
            {
                int n = CheckedItems.Count;
                try
                {
                    tt.Show(n + " checked", DropMenu, Width, -Height, 99999);
                }
                catch (InvalidCastException)
                {
                    // Mono's ToolTip cannot show over a drop-down, which is not in a form; the
                    // count is only a hint.
                }
            }
        }


        /// <summary>
        /// The dummy text is rewritten only when AutoRefreshComboText is set; otherwise the repaint
        /// keeps whatever SetText stored.
        /// </summary>
        public virtual void RefreshComboText()
        {
            IList<T> checkedItems = CheckedItems;

            if (AutoRefreshComboText) dummy.Text = GetDisplayedText(checkedItems);

            // this invokes contents of comboSelect getting repainted
            SelectedIndex = -1;
            // Deselecting, refreshing and reselecting forces the combo to read dummy.ToString()
            // again; reselecting alone would not repaint.
            RefreshItems();
            SelectedIndex = 0;
        }

        public virtual void RefreshDropDown()
        {
        }

        /// <summary>
        /// Example: with Red, Green and Blue checked, the result is "Red" followed by " ⁺" and the
        /// count 2 passed through StringEx.ToSuperscript; with nothing checked it is empty.
        /// </summary>
        public virtual string GetDisplayedText(IList<T> checkedItems)
        {
            if (checkedItems.Count == 0) return "";
            else if (checkedItems.Count == 1) return ToString(checkedItems[0]);
            else
            {
                return ToString(checkedItems[0]) + " ⁺" + StringEx.ToSuperscript(checkedItems.Count - 1);
            }
        }

        /// <summary>
        /// Without CallToString a null item becomes ""; when CallToString is set, null items are
        /// passed to it unchanged.
        /// </summary>
        public virtual string ToString(T item)
        {
            if (CallToString == null)
            {
                if (item == null) return "";
                return item.ToString();
            }
            return CallToString(item);
        }

        public virtual Func<T, string> CallToString
        {
            get;
            set;
        }

        /// <summary>
        /// Three-state order is Unchecked to Checked to Indeterminate to Unchecked; two-state maps
        /// Checked to Unchecked and both Unchecked and Indeterminate to Checked.
        /// </summary>
        public virtual CheckState NextStateFrom(CheckState state)
        {
            // next state loop
            if (ThreeState)
            {
                if (state == CheckState.Unchecked) return CheckState.Checked;
                else if (state == CheckState.Indeterminate) return CheckState.Unchecked;
                else return CheckState.Indeterminate;
            }
            else
            {
                return (state == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked);
            }
        }

        public virtual bool ThreeState
        {
            get;
            set;
        }

        public virtual bool ShiftDeleteEnabled
        {
            get;
            set;
        }

        public virtual bool AutoArrange
        {
            get;
            set;
        }

        /// <summary>
        /// The dummy is normally selected, so this returns null instead of exposing the
        /// placeholder.
        /// </summary>
        public new object SelectedItem
        {
            get
            {
                object o = base.SelectedItem;
                if (o == dummy)
                    o = null;
                return o;
            }
            set
            {
                base.SelectedItem = value;
            }
        }

        public virtual string ToolTip
        {
            get
            {
                return GetToolTip();
            }
            set
            {
                SetToolTip(value, true);
            }
        }
            
        public virtual string GetToolTip()
        {
            return tips.GetToolTip(this);
        }
        
        public virtual void SetToolTip(string text, bool wrap)
        {
            tips.SetToolTip(this, text, wrap);
        }

        /// <summary>
        /// Hides ComboBox.Items, which holds only the dummy; all real items live in ItemCollection.
        /// </summary>
        public new IComboCheckBoxItemCollection<T> Items
        {
            get
            {
                return ItemCollection;
            }
        }

        /// <summary>
        /// Builds a new list on each call, so changes to the result do not affect check states.
        /// </summary>
        public virtual IList<object> CheckedObjects
        {
            get
            {
                return CheckedItems.Cast<object>().ToList();
            }
        }

        public virtual IList<T> CheckedItems
        {
            get
            {
                return Items.CheckedItems;
            }
        }

        public virtual IList<T> UncheckedItems
        {
            get
            {
                return Items.UncheckedItems;
            }
        }

        public virtual IList<T> AllItems
        {
            get
            {
                return Items.AllItems;
            }
        }

        public virtual IList<int> CheckedIndices
        {
            get
            {
                return ItemCollection.CheckedIndices;
            }
            set
            {
                ItemCollection.CheckedIndices = value;
            }
        }

        /// <summary>
        /// Clear, Add and AddRange mark the preferred size stale; calling the same methods on Items
        /// directly does not.
        /// </summary>
        public virtual void Clear()
        {
            recalcPreferredSize = true;
            Items.Clear();
        }

        public virtual void Add(T item, bool @checked = false)
        {
            recalcPreferredSize = true;
            Items.Add(item, @checked);
        }

        public virtual void AddRange(IList<T> items, bool @checked = false, IEnumerable<ToggleAttribute> toggles = null)
        {
            recalcPreferredSize = true;
            Items.AddRange(items, @checked, toggles);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                tt = IDisposableEx.Dispose(tt);
                tips = IDisposableEx.Dispose(tips);
                DropMenu = IDisposableEx.Dispose(DropMenu);
            }
        }

        /// <summary>
        /// Never seen by callers: SelectedItem and Items both hide it.
        /// </summary>
        class DummyObject
        {
            public override string ToString()
            {
                return Text;
            }

            public string Text = "";
        }

        public override Color ForeColor
        {
            get
            {
                // Reads the menu's color, so the getter reports the value last pushed to DropMenu
                // by the setter.
                return DropMenu.ForeColor;
            }

            set
            {
                base.ForeColor = value;
                DropMenu.ForeColor = value;
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            recalcPreferredSize = true;

            base.OnFontChanged(e);

            // The new font is copied to DropMenu so the menu items and the combo text measure
            // alike.
            SuspendLayout();

            DropMenu.SuspendLayout();
            DropMenu.Font = Font;
            DropMenu.ResumeLayout(true);

            ResumeLayout(true);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Catches up on summary repaints skipped by the indexers while the control was hidden.
            if (Visible && DropDownStyle == ComboBoxStyle.DropDownList)
                RefreshComboText();
        }

        public virtual void SetText(string text)
        {
            // The text stays until a RefreshComboText call with AutoRefreshComboText enabled
            // overwrites it.
            dummy.Text = text;
            // Only the repaint of RefreshComboText, which would put the checked summary back.
            SelectedIndex = -1;
            RefreshItems();
            SelectedIndex = 0;
        }

        public virtual string GetText()
        {
            return dummy.Text;
        }

        protected override void OnDropDown(EventArgs e)
        {
            if (disableOpen) return;
            // With no items nothing opens and no events fire; a handler setting Cancel stops the
            // open before isClosed changes, so a later open can still happen.
            if (isClosed && Items.Count > 0)
            {
                CancelEventArgs e2 = new CancelEventArgs(false);
                OnDropDownOpening(e2);
                if (e2.Cancel) return;
                isClosed = false;
                DoDropDown();
                // Raising the base DropDown event after DoDropDown means DropDown handlers see the
                // menu already opened.
                base.OnDropDown(e);
            }
        }

        protected override void OnDropDownClosed(EventArgs e)
        {
            // The native list closes immediately because its height is 1; that close is ignored
            // while DropMenu is still shown, and only a close after the menu is gone raises
            // DropDownClosed and hides the count tooltip.
            if (DropMenu.Visible) return;
            base.OnDropDownClosed(e);
            tt.Hide(DropMenu);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                // The null arguments reach base.OnDropDown and therefore the DropDown handlers;
                // DropDownOpening still gets its own CancelEventArgs.
                OnDropDown(null);
            }
            base.OnKeyDown(e);
        }

        public abstract void DoDropDown();

        protected override void OnPaddingChanged(EventArgs e)
        {
            recalcPreferredSize = true;
            base.OnPaddingChanged(e);
        }

        protected override void OnMarginChanged(EventArgs e)
        {
            recalcPreferredSize = true;
            base.OnMarginChanged(e);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // A cached size is returned without looking at proposedSize, so a different proposed
            // size gives the same answer until the cache is marked stale.
            if (!recalcPreferredSize) return szPreferred;
            recalcPreferredSize = false;

            Size size = base.GetPreferredSize(proposedSize);
            if (Items.Count == 0)
            {
                // An empty control gets a fixed width of 20 with the base height.
                szPreferred = new Size(20, size.Height);
                return szPreferred;
            }

            Graphics g = this.CreateGraphics();
            try
            {
                Font font = Font;
                float maxWidth = 0;
                for (int i = 0; i < Items.Count; ++i)
                {
                    string s = ToString(Items[i]);
                    SizeF sizeString = g.MeasureString(s, font);
                    if (sizeString.Width > maxWidth)
                        maxWidth = sizeString.Width;
                }

                int wExtra = SystemInformation.VerticalScrollBarWidth + SystemInformation.MenuCheckSize.Width;
                
                // Example: widest item 83.6 px, scroll bar 17 and check mark 13 give 83 + 30 =
                // 113; the height stays the base value.
                size.Width = (int)maxWidth + wExtra;

                szPreferred = size;
                return size;
            }
            finally
            {
                if (g != null) g.Dispose();
            }
        }

        public const string TIP_NO_SHIFT = "Enter commits the changes.\nEscape undoes the changes.\nHome/End goes to first or last.";
        /// <summary>
        /// TIP_DEFAULT is TIP_NO_SHIFT with the Shift+Delete line in front; the constructor uses it
        /// when no toggles are given.
        /// </summary>
        public const string TIP_DEFAULT = "Shift+Delete toggles select all/none.\nEnter commits the changes.\nEscape undoes the changes.\nHome/End goes to first or last.";

        /// <summary>
        /// When AutoRefreshComboText is off, check changes leave the summary text as SetText last
        /// set it, though RefreshComboText still repaints.
        /// </summary>
        public virtual bool AutoRefreshComboText { get; set; }
        public virtual bool AutoRefreshToolTipText { get; set; }
        public virtual bool ShowNumCheckedToolTip { get; set; }
    }
}
