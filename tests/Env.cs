using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelbeVio.Tests
{
    /// <summary>
    /// A scratch HOME for the whole test run, set before App first reads its settings folder, so
    /// no test touches the real user's Downloads, settings or history.
    /// </summary>
    static class Env
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "sorter-test-" + Guid.NewGuid().ToString("N"));
        public static readonly string Data = Path.Combine(Home, ".local", "share", "SolsavikTools");
        public static readonly string Ini = Path.Combine(Data, "download-sorter.ini");
        public static readonly string HistFile = Path.Combine(Data, "download-sorter-history.txt");

        static Env()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Home, true);
        }

        /// <summary>Writes the settings, clears the history and returns a new empty folder.</summary>
        public static string Fresh(string ini = "seen=1")
        {
            Directory.CreateDirectory(Data);
            File.WriteAllText(Ini, ini);
            File.Delete(HistFile);
            string dir = Path.Combine(Home, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Put(string dir, string name, string text = "x")
        {
            string p = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        /// <summary>Starts App as Main does; the test thread then serves as its UI thread.</summary>
        public static App Start(string root, bool testMode = true)
        {
            App.TestMode = testMode;
            var app = new App(root);
            app.Show();
            return app;
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> until, int ms = 8000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return until();
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>The tray menu item whose text starts so, from the menu as a right-click rebuilds it.</summary>
        public static ToolStripItem Item(App app, string text)
        {
            typeof(App).GetMethod("Menu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
            return Field<NotifyIcon>(app, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));
        }

        /// <summary>Runs the built program under Mono as a user would; returns its exit code and output.</summary>
        public static Tuple<int, string> Run(params string[] args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["HOME"] = Home;
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                bool exited = p.WaitForExit(30000);
                if (!exited) p.Kill();
                Assert.True(exited, "the program did not exit");
                return Tuple.Create(p.ExitCode, p.StandardOutput.ReadToEnd());
            }
        }

        /// <summary>Runs an action that shows a modal notice; closes the notice and returns its title.</summary>
        public static string Notice(Action act)
        {
            string title = null;
            var t = new Timer { Interval = 300 };
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                if (f != null) { title = f.Text; t.Stop(); f.Close(); }
            };
            t.Start();
            act();
            t.Dispose();
            return title;
        }
    }
}
