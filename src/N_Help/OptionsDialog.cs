/*
 * Dialog for editing CHM settings in a CHMOptionsPanel, with a File menu to open, save and save-as
 * settings files and a list of recently used files under Open. InitFields loads a Settings object
 * into the panel and keeps its XML as a baseline. CheckSave compares the panel's values against
 * that baseline and asks whether to save before another file replaces them. Every open or save
 * moves the file to the front of the shared recent list and rebuilds the menu from that list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

using Quarelix.Core.IO;
using Quarelix.Core.UI;

namespace Quarelix.NüHelp
{
    public class OptionsDialog : Dialog<CHMOptionsPanel>
    {
        /// <summary>
        /// With no file the placeholder is empty and Trim drops the trailing space, giving "CHM
        /// Options". InitFields fills in " - " and the file name.
        /// </summary>
        private static readonly String TITLE = "CHM Options {0}";

        MenuStrip menuBar = new MenuStrip();
        ToolStripMenuItem miFile = new ToolStripMenuItem() { Text = "CHM Options &File" };
        ToolStripMenuItem miOpen = new ToolStripMenuItem("&Open...", Quarelix.NüHelp.Properties.Resources.Open) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        ToolStripMenuItem miSave = new ToolStripMenuItem("&Save", Quarelix.NüHelp.Properties.Resources.Save) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        ToolStripMenuItem miSaveAs = new ToolStripMenuItem("Save &As...", Quarelix.NüHelp.Properties.Resources.SaveAs) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText };
        OpenFileDialog dialogOpen = null;
        SaveFileDialog dialogSave = null;

        /// <summary>
        /// Passed back to the panel each time another settings file is loaded.
        /// </summary>
        List<string> AllFilenames = new List<string>();

        /// <summary>
        /// XML of the settings last loaded or saved, used as the baseline for detecting unsaved
        /// edits.
        /// </summary>
        string CurrentOrigXML = "";

        /// <summary>
        /// The settings whose FilePath a plain Save writes to. InitFields replaces them.
        /// </summary>
        Settings current;
        public Settings Current { get { return current; } set { current = value; } }

        public OptionsDialog() : base(new CHMOptionsPanel(), MessageBoxButtons.OKCancel, false, false)
        {
            this.Text = String.Format(TITLE, "").Trim();

            Current = new Settings();

            // ---------------------------------

            miFile.DropDown.Items.Add(miOpen);
            // Open, Save and Save As share one click handler, which tells them apart by sender.
            // Open also carries a dropdown of recent files that is handled separately.
            miFile.DropDown.Items.Add(miSave);
            miFile.DropDown.Items.Add(miSaveAs);

            miOpen.ImageScaling = ToolStripItemImageScaling.None;
            miSave.ImageScaling = ToolStripItemImageScaling.None;
            miSaveAs.ImageScaling = ToolStripItemImageScaling.None;
            
            menuBar.Items.Add(miFile);
            menuBar.ImageScalingSize = new System.Drawing.Size(32, 32);
            menuBar.GripStyle = ToolStripGripStyle.Hidden;

            // ------------------------------------------

            miOpen.Click += new EventHandler(menuItem_Click);
            miSave.Click += new EventHandler(menuItem_Click);
            miSaveAs.Click += new EventHandler(menuItem_Click);
            miOpen.DropDownItemClicked += new ToolStripItemClickedEventHandler(miOpen_DropDownItemClicked);

            // -------------------------------------------

            this.Controls.Add(menuBar);
            this.MainMenuStrip = menuBar;

            // The recent-files dropdown is filled from the shared list as soon as the dialog is
            // built.
            refreshRecentFilesMenu();
        }

        /// <summary>
        /// Call this after loading or creating settings. It resets the title, fills the panel and
        /// takes a new baseline, so the values shown count as unchanged.
        /// </summary>
        public void InitFields(Settings s, List<string> allFiles)
        {
            string path = "";
            if (!String.IsNullOrEmpty(s.FilePath)) path = " - " + System.IO.Path.GetFileName(s.FilePath);
            this.Text = String.Format(TITLE, path).Trim();

            Content.InitFields(s, allFiles);
            AllFilenames = allFiles;
            Quarelix.NüHelp.CHM.CHMOptions opt = s.CHMOptions;
            CurrentOrigXML = s.ToXML(null);
            Current = s;
        }

        public void ApplyValues(Settings s)
        {
            Content.ApplyValues(s);
        }

        /// <summary>
        /// Reads the panel into a fresh Settings and compares its XML with the baseline. If nothing
        /// changed it returns No without asking; otherwise it returns the user's Yes, No or Cancel,
        /// and Yes saves the panel values.
        /// </summary>
        public DialogResult CheckSave()
        {
            Settings temp = new Settings();
            Content.ApplyValues(temp);

            DialogResult ret = DialogResult.No;

            if (temp.ToXML(null) != CurrentOrigXML)
            {
                ret = MessageBox2.Show(this, "Save changes to current?", "Save Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

                if (ret == DialogResult.Yes)
                {
                    // Keeps the current path so that saving overwrites the file being edited.
                    temp.FilePath = Current.FilePath;
                    temp.Save();
                }
            }

            return ret;
        }

        private void menuItem_Click(Object src, EventArgs e)
        {
            try
            {
                Settings temp;

                if (src == miOpen)
                {
                    // Closes the File menu before the modal file dialog appears.
                    miFile.DropDown.Close();
                    // The dialog is created on first use and reused afterwards. Dispose releases
                    // it.
                    if (dialogOpen == null)
                    {
                        dialogOpen = new OpenFileDialog();
                        dialogOpen.CheckFileExists = true;
                        dialogOpen.Title = "Open Settings";
                        dialogOpen.Filter = "Ini Files|*.ini";
                        if (!String.IsNullOrEmpty(SharedSettings.Default.SourceFolderIni)) dialogOpen.InitialDirectory = SharedSettings.Default.SourceFolderIni;
                        else dialogOpen.InitialDirectory = SettingsBase.DefaultFolder;
                    }

                    if (dialogOpen.ShowDialog(this.FindForm()) == DialogResult.OK)
                    {
                        // Unsaved changes are dealt with only after a file is chosen. Cancel at
                        // that point keeps the current values and loads nothing.
                        if (CheckSave() == DialogResult.Cancel) return;

                        SharedSettings.Default.SourceFolderIni = System.IO.Path.GetDirectoryName(dialogOpen.FileName);
                        temp = Settings.Load(dialogOpen.FileName);
                        InitFields(temp, AllFilenames);

                        addFilename(temp.FilePath);
                    }
                }
                else if (src == miSave || src == miSaveAs)
                {
                    // Save falls back to Save As when the current settings have never been given a
                    // file.
                    bool doSaveAs = (src == miSaveAs || String.IsNullOrEmpty(Current.FilePath));

                    if (doSaveAs)
                    {
                        if (dialogSave == null)
                        {
                            dialogSave = new SaveFileDialog();
                            dialogSave.OverwritePrompt = true;
                            dialogSave.Title = "Settings Save As";
                            dialogSave.Filter = "Ini Files|*.ini";
                            if (!String.IsNullOrEmpty(SharedSettings.Default.SourceFolderIni)) dialogSave.InitialDirectory = SharedSettings.Default.SourceFolderIni;
                            else dialogSave.InitialDirectory = SettingsBase.DefaultFolder;
                        }

                        if (dialogSave.ShowDialog(this.FindForm()) != DialogResult.OK) return;

                        // Save As builds new settings from the panel under the chosen name and
                        // makes them current through InitFields before writing them.
                        temp = new Settings();
                        temp.FilePath = dialogSave.FileName;
                        ApplyValues(temp);
                        InitFields(temp, AllFilenames);

                        temp.Save();
                    }
                    else
                    {
                        ApplyValues(Current);
                        Current.Save();
                        // The saved values are now the ones that CheckSave compares with.
                        CurrentOrigXML = Current.ToXML(null);
                    }

                    // In both branches Current now names the saved file, which goes to the top of
                    // the recent list.
                    addFilename(Current.FilePath);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox2.ShowError(this, ex);
            }
        }

        /// <summary>
        /// Makes fn the most recent file, with the default settings file pinned above it. With the
        /// list [a, b], default D and fn b: removing b and D leaves [a]; inserting gives [b, a] and
        /// then [D, b, a]. A maximum of 2 trims this to [D, b].
        /// </summary>
        private void addFilename(string fn)
        {
            SharedSettings Default = SharedSettings.Default;

            Default.SourceFolderIni = System.IO.Path.GetDirectoryName(fn);

            // Both removals ignore case, so paths differing only in letter case are not listed
            // twice.
            Default.RecentIniFiles.RemoveAll(delegate(string t) { return String.Compare(t, fn, true) == 0; });
            Default.RecentIniFiles.RemoveAll(delegate(string t) { return String.Compare(t, Settings.Default.FilePath, true) == 0; });

            Default.RecentIniFiles.Insert(0, fn);
            if (String.Compare(fn, Settings.Default.FilePath, true) != 0) Default.RecentIniFiles.Insert(0, Settings.Default.FilePath);

            // Drops the oldest entries past the maximum. The Count check ends the loop on an empty
            // list even when the maximum is below zero.
            while (Default.RecentIniFiles.Count > Default.MaxRecentIniFiles && Default.RecentIniFiles.Count > 0)
            {
                Default.RecentIniFiles.RemoveAt(Default.RecentIniFiles.Count - 1);
            }

            refreshRecentFilesMenu();
        }

        /// <summary>
        /// Files that no longer exist are left out of the menu but stay in the shared list.
        /// </summary>
        private void refreshRecentFilesMenu()
        {
            miOpen.DropDown.Items.Clear();

            foreach (string s in SharedSettings.Default.RecentIniFiles)
            {
                if (System.IO.File.Exists(s))
                    miOpen.DropDown.Items.Add(s);
            }
        }

        /// <summary>
        /// A file can disappear after the menu was built. In that case the user may drop it from
        /// both the menu and the shared list.
        /// </summary>
        private void miOpen_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            try
            {
                // Unsaved changes are settled first, and Cancel leaves the current file loaded.
                if (CheckSave() == DialogResult.Cancel) return;

                string path = e.ClickedItem.Text;

                if (!System.IO.File.Exists(path))
                {
                    DialogResult dr = MessageBox2.Show(this, "The file no longer exists.  Remove from list?", "File Not Found", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (dr == DialogResult.Yes)
                    {
                        miOpen.DropDownItems.Remove(e.ClickedItem);

                        SharedSettings.Default.RecentIniFiles.RemoveAll(delegate(string t) { return String.Compare(t, e.ClickedItem.Text, true) == 0; });
                    }
                }
                else
                {
                    // The file moves to the front of the recent list before it is loaded and
                    // shown.
                    addFilename(path);

                    Settings temp = Settings.Load(path);
                    InitFields(temp, AllFilenames);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox2.ShowError(this, ex);
            }
        }

        /// <summary>
        /// Releases the file dialogs, which exist only if Open or Save As was used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (dialogOpen != null)
                {
                    dialogOpen.Dispose();
                    dialogOpen = null;
                }
                if (dialogSave != null)
                {
                    dialogSave.Dispose();
                    dialogSave = null;
                }
            }
        }
    }
}
