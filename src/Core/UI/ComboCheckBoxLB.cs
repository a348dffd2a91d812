/*
 * A drop-down list of checkable items for a combo-style control. The nested Dropdown is a
 * ToolStripDropDown that hosts a CheckedListBox, and it is returned both as the drop menu and as
 * the item collection, wrapping each T in a Dummy row. User toggles pass through
 * CustomCheckedListBox.OnItemCheck. It asks the combo for the next state and raises cancellable
 * changing and changed events. The list box's overrideState and fireEvent flags are shared
 * switches: code that sets check states itself turns them off around its changes and back on
 * afterwards. Showing the drop-down snapshots every state so Escape can restore them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Quarelix.Core.UI.Internal;

namespace Quarelix.Core.UI {
  public class ComboCheckBoxLB<T> : ComboCheckBoxBase<T> {
    /// <summary>
    /// Either GetDropMenu or GetItemCollection creates this lazily, and both return the same
    /// instance. DoDropDown uses it without a null check, so one of them must have run first.
    /// </summary>
    Dropdown dropdown;
    
    public ComboCheckBoxLB(IList<T> items, bool @checked = false) : base(items, @checked, null) { }

    protected override IComboCheckBoxDropMenu GetDropMenu() {
      if (dropdown == null)
        dropdown = new Dropdown(this);

      return dropdown;
    }

    protected override IComboCheckBoxItemCollection<T> GetItemCollection() {
      if (dropdown == null)
        dropdown = new Dropdown(this);

      return dropdown; 
    }

    /// <summary>
    /// The width is at least the combo's width, and the height is capped at MaxDropDownItems rows
    /// plus padding. For example, 8 items with an ItemHeight of 16 give a 128-pixel list. Math.Max
    /// keeps at least one row when MaxDropDownItems is zero or negative. The drop-down opens
    /// directly below the combo.
    /// </summary>
    public override void DoDropDown() {
      if (AutoArrange)
        dropdown.AutoArrange();

      dropdown.MinimumSize = new Size(this.Width, 0);

      int verticalChrome = dropdown.Padding.Top + dropdown.Padding.Bottom;
      int listHeight = Math.Max(1, MaxDropDownItems) * dropdown.cclb.ItemHeight;
      dropdown.MaximumSize = new Size(int.MaxValue, verticalChrome + listHeight);

      dropdown.cclb.MinimumSize = new Size(this.Width, 0);
      dropdown.cclb.MaximumSize = new Size(int.MaxValue, listHeight);

      dropdown.Show(this, 0, this.Height);

      // Posted through BeginInvoke so bringing it to the front and focusing run after Show has
      // finished its own activation.
      dropdown.BeginInvoke(new Action(() => {
        dropdown.BringToFront();
        dropdown.cclb.Focus();
      }));
    }

    public override void RefreshDropDown() {
      base.RefreshDropDown();
      // Guarded because the drop-down may never have been created or shown.
      if (dropdown != null && dropdown.IsHandleCreated && !dropdown.IsDisposed)
        dropdown.Refresh();
    }

    #region "class Dropdown"

    class Dropdown : ToolStripDropDown, IComboCheckBoxDropMenu, IComboCheckBoxItemCollection<T> {
      ComboCheckBoxLB<T> ccb = null;
      public CustomCheckedListBox cclb = null;
      /// <summary>
      /// Original insertion order, used by AutoArrange. It is built on the first AutoArrange, kept
      /// in step by Add and Remove, and reset to null by Clear.
      /// </summary>
      List<Dummy> origOrder = null;

      /// <summary>
      /// States captured when the drop-down becomes visible, restored by Escape.
      /// </summary>
      CheckState[] checkedStateArr;

      ToolStripControlHost controlHost;

      public Dropdown(ComboCheckBoxLB<T> ccb) {
        this.ccb = ccb;
        cclb = new CustomCheckedListBox(ccb);
        cclb.BorderStyle = BorderStyle.None;
        cclb.Dock = DockStyle.Fill;
        Padding padding = this.Padding;
        padding.Left += 5; // space for the checkbox
        padding.Bottom += 2; // give the last item some breathing room
        this.Padding = padding;

        controlHost = new ToolStripControlHost(cclb);
        controlHost.AutoSize = true;
        Items.Add(controlHost);
      }

      /// <summary>
      /// Copies each row's live state into its Dummy, then reorders the rows into Checked,
      /// Indeterminate, then Unchecked, keeping the original order inside each group. For example,
      /// A (unchecked), B (checked), C (indeterminate) becomes B, C, A. With fireEvent off, the
      /// SetItemCheckState calls skip OnItemCheck entirely, so moving rows neither raises events
      /// nor advances states.
      /// </summary>
      public void AutoArrange() {
        int i;
        if (origOrder == null) {
          origOrder = new List<Dummy>();
          for (i = 0; i < cclb.Items.Count; i++)
            origOrder.Add((Dummy)cclb.Items[i]);
        }
        for (i = 0; i < cclb.Items.Count; i++)
          ((Dummy)cclb.Items[i]).CheckState = cclb.GetItemCheckState(i);

        List<Dummy> dest = new List<Dummy>();
        dest.AddRange(origOrder.Where(d => d.CheckState == CheckState.Checked));
        dest.AddRange(origOrder.Where(d => d.CheckState == CheckState.Indeterminate));
        dest.AddRange(origOrder.Where(d => d.CheckState == CheckState.Unchecked));

        cclb.fireEvent = false;
        for (i = 0; i < dest.Count; i++) {
          cclb.Items[i] = dest[i];
          cclb.SetItemCheckState(i, dest[i].CheckState);
        }
        cclb.fireEvent = true;
      }

      public void Add(T item, bool @checked = false) {
        Add(item, @checked ? CheckState.Checked : CheckState.Unchecked);
      }

      public void Add(T item, CheckState state) {
        Dummy d = new Dummy(this, item);
        cclb.Items.Add(d, state);
        if (origOrder != null)
          origOrder.Add(d);
      }

      public void AddRange(IEnumerable<T> items, bool @checked, IEnumerable<ToggleAttribute> toggles) {
        AddRange(items, @checked ? CheckState.Checked : CheckState.Unchecked, toggles);
      }

      public void AddRange(IEnumerable<T> items, CheckState state, IEnumerable<ToggleAttribute> toggles) {
        foreach (T t in items)
          Add(t, state);
      }

      /// <summary>
      /// An item that is not found is ignored.
      /// </summary>
      public void Remove(T item) {
        int index = IndexOf(item);
        if (index < 0)
          return;
        Dummy d = (Dummy)cclb.Items[index];
        cclb.Items.RemoveAt(index);
        if (origOrder != null)
          origOrder.Remove(d);
      }

      public void RemoveAt(int index) {
        Dummy d = (Dummy)cclb.Items[index];
        cclb.Items.RemoveAt(index);
        if (origOrder != null)
          origOrder.Remove(d);
      }

      public void Clear() {
        cclb.Items.Clear();
        origOrder = null;
      }

      public IList<T> CheckedItems {
        get { return GetItems(CheckState.Checked); }
      }

      public IList<T> UncheckedItems {
        get { return GetItems(CheckState.Unchecked); }
      }

      public IList<T> AllItems {
        get { return cclb.Items.Cast<Dummy>().Select(d => d.item).ToList(); }
      }

      /// <summary>
      /// Walks the rows in displayed order, so after AutoArrange the result follows the arranged
      /// order.
      /// </summary>
      public IList<T> GetItems(CheckState state) {
        List<T> list = new List<T>();
        for (int i = 0; i < cclb.Items.Count; i++) {
          if (cclb.GetItemCheckState(i) == state) {
            Dummy d = (Dummy)cclb.Items[i];
            list.Add(d.item);
          }
        }
        return list;
      }

      public int Count {
        get { return cclb.Items.Count; }
      }

      public int CheckedItemCount {
        get { return GetItems(CheckState.Checked).Count; }
      }

      public bool GetIndexChecked(int index) {
        return GetIndexCheckState(index) == CheckState.Checked;
      }

      public bool GetItemChecked(T item) {
        return GetIndexCheckState(IndexOf(item)) == CheckState.Checked;
      }

      public CheckState GetItemCheckState(T item) {
        return GetIndexCheckState(IndexOf(item));
      }

      /// <summary>
      /// An out-of-range index yields Indeterminate. A missing item therefore reads as not checked
      /// in GetItemChecked and as Indeterminate in GetItemCheckState.
      /// </summary>
      public CheckState GetIndexCheckState(int index) {
        if (index < 0 || index >= cclb.Items.Count)
          return CheckState.Indeterminate;
        return cclb.GetItemCheckState(index);
      }

      public void SetIndexChecked(int index, bool @checked) {
        SetIndexCheckState(index, @checked ? CheckState.Checked : CheckState.Unchecked);
      }

      public void SetItemChecked(T item, bool @checked) {
        SetIndexCheckState(IndexOf(item), @checked ? CheckState.Checked : CheckState.Unchecked);
      }

      public void SetItemCheckState(T item, CheckState state) {
        SetIndexCheckState(IndexOf(item), state);
      }

      /// <summary>
      /// Turning overrideState off makes OnItemCheck keep the requested state instead of replacing
      /// it with NextStateFrom. The changing and changed events still fire, and a handler may still
      /// cancel the change. Out-of-range indices are ignored.
      /// </summary>
      public void SetIndexCheckState(int index, CheckState state) {
        if (index < 0 || index >= cclb.Items.Count)
          return;
        cclb.overrideState = false;
        cclb.SetItemCheckState(index, state);
        cclb.overrideState = true;
      }

      public IList<int> CheckedIndices {
        get {
          List<int> list = new List<int>();
          for (int i = 0; i < cclb.Items.Count; i++) {
            if (cclb.GetItemCheckState(i) == CheckState.Checked)
              list.Add(i);
          }
          return list;
        }
        // Listed indices become Checked and all others Unchecked. Only rows whose state actually
        // differs are touched, so events fire just for real changes. Listed indices outside the
        // list have no effect.
        set {
          Hashtable h = new Hashtable();
          foreach (int testIndex in value)
            h[testIndex] = testIndex;
          cclb.overrideState = false;
          int i;
          CheckState state;
          for (i = 0; i < cclb.Items.Count; i++) {
            state = cclb.GetItemCheckState(i);
            if (h.ContainsKey(i)) {
              if (state != CheckState.Checked)
                cclb.SetItemCheckState(i, CheckState.Checked);
            } else {
              if (state != CheckState.Unchecked)
                cclb.SetItemCheckState(i, CheckState.Unchecked);
            }
          }
          cclb.overrideState = true;
        }
      }

      public T this[int index] {
        get {
          Dummy d = (Dummy)cclb.Items[index];
          return d.item;
        }
        set {
          Dummy d = (Dummy)cclb.Items[index];
          d.item = value;
        }
      }

      /// <summary>
      /// Matching goes through Dummy.Equals against the wrapped item, so with duplicates the first
      /// row wins.
      /// </summary>
      private int IndexOf(T item) {
        for (int i = 0; i < cclb.Items.Count; i++) {
          Dummy d = (Dummy)cclb.Items[i];
          if (d.Equals(item))
            return i;
        }
        return -1;
      }

      protected override void OnClosing(ToolStripDropDownClosingEventArgs e) {
        base.OnClosing(e);
        ccb.OnDropDownClosing(e);
      }

      /// <summary>
      /// Wraps an item so that the list box shows the text given by the combo's ToString(item).
      /// CheckState is only filled in during AutoArrange.
      /// </summary>
      class Dummy {
        public Dropdown dd;
        public T item;
        public CheckState CheckState;

        public Dummy(Dropdown dd, T item) { this.dd = dd; this.item = item; }
        public override int GetHashCode() {
          return item == null ? 0 : item.GetHashCode();
        }
        /// <summary>
        /// Accepts either another Dummy or a bare item, which lets IndexOf compare rows with raw T
        /// values. A null item equals null.
        /// </summary>
        public override bool Equals(object obj) {
          object o = obj;
          if (obj is Dummy)
            o = ((Dummy)obj).item;
          if (item == null)
            return o == null || o.Equals(item);
          return item.Equals(o);
        }
        public override string ToString() {
          return dd.ccb.ToString(item);
        }
      }


      /// <summary>
      /// When the drop-down appears, states are snapshotted for Escape. When it hides, DroppedDown
      /// is set true with disableOpen raised around that call. Setting DroppedDown back to false
      /// and marking the combo closed is posted, so it runs only after the current hide has been
      /// processed.
      /// </summary>
      protected override void OnVisibleChanged(EventArgs e) {
        base.OnVisibleChanged(e);
        if (Visible) {
          checkedStateArr = new CheckState[ccb.Items.Count];
          for (int i = 0; i < checkedStateArr.Length; i++) {
            checkedStateArr[i] = ccb.Items.GetIndexCheckState(i);
          }
        } else {
          ccb.disableOpen = true;
          ccb.DroppedDown = true;
          ccb.disableOpen = false;
          this.BeginInvoke(new Action(() => { 
            ccb.DroppedDown = false;
            ccb.isClosed = true;
          }));
        }
      }

      /// <summary>
      /// Return hides the drop-down. Escape restores the snapshot but leaves the drop-down open.
      /// Shift+Delete unchecks everything if anything is checked and otherwise checks everything:
      /// for example, 2 of 5 checked gives all unchecked, and 0 checked gives all checked. Refresh
      /// is suspended during that loop and done once afterwards; the finally block restores it even
      /// if a handler throws. Delete unchecks the highlighted row. Every key still reaches the base
      /// handler.
      /// </summary>
      protected override bool ProcessCmdKey(ref Message m, Keys keyData) {
        if (keyData == Keys.Return) {
          Visible = false;
        }
        else if (keyData == Keys.Escape) {
          for (int i = 0; i < checkedStateArr.Length; i++)
            ccb.Items.SetIndexCheckState(i, checkedStateArr[i]);
        }
        else if (keyData == (Keys.Shift | Keys.Delete)) {
          // sets everything to all unchecked if anything is checked, otherwise all checked
          if (ccb.ShiftDeleteEnabled) {
            ccb.SuspendRefresh = true;
            try {
              CheckState s = ccb.Items.CheckedItemCount > 0 ? CheckState.Unchecked : CheckState.Checked;
              for (int i = 0; i < ccb.Items.Count; i++)
                ccb.Items.SetIndexCheckState(i, s);
            }
            finally {
              ccb.SuspendRefresh = false;
            }
            this.Refresh();
            ccb.RefreshComboText();
            ccb.RefreshToolTipText();
          }
        }
        else if (keyData == Keys.Delete) {
          if (cclb.SelectedIndex >= 0)
            ccb.Items.SetIndexChecked(cclb.SelectedIndex, false);
        }
        return base.ProcessCmdKey(ref m, keyData);
      }

      #region IComboCheckBoxDropMenu Members

      /// <summary>
      /// Explicit interface members that pass straight through to the control's own properties and
      /// methods.
      /// </summary>
      bool IComboCheckBoxDropMenu.Enabled {
        get { return this.Enabled; }
        set { this.Enabled = value; }
      }

      Color IComboCheckBoxDropMenu.ForeColor {
        get { return this.ForeColor; }
        set { this.ForeColor = value; }
      }

      bool IComboCheckBoxDropMenu.Visible {
        get { return this.Visible; }
        set { this.Visible = value; }
      }

      void IComboCheckBoxDropMenu.SuspendLayout() {
        this.SuspendLayout();
      }

      void IComboCheckBoxDropMenu.ResumeLayout(bool b) {
        this.ResumeLayout(b);
      }

      #endregion


      /// <summary>
      /// CheckOnClick is off and selection follows the mouse, so a row is highlighted on hover and
      /// toggled by the list box's own click or space handling.
      /// </summary>
      public class CustomCheckedListBox : CheckedListBox {
        int curSelIndex = -1;
        ComboCheckBoxLB<T> combo = null;
        public bool overrideState = true;
        public bool fireEvent = true;

        public CustomCheckedListBox(ComboCheckBoxLB<T> combo) {
          this.combo = combo;
          this.CheckOnClick = false;
          this.SelectionMode = SelectionMode.One;
          this.HorizontalScrollbar = true;
        }

        /// <summary>
        /// With fireEvent off, the method returns before the base call, so no ItemCheck event is
        /// raised. With overrideState on, the combo's state cycle decides the new value. The
        /// changed notification is posted when a handle exists, so handlers run after the list has
        /// applied the new state. Without a handle it is raised immediately.
        /// </summary>
        protected override void OnItemCheck(ItemCheckEventArgs ice) {
          if (!fireEvent)
            return;
          if (overrideState)
            ice.NewValue = combo.NextStateFrom(ice.CurrentValue);
          Dummy d = (Dummy)Items[ice.Index];
          ItemCheckEventArgs2<T> e = new ItemCheckEventArgs2<T>(ice.Index, ice.NewValue, ice.CurrentValue, d.item);
          combo.OnCheckStateChanging(e);
          // A cancelled change keeps the current state, which the list then applies.
          if (e.Cancel) {
            ice.NewValue = ice.CurrentValue;
            return;
          }
          base.OnItemCheck(ice);
          if (this.IsHandleCreated)
            this.BeginInvoke(new Action(() => { combo.OnCheckStateChanged(e); }));
          else
            combo.OnCheckStateChanged(e);
        }

        protected override void OnLostFocus(EventArgs e) {
          base.OnLostFocus(e);
          // Losing focus closes the whole drop-down, which also triggers the OnVisibleChanged
          // close handling.
          combo.dropdown.Hide();
        }

        protected override void OnMouseMove(MouseEventArgs e) {
          base.OnMouseMove(e);
          int index = this.IndexFromPoint(e.Location);
          // curSelIndex avoids reselecting the same row on every mouse move.
          if (index >= 0 && index != curSelIndex) {
            this.curSelIndex = index;
            this.SetSelected(index, true);
          }
        }

      }
    }
    #endregion

  }

  /// <summary>
  /// A non-generic version of the control over plain objects.
  /// </summary>
  public class ComboCheckBoxLB : ComboCheckBoxLB<object> {
    public ComboCheckBoxLB(IList<object> items, bool @checked = false) : base(items, @checked) { }
  }

}
