/*
 * Panel classes that add controls in bulk, lay themselves out again when resized, and delegate
 * arrangement to a pluggable layout object. Panel2 fills null entries with a zero-size placeholder
 * when adding controls, and redoes layout on resize, size change and right-to-left change. It also
 * swaps children, clears and disposes them, and lists leaf descendants. LayoutPanel<T> takes its
 * layout and preferred size from a T that is both a LayoutEngine and an ILayoutManager, setting
 * that object's Host to itself. Pane builds a single-row or single-column RCLayout from a
 * direction and an optional fill index, then adds the given controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using Quarelix.Core.DB;
using Quarelix.Core.Utils;
using System.Windows.Forms.Layout;

namespace Quarelix.Core.UI {

    public class Panel2 : System.Windows.Forms.Panel, IHasProduct, IHelpURL {

        public const bool rcLayout2 = false;

        /// <summary>
        /// When set, this size is returned whatever size is proposed, and LayoutPanel also checks
        /// it before consulting its layout.
        /// </summary>
        public Size? OverridePreferredSize = null;

        /// <summary>
        /// When true, WndProc answers the hit-test with -1 (HTTRANSPARENT), so the mouse is
        /// reported as over whatever lies beneath this panel.
        /// </summary>
        public bool NoMouseEvents = false;

        public Panel2()
            : base() {
        }

        private Product? productValue;
        public Product? ProductValue {
            get { return productValue; }
            set { productValue = value; }
        }

        /// <summary>
        /// A null entry becomes an invisible DControl, so every later control keeps the index it
        /// would have had. ResumeLayout(false) defers layout to a later pass.
        /// </summary>
        public void AddRange(IEnumerable<Control> controls) {
            SuspendLayout();
            foreach (var c in controls) {
                Controls.Add(c != null ? c : new DControl());
            }
            ResumeLayout(false);
        }

        public void add(params Control[] c) {
            SuspendLayout();
            for (int i = 0; i < c.Length; i++) {
                Controls.Add(c[i] != null ? c[i] : new DControl());
            }
            ResumeLayout(false);
        }

        // add them like this for UI layout when variable number of items
        public void AddDownThenAcross(IList<Control> controls, int tupleSize, int numCols) {
            // Rows are the tuple count divided by numCols, rounded up, and each row holds numCols
            // tuples of tupleSize slots: 7 controls in pairs over 2 columns are 4 tuples, which
            // give 2 rows and an 8-slot array.
            int numControls = controls.Count;
            // This is a ceiling division. A tupleSize or numCols of zero throws
            // DivideByZeroException, and an empty list yields an empty array.
            int numTuples = (numControls + tupleSize - 1) / tupleSize;
            int maxRows = numTuples / numCols;
            if (numTuples % numCols != 0) ++maxRows;

            // Slots after the last control stay null, and add turns them into placeholders.
            Control[] arr = new Control[maxRows * numCols * tupleSize];
            int cindex = 0;
            bool done = false;
            // Tuples fill down each column before moving across. With 7 controls, pairs and 2
            // columns, controls 0-3 go to slots 0,1,4,5, and controls 4-6 go to slots 2,3,6,
            // leaving slot 7 empty.
            for (int col = 0; col < numCols && !done; ++col) {
                for (int row = 0; row < maxRows && !done; ++row) {
                    // Slot index is row*numCols*tupleSize + col*tupleSize + i.
                    int yOfs = row * numCols * tupleSize;
                    int xOfs = tupleSize * col;
                    for (int i = 0; i < tupleSize; ++i) { // each column groups "tupleSize" items together
                        Control c = controls[cindex++];
                        arr[yOfs + xOfs + i] = c;
                        if (cindex == numControls) {
                            done = true;
                            break;
                        }
                    }
                }
            }
            add(arr);
        }

        protected override void WndProc(ref Message m) {
            if (NoMouseEvents && (m.Msg == 0x84 /* WM_NCHITTEST */)) {
                m.Result = (IntPtr)(-1);
            } else {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Calls the virtual PerformLayout, so a subclass's layout logic runs on every resize.
        /// </summary>
        protected override void OnResize(EventArgs eventargs) {
            PerformLayout();
        }

        protected override void OnSizeChanged(EventArgs e) {
            PerformLayout();
        }

        /// <summary>
        /// Hides Control.PerformLayout and is virtual, so calls made through a Panel2 reference
        /// reach overrides such as LayoutPanel's. After the standard pass, the engine is asked to
        /// lay out again directly.
        /// </summary>
        public virtual new void PerformLayout() {
            base.PerformLayout();
            this.LayoutEngine.Layout(this, null);
        }

        /// <summary>
        /// With layoutChildren true, it walks the whole subtree and lays out each Panel2 before its
        /// children.
        /// </summary>
        public virtual void PerformLayout(bool layoutChildren) {
            if (!layoutChildren) {
                PerformLayout();
                return;
            }
            LayoutPrivate(this);
        }

        private static void LayoutPrivate(Control c) {
            if (c is Panel2)
                ((Panel2)c).PerformLayout();
            foreach (Control child in c.Controls)
                LayoutPrivate(child);
        }

        protected override void OnRightToLeftChanged(EventArgs e) {
            PerformLayout();
        }

        public override Size GetPreferredSize(Size proposedSize) {
            if (OverridePreferredSize.HasValue)
                return OverridePreferredSize.Value;
            return base.GetPreferredSize(proposedSize);
        }

        /// <summary>
        /// c2 takes c1's position in the child order. c1 is removed but not disposed, and the
        /// method throws if c1 is not a direct child.
        /// </summary>
        public void swap(Control c1, Control c2) {
            if (!Controls.Contains(c1))
                throw new Exception("c1 is not a child of this control");
            SuspendLayout();
            int index = Controls.IndexOf(c1);
            Controls.RemoveAt(index);
            Controls.Add(c2);
            Controls.SetChildIndex(c2, index);
            ResumeLayout(false);
        }

        public virtual void ClearControlsAndDisposeThem() {
            SuspendLayout();
            // Copies the children first, because Clear empties the collection that would otherwise
            // be iterated.
            Control[] arr = new Control[Controls.Count];
            for (int i = 0; i < arr.Length; ++i)
                arr[i] = Controls[i];
            Controls.Clear();
            foreach (Control c in arr) {
                if (c is DataGridView) {
                    DataGridView dgv = (DataGridView)c;
                    // An open cell edit is cancelled before the grid is disposed.
                    if (dgv.IsCurrentCellInEditMode) {
                        dgv.CancelEdit();
                        dgv.EndEdit();
                    }
                }
                c.Dispose();
            }
            ResumeLayout(false);
        }

        /// <summary>
        /// Returns only leaf controls, in reverse depth-first order; containers are never included.
        /// A panel with no children returns itself.
        /// </summary>
        public List<Control> getAllChildren() {
            List<Control> children = new List<Control>();
            Stack stack = new Stack();
            stack.Push(this);
            while (stack.Count > 0) {
                Control c = (Control)stack.Pop();
                if (c.Controls.Count > 0) {
                    foreach (Control c2 in c.Controls)
                        stack.Push(c2);
                    continue;
                }
                children.Add(c);
            }
            return children;
        }

        public virtual void HideDialogs() { // override this for dialogs
        }

        /// <summary>
        /// A placeholder that cannot take focus, is skipped by tab order, reports zero preferred
        /// size and does nothing on layout.
        /// </summary>
        private class DControl : Control {
            public DControl()
                : base() {
                SetStyle(ControlStyles.Selectable, false);
                TabStop = false;
                SetAutoSizeMode(AutoSizeMode.GrowAndShrink);
            }

            public override Size GetPreferredSize(Size proposedSize) {
                return Size.Empty;
            }

            protected override void OnLayout(LayoutEventArgs levent) {
            }
        }

        public virtual string HelpURL { get; set; }
    }

    public class LayoutPanel<T> : Panel2 where T : LayoutEngine, ILayoutManager {
        public T layout = default(T);

        /// <summary>
        /// Throws if no layout object has been assigned, as happens with Pane() until LayoutManager
        /// is set.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) {
            if (OverridePreferredSize.HasValue)
                return OverridePreferredSize.Value;
            if (this.layout == null)
                throw new Exception("LayoutMananger/LayoutEngine has not been set for control: " + this.GetType().FullName);
            return this.layout.PreferredSize;
        }

        public bool IsMinimumSizePreferredSize = false;

        /// <summary>
        /// When the flag is on, the minimum size follows the layout's current preferred size.
        /// Values set here are still kept and return when the flag is off.
        /// </summary>
        public override Size MinimumSize {
            get {
                if (IsMinimumSizePreferredSize)
                    return GetPreferredSize(Size.Empty);
                return base.MinimumSize;
            }
            set {
                base.MinimumSize = value;
            }
        }

        public void setLayout(T layout) {
            LayoutManager = layout;
        }

        /// <summary>
        /// Replaces Panel2's version entirely: only the layout manager runs, and nothing happens
        /// while it is null.
        /// </summary>
        public override void PerformLayout() {
            T ldly;
            if ((ldly = this.layout) != null) {
                ((ILayoutManager)ldly).Layout();
            }
        }

        /// <summary>
        /// Left empty so the framework's own layout pass does not reposition children; arrangement
        /// happens only through PerformLayout.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent) {
        }

        // so we can tailor to the needs of the layoutManager
        public T LayoutManager {
            get { return layout; }
            // The value must not be null, because Host is set on it at once.
            set {
                layout = value;
                layout.Host = this;
            }
        }

        /// <summary>
        /// Lays out this panel and then each ancestor up to the top level. For the duration of the
        /// walk RCLayout.GlobalOptimizeLayoutSpeed is turned off, and afterwards its previous value
        /// is restored.
        /// </summary>
        public void doLayoutParents() {
            bool orig = RCLayout.GlobalOptimizeLayoutSpeed;
            RCLayout.GlobalOptimizeLayoutSpeed = false;
            for (Control c = this; c != null; c = c.Parent) {
                if (c is Panel2) {
                    ((Panel2)c).PerformLayout();
                } else {
                    LayoutEngine eng = c.LayoutEngine;
                    if (eng != null)
                        eng.Layout(c, null);
                }
            }
            RCLayout.GlobalOptimizeLayoutSpeed = orig;
        }
    }

    public class Pane : LayoutPanel<RCLayout> {
        public Pane()
            : base() {
        }

        /// <summary>
        /// A fill of -1 means no column or row is marked to stretch.
        /// </summary>
        public Pane(params Control[] arr)
            : this(LayoutDirection.Horizontal, -1, arr) {
        }

        public Pane(int fill, params Control[] arr)
            : this(LayoutDirection.Horizontal, fill, arr) {
        }

        public Pane(LayoutDirection direction, params Control[] arr)
            : this(direction, -1, arr) {
        }

        public Pane(RCLayout layout)
            : this() {
            this.LayoutManager = layout;
        }

        public Pane(LayoutDirection direction, int fill, params Control[] arr) {
            Init(direction, fill, arr);
        }

        public override LayoutEngine LayoutEngine {
            get {
                return base.LayoutEngine;
            }
        }

        /// <summary>
        /// The fill index picks the row (Vertical) or column (Horizontal) that gets fill, expand
        /// and shrink of 1. Any negative index skips this step.
        /// </summary>
        public void Init(LayoutDirection direction, int fill, params Control[] arr) {
            RCLayout layout;
            if (direction == LayoutDirection.Vertical) {
                layout = new RCLayout(1);
                if (fill >= 0) {
                    layout.Row[fill].fillY = 1.0;
                    layout.Row[fill].expand = 1.0;
                    layout.Row[fill].shrink = 1.0;
                }
            } else if (direction == LayoutDirection.Horizontal) {
                layout = new RCLayout(1, 0);
                foreach (Control c in arr) {
                    if (c == null)
                        continue;
                    // Controls that contain children align to the top, and the rest are centred
                    // vertically. Null entries are skipped here and become placeholders in add.
                    layout[c].alignY = c.Controls.Count > 0 ? 0 : 0.5;
                }
                if (fill >= 0) {
                    layout.Col[fill].fillX = 1;
                    layout.Col[fill].expand = 1;
                    layout.Col[fill].shrink = 1;
                }
            } else {
                // Any direction other than Vertical or Horizontal throws before any layout is
                // assigned or controls are added.
                throw new Exception("Umimplemented LayoutDirection.");
            }
            LayoutManager = layout;
            add(arr);
        }
    }
}
