/*
 * Moves files from one root folder into rule folders, either all at once (SortAll) or as they
 * appear (Enqueue, then repeated Step calls). Step holds a path back until two passes see the same
 * size and no other process has the file open. pending is locked because Enqueue and Step may run
 * on different threads. Each successful move is reported through Moved and returned as a Move,
 * which Undo can reverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelbeVio
{
    public class Sorter
    {
        public string Root;
        public List<Rule> Rules;
        public bool ByMonth;
        /// <summary>
        /// Called after each successful move, before MoveOne returns. The default does nothing, so
        /// callers may leave it unset.
        /// </summary>
        public Action<Move> Moved = m => { };

        /// <summary>
        /// Path mapped to the number of Step passes it has been through. Enqueue sets it back to 0.
        /// </summary>
        readonly Dictionary<string, int> pending = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Size seen on the previous pass. Both maps ignore case, like Windows paths.
        /// </summary>
        readonly Dictionary<string, long> lastSize = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public Sorter(string root, List<Rule> rules)
        {
            Root = root;
            Rules = rules;
        }

        public bool HasPending { get { lock (pending) return pending.Count > 0; } }

        // 「できました」の印を受けた物を仮置きする。中に入ったフォルダの印は受けない
        public void Enqueue(string path)
        {
            // Only files directly in Root are accepted; paths in subfolders, including the
            // sorter's own target folders, are ignored.
            lock (pending)
                if (Path.GetDirectoryName(path).Equals(Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    pending[path] = 0;
        }

        // 仮置きを見直す。大きさが変わらない間だけ進む（ダウンロード途中を見送る）。
        // 印が抜けた物（ばらばらに動かした等）は80回見直したらやめる
        public List<Move> Step()
        {
            var done = new List<Move>();
            List<string> paths;
            // Keys are copied under the lock so Enqueue can add paths while the loop runs.
            lock (pending) paths = pending.Keys.ToList();
            foreach (var p in paths)
            {
                int age;
                lock (pending) { age = pending[p]; pending[p] = age + 1; }
                // A path is dropped once it no longer exists or after 81 passes without being
                // moved.
                if (!File.Exists(p) || age > 80) { Drop(p); continue; }
                long size;
                // An unreadable size keeps the entry for the next pass.
                try { size = new FileInfo(p).Length; } catch { continue; }
                long prev;
                // A size is stable only when the previous pass recorded the same value, so a new
                // entry cannot move before its second pass.
                bool stable = lastSize.TryGetValue(p, out prev) && prev == size;
                lastSize[p] = size;
                if (stable && !Locked(p))
                {
                    var m = MoveOne(p);
                    // The entry is dropped even when MoveOne returns null, so files with no rule
                    // leave the queue.
                    Drop(p);
                    if (m != null) done.Add(m);
                }
            }
            return done;
        }

        void Drop(string p)
        {
            lock (pending) pending.Remove(p);
            lastSize.Remove(p);
        }

        static bool Locked(string p)
        {
            try
            {
                // An exclusive read-write open succeeds only when no one else holds the file; any
                // failure, including a missing file, counts as locked.
                using (File.Open(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false;
            }
            catch { return true; }
        }

        public Move MoveOne(string path)
        {
            var name = Path.GetFileName(path);
            var rule = Logic.Classify(name, Rules);
            if (rule == null) return null;
            string dir = Path.Combine(Root, Logic.SafeFolder(rule.Folder));
            // The month comes from the file's last write time, not from the time of the move.
            if (ByMonth) dir = Path.Combine(dir, Logic.MonthFolder(File.GetLastWriteTime(path)));
            try
            {
                Directory.CreateDirectory(dir);
                // Unique checks names in the target folder, so an existing "a.pdf" sends the new
                // file to "a (2).pdf". Any failure in these steps returns null without calling
                // Moved.
                string to = Path.Combine(dir, Logic.Unique(name, n => File.Exists(Path.Combine(dir, n))));
                File.Move(path, to);
                var m = new Move { At = DateTime.Now, From = path, To = to };
                Moved(m);
                return m;
            }
            catch { return null; }
        }

        // フォルダの中の仕分ける物を数える
        public List<string> Targets()
        {
            try
            {
                // Only top-level files with an enabled rule count. If the folder can't be read,
                // the result is an empty list.
                return Directory.GetFiles(Root)
                    .Where(f => Logic.Classify(Path.GetFileName(f), Rules) != null)
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        public List<Move> SortAll()
        {
            var done = new List<Move>();
            foreach (var p in Targets())
            {
                // Files held open elsewhere are skipped rather than retried.
                if (Locked(p)) continue;
                var m = MoveOne(p);
                if (m != null) done.Add(m);
            }
            return done;
        }

        // 1件もどす
        public static string Undo(Move m)
        {
            if (!File.Exists(m.To)) return null;
            string dir = Path.GetDirectoryName(m.From);
            // The original name may have been reused since the move, so a free variant is chosen
            // in the original folder.
            string back = Path.Combine(dir, Logic.Unique(Path.GetFileName(m.From),
                n => File.Exists(Path.Combine(dir, n))));
            try
            {
                File.Move(m.To, back);
                string cur = Path.GetDirectoryName(m.To);
                // Only the folder the file left is removed, and only when it is empty. With
                // ByMonth, an emptied month folder goes but its rule folder stays.
                if (!Directory.EnumerateFileSystemEntries(cur).Any()) Directory.Delete(cur);
                return back;
            }
            catch { return null; }
        }
    }
}
