/*
 * Detects the state of one game installation and changes it in one of three ways, chosen by the
 * first variant of the configuration: whole-file binary deltas across several variants, in-place
 * byte-range patches, or added files tracked in a manifest. Check reports a GameState. Install and
 * Restore each detect the state again, stage new content in temporary files or memory, and verify
 * the results by MD5 before any game file is replaced. Region mode is tested before add mode and
 * calls the add-mode methods itself for its extra files. Backups, the manifest and the log live in
 * a per-configuration folder in the machine-wide application data directory, and GameDir must be
 * set before any operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ArabicPatcher
{
    public class PatchEngine
    {
        private readonly GameConfig cfg;
        /// <summary>
        /// Game folder that the relative paths of every PatchFile, AddFile and RegionPatch are
        /// joined to; HasBackup() returns false while it is null.
        /// </summary>
        public string GameDir;
        public Variant Active;              // variant Detect() matched
        /// <summary>
        /// Set only by RegionCheck: true when any region holds Arabic or old Arabic bytes or any
        /// non-shared added file exists, even when the overall state comes out as Mismatch.
        /// </summary>
        public bool OursPresent;

        /// <summary>
        /// Active starts as the first variant so HasBackup has a variant before any detection has
        /// run; a configuration with no variants throws here.
        /// </summary>
        public PatchEngine(GameConfig c) { cfg = c; Active = c.Variants[0]; }

        // ---------- shared ----------

        public static string DataDir(GameConfig c)
        {
            // One folder per configuration Id holds backups, the manifest and the log; it is
            // created on every call, which does nothing when it already exists.
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObnoLio", c.Id);
            Directory.CreateDirectory(p);
            return p;
        }

        // Backup is keyed by variant so that backups of different variants don't mix.
        private string BackupPath(Variant v, PatchFile f) { return Path.Combine(DataDir(cfg), "backup", v.Name, f.RelPath); }

        public void Log(string msg)
        {
            // Every failure is swallowed so that logging can never abort an install or restore;
            // entries use local time.
            try { File.AppendAllText(Path.Combine(DataDir(cfg), "log.txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, System.Text.Encoding.UTF8); } catch { }
        }

        public string RunningProcess()
        {
            // Entries are matched by name without extension, since process names carry none, and
            // the configured entry itself is returned. Each Process object is disposed at once,
            // because only the array length is needed.
            foreach (string v in cfg.Processes)
            {
                var ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(v));
                foreach (var p in ps) p.Dispose();
                if (ps.Length > 0) return v;
            }
            return null;
        }

        public static string Md5(string path, Action<long> onBytes)
        {
            // Opened with ReadWrite sharing so a file can be hashed while another program has it
            // open for writing; it is read in 1 MiB blocks, and onBytes receives each block's
            // length for progress.
            using (var md5 = MD5.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
            {
                byte[] buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) { md5.TransformBlock(buf, 0, n, null, 0); if (onBytes != null) onBytes(n); }
                // A zero-length final block finishes the hash; the result is lowercase hex without
                // dashes, so comparisons with == need the expected checksums in that same form.
                md5.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        // Checking the size first keeps us from hashing a file whose size matches none of the known versions.
        private static bool SizeKnown(PatchFile f, long len)
        {
            // A size matching the original, the current Arabic or any older Arabic build
            // qualifies; any other size gives state 0 without reading the file.
            return len == f.OrigSize || len == f.ArSize || f.OldArSize.Contains(len);
        }

        // Do all files of this variant exist?
        private bool VariantPresent(Variant v)
        {
            foreach (PatchFile f in v.Files)
                if (!File.Exists(Path.Combine(GameDir, f.RelPath))) return false;
            return true;
        }

        // 0 = unknown, 1 = original, 2 = Arabic, 3 = old Arabic.
        private int[] FileStates(Variant v, Dictionary<string, string> cache, StepProgress p, string step, double from, double to, ref long done, long total)
        {
            // Each slot of the result lines up with v.Files by index, which Install and Restore
            // rely on.
            int[] st = new int[v.Files.Count];
            for (int i = 0; i < v.Files.Count; i++)
            {
                PatchFile f = v.Files[i];
                string fp = Path.Combine(GameDir, f.RelPath);
                // FileInfo.Length throws if the file is gone, so callers first make sure the
                // variant is present.
                long len = new FileInfo(fp).Length;
                if (!SizeKnown(f, len)) { st[i] = 0; continue; }

                string m;
                // The cache is keyed by full path, ignoring case, so a file shared by several
                // variants is hashed once per Detect call.
                if (!cache.TryGetValue(fp, out m))
                {
                    // A ref parameter cannot be captured by a lambda, so the running count goes
                    // through the local di and is written back afterwards. Example: total 200 MB,
                    // 50 MB done, from 0 and to 0.12: after 50 more MB the callback reports 0.12 *
                    // 100 / 200 = 0.06.
                    long di = done;
                    m = Md5(fp, n => { di += n; if (p != null) p(step, from + (to - from) * Math.Min(1.0, (double)di / Math.Max(1, total))); });
                    done = di;
                    cache[fp] = m;
                    Log("check " + f.RelPath + " = " + m);
                }
                // Tested in the order original, Arabic, older Arabic; a matching size with an
                // unknown hash stays 0.
                st[i] = m == f.OrigMd5 ? 1 : m == f.ArMd5 ? 2 : f.OldArMd5.Contains(m) ? 3 : 0;
            }
            return st;
        }

        // Which variant these files are. Returns null if they are unknown.
        // Sets Active; if no variant matches — Active is the one whose backup this PC already has,
        // so that uninstall restores the game and removes what was added.
        private int[] Detect(StepProgress p, double from, double to)
        {
            // The first pass only sums sizes, so that hashing across all variants shares one
            // progress total. Files of variants that are not fully present and files of unknown
            // size are left out, because FileStates never hashes them.
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            long total = 0, done = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Variant v in cfg.Variants)
                if (VariantPresent(v))
                    foreach (PatchFile f in v.Files)
                    {
                        string fp = Path.Combine(GameDir, f.RelPath);
                        long len = new FileInfo(fp).Length;
                        if (SizeKnown(f, len) && seen.Add(fp)) total += len;        // a shared file is hashed once
                    }

            // Second pass: variants are tried in configuration order, and the first whose every
            // file is in a known state wins, so the order of cfg.Variants decides between
            // candidates.
            Variant any = null;
            foreach (Variant v in cfg.Variants)
            {
                if (!VariantPresent(v)) continue;
                if (any == null) any = v;
                int[] st = FileStates(v, cache, p, "جارٍ فحص ملفات اللعبة…", from, to, ref done, total);
                bool ok = true;
                foreach (int s in st) if (s == 0) ok = false;
                if (ok) { Active = v; Log("variant " + v.Name); return st; }
            }

            // With no match, the fallback is the first present variant, or else the first
            // configured one; a present variant with a complete backup is then preferred.
            Active = any ?? cfg.Variants[0];
            foreach (Variant v in cfg.Variants) if (VariantPresent(v) && HasBackup(v)) { Active = v; break; }
            return null;
        }

        // ---------- state ----------

        public GameState Check(StepProgress p)
        {
            // The folder and store checks come first. Region mode is tested before add mode
            // because a region configuration may also carry added files, which RegionCheck handles
            // itself.
            if (!GameLocator.IsGameDir(cfg, GameDir)) return GameState.NotFound;
            if (GameLocator.IsStoreProtected(GameDir)) return GameState.StoreProtected;
            if (RegionMode) return RegionCheck();
            if (AddMode) return AddCheck();

            int[] st = Detect(p, 0, 1);
            if (st == null) return GameState.Mismatch;

            bool allOrig = true, allAr = true, anyOld = false;
            // Any file in old-Arabic state makes the result Update, even if other files are Arabic
            // or original. Otherwise all original gives Original, all Arabic gives Arabic and any
            // mix gives Mixed. Example: states {2, 3} return Update, and {1, 2} return Mixed.
            foreach (int s in st) { if (s != 1) allOrig = false; if (s != 2) allAr = false; if (s == 3) anyOld = true; }
            if (anyOld) return GameState.Update;
            if (allOrig) return GameState.Original;
            if (allAr) return GameState.Arabic;
            return GameState.Mixed;
        }

        private bool HasBackup(Variant v)
        {
            // A variant counts as backed up only when every one of its files has a backup; the
            // contents are not checked here.
            foreach (PatchFile f in v.Files) if (!File.Exists(BackupPath(v, f))) return false;
            return true;
        }
        /// <summary>
        /// Uses Active, so the answer depends on the last detection made by Check, Install or
        /// Restore.
        /// </summary>
        public bool HasBackup() { return GameDir != null && HasBackup(Active); }

        private void EnsureNotRunning()
        {
            // Throws instead of returning, so each operation can call it at its start and again
            // just before game files are replaced.
            if (RunningProcess() != null) throw new UserError("اللعبة مفتوحة الآن. أغلق اللعبة ثم حاول مرة أخرى.", false);
        }

        private static void CheckSpace(string path, long need)
        {
            try
            {
                // A 50 MiB margin is added to the need. For example, need = 300 MiB requires at
                // least 350 MiB free, and the message shows need >> 20, the size in MiB. Any error
                // other than this UserError, such as a path DriveInfo cannot handle, skips the
                // check instead of blocking the operation.
                var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                if (di.AvailableFreeSpace < need + (50L << 20))
                    throw new UserError("لا توجد مساحة كافية على القرص " + di.Name + "\nالمطلوب تقريباً " + (need >> 20) + " ميغابايت.", false);
            }
            catch (UserError) { throw; }
            catch { }
        }

        private static void ReplaceFile(string tmp, string target)
        {
            // The target is deleted and the staged file moved into its place; File.Delete throws
            // on a read-only file, so that attribute is cleared first.
            DateTime? lw = null, ct = null;
            if (File.Exists(target))
            {
                // Keep the original timestamps, otherwise the launcher finds a file timestamped today and forces a repair of the whole game.
                try { lw = File.GetLastWriteTimeUtc(target); ct = File.GetCreationTimeUtc(target); } catch { }
                var a = File.GetAttributes(target);
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(target, a & ~FileAttributes.ReadOnly);
                File.Delete(target);
            }
            File.Move(tmp, target);
            // Restoring the timestamps is best effort and is skipped for a time that could not be
            // read.
            try { if (ct != null) File.SetCreationTimeUtc(target, ct.Value); if (lw != null) File.SetLastWriteTimeUtc(target, lw.Value); } catch { }
        }

        private static void Copy(string src, string dst, Action<long> onBytes)
        {
            // FileMode.Create truncates any existing destination, so a leftover .tmp from an
            // earlier failed run is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            using (var i = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
            using (var o = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                byte[] buf = new byte[1 << 20];
                int n;
                while ((n = i.Read(buf, 0, buf.Length)) > 0) { o.Write(buf, 0, n); if (onBytes != null) onBytes(n); }
            }
        }

        private static void ApplyDelta(string res, string source, string dest, long size, Action<long> onBytes)
        {
            // The embedded resource is a gzip stream of delta data. It is buffered in 64 KiB
            // blocks and passed to VcdiffDecoder with the source path, destination path and
            // expected output size. Callers add w to a per-file base, so they treat it as the
            // bytes written so far for this file; onBytes must not be null.
            using (Stream rs = GameConfig.OpenResource(res))
            using (var gz = new GZipStream(rs, CompressionMode.Decompress))
            using (var buf = new BufferedStream(gz, 1 << 16))
                VcdiffDecoder.Apply(source, buf, dest, size, (w, t) => onBytes(w));
        }

        public void Install(StepProgress p)
        {
            // The running check comes before the mode dispatch, so it covers all three modes.
            EnsureNotRunning();
            if (RegionMode) { RegionInstall(p); return; }
            if (AddMode) { AddInstall(p); return; }
            if (GameLocator.IsStoreProtected(GameDir)) throw new UserError("هذه النسخة من متجر مايكروسوفت محمية ولا تسمح بتعديل ملفاتها.", false);

            // Detection takes 0 to 0.12 of the bar. The later phases take 0.12 to 0.30 for backup,
            // 0.30 to 0.80 for patching, 0.80 to 0.97 for verification and 0.98 for the swap.
            int[] st = Detect(p, 0, 0.12);
            if (st == null)
                throw new UserError("ملفات اللعبة لا تطابق هذا التعريب، ربما بسبب تحديث للعبة.\nتابع موقعنا للحصول على نسخة محدّثة من التعريب.", false);

            Variant v = Active;
            List<PatchFile> files = v.Files;

            // Space is checked against the sum of every file's Arabic size, because the staged
            // .arabic.tmp copies sit beside the game files until the swap.
            long free = 0;
            foreach (PatchFile f in files) free += f.ArSize;
            CheckSpace(GameDir, free);

            // Old-Arabic files are patched from the backup rather than from the game file, so
            // their backup must exist with the original size and hash before anything is written.
            for (int i = 0; i < files.Count; i++)
                if (st[i] == 3)
                {
                    string b = BackupPath(v, files[i]);
                    if (!File.Exists(b) || new FileInfo(b).Length != files[i].OrigSize || Md5(b, null) != files[i].OrigMd5)
                        throw new UserError("لم نجد النسخة الاحتياطية من الملفات الأصلية، لذلك لا يمكن تحديث التعريب مباشرة.\nافحص سلامة ملفات اللعبة من المنصة، ثم شغّل هذا البرنامج مرة أخرى.", true);
                }

            long total = 0, done = 0;
            // Only original files (state 1) are backed up; old-Arabic files were confirmed above
            // to already have a valid backup.
            for (int i = 0; i < files.Count; i++) if (st[i] == 1) total += files[i].OrigSize;

            for (int i = 0; i < files.Count; i++)
            {
                if (st[i] != 1) continue;
                PatchFile f = files[i];
                string b = BackupPath(v, f);

                // An existing backup that already matches is reused, and its size still counts
                // toward progress so the bar stays consistent.
                if (File.Exists(b) && new FileInfo(b).Length == f.OrigSize && Md5(b, null) == f.OrigMd5)
                { done += f.OrigSize; continue; }

                // The copy goes to a .tmp beside the backup and is hashed before renaming, so the
                // backup path is replaced only by a verified copy; a mismatch stops before any
                // game file is touched.
                CheckSpace(b, f.OrigSize);
                Copy(Path.Combine(GameDir, f.RelPath), b + ".tmp",
                    n => { done += n; p("جارٍ حفظ نسخة احتياطية من الملفات الأصلية…", 0.12 + 0.18 * done / Math.Max(1, total)); });

                if (Md5(b + ".tmp", null) != f.OrigMd5) throw new UserError("فشل حفظ النسخة الاحتياطية. لم يتم تعديل اللعبة.", false);
                if (File.Exists(b)) File.Delete(b);
                File.Move(b + ".tmp", b);
                Log("backup " + f.RelPath);
            }

            total = 0;
            // Patch progress is measured in Arabic output bytes of the files that will change.
            // Example: files of 400 and 600 bytes, with the second at w = 300, give 0.3 + 0.5 *
            // (400 + 300) / 1000 = 0.65.
            for (int i = 0; i < files.Count; i++) if (st[i] == 1 || st[i] == 3) total += files[i].ArSize;

            // tmps[i] stays null for files that are left alone; the finally block deletes every
            // staged file that was not moved into the game.
            var tmps = new string[files.Count];
            try
            {
                long lt = 0;
                for (int i = 0; i < files.Count; i++)
                {
                    if (st[i] != 1 && st[i] != 3) continue;
                    PatchFile f = files[i];
                    string fp = Path.Combine(GameDir, f.RelPath);
                    tmps[i] = fp + ".arabic.tmp";
                    // baseDone is copied because lt keeps growing, and the lambda must see this
                    // file's starting point.
                    long baseDone = lt;
                    // For updates the game already holds an old Arabic file, so the forward diff is applied
                    // to the backup of the original instead.
                    ApplyDelta(f.FwdRes, st[i] == 3 ? BackupPath(v, f) : fp, tmps[i], f.ArSize,
                        w => p("جارٍ تطبيق التعريب…", 0.3 + 0.5 * (baseDone + w) / Math.Max(1, total)));
                    lt += f.ArSize;
                }

                // Every staged file is verified before any is swapped in, so a bad delta leaves
                // all game files unchanged.
                done = 0;
                for (int i = 0; i < files.Count; i++)
                    if (tmps[i] != null)
                    {
                        string m = Md5(tmps[i], n => { done += n; p("جارٍ التحقق من سلامة الملفات…", 0.8 + 0.17 * done / Math.Max(1, total)); });
                        if (m != files[i].ArMd5) throw new UserError("فشل التحقق من ملفات التعريب. لم يتم تعديل اللعبة.", false);
                    }

                // The game could have been started during the long patching phase, so this is
                // checked again right before files are replaced.
                EnsureNotRunning();
                p("جارٍ إنهاء التركيب…", 0.98);
                for (int i = 0; i < files.Count; i++)
                    if (tmps[i] != null)
                    {
                        ReplaceFile(tmps[i], Path.Combine(GameDir, files[i].RelPath));
                        // Cleared after the move so the finally block does not delete a file that
                        // is now part of the game.
                        tmps[i] = null;
                        Log("installed " + files[i].RelPath);
                    }
            }
            finally
            {
                foreach (string t in tmps) if (t != null) { try { File.Delete(t); } catch { } }
            }
            p("تم", 1);
        }

        public void Restore(StepProgress p)
        {
            EnsureNotRunning();
            if (RegionMode) { RegionRestore(p); return; }
            if (AddMode) { AddRestore(p); return; }
            // A null result means some file is in no known state, so no file is replaced from the
            // backups.
            int[] st = Detect(p, 0, 0.2);
            if (st == null)
                throw new UserError("ملفات اللعبة تغيّرت، ربما بسبب تحديث، لذلك لن نرجّع الملفات القديمة حتى لا تتعطل اللعبة.\nلإرجاع اللعبة الأصلية استخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);

            Variant v = Active;
            List<PatchFile> files = v.Files;
            long total = 0, done = 0;
            // Every file that is not already original gets restored. When all are original there
            // is nothing to do, which also keeps total non-zero for the divisions below.
            for (int i = 0; i < files.Count; i++) if (st[i] != 1) total += files[i].OrigSize;
            if (total == 0) { p("تم", 1); return; }

            var tmps = new string[files.Count];
            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    if (st[i] == 1) continue;
                    PatchFile f = files[i];
                    string fp = Path.Combine(GameDir, f.RelPath);
                    string b = BackupPath(v, f);
                    tmps[i] = fp + ".orig.tmp";

                    long baseDone = done;
                    // A backup of the right size is preferred; its content is not hashed here
                    // because the staged copy is hashed afterwards. Without one, an Arabic file
                    // (state 2) can be reversed with the reverse delta if the configuration
                    // supplies it. An old-Arabic file with no backup cannot be restored.
                    if (File.Exists(b) && new FileInfo(b).Length == f.OrigSize)
                        Copy(b, tmps[i], n => { done += n; p("جارٍ إرجاع الملفات الأصلية…", 0.2 + 0.55 * done / total); });
                    else if (st[i] == 2 && f.RevRes != null)
                    {
                        ApplyDelta(f.RevRes, fp, tmps[i], f.OrigSize, w => p("جارٍ إرجاع الملفات الأصلية…", 0.2 + 0.55 * (baseDone + w) / total));
                        // The delta callback only reports progress, so done is advanced here by
                        // the whole original size.
                        done = baseDone + f.OrigSize;
                    }
                    else throw new UserError("لا توجد نسخة احتياطية لهذه الملفات.\nلإرجاع اللعبة الأصلية استخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
                }

                // All staged files are checked against the original hash before any swap, so a
                // wrong backup or delta stops with the game unchanged.
                done = 0;
                for (int i = 0; i < files.Count; i++)
                    if (tmps[i] != null)
                    {
                        string m = Md5(tmps[i], n => { done += n; p("جارٍ التحقق من سلامة الملفات…", 0.75 + 0.22 * done / total); });
                        if (m != files[i].OrigMd5) throw new UserError("فشل التحقق من الملفات الأصلية. لم يتم تعديل اللعبة.\nاستخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
                    }

                // Checked once more because the game must not be running while its files are
                // replaced.
                EnsureNotRunning();
                for (int i = 0; i < files.Count; i++)
                    if (tmps[i] != null)
                    {
                        ReplaceFile(tmps[i], Path.Combine(GameDir, files[i].RelPath));
                        tmps[i] = null;
                        Log("restored " + files[i].RelPath);
                    }
            }
            finally
            {
                foreach (string t in tmps) if (t != null) { try { File.Delete(t); } catch { } }
            }
            p("تم", 1);
        }

        // ---------- add-only mode ----------

        public bool AddMode { get { return cfg.Variants[0].Adds.Count > 0; } }

        /// <summary>
        /// Configuration paths use backslashes; they are converted to the platform separator before
        /// being joined to GameDir.
        /// </summary>
        private string Full(string rel) { return Path.Combine(GameDir, rel.Replace('\\', Path.DirectorySeparatorChar)); }

        private string ManifestPath { get { return Path.Combine(DataDir(cfg), "installed.txt"); } }

        private bool OurFileOk(AddFile a)
        {
            string p = Full(a.RelPath);
            // Size is compared before hashing, so a file of the wrong size is rejected without
            // being read.
            return File.Exists(p) && new FileInfo(p).Length == a.Size && Md5(p, null) == a.Md5;
        }

        /// <summary>
        /// Shared files count only by whether they exist; the state rests on the non-shared files.
        /// Example: three non-shared files all present with two matching returns Update. None
        /// present returns Original, even if a shared file is missing.
        /// </summary>
        private GameState AddCheck()
        {
            Variant v = cfg.Variants[0];
            Active = v;
            int okC = 0, n = 0, present = 0;
            bool missingShared = false;
            foreach (AddFile a in v.Adds)
            {
                if (a.Shared) { if (!File.Exists(Full(a.RelPath))) missingShared = true; continue; }
                n++;
                if (File.Exists(Full(a.RelPath))) { present++; if (OurFileOk(a)) okC++; }
            }
            Log("add-check ok=" + okC + "/" + n + " present=" + present + " loaderMissing=" + missingShared);
            if (present == 0) return GameState.Original;
            return (okC == n && !missingShared) ? GameState.Arabic : GameState.Update;
        }

        private List<string> ReadManifest()
        {
            var paths = new List<string>();
            // Any read error yields an empty list; lines are trimmed and blank ones dropped.
            try { if (File.Exists(ManifestPath)) foreach (string l in File.ReadAllLines(ManifestPath, System.Text.Encoding.UTF8)) if (l.Trim().Length > 0) paths.Add(l.Trim()); } catch { }
            return paths;
        }

        private void AddInstall(StepProgress p)
        {
            Variant v = cfg.Variants[0];
            Active = v;
            // The manifest is read first, so entries from an earlier install are kept and written
            // back with the new ones.
            List<string> mine = ReadManifest();

            long need = 0, done = 0;
            // need sums every add's size, including files that will be skipped; it also drives the
            // progress bar, which runs from 0.05 to 0.90.
            foreach (AddFile a in v.Adds) need += a.Size;
            CheckSpace(GameDir, need);

            foreach (AddFile a in v.Adds)
            {
                string dst = Full(a.RelPath);
                // An existing shared file is kept and not put in the manifest, so AddRestore will
                // leave it in place.
                if (a.Shared && File.Exists(dst))
                { done += a.Size; Log("keep existing " + a.RelPath); continue; }
                // A non-shared file that already matches is recorded as written by this tool and
                // is not rewritten.
                if (!a.Shared && OurFileOk(a))
                { done += a.Size; if (!mine.Contains(a.RelPath)) mine.Add(a.RelPath); continue; }

                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                string tmp = dst + ".arabic.tmp";
                try
                {
                    // Resources ending in .gz are decompressed while copying, and others are
                    // copied as stored. The staged file is hashed before it replaces the target,
                    // and the finally block removes it if anything failed.
                    using (Stream src = GameConfig.OpenResource(a.Res))
                    using (Stream s = a.Res.EndsWith(".gz") ? new GZipStream(src, CompressionMode.Decompress) : src)
                    using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[1 << 20];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            o.Write(buf, 0, n);
                            done += n;
                            p("جارٍ نسخ ملفات التعريب…", 0.05 + 0.85 * done / Math.Max(1, need));
                        }
                    }
                    if (Md5(tmp, null) != a.Md5) throw new UserError("فشل التحقق من ملفات التعريب. لم يتم تعديل اللعبة.", false);
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(tmp, dst);
                }
                finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }

                // Shared files written here are recorded too, which is what lets AddRestore remove
                // them later.
                if (!mine.Contains(a.RelPath)) mine.Add(a.RelPath);
                Log("added " + a.RelPath);
            }

            // The marker is added only when ModsXmlAdd reports that it created the file; a marker
            // from an earlier install is kept because the manifest is carried forward.
            if (!string.IsNullOrEmpty(v.ModsXml) && ModsXmlAdd(v) && !mine.Contains("@modsxml-created"))
                mine.Add("@modsxml-created");

            // Written only after every file succeeded, since any failure above throws out of the
            // method first.
            File.WriteAllLines(ManifestPath, mine.ToArray(), System.Text.Encoding.UTF8);
            p("تم", 1);
        }

        private void AddRestore(StepProgress p)
        {
            Variant v = cfg.Variants[0];
            Active = v;
            List<string> mine = ReadManifest();

            foreach (AddFile a in v.Adds)
            {
                // Non-shared files are deleted whenever they are present, whether or not the
                // manifest lists them.
                string dst = Full(a.RelPath);
                if (!File.Exists(dst)) continue;
                // Shared files are removed only when the patcher brought them.
                if (a.Shared && !mine.Contains(a.RelPath)) continue;
                // A delete failure aborts with a UserError, and the files later in the list and
                // the mod list entries are left as they are.
                try { File.Delete(dst); Log("removed " + a.RelPath); }
                catch (Exception e) { throw new UserError("تعذّر حذف الملف:\n" + a.RelPath + "\n" + e.Message, false); }
            }

            // The created marker decides between deleting the whole mod list file and removing
            // only this mod's entries.
            if (!string.IsNullOrEmpty(v.ModsXml)) ModsXmlRemove(v, mine.Contains("@modsxml-created"));

            // Take away folders that are now empty. Walk back from each file to the game folder.
            foreach (AddFile a in v.Adds)
                try
                {
                    // Example: for Mods\Ar\Text\a.txt the loop removes Text, then Ar if it is now
                    // empty, and stops at the first folder that still has entries. The length test
                    // stops it before GameDir itself, and an error only ends the cleanup for that
                    // file.
                    for (string dir = Path.GetDirectoryName(Full(a.RelPath));
                         dir != null && dir.Length > GameDir.Length && Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0;
                         dir = Path.GetDirectoryName(dir))
                        Directory.Delete(dir);
                }
                catch { }

            // With the manifest gone, a later AddInstall starts with no record of which shared
            // files this tool brought.
            try { File.Delete(ManifestPath); } catch { }
            p("تم", 1);
        }

        // ---------- regions mode ----------

        public bool RegionMode { get { return cfg.Variants[0].Regions.Count > 0; } }

        private string RegionBackup(RegionPatch r)
        {
            return Path.Combine(DataDir(cfg), "backup", "regions", r.RelPath.Replace('\\', '_') + "@" + r.Offset + ".bin");
        }

        private static string Md5Bytes(byte[] b)
        {
            // Produces the same lowercase hex format as Md5, so region hashes compare against the
            // configured strings the same way.
            using (var m = MD5.Create()) return BitConverter.ToString(m.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        private byte[] ReadRegion(RegionPatch r)
        {
            using (var fs = new FileStream(Full(r.RelPath), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var b = new byte[r.Length];
                int n = 0;
                fs.Seek(r.Offset, SeekOrigin.Begin);
                // Read may return fewer bytes than requested, so it loops; a file that ends before
                // Offset + Length gives null instead of a short array.
                while (n < b.Length) { int k = fs.Read(b, n, b.Length - n); if (k <= 0) break; n += k; }
                return n == b.Length ? b : null;
            }
        }

        private int RegionState(RegionPatch r)
        {
            string fp = Full(r.RelPath);
            // The whole file must be exactly FileSize long, so an update that changes the file's
            // length makes the region unknown even if the bytes at the offset look right.
            if (!File.Exists(fp) || new FileInfo(fp).Length != r.FileSize) { Log("region " + r.RelPath + " size mismatch"); return 0; }
            byte[] b = ReadRegion(r);
            if (b == null) return 0;
            string m = Md5Bytes(b);
            // Uses the same codes as FileStates: 1 original, 2 Arabic, 3 older Arabic, 0 anything
            // else.
            int s = m == r.OrigMd5 ? 1 : m == r.ArMd5 ? 2 : r.OldArMd5.Contains(m) ? 3 : 0;
            Log("region " + r.RelPath + "@" + r.Offset + " = " + s + " (" + m + ")");
            return s;
        }

        private byte[] RegionBytes(RegionPatch r)
        {
            using (Stream rs = GameConfig.OpenResource(r.Res))
            using (Stream s = r.Res.EndsWith(".gz") ? new GZipStream(rs, CompressionMode.Decompress) : rs)
            using (var ms = new MemoryStream())
            {
                // The whole replacement is held in memory. It must have exactly the region's
                // length and the Arabic hash; otherwise a UserError stops the install before
                // anything is written.
                s.CopyTo(ms);
                byte[] b = ms.ToArray();
                if (b.Length != r.Length || Md5Bytes(b) != r.ArMd5) throw new UserError("البرنامج تالف، نزّله من جديد. لم يتم تعديل اللعبة.", false);
                return b;
            }
        }

        // The original bytes we saved, or null if there is no valid backup.
        private byte[] BackupBytes(RegionPatch r)
        {
            try
            {
                string b = RegionBackup(r);
                // Any read error, wrong length or wrong hash yields null, so callers treat a
                // damaged backup the same as a missing one.
                if (File.Exists(b)) { byte[] x = File.ReadAllBytes(b); if (x.Length == r.Length && Md5Bytes(x) == r.OrigMd5) return x; }
            }
            catch { }
            return null;
        }

        private void WriteRegion(RegionPatch r, byte[] b, string want)
        {
            string fp = Full(r.RelPath);
            DateTime lw = File.GetLastWriteTimeUtc(fp);                     // keep the time the launcher checked
            var atr = File.GetAttributes(fp);
            if ((atr & FileAttributes.ReadOnly) != 0) File.SetAttributes(fp, atr & ~FileAttributes.ReadOnly);
            // The length is checked again on the open handle, because the file could have changed
            // since RegionState. FileShare.Read keeps other writers out while the bytes are
            // written.
            using (var fs = new FileStream(fp, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                if (fs.Length != r.FileSize) throw new UserError("حجم ملف اللعبة تغيّر، لذلك لم نعدّله:\n" + r.RelPath, false);
                fs.Seek(r.Offset, SeekOrigin.Begin);
                fs.Write(b, 0, b.Length);
                // Flush(true) pushes the bytes to disk before the file is reopened for the
                // read-back check.
                fs.Flush(true);
            }
            try { File.SetLastWriteTimeUtc(fp, lw); } catch { }
            // The region is read back and hashed against want, which is ArMd5 when installing and
            // OrigMd5 when restoring.
            byte[] back = ReadRegion(r);
            if (back == null || Md5Bytes(back) != want)
                throw new UserError("فشل التحقق من الملف بعد الكتابة:\n" + r.RelPath + "\nاستخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
        }

        private bool AnyAddPresent(Variant v)
        {
            foreach (AddFile a in v.Adds) if (!a.Shared && File.Exists(Full(a.RelPath))) return true;
            return false;
        }

        private GameState RegionCheck()
        {
            Variant v = cfg.Variants[0];
            Active = v;
            // odd marks any region in an unknown state; any marks Arabic or older Arabic bytes,
            // for OursPresent.
            bool allOrig = true, allAr = true, anyOld = false, odd = false, any = false;
            foreach (RegionPatch r in v.Regions)
            {
                int s = RegionState(r);
                if (s == 0) odd = true;
                if (s != 1) allOrig = false;
                if (s != 2) allAr = false;
                if (s == 2 || s == 3) any = true;
                if (s == 3) anyOld = true;
            }
            OursPresent = any || AnyAddPresent(v);
            if (odd) return GameState.Mismatch;                         // not this regions-only patch
            // Without added files the regions alone decide: Original when all are original,
            // otherwise Arabic, which the tests below narrow down. Example: regions all Arabic
            // with AddCheck returning Update gives Update. Regions mixing original and Arabic,
            // with adds Arabic, give Mixed.
            GameState add = v.Adds.Count > 0 ? AddCheck() : (allOrig ? GameState.Original : GameState.Arabic);
            if (allOrig && add == GameState.Original) return GameState.Original;
            if (allAr && add == GameState.Arabic) return GameState.Arabic;
            if (anyOld || add == GameState.Update) return GameState.Update;
            return GameState.Mixed;
        }

        private void RegionInstall(StepProgress p)
        {
            Variant v = cfg.Variants[0];
            Active = v;
            if (GameLocator.IsStoreProtected(GameDir)) throw new UserError("هذه النسخة من متجر مايكروسوفت محمية ولا تسمح بتعديل ملفاتها.", false);

            p("جارٍ فحص ملفات اللعبة…", 0.02);
            // Every region is checked and its replacement bytes loaded before anything is written,
            // so an unknown region or bad data stops with the game untouched.
            int N = v.Regions.Count;
            int[] st = new int[N];
            byte[][] body = new byte[N][];
            for (int i = 0; i < N; i++)
            {
                st[i] = RegionState(v.Regions[i]);
                if (st[i] == 0) throw new UserError("ملفات اللعبة لا تطابق هذا التعريب، ربما بسبب تحديث للعبة. لم يتم تعديل اللعبة.\nتابع موقعنا للحصول على نسخة محدّثة من التعريب.", false);
                body[i] = RegionBytes(v.Regions[i]);
            }

            // keep the bytes we are about to replace
            for (int i = 0; i < N; i++)
                if (st[i] == 1 && BackupBytes(v.Regions[i]) == null)
                {
                    // The original bytes are written to .tmp, read back and checked against the
                    // original hash before renaming, so a bad write never replaces an existing
                    // backup. Only original regions without a valid backup get here.
                    RegionPatch r = v.Regions[i];
                    byte[] orig = ReadRegion(r);
                    string b = RegionBackup(r);
                    Directory.CreateDirectory(Path.GetDirectoryName(b));
                    File.WriteAllBytes(b + ".tmp", orig);
                    byte[] back = File.ReadAllBytes(b + ".tmp");
                    if (back.Length != r.Length || Md5Bytes(back) != r.OrigMd5) { try { File.Delete(b + ".tmp"); } catch { } throw new UserError("فشل حفظ النسخة الاحتياطية. لم يتم تعديل اللعبة.", false); }
                    if (File.Exists(b)) File.Delete(b);
                    File.Move(b + ".tmp", b);
                    Log("backup region " + r.RelPath + "@" + r.Offset);
                }
            p("جارٍ حفظ نسخة احتياطية من الملفات الأصلية…", 0.08);

            // AddInstall reports 0 to 1 for its own work. That range is mapped into 0.10 to 0.85,
            // and its final report of 1 is dropped so the bar does not read complete before the
            // regions are written.
            if (v.Adds.Count > 0) AddInstall(new StepProgress((s, f) => { if (f < 1) p(s, 0.10 + 0.75 * f); }));

            // Checked just before the first in-place write, which comes only after the backups and
            // added files are in place.
            EnsureNotRunning();
            for (int i = 0; i < N; i++)
            {
                // Progress is reported before the skip, so the bar still moves over regions that
                // are already Arabic.
                p("جارٍ تطبيق التعريب على ملفات اللعبة…", 0.86 + 0.12 * i / N);
                if (st[i] == 2) continue;                               // already Arabic
                WriteRegion(v.Regions[i], body[i], v.Regions[i].ArMd5);
                Log("patched region " + v.Regions[i].RelPath + "@" + v.Regions[i].Offset);
            }
            p("تم", 1);
        }

        private void RegionRestore(StepProgress p)
        {
            Variant v = cfg.Variants[0];
            Active = v;
            p("جارٍ فحص ملفات اللعبة…", 0.05);

            // any records regions that are Arabic but have no backup. Restoring continues so
            // everything else is still undone, and the error is raised only at the end.
            bool any = false;
            for (int n = v.Regions.Count, i = 0; i < n; i++)
            {
                RegionPatch r = v.Regions[i];
                int s = RegionState(r);
                if (s != 2 && s != 3) continue;                         // not ours: leave the game's own bytes

                byte[] b = BackupBytes(r);                               // ours, and we hold its original
                if (b == null) { any = true; Log("no backup for " + r.RelPath + "@" + r.Offset); continue; }
                // Checked before each write, because the game could start between regions.
                EnsureNotRunning();
                p("جارٍ إرجاع الملفات الأصلية…", 0.10 + 0.5 * i / n);
                WriteRegion(r, b, r.OrigMd5);
                Log("restored region " + r.RelPath + "@" + r.Offset);
            }

            p("جارٍ إزالة ملفات التعريب…", 0.7);
            // Added files are removed even when some regions could not be restored; the add
            // progress is mapped into 0.70 to 0.98 with its final report dropped.
            if (v.Adds.Count > 0) AddRestore(new StepProgress((s, f) => { if (f < 1) p(s, 0.70 + 0.28 * f); }));
            if (any) throw new UserError("أزلنا ملفات التعريب، لكن لم نجد النسخة الاحتياطية لبعض ملفات اللعبة.\nلإرجاعها كاملة استخدم خيار فحص سلامة الملفات من المنصة التي ثبّتّ منها اللعبة.", true);
            p("تم", 1);
        }

        // ---------- mods.xml ----------

        private bool ModsXmlAdd(Variant v)
        {
            string f = Full(v.ModsXml);
            string entry =
                "    <Mod folder=\"" + v.ModFolder + "\">\r\n" +
                "      <Name>" + v.ModName + "</Name>\r\n" +
                "      <Enabled>true</Enabled>\r\n" +
                "      <Overwrite>false</Overwrite>\r\n" +
                "      <DisabledGroups />\r\n" +
                "    </Mod>\r\n";

            // A missing file is created as UTF-8 with a byte order mark, with this mod as the only
            // entry in both the mod list and the load order. Returning true tells AddInstall to
            // record that this tool created the file.
            if (!File.Exists(f))
            {
                File.WriteAllText(f,
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<ModsManager>\r\n  <Mods>\r\n" + entry +
                    "  </Mods>\r\n  <LoadOrder>\r\n    <Mod>" + v.ModFolder + "</Mod>\r\n  </LoadOrder>\r\n</ModsManager>\r\n",
                    new System.Text.UTF8Encoding(true));
                return true;
            }

            string s = File.ReadAllText(f, System.Text.Encoding.UTF8);
            // The entry is added only when no folder attribute with this name exists, matched
            // ignoring case, so repeated installs do not duplicate it.
            if (s.IndexOf("folder=\"" + v.ModFolder + "\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                int k = s.IndexOf("</Mods>", StringComparison.OrdinalIgnoreCase);
                // k points at the closing tag, after its indentation. TrimStart removes the first
                // line's four spaces and two are put back, so with the existing two spaces before
                // </Mods> the entry starts at four. The trailing two spaces re-indent the closing
                // tag. A file without </Mods> gets no entry.
                if (k >= 0) s = s.Substring(0, k) + entry.TrimStart(' ').Insert(0, "  ") + "  " + s.Substring(k);
            }
            // The load order is checked on its own, so an entry already present in one list still
            // lets the other list be filled in.
            if (s.IndexOf("<Mod>" + v.ModFolder + "</Mod>", StringComparison.OrdinalIgnoreCase) < 0)
            {
                int k = s.IndexOf("</LoadOrder>", StringComparison.OrdinalIgnoreCase);
                // Uses the same indentation scheme: the existing indentation before </LoadOrder>
                // plus two spaces puts the new line in step, and the closing tag is re-indented.
                if (k >= 0) s = s.Substring(0, k) + "  <Mod>" + v.ModFolder + "</Mod>\r\n  " + s.Substring(k);
            }
            File.WriteAllText(f, s, new System.Text.UTF8Encoding(true));
            // false means the file already existed, so AddRestore will only edit it and never
            // delete it.
            return false;
        }

        // If we created mods.xml, remove it; otherwise take our entries out of it.
        private void ModsXmlRemove(Variant v, bool created)
        {
            string f = Full(v.ModsXml);
            if (!File.Exists(f)) return;
            // A file this tool created is deleted whole, including anything added to it since.
            if (created) { try { File.Delete(f); } catch { } return; }

            string s = File.ReadAllText(f, System.Text.Encoding.UTF8);
            // Singleline lets .*? span the entry's lines, and the lazy match stops at its first
            // </Mod>. Leading spaces or tabs and one line break are removed with the entry.
            // Regex.Escape makes the characters of the folder name match literally.
            s = System.Text.RegularExpressions.Regex.Replace(s,
                "[ \\t]*<Mod folder=\"" + System.Text.RegularExpressions.Regex.Escape(v.ModFolder) + "\">.*?</Mod>\\r?\\n?",
                "", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Then every load order line for the same folder is removed, together with its
            // indentation and line break.
            s = System.Text.RegularExpressions.Regex.Replace(s,
                "[ \\t]*<Mod>" + System.Text.RegularExpressions.Regex.Escape(v.ModFolder) + "</Mod>\\r?\\n?",
                "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Written back with a byte order mark, the same as ModsXmlAdd does.
            File.WriteAllText(f, s, new System.Text.UTF8Encoding(true));
        }
    }
}
