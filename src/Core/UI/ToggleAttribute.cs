/*
 * A field attribute that carries a group id, four ulong masks for checks, unchecks, enables and
 * disables, an AllowUncheck flag and tooltip text. It only stores these values.
 */
using System;

namespace Quarelix.Core.UI {
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public class ToggleAttribute : Attribute {
    int groupId;
    ulong unchecks;
    ulong checks;
    ulong disables;
    ulong enables;
    bool allowUncheck;
    string toolTip;

    public int GroupId {
      get { return groupId; }
      set { groupId = value; }
    }

    public ulong Unchecks {
      get { return unchecks; }
      set { unchecks = value; }
    }

    public ulong Checks {
      get { return checks; }
      set { checks = value; }
    }

    public ulong Disables {
      get { return disables; }
      set { disables = value; }
    }

    public ulong Enables {
      get { return enables; }
      set { enables = value; }
    }

    public bool AllowUncheck {
      get { return allowUncheck; }
      set { allowUncheck = value; }
    }

    public string ToolTip {
      get { return toolTip; }
      set { toolTip = value; }
    }

    public ToggleAttribute() { }

    /// <summary>
    /// AllowUncheck stays false and ToolTip stays null unless they are set as named properties.
    /// </summary>
    public ToggleAttribute(int groupId, ulong checks, ulong unchecks, ulong enables, ulong disables) {
      this.GroupId = groupId;
      this.Checks = checks; this.Unchecks = unchecks;
      this.Enables = enables; ; this.Disables = disables;
    }
  }

}
