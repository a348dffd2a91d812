using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Quarelix.Core.UI;

namespace Quarelix.NüHelp
{
    /// <summary>
    /// The Windows tab of the options: the help windows of the CHM and the default one.
    /// </summary>
    public class WindowsPanel : Pane
    {
        public void InitFields(Settings s, List<string> allFiles)
        {
        }

        public void ApplyValues(Settings s)
        {
        }
    }
}
