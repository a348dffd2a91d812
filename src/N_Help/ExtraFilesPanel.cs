/*
 * Edits two string lists from the settings, the extra files and the CHM merge files, each in a
 * group box stacked in one column. InitFields hands the settings' lists to the list panels, and
 * ApplyValues replaces the contents of both settings lists with the panels' entries.
 */
using System.Collections.Generic;
using System.Linq;
using Quarelix.Core.UI;
using System.Windows.Forms;

namespace Quarelix.NüHelp
{
    public class ExtraFilesPanel : Pane
    {
        private GroupBox2 gbExtraFiles;
        private GroupBox2 gbMergeCHMFiles;

        private ListPanel panelExtraFiles = new ListPanel();
        private ListPanel panelMergeCHMFiles = new ListPanel();

        public ExtraFilesPanel()
        {
            gbExtraFiles = new GroupBox2(panelExtraFiles, "Extra Files");
            gbMergeCHMFiles = new GroupBox2(panelMergeCHMFiles, "Merge CHM Files");

            RCLayout lay = new RCLayout(1);
            this.setLayout(lay);
            lay.OverallInsets = new Insets(10);
            lay.Col[0].expand = 1;
            lay.Col[0].shrink = 1;
            // The two group boxes split any extra or missing height equally.
            lay.Row[0].expand = 0.5;
            lay.Row[0].shrink = 0.5;
            lay.Row[1].expand = 0.5;
            lay.Row[1].shrink = 0.5;
            lay.ParamDefault.fillX = 1;
            lay.ParamDefault.fillY = 1;

            add(gbExtraFiles);
            add(gbMergeCHMFiles);
        }

        public void InitFields(Settings s)
        {
            panelExtraFiles.List = s.ExtraFiles;
            panelMergeCHMFiles.List = s.CHMOptions.MergeFiles;
        }

        public void ApplyValues(Settings s)
        {
            // Both lists are cleared before refilling, so entries removed in the panels are also
            // removed from the settings.
            s.ExtraFiles.Clear();
            s.CHMOptions.MergeFiles.Clear();
            s.ExtraFiles.AddRange(panelExtraFiles.List.Cast<string>());
            s.CHMOptions.MergeFiles.AddRange(panelMergeCHMFiles.List.Cast<string>());
        }
    }
}
