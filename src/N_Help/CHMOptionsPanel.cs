/*
 * Hosts the CHM option pages as seven tabs, each page docked to fill its tab and tagged with its
 * own help link. InitFields and ApplyValues pass the same Settings object to every page, so each
 * page reads and writes only its own part of the settings. The Options and Windows pages also
 * receive the list of all files. GetPreferredSize reports the tab control's preferred size.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Quarelix.Core.UI;
using Quarelix.Core.Utils;

namespace Quarelix.NüHelp
{
  public class CHMOptionsPanel : Panel, IHelpURL
  {
    /// <summary>
    /// The help link for the panel as a whole; each tab page carries its own link through TP.
    /// </summary>
    public string HelpURL { get { return HelpConstants.CHMOptions; } }

    TabControl tabControl = new TabControl2();

    TabPage tpOptions = new TP("Options", HelpConstants.Options);
    TabPage tpHtml = new TP("HTML", HelpConstants.HTML);
    TabPage tpFonts = new TP("Fonts && Styles", HelpConstants.Fonts);
    TabPage tpEncodings = new TP("Encodings", HelpConstants.Encodings);
    TP tpExtraFiles = new TP("Extra Files", HelpConstants.ExtraFiles);
    TabPage tpWindows = new TP("Windows", HelpConstants.Windows);
    TabPage tpAdvanced = new TP("Advanced", HelpConstants.AdvancedOptions);

    /// <summary>
    /// Each page panel docks to fill its tab, so it resizes along with the tab control.
    /// </summary>
    OptionsPanel panelOptions = new OptionsPanel() { Dock = DockStyle.Fill };
    HtmlPanel panelHtml = new HtmlPanel() { Dock = DockStyle.Fill };
    FontsPanel panelFonts = new FontsPanel() { Dock = DockStyle.Fill };
    EncodingsPanel panelEncodings = new EncodingsPanel() { Dock = DockStyle.Fill };
    ExtraFilesPanel panelExtraFiles = new ExtraFilesPanel() { Dock = DockStyle.Fill };
    WindowsPanel panelWindows = new WindowsPanel() { Dock = DockStyle.Fill };
    AdvancedOptionsPanel panelAdvanced = new AdvancedOptionsPanel() { Dock = DockStyle.Fill };

    public CHMOptionsPanel()
      : base()
    {
      tpOptions.Controls.Add(panelOptions);
      tpHtml.Controls.Add(panelHtml);
      tpFonts.Controls.Add(panelFonts);
      tpEncodings.Controls.Add(panelEncodings);
      tpExtraFiles.Controls.Add(panelExtraFiles);
      tpWindows.Controls.Add(panelWindows);
      tpAdvanced.Controls.Add(panelAdvanced);

      // Tabs appear in the order they are added here.
      tabControl.TabPages.Add(tpOptions);
      tabControl.TabPages.Add(tpHtml);
      tabControl.TabPages.Add(tpFonts);
      tabControl.TabPages.Add(tpEncodings);
      tabControl.TabPages.Add(tpExtraFiles);
      tabControl.TabPages.Add(tpWindows);
      tabControl.TabPages.Add(tpAdvanced);

      RCLayout layout = new RCLayout(1);
      layout.esf(tabControl);

      Pane panel = new Pane(layout);
      panel.add(tabControl);
      panel.Dock = DockStyle.Fill;
      Controls.Add(panel);
    }

    /// <summary>
    /// The proposed size is ignored, so the panel asks for whatever the tab control prefers.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
      return tabControl.PreferredSize;
    }

    public void InitFields(Settings s, List<string> allFiles)
    {
      panelHtml.InitFields(s);
      panelEncodings.InitFields(s);
      panelExtraFiles.InitFields(s);
      panelFonts.InitFields(s);
      // Only the Options and Windows pages need the file list.
      panelOptions.InitFields(s, allFiles);
      panelWindows.InitFields(s, allFiles);
      panelAdvanced.InitFields(s);
    }

    /// <summary>
    /// Every page writes its values into the same Settings object; the Advanced page also sets
    /// CHMOptions.HHPAppendText.
    /// </summary>
    public void ApplyValues(Settings s)
    {
      panelHtml.ApplyValues(s);
      panelEncodings.ApplyValues(s);
      panelExtraFiles.ApplyValues(s);
      panelFonts.ApplyValues(s);
      panelOptions.ApplyValues(s);
      panelWindows.ApplyValues(s);
      panelAdvanced.ApplyValues(s);
    }

    private class TP : TabPage, IHelpURL
    {
      /// <summary>
      /// Passes the name to TabPage as the tab text and keeps the help link for IHelpURL.
      /// </summary>
      public TP(string name, string helpURL) : base(name) { HelpURL = helpURL; }

      public string HelpURL { get; private set; }
    }
  }
}
