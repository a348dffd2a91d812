using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Quarelix.Core.UI.WPF;
using Quarelix.Core.Win;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// Acts both as a WinForms LayoutEngine, whose Layout override only schedules or runs the
    /// parameterless Layout, and as the grid engine that does the real work.
    /// </summary>
    public class RCLayout : LayoutEngine, ILayoutManager
    {
        public static int DebugCounter = 0;

        /// <summary>
        /// Delegates are created once in init and reused for every BeginInvoke, Dispatcher.Invoke
        /// and thread-pool queueing. They stay null until a host is assigned.
        /// </summary>
        private ThreadStart callLayout = null;
        private WaitCallback callSleepThenLayout = null;

        private static DateTime LastLayoutTime = DateTime.UtcNow;
        /// <summary>
        /// Process-wide default for coalescing WinForms layout requests. An instance uses it only
        /// while its own OptimizeLayoutSpeed is null.
        /// </summary>
        public static Boolean GlobalOptimizeLayoutSpeed = true; // s.b. true
        /// <summary>
        /// Delay in milliseconds that sleepThenLayout waits on a pool thread before posting Layout.
        /// Requests arriving in that window are dropped because layoutPending is set.
        /// </summary>
        public static int GlobalOptimizeSleepTimeMillis = 20;
        /// <summary>
        /// Per-instance override: true or false forces the choice, and null defers to
        /// GlobalOptimizeLayoutSpeed.
        /// </summary>
        public bool? OptimizeLayoutSpeed = null;

        /// <summary>
        /// Integer width and height of one component in the layout's units, stored per component in
        /// Data.dim.
        /// </summary>
        private class Dim
        {
            public int Width = 0;
            public int Height = 0;

            public Dim(int w, int h)
            {
                Width = w;
                Height = h;
            }
        }

        /// <summary>
        /// Cell where a component starts: X is the column and Y the row of its top-left cell, as
        /// stored in Data.locHT.
        /// </summary>
        private class Coord
        {
            public int X = 0;
            public int Y = 0;

            public Coord(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// One measured grid. arr[row, col] holds every component covering that cell, so a
        /// component spanning 2 x 2 cells appears in four entries. Free cells hold empty arrays,
        /// never null. locHT gives each component's origin cell, and dim, colw and rowh are filled
        /// by getSizeArrays for one SizeType.
        /// </summary>
        private class Data
        {
            public int rows = 0;
            public int cols = 0;
            public Object[,][] arr = null;
            public double[] rowh = null;
            public double[] colw = null;
            public Dictionary<Object, Dim> dim = null;
            public Dictionary<Object, Coord> locHT = null;

            public Data()
            {
            }

            /// <summary>
            /// Shares the cell map, origin table and counts with d but not its dim, colw or rowh.
            /// Layout can therefore measure minimum sizes on the same grid without overwriting the
            /// preferred arrays.
            /// </summary>
            public Data(Data d)
            {
                arr = d.arr;
                rows = d.rows;
                cols = d.cols;
                locHT = d.locHT;
            }

            /// <summary>
            /// Sums column widths and row heights with carried rounding. round writes the rounded
            /// values back into colw and rowh, so the arrays hold whole numbers afterwards. Gaps
            /// and host insets are not included.
            /// </summary>
            public Size getDimension()
            {
                int w = round(colw);
                int h = round(rowh);
                return new Size(w, h);
            }
        }

        /// <summary>
        /// Selects which size getSizeArrays and GetWpfSize read from each component.
        /// </summary>
        enum SizeType
        {
            Preferred, Minimum, Maximum
        }

        /// <summary>
        /// Margin between the host's client area and the grid. The constructors set it to zero on
        /// all sides, and Layout and the size properties read its four sides.
        /// </summary>
        public Insets OverallInsets
        {
            get;
            set;
        }

        /// <summary>
        /// Places the whole grid horizontally when it is narrower than the host. The free width is
        /// multiplied by this factor, so 0 keeps the grid at the left inset and 0.5 centres it.
        /// </summary>
        public double OverallAlignX
        {
            get;
            set;
        }

        /// <summary>
        /// Vertical counterpart of OverallAlignX, applied to the free height above the grid.
        /// </summary>
        public double OverallAlignY
        {
            get;
            set;
        }

        /// <summary>
        /// Last link of every lookup chain, so each nullable value read here with .Value must stay
        /// set. The defaults are a gap of 5 between tracks, no cell insets, components left-aligned
        /// and vertically centred in their area, no expand, shrink or fill, and percent -1, which
        /// Layout treats as no percentage sizing.
        /// </summary>
        public RCParam ParamDefault = new RCParam()
        {
            gap = 5,
            insets = new Insets(0),
            ignoreMax = false,
            ignoreMin = false,
            alignX = 0.0,
            alignY = 0.5,
            expand = 0,
            shrink = 0,
            fillX = 0,
            fillY = 0,
            percent = -1
        };

        /// <summary>
        /// Column and row defaults start with every value null, so each lookup passes through them
        /// to ParamDefault until a value is set on them.
        /// </summary>
        public RCParam ParamDefaultRow = new RCParam();
        public RCParam ParamDefaultCol = new RCParam();
        /// <summary>
        /// Per-row and per-column parameters indexed by track number. The lookups read them through
        /// get and treat a null result as no setting.
        /// </summary>
        public RCParamCollection Row = new RCParamCollection();
        public RCParamCollection Col = new RCParamCollection();

        /// <summary>
        /// Per-component parameters keyed by the component object itself. The indexer creates
        /// entries on demand, while get only reads.
        /// </summary>
        private Hashtable controlParamHT = new Hashtable();

        /// <summary>
        /// Requested grid size, where 0 lets getComponentMap derive it from the component count.
        /// getComponentMap writes the counts it ends up with back here, and later calls start from
        /// those values.
        /// </summary>
        public int NumRows = 0;
        public int NumCols = 0;

        /// <summary>
        /// Decides whether the int indexer addresses Col or Row. Only the two-argument constructor
        /// with rows &gt; 0 switches it to rows.
        /// </summary>
        private bool isColBased = true;
        /// <summary>
        /// When true, Layout uses the preferred measurements as minimums too, so shrinking can
        /// never take a column or row below its preferred size.
        /// </summary>
        public bool PreferredSizeIsMinimumSize = false;

        /// <summary>
        /// Read on the Control-only host path when the handle is created. Only then are the
        /// FontChanged and Resize handlers added, and only for a control placed directly on its
        /// form.
        /// </summary>
        public bool LayoutOnResizeOrFontChanged { get; set; } // for use when a form is constructed with InitializeComponent

        /// <summary>
        /// Gives the column and the row expand and shrink weight 1, so they take all surplus and
        /// give up all shortage along with any other weighted tracks. If a control is given, it
        /// also fills its area in both directions; the settings are written through the indexers,
        /// which create entries as needed.
        /// </summary>
        public void esf(int col = 0, int row = 0, Object control = null) // either “expand shrink fill”
        {
            RCLayout x = this;

            x.Col[col].expand = 1;
            x.Col[col].shrink = 1;
            x.Row[row].expand = 1;
            x.Row[row].shrink = 1;

            if (control != null)
            {
                x[control].fillX = 1;
                x[control].fillY = 1;
            }
        }

        /// <summary>
        /// Sets the same weights on the control itself. Layout raises the weight of the column and
        /// row where the control starts to the control's expandCol, expandRow, shrinkCol or
        /// shrinkRow when those are larger.
        /// </summary>
        public void esf(Object control) // either “expand shrink fill”
        {
            RCLayout x = this;
            RCParam p = x[control];

            p.expandCol = 1;
            p.expandRow = 1;
            p.shrinkCol = 1;
            p.shrinkRow = 1;
            p.fillX = 1;
            p.fillY = 1;
        }

        /// <summary>
        /// Returns the first fillX set in arr, skipping null entries, and falls back to
        /// ParamDefault. Callers pass the chain in this order: component, column, row, column
        /// default, row default. Example: a component with no fill setting in a column whose fillX
        /// is 1 gets 1 even if its row says 0.
        /// </summary>
        private double getFillX(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                double? x = p.fillX;
                if (x.HasValue)
                    return x.Value;
            }

            return ParamDefault.fillX.Value;
        }

        /// <summary>
        /// Builds that chain for one component at (row, col). get(o) returns null for components
        /// that were never configured, and the loop skips them.
        /// </summary>
        internal double getFillX(Object o, int row, int col)
        {
            return getFillX(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// Same chain and fallback as getFillX, for the vertical fill share.
        /// </summary>
        private double getFillY(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                double? x = p.fillY;
                if (x.HasValue)
                    return x.Value;
            }

            return ParamDefault.fillY.Value;
        }

        internal double getFillY(Object o, int row, int col)
        {
            return getFillY(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// Horizontal position factor of a component inside its area, resolved through the usual
        /// chain: 0 places it at the left of the spare room and 1 at the right.
        /// </summary>
        private double getAlignX(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                double? x = p.alignX;
                if (x.HasValue)
                    return x.Value;
            }

            return ParamDefault.alignX.Value;
        }

        internal double getAlignX(Object o, int row, int col)
        {
            return getAlignX(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// Unlike the numeric lookups, this chain ends on a value that may be null.
        /// ParamDefault.alignXWith is null unless set, and a null result means the component is
        /// placed by the grid alone.
        /// </summary>
        private Object getAlignXWith(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                Object x = p.alignXWith;
                if (x != null)
                    return x;
            }

            return ParamDefault.alignXWith;
        }

        /// <summary>
        /// A non-null result puts the component in Layout's alignX list, so its X position comes
        /// from the referenced control rather than from its column.
        /// </summary>
        internal Object getAlignXWith(Object o, int row, int col)
        {
            return getAlignXWith(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// Vertical position factor inside the area. ParamDefault gives 0.5, which centres
        /// components in their rows.
        /// </summary>
        private double getAlignY(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                double? x = p.alignY;
                if (x.HasValue)
                    return x.Value;
            }

            return ParamDefault.alignY.Value;
        }

        internal double getAlignY(Object o, int row, int col)
        {
            return getAlignY(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        private Object getAlignYWith(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                Object x = p.alignYWith;
                if (x != null)
                    return x;
            }

            return ParamDefault.alignYWith;
        }

        internal Object getAlignYWith(Object o, int row, int col)
        {
            return getAlignYWith(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// Gap i is the space after column i and before column i + 1. The chain has no
        /// per-component step: the column's own gap, then ParamDefaultCol, then ParamDefault.
        /// </summary>
        internal int getGapCol(int col)
        {
            RCParam p = this.Col.get(col);
            if (p != null && p.gap != null)
                return p.gap.Value;
            if (ParamDefaultCol.gap != null)
                return ParamDefaultCol.gap.Value;
            return this.ParamDefault.gap.Value;
        }

        /// <summary>
        /// Row counterpart of getGapCol: gap i separates row i from row i + 1.
        /// </summary>
        private int getGapRow(int row)
        {
            RCParam p = Row.get(row);
            if (p != null && p.gap != null)
                return p.gap.Value;
            if (ParamDefaultRow.gap != null)
                return ParamDefaultRow.gap.Value;
            return ParamDefault.gap.Value;
        }

        /// <summary>
        /// A negative result, such as the default -1, means the column is not percentage sized.
        /// Otherwise Layout sets its width to that fraction of the host width inside OverallInsets;
        /// for example, 0.25 of 400 minus insets of 20 gives 95.
        /// </summary>
        internal double getPercentCol(int col)
        {
            RCParam p = Col.get(col);
            if (p != null && p.percent != null)
                return p.percent.Value;
            if (ParamDefaultCol.percent != null)
                return ParamDefaultCol.percent.Value;
            return ParamDefault.percent.Value;
        }

        internal double getPercentRow(int row)
        {
            RCParam p = Row.get(row);
            if (p != null && p.percent != null)
                return p.percent.Value;
            if (ParamDefaultRow.percent != null)
                return ParamDefaultRow.percent.Value;
            return ParamDefault.percent.Value;
        }

        /// <summary>
        /// Resolves the column's expand weight through the column, ParamDefaultCol and
        /// ParamDefault. Percent-sized columns ignore it, and Layout may raise it from a
        /// component's expandCol.
        /// </summary>
        internal double getExpandCol(int col)
        {
            RCParam p = Col.get(col);
            if (p != null && p.expand != null)
                return p.expand.Value;
            if (ParamDefaultCol.expand != null)
                return ParamDefaultCol.expand.Value;
            return ParamDefault.expand.Value;
        }

        internal double getExpandRow(int row)
        {
            RCParam p = Row.get(row);
            if (p != null && p.expand != null)
                return p.expand.Value;
            if (ParamDefaultRow.expand != null)
                return ParamDefaultRow.expand.Value;
            return ParamDefault.expand.Value;
        }

        /// <summary>
        /// Weight used to take width away when the grid is wider than the host. It is applied
        /// repeatedly in Layout's shrink loop.
        /// </summary>
        internal double getShrinkCol(int col)
        {
            RCParam p = Col.get(col);
            if (p != null && p.shrink != null)
                return p.shrink.Value;
            if (ParamDefaultCol.shrink != null)
                return ParamDefaultCol.shrink.Value;
            return ParamDefault.shrink.Value;
        }

        internal double getShrinkRow(int row)
        {
            RCParam p = Row.get(row);
            if (p != null && p.shrink != null)
                return p.shrink.Value;
            if (ParamDefaultRow.shrink != null)
                return ParamDefaultRow.shrink.Value;
            return ParamDefault.shrink.Value;
        }

        /// <summary>
        /// Insets are reference values, so the first non-null one wins. ParamDefault.insets is zero
        /// on all sides unless replaced.
        /// </summary>
        private Insets getInsets(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                Insets x = p.insets;
                if (x != null)
                    return x;
            }

            return ParamDefault.insets;
        }

        internal Insets getInsets(object o, int row, int col)
        {
            return getInsets(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// When true, the component counts as 0 wide and high while minimum track sizes are
        /// measured, and Layout does not raise its final size to its minimum.
        /// </summary>
        private bool getIgnoreMinSize(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                bool? x = p.ignoreMin;
                if (x.HasValue)
                    return x.Value;
            }

            return ParamDefault.ignoreMin.Value;
        }

        internal bool getIgnoreMinSize(object o, int row, int col)
        {
            return getIgnoreMinSize(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// When true, Layout does not cap the component at its maximum size, and a maximum
        /// measurement counts it as Int32.MaxValue.
        /// </summary>
        private bool getIgnoreMaxSize(params RCParam[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                RCParam p = arr[i];
                if (p == null)
                    continue;

                bool? x = p.ignoreMax;
                if (x.HasValue)
                    return x.Value;
            }

            return ParamDefault.ignoreMax.Value;
        }

        internal bool getIgnoreMaxSize(object o, int row, int col)
        {
            return getIgnoreMaxSize(get(o), Col.get(col), Row.get(row), ParamDefaultCol, ParamDefaultRow);
        }

        /// <summary>
        /// Read-only lookup that returns null for unknown components. Unlike the indexer, it lets
        /// settings be resolved without adding entries to the table.
        /// </summary>
        internal RCParam get(object o)
        {
            return controlParamHT[o] as RCParam;
        }

        /// <summary>
        /// Creates an empty RCParam on first access, so layout[control].fillX = 1 works without
        /// setup. Setting it replaces the whole parameter set for that component.
        /// </summary>
        public RCParam this[object o]
        {
            get
            {
                RCParam p = (RCParam)controlParamHT[o];
                if (p == null)
                {
                    p = new RCParam();
                    controlParamHT[o] = p;
                }
                return p;
            }
            set
            {
                controlParamHT[o] = value;
            }
        }

        /// <summary>
        /// Shorthand for Col or Row depending on isColBased: columns for most constructors, rows
        /// for RCLayout(rows, cols) with rows &gt; 0.
        /// </summary>
        public RCParam this[int index]
        {
            get
            {
                if (isColBased)
                    return Col[index];
                else
                    return Row[index];
            }
            set
            {
                if (isColBased)
                    Col[index] = value;
                else
                    Row[index] = value;
            }
        }

        /// <summary>
        /// Controls go into the WinForms host's Controls collection, and anything else goes onto
        /// the canvas. With both hosts set, controlList is a separate list and the component is
        /// also recorded there; with a single host, controlList is that host's own children and
        /// already contains it.
        /// </summary>
        public void Add(params Object[] controls)
        {
            foreach (Object o in controls)
            {
                Object control = o;
                if (control is Control)
                    _control.Controls.Add((Control)control);
                else
                    AddToCanvas(control);

                if (_control != null && _canvas != null)
                    controlList.Add(control);
            }
        }

        /// <summary>
        /// Maps components to cells, measures preferred column widths and row heights, then adds
        /// host insets and gaps. Percent, expand and shrink settings play no part. getComponentMap
        /// may change NumRows and NumCols as a side effect.
        /// </summary>
        public Size PreferredSize
        {
            get
            {
                // With a canvas, WPF sizes are divided by these per-pixel factors from
                // ScreenUtils. For a WinForms-only host both are 1, so sizes pass through
                // unchanged.
                double sx = _canvas == null ? 1 : ScreenUtils.PixelsToPoints(1, LengthDirection.Horizontal);
                double sy = _canvas == null ? 1 : ScreenUtils.PixelsToPoints(1, LengthDirection.Vertical);
                Data pref = getComponentMap();

                getSizeArrays(pref, SizeType.Preferred, sx, sy);

                Size d = pref.getDimension();
                addHostInsetsAndGaps(ref d, pref);
                return d;
            }
        }

        /// <summary>
        /// Same as PreferredSize but measured from minimum sizes. Components whose ignore-minimum
        /// flag is set contribute only their insets.
        /// </summary>
        public Size MinimumSize
        {
            get
            {
                double sx = _canvas == null ? 1 : ScreenUtils.PixelsToPoints(1, LengthDirection.Horizontal);
                double sy = _canvas == null ? 1 : ScreenUtils.PixelsToPoints(1, LengthDirection.Vertical);
                Data pref = getComponentMap();

                getSizeArrays(pref, SizeType.Minimum, sx, sy);

                Size d = pref.getDimension();
                addHostInsetsAndGaps(ref d, pref);
                return d;
            }
        }

        /// <summary>
        /// Builds an unattached layout. Control or Canvas must be assigned before Layout or the
        /// size properties run, because controlList and the layout delegates are set up in init.
        /// </summary>
        public RCLayout(int cols)
        {
            NumCols = cols;
            OverallInsets = new Insets(0);
        }

        /// <summary>
        /// rows &gt; 0 makes the int indexer address rows. Either count may be 0, in which case it
        /// is derived from the component count.
        /// </summary>
        public RCLayout(int rows, int cols)
        {
            NumRows = rows;
            NumCols = cols;
            OverallInsets = new Insets(0);
            if (rows > 0)
                isColBased = false;
        }

        /// <summary>
        /// Components taking part in layout, in order. Its source depends on which hosts init
        /// found, and it stays null until init runs.
        /// </summary>
        private IList controlList = null;
        /// <summary>
        /// A Canvas2, kept as object so that the class loads where WPF is missing (Mono); WPF
        /// types are named only in the methods that run for a canvas.
        /// </summary>
        private object _canvas = null;
        /// <summary>
        /// WinForms host. When set, Layout reads its client rectangle and runs on its thread.
        /// </summary>
        private Control _control = null;

        /// <summary>
        /// Attaching both hosts at once makes init keep its own component list, filled by Add, and
        /// pass WinForms resize and font changes on to the canvas's window.
        /// </summary>
        public RCLayout(Control winFormControl, Canvas2 wpfCanvas, int cols)
        {
            _control = winFormControl;
            _canvas = wpfCanvas;
            NumCols = cols;
            OverallInsets = new Insets(0);
            init();
        }

        /// <summary>
        /// Returns the canvas when one is attached, otherwise the control. Setting dispatches on
        /// type: a Control goes to the Control property, and anything else is cast to Canvas2 and
        /// goes to Canvas. Each of those properties accepts one assignment only.
        /// </summary>
        public Object Host
        {
            get
            {
                return _canvas != null ? (Object)_canvas : (Object)_control;
            }
            set
            {
                if (value is Control)
                    Control = (Control)value;
                else
                    SetCanvas(value);
            }
        }

        /// <summary>
        /// Can be assigned once. The setter throws on null or on a second assignment, then runs
        /// init to hook events.
        /// </summary>
        public Control Control
        {
            get
            {
                return _control;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Control");
                if (_control != null)
                    throw new Exception("Control can only be assigned once.");
                _control = value;
                init();
            }
        }

        /// <summary>
        /// The canvas setter follows the same rules as Control: it throws on null or on a second
        /// assignment, then runs init.
        /// </summary>
        public Canvas2 Canvas
        {
            get
            {
                return (Canvas2)_canvas;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("Canvas");
                if (_canvas != null)
                    throw new Exception("Canvas can only be assigned once.");
                _canvas = value;
                init();
            }
        }

        /// <summary>
        /// Chooses the component list and event hooks according to which hosts are attached. The
        /// hooks in each branch are what keep Layout running after the first call.
        /// </summary>
        private void init()
        {
            callLayout = new ThreadStart(this.Layout);
            callSleepThenLayout = new WaitCallback(sleepThenLayout);

            if (_control != null && _canvas != null)
            {
                this.controlList = new List<Object>();

                // Starts at the current size, so a font change before the host is first shown
                // passes on only the change.
                float OldFontSize = _control.Font.Size;

                // Resets the baseline each time visibility changes, so the next font change is
                // measured from the size current at that moment.
                _control.VisibleChanged += (object param0, System.EventArgs param1) =>
                {
                    OldFontSize = _control.Font.Size;
                };

                // Layout is posted rather than run inline, and only once the handle exists,
                // because BeginInvoke needs a handle.
                _control.Resize += (object param0, System.EventArgs param1) =>
                {
                    if (_control.IsHandleCreated) {
                        _control.BeginInvoke(new System.Action(() => {
                            Layout();
                        }));
                    }
                };

                // Passes only the difference to the WPF window. For example, a WinForms font going
                // from 9 to 11 turns a window font size of 12 into FontEx.SizeD of 14. The grid is
                // then recomputed and the canvas is asked to re-arrange.
                _control.FontChanged += (object param0, System.EventArgs param1) =>
                {
                    float d = _control.Font.Size - OldFontSize;
                    Window win = Window.GetWindow((Canvas2)_canvas);
                    if (win!=null) {
                        win.FontSize = FontEx.SizeD(win.FontSize + d);
                    }

                    OldFontSize = _control.Font.Size;

                    Layout();

                    ((Canvas2)_canvas).InvalidateArrange();
                };
            }
            else if (_control != null)
            {
                // Control-only host: the live Controls collection is the component list, so
                // controls added by any route take part in the next layout.
                this.controlList = _control.Controls;

                // A handle can be created again; the handlers below are added once.
                bool handlersAdded = false;
                // Each handle creation runs a layout. The resize and font handlers are hooked at
                // most once, guarded by handlersAdded, and only when LayoutOnResizeOrFontChanged
                // is set and the control sits directly on its form.
                _control.HandleCreated += (object param0, System.EventArgs param1) =>
                {
                    Layout();

                    Form form = _control.FindForm();

                    if (form != null && LayoutOnResizeOrFontChanged)
                    {
                        if (form.Controls.Contains(_control) && !handlersAdded)
                        {
                            handlersAdded = true;
                            _control.FontChanged += (object d, EventArgs e) =>
                                {
                                    _control.BeginInvoke(new System.Action(() =>
                                            {
                                                Layout();
                                            }));
                                };
                            _control.Resize += (object h, EventArgs i) =>
                                {
                                    _control.BeginInvoke(new System.Action(() =>
                                            {
                                                Layout();
                                            }));
                                };
                        }
                    }
                };
            }
            else if (_canvas != null)
                initCanvas();
        }

        /// <summary>
        /// Canvas-only host: the canvas's Children are the component list. Event hooks wait for the
        /// first visibility change, when the canvas can be tied to a window, and NeverShown makes
        /// sure they are added once.
        /// </summary>
        private void initCanvas()
        {
            Canvas2 canvas = (Canvas2)_canvas;
            this.controlList = canvas.Children;

            bool NeverShown = true;
            canvas.IsVisibleChanged += (object param0, System.Windows.DependencyPropertyChangedEventArgs param1) =>
            {
                if (NeverShown) {
                    NeverShown = false;

                    Window win = Window.GetWindow(canvas);
                    // A canvas hosted without a WPF window follows its own size.
                    if (win == null) {
                        canvas.SizeChanged += (object sender, System.Windows.SizeChangedEventArgs args) =>
                        {
                            Layout();
                        };
                        return;
                    }

                    // Runs a layout when the window's FontSize changes. If FromProperty returns
                    // null, only window size changes trigger layout.
                    DependencyPropertyDescriptor fontSizeProperty = DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.Control.FontSizeProperty, typeof(Window));

                    if (fontSizeProperty != null) {
                        fontSizeProperty.AddValueChanged(win, delegate(object o, EventArgs e) {
                            Layout();
                        });
                    }

                    win.SizeChanged += (object sender, System.Windows.SizeChangedEventArgs args) =>
                    {
                        Layout();
                    };
                }
            };
        }

        private void AddToCanvas(object control)
        {
            ((Canvas2)_canvas).Add((System.Windows.UIElement)control);
        }

        private void SetCanvas(object value)
        {
            Canvas = (Canvas2)value;
        }

        /// <summary>
        /// Pads list with empty ArrayLists up to size entries, so indexing up to size - 1 is safe
        /// afterwards. It is used both for rows, which are lists of columns, and for columns, which
        /// are lists of cells.
        /// </summary>
        private static void ensureCapacity(ArrayList list, int size)
        {
            for (int i = list.Count; i < size; i++)
                list.Add(new ArrayList());
        }

        /// <summary>
        /// Builds a fresh cell map on every call. The grid size is settled first. Components with a
        /// fixed cover position are then written into their cells, and the rest are placed
        /// first-fit, scanning row by row from left to right. Fixed covers may overlap, in which
        /// case a cell lists several components.
        /// </summary>
        private Data getComponentMap()
        {
            int n = controlList.Count;

            // Derives missing counts from the component count n. With neither count given the grid
            // is square, so n = 10 gives 4 x 4; with 3 columns given, n = 7 gives 3 rows.
            if (NumRows == 0 && NumCols == 0)
                NumRows = NumCols = (int)Math.Ceiling(Math.Sqrt(n));
            else if (NumRows == 0)
                NumRows = (int)Math.Ceiling((double)n / (double)NumCols);
            else if (NumCols == 0)
                NumCols = (int)Math.Ceiling((double)n / (double)NumRows);

            // Widens the grid so every cover fits. A negative x or y counts as 0 here, so a
            // flowing cover of width 3 needs at least 3 columns.
            foreach (Object o in controlList)
            {
                RCParam p = (RCParam)controlParamHT[o];
                if (p == null || p.cover == null)
                    continue;

                int colEnd = p.cover.w + (p.cover.x >= 0 ? p.cover.x : 0);
                int rowEnd = p.cover.h + (p.cover.y >= 0 ? p.cover.y : 0);
                if (colEnd > NumCols)
                    NumCols = colEnd;
                if (rowEnd > NumRows)
                    NumRows = rowEnd;
            }

            ArrayList rowList = new ArrayList();
            Dictionary<Object, Coord> locHT = new Dictionary<object, Coord>();

            // components with a fixed position are placed first
            for (int i = 0; i < n; i++)
            {
                Object component = controlList[i];
                RCParam p = get(component);
                RCCover cover = (p != null ? p.cover : null);
                // Skips components with no cover or with a negative cover x or y; the next loop
                // places them.
                if (cover == null || cover.x < 0 || cover.y < 0)
                    continue;

                int rowEnd = cover.y + cover.h;
                int colEnd = cover.x + cover.w;
                ensureCapacity(rowList, rowEnd);
                locHT[component] = new Coord(cover.x, cover.y);

                for (int row = cover.y; row < rowEnd; row++)
                {
                    ArrayList colList = (ArrayList)rowList[row];
                    ensureCapacity(colList, colEnd);
                    for (int col = cover.x; col < colEnd; col++)
                    {
                        ArrayList cell = (ArrayList)colList[col];
                        cell.Add(component);
                    }
                }
            }

            // the remaining components flow into the first free area
            for (int i = 0; i < n; i++)
            {
                Object component = controlList[i];
                RCParam p = get(component);
                RCCover cover = (p != null ? p.cover : null);
                if (cover != null && cover.x >= 0 && cover.y >= 0)
                    continue;

                int startRow = 0;
                int coverW = (cover == null ? 1 : cover.w);
                int coverH = (cover == null ? 1 : cover.h);
                int cellCount = coverW * coverH;
                int startCol = 0;

                // Tries each start cell, moving right and wrapping to the next row when the cover
                // would pass NumCols. rowList grows as needed, so a spot is eventually found below
                // everything already placed.
                while (true)
                {
                    ensureCapacity(rowList, startRow + coverH);
                    int freeCount = 0;
                    for (int row = startRow; row < startRow + coverH; row++)
                    {
                        ArrayList colList = (ArrayList)rowList[row];
                        ensureCapacity(colList, NumCols);
                        // freeCount counts the free cells before the first occupied one in each
                        // row of the candidate area. It therefore reaches cellCount only when
                        // every cell in the area is free.
                        for (int col = startCol; col < coverW + startCol; col++)
                        {
                            ArrayList cell = (ArrayList)colList[col];
                            if (cell.Count == 0)
                                freeCount++;
                            else
                                break;
                        }
                    }

                    if (freeCount == cellCount)
                    {
                        locHT[component] = new Coord(startCol, startRow);
                        for (int row = startRow; row < startRow + coverH; row++)
                        {
                            ArrayList colList = (ArrayList)rowList[row];
                            for (int col = startCol; col < coverW + startCol; col++)
                            {
                                ArrayList cell = (ArrayList)colList[col];
                                cell.Add(component);
                            }
                        }
                        break;
                    }

                    startCol++;
                    if (startCol + coverW > NumCols)
                    {
                        startCol = 0;
                        startRow++;
                    }
                }
            }

            // The final counts come from what was built: the number of rows touched and the widest
            // row. For example, 10 components in 4 columns leave NumRows at 3, even if 4 was
            // derived above.
            NumRows = rowList.Count;
            for (int i = 0; i < rowList.Count; i++)
            {
                ArrayList colList = (ArrayList)rowList[i];
                if (colList.Count > NumCols)
                    NumCols = colList.Count;
            }

            // Copies the ragged ArrayLists into a rectangular array. Cells that were never filled
            // become empty arrays, so callers can enumerate every cell without null checks.
            Object[,][] arr = new Object[NumRows, NumCols][];
            for (int row = 0; row < NumRows; row++)
            {
                ArrayList colList = (ArrayList)rowList[row];
                for (int col = 0; col < NumCols; col++)
                {
                    ArrayList cell = (col < colList.Count ? (ArrayList)colList[col] : null);
                    int count = (cell == null ? 0 : cell.Count);
                    Object[] items = new Object[count];
                    for (int k = 0; k < count; k++)
                        items[k] = cell[k];
                    arr[row, col] = items;
                }
            }

            return new Data() { locHT = locHT, rows = NumRows, cols = NumCols, arr = arr };
        }

        /// <summary>
        /// Adds OverallInsets and one gap between each pair of adjacent tracks. For example, 3
        /// columns with the default gap add 10 to the width. An empty grid adds no gaps.
        /// </summary>
        private void addHostInsetsAndGaps(ref Size d, Data data)
        {
            Insets insets = OverallInsets;
            if (insets != null)
            {
                d.Width += insets.left + insets.right;
                d.Height += insets.top + insets.bottom;
            }

            for (int i = 0; i < data.rows - 1; i++)
                d.Height += getGapRow(i);
            for (int i = 0; i < data.cols - 1; i++)
                d.Width += getGapCol(i);
        }

        /// <summary>
        /// For a WinForms host, this follows the control's own mirroring. Otherwise, the current UI
        /// culture's text direction decides.
        /// </summary>
        public bool IsMirrored
        {
            get
            {
                if (_control != null)
                    return _control.IsMirrored;
                return System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;
            }
        }

        /// <summary>
        /// Runs a full pass: measure preferred and minimum track sizes, apply percentages, expand
        /// or shrink to the available space, round, and place each component in its area. Controls
        /// that align with another control are moved in a final pass. Clearing layoutPending at the
        /// end re-enables the coalesced path.
        /// </summary>
        public void Layout()
        {
            // A WinForms host posts the same call to its UI thread and returns. A canvas host is
            // invoked synchronously through its dispatcher.
            if (_control != null && _control.InvokeRequired)
            {
                _control.BeginInvoke(callLayout);
                return;
            }

            if (_canvas != null && InvokeOnCanvas())
                return;

            int n = controlList.Count;

            int width = 0;
            int height = 0;

            double sx = _canvas == null ? 1 : ScreenUtils.PixelsToPoints(1, LengthDirection.Horizontal);
            double sy = _canvas == null ? 1 : ScreenUtils.PixelsToPoints(1, LengthDirection.Vertical);

            // The available space is the client rectangle for a WinForms host. Otherwise it is the
            // canvas's actual size divided by sx and sy.
            if (_control != null)
            {
                System.Drawing.Rectangle rect = _control.ClientRectangle;
                width = rect.Width;
                height = rect.Height;
            }
            else
                GetCanvasSize(sx, sy, out width, out height);

            Insets insets = OverallInsets;

            bool ltr = !IsMirrored;

            Data pref = getComponentMap();
            Data min = null;
            getSizeArrays(pref, SizeType.Preferred, sx, sy);

            // With the flag set, min and pref are one Data object, so every clamp below holds
            // tracks at their preferred size.
            if (PreferredSizeIsMinimumSize)
            {
                min = pref;
            }
            else
            {
                min = new Data(pref);
                getSizeArrays(min, SizeType.Minimum, sx, sy);
            }

            // Percent tracks take a fraction of the space inside OverallInsets and never go below
            // their minimum. Gaps are not subtracted before the fraction is taken.
            for (int i = 0; i < pref.cols; i++)
            {
                double percent = getPercentCol(i);
                if (percent < 0)
                    continue;

                double newColw = (width - (insets.left + insets.right)) * percent;
                if (newColw < min.colw[i])
                    newColw = min.colw[i];
                pref.colw[i] = newColw;
            }

            for (int i = 0; i < pref.rows; i++)
            {
                double percent = getPercentRow(i);
                if (percent < 0)
                    continue;

                double newRowh = (height - (insets.top + insets.bottom)) * percent;
                if (newRowh < min.rowh[i])
                    newRowh = min.rowh[i];
                pref.rowh[i] = newRowh;
            }

            // Totals the preferred grid size including insets and gaps. extraW and extraH are the
            // surplus (positive) or shortage (negative) against the host size.
            double prefGridWidth = insets.left + insets.right;
            double prefGridHeight = insets.top + insets.bottom;
            for (int i = 0; i < pref.cols; i++)
            {
                if (i > 0)
                    prefGridWidth += getGapCol(i - 1);
                prefGridWidth += pref.colw[i];
            }
            for (int i = 0; i < pref.rows; i++)
            {
                if (i > 0)
                    prefGridHeight += getGapRow(i - 1);
                prefGridHeight += pref.rowh[i];
            }

            double extraW = width - prefGridWidth;
            double extraH = height - prefGridHeight;

            // Surplus case: each column's weight is its expand setting unless it is percent sized.
            // The weight is raised to the largest expandCol of any component starting in that
            // column, so a component spanning columns affects only its first column.
            if (extraW >= 0)
            {
                double[] arr = new double[pref.cols];
                for (int i = 0; i < pref.cols; i++)
                {
                    if (getPercentCol(i) < 0)
                        arr[i] = getExpandCol(i);
                }
                foreach (Object o in controlList)
                {
                    Object control = o;
                    RCParam p = get(control);
                    if (p == null || !p.expandCol.HasValue)
                        continue;

                    Coord loc = pref.locHT[control];
                    if (p.expandCol.Value > arr[loc.X])
                        arr[loc.X] = p.expandCol.Value;
                }
                for (int i = 0; i < pref.cols; i++)
                {
                    // Weights are not normalised. With extraW = 100 and weights 0.3 and 0.7, the
                    // columns gain 30 and 70, while two weights of 1 would each gain 100.
                    pref.colw[i] += arr[i] * extraW;
                }
            }
            else
            {
                // Shortage case: weights are built the same way from shrink settings, and extraW
                // becomes the positive amount to remove.
                extraW = -extraW;
                double[] arr = new double[pref.cols];
                for (int i = 0; i < pref.cols; i++)
                {
                    if (getPercentCol(i) < 0)
                        arr[i] = getShrinkCol(i);
                }
                foreach (Object o in controlList)
                {
                    Object control = o;
                    RCParam p = get(control);
                    if (p == null || !p.shrinkCol.HasValue)
                        continue;

                    Coord loc = pref.locHT[control];
                    if (p.shrinkCol.Value > arr[loc.X])
                        arr[loc.X] = p.shrinkCol.Value;
                }

                // Repeats until the shortage is covered. Columns clamped at their minimum give
                // back less, so the rest is asked of all columns again. Example: shortage 30, two
                // columns of weight 0.5, widths 100 and 100, minimums 90 and 0; the first pass
                // takes 10 and 15 and leaves 5, and later passes take only from the second column.
                while (true)
                {
                    double newW = 0.0;
                    for (int i = 0; i < pref.cols; i++)
                    {
                        double mult = arr[i];
                        double oldColw = pref.colw[i];
                        pref.colw[i] -= mult * extraW;
                        if (pref.colw[i] < min.colw[i])
                            pref.colw[i] = min.colw[i];
                        newW += oldColw - pref.colw[i];
                    }

                    extraW -= newW;
                    // Stops when under half a unit is still missing or when a pass freed under one
                    // unit. The second case arises, for instance, once every weighted column is at
                    // its minimum or all weights are 0.
                    if (extraW < 0.5 || newW < 1.0)
                    {
                        // exit the while loop
                        break;
                    }
                }
            }

            // Rows use the same surplus and shortage handling, weighted by the row where each
            // component starts.
            if (extraH >= 0)
            {
                double[] arr = new double[pref.rows];
                for (int i = 0; i < pref.rows; i++)
                {
                    if (getPercentRow(i) < 0)
                        arr[i] = getExpandRow(i);
                }
                foreach (Object o in controlList)
                {
                    Object control = o;
                    RCParam p = get(control);
                    if (p == null || !p.expandRow.HasValue)
                        continue;

                    Coord loc = pref.locHT[control];
                    if (p.expandRow.Value > arr[loc.Y])
                        arr[loc.Y] = p.expandRow.Value;
                }
                for (int i = 0; i < pref.rows; i++)
                {
                    pref.rowh[i] += arr[i] * extraH;
                }
            }
            else
            {
                extraH = -extraH;
                double[] arr = new double[pref.rows];
                for (int i = 0; i < pref.rows; i++)
                {
                    if (getPercentRow(i) < 0)
                        arr[i] = getShrinkRow(i);
                }
                foreach (Object o in controlList)
                {
                    Object control = o;
                    RCParam p = get(control);
                    if (p == null || !p.shrinkRow.HasValue)
                        continue;

                    Coord loc = pref.locHT[control];
                    if (p.shrinkRow.Value > arr[loc.Y])
                        arr[loc.Y] = p.shrinkRow.Value;
                }
                while (true)
                {
                    double newH = 0.0;

                    for (int i = 0; i < pref.rows; i++)
                    {
                        double mult = arr[i];
                        double oldRowh = pref.rowh[i];
                        pref.rowh[i] -= mult * extraH;
                        if (pref.rowh[i] < min.rowh[i])
                            pref.rowh[i] = min.rowh[i];
                        newH += oldRowh - pref.rowh[i];
                    }

                    extraH -= newH;
                    if (extraH < 0.5 || newH < 1.0)
                    {
                        // exit the while loop
                        break;
                    }
                }
            }

            // Final clamp so that no track ends below its minimum, whatever the percentages or
            // weights did.
            for (int i = 0; i < pref.cols; i++)
            {
                if (pref.colw[i] < min.colw[i])
                    pref.colw[i] = min.colw[i];
            }
            for (int i = 0; i < pref.rows; i++)
            {
                if (pref.rowh[i] < min.rowh[i])
                    pref.rowh[i] = min.rowh[i];
            }

            // cx holds the rounded row heights and cy the rounded column widths. doubleToInt
            // carries fractions forward, so the totals stay close to the sums of the doubles.
            int[] cx = doubleToInt(pref.rowh);
            int[] cy = doubleToInt(pref.colw);

            // Integer grid size without insets, used to position the grid as a whole.
            int prefGridWidth2 = 0;
            int prefGridHeight2 = 0;
            for (int i = 0; i < pref.cols; i++)
            {
                if (i > 0)
                    prefGridWidth2 += getGapCol(i - 1);
                prefGridWidth2 += cy[i];
            }
            for (int i = 0; i < pref.rows; i++)
            {
                if (i > 0)
                    prefGridHeight2 += getGapRow(i - 1);
                prefGridHeight2 += cx[i];
            }

            // compute the gap in pixels between the left edge of component and the left edge of inner-rect
            int insetsWidth = Math.Max(0, width - (insets.left + insets.right));
            // Leftover width inside the insets, never negative. OverallAlignX decides how much of
            // it goes to the left of the grid; for example, inner width 500, grid 400 and align
            // 0.5 put the grid 50 after the left inset.
            int gapX = Math.Max(0, insetsWidth - prefGridWidth2);
            int offsetX = insets.left + (int)(gapX * this.OverallAlignX);

            // compute the gap in pixels between the top edge of component and the top edge of inner-rect
            int insetsHeight = Math.Max(0, height - (insets.top + insets.bottom));
            int gapY = Math.Max(0, insetsHeight - prefGridHeight2);
            int offsetY = insets.top + (int)(gapY * this.OverallAlignY);

            int y = 0;

            // these controls depend on the location of other controls inside the panel
            List<Object> alignX = new List<Object>();
            List<Object> alignY = new List<Object>();

            // These lists are collected before placement so that controls aligning with another
            // control keep their current coordinate on that axis during the first pass.
            GetFloatingObjects(pref, alignX, alignY);

            for (int row = 0; row < pref.rows; row++)
            {
                int x = 0;

                for (int col = 0; col < pref.cols; col++)
                {
                    // A spanning component is listed in every cell it covers. The origin check
                    // below handles it only once, at its top-left cell.
                    foreach (Object o2 in pref.arr[row, col])
                    {
                        Object component = o2;
                        Coord loc = pref.locHT[component];
                        RCParam p = get(component);
                        int cover_w = 1;
                        int cover_h = 1;
                        if (p != null && p.cover != null)
                        {
                            cover_w = p.cover.w;
                            cover_h = p.cover.h;
                        }

                        if (loc.X != col || loc.Y != row)
                        {
                            // this component doesn't start at this column/row, skip it, it'll get set up on a different iteration
                            continue;
                        }

                        // The area width is the sum of the spanned column widths plus the gaps
                        // between them. For example, columns of 80 and 60 with a gap of 5 give
                        // 145.
                        int w = 0;
                        for (int colwidth = col; colwidth < col + cover_w; colwidth++)
                        {
                            if (colwidth > col)
                                w += getGapCol(colwidth - 1); // add gap between component and left side of area
                            w += cy[colwidth];
                        }

                        int h = 0;
                        for (int rowheight = row; rowheight < row + cover_h; rowheight++)
                        {
                            if (rowheight > row)
                                h += getGapRow(rowheight - 1);
                            h += cx[rowheight];
                        }

                        // A maximum of 0 on an axis means no limit. This comes from a WinForms
                        // MaximumSize of zero, or from an infinite WPF MaxWidth or MaxHeight
                        // through GetWpfMaximumSize.
                        Dim d = pref.dim[component];
                        Dim min2 = min.dim[component];
                        Dim max = new Dim(0, 0);
                        if (component is Control)
                        {
                            Control control = (Control)component;
                            Size size = control.MaximumSize;
                            max.Width = size.Width;
                            max.Height = size.Height;
                        }
                        else
                            GetWpfMaximumSize(component, max, sx, sy);

                        Insets insets2 = this.getInsets(component, row, col);
                        int preferredWidth = d.Width;
                        int preferredHeight = d.Height;

                        // Room left in the area after the preferred size and cell insets. When
                        // negative, the component is narrowed by that amount but not below 0. When
                        // positive, fillX of it is added, so fill 1 stretches the component to the
                        // area and 0.5 takes half the spare room.
                        int extraWidth = w - (d.Width + insets2.left + insets2.right);

                        if (extraWidth < 0)
                        {
                            preferredWidth += extraWidth;
                            extraWidth = 0;
                        }
                        if (preferredWidth < 0)
                            preferredWidth = 0;

                        int extraHeight = h - (d.Height + insets2.top + insets2.bottom);
                        if (extraHeight < 0)
                        {
                            preferredHeight += extraHeight;
                            extraHeight = 0;
                        }
                        if (preferredHeight < 0)
                            preferredHeight = 0;

                        double fillX = getFillX(component, row, col);
                        double fillY = getFillY(component, row, col);

                        preferredWidth += (int)(extraWidth * fillX);
                        preferredHeight += (int)(extraHeight * fillY);

                        // Minimum and maximum are then enforced unless the ignore flags say
                        // otherwise. The minimum is applied first, so a non-zero maximum wins when
                        // the two conflict.
                        bool ignoreMin = getIgnoreMinSize(component, row, col);
                        bool ignoreMax = getIgnoreMaxSize(component, row, col);

                        if (preferredWidth < min2.Width && !ignoreMin)
                            preferredWidth = min2.Width;
                        if (max.Width > 0 && preferredWidth > max.Width && !ignoreMax)
                            preferredWidth = max.Width;

                        if (preferredHeight < min2.Height && !ignoreMin)
                            preferredHeight = min2.Height;
                        if (max.Height > 0 && preferredHeight > max.Height && !ignoreMax)
                            preferredHeight = max.Height;

                        double preferredAlignX = getAlignX(component, row, col);
                        double preferredAlignY = getAlignY(component, row, col);

                        // The spare room after the final size and insets is split by the align
                        // factor. For example, area 145, width 100, insets 0 and alignX 0.5 give
                        // an offset of 22. A component larger than its area gets offset 0, and
                        // then the left or top inset is added.
                        int alignXOffset = (int)((w - (preferredWidth + insets2.left + insets2.right)) * preferredAlignX);
                        if (alignXOffset < 0)
                            alignXOffset = 0;
                        alignXOffset += insets2.left;

                        int alignYOffset = (int)((h - (preferredHeight + insets2.top + insets2.bottom)) * preferredAlignY);
                        if (alignYOffset < 0)
                            alignYOffset = 0;
                        alignYOffset += insets2.top;

                        // The position is the track start plus the grid offset plus the in-area
                        // offset. For right-to-left layouts, x is mirrored across the host width;
                        // for example, host 300, x 10 and width 50 become 240.
                        int posX = x + offsetX + alignXOffset;
                        int posY = y + offsetY + alignYOffset;

                        if (!ltr)
                            posX = width - (posX + preferredWidth);

                        bool isAlignX = alignX.Contains(component);
                        bool isAlignY = alignY.Contains(component);

                        if (component is Control)
                        {
                            Control control = (Control)component;

                            // Floating axes keep the control's current location here. The pass
                            // after the grid sets them from the referenced control.
                            if (isAlignX || isAlignY)
                            {
                                Point location = control.Location;
                                if (isAlignX)
                                    posX = location.X;
                                if (isAlignY)
                                    posY = location.Y;
                            }

                            control.SetBounds(posX, posY, preferredWidth, preferredHeight);
                        }
                        else
                            PlaceOnCanvas(component, posX, posY, preferredWidth, preferredHeight, sx, sy, isAlignX, isAlignY);
                    }

                    // Advances by the rounded track size plus the gap after it, matching the sums
                    // used for spanning areas.
                    x += cy[col] + getGapCol(col);
                }
                y += cx[row] + getGapRow(row);
            }

            // Second pass, for WinForms controls only. The referenced control's origin is
            // converted to screen coordinates and back into this control's parent coordinates, and
            // the control is placed within the other's extent by its align factor. For example, a
            // reference 30 high, a control 20 high and alignY 0.5 put the control 5 below the
            // reference's top. Canvas elements with an alignWith keep the position they already
            // had.
            if (alignX.Count > 0 || alignY.Count > 0)
            {
                for (int row = 0; row < pref.rows; row++)
                {
                    for (int col = 0; col < pref.cols; col++)
                    {
                        foreach (Object o2 in pref.arr[row, col])
                        {
                            Object component = o2;

                            Object alignYWith = getAlignYWith(component, row, col);
                            if (alignYWith != null)
                            {
                                double alignYFactor = getAlignY(component, row, col);

                                if (component is Control)
                                {
                                    Control control = (Control)component;

                                    if (alignYWith is Control)
                                    {
                                        Control alignYWithControl = (Control)alignYWith;
                                        Point pointYWith = control.Parent.PointToClient(alignYWithControl.PointToScreen(Point.Empty));
                                        Point p = control.Location;
                                        p.Y = (int)((alignYWithControl.Height - control.Height) * alignYFactor) + pointYWith.Y;
                                        control.Location = p;
                                    }
                                }
                            }

                            Object alignXWith = getAlignXWith(component, row, col);
                            if (alignXWith != null)
                            {
                                double alignXFactor = getAlignX(component, row, col);

                                if (component is Control)
                                {
                                    Control control = (Control)component;

                                    if (alignXWith is Control)
                                    {
                                        Control alignXWithControl = (Control)alignXWith;
                                        Point pointXWith = control.Parent.PointToClient(alignXWithControl.PointToScreen(Point.Empty));
                                        Point p = control.Location;
                                        p.X = (int)((alignXWithControl.Width - control.Width) * alignXFactor) + pointXWith.X;
                                        control.Location = p;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            layoutPending = false;
        }

        /// <summary>
        /// Returns false when already on the canvas's thread. Otherwise it runs Layout
        /// synchronously on the dispatcher and returns true so that the caller stops.
        /// </summary>
        private bool InvokeOnCanvas()
        {
            Canvas2 canvas = (Canvas2)_canvas;
            if (canvas.CheckAccess())
                return false;
            canvas.Dispatcher.Invoke(callLayout);
            return true;
        }

        /// <summary>
        /// Converts the canvas's ActualWidth and ActualHeight into the grid's integer units by
        /// dividing by sx and sy and truncating.
        /// </summary>
        private void GetCanvasSize(double sx, double sy, out int width, out int height)
        {
            Canvas2 canvas = (Canvas2)_canvas;
            width = (int)(canvas.ActualWidth / sx);
            height = (int)(canvas.ActualHeight / sy);
        }

        /// <summary>
        /// Infinite WPF maximums become 0, the value Layout reads as no limit.
        /// </summary>
        private static void GetWpfMaximumSize(Object component, Dim max, double sx, double sy)
        {
            System.Windows.FrameworkElement ui = (System.Windows.FrameworkElement)component;
            max.Width = double.IsInfinity(ui.MaxWidth) ? 0 : (int)(ui.MaxWidth / sx);
            max.Height = double.IsInfinity(ui.MaxHeight) ? 0 : (int)(ui.MaxHeight / sy);
        }

        /// <summary>
        /// Converts grid units back by multiplying by sx and sy, then sets the element's Width and
        /// Height and its Canvas.Top and Canvas.Left offset by the canvas padding. An axis that
        /// floats is left untouched.
        /// </summary>
        private void PlaceOnCanvas(Object component, int posX, int posY, int preferredWidth, int preferredHeight, double sx, double sy, bool isAlignX, bool isAlignY)
        {
            Canvas2 canvas = (Canvas2)_canvas;
            System.Windows.FrameworkElement ui = (System.Windows.FrameworkElement)component;
            ui.Width = preferredWidth * sx;
            ui.Height = preferredHeight * sy;
            if (!isAlignY)
                System.Windows.Controls.Canvas.SetTop(ui, posY * sy + canvas.Padding.Top);
            if (!isAlignX)
                System.Windows.Controls.Canvas.SetLeft(ui, posX * sx + canvas.Padding.Left);
        }

        /// <summary>
        /// Lists every component whose alignXWith or alignYWith resolves to non-null. Because it
        /// walks every cell, a spanning component is added once per covered cell; the lists are
        /// only used for Contains checks.
        /// </summary>
        private void GetFloatingObjects(Data prefData, List<Object> alignX, List<Object> alignY)
        {
            for (int row = 0; row < prefData.rows; row++)
            {
                for (int col = 0; col < prefData.cols; col++)
                {
                    Object[] componentArr = prefData.arr[row, col];

                    for (int i = 0; i < componentArr.Length; i++)
                    {
                        Object o = componentArr[i];

                        Object _alignYWith = getAlignYWith(o, row, col);
                        if (_alignYWith != null)
                            alignY.Add(o);

                        Object _alignXWith = getAlignXWith(o, row, col);
                        if (_alignXWith != null)
                            alignX.Add(o);
                    }
                }
            }
        }

        /// <summary>
        /// Set while a delayed layout is queued, and requests arriving meanwhile are ignored.
        /// Layout clears it, or sleepThenLayout does when the control has gone away.
        /// </summary>
        private bool layoutPending = false;

        /// <summary>
        /// WinForms entry point. Requests are dropped while one is pending, or while the control
        /// has no form or no handle. Returning false tells WinForms that the parent need not lay
        /// out again.
        /// </summary>
        public override bool Layout(Object container, LayoutEventArgs layoutEventArgs)
        {
            Control control = (Control)container;

            if (layoutPending || control.FindForm() == null || !control.IsHandleCreated)
            {
                return false;
            }

            // Coalescing applies when the instance override is true, or when it is null and the
            // global switch is on. Otherwise layout runs immediately on the calling thread.
            if ((GlobalOptimizeLayoutSpeed && OptimizeLayoutSpeed == null) || (OptimizeLayoutSpeed != null && OptimizeLayoutSpeed.Value))
            {
                layoutPending = true;
                ThreadPool.QueueUserWorkItem(callSleepThenLayout, container);
            }
            else
            {
                Layout();
            }

            return false;
        }

        /// <summary>
        /// Runs on a thread-pool thread and posts Layout to the control's thread after the delay.
        /// If the control is disposed or has lost its handle, it only clears layoutPending, so
        /// later requests are not blocked.
        /// </summary>
        private void sleepThenLayout(Object container)
        {
            Thread.Sleep(GlobalOptimizeSleepTimeMillis);
            Control c = (Control)container;
            if (c.IsDisposed || !c.IsHandleCreated)
                layoutPending = false;
            else
                c.BeginInvoke(callLayout);
        }

        /// <summary>
        /// Drops all per-component, per-row and per-column parameters and removes the alignWith
        /// references from the three default sets. Other default values, NumRows and NumCols are
        /// kept.
        /// </summary>
        public void Clear()
        {
            ParamDefault.alignXWith = null;
            ParamDefault.alignYWith = null;
            ParamDefaultRow.alignXWith = null;
            ParamDefaultRow.alignYWith = null;
            ParamDefaultCol.alignXWith = null;
            ParamDefaultCol.alignYWith = null;
            Row.Clear();
            Col.Clear();
            controlParamHT.Clear();
        }

        /// <summary>
        /// Truncates each value, carrying the dropped fractions forward and adding one wherever the
        /// carry reaches 0.5. It writes the integers back into arr and returns their total.
        /// Example: 1.4, 1.4, 1.4 become 1, 2, 1, with total 4.
        /// </summary>
        private static int round(double[] arr)
        {
            int total = 0;
            double d = 0;
            int[] ret = new int[arr.Length];

            for (int i = 0; i < arr.Length; i++)
            {
                int x = (int)arr[i];
                d += arr[i] - x;
                arr[i] = x;
                total += x;
                if (d >= 0.5)
                {
                    d--;
                    arr[i]++;
                    total++;
                }
            }

            return total;
        }

        /// <summary>
        /// Uses the same carried rounding as round, but returns a new array and leaves arr
        /// unchanged. For example, 2.5, 2.5 become 3, 2.
        /// </summary>
        private static int[] doubleToInt(double[] arr)
        {
            double d = 0;
            int[] ret = new int[arr.Length];

            for (int i = 0; i < arr.Length; i++)
            {
                int x = (int)arr[i];
                ret[i] = x;
                d += arr[i] - x;
                if (d >= 0.5)
                {
                    d--;
                    ret[i]++;
                }
            }

            return ret;
        }

        /// <summary>
        /// The size of a WPF element in pixels, for getSizeArrays.
        /// </summary>
        private static void GetWpfSize(Object component, SizeType size, RCParam p, double sx, double sy, ref int w, ref int h)
        {
            System.Windows.FrameworkElement control = (System.Windows.FrameworkElement)component;

            // The preferred size comes from IPreferredSize when the element implements it,
            // otherwise from DesiredSize. It is raised to MinWidth and MinHeight before
            // conversion, and prefWidth and prefHeight then replace the converted values outright,
            // without a minimum clamp.
            if (size == SizeType.Preferred)
            {
                System.Windows.Size wpfSize;
                if (control is IPreferredSize)
                {
                    IPreferredSize preferredSize = (IPreferredSize)control;
                    wpfSize = preferredSize.PreferredSize;
                }
                else
                {
                    wpfSize = control.DesiredSize;
                }

                if (wpfSize.Width < control.MinWidth)
                    wpfSize.Width = control.MinWidth;
                if (wpfSize.Height < control.MinHeight)
                    wpfSize.Height = control.MinHeight;

                w = (int)(wpfSize.Width / sx);
                h = (int)(wpfSize.Height / sy);


                // now factor-in from p.prefWidth and also from p.prefHeight
                if (p != null)
                {
                    if (p.prefWidth.HasValue)
                        w = p.prefWidth.Value;

                    if (p.prefHeight.HasValue)
                        h = p.prefHeight.Value;
                }
            }
            else if (size == SizeType.Minimum)
            {
                w = (int)(control.MinWidth / sx);
                h = (int)(control.MinHeight / sy);
            }
            else if (size == SizeType.Maximum)
            {
                w = (int)(control.MaxWidth / sx);
                h = (int)(control.MaxHeight / sy);
            }
        }

        /// <summary>
        /// True when the Mono runtime type exists, which makes getSizeArrays use MonoPreferredSize
        /// for WinForms controls.
        /// </summary>
        static readonly bool isMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Mono's Windows Forms gives check boxes, radio buttons and buttons their default size as
        /// preferred size, whatever their text, and a numeric up-down almost none; these are
        /// measured here as Windows measures them.
        /// </summary>
        private static Size MonoPreferredSize(Control control)
        {
            // Plain check boxes and radio buttons are sized from the measured text plus fixed
            // allowances and padding. Other buttons with text take the larger of their own
            // preferred size and text plus allowances. Up-down controls keep their width and get
            // at least a font-based height, and everything else uses PreferredSize.
            Size s = control.PreferredSize;
            Size text = TextRenderer.MeasureText(control.Text, control.Font);
            Padding pad = control.Padding;
            if (control is CheckBox && ((CheckBox)control).Appearance == Appearance.Normal || control is RadioButton)
                return new Size(text.Width + 20 + pad.Horizontal, Math.Max(text.Height, 13) + 4 + pad.Vertical);
            if (control is ButtonBase && control.Text.Length > 0)
                return new Size(Math.Max(s.Width, text.Width + 16 + pad.Horizontal), Math.Max(s.Height, text.Height + 8 + pad.Vertical));
            if (control is UpDownBase)
                return new Size(control.Width, Math.Max(control.Height, control.Font.Height + 7));
            return s;
        }

        /// <summary>
        /// Measures each component once, then sizes each track as the largest share any component
        /// puts into it. A component's share of a cell is its size plus insets, times its cover
        /// fraction: the wd or hd entry for that offset if given, otherwise an even split. For
        /// example, a component 200 wide over 2 columns puts 100 in each.
        /// </summary>
        private void getSizeArrays(Data data, SizeType size, double sx, double sy)
        {
            int n = controlList.Count;

            Dictionary<Object, Dim> dim = new Dictionary<object, Dim>();

            for (int i = 0; i < n; i++)
            {
                Object component = controlList[i];

                int w = 0;
                int h = 0;

                RCParam p = get(component);

                if (!(component is Control))
                    GetWpfSize(component, size, p, sx, sy, ref w, ref h);
                else
                {
                    Control control = (Control)component;
                    // Disposed controls count as 0 x 0, so they neither widen tracks nor get
                    // queried further.
                    if (control.IsDisposed)
                    {
                        dim[component] = new Dim(0, 0);
                        continue;
                    }

                    if (size == SizeType.Preferred)
                    {
                        RCParam p2 = get(component);
                        // For WinForms controls, the prefWidth and prefHeight overrides are
                        // applied before the MinimumSize clamp, so an override below the minimum
                        // is raised. WPF elements apply the overrides after their clamp.
                        Size s = isMono ? MonoPreferredSize(control) : control.PreferredSize;
                        if (p2 != null && p2.prefWidth.HasValue)
                            s.Width = p2.prefWidth.Value;
                        if (p2 != null && p2.prefHeight.HasValue)
                            s.Height = p2.prefHeight.Value;

                        Size ms = control.MinimumSize;
                        if (s.Width < ms.Width)
                            s.Width = ms.Width;
                        if (s.Height < ms.Height)
                            s.Height = ms.Height;

                        w = s.Width;
                        h = s.Height;
                    }
                    else if (size == SizeType.Minimum)
                    {
                        Size s = control.MinimumSize;
                        w = s.Width;
                        h = s.Height;
                    }
                    else if (size == SizeType.Maximum)
                    {
                        Size s = control.MaximumSize;
                        w = s.Width;
                        h = s.Height;
                    }
                }

                dim[component] = new Dim(w, h);
            }

            double[] rowh = new double[data.rows];
            double[] colw = new double[data.cols];

            for (int row = 0; row < data.rows; row++)
            {
                for (int col = 0; col < data.cols; col++)
                {
                    Object[] arr = data.arr[row, col];
                    for (int i = 0; i < arr.Length; i++)
                    {
                        Dim d = dim[arr[i]];

                        Coord loc = data.locHT[arr[i]];
                        Insets insets = this.getInsets(arr[i], loc.Y, loc.X);

                        double coverwd = 1;
                        double coverhd = 1;

                        RCParam p = get(arr[i]);
                        if (p != null && p.cover != null)
                        {
                            coverwd = p.cover.wd != null ? p.cover.wd[col - loc.X] : 1.0 / p.cover.w;
                            coverhd = p.cover.hd != null ? p.cover.hd[row - loc.Y] : 1.0 / p.cover.h;
                        }

                        // Ignored minimums count as 0 and ignored maximums as Int32.MaxValue;
                        // insets are still added in both cases.
                        bool ignore = false;
                        if (size == SizeType.Minimum)
                            ignore = this.getIgnoreMinSize(arr[i], loc.Y, loc.X);
                        else if (size == SizeType.Maximum)
                            ignore = this.getIgnoreMaxSize(arr[i], loc.Y, loc.X);
                        double w = ((ignore ? (size == SizeType.Minimum ? 0 : Int32.MaxValue) : d.Width) + insets.left + insets.right) * coverwd;
                        double h = ((ignore ? (size == SizeType.Minimum ? 0 : Int32.MaxValue) : d.Height) + insets.top + insets.bottom) * coverhd;

                        if (w > colw[col]) colw[col] = w;
                        if (h > rowh[row]) rowh[row] = h;
                    }
                }
            }

            // The results go into data, replacing any arrays from an earlier measurement.
            data.dim = dim;
            data.colw = colw;
            data.rowh = rowh;
        }
    }
}
