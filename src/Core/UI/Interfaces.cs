using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Quarelix.Core.UI
{
    /// <summary>
    /// The library's own input controls; IsEditField marks a control the user edits.
    /// </summary>
    public interface IControl2
    {
        bool IsEditField { get; set; }
    }

    /// <summary>
    /// Turns a combo item into the text that is drawn and measured for it.
    /// </summary>
    public interface ITextFormatter
    {
        string getText(object o);
    }

    /// <summary>
    /// Non-generic handle on any ComboCheckBoxBase.
    /// </summary>
    public interface IComboCheckBox
    {
        IList<object> CheckedObjects { get; }
        void RefreshComboText();
        void RefreshDropDown();
    }

    /// <summary>
    /// A control that shows its own, already formatted tool tip.
    /// </summary>
    public interface ISetToolTip
    {
        void SetToolTip(string text, bool wrap);
    }

    /// <summary>
    /// The pop-up list of a ComboCheckBox, as ComboCheckBoxBase sees it.
    /// </summary>
    public interface IComboCheckBoxDropMenu : IWin32Window, IDisposable
    {
        bool Enabled { get; set; }
        Color ForeColor { get; set; }
        bool Visible { get; set; }
        Font Font { get; set; }
        void SuspendLayout();
        void ResumeLayout(bool performLayout);
    }

    /// <summary>
    /// The item store of a ComboCheckBox: items with a check state each.
    /// </summary>
    public interface IComboCheckBoxItemCollection<T>
    {
        bool GetIndexChecked(int index);
        void SetIndexChecked(int index, bool @checked);
        bool GetItemChecked(T item);
        void SetItemChecked(T item, bool @checked);
        CheckState GetIndexCheckState(int index);
        void SetIndexCheckState(int index, CheckState state);
        CheckState GetItemCheckState(T item);
        void SetItemCheckState(T item, CheckState state);
        void AddRange(IEnumerable<T> items, bool @checked = false, IEnumerable<ToggleAttribute> toggles = null);
        void Add(T item, bool @checked = false);
        void Clear();
        IList<T> CheckedItems { get; }
        IList<T> UncheckedItems { get; }
        IList<T> AllItems { get; }
        IList<int> CheckedIndices { get; set; }
        int Count { get; }
        int CheckedItemCount { get; }
        T this[int index] { get; }
    }

    /// <summary>
    /// Non-generic part of the library's button dialogs.
    /// </summary>
    public interface IDialog
    {
        bool IsSaveRequired { get; }
    }

    /// <summary>
    /// Dialog content that can tell whether it holds unsaved edits.
    /// </summary>
    public interface IUserEditable
    {
        bool IsSaveRequired { get; }
    }

    /// <summary>
    /// A panel that wraps one real input control; tool tips go to the wrapped control.
    /// </summary>
    public interface IControlWrapper
    {
        Control ContentControl { get; }
    }

    /// <summary>
    /// Marks tool strip items that share the strip's leftover width.
    /// </summary>
    public interface IToolStripSpringItem
    {
    }

    /// <summary>
    /// The layout managers that a LayoutPanel hosts.
    /// </summary>
    public interface ILayoutManager
    {
        Size PreferredSize { get; }
        Size MinimumSize { get; }
        object Host { get; set; }
        Insets OverallInsets { get; set; }
        double OverallAlignX { get; set; }
        double OverallAlignY { get; set; }
        void Layout();
    }

    public delegate void ItemCheckEventHandler2<T>(object sender, ItemCheckEventArgs2<T> e);

    /// <summary>
    /// Raised when a dialog button is pressed: the dialog, its result and the source passed to Show.
    /// </summary>
    public delegate void DialogEvent(Form2 dialog, DialogResult r, object src);

    /// <summary>
    /// How BitmapUtil measures and draws text: System.Drawing.Graphics or the GDI TextRenderer.
    /// </summary>
    public enum DrawMethod
    {
        Graphics,
        TextRenderer
    }

    /// <summary>
    /// Orientation of a Pane or a WrapLayout.
    /// </summary>
    public enum LayoutDirection
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Axis of a pixel/point conversion.
    /// </summary>
    public enum LengthDirection
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// What the find panel's Escape button and the Esc key do.
    /// </summary>
    public enum FindTextPanelEscapeButtonOption
    {
        None,
        Hide,
        Close
    }
}

namespace Quarelix.Core.UI.Internal
{
    /// <summary>
    /// Marker of the namespace that holds the ComboCheckBox internals.
    /// </summary>
    static class InternalNamespace { }
}

namespace Quarelix.Core.UI.WPF
{
    /// <summary>
    /// A WPF element hosted in an RCLayout that reports its own preferred size.
    /// </summary>
    public interface IPreferredSize
    {
        System.Windows.Size PreferredSize { get; }
    }
}
