/*
 * Finds the game's install folder. Find walks a lazy sequence of guessed paths, normalizes each
 * one and returns the first folder it can write to, keeping a match in a protected store folder
 * only as a fallback. The guesses come in order: the path remembered in the current user's
 * registry, Steam libraries, configured registry values and known paths, launcher manifests and
 * keys, uninstall entries, and finally subfolders of common install folders on every fixed drive.
 * IsGameDir decides whether a folder matches. DeepScan is the slow fallback that walks whole
 * drives looking for one signature file name per variant. Registry and file errors are swallowed
 * throughout, so a failing source is simply skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ArabicPatcher
{
    public static class GameLocator
    {
        /// <summary>
        /// The config Id is appended to this subkey, so each game remembers its own path.
        /// </summary>
        private const string SaveKey = @"Software\ArabicGames\";

        /// <summary>
        /// The first variant whose files and markers all exist under dir makes this true; any
        /// exception makes it false. For example, a variant with two files and one marker needs all
        /// three present.
        /// </summary>
        public static bool IsGameDir(GameConfig cfg, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                if (!Directory.Exists(dir)) return false;
                foreach (var v in cfg.Variants)
                {
                    // Starting from the count keeps a variant with no files and no markers from
                    // matching every folder.
                    bool all = v.Files.Count + v.Markers.Count > 0;
                    foreach (var f in v.Files)
                        if (!File.Exists(Path.Combine(dir, f.RelPath))) { all = false; break; }
                    foreach (var m in v.Markers)
                        if (!File.Exists(Path.Combine(dir, m))) { all = false; break; }
                    if (all) return true;
                }
            }
            catch { }
            return false;
        }

        // مجلد محمي من النظام (تثبيتات متجر مايكروسوفت): القراءة مسموحة والكتابة مرفوضة
        // حتى لو كان الحساب مديراً.
        public static bool IsStoreProtected(string dir)
        {
            return dir != null && dir.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // نسخة «إكس بوكس»: مجلد محمي من النظام أو مجلد داخل XboxGames
        public static bool IsXbox(string dir)
        {
            return dir != null && (IsStoreProtected(dir) ||
                dir.IndexOf(@"\XboxGames\", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Tries, in order: the picked path itself, its ancestors, its immediate subfolders, and
        /// each of their subfolders. Returns the first folder IsGameDir accepts, or null.
        /// </summary>
        public static string Normalize(GameConfig cfg, string picked)
        {
            if (string.IsNullOrEmpty(picked)) return null;
            try
            {
                // Strips spaces, surrounding quotes and trailing backslashes. For example, a
                // pasted "D:\Games\X\" becomes D:\Games\X.
                picked = picked.Trim().Trim('"').TrimEnd('\\');
                if (picked.Length == 2 && picked[1] == ':') picked += @"\"; // جذر القرص نفسه
                if (IsGameDir(cfg, picked)) return picked;
                var d = new DirectoryInfo(picked);
                // The i = 0 pass re-checks the picked folder as a full path. The next two passes
                // reach the parent and grandparent, so picking Game\bin\x64 still finds Game.
                for (int i = 0; i < 3 && d != null; i++, d = d.Parent)
                    if (IsGameDir(cfg, d.FullName)) return d.FullName;
                if (Directory.Exists(picked))
                    foreach (var sub in Directory.GetDirectories(picked))
                    {
                        if (IsGameDir(cfg, sub)) return sub;
                        // This inner catch keeps one unreadable subfolder from ending the search
                        // of its siblings.
                        try { foreach (var s2 in Directory.GetDirectories(sub)) if (IsGameDir(cfg, s2)) return s2; }
                        catch { }
                    }
            }
            catch { }
            return null;
        }

        // المجلدات المحمية من النظام (WindowsApps) لا يمكن الكتابة فيها حتى تحت المدير،
        // لذلك لا يُكتفى بأول نسخة موجودة: تُفضَّل أول نسخة قابلة للكتابة،
        // ولا تُعاد النسخة المحمية إلا إن لم يوجد غيرها.
        public static string Find(GameConfig cfg)
        {
            // The same path reported by several sources, in any letter case, is normalized only
            // once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string protectedHit = null;
            foreach (var p in Candidates(cfg))
            {
                // Saved and RegValues can yield null, which is skipped here.
                if (string.IsNullOrEmpty(p) || !seen.Add(p)) continue;
                var n = Normalize(cfg, p);
                if (n == null) continue;
                // Only the first protected match is kept. Enumeration continues because a writable
                // copy found later takes precedence.
                if (IsStoreProtected(n)) { if (protectedHit == null) protectedHit = n; continue; }
                return n; // نسخة قابلة للكتابة
            }
            return protectedHit; // نسخة محمية فقط أو لا شيء
        }

        /// <summary>
        /// This is an iterator, so each source is read only when Find asks for the next path. The
        /// drive listings near the end run only if every earlier guess failed.
        /// </summary>
        private static IEnumerable<string> Candidates(GameConfig cfg)
        {
            // The remembered path comes first, so a folder saved by Remember wins unless it is
            // protected and a writable copy turns up later.
            yield return Saved(cfg);

            // Steam: مجلد اللعبة في كل مكتبة، ولو كانت على قرص آخر
            var steamLibs = SteamLibraries();
            foreach (var lib in steamLibs)
                foreach (var sf in cfg.SteamFolders)
                    yield return Path.Combine(lib, "steamapps", "common", sf);

            foreach (var r in cfg.RegistryPaths)
                foreach (var v in RegValues(r)) yield return v;

            foreach (var kp in cfg.KnownPaths)
                yield return Environment.ExpandEnvironmentVariables(kp);

            foreach (var p in EpicInstalls()) yield return p;      // موقع Epic الحقيقي
            foreach (var p in LauncherRegistry()) yield return p;  // GOG / Ubisoft / Rockstar / EA
            foreach (var p in UninstallLocations()) yield return p; // أي برنامج مسجل في الويندوز

            // أي مجلد لعبة في أي مكان شائع على الأقراص الثابتة كلها
            foreach (var lib in steamLibs)
                foreach (var d in SafeDirs(Path.Combine(lib, "steamapps", "common")))
                    yield return d;
            foreach (var root in FixedDrives())
            {
                foreach (var sub in new[] { @"SteamLibrary\steamapps\common", @"Steam\steamapps\common",
                    @"Program Files (x86)\Steam\steamapps\common", @"Program Files\Steam\steamapps\common",
                    @"Games\Steam\steamapps\common", @"Games\SteamLibrary\steamapps\common" })
                    foreach (var sf in cfg.SteamFolders)
                        yield return Path.Combine(root, sub, sf);

                foreach (var sub in new[] { @"Program Files\Epic Games", @"Epic Games", @"Games\Epic Games", @"Games",
                    @"Program Files\GOG Galaxy\Games", @"GOG Games", @"Program Files (x86)\Ubisoft\Ubisoft Game Launcher\games",
                    @"Program Files\Rockstar Games", @"Program Files\EA Games" })
                    foreach (var d in SafeDirs(Path.Combine(root, sub)))
                        yield return d;

                // نسخة إكس بوكس: ملفات اللعبة داخل XboxGames\...\Content
                foreach (var d in SafeDirs(Path.Combine(root, "XboxGames")))
                    yield return Path.Combine(d, "Content");
            }
        }

        private static string Saved(GameConfig cfg)
        {
            try
            {
                // Returns null when the key or the "Path" value is missing or is not a string.
                using (var k = Registry.CurrentUser.OpenSubKey(SaveKey + cfg.Id))
                    if (k != null) return k.GetValue("Path") as string;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Failures are ignored, so the path is simply not remembered for the next run.
        /// </summary>
        public static void Remember(GameConfig cfg, string dir)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(SaveKey + cfg.Id))
                    k.SetValue("Path", dir);
            }
            catch { }
        }

        /// <summary>
        /// Only fixed drives that are ready are returned. Each drive is checked in its own try, so
        /// one failing drive does not drop the others.
        /// </summary>
        private static IEnumerable<string> FixedDrives()
        {
            var list = new List<string>();
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                    try { if (d.DriveType == DriveType.Fixed && d.IsReady) list.Add(d.RootDirectory.FullName); }
                    catch { }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns an empty array for a missing or unreadable folder, so callers can loop over the
        /// result without checks.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string dir)
        {
            try { if (Directory.Exists(dir)) return Directory.GetDirectories(dir); } catch { }
            return new string[0];
        }

        // الصيغة: HKCU أو HKLM|مسار المفتاح|اسم القيمة
        private static List<string> RegValues(string spec)
        {
            var list = new List<string>();
            var parts = spec.Split('|');
            // Both registry views are read, so one spec can add two paths, or a null for each view
            // where the key exists but the value is absent or not a string.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try
                {
                    // Any hive name other than "HKCU" reads HKLM. A spec with no third field reads
                    // the key's default value.
                    RegistryHive hive = parts[0] == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                    using (var b = RegistryKey.OpenBaseKey(hive, view))
                    using (var k = b.OpenSubKey(parts[1]))
                        if (k != null) list.Add(k.GetValue(parts.Length > 2 ? parts[2] : string.Empty) as string);
                }
                catch { }
            return list;
        }

        /// <summary>
        /// For every subkey of root, in both registry views, collects each named value that is a
        /// non-empty string. For example, subkeys A and B with a "path" value each give two
        /// entries, or four if both views see them.
        /// </summary>
        private static List<string> SubkeyValues(RegistryHive hive, string root, params string[] names)
        {
            var list = new List<string>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try
                {
                    using (var b = RegistryKey.OpenBaseKey(hive, view))
                    using (var k = b.OpenSubKey(root))
                    {
                        if (k == null) continue;
                        foreach (var sub in k.GetSubKeyNames())
                            try
                            {
                                using (var sk = k.OpenSubKey(sub))
                                    foreach (var n in names)
                                    {
                                        string v = sk.GetValue(n) as string;
                                        if (!string.IsNullOrEmpty(v)) list.Add(v);
                                    }
                            }
                            catch { }
                    }
                }
                catch { }
            return list;
        }

        /// <summary>
        /// Exposes the Epic install paths so LauncherHelp can tell which launcher owns a folder.
        /// </summary>
        public static IEnumerable<string> EpicRoots()
        {
            return EpicInstalls();
        }

        /// <summary>
        /// An unknown name returns an empty list. Unlike LauncherRegistry, the rockstar case reads
        /// only InstallFolder.
        /// </summary>
        public static List<string> LauncherRoots(string which)
        {
            var list = new List<string>();
            switch (which)
            {
                case "gog": list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\GOG.com\Games", "path")); break;
                case "ubisoft": list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Ubisoft\Launcher\Installs", "InstallDir")); break;
                case "rockstar": list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Rockstar Games", "InstallFolder")); break;
                case "ea": list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\EA Games", "Install Dir")); break;
            }
            // Forward slashes become backslashes so prefix tests against backslash paths line up.
            for (int i = 0; i < list.Count; i++) list[i] = list[i].Replace('/', '\\');
            return list;
        }

        // مفاتيح في السجل تحوي مسار كل لعبة مثبتة عبر منصات GOG وUbisoft وRockstar وEA
        private static IEnumerable<string> LauncherRegistry()
        {
            var list = new List<string>();
            list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\GOG.com\Games", "path"));
            list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Ubisoft\Launcher\Installs", "InstallDir"));
            list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Rockstar Games", "InstallFolder", "InstallFolderSteam", "InstallFolderEpic"));
            list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\EA Games", "Install Dir"));
            for (int i = 0; i < list.Count; i++) list[i] = list[i].Replace('/', '\\');
            return list;
        }

        private static IEnumerable<string> UninstallLocations()
        {
            var list = new List<string>();
            list.AddRange(SubkeyValues(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "InstallLocation"));
            list.AddRange(SubkeyValues(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "InstallLocation"));
            return list;
        }

        /// <summary>
        /// Reads each .item manifest as plain text and pulls InstallLocation with a regex. An
        /// unreadable manifest is skipped.
        /// </summary>
        private static IEnumerable<string> EpicInstalls()
        {
            var list = new List<string>();
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                          @"Epic\EpicGamesLauncher\Data\Manifests");
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*.item"))
                    {
                        try
                        {
                            var m = Regex.Match(File.ReadAllText(f), "\"InstallLocation\"\\s*:\\s*\"([^\"]+)\"");
                            // Undoes JSON escaping. For example, C:\\Games\\X in the file becomes
                            // C:\Games\X.
                            if (m.Success) list.Add(m.Groups[1].Value.Replace(@"\\", @"\").Replace('/', '\\'));
                        }
                        catch { }
                    }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Gathers Steam roots from SteamPath under HKCU and InstallPath under HKLM in both views.
        /// It then adds every "path" listed in each existing root's libraryfolders.vdf, with no
        /// duplicates ignoring case. Paths taken from the vdf are not checked for existence here.
        /// </summary>
        private static List<string> SteamLibraries()
        {
            var libs = new List<string>();
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    if (k != null) libs.Add((k.GetValue("SteamPath") as string ?? "").Replace('/', '\\'));
            }
            catch { }
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                try
                {
                    using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var k = b.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                        if (k != null) libs.Add(k.GetValue("InstallPath") as string);
                }
                catch { }
            var result = new List<string>();
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lib in libs)
            {
                // Missing roots are skipped before their vdf is read, which also drops the null
                // added when InstallPath is absent.
                if (string.IsNullOrEmpty(lib) || !Directory.Exists(lib)) continue;
                if (done.Add(lib)) result.Add(lib);
                try
                {
                    string vdf = Path.Combine(lib, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"([^\"]+)\""))
                        {
                            // The vdf doubles its backslashes, so they are collapsed back to
                            // single ones.
                            string p = m.Groups[1].Value.Replace(@"\\", @"\");
                            if (done.Add(p)) result.Add(p);
                        }
                }
                catch { }
            }
            return result;
        }

        // بحث عميق داخل أقراص الجهاز الثابتة: كل مجلد في القرص، مع تخطي مجلدات النظام
        // والمجلدات التي لا يمكن قراءتها. المفتاح هو الملف «المميز» لكل لعبة فلا يُقرأ
        // محتوى أي ملف.
        // أسماء مجلدات لا تحوي ألعاباً بل ملايين الملفات (التخزين المؤقت وما شابه)؛
        // دخولها مهدر للوقت
        private static readonly HashSet<string> SkipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Windows", "$Recycle.Bin", "System Volume Information", "WindowsApps", "$WinREAgent",
            "Recovery", "node_modules", ".git", "Temp", "WinSxS", "Installer", "Microsoft",
            "Packages", "Package Cache", "NVIDIA Corporation" };

        /// <summary>
        /// Each variant contributes one signature: its first file path, or its first marker when it
        /// has no files. Signatures are grouped by bare file name. Every top-level folder of each
        /// root (the fixed drives unless roots is given) is scanned in turn, and the search stops
        /// at the first confirmed folder. Returns null when cancelled or when nothing is found.
        /// A variant with neither files nor markers contributes none.
        /// </summary>
        public static string DeepScan(GameConfig cfg, Func<bool> cancelled, Action<string, double> progress, List<string> roots = null)
        {
            var targets = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in cfg.Variants)
            {
                if (v.Files.Count + v.Markers.Count == 0) continue;
                // For example, Data\game.pak is stored under the key "game.pak" with the full
                // relative path kept for the suffix test in ScanTree.
                string sig = (v.Files.Count > 0 ? v.Files[0].RelPath : v.Markers[0]).Replace('\\', Path.DirectorySeparatorChar);
                string name = Path.GetFileName(sig);
                if (!targets.ContainsKey(name)) targets[name] = new List<string>();
                targets[name].Add(sig);
            }
            var drives = roots ?? new List<string>(FixedDrives());
            // مصادر الفحص: كل مجلد في جذر كل قرص، يُفحص كل منها على حدة
            // ليظهر تقدم البحث
            var sources = new List<KeyValuePair<string, string>>();
            foreach (var root in drives)
                foreach (var d in SafeDirs(root))
                    if (!SkipNames.Contains(Path.GetFileName(d))) sources.Add(new KeyValuePair<string, string>(root, d));
            // With no top-level folders to scan, it returns at once without reporting progress.
            if (sources.Count == 0) return null;
            string found = null;
            for (int s = 0; s < sources.Count && found == null; s++)
            {
                if (cancelled()) return null;
                // The fraction is the share of sources already done. For example, before the
                // fourth of twelve it is 3/12 = 0.25.
                progress("جارٍ البحث في " + sources[s].Value, (double)s / sources.Count);
                found = ScanTree(cfg, sources[s].Value, targets, cancelled);
            }
            return found;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, so deep trees cannot overflow the call stack.
        /// </summary>
        private static string ScanTree(GameConfig cfg, string root, Dictionary<string, List<string>> targets, Func<bool> cancelled)
        {
            var stack = new Stack<string>(); stack.Push(root);
            int seen = 0;
            while (stack.Count > 0)
            {
                // The mask polls the cancel callback only once every 64 directories (at 64, 128
                // and so on) to keep the check cheap.
                if ((++seen & 63) == 0 && cancelled()) return null;
                string d = stack.Pop(); IEnumerable<FileSystemInfo> entries;
                try { entries = new DirectoryInfo(d).EnumerateFileSystemInfos(); }
                catch { continue; }
                // Lazy enumeration can throw partway through a folder; the catch drops only the
                // rest of that folder.
                try
                {
                    foreach (var fi in entries)
                    {
                        if ((fi.Attributes & FileAttributes.Directory) != 0)
                        {
                            // الروابط الرمزية لا تتبع: \Documents and Settings وما شابه
                            // مسارات قد تدور بلا نهاية
                            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            if (SkipNames.Contains(fi.Name)) continue;
                            stack.Push(fi.FullName); continue;
                        }
                        List<string> sigs;
                        if (!targets.TryGetValue(fi.Name, out sigs)) continue;
                        foreach (var sig in sigs)
                        {
                            string full = fi.FullName;
                            // Requiring a separator before the signature stops "xgame.pak" from
                            // matching "game.pak". Cutting off the signature and that separator
                            // leaves the candidate root. For example, D:\G\Data\game.pak minus
                            // Data\game.pak gives D:\G.
                            if (!full.EndsWith(Path.DirectorySeparatorChar + sig, StringComparison.OrdinalIgnoreCase)) continue;
                            string cand = full.Substring(0, full.Length - sig.Length - 1);
                            // A file name alone can be common, so the full variant check confirms
                            // the folder before it is returned.
                            if (IsGameDir(cfg, cand)) return cand;
                        }
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
