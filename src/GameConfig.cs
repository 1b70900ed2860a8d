/*
 * Loads the embedded "game.ini" resource as UTF-8 and turns its key=value lines into a single
 * GameConfig. Game-level keys either set a field or append to a list. A "Variant" line starts a
 * new Variant, and the File, Marker, Add, Region and ModsXml lines that follow attach to the most
 * recent one. If none of those lines comes after a Variant line, an unnamed "default" Variant is
 * created for them. "OldAr" lines only extend files already read into the current variant, so each
 * must come after the File line it names. OpenResource returns the other embedded resources by
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace ArabicPatcher
{
    public class GameConfig
    {
        public string Id;
        public string Name;
        public string Version = "1.0";
        public string Platforms = string.Empty;
        public List<string> SteamFolders = new List<string>();
        public List<string> RegistryPaths = new List<string>();
        public List<string> KnownPaths = new List<string>();
        public List<string> Processes = new List<string>();
        public string DoneNote = string.Empty;
        public List<Variant> Variants = new List<Variant>();

        public static GameConfig Load()
        {
            // The resource name must be exactly "game.ini". If it is absent,
            // GetManifestResourceStream returns null and loading fails with a message.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("game.ini"))
            {
                if (s == null) throw new InvalidOperationException("ملف إعدادات اللعبة مفقود");
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return Parse(r.ReadToEnd());
            }
        }

        /// <summary>
        /// Keys are compared case-sensitively and unknown keys are ignored. Lines that are blank,
        /// start with '#' or contain no '=' are skipped. Only the first '=' splits a line, so
        /// values may contain '='. Missing pipe fields throw IndexOutOfRangeException, and
        /// non-numeric sizes throw FormatException.
        /// </summary>
        public static GameConfig Parse(string text)
        {
            var cfg = new GameConfig();
            Variant current = null;
            // Only '\n' is split on. The Trim below also strips a trailing '\r', so CRLF files
            // parse the same way.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "Id": cfg.Id = val; break;
                    case "Name": cfg.Name = val; break;
                    case "Version": cfg.Version = val; break;
                    case "Platforms": cfg.Platforms = val; break;
                    case "SteamFolder": cfg.SteamFolders.Add(val); break;
                    case "Registry": cfg.RegistryPaths.Add(val); break;
                    case "KnownPath": cfg.KnownPaths.Add(val); break;
                    case "Process": cfg.Processes.Add(val); break;
                    // A literal backslash followed by n in the ini becomes a real line break, so a
                    // multi-line note fits on one line of the file.
                    case "DoneNote": cfg.DoneNote = val.Replace("\\n", "\n"); break;
                    case "Variant": current = new Variant { Name = val }; cfg.Variants.Add(current); break;
                    case "File":
                    {
                        if (current == null) { current = new Variant(); cfg.Variants.Add(current); }
                        var a = val.Split('|');
                        // Field order is RelPath|OrigMd5|OrigSize|ArMd5|ArSize|FwdRes|RevRes, and
                        // the seventh field is optional.
                        current.Files.Add(new PatchFile
                        {
                            RelPath = a[0], OrigMd5 = a[1], OrigSize = long.Parse(a[2]),
                            ArMd5 = a[3], ArSize = long.Parse(a[4]),
                            FwdRes = a[5], RevRes = a.Length > 6 && a[6].Length > 0 ? a[6] : null
                        });
                        break;
                    }
                    case "Marker":
                        if (current == null) { current = new Variant(); cfg.Variants.Add(current); }
                        current.Markers.Add(val);
                        break;
                    case "Add":
                    {
                        if (current == null) { current = new Variant(); cfg.Variants.Add(current); }
                        var a = val.Split('|');
                        // Field order is RelPath|Md5|Size|Res|Shared.
                        current.Adds.Add(new AddFile
                        {
                            RelPath = a[0], Md5 = a[1], Size = long.Parse(a[2]), Res = a[3],
                            Shared = a.Length > 4 && a[4] == "1"
                        });
                        break;
                    }
                    case "Region":
                    {
                        if (current == null) { current = new Variant(); cfg.Variants.Add(current); }
                        var a = val.Split('|');
                        // Path|FileSize|Offset|Length|OrigMd5|ArMd5|Res
                        var rp = new RegionPatch
                        {
                            RelPath = a[0], FileSize = long.Parse(a[1]), Offset = long.Parse(a[2]),
                            Length = int.Parse(a[3]), OrigMd5 = a[4], ArMd5 = a[5], Res = a[6]
                        };
                        // The optional eighth field is a comma list of earlier accepted hashes
                        // with blanks dropped. For example, "a, ,b" adds "a" and "b".
                        if (a.Length > 7)
                            foreach (var o in a[7].Split(',')) if (o.Trim().Length > 0) rp.OldArMd5.Add(o.Trim());
                        current.Regions.Add(rp);
                        break;
                    }
                    case "ModsXml":
                        if (current == null) { current = new Variant(); cfg.Variants.Add(current); }
                        var mx = val.Split('|');
                        current.ModsXml = mx[0]; current.ModFolder = mx[1];
                        // Without a third field the mod name falls back to the folder. For
                        // example, "mods.xml|Pack" gives ModFolder and ModName both "Pack".
                        current.ModName = mx.Length > 2 ? mx[2] : mx[1];
                        break;
                    case "OldAr":
                        // The format is Path|Md5|Size. The line is ignored when no variant exists
                        // yet. Otherwise every file in the current variant whose RelPath matches,
                        // ignoring case, gets the hash and size appended at the same index.
                        if (current != null)
                        {
                            var o = val.Split('|');
                            foreach (var f in current.Files)
                                if (string.Equals(f.RelPath, o[0], StringComparison.OrdinalIgnoreCase))
                                { f.OldArMd5.Add(o[1]); f.OldArSize.Add(long.Parse(o[2])); }
                        }
                        break;
                }
            }
            // Callers can therefore rely on at least one Variant existing.
            if (cfg.Variants.Count == 0) throw new InvalidOperationException("لا توجد ملفات تعريب في الإعدادات");
            return cfg;
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public static Stream OpenResource(string name)
        {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) throw new InvalidOperationException("ملف التعريب مفقود داخل البرنامج: " + name);
            return s;
        }
    }
}
