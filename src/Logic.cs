/*
 * Pure helpers for a downloads sorter: they turn file names into extensions, pick the first
 * enabled rule for an extension, build collision-free names and month subfolder names, and convert
 * settings and history lines to and from text. Sorter calls Classify, SafeFolder, MonthFolder and
 * Unique for each move. Save and Load use the same "rule=name|folder|exts|on" line format, so a
 * saved text loads back into the same rule order. SelfTest builds a scratch folder, runs a Sorter
 * over it and returns 0 only when every check passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WelbeVio
{
    public static class Logic
    {
        /// <summary>
        /// Last extensions that mark a file as still being written. IsPartial compares them with
        /// the lowercased last extension only, so "big.zip.crdownload" matches through
        /// "crdownload".
        /// </summary>
        static readonly string[] PARTIAL = new string[] {
            "crdownload", "part", "partial", "tmp", "download", "opdownload", "!ut", "aria2" };

        /// <summary>
        /// Order matters, because Classify takes the first enabled match. Each rule's folder is its
        /// own name, and On is left at its default.
        /// </summary>
        public static List<Rule> Defaults()
        {
            return new List<Rule> {
                R("画像", "jpg jpeg png gif webp heic heif bmp svg tif tiff avif ico"),
                R("PDF", "pdf"),
                R("書類", "doc docx xls xlsx xlsm ppt pptx csv txt rtf odt ods md"),
                R("圧縮", "zip 7z rar lzh tar gz bz2 xz cab"),
                R("インストーラ", "exe msi msix appx appxbundle"),
                R("動画", "mp4 mov mkv avi wmv webm m4v"),
                R("音楽", "mp3 wav m4a flac aac ogg wma"),
            };
        }
        /// <summary>
        /// Shares one string for name and folder and parses the space-separated extension list
        /// through Exts.
        /// </summary>
        static Rule R(string name, string exts)
        {
            return new Rule { Name = name, Folder = name, Exts = Exts(exts) };
        }

        // "jpg, .JPG 、 png" -> ["jpg","png"]
        public static List<string> Exts(string s)
        {
            // Full-width comma, ideographic comma and semicolon, full-width space and tab also
            // separate entries. Entries are trimmed, stripped of leading dots, lowercased and
            // de-duplicated, so " .JPG, jpg" gives a single "jpg".
            return (s ?? "").Split(new char[] { ' ', ',', '，', '、', ';', '；', '\u3000', '\t' },
                                   StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().TrimStart('.').ToLowerInvariant())
                .Where(x => x.Length > 0).Distinct().ToList();
        }

        // まだダウンロードの途中の印
        public static bool IsPartial(string name)
        {
            // Lowercasing first lets "Thumbs.db" and "X.CRDOWNLOAD" match. Names starting with
            // "~$" or "." and the two shell files count as not ready as well.
            var n = (name ?? "").ToLowerInvariant();
            var ext = Ext(n);
            return PARTIAL.Contains(ext) || n.StartsWith("~$") || n.StartsWith(".")
                   || n == "desktop.ini" || n == "thumbs.db";
        }

        // 拡張子（小文字）。無ければ ""
        public static string Ext(string name)
        {
            var n = name ?? "";
            int i = n.LastIndexOf('.');
            // i > 0 gives dotfiles such as ".env" no extension, and a trailing dot ("a.") also
            // gives "".
            return (i > 0 && i != n.Length - 1) ? n.Substring(i + 1).ToLowerInvariant() : "";
        }

        // 最初にマッチした有効な仕分ける分類
        public static Rule Classify(string name, List<Rule> rules)
        {
            // Partial files are never classified, even when an enabled rule lists their extension.
            if (IsPartial(name)) return null;
            var ext = Ext(name);
            if (ext == "") return null;
            // Both sides are lowercase, so the plain Contains matches case-insensitively; disabled
            // rules are skipped.
            return rules.FirstOrDefault(r => r.On && r.Exts.Contains(ext));
        }

        // 同じ名前が無いなら元のまま、あれば "名前 (2).ext" と数える
        public static string Unique(string name, Func<string, bool> exists)
        {
            // The name is returned untouched when free, so the common case costs one exists call.
            if (!exists(name)) return name;
            int i = name.LastIndexOf('.');
            // A name whose only dot comes first, like ".env", keeps its whole text as the stem,
            // giving ".env (2)".
            string stem = i > 0 ? name.Substring(0, i) : name;
            string ext = i > 0 ? name.Substring(i) : "";
            // Tries "a (2).pdf", "a (3).pdf" and so on up to 9999 before giving up on counting.
            for (int n = 2; n < 10000; n++)
            {
                string cand = stem + " (" + n + ")" + ext;
                if (!exists(cand)) return cand;
            }
            // Fallback suffix is six hex digits of a new GUID, and it is not checked against
            // exists.
            return stem + " (" + Guid.NewGuid().ToString("N").Substring(0, 6) + ")" + ext;
        }

        // 月ごとの下のフォルダ名（yyyy-MM）。
        public static string MonthFolder(DateTime d)
        {
            return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        // 置いてから十分たったか
        public static bool OldEnough(DateTime lastWrite, DateTime now, int days)
        {
            // A days value of 0 or less always gives false. With days = 7, a file written exactly
            // 7.0 days before now qualifies.
            return days > 0 && (now - lastWrite).TotalDays >= days;
        }

        // フォルダ名に使えない印を外す
        public static string SafeFolder(string s)
        {
            // Drops characters Windows forbids in names, then trims spaces and trailing dots, so "
            // a/b. " becomes "ab". An empty result falls back to a fixed folder name, so a rule
            // always has a place to move to.
            string x = new string((s ?? "").Where(c => "\\/:*?\"<>|".IndexOf(c) < 0).ToArray()).Trim().TrimEnd('.');
            return x == "" ? "その他" : x;
        }

        // 設定の並び: ほかの見出しは上から、分類（rule=）は並びをそのまま。
        public static string Save(Dictionary<string, string> ini, List<Rule> rules)
        {
            // Any "rule" key in the dictionary is left out, because rules are written from the
            // list below.
            var lines = ini.Where(kv => kv.Key != "rule").Select(kv => kv.Key + "=" + kv.Value).ToList();
            // Stripping "|" from the name and passing the folder through SafeFolder keeps each
            // line at exactly four fields for Load. Extensions are joined with spaces, which Exts
            // splits again on load.
            lines.AddRange(rules.Select(r =>
                "rule=" + r.Name.Replace("|", "") + "|" + SafeFolder(r.Folder) + "|"
                + string.Join(" ", r.Exts) + "|" + (r.On ? 1 : 0)));
            return string.Join("\r\n", lines);
        }

        // 読み込み: ほかの見出しは1行目から、分類（rule=）は順に。
        public static void Load(string text, Dictionary<string, string> ini, List<Rule> rules)
        {
            var rs = new List<Rule>();
            // Splitting on '\n' and trimming also handles the "\r\n" that Save writes.
            foreach (var raw in (text ?? "").Split('\n'))
            {
                string ln = raw.Trim();
                int i = ln.IndexOf('=');
                // Lines with no "=" or with nothing before it are skipped.
                if (i <= 0) continue;
                string k = ln.Substring(0, i).Trim(), v = ln.Substring(i + 1).Trim();
                if (k == "rule")
                {
                    var p = v.Split('|');
                    // A rule needs at least four fields and a non-empty name; any fourth field
                    // other than "0" counts as enabled.
                    if (p.Length >= 4 && p[0] != "")
                        rs.Add(new Rule { Name = p[0], Folder = SafeFolder(p[1]),
                                          Exts = Exts(p[2]), On = p[3] != "0" });
                }
                else ini[k] = v;
            }
            // The caller's rules are replaced only when at least one rule line parsed, so a text
            // without rules keeps the current list.
            if (rs.Count > 0) { rules.Clear(); rules.AddRange(rs); }
        }

        // 履歴1行。時刻|もと|先
        public static string HistLine(Move m)
        {
            // The seconds-resolution invariant format must match the one ParseHist expects.
            return m.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                 + "|" + m.From + "|" + m.To;
        }

        // 履歴1行の読み取り。壊れていたら null
        public static Move ParseHist(string line)
        {
            var p = (line ?? "").Trim().Split('|');
            DateTime dt;
            // Exactly three fields are required; any extra "|" makes the line unreadable.
            if (p.Length != 3) return null;
            if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd HH:mm:ss",
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return null;
            return new Move { At = dt, From = p[1], To = p[2] };
        }
    }

    // ---- 動きが正しいかを ねこ自身で試す -------------------------------
    static class SelfTest
    {
        /// <summary>
        /// Running count of failed checks; Run's exit code depends on it.
        /// </summary>
        static int ng;
        static void Ok(bool c, string what)
        {
            Console.WriteLine((c ? "OK " : "NG ") + what);
            if (!c) ng++;
        }

        // 戻り値 0=OK
        public static int Run(string tmp)
        {
            // Any leftover test folder is deleted first, so each run starts from the same six
            // items.
            string root = System.IO.Path.Combine(tmp, "solsavik-sorter-test");
            if (System.IO.Directory.Exists(root)) System.IO.Directory.Delete(root, true);
            System.IO.Directory.CreateDirectory(root);
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "a.pdf"), "pdf");
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "b.PNG"), "png");
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "memo.unknown"), "x");
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "big.zip.crdownload"), "part");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "PDF"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "PDF", "a.pdf"), "old");

            var s = new Sorter(root, Logic.Defaults());
            // Only a.pdf and b.PNG count: the partial download and the unknown extension get no
            // rule, and Targets does not look into subfolders.
            Ok(s.Targets().Count == 2, "仕分ける物は2件（途中・知らない種類は数えない）: " + s.Targets().Count);

            // 開きっぱなしの物は触らない
            List<Move> r1;
            // Holding b.PNG open with FileShare.None makes Locked report it, so SortAll moves only
            // a.pdf. That name is taken in the PDF folder, so Unique gives "a (2).pdf".
            using (var hold = System.IO.File.Open(
                System.IO.Path.Combine(root, "b.PNG"),
                System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
            {
                r1 = s.SortAll();
                Ok(r1.Count == 1 && System.IO.File.Exists(System.IO.Path.Combine(root, "PDF", "a (2).pdf")),
                   "同じ名前は (2) にして移す");
                Ok(System.IO.File.Exists(System.IO.Path.Combine(root, "b.PNG")),
                   "ほかのアプリが開いている間は動かさない");
            }
            Ok(System.IO.File.Exists(System.IO.Path.Combine(root, "big.zip.crdownload"))
               && System.IO.File.Exists(System.IO.Path.Combine(root, "memo.unknown")),
               "ダウンロード途中・知らない種類はそのまま");

            // 置いた直後は大きさが動いているので一度だけ見送り、落ち着いたら移す
            s.Enqueue(System.IO.Path.Combine(root, "big.zip.crdownload"));
            System.IO.File.Move(System.IO.Path.Combine(root, "big.zip.crdownload"),
                                System.IO.Path.Combine(root, "big.zip"));
            s.Enqueue(System.IO.Path.Combine(root, "big.zip"));
            var moved = new List<Move>();
            // The first Step only records big.zip's size and drops the vanished .crdownload path;
            // a later pass sees the same size and moves it. Six passes 50 ms apart allow for that.
            for (int i = 0; i < 6 && moved.Count == 0; i++)
            {
                moved = s.Step();
                System.Threading.Thread.Sleep(50);
            }
            Ok(moved.Count == 1 && System.IO.File.Exists(System.IO.Path.Combine(root, "圧縮", "big.zip")),
               "完了したら（大きさが落ち着いたら）圧縮へ");

            s.ByMonth = true;
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "c.jpg"), "jpg");
            var m2 = s.MoveOne(System.IO.Path.Combine(root, "c.jpg"));
            Ok(m2 != null && m2.To.Contains(
                   System.IO.Path.Combine("画像", Logic.MonthFolder(DateTime.Now))),
               "月ごとのフォルダ");

            // r1[0] is the a.pdf move. Its target folder still holds the old a.pdf, so Undo leaves
            // the folder in place.
            string undone = Sorter.Undo(r1[0]);
            Ok(undone != null && System.IO.File.Exists(System.IO.Path.Combine(root, "a.pdf")),
               "元に戻す");

            System.IO.Directory.Delete(root, true);
            Console.WriteLine(ng == 0 ? "OK selftest" : "NG selftest " + ng);
            return ng == 0 ? 0 : 1;
        }
    }
}
