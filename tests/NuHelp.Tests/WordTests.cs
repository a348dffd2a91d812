/*
 * Covers Word documents in a build. A .docx is converted and compiled with an HTML file nested
 * under one of its topics. A stop waits for a conversion already under way. Converted files get
 * their own numbered folders, and empty folders are removed. A missing .docx raises an error. A
 * Word mail merge to a new document opens one further document. Each test starts from its own
 * Batch, and the Word file comes from the data folder beside the test binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quarelix.Core.Interop.Word;
using Quarelix.Core.Utils;
using Quarelix.NüHelp;
using Quarelix.NüHelp.CHM;
using Xunit;

namespace NuHelp.Tests
{
    public class WordTests
    {
        [Fact]
        public void AWordDocumentIsConvertedAndCompiledWithAnHtmlFileUnderItsTopic()
        {
            Batch b = new Batch("word");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "word.docx"), Path.Combine(b.Dir, "word.docx"));
            b.Doc("notes.html", "<h1>Release Notes</h1><p>New.</p>");

            // The run is given two threads, so the conversion and the HTML file can be loaded side
            // by side.
            b.Run("-NumThreads:2", "-File:word.docx|notes.html*Usage");

            Assert.True(File.Exists(Path.Combine(b.Out, "word.chm")));
            // The .hhc contents show the converted document's headings, with Release Notes under
            // its Usage topic as "*Usage" asked.
            Assert.Equal("[ Overview [ Setup Usage [ Release Notes ] ] ]", b.Names("word.hhc"));
        }

        [Fact]
        public void AStopWaitsForTheDocumentThatIsStillBeingConverted()
        {
            Batch b = new Batch("stopwait");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "word.docx"), Path.Combine(b.Dir, "word.docx"));
            b.Doc("a.html", "<h1>A</h1>");
            b.Doc("b.html", "<h1>B</h1>");
            // The handler stops the run at the first progress report of any thread.
            ThreadController tcon = new ThreadController();
            // b.html, alone on the second thread, is loaded first and stops the run.
            tcon.ProgressChanged += (s, e) => tcon.RequestStop("Stopped.");
            List<string> tempFiles = new List<string>();

            // The run uses two threads for the first output. The CHMDocument starts empty.
            // tempFiles collects the files that conversion creates.
            NüHelpMain.Append(2, ProjectList.Parse(new[] { "-Path:" + b.Dir, "-File:word.docx|a.html|b.html" }).OutputFiles[0], new CHMDocument(), b.Settings, tempFiles, tcon);

            // Exactly one temp file means the Word conversion was allowed to finish and register
            // its file despite the stop.
            Assert.Single(tempFiles);
        }

        [Fact]
        public void ConvertedFilesGetAFolderOfTheirOwnThatCleanUpRemovesWhenEmpty()
        {
            Batch b = new Batch("wordfolders");
            FileInfo doc = new FileInfo(Path.Combine(b.Dir, "guide.docx"));

            // Neither call writes the HTML file itself. The second call still avoids the "guide"
            // folder and puts its file in "guide2", and the file is then written there without
            // creating the folder. So each call must create its folder.
            FileInfo first = NüHelpForm.GetNonExistingHtmlFile(doc, b.Out);
            FileInfo second = NüHelpForm.GetNonExistingHtmlFile(doc, b.Out);
            File.WriteAllText(second.FullName, "");
            // An empty chain a/b under the first folder checks that removal goes bottom up, so a
            // folder holding only empty folders goes too.
            Directory.CreateDirectory(Path.Combine(first.DirectoryName, "a", "b"));

            Assert.Equal(Path.Combine(b.Out, "guide", "guide_raw.htm"), first.FullName);
            Assert.Equal(Path.Combine(b.Out, "guide2", "guide_raw.htm"), second.FullName);
            NüHelpForm.DeleteEmptyDirectories(b.Out);
            // A folder that does not exist must not raise.
            NüHelpForm.DeleteEmptyDirectories(Path.Combine(b.Dir, "nonexistent"));
            Assert.False(Directory.Exists(first.DirectoryName));
            Assert.True(File.Exists(second.FullName));
            Assert.True(Directory.Exists(b.Out));
        }

        [Fact]
        public void AMissingWordDocumentIsAnError()
        {
            Batch b = new Batch("noword");
            string missing = Path.Combine(b.Dir, "missing.docx");

            // Run must raise an ArgumentException whose message holds the full path of the missing
            // document.
            ArgumentException ex = Assert.Throws<ArgumentException>(() => b.Run("-File:missing.docx"));

            Assert.Equal("Word document file '" + missing + "' does not exist.", ex.Message);
        }

        [Fact]
        public void AMailMergeToANewDocumentOpensAFurtherDocument()
        {
            Batch b = new Batch("mailmerge");
            string data = Path.Combine(b.Dir, "data.csv");
            // A CSV with a Name header and one record, so the merge produces one document.
            File.WriteAllText(data, "Name\nAda\n");
            // The using block disposes the Word wrapper even when an assert fails.
            using (Word word = new Word())
            {
                WordDocument doc = word.Documents.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "word.docx"));
                // Documents is indexed from 1, and indexing must return the same wrapper object
                // that Open returned.
                Assert.Same(doc, word.Documents[1]);
                doc.MailMerge.OpenDataSource(data);
                doc.MailMerge.Destination = WdMailMergeDestination.wdSendToNewDocument;
                doc.MailMerge.Execute();

                Assert.Equal(2, word.Documents.Count);
            }
        }
    }
}
