/*
 * Provides a multi-select combo box whose list is a drop-down menu of check items, some grouped
 * into radio sets with enable, disable, check and uncheck rules between them. The outer control
 * creates one drop-down object lazily and uses it both as the drop menu and as the item
 * collection, so every item query or change goes through that menu's Items. Each menu item carries
 * its value in Tag, and indexes count separators as well. Check changes from clicks, keys or
 * setters pass through one helper that raises the control's changing event, which may cancel, and
 * then its changed event. Opening takes a snapshot of check states that Escape restores, and
 * closing signals the control through DroppedDown, first at once and again on a later message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using Quarelix.Core.UI.Internal;

namespace Quarelix.Core.UI
{
	public partial class ComboCheckBoxMI<T> : ComboCheckBoxBase<T>
	{
		/// <summary>
		/// Formatter for item text; when null, AddInternal falls back to string concatenation of
		/// the item.
		/// </summary>
		Func<T, string> _callToString = null;

		// hack for tostirng read by file or stream
		bool _needsTextRefresh = false;

		/// <summary>
		/// Created on first use by GetDropMenu or GetItemCollection and then shared by both, so the
		/// two views always see the same items.
		/// </summary>
		DropDownMenuInternal dropdown;

		public ComboCheckBoxMI()
			: this(new List<T>(), false, null)
		{ }

		public ComboCheckBoxMI(IEnumerable<T> items, bool @checked = false, IEnumerable<ToggleAttribute> toggles = null) : base (items, @checked, toggles)
		{ }

		public ComboCheckBoxMI(Func<T, string> callToString)
			: this(new List<T>(), false, null)
		{ 
			CallToString = callToString;
		}

		// hack for tostirng read by file or stream
		public override Func<T, string> CallToString
		{
			get { return _callToString; }
			set
			{
				_callToString = value;
				_needsTextRefresh = true;
			}
		}

		protected override IComboCheckBoxDropMenu GetDropMenu()
		{
            if (dropdown == null) 
				dropdown = new DropDownMenuInternal(this);

            return dropdown;
		}

        protected override IComboCheckBoxItemCollection<T> GetItemCollection()
        {
            if (dropdown == null)
                dropdown = new DropDownMenuInternal(this);

            return dropdown;
        }

		/// <summary>
		/// DoDropDown reads dropdown without creating it, so GetDropMenu or GetItemCollection must
		/// have run first.
		/// </summary>
		public override void DoDropDown()
		{
			dropdown.MinimumSize = new Size(Width, 0); // test width

			int hScroll = 0;

			// Row height comes from the first item, or 12 when the list is empty.
			int hItem = 12;
			if (dropdown.Items.Count > 0)
				hItem = dropdown.Items[0].Height;

			int hTemp = ToolStripEx.TotalButtonsHeight(dropdown);
			
			// Height fits MaxDropDownItems rows, and at least one row, plus the button strip, e.g.
			// 8 rows of 22 px plus 30 px of buttons gives 8*22+30 = 206; Math.Max keeps a zero or
			// negative setting from producing a zero-height list.
			int hMaxReal = hScroll + Math.Max(1, MaxDropDownItems) * hItem;
			int h2_raw = hMaxReal;

			int h2 = h2_raw + hTemp;

			dropdown.MinimumSize = new Size(Width, 0); // test width
			dropdown.MaximumSize = new Size(Int32.MaxValue, h2);
			dropdown.Height = h2;

			dropdown.Show(this, 0, Height);

			// After the menu is shown and laid out, the button strip height is measured again and
			// the height is corrected if it changed.
			BeginInvoke(new Action(() =>
			{
				int hTemp2 = ToolStripEx.TotalButtonsHeight(dropdown);
				if (hTemp != hTemp2)
				{
					dropdown.MaximumSize = new Size(Int32.MaxValue, h2_raw + hTemp2);
					dropdown.Height = h2_raw + hTemp2;
				}

				// isOpened stays false while focus and selection move, so OnLostFocus does not
				// hide the menu during this step; setting it true afterwards lets a later focus
				// loss close it.
				dropdown.isOpened = false;
				dropdown.Focus();
				// Restores the item that was highlighted at the last paint, so reopening keeps the
				// keyboard position.
				ToolStripItem mi = dropdown.LastSelectedItem;
				if (mi != null)
					mi.Select();
				dropdown.BringToFront();
				dropdown.isOpened = true;
			}));
		}

		public override void RefreshDropDown()
		{
			base.RefreshDropDown();

			// Skips the refresh when the menu has no window handle yet or has been disposed.
			if (dropdown != null && dropdown.IsHandleCreated && !dropdown.IsDisposed)
				dropdown.Refresh();
		}

		public ToolStripDropDownMenu DropDownMenu
		{
			get { return dropdown; }
		}
		
		partial class DropDownMenuInternal : ToolStripDropDownMenu, IComboCheckBoxDropMenu, IComboCheckBoxItemCollection<T>
		{
			/// <summary>
			/// Check states captured each time the menu becomes visible; Escape writes them back by
			/// index.
			/// </summary>
			CheckState[] checkedStateArr;
			ComboCheckBoxMI<T> ccb = null;
			ToolStripItem lastSelectedItem = null;

			// help auto arrange aspect
			List<ToolStripMenuItem> origOrder = null;

			/// <summary>
			/// True when Enter or Escape started the close, so OnClosing lets it proceed even with
			/// the cursor over the menu.
			/// </summary>
			bool enterKey = false;
			public bool isOpened = false;

			/// <summary>
			/// Reentrancy guard: the toggle handler sets Checked on other items, which raises
			/// CheckedChanged again.
			/// </summary>
			bool isAdjusting = false;

			public DropDownMenuInternal(ComboCheckBoxMI<T> ccb)
			{
				this.ccb = ccb;
				ToolStripEx.BigButtons(this);
			}

			protected override void OnItemAdded(ToolStripItemEventArgs e)
			{
				base.OnItemAdded(e);

				// Separators between toggle groups are no menu items and keep no place in the order.
				if (origOrder != null && e.Item is ToolStripMenuItem)
					origOrder.Add((ToolStripMenuItem)e.Item);
			}

			protected override void OnItemRemoved(ToolStripItemEventArgs e)
			{
				base.OnItemRemoved(e);

				// A separator casts to null here, and removing null leaves the list unchanged.
				if (origOrder != null)
					origOrder.Remove(e.Item as ToolStripMenuItem);
			}

			protected override void OnOpening(CancelEventArgs e)
			{
				base.OnOpening(e);

				// hack for tostirng read by file or stream
				if (ccb._needsTextRefresh)
				{
					ccb._needsTextRefresh = false;
					foreach (ToolStripItem item in Items.OfType<ToolStripMenuItem>())
					{
						item.Text = ccb.ToString((T)item.Tag);
					}
				}

				// Sorts items into checked, then indeterminate, then unchecked, keeping the
				// insertion order inside each state; e.g. A(unchecked), B(checked),
				// C(indeterminate) becomes B, C, A.
				if (ccb.AutoArrange)
				{
					if (origOrder == null)
						origOrder = Items.OfType<ToolStripMenuItem>().ToList();

					List<ToolStripItem> ar = new List<ToolStripItem>();
					ar.AddRange(origOrder.Where(i => i.CheckState == CheckState.Checked).ToArray());
					ar.AddRange(origOrder.Where(i => i.CheckState == CheckState.Indeterminate).ToArray());
					ar.AddRange(origOrder.Where(i => i.CheckState == CheckState.Unchecked).ToArray());

					List<ToolStripMenuItem> temp = origOrder;
					// origOrder is set to null during the rebuild so the add and remove hooks do
					// not change it, and it is restored afterwards.
					origOrder = null;
					Items.Clear();
					Items.AddRange(ar.ToArray());
					origOrder = temp;
				}
			}

			protected override void OnLostFocus(EventArgs e)
			{
				base.OnLostFocus(e);

				if (isOpened)
					Hide();
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);

				// Remembers the highlighted item at each paint so DoDropDown can select it again
				// on the next open.
				ToolStripItem mi = SelectedItem;
				if (mi != null)
					lastSelectedItem = mi;
			}

			public ToolStripItem LastSelectedItem
			{
				get { return lastSelectedItem; }
			}

			ToolStripItem SelectedItem
			{
				get
				{
					foreach (ToolStripItem item in Items)
					{
						if (item.Selected)
							return item;
					}

					return null;
				}
			}

			public void Add(T item, bool @checked = false)
			{
				Add(item, @checked ? CheckState.Checked : CheckState.Unchecked);
			}

			public void Add(T item, CheckState state)
			{
				AddInternal(item, state, false, null); // radio = false, 
			}

			/// <summary>
			/// Builds one menu item: a radio item when radio is set, otherwise a check item, each
			/// holding the value in Tag. Only items that have a ToggleAttribute get the toggle
			/// handler.
			/// </summary>
			ToolStripMenuItem AddInternal(T item, CheckState state, bool radio, ToggleAttribute ta)
			{
				string text = null;
				if (ccb.CallToString != null)
					text = ccb.CallToString(item);
				else
					text = item + "";

				ToolStripMenuItem mi = null;

				if (radio)
					mi = new ToolStripRadioButtonMenuItem2(text, ta);
				else
					mi = new ToolStripMenuItem2(text, ta);

				if (ta != null)
					mi.CheckedChanged += ta_CheckedChanged;

				mi.Tag = item;
				mi.CheckState = state;

				Items.Add(mi);

				return mi;
			}

			/// <summary>
			/// Runs only when an item becomes checked. For each menu item it reads the Tag as an
			/// enum converted to ulong, and the test (mask | item) == mask holds when all bits of
			/// item are in mask; e.g. disables 0110 matches item 0010 but not 0001. Enables is
			/// applied after disables and unchecks after checks, so when an item matches both masks
			/// the later one wins. An item with value 0 matches every mask.
			/// </summary>
			void ta_CheckedChanged(object sender, EventArgs evt)
			{
				if (isAdjusting)
					return;

				isAdjusting = true;

				ToggleAttribute ta = null;
				if (sender is ToolStripMenuItem2)
					ta = ((ToolStripMenuItem2)sender).ta;
				else
					ta = ((ToolStripRadioButtonMenuItem2)sender).ta;

				ToolStripMenuItem choice = (ToolStripMenuItem)sender;
				bool newChecked = choice.Checked;

				if (newChecked) 
				{
					ulong disables = ta.Disables;
					ulong enables = ta.Enables;
					ulong checks = ta.Checks;
					ulong unchecks = ta.Unchecks;

					for (int i = 0; i < Items.Count; i++) 
					{
						ToolStripItem tsi = Items[i];

						if (!(tsi is ToolStripMenuItem))
						{
							continue;
						}

						Enum itemEnum = (Enum)tsi.Tag;
						ulong item = (ulong)Convert.ChangeType(itemEnum, typeof(ulong));

						if ( (disables | item) == disables )
							tsi.Enabled = false;

						if ((enables | item) == enables)
							tsi.Enabled = true;

						if (tsi is ToolStripMenuItem)
						{
							ToolStripMenuItem mi0 = (ToolStripMenuItem)tsi;

							if ((checks | item) == checks)
								mi0.Checked = true;

							if ((unchecks | item) == unchecks)
								mi0.Checked = false;
						}
					}
				}
				
				isAdjusting = false;
			}

			public void AddRange(IEnumerable<T> items, bool @checked, IEnumerable<ToggleAttribute> toggles)
			{
				CheckState state = @checked ? CheckState.Checked : CheckState.Unchecked;
				AddRange(items, state, toggles);
			}
			
			/// <summary>
			/// With toggles, items are grouped by GroupId, where a null attribute counts as group
			/// 0. Groups are added in ascending id order with a separator between them, and a group
			/// with more than one item becomes radio items. For example, ids [2, 0, 2] give item 1,
			/// then a separator, then items 0 and 2 as radio items. The two sequences must be the
			/// same length or the method throws.
			/// </summary>
			public void AddRange(IEnumerable<T> items, CheckState state, IEnumerable<ToggleAttribute> toggles)
			{
				SuspendLayout();

				if (toggles == null)
				{
					foreach (T item in items)
					{
						Add(item, state);
					}
				}
				else
				{
					T[] ary = items.ToArray();
					ToggleAttribute[] ary2 = toggles.ToArray();

					if (ary.Length != ary2.Length)
						throw new ArgumentException("items and toggles must have the same length.");
					
					Dictionary<int, List<ItemToggles<T>>> dict = new Dictionary<int, List<ItemToggles<T>>>();
					for (int i = 0; i < ary2.Length; i++)
					{
						T item = ary[i];
						int groupId = 0;
						ToggleAttribute ta = ary2[i];
						if (ta != null)
						{
							groupId = ta.GroupId;
						}

						List<ItemToggles<T>> alist = null;
						if (!dict.TryGetValue(groupId, out alist))
						{
							alist = new List<ItemToggles<T>>();
							dict[groupId] = alist;
						}

						alist.Add(new ItemToggles<T>(item, ta));
					}					
					
					int[] ary3 = dict.Keys.OrderBy(i => i).ToArray();
					for (int i = 0; i < ary3.Length; i++)
					{
						if (i > 0) Items.Add(new ToolStripSeparator());

						int groupId = ary3[i];
						List<ItemToggles<T>> items2 = dict[groupId];
						foreach (ItemToggles<T> item in items2)
						{
							var mi = AddInternal(item.item, state, items2.Count > 1, item.toggles);

							// An item without a ToggleAttribute has no tooltip.
							if (item.toggles != null)
								mi.ToolTipText = ToolTips.DefaultFormatText(item.toggles.ToolTip, ToolTips.GlobalMaxLineWidth);
						}
					}
				}				

				ResumeLayout(false);
			}
			
			/// <summary>
			/// Does nothing when the item is not found.
			/// </summary>
			public void Remove(T item)
			{
				int index = IndexOf(item);
				if (index < 0)
					return;

				RemoveAt(index);
			}

			public void RemoveAt(int index)
			{
				Items.RemoveAt(index);
			}

			/// <summary>
			/// Dropping origOrder makes the next AutoArrange open rebuild it from the items present
			/// then.
			/// </summary>
			public void Clear()
			{
				origOrder = null;

				// The items are copied out before Clear so each can be disposed once it is off the
				// menu.
				ToolStripItem[] ary = Items.Cast<ToolStripItem>().ToArray();
				Items.Clear();
				foreach (ToolStripItem mi in ary) 
					mi.Dispose(); // should be fine to dispose inheriting ToolStripItem.Owner is notified and sets Owner to none
			}

			public IList<T> CheckedItems 
			{ 
				get { return GetItems(CheckState.Checked); }
			}

			public IList<T> UncheckedItems
			{
				get { return GetItems(CheckState.Unchecked); }
			}

			public IList<T> AllItems
			{
				get { return Items.OfType<ToolStripMenuItem>().Select(mi => mi.Tag).Cast<T>().ToList(); }
			}

			public IList<T> GetItems(CheckState state) 
			{
				List<T> items = new List<T>();

				for (int i = 0; i < Items.Count; i++)
				{
					ToolStripItem tsi = Items[i];
					if (tsi is ToolStripMenuItem)
					{
						ToolStripMenuItem mi = (ToolStripMenuItem)tsi;
						if (mi.CheckState == state)
							items.Add((T)tsi.Tag);
					}
				}

				return items;
			}

			/// <summary>
			/// Counts separators as well, which matches the index space used by the index methods.
			/// </summary>
			public int Count
			{
				get { return Items.Count; }
			}

			public int CheckedItemCount
			{
				get { return CheckedItems.Count; }
			}

			/// <summary>
			/// A separator index reads as unchecked.
			/// </summary>
			public bool GetIndexChecked(int index)
			{
				ToolStripItem tsi = Items[index];
				if (tsi is ToolStripMenuItem)
					return ((ToolStripMenuItem)tsi).CheckState == CheckState.Checked;

				return false;
			}

			public CheckState GetIndexCheckState(int index)
			{
				ToolStripItem tsi = Items[index];
				if (tsi is ToolStripMenuItem)
					return ((ToolStripMenuItem)tsi).CheckState;

				return CheckState.Unchecked;
			}

			public void SetIndexChecked(int index, bool @checked)
			{
				SetIndexCheckState(index, @checked ? CheckState.Checked : CheckState.Unchecked);
			}

			/// <summary>
			/// Out-of-range indexes are ignored, which also covers -1 from IndexOf for unknown
			/// items. The event fires only when the state actually changes.
			/// </summary>
			public void SetIndexCheckState(int index, CheckState state)
			{
				if (index < 0 || index >= Items.Count)
					return;

				ToolStripItem tsi = Items[index];
				if (tsi is ToolStripMenuItem)
				{
					ToolStripMenuItem mi = (ToolStripMenuItem)tsi;

					if (mi.CheckState != state)
					{
						CheckState oldState = mi.CheckState;
						mi.CheckState = state;
						FireCheckStateChangedEvent(oldState, mi);
					}
				}
			}

			public bool GetItemChecked(T item)
			{
				int index = IndexOf(item);
				if (index < 0)
					return false;
				else
					return GetIndexChecked(index);
			}

			public CheckState GetItemCheckState(T item)
			{
				int index = IndexOf(item);
				if (index < 0)
					return CheckState.Unchecked;
				else
					return GetIndexCheckState(index);
			}

			public void SetItemChecked(T item, bool @checked)
			{
				SetIndexChecked(IndexOf(item), @checked);
			}

			public void SetItemCheckState(T item, CheckState state)
			{
				SetIndexCheckState(IndexOf(item), state);
			}

			public IList<int> CheckedIndices
			{
				get
				{
					List<int> ary = new List<int>();
					
					for (int i = 0; i < Items.Count; i++)
					{
						ToolStripItem tsi = Items[i];
						if (tsi is ToolStripMenuItem)
						{
							ToolStripMenuItem mi = (ToolStripMenuItem)tsi;
							if (mi.CheckState == CheckState.Checked)
								ary.Add(i);
						}
					}

					return ary;
				}
				// Indices in the value become checked and all other menu items become unchecked;
				// duplicates collapse in the table, and only items whose state changes fire an
				// event.
				set
				{
					Hashtable table = new Hashtable();
					foreach (int i in value) 
						table[i] = i;

					for (int i = 0; i < Items.Count; i++)
					{
						ToolStripItem tsi = Items[i];
						if (tsi is ToolStripMenuItem)
						{
							ToolStripMenuItem mi = (ToolStripMenuItem)tsi;
							CheckState oldState = mi.CheckState;
							if (table.ContainsKey(i))
							{
								if (oldState != CheckState.Checked)
								{
									mi.CheckState = CheckState.Checked;
									FireCheckStateChangedEvent(oldState, mi);
								}
							}
							else
							{
								if (oldState != CheckState.Unchecked)
								{
									mi.CheckState = CheckState.Unchecked;
									FireCheckStateChangedEvent(oldState, mi);
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Index of the first menu item whose Tag equals the item; null matches null. -1 when none.
			/// </summary>
			int IndexOf(T item)
			{
				for (int i = 0; i < Items.Count; i++)
				{
					if (Equals(Items[i].Tag, item))
						return i;
				}
				return -1;
			}

			/// <summary>
			/// The setter replaces Tag only; the shown text is not rebuilt from the new value.
			/// </summary>
			public T this[int index]
			{
				get { return (T)Items[index].Tag; }
				set { Items[index].Tag = value; }
			}

			/// <summary>
			/// Radio items advance through their own NextState; check items use the control's
			/// NextStateFrom cycle. The owner is repainted before the event so handlers see the new
			/// look.
			/// </summary>
			void NextState(ToolStripMenuItem mi)
			{
				CheckState oldState = mi.CheckState;
				
				if (mi is ToolStripRadioButtonMenuItem)
				{
					ToolStripRadioButtonMenuItem mi2 = (ToolStripRadioButtonMenuItem)mi;
					mi2.CheckState = mi2.NextState(mi2.CheckState);
				}
				else
				{
					mi.CheckState = ccb.NextStateFrom(mi.CheckState);
				}

				mi.Owner.Refresh();
				
				FireCheckStateChangedEvent(oldState, mi);
			}

			/// <summary>
			/// Clearing enterKey marks a mouse click, so OnClosing keeps the menu open while the
			/// cursor is inside it.
			/// </summary>
			protected override void OnItemClicked(ToolStripItemClickedEventArgs e)
			{
				base.OnItemClicked(e);

				if (e.ClickedItem is ToolStripMenuItem)
				{
					enterKey = false;
					NextState((ToolStripMenuItem)e.ClickedItem);
				}
			}

			/// <summary>
			/// The index is the item's position in its owner and falls back to 0 when it is not
			/// found. If a changing handler cancels, the old state is put back and no changed event
			/// is raised.
			/// </summary>
			protected void FireCheckStateChangedEvent(CheckState oldState, ToolStripMenuItem mi)
			{
				int index = 0;
				for (int i = 0; i < mi.Owner.Items.Count; i++)
				{
					if (mi.Owner.Items[i] == mi)
					{
						index = i;
						break;
					}
				}

				ItemCheckEventArgs2<T> evt = new ItemCheckEventArgs2<T>(index, mi.CheckState, oldState, (T)mi.Tag);
				ccb.OnCheckStateChanging(evt);
				if (evt.Cancel)
				{
					mi.CheckState = oldState;
				}
				else
					ccb.OnCheckStateChanged(evt);
			}

			protected override void OnClosing(ToolStripDropDownClosingEventArgs e)
			{
				base.OnClosing(e);
	
				CancelEventArgs evt = new CancelEventArgs(false);
				ccb.OnDropDownClosing(evt);
				if (evt.Cancel)
				{
					e.Cancel = true;
				}
				else
				{
					// A close with the cursor over the menu, not started by Enter or Escape, is
					// cancelled so clicking items does not close the list.
					bool cursorInsideControl = Bounds.Contains(Cursor.Position);
		
					if (!enterKey && cursorInsideControl)
						e.Cancel = true;
			
					enterKey = false;
				}		
			}

			protected override void OnVisibleChanged(EventArgs e)
			{
				base.OnVisibleChanged(e);

				if (this.Visible)
				{
					// Snapshot of states for Escape, read through the control's item collection,
					// which is this same menu.
					checkedStateArr = new CheckState[Items.Count];
					for (int i = 0; i < Items.Count; i++)
					{
						checkedStateArr[i] = ccb.Items.GetIndexCheckState(i);
					}
				}
				else
				{
					isOpened = false;
					ccb.disableOpen = true;
					ccb.DroppedDown = true; // need to disable fasle VisibleChanged events due to clip region bugs in weird color chooser case.
					ccb.disableOpen = false;

					BeginInvoke(new Action(() => // invoke to prevent reentrancy of the OnVisiableChanged() method
					{ 
						ccb.DroppedDown = false;
						ccb.isClosed = true;
					}));
				}
			}

			protected override bool ProcessCmdKey(ref Message m, Keys keyData)
			{ 
				// Every key first clears enterKey; only Enter and Escape set it again.
				enterKey = false;

				if (keyData == Keys.Enter)
				{
					enterKey = true;
					base.Visible = false;
				}
				else if (keyData == Keys.Escape)
				{
					enterKey = true;

					// Escape restores each state from the opening snapshot; each restore passes
					// through the changing and changed events.
					for (int i = 0; i < checkedStateArr.Length; i++)
						ccb.Items.SetIndexCheckState(i, checkedStateArr[i]);
				}
				else if (keyData == Keys.Space)
				{
					for (int i = 0; i < Items.Count; i++)
					{
						ToolStripItem mi = Items[i];
						if (mi.Selected)
						{
							NextState((ToolStripMenuItem)mi);
							// Returning true consumes Space, so the base class does not also act
							// on it.
							return true;
						}
					}
				}
				else if (keyData == (Keys.Shift | Keys.Delete) || keyData == (Keys.Control | Keys.A))
				{
					if (ccb.ShiftDeleteEnabled)
					{
						// Refresh stays suspended during the bulk change and is reset in finally,
						// then the text and tooltip are refreshed once.
						ccb.SuspendRefresh = true;
						try
						{
							// Toggles all: if any item is checked, every item is unchecked;
							// otherwise every item is checked, e.g. 2 of 5 checked gives all
							// unchecked, 0 checked gives all checked.
							bool allChecked = CheckedItemCount > 0 ? false : true;

							for (int i = 0; i < Items.Count; i++)
								SetIndexChecked(i, allChecked);
						}
						finally
						{
							ccb.SuspendRefresh = false;
						}

						Refresh();
						ccb.RefreshComboText();
						ccb.RefreshToolTipText();
					}
				}
				else if (keyData == Keys.Delete)
				{
					// Delete unchecks only the highlighted item.
					for (int i = 0; i < Items.Count; i++)
					{
						ToolStripItem mi = Items[i];
						if (mi.Selected)
						{
							SetIndexChecked(i, false);
							Refresh();
							break;
						}
					}
				}

				return base.ProcessCmdKey(ref m, keyData);
			}

			class ToolStripMenuItem2 : ToolStripMenuItem
			{
				public ToggleAttribute ta;

				public ToolStripMenuItem2(string text, ToggleAttribute ta) : base(text) 
				{
					this.ta = ta;
				}

				/// <summary>
				/// Caches the preferred size; the width is set to the owner width minus 2 so every
				/// row spans the menu. The cache is rebuilt after an owner resize or a font or text
				/// change.
				/// </summary>
				bool recalcPreferredSize = true;
				Size szPreferred = Size.Empty;
				ToolStrip owner = null;

				protected override void OnOwnerChanged(EventArgs e)
				{
					base.OnOwnerChanged(e);

					// Moves the resize subscription from the old owner to the new one.
					if (owner != null)
						owner.SizeChanged -= owner_SizeChanged;

					owner = Owner;

					if (owner != null)
						owner.SizeChanged += owner_SizeChanged;
				}

				void owner_SizeChanged(object sender, EventArgs e)
				{
					recalcPreferredSize = true;
				}

				public override Size GetPreferredSize(Size constrainingSize)
				{
					if (!recalcPreferredSize)
						return szPreferred;

					recalcPreferredSize = false;
					
					Size sz = base.GetPreferredSize(constrainingSize);
					sz.Width = Owner.Width - 2;

					szPreferred = sz;

					return sz;
				}

				protected override void OnFontChanged(EventArgs e)
				{
					recalcPreferredSize = true;
					base.OnFontChanged(e);
				}

				protected override void OnTextChanged(EventArgs e)
				{
					recalcPreferredSize = true;
					base.OnTextChanged(e);
				}
			}

			class ToolStripRadioButtonMenuItem2 : ToolStripRadioButtonMenuItem
			{
				public ToggleAttribute ta;

				public ToolStripRadioButtonMenuItem2(string text, ToggleAttribute ta)
					: base(text)
				{
					this.ta = ta;
					// Reads AllowUncheck from the attribute, so this item needs a non-null
					// ToggleAttribute.
					AllowUncheck = ta.AllowUncheck;
					// Automatic toggling is off; clicks change state through NextState in
					// OnItemClicked instead.
					CheckOnClick = false;
				}

				/// <summary>
				/// Same cache as the check item, but here it is rebuilt only after a font or text
				/// change.
				/// </summary>
				bool recalcPreferredSize = true;
				Size szPreferred = Size.Empty; 

				public override Size GetPreferredSize(Size constrainingSize)
				{
					if (!recalcPreferredSize)
						return szPreferred;

					recalcPreferredSize = false;

					Size sz = base.GetPreferredSize(constrainingSize);
					sz.Width = Owner.Width - 2;

					szPreferred = sz;

					return sz;
				}

				protected override void OnFontChanged(EventArgs e)
				{
					recalcPreferredSize = true;
					base.OnFontChanged(e);
				}

				protected override void OnTextChanged(EventArgs e)
				{
					recalcPreferredSize = true;
					base.OnTextChanged(e);
				}
			}
		}

		/// <summary>
		/// Pairs an item with its toggle attribute while AddRange groups items by GroupId.
		/// </summary>
		class ItemToggles<U>
		{
			public U item;
			public ToggleAttribute toggles;

			public ItemToggles(U item, ToggleAttribute toggles)
			{
				this.item = item;
				this.toggles = toggles;
			}
		}
	}

  /// <summary>
  /// Non-generic form that holds plain objects.
  /// </summary>
  public class ComboCheckBoxMI : ComboCheckBoxMI<object> {
    public ComboCheckBoxMI(IEnumerable<object> items, bool @checked = false, IEnumerable<ToggleAttribute> toggles=null)
      : base(items, @checked, toggles) { }
  }

  /// <summary>
  /// Takes items without toggle attributes, so no groups, separators or radio items are created.
  /// </summary>
  public class ComboCheckBox : ComboCheckBoxMI {
    public ComboCheckBox(IList<object> items, bool @checked = false) : base(items, @checked, null) { }
  }
}
