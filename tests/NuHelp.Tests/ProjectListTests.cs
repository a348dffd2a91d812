/*
 * Checks that ProjectList.Parse turns a NuHelp command line into output files whose entries each
 * carry a content file, a topic and an insert position. It also checks that ToCommandLine writes
 * text that Parse reads back into the same project. Both tests build their folders under the temp
 * path through Dir and write an empty ini file, so that -Ini and SettingsFile point at a file that
 * exists.
 */
using System;
using System.IO;
using System.Linq;
using Quarelix.NüHelp;
using Xunit;

namespace NuHelp.Tests
{
    public class ProjectListTests
    {
        /// <summary>
        /// Returns a folder under the temp path's nuhelp-tests folder. CreateDirectory does nothing
        /// when the folder is already there, so the tests can run again and again on the same
        /// machine.
        /// </summary>
        static string Dir(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "nuhelp-tests", name);
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void ParseReadsQuotesPathIniFilesAndMarkers()
        {
            // The folder name holds a space, so -Path has to be quoted as a whole to come through
            // parsing in one piece.
            string docs = Dir("parse docs");
            string ini = Path.Combine(Dir("parse-ini"), "project.ini");
            File.WriteAllText(ini, "");
            // The entries of the first -File show each marker. "intro.html" has no '*'. "*Intro"
            // names a topic. "*+Usage Notes" goes above its topic. "*-" has an empty topic and
            // goes below. The -File after the CRLF, on the echo line, must not give a third
            // output, as the count asserted below shows.
            string text = "\"C:\\Program Files\\NuHelp.exe\" -NumThreads:2 \"-Path:" + docs + "\" -Ini:" + ini
                + " \"-File:intro.html|usage.html*Intro|faq.html*+Usage Notes|end.html*-\" -File:other.html -SuccessBox:3000 -ErrorBox:-1\r\necho -File:later.html";

            ProjectList p = ProjectList.Parse(text);

            Assert.Equal(2, p.NumThreads);
            Assert.Equal(3000, p.SuccessBoxMillis);
            Assert.Equal(-1, p.ErrorBoxMillis);
            Assert.Equal(2, p.OutputFiles.Count);
            var e = p.OutputFiles[0].Entries;
            Assert.Equal(new[] { "intro.html", "usage.html", "faq.html", "end.html" }, e.Select(x => x.ContentFile.Name));
            // Relative content names are resolved against the folder that -Path set.
            Assert.Equal(Path.Combine(docs, "intro.html"), e[0].ContentFile.FullName);
            // An entry with no '*' gets no topic and is nested.
            Assert.Null(e[0].Topic);
            Assert.Equal(InsertPosition.Nested, e[0].InsertPosition);
            Assert.Equal(("Intro", InsertPosition.Nested), (e[1].Topic, e[1].InsertPosition));
            // Spaces in a topic become dashes; a blank topic is the file's base name.
            Assert.Equal(("Usage-Notes", InsertPosition.Above), (e[2].Topic, e[2].InsertPosition));
            Assert.Equal(("end", InsertPosition.Below), (e[3].Topic, e[3].InsertPosition));
            Assert.Equal(ini, p.OutputFiles[0].SettingsFile.FullName);
            // -Ini and -Path stay in effect for the next -File.
            Assert.Equal(ini, p.OutputFiles[1].SettingsFile.FullName);
            Assert.Equal(Path.Combine(docs, "other.html"), p.OutputFiles[1].Entries[0].ContentFile.FullName);
        }

        [Fact]
        public void ToCommandLineParsesBackToAnEqualProject()
        {
            string docs = Dir("round trip");
            string ini = Path.Combine(Dir("round-ini"), "other.ini");
            File.WriteAllText(ini, "");
            // ErrorBoxMillis is set to -1 so that the round trip also covers a negative value.
            ProjectList p = new ProjectList() { SuccessBoxMillis = 1000, ErrorBoxMillis = -1 };
            var of = new ProjectList.OutputFile() { SettingsFile = new FileInfo(ini) };
            of.Add(new FileInfo(Path.Combine(docs, "a.html")), null, InsertPosition.Nested);
            // b.html sits in a subfolder, so the written line has to keep the relative path and
            // not just the file name.
            of.Add(new FileInfo(Path.Combine(docs, "sub", "b.html")), "Topic-A", InsertPosition.Nested);
            of.Add(new FileInfo(Path.Combine(docs, "c.html")), "Topic-B", InsertPosition.Above);
            of.Add(new FileInfo(Path.Combine(docs, "d.html")), "d", InsertPosition.Below);
            p.OutputFiles.Add(of);
            // The second output sets no SettingsFile, so ToCommandLine must still split the two
            // outputs into separate -File groups.
            var of2 = new ProjectList.OutputFile();
            of2.Add(new FileInfo(Path.Combine(docs, "e.html")), null, InsertPosition.Nested);
            p.OutputFiles.Add(of2);

            string line = ProjectList.ToCommandLine(p);
            ProjectList q = ProjectList.Parse(line);

            Assert.Equal(p.SuccessBoxMillis, q.SuccessBoxMillis);
            Assert.Equal(p.ErrorBoxMillis, q.ErrorBoxMillis);
            Assert.Equal(p.OutputFiles.Count, q.OutputFiles.Count);
            for (int i = 0; i < p.OutputFiles.Count; i++)
            {
                var a = p.OutputFiles[i].Entries;
                var b = q.OutputFiles[i].Entries;
                // Compares each output's entries pairwise by full path, topic and position, so
                // order counts as well.
                Assert.Equal(a.Select(x => (x.ContentFile.FullName, x.Topic, x.InsertPosition)), b.Select(x => (x.ContentFile.FullName, x.Topic, x.InsertPosition)));
            }
            Assert.Equal(ini, q.OutputFiles[0].SettingsFile.FullName);
        }
    }
}
