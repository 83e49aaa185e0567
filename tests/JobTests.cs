/*
 * Drives App end to end, one test per job. Each test calls Fresh to get a new settings file and an
 * empty folder, then starts App through Start. It then acts as a user would: clicking tray items
 * that Item rebuilds, using the History and Settings forms, or dropping files and pumping the
 * message loop until a result shows up on disk. Private fields and methods are reached by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static WelbeVio.Tests.Env;

namespace WelbeVio.Tests
{
    /// <summary>One test a job, through App as the program joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Counts the Settings forms open anywhere in the process, so tests compare against a count
        /// taken beforehand rather than expecting zero.
        /// </summary>
        int SettingsOpen() { return Application.OpenForms.OfType<Settings>().Count(); }

        [Fact]
        public void Job01_StartWatchesDownloadsAndOpensSettingsOnFirstRunOnly()
        {
            // An empty settings file has no seen=1, which makes this start a first run.
            Fresh("");
            Directory.CreateDirectory(Path.Combine(Home, "Downloads"));
            int before = SettingsOpen();
            // A null root with test mode off makes App pick the Downloads folder under HOME, as
            // Main does.
            var app = Start(null, false);
            Assert.Equal(Path.Combine(Home, "Downloads"), app.Sorting.Root);
            Assert.True(Field<NotifyIcon>(app, "tray").Visible);
            Assert.True(Pump(() => SettingsOpen() == before + 1));
            Assert.Contains("seen=1", File.ReadAllText(Ini));
            // The second start reads seen=1 back, so after half a second of pumping no further
            // Settings form may have appeared.
            Start(null, false);
            Pump(() => false, 500);
            Assert.Equal(before + 1, SettingsOpen());
        }

        [Fact]
        public void Job02_FinishedDownloadMovesAndPartialsStay()
        {
            string dir = Fresh();
            // The existing PDF/a.pdf forces the incoming a.pdf to take the name a (2).pdf.
            Put(dir, "PDF/a.pdf", "old");
            var app = Start(dir);
            Put(dir, "a.pdf");
            // Each of these must stay put: an in-progress download, an Office lock file, a hidden
            // file, a system file, an unknown extension and a file in a subfolder.
            foreach (var n in new[] { "b.pdf.crdownload", "~$c.docx", ".d.pdf", "desktop.ini", "e.unknown", "sub/f.pdf" }) Put(dir, n);
            Assert.True(Pump(() => File.Exists(Path.Combine(dir, "PDF", "a (2).pdf"))));
            // Keeps the loop running after the expected move, so any wrong late move would show up
            // in the checks below.
            Pump(() => false, 3500);
            Assert.Equal(new[] { Path.Combine(dir, "PDF", "a (2).pdf") }, app.Hist.Select(m => m.To));
            // Eight files: the two in PDF plus the six that were left alone.
            Assert.Equal(8, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void Job03_SortAllFromTrayMovesEveryClassifiableFile()
        {
            string dir = Fresh();
            Put(dir, "a.pdf"); Put(dir, "b.png"); Put(dir, "c.unknown");
            var app = Start(dir, false);
            // The item text carries the count of classifiable files. It is two here because
            // c.unknown matches no rule, and after the click it must read zero.
            Item(app, "今あるファイルも仕分ける（2件）").PerformClick();
            Assert.True(File.Exists(Path.Combine(dir, "PDF", "a.pdf")) && File.Exists(Path.Combine(dir, "画像", "b.png")));
            Assert.Equal(2, app.Hist.Count);
            Assert.NotNull(Item(app, "今あるファイルも仕分ける（0件）"));
        }

        [Fact]
        public void Job04_MonthSettingSortsByLastWriteMonth()
        {
            string dir = Fresh("seen=1\r\nmonth=1");
            // A last-write time in March 2025 sends the file to the month subfolder 2025-03 under
            // the image folder.
            File.SetLastWriteTime(Put(dir, "c.jpg"), new DateTime(2025, 3, 15));
            Start(dir).Sorting.SortAll();
            Assert.True(File.Exists(Path.Combine(dir, "画像", "2025-03", "c.jpg")));
        }

        [Fact]
        public void Job05_HistoryListsNewestFirstAndUndoes()
        {
            string dir = Fresh();
            Put(dir, "a.pdf"); Put(dir, "b.png");
            var app = Start(dir);
            var moves = app.Sorting.SortAll();
            app.Record(moves);
            // Deleting the second move's target makes its history row show in gray.
            File.Delete(moves[1].To);
            var h = new History(app);
            h.Show();
            var lv = h.Controls.OfType<ListView>().Single();
            // Newest first: the later move, moves[1], is listed at the top.
            Assert.Equal(new[] { moves[1].To, moves[0].To }, lv.Items.Cast<ListViewItem>().Select(i => ((Move)i.Tag).To));
            Assert.Equal(System.Drawing.Color.Gray, lv.Items[0].ForeColor);
            var undo = h.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First();
            lv.Items[0].Selected = true;
            // Undoing a move whose file is gone brings up a modal notice, which Notice closes
            // before handing back its title.
            Assert.Equal("ネコ仕分け", Notice(undo.PerformClick));
            lv.Items[1].Selected = true;
            lv.Items[0].Selected = false;
            // Undoing the first move must return the file, delete the now empty target folder,
            // drop the entry from Hist and leave one line in the history file.
            undo.PerformClick();
            Assert.True(File.Exists(moves[0].From));
            Assert.False(Directory.Exists(Path.GetDirectoryName(moves[0].To)));
            Assert.Equal(new[] { moves[1] }, app.Hist);
            Assert.Single(File.ReadAllLines(HistFile));
        }

        [Fact]
        public void Job06_OpenFolderStartsExplorerOnFolderOrMovedFile()
        {
            string dir = Fresh();
            string bin = Path.Combine(Home, "bin"), log = Path.Combine(Home, "explorer.log");
            // A shell script named explorer.exe, placed first on PATH, appends each argument list
            // it receives to the log, so the test can see what App launched.
            Put(bin, "explorer.exe", "#!/bin/sh\necho \"$@\" >> " + log + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Put(dir, "a.pdf");
            var app = Start(dir, false);
            app.Record(app.Sorting.SortAll());
            Item(app, "ダウンロードを開く").PerformClick();
            var h = new History(app);
            h.Show();
            var lv = h.Controls.OfType<ListView>().Single();
            lv.Items[0].Selected = true;
            // No public call raises a double-click, so the protected OnDoubleClick is invoked by
            // reflection.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lv, new object[] { EventArgs.Empty });
            Assert.True(Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 2));
            // The two launches run as separate processes and may log in either order, so lines are
            // sorted by length: the bare folder first, then the /select, form naming the moved
            // file.
            Assert.Equal(new[] { dir, "/select," + Path.Combine(dir, "PDF", "a.pdf") }, File.ReadAllLines(log).OrderBy(l => l.Length));
        }

        [Fact]
        public void Job07_SettingsSaveAndNextStartReadsThemBack()
        {
            string dir = Fresh();
            var s = new Settings(Start(dir));
            s.Show();
            var boxes = s.Controls.OfType<TextBox>().ToList();
            // The third and fourth boxes edit the folder and extensions of the second rule,
            // Rules[1], as the checks below show.
            boxes[2].Text = "請求書/PDF";
            // Mixed separators, a leading dot and a case duplicate must reduce to pdf and ps.
            boxes[3].Text = "pdf, .PDF、ps";
            s.Controls.OfType<CheckBox>().First().Checked = false;
            s.Controls.OfType<CheckBox>().First(c => c.Text.StartsWith("月ごと")).Checked = true;
            // Saving writes the settings file; the next Start reads it back, with the slash
            // removed from the folder name.
            s.Controls.OfType<Button>().First(b => b.Text == "保存").PerformClick();
            var next = Start(dir);
            Assert.Equal(Logic.Defaults().Select(r => r.Name), next.Sorting.Rules.Select(r => r.Name));
            Assert.Equal("請求書PDF", next.Sorting.Rules[1].Folder);
            Assert.Equal(new[] { "pdf", "ps" }, next.Sorting.Rules[1].Exts);
            Assert.False(next.Sorting.Rules[0].On);
            Assert.True(next.Sorting.ByMonth);
            // 閉じる and Esc close the modeless dialog.
            var again = new Settings(next);
            again.Show();
            // CancelButton must dispose the form, not merely hide it.
            again.CancelButton.PerformClick();
            Assert.True(again.IsDisposed);
        }

        [Fact]
        public void Job08_HistoryKeptAcrossStartsNewestFirstAtMost300()
        {
            string dir = Fresh();
            // 301 moves one minute apart, t0 the oldest, one more than the history keeps.
            var moves = Enumerable.Range(0, 301).Select(i => new Move { At = new DateTime(2026, 1, 1).AddMinutes(i), From = "f" + i, To = "t" + i }).ToList();
            Start(dir).Record(moves);
            // A line that does not parse must be skipped when the file is read on the next start.
            File.AppendAllText(HistFile, "broken line\n");
            var hist = Start(dir).Hist;
            Assert.Equal(300, hist.Count);
            Assert.Equal("t300", hist[0].To);
            // t0, the oldest, falls off.
            Assert.Equal("t1", hist[299].To);
        }

        [Fact]
        public void Job09_PauseStopsSortingUntilResumed()
        {
            string dir = Fresh();
            var app = Start(dir, false);
            // Item rebuilds the menu on each call, so the Checked state read next reflects the
            // click.
            Item(app, "一時停止").PerformClick();
            Assert.True(((ToolStripMenuItem)Item(app, "一時停止")).Checked);
            Assert.Contains("一時停止中", Field<NotifyIcon>(app, "tray").Text);
            Put(dir, "a.pdf");
            // Three and a half seconds with no move shows that a paused App leaves new downloads
            // alone.
            Pump(() => false, 3500);
            Assert.True(File.Exists(Path.Combine(dir, "a.pdf")));
            Item(app, "一時停止").PerformClick();
            Put(dir, "b.pdf");
            Assert.True(Pump(() => File.Exists(Path.Combine(dir, "PDF", "b.pdf"))));
        }

        [Fact]
        public void Job10_StartWithWindowsIsCaughtWhereThereIsNoStartupFolder()
        {
            // Mono has no Startup folder and no WScript.Shell: the click must do nothing and stay unchecked.
            var app = Start(Fresh(), false);
            // Reading the item again after the click takes it from a freshly built menu.
            Item(app, "Windows の起動時に動かす").PerformClick();
            Assert.False(((ToolStripMenuItem)Item(app, "Windows の起動時に動かす")).Checked);
        }

        [Fact]
        public void Job11_OldInstallersGoAtStart()
        {
            // oldexe=1 turns on removal of old installers at start.
            string dir = Fresh("seen=1\r\noldexe=1");
            // A file 31 days old is expected to be old enough to go; the new .msi in the same
            // folder tree must stay.
            File.SetLastWriteTime(Put(dir, "インストーラ/2025-01/old.exe"), DateTime.Now.AddDays(-31));
            Put(dir, "インストーラ/new.msi");
            // There is no pumping here: the removal is checked right after Start returns.
            Start(dir);
            Assert.False(File.Exists(Path.Combine(dir, "インストーラ", "2025-01", "old.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "インストーラ", "new.msi")));
        }

        [Fact]
        public void Job12_QuitHidesTrayAndEndsLoop()
        {
            var app = Start(Fresh(), false);
            var quit = Item(app, "終わる");
            // The click is queued so that it runs inside Application.Run; the test only gets past
            // Run if quitting ends the loop.
            app.BeginInvoke(new Action(quit.PerformClick));
            Application.Run();
            Assert.False(Field<NotifyIcon>(app, "tray").Visible);
        }

        [Fact]
        public void Job13_SecondStartShowsNoticeAndExits()
        {
            // Named mutexes are per process under Mono, so the second start is made in this process.
            Fresh("");
            // Holding this mutex makes Main see another running copy.
            using (new System.Threading.Mutex(true, "SolsavikDownloadSorter"))
            {
                int rc = -1;
                var main = typeof(App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                // Main must show a notice titled with the app name and return 0.
                Assert.Equal("ネコ仕分け", Notice(() => rc = (int)main.Invoke(null, new object[] { new string[0] })));
                Assert.Equal(0, rc);
                // The settings file is left without seen=1, so the first run is not used up.
                Assert.DoesNotContain("seen=1", File.ReadAllText(Ini));
            }
        }
    }
}
