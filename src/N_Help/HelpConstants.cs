/*
 * Names the compiled help file and the topic pages inside it, and opens a chosen page through the
 * Windows Forms help viewer with the given form as owner.
 */
using System;
using System.Windows.Forms;

namespace Quarelix.NüHelp
{
    public static class HelpConstants
    {
        /// <summary>
        /// Every other constant here is a page inside this file, passed as the topic to ShowHelp.
        /// </summary>
        public static readonly string CHMFile = "QuickGuide.chm";
        public static readonly string About = "About.html";
        public static readonly string AdvancedOptions = "AdvancedOptions.html";
        public static readonly string Bad_File_Paths = "Bad-File-Paths.html";
        public static readonly string Blank_Headers = "Blank-Headers.html";
        public static readonly string CHMOptions = "CHMOptions.html";
        public static readonly string CommandLine = "CommandLine.html";
        public static readonly string Encodings = "Encodings.html";
        public static readonly string ExtraFiles = "ExtraFiles.html";
        public static readonly string File_Locked = "File-Locked.html";
        public static readonly string Fonts = "Fonts.html";
        public static readonly string Gibberish_in_TOC = "Gibberish-in-TOC.html";
        public static readonly string Help_File_Integration = "Help-File-Integration.html";
        public static readonly string How_It_Works = "How-It-Works.html";
        public static readonly string HTML = "HTML.html";
        public static readonly string Image_Quality = "Image-Quality.html";
        public static readonly string Index_Text_Not_Formatted_Correctly = "Index-Text-Not-Formatted-Correctly.html";
        public static readonly string Invariant_Names = "Invariant-Names.html";
        public static readonly string MainScreen = "MainScreen.html";
        public static readonly string Options = "Options.html";
        /// <summary>
        /// The fragment makes the viewer jump to the General_Options anchor inside Options.html
        /// rather than the top of the page.
        /// </summary>
        public static readonly string Options_General_Options = "Options.html#General_Options";
        public static readonly string ProjectTree = "ProjectTree.html";
        public static readonly string Punycode_Warning_Message = "Punycode-Warning-Message.html";
        public static readonly string Quick_Start = "Quick-Start.html";
        public static readonly string Temporary_Files = "Temporary-Files.html";
        public static readonly string Troubleshooting = "Troubleshooting.html";
        public static readonly string Windows = "Windows.html";

        /// <summary>
        /// Call with one of the page constants, e.g. ShowHelp(this, HelpConstants.Fonts) opens
        /// Fonts.html from QuickGuide.chm; HelpNavigator.Topic makes the last argument a page path,
        /// not a keyword or an index search.
        /// </summary>
        public static void ShowHelp(Form f, string constant)
        {
            Help.ShowHelp(f, CHMFile, HelpNavigator.Topic, constant);
        }
    }
}
