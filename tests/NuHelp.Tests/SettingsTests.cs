/*
 * Checks that Settings.Save followed by Settings.Load gives back the saved values. It also checks
 * that a truncated XML file or a missing file loads as the defaults. In both cases FilePath stays
 * the path that was asked for, so a later Save writes to the same place.
 */
using System.IO;
using Quarelix.NüHelp;
using Xunit;

namespace NuHelp.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LoadKeepsTheSavedValues()
        {
            string file = Path.Combine(Path.GetTempPath(), "nuhelp-tests", "saved.ini");
            // FilePath tells Save where to write. The other values differ from what the defaults
            // test expects, so a load that silently fell back to the defaults would fail here.
            Settings s = new Settings() { FilePath = file, MaxNestedHeader = "h5", BlankHeaders = BlankHeader.HideInTOCLinked, OutputFolder = "/tmp/out" };
            s.CHMOptions.Title = "Saved Title";
            s.ExtraFiles.Add("/tmp/extra.css");
            s.Save();

            Settings t = Settings.Load(file);

            Assert.Equal(file, t.FilePath);
            Assert.Equal("h5", t.MaxNestedHeader);
            Assert.Equal(BlankHeader.HideInTOCLinked, t.BlankHeaders);
            Assert.Equal("/tmp/out", t.OutputFolder);
            Assert.Equal("Saved Title", t.CHMOptions.Title);
            Assert.Equal(new[] { "/tmp/extra.css" }, t.ExtraFiles);
        }

        [Theory]
        [InlineData("<Settings><MaxNestedHeader>h5")]
        [InlineData(null)]
        public void LoadOfACorruptOrMissingFileGivesTheDefaults(string content)
        {
            string file = Path.Combine(Path.GetTempPath(), "nuhelp-tests", "broken.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (content == null) File.Delete(file); else File.WriteAllText(file, content);

            Settings t = Settings.Load(file);

            // A new Settings gives the default values to compare against.
            Settings d = new Settings();
            Assert.Equal(file, t.FilePath);
            Assert.Equal(d.MaxNestedHeader, t.MaxNestedHeader);
            Assert.Equal(d.BlankHeaders, t.BlankHeaders);
            Assert.Equal(d.HtmlHeader, t.HtmlHeader);
            // OutputFolder is only checked for being non-empty, not compared with the default.
            Assert.False(string.IsNullOrEmpty(t.OutputFolder));
            Assert.Equal("Calibri", t.CHMOptions.TOCFont.FamilyName);
        }
    }
}
