/*
 * Checks Logic's functions directly, and Sorter against a real scratch folder. It covers the
 * settings and history text formats, extension parsing, classification, naming, the wait for a
 * stable size, and undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static WelbeVio.Tests.Env;

namespace WelbeVio.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void SaveAndLoadKeepRuleOrderAndOptions()
        {
            var rules = Logic.Defaults();
            // Reversing the defaults and turning off the new first rule makes both order and On
            // state visible after a round trip.
            rules.Reverse();
            rules[0].On = false;
            // A rule key among the options is not kept as an option; only month survives into ini.
            string text = Logic.Save(new Dictionary<string, string> { { "month", "1" }, { "rule", "stale" } }, rules);
            var ini = new Dictionary<string, string>();
            var loaded = Logic.Defaults();
            // Appended junk is ignored: a malformed rule line, an empty key and a line with no
            // equals sign.
            Logic.Load(text + "\r\nrule=bad|x\r\n=x\r\nno equals", ini, loaded);
            Assert.Equal(rules.Select(r => r.Name), loaded.Select(r => r.Name));
            Assert.Equal(new[] { false, true }, loaded.Take(2).Select(r => r.On));
            Assert.Equal(rules[1].Exts, loaded[1].Exts);
            Assert.Equal(new Dictionary<string, string> { { "month", "1" } }, ini);
            // Text with no valid rule keeps the rules there are.
            Logic.Load("month=0\r\nrule=|x|y|1", ini, loaded);
            Assert.Equal(rules.Select(r => r.Name), loaded.Select(r => r.Name));
            Assert.Equal("0", ini["month"]);
        }

        [Fact]
        public void HistLineRoundTripsAndBrokenLinesGiveNull()
        {
            var m = new Move { At = new DateTime(2026, 10, 1, 9, 5, 7), From = "/d/a.pdf", To = "/d/PDF/a.pdf" };
            var back = Logic.ParseHist(Logic.HistLine(m));
            Assert.Equal(new object[] { m.At, m.From, m.To }, new object[] { back.At, back.From, back.To });
            // A pipe inside a path adds a field, so the line is rejected; so are a different date
            // format and an empty line.
            Assert.Null(Logic.ParseHist("2026-10-01 09:05:07|/d/a|b.pdf|/d/PDF/a.pdf"));
            Assert.Null(Logic.ParseHist("2026/10/01|/d/a.pdf|/d/PDF/a.pdf"));
            Assert.Null(Logic.ParseHist(""));
        }

        [Fact]
        public void ExtsSplitOnEverySeparatorAndFoldDuplicates()
        {
            // Commas, the ideographic comma, the full-width semicolon, the ideographic space, tabs
            // and semicolons all split. Dots are dropped, case is folded and the repeated jpg is
            // removed, keeping first-seen order.
            Assert.Equal(new[] { "jpg", "png", "mp3", "tar", "gz" }, Logic.Exts("jpg, .JPG 、 png；mp3\u3000tar\t.gz;"));
            Assert.Empty(Logic.Exts(null));
        }

        [Fact]
        public void ClassifySkipsPartialNamesAndTakesFirstEnabledRule()
        {
            var rules = Logic.Defaults();
            // Download leftovers, lock, hidden and system files, names without an extension or
            // ending in a dot, and unknown extensions all get no rule.
            foreach (var n in new[] { "big.zip.crdownload", "a.pdf.part", "~$Report.docx", ".hidden.pdf", "desktop.ini", "Thumbs.db", "README", "name.", "a.unknown" })
                Assert.Null(Logic.Classify(n, rules));
            Assert.Equal("PDF", Logic.Classify("A.PDF", rules).Name);
            rules.Insert(0, new Rule { Name = "first", Exts = { "pdf" } });
            // An earlier enabled rule wins; once it is off, matching falls through to the default
            // PDF rule.
            Assert.Equal("first", Logic.Classify("a.pdf", rules).Name);
            rules[0].On = false;
            Assert.Equal("PDF", Logic.Classify("a.pdf", rules).Name);
        }

        [Fact]
        public void UniqueAndSafeFolderNames()
        {
            var taken = new HashSet<string> { "a.pdf", "a (2).pdf", "README" };
            Assert.Equal("b.pdf", Logic.Unique("b.pdf", taken.Contains));
            // Numbering starts at (2), goes before the extension and skips taken names; a name
            // with no extension gets the suffix at the end.
            Assert.Equal("a (3).pdf", Logic.Unique("a.pdf", taken.Contains));
            Assert.Equal("README (2)", Logic.Unique("README", taken.Contains));
            // Forbidden characters are removed and spaces and trailing dots trimmed; when nothing
            // is left, the fallback name is used.
            Assert.Equal("請求書PDF", Logic.SafeFolder(" 請求<書>/PDF:*?.. "));
            Assert.Equal("その他", Logic.SafeFolder("?/."));
        }

        [Fact]
        public void StepMovesOnlyFilesWhoseSizeHeldStill()
        {
            string dir = Fresh();
            var s = new Sorter(dir, Logic.Defaults());
            string a = Put(dir, "a.pdf");
            s.Enqueue(Put(dir, "sub/b.pdf"));
            s.Enqueue(Path.Combine(dir, "gone.pdf"));
            s.Enqueue(a);
            // The first step only records sizes, so nothing moves; sub/b.pdf and the missing
            // gone.pdf are not moved by any step here.
            Assert.Empty(s.Step());
            File.AppendAllText(a, "more");
            // a.pdf grew, so it waits another step.
            Assert.Empty(s.Step());
            // Its size held from the second step to the third, so it moves, and the queue is then
            // empty.
            Assert.Equal(Path.Combine(dir, "PDF", "a.pdf"), s.Step().Single().To);
            Assert.False(s.HasPending);
        }

        [Fact]
        public void UndoTakesAFreeNameAndRemovesOnlyAnEmptyFolder()
        {
            string dir = Fresh();
            var s = new Sorter(dir, Logic.Defaults());
            var a = s.MoveOne(Put(dir, "a.pdf"));
            var b = s.MoveOne(Put(dir, "b.pdf"));
            Put(dir, "a.pdf", "new");
            // A new file now holds a.pdf, so undo picks a (2).pdf; PDF still holds b.pdf and
            // stays.
            Assert.Equal(Path.Combine(dir, "a (2).pdf"), Sorter.Undo(a));
            Assert.True(Directory.Exists(Path.Combine(dir, "PDF")));
            Assert.NotNull(Sorter.Undo(b));
            // Undoing b empties PDF, which is then removed.
            Assert.False(Directory.Exists(Path.Combine(dir, "PDF")));
            // A second undo of a finds nothing at its target and returns null.
            Assert.Null(Sorter.Undo(a));
        }
    }
}
