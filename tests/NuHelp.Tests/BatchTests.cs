/*
 * Runs NüHelpMain.Execute from start to end through Batch: each test writes HTML documents into a
 * fresh folder of its own, adjusts its Settings, passes a command line that Batch prefixes with
 * -Path, then reads what landed in the output folder. Most checks compare the contents (.hhc) or
 * index (.hhk) file as flattened by Batch.Names, where "[" opens a nested list and "]" closes it.
 * SharedSettings.Default.HHCExePath is shared state that one test overwrites, which is why every
 * Batch sets it again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Quarelix.Core.UI;
using Quarelix.NüHelp;
using Xunit;

namespace NuHelp.Tests
{
    public class BatchTests
    {
        const string Guide = "<h1>Introduction</h1><p>Start.</p><h2>Installing</h2><p>Copy.</p><h2>Usage</h2><p>Run.</p>";
        const string Notes = "<h1>Release Notes</h1><p>New.</p>";

        [Fact]
        public void ExecuteCompilesTwoDocumentsWithOneUnderATopicOfTheOther()
        {
            Batch b = new Batch("job");
            b.Doc("guide.html", Guide);
            b.Doc("notes.html", Notes);

            // The "|" separates the two documents and "*Usage" names the topic of the first one
            // under which the second is hung, so Release Notes becomes the child of Usage.
            b.Run("-File:guide.html|notes.html*Usage");

            Assert.True(File.Exists(Path.Combine(b.Out, "guide.chm")));
            Assert.Equal("[ Introduction [ Installing Usage [ Release Notes ] ] ]", b.Names("guide.hhc"));
        }

        [Fact]
        public void TopicsSplitAtHeadingsUpToMaxNestedHeader()
        {
            Batch b = new Batch("levels");
            // With h2 as the deepest splitting heading, the h3 starts no topic: it gets no entry
            // and no page, and its text stays in the page of Two.
            b.Settings.MaxNestedHeader = "h2";
            b.Doc("a.html", "<h1>One</h1><p>1</p><h2>Two</h2><p>2</p><h3>Three</h3><p>3</p><h1>Four</h1>");

            b.Run("-File:a.html");

            Assert.Equal("[ One [ Two ] Four ]", b.Names("a.hhc"));
            Assert.Contains("Three", b.Read("Two.html"));
            Assert.False(File.Exists(Path.Combine(b.Out, "Three.html")));
        }

        /// <summary>
        /// A leading "+" or "-" places the document beside the topic instead of under it: by the
        /// expected contents "+" puts it before the topic and "-" after it, at the topic's own
        /// level, so "-Introduction" gives Release Notes a top-level entry.
        /// </summary>
        [Theory]
        [InlineData("*+Usage", "[ Introduction [ Installing Release Notes Usage ] ]")]
        [InlineData("*-Installing", "[ Introduction [ Installing Release Notes Usage ] ]")]
        [InlineData("*-Introduction", "[ Introduction [ Installing Usage ] Release Notes ]")]
        public void InsertPositionsPlaceTheDocumentAgainstTheTopic(string marker, string contents)
        {
            Batch b = new Batch("insert");
            b.Doc("guide.html", Guide);
            b.Doc("notes.html", Notes);

            b.Run("-File:guide.html|notes.html" + marker);

            Assert.Equal(contents, b.Names("guide.hhc"));
        }

        /// <summary>
        /// ShowInTOC keeps the empty h2 as an entry with an empty Name, which Names renders as
        /// nothing between two spaces; HideInTOCLinked leaves it out of the contents.
        /// </summary>
        [Theory]
        [InlineData(BlankHeader.ShowInTOC, "[ One [  ] Two ]")]
        [InlineData(BlankHeader.HideInTOCLinked, "[ One Two ]")]
        public void BlankHeadersAreShownOrHidden(BlankHeader mode, string contents)
        {
            Batch b = new Batch("blank");
            b.Settings.BlankHeaders = mode;
            b.Doc("a.html", "<h1>One</h1><p>1</p><h2></h2><p>blank</p><h1>Two</h1><p>2</p>");

            b.Run("-File:a.html");

            Assert.Equal(contents, b.Names("a.hhc"));
        }

        [Fact]
        public void EachHeadingGetsATopicFileOfItsOwnWithItsBodyAndItsText()
        {
            Batch b = new Batch("headings");
            // One heading is wrapped in a div, one differs from the first only in case, one holds
            // an escaped entity; the entries keep each text as written, the second page gets the
            // -2 suffix despite the different case, and each page holds only its own h1.
            b.Doc("a.html", "<div><h1>Setup</h1></div><p>One</p><h1>SETUP</h1><p>Two</p><h1>Tags &amp;lt;p&amp;gt;</h1><p>Three</p>");

            b.Run("-File:a.html");

            Assert.Equal("[ Setup SETUP Tags &amp;lt;p&amp;gt; ]", b.Names("a.hhc"));
            Assert.Contains("\"SETUP-2.html\"", b.Read("a.hhc"));
            Assert.Single(Regex.Matches(b.Read("Setup.html"), "<h1"));
        }

        [Fact]
        public void DocumentsAreReadInTheEncodingOfTheirSettings()
        {
            Batch b = new Batch("encoding");
            // The bytes are code page 1252, so "é" reads back as "Café" only if
            // HtmlFilesReadEncoding is honoured; HHCEncoding 65001 writes UTF-8, which
            // File.ReadAllText in Batch.Read decodes by default.
            b.Settings.HtmlFilesReadEncoding = 1252;
            b.Settings.HHCEncoding = 65001;
            File.WriteAllBytes(Path.Combine(b.Dir, "a.html"), Encoding.GetEncoding(1252).GetBytes("<html><body><h1>Café</h1></body></html>"));

            b.Run("-File:a.html");

            Assert.Equal("[ Café ]", b.Names("a.hhc"));
        }

        [Fact]
        public void IndexTakesKeywordsAndCategories()
        {
            Batch b = new Batch("index");
            // Keywords splits on ";" into separate entries and Categories splits on "|" into
            // nested levels, so Widget lands under Parts then Small; the entries come out as
            // install, Parts, setup, and the page keeps only each marker's leading text.
            b.Doc("a.html", "<h1>One</h1><p>{Setup Keywords=\"install;setup\"} {Widget Categories=\"Parts|Small\"}</p>");

            b.Run("-File:a.html");

            Assert.Equal("[ install Parts [ Small [ Widget ] ] setup ]", b.Names("a.hhk"));
            Assert.Contains("<p>Setup Widget</p>", b.Read("One.html"));
        }

        [Fact]
        public void ADocumentWithoutAHeadCompilesLikeAnyOther()
        {
            Batch b = new Batch("nohead");
            File.WriteAllText(Path.Combine(b.Dir, "questions.html"), "<html><body><h1>Questions</h1><p>Why?</p><h2>Licensing</h2><p>Free.</p></body></html>");

            b.Run("-File:questions.html");

            Assert.Equal("[ Questions [ Licensing ] ]", b.Names("questions.hhc"));
        }

        [Fact]
        public void ExecuteWritesTheConstantsTokensLogAndExtraFilesAndDeletesTemporaryFiles()
        {
            Batch b = new Batch("outputs");
            b.Settings.DeleteTempFiles = true;
            b.Settings.CSharpNamespace = "Help";
            b.Settings.AdvancedOptions.OutputTokensFilename = "tokens.txt";
            // Title|Local writes each topic's title and file, tab-separated on CRLF-ended lines;
            // the empty TokenLiteralChar leaves the values without surrounding characters.
            b.Settings.AdvancedOptions.OutputTokens = "Title|Local";
            b.Settings.AdvancedOptions.TokenLiteralChar = "";
            b.Settings.CHMOptions.ErrorLogFile = "log.txt";
            b.Settings.ExtraFiles.Add(b.Doc("style.css", ""));
            b.Doc("a.html", "<h1>One</h1><p>1</p><h2>Two</h2><p>2</p>");

            b.Run("-File:a.html");

            Assert.Contains("public static readonly String Two = \"Two.html\";", b.Read("a.cs"));
            Assert.Contains("namespace Help", b.Read("a.cs"));
            Assert.Equal("One\tOne.html\r\nTwo\tTwo.html\r\n", b.Read("tokens.txt"));
            Assert.Contains("Writing CHM", b.Read("log.txt"));
            Assert.True(File.Exists(Path.Combine(b.Out, "style.css")));
            Assert.True(File.Exists(Path.Combine(b.Out, "a.chm")));
            foreach (string temp in new[] { "One.html", "Two.html", "a.hhc", "a.hhp", "a_files" })
                Assert.False(File.Exists(Path.Combine(b.Out, temp)) || Directory.Exists(Path.Combine(b.Out, temp)), temp);
        }

        [Fact]
        public void TheQuickGuideHasEveryPageThatHelpConstantsNames()
        {
            Batch b = new Batch("quickguide");
            // The guide from the source tree is compiled like any document; each public field of
            // HelpConstants must appear in the generated constants with the same page name, so
            // renaming a heading without changing HelpConstants fails here.
            File.Copy(Path.Combine(Batch.RepoRoot, "src", "N_Help", "Help", "QuickGuide.html"), Path.Combine(b.Dir, "QuickGuide.html"));

            b.Run("-File:QuickGuide.html");

            string constants = b.Read("QuickGuide.cs");
            foreach (FieldInfo f in typeof(HelpConstants).GetFields())
                Assert.Contains("String " + f.Name + " = \"" + f.GetValue(null) + "\";", constants);
        }

        /// <summary>
        /// Each string is split on spaces into separate arguments; the last case names a topic,
        /// Nowhere, that a.html lacks.
        /// </summary>
        [Theory]
        [InlineData("-Bogus", "Unknown argument: -Bogus")]
        [InlineData("-File:", "-File argument is blank.")]
        [InlineData("-Ini:/nonexistent/x.ini -File:a.html", "Cannot find Ini file: /nonexistent/x.ini")]
        [InlineData("-File:a.html|a.html*Nowhere", "The document cannot be appended because the node does not exist: Nowhere")]
        public void ErrorPathsReportTheirMessage(string args, string message)
        {
            Batch b = new Batch("errors");
            b.Doc("a.html", "<h1>One</h1>");

            ArgumentException ex = Assert.Throws<ArgumentException>(() => b.Run(args.Split(' ')));

            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void AMissingCompilerIsAnError()
        {
            Batch b = new Batch("nocompiler");
            b.Doc("a.html", "<h1>One</h1>");
            // Set after the Batch is built, because the Batch constructor sets the path itself;
            // the next test's Batch puts it back.
            SharedSettings.Default.HHCExePath = "/nonexistent/hhc";

            ArgumentException ex = Assert.Throws<ArgumentException>(() => b.Run("-File:a.html"));

            Assert.Equal("Compiler exe file does not exist: /nonexistent/hhc", ex.Message);
        }

        [Fact]
        public void TheResultBoxClosesItselfAfterItsTimeout()
        {
            // The box runs on its own thread, in the single-threaded apartment that Windows Forms
            // expects, so the test thread can wait on it; if the box never closes itself, Join
            // returns false after ten seconds and the assert fails.
            Thread t = new Thread(() => MessageBox2.Show("Success.", "NüHelp", 300));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            Assert.True(t.Join(10000), "the box is still open");
        }
    }
}
