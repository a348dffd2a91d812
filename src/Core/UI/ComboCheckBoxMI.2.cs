using System.Collections.Generic;
using System.Windows.Forms;
using Quarelix.Core.UI.Internal;

namespace Quarelix.Core.UI {
  /// <summary>
  /// Non-generic form over object items; toggles may be null.
  /// </summary>
  public class ComboCheckBoxMI : ComboCheckBoxMI<object> {
    public ComboCheckBoxMI(IEnumerable<object> items, bool @checked = false, IEnumerable<ToggleAttribute> toggles=null)
      : base(items, @checked, toggles) { }
  }

  public class ComboCheckBox : ComboCheckBoxMI {
    /// <summary>
    /// Takes an IList and never passes toggles; use ComboCheckBoxMI to supply them.
    /// </summary>
    public ComboCheckBox(IList<object> items, bool @checked = false) : base(items, @checked, null) { }
  }

}
