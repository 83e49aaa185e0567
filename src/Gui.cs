/*
 * Runs a hidden tray form that watches one folder, queues each created, changed or renamed file,
 * and lets a 1.5-second timer hand the queue to the sorter step by step until nothing is pending.
 * Every sort goes through Record, whether it comes from the timer or from a "sort existing files"
 * command. Record keeps a newest-first history capped at 300 and writes it to disk. The settings
 * dialog edits the sorter's own Rule objects and the shared ini dictionary, then saves both. The
 * history window reads and trims the same Hist list to undo moves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelbeVio
{
    /// <summary>
    /// Modeless dialog with one row per rule; edits reach the rules and the ini only when Save or
    /// the sort-now button runs apply.
    /// </summary>
    internal class Settings : Form
    {
        public Settings(App app)
        {
            Text = "ネコ仕分けの設定";
            Font = new Font("Yu Gothic UI", 9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            Controls.Add(new Label { Text = "見張るフォルダ: " + app.Sorting.Root, Left = 12, Top = 10, Width = 520, AutoEllipsis = true, ForeColor = Color.DimGray });

            Controls.Add(new Label { Text = "仕分ける", Left = 12, Top = 34, Width = 70, ForeColor = Color.FromArgb(150, 90, 0) });
            Controls.Add(new Label { Text = "フォルダ名", Left = 104, Top = 34, Width = 96, ForeColor = Color.FromArgb(150, 90, 0) });
            Controls.Add(new Label { Text = "拡張子（空白で区切る）", Left = 205, Top = 34, Width = 200, ForeColor = Color.FromArgb(150, 90, 0) });

            // Rows start at y = 56 and step 30 pixels per rule, and everything below is placed
            // from the final y, so with five rules it starts at y = 206.
            int y = 56;
            // Each tuple keeps a row's controls with the Rule they came from, so apply writes
            // edits back into the same objects the sorter holds.
            var rows = new List<Tuple<CheckBox, TextBox, TextBox, Rule>>();
            foreach (var r in app.Sorting.Rules)
            {
                var ch = new CheckBox { Text = r.Name, Checked = r.On, Left = 12, Top = y + 2, Width = 92 };
                var folder = new TextBox { Text = r.Folder, Left = 104, Top = y, Width = 96 };
                var exts = new TextBox { Text = string.Join(" ", r.Exts), Left = 205, Top = y, Width = 325 };
                Controls.AddRange(new Control[] { ch, folder, exts });
                rows.Add(Tuple.Create(ch, folder, exts, r));
                y += 30;
            }

            // Flags are stored as "1" or "0"; a missing key reads as "", so each box starts
            // unchecked until saved.
            var month = new CheckBox { Text = "月ごとのフォルダにも分ける（例: 画像\\2026-10）", Left = 12, Top = y + 4, Width = 520, Checked = app.Get("month") == "1" };
            var tell = new CheckBox { Text = "移した時に知らせる", Left = 12, Top = y + 30, Width = 520, Checked = app.Get("tell") == "1" };
            var old = new CheckBox { Text = "インストーラのフォルダで、30日より前のものはごみ箱へ（ごみ箱から戻せます）", Left = 12, Top = y + 56, Width = 520, Checked = app.Get("oldexe") == "1" };

            // The count is taken when the dialog opens and refreshed only after this button runs.
            int n = app.Sorting.Targets().Count;
            var now = new Button { Text = "今あるファイルも仕分ける（" + n + "件）", Left = 12, Top = y + 90, Width = 250, Height = 32, Enabled = n > 0 };
            var save = new Button { Text = "保存", Left = 380, Top = y + 90, Width = 70, Height = 32 };
            var close = new Button { Text = "閉じる", Left = 460, Top = y + 90, Width = 70, Height = 32, DialogResult = DialogResult.Cancel };
            // apply normalises folder and extension text through Logic, stores the three flags,
            // pushes the month flag into the sorter at once and writes the ini. The notify flag is
            // read on every timer tick, but the old-installer flag is read only when the app first
            // becomes visible.
            Action apply = () =>
            {
                foreach (var t in rows)
                {
                    t.Item4.On = t.Item1.Checked;
                    t.Item4.Folder = Logic.SafeFolder(t.Item2.Text);
                    t.Item4.Exts = Logic.Exts(t.Item3.Text);
                }
                app.Set("month", month.Checked ? "1" : "0");
                app.Set("tell", tell.Checked ? "1" : "0");
                app.Set("oldexe", old.Checked ? "1" : "0");
                app.Sorting.ByMonth = month.Checked;
                app.SaveAll();
            };
            save.Click += (s, e) => { apply(); Close(); };
            // The dialog is shown modelessly, where a DialogResult alone does not close it.
            close.Click += (s, e) => Close();
            now.Click += (s, e) =>
            {
                // Applying first makes this sort use the rules as currently edited, and saves
                // them.
                apply();
                var m = app.Sorting.SortAll();
                app.Record(m);
                MessageBox.Show(this, m.Count + " 件を仕分けました。トレイのネコ →「履歴・元に戻す」から戻せます", "ネコ仕分け");
                // Targets is queried again so the label and enabled state show what is left after
                // sorting.
                now.Text = "今あるファイルも仕分ける（" + app.Sorting.Targets().Count + "件）";
                now.Enabled = app.Sorting.Targets().Count > 0;
            };
            Controls.AddRange(new Control[] { month, tell, old, now, save, close });
            AcceptButton = save;
            CancelButton = close;
            // Height is the button row top (y + 90) plus its 32-pixel height plus a 12-pixel
            // margin.
            ClientSize = new Size(545, y + 134);
        }
    }

    /// <summary>
    /// Lists the shared history newest first and undoes selected moves by working on app.Hist
    /// directly.
    /// </summary>
    internal class History : Form
    {
        public History(App app)
        {
            Text = "ネコ仕分けの履歴";
            Font = new Font("Yu Gothic UI", 9.5f);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 380);
            AutoScaleMode = AutoScaleMode.Dpi;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            var lv = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
            lv.Columns.Add("いつ", 120);
            lv.Columns.Add("ファイル", 260);
            lv.Columns.Add("移した先", 200);
            // fill rebuilds the list from scratch; each item's Tag holds its Move for the
            // handlers, and rows whose destination no longer exists are greyed.
            Action fill = () =>
            {
                lv.Items.Clear();
                foreach (var r in app.Hist)
                {
                    // A move to Downloads\PDF\a.pdf shows "a.pdf" and "PDF" in the last two
                    // columns.
                    var it = new ListViewItem(new[] { r.At.ToString("M/d H:mm"), Path.GetFileName(r.To), Path.GetFileName(Path.GetDirectoryName(r.To)) });
                    it.Tag = r;
                    if (!File.Exists(r.To)) { it.ForeColor = Color.Gray; }
                    lv.Items.Add(it);
                }
            };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(6) };
            var undo = new Button { Text = "↶ 選んだものを元に戻す", Width = 190, Height = 30 };
            var open = new Button { Text = "📂 ダウンロードを開く", Width = 160, Height = 30 };
            undo.Click += (s, e) =>
            {
                // k counts successful undos; a null from Sorter.Undo counts as failure and keeps
                // the entry.
                int k = 0;
                foreach (ListViewItem it in lv.SelectedItems)
                {
                    var r = (Move)it.Tag;
                    if (Sorter.Undo(r) != null) { app.Hist.Remove(r); k++; }
                }
                // The history is saved and the list rebuilt once, after all selected items are
                // handled.
                app.SaveHist();
                fill();
                if (k == 0) { MessageBox.Show(this, "戻せるものを選んでください（灰色はもう無いファイルです）", "ネコ仕分け"); }
            };
            open.Click += (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + app.Sorting.Root + "\""); } catch (Exception) { } };
            lv.DoubleClick += (s, e) =>
            {
                // Explorer opens only for a single selection whose file still exists, with that
                // file selected.
                if (lv.SelectedItems.Count == 1)
                {
                    var r = (Move)lv.SelectedItems[0].Tag;
                    if (File.Exists(r.To))
                    {
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + r.To + "\"");
                    }
                }
            };
            bar.Controls.AddRange(new Control[] { undo, open, new Label { Text = "ダブルクリックでその場所を開く", AutoSize = true, Margin = new Padding(8, 9, 0, 0), ForeColor = Color.DimGray } });
            Controls.Add(lv);
            Controls.Add(bar);
            fill();
        }
    }

    /// <summary>
    /// Invisible form that owns the settings, history, watcher and tray icon and serves as the
    /// thread target for the watcher, timer and BeginInvoke.
    /// </summary>
    internal class App : Form
    {
        /// <summary>
        /// Settings and history live under local application data; the directory is created on each
        /// save.
        /// </summary>
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools");
        private static readonly string IniP = Path.Combine(Dir, "download-sorter.ini");
        private static readonly string HistP = Path.Combine(Dir, "download-sorter-history.txt");
        /// <summary>
        /// Set by the test modes so the tray icon, menu and first-run dialog are skipped.
        /// </summary>
        public static bool TestMode;

        public Sorter Sorting;
        /// <summary>
        /// Newest first; Record and SaveHist keep at most 300 entries.
        /// </summary>
        public List<Move> Hist = new List<Move>();
        private readonly Dictionary<string, string> ini = new Dictionary<string, string>();
        private readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Runs only while the sorter has pending paths: the watcher handler starts it and the tick
        /// stops it.
        /// </summary>
        private readonly System.Windows.Forms.Timer step = new System.Windows.Forms.Timer { Interval = 1500 };
        private FileSystemWatcher fw;
        /// <summary>
        /// When set, the watcher is disabled and its handler also ignores events.
        /// </summary>
        private bool paused;
        private bool ready;

        public App(string root)
        {
            // No taskbar entry, a tool-window frame and zero opacity keep this form out of sight.
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Opacity = 0;
            Text = "ネコ仕分け";
            var rules = Logic.Defaults();
            // Read or parse failures are ignored, so a first run without an ini continues from
            // Logic.Defaults().
            try { Logic.Load(File.ReadAllText(IniP), ini, rules); } catch (Exception) { }
            // A null root, as in normal startup, means the folder from NativeMethods.Downloads.
            Sorting = new Sorter(root ?? NativeMethods.Downloads(), rules);
            Sorting.ByMonth = Get("month") == "1";
            try
            {
                // Lines that Logic.ParseHist returns as null are dropped; a missing file leaves
                // the list empty.
                Hist = File.ReadAllLines(HistP).Select(Logic.ParseHist).Where(m => m != null).ToList();
            }
            catch (Exception) { }
            step.Tick += (s, e) =>
            {
                var m = Sorting.Step();
                Record(m);
                if (m.Count > 0 && Get("tell") == "1")
                {
                    // The balloon names at most three moves as "file → folder".
                    tray.ShowBalloonTip(2500, "ネコ仕分け",
                        string.Join("、", m.Select(x => Path.GetFileName(x.To) + " → " + Path.GetFileName(Path.GetDirectoryName(x.To))).Take(3)),
                        ToolTipIcon.None);
                }
                // Once nothing is pending, the timer stops and memory is trimmed; the next watcher
                // event restarts it.
                if (!Sorting.HasPending)
                {
                    step.Stop();
                    NativeMethods.Trim();
                }
            };
        }

        public string Get(string k)
        {
            string v;
            return ini.TryGetValue(k, out v) ? v : "";
        }

        /// <summary>
        /// Changes only the in-memory dictionary; SaveAll must run to persist it.
        /// </summary>
        public void Set(string k, string v) { ini[k] = v; }

        public void SaveAll()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(IniP, Logic.Save(ini, Sorting.Rules));
            }
            catch (Exception) { }
        }

        public void SaveHist()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Only the first 300 entries, the newest, are written.
                File.WriteAllLines(HistP, Hist.Take(300).Select(Logic.HistLine));
            }
            catch (Exception) { }
        }

        public void Record(List<Move> ms)
        {
            if (ms.Count == 0) { return; }
            // The batch is reversed before going to the front, so moves [a, b] give [b, a,
            // older...] and the latest move comes first.
            Hist.InsertRange(0, ms.AsEnumerable().Reverse());
            if (Hist.Count > 300) { Hist.RemoveRange(300, Hist.Count - 300); }
            SaveHist();
        }

        /// <summary>
        /// Rebuilt on each right mouse down so the file count and check marks are current; the
        /// previous strip is disposed.
        /// </summary>
        private void Menu()
        {
            var m = new ContextMenuStrip();
            m.Items.Add("今あるファイルも仕分ける（" + Sorting.Targets().Count + "件）", null, (s, e) =>
            {
                // Sorts with the rules the sorter already holds, records the moves and reports the
                // count in a balloon.
                var ms = Sorting.SortAll();
                Record(ms);
                tray.ShowBalloonTip(2500, "ネコ仕分け", ms.Count + " 件を仕分けました（履歴から戻せます）", ToolTipIcon.None);
            });
            m.Items.Add("履歴・元に戻す", null, (s, e) => new History(this).Show());
            m.Items.Add("設定（種類・フォルダ名）", null, (s, e) => new Settings(this).Show());
            m.Items.Add("ダウンロードを開く", null, (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Sorting.Root + "\""); } catch (Exception) { } });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("一時停止（仕分けない）", null, (s, e) =>
            {
                paused = !paused;
                // Pausing turns the watcher off, so files arriving while paused are not queued at
                // all.
                fw.EnableRaisingEvents = !paused;
                tray.Text = "ネコ仕分け" + (paused ? "（一時停止中）" : "");
            }) { Checked = paused });
            // Both the check mark and the toggle go by whether the startup shortcut file exists.
            m.Items.Add(new ToolStripMenuItem("Windows の起動時に動かす", null, (s, e) => SetStartup(!File.Exists(StartupLnk()))) { Checked = File.Exists(StartupLnk()) });
            m.Items.Add("終わる", null, (s, e) => { tray.Visible = false; Application.Exit(); });
            if (tray.ContextMenuStrip != null) { tray.ContextMenuStrip.Dispose(); }
            tray.ContextMenuStrip = m;
        }

        /// <summary>
        /// Overriding SetVisibleCore keeps the form hidden even though Main's Show asks to show
        /// it. Everything below runs only on the first call, guarded by ready.
        /// </summary>
        protected override void SetVisibleCore(bool v)
        {
            // The base always gets false, so the form stays hidden; the handle is created so
            // SynchronizingObject and BeginInvoke can marshal to this thread.
            base.SetVisibleCore(false);
            if (!IsHandleCreated) { CreateHandle(); }
            if (ready) { return; }
            ready = true;
            // SynchronizingObject = this raises watcher events on the UI thread, where the queue,
            // timer and history are touched; only the root itself is watched, for name and size
            // changes.
            fw = new FileSystemWatcher(Sorting.Root)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size,
                SynchronizingObject = this,
            };
            FileSystemEventHandler on = (s, e) =>
            {
                if (paused) { return; }
                Sorting.Enqueue(e.FullPath);
                if (!step.Enabled) { step.Start(); }
            };
            fw.Created += on;
            fw.Changed += on;
            // For a rename, e.FullPath is the new name, so the renamed file is what gets queued.
            fw.Renamed += (s, e) => on(s, e);
            fw.EnableRaisingEvents = true;
            // This runs before the TestMode return, so old installers are also cleared in test
            // modes.
            OldInstallers();
            if (TestMode) { return; }
            tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.Text = "ネコ仕分け";
            tray.Visible = true;
            Menu();
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) { new History(this).Show(); } };
            tray.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) { Menu(); } };
            // The seen flag is saved before the dialog is queued, so it appears only once even if
            // closed without saving.
            if (Get("seen") != "1")
            {
                Set("seen", "1");
                SaveAll();
                this.BeginInvoke(new Action(() => new Settings(this).Show()));
            }
            this.BeginInvoke(new Action(NativeMethods.Trim));
        }

        private void OldInstallers()
        {
            // Looks only inside the folder of the rule named "インストーラ", including subfolders; files
            // old enough by Logic.OldEnough with 30 days go to the recycle bin, and any file that
            // fails is skipped.
            if (Get("oldexe") != "1") { return; }
            var r = Sorting.Rules.FirstOrDefault(x => x.Name == "インストーラ");
            if (r == null) { return; }
            string d = Path.Combine(Sorting.Root, r.Folder);
            if (!Directory.Exists(d)) { return; }
            foreach (var f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
            {
                if (Logic.OldEnough(File.GetLastWriteTime(f), DateTime.Now, 30))
                {
                    try
                    {
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    }
                    catch (Exception) { }
                }
            }
        }

        private static string StartupLnk()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ネコ仕分け.lnk");
        }

        /// <summary>
        /// Turning off deletes the shortcut; turning on creates it through the WScript.Shell COM
        /// object by late binding, aimed at this executable. Failures are ignored.
        /// </summary>
        private void SetStartup(bool on)
        {
            try
            {
                if (!on) { File.Delete(StartupLnk()); return; }
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                var lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { StartupLnk() });
                lnk.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { Application.ExecutablePath });
                lnk.GetType().InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
            }
            catch (Exception) { }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try { NativeMethods.SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
            Application.EnableVisualStyles();
            // Test modes come before the mutex check, so they run even while the tray app is
            // running.
            if (args.Length == 2 && args[0] == "--selftest") { return SelfTest.Run(args[1]); }
            if (args.Length == 3 && (args[0] == "--sample" || args[0] == "--sample-hist"))
            {
                TestMode = true;
                var app = new App(args[1]);
                app.CreateControl();
                // The two sample moves replace any loaded history, so the rendered history always
                // shows the same rows.
                app.Hist = new List<Move>
                {
                    new Move { At = DateTime.Now.AddMinutes(-2), From = Path.Combine(args[1], "請求書_10月.pdf"), To = Path.Combine(args[1], "PDF", "請求書_10月.pdf") },
                    new Move { At = DateTime.Now.AddMinutes(-9), From = Path.Combine(args[1], "IMG_0001.png"), To = Path.Combine(args[1], "画像", "IMG_0001.png") },
                };
                Form f = args[0] == "--sample" ? (Form)new Settings(app) : new History(app);
                f.StartPosition = FormStartPosition.Manual;
                // Placed off screen, the form is painted with DoEvents once shown, saved as an
                // image to args[2], and the process exits.
                f.Location = new Point(-5000, -5000);
                f.ShowInTaskbar = false;
                f.Shown += (s, e) =>
                {
                    Application.DoEvents();
                    var bmp = new Bitmap(f.Width, f.Height);
                    f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                    bmp.Save(args[2]);
                    Environment.Exit(0);
                };
                Application.Run(f);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--measure")
            {
                TestMode = true;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var app = new App(args[1]);
                // The handle is created inside SetVisibleCore during Show, so this marks when
                // startup is ready.
                app.HandleCreated += (s, e) => Console.WriteLine("ready_ms=" + sw.ElapsedMilliseconds);
                var t = new System.Windows.Forms.Timer { Interval = 2000 };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    NativeMethods.Trim();
                    System.Threading.Thread.Sleep(300);
                    var pr = System.Diagnostics.Process.GetCurrentProcess();
                    pr.Refresh();
                    // After a trim and a short pause, the working set is printed in megabytes
                    // (bytes / 1048576).
                    Console.WriteLine("mem_mb=" + (pr.WorkingSet64 / 1048576.0).ToString("0.0"));
                    Environment.Exit(0);
                };
                t.Start();
                app.Show(); Application.Run();
                return 0;
            }
            // The named mutex allows one normal instance; a second one shows a message and exits.
            using (var m = new System.Threading.Mutex(true, "SolsavikDownloadSorter", out bool first))
            {
                if (!first)
                {
                    MessageBox.Show("ネコ仕分けはもう動いています（タスクトレイのネコ）", "ネコ仕分け");
                    return 0;
                }
                new App(null).Show(); Application.Run();
            }
            return 0;
        }
    }
}
