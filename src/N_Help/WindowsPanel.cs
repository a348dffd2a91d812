/*
 * Edits the CHM's help windows on deep copies of the settings, so nothing changes until
 * ApplyValues. InitFields copies the windows in, and ApplyValues copies them back out. Select
 * keeps the detail panel and the current window in step: it first flushes the panel's edits into
 * the outgoing window, then shows the new one. RefreshNames rebuilds the window list and the
 * default-window combo after every change. While it does, isAdjusting stops the list's own
 * selection events from re-entering Select.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Quarelix.Core.UI;
using Quarelix.NüHelp.CHM;

namespace Quarelix.NüHelp
{
    /// <summary>
    /// The Windows tab: the help windows of the CHM, in order, with Add and Remove, the default
    /// window, and CHMWindowDetailPanel for the selected one. It edits copies, so the settings it
    /// was given change only through ApplyValues.
    /// </summary>
    public class WindowsPanel : Pane
    {
        /// <summary>
        /// Drives Copy. Only what XmlSerializer writes, the public read/write members of CHMWindow,
        /// survives a copy.
        /// </summary>
        static readonly XmlSerializer windowSerializer = new XmlSerializer(typeof(CHMWindow));

        List<CHMWindow> windows = new List<CHMWindow>();
        List<string> allFiles = new List<string>();
        CHMWindow selected = null;
        string defaultWindow = "";
        /// <summary>
        /// True only inside RefreshNames. Clearing the list and setting SelectedIndex there raise
        /// SelectedIndexChanged, which must not call Select again.
        /// </summary>
        bool isAdjusting = false;

        Label lbDefaultWindow = new Label() { Text = "Default Window", AutoSize = true };
        ComboBoxT<string> comboDefaultWindow = new ComboBoxT<string>() { DropDownStyle = ComboBoxStyle.DropDownList, MinimumSize = new System.Drawing.Size(120, 0) };
        Button btnAdd = new Button() { Text = "Add", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        Button btnRemove = new Button() { Text = "Remove", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = false };
        ListBox listWindows = new ListBox() { IntegralHeight = false };
        CHMWindowDetailPanel panelDetail = new CHMWindowDetailPanel() { ReadOnly = true };

        public WindowsPanel()
        {
            RCLayout layout = new RCLayout(2);
            layout.OverallInsets = new Insets(10);
            layout.Col[1].expand = layout.Col[1].shrink = 1;
            layout.Row[1].expand = layout.Row[1].shrink = 1;
            layout[listWindows].fillY = 1;
            layout[listWindows].prefWidth = 120;
            ScrollPane scrollDetail = new ScrollPane(panelDetail, ScrollPane.SizeProperty.PreferredSize);
            layout.esf(scrollDetail);
            setLayout(layout);

            add(new Pane(lbDefaultWindow, comboDefaultWindow), new Pane(btnAdd, btnRemove));
            add(listWindows, scrollDetail);

            listWindows.SelectedIndexChanged += delegate { if (!isAdjusting) Select(listWindows.SelectedIndex); };
            btnAdd.Click += delegate
            {
                // A new window takes the first free name: main, main2, main3, ...
                string name = "main";
                // The loop tests "main" first and counts up only while the name is taken. With
                // main and main2 present, it yields main3.
                for (int i = 2; windows.Any(w => w.Name == name); i++)
                    name = "main" + i;
                windows.Add(new CHMWindow() { Name = name });
                // Select flushes the edits of the window shown before, then shows the new one.
                Select(windows.Count - 1);
            };
            btnRemove.Click += delegate
            {
                int i = windows.IndexOf(selected);
                if (i < 0) return;
                string name = selected.Name;
                windows.RemoveAt(i);
                // With selected cleared, the Flush inside Select skips the removed window.
                selected = null;
                // The next window moves into the same position, or the new last one is taken when
                // the last was removed. Removing index 2 of three selects index 1. With none left,
                // -1 makes the panel read-only.
                Select(Math.Min(i, windows.Count - 1));
                // When no default is selected after the removal, the first remaining window
                // becomes the default.
                if (comboDefaultWindow.SelectedItem == null && windows.Count > 0)
                    comboDefaultWindow.SelectedItem = windows[0].Name;
            };
        }

        private static CHMWindow Copy(CHMWindow w)
        {
            using (StringWriter sw = new StringWriter())
            {
                // The round trip yields an object that shares no references with w.
                windowSerializer.Serialize(sw, w);
                using (StringReader sr = new StringReader(sw.ToString()))
                    return (CHMWindow)windowSerializer.Deserialize(sr);
            }
        }

        /// <summary>
        /// Writes the edits of the selected window into it, and keeps the default window's name in
        /// step when that window was renamed.
        /// </summary>
        private void Flush()
        {
            if (selected == null) return;
            string oldName = selected.Name;
            panelDetail.ApplyValues(selected);
            string defaultName = comboDefaultWindow.SelectedItem;
            // If the selected window was renamed while it was the default, the default follows it
            // to the new name.
            if (oldName != selected.Name && defaultName == oldName)
                defaultName = selected.Name;
            RefreshNames(defaultName);
        }

        private void RefreshNames(string defaultName)
        {
            isAdjusting = true;
            // Is -1 when nothing is selected, which leaves the list without a selection.
            int index = windows.IndexOf(selected);
            listWindows.Items.Clear();
            foreach (CHMWindow w in windows)
                listWindows.Items.Add(w.Name);
            listWindows.SelectedIndex = index;
            comboDefaultWindow.AddRange(windows.Select(w => w.Name), true, false);
            // A name matching no window is not selected, so the combo keeps what it had.
            if (windows.Any(w => w.Name == defaultName))
                comboDefaultWindow.SelectedItem = defaultName;
            isAdjusting = false;
            btnRemove.Enabled = selected != null;
        }

        /// <summary>
        /// Shows the window at index in the detail panel, which is read-only when there is none.
        /// </summary>
        private void Select(int index)
        {
            // Must come before selected changes, or the outgoing window's edits would be lost or
            // land on the new one.
            Flush();
            selected = index >= 0 && index < windows.Count ? windows[index] : null;
            if (selected != null)
                panelDetail.InitFields(selected, allFiles);
            panelDetail.ReadOnly = selected == null;
            RefreshNames(comboDefaultWindow.SelectedItem);
        }

        public void InitFields(Settings s, List<string> allFiles)
        {
            this.allFiles = allFiles;
            // Kept for ApplyValues, for when the combo has nothing selected.
            defaultWindow = s.CHMOptions.DefaultWindow;
            windows = s.CHMOptions.Windows.Select(Copy).ToList();
            // Stops the Flush inside Select from writing the panel's values into a copy from
            // earlier settings.
            selected = null;
            // Fills the combo with the settings' default first, because Select reads the default
            // back from the combo.
            RefreshNames(s.CHMOptions.DefaultWindow);
            Select(windows.Count > 0 ? 0 : -1);
        }

        public void ApplyValues(Settings s)
        {
            // Saves edits still sitting in the panel for the window shown.
            Flush();
            s.CHMOptions.Windows.Clear();
            // Copied again, so later edits in this panel do not reach the settings.
            s.CHMOptions.Windows.AddRange(windows.Select(Copy));
            // With no window to choose, the name stays as it was given.
            s.CHMOptions.DefaultWindow = comboDefaultWindow.SelectedItem ?? defaultWindow;
        }
    }
}
