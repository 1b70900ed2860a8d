/*
 * Works out which launcher installed a game folder and shows that launcher's file-verification
 * steps in a HelpForm. Detect tries path text and launcher install roots from GameLocator in a
 * fixed priority order, and the first hit selects an entry in the static Info table. When nothing
 * matches, HelpForm receives null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ArabicPatcher
{
    // تحديد منصة اللعبة لعرض إرشادات التحقق من ملفات اللعبة في منصتها بالذات
    public class LauncherInfo
    {
        public string Name;
        public string[][] Steps; // كل خطوة: سطر المقدمة ثم الأزرار المتتالية بداخله
    }

    public static class LauncherHelp
    {
        /// <summary>
        /// Keys must match the platform strings set in Detect, because the lookup there uses the
        /// indexer and throws on a missing key. In each step row, the first string is the intro
        /// text and the rest are button labels in click order.
        /// </summary>
        private static readonly Dictionary<string, LauncherInfo> Info = new Dictionary<string, LauncherInfo>()
        {
            { "steam", new LauncherInfo { Name = "Steam", Steps = new[] {
                new[] { "افتح مكتبة الألعاب، واضغط بالزر الأيمن على اسم اللعبة، ثم اختر:", "Properties" },
                new[] { "من القائمة الجانبية اختر:", "Installed Files" },
                new[] { "اضغط:", "Verify integrity of game files" } } } },
            { "epic", new LauncherInfo { Name = "Epic Games Launcher", Steps = new[] {
                new[] { "افتح المكتبة، واضغط النقاط الثلاث بجانب اسم اللعبة، ثم اختر:", "Manage" },
                new[] { "بجانب خيار التحقق من الملفات اضغط:", "Verify" } } } },
            { "ubisoft", new LauncherInfo { Name = "Ubisoft Connect", Steps = new[] {
                new[] { "افتح قائمة الألعاب واختر اللعبة، ثم اختر من القائمة الجانبية:", "Properties" },
                new[] { "في قسم الملفات المحلية اضغط:", "Verify files" } } } },
            { "rockstar", new LauncherInfo { Name = "Rockstar Games Launcher", Steps = new[] {
                new[] { "اضغط على الإعدادات:", "Settings" },
                new[] { "في القائمة الجانبية انزل إلى قسم:", "My installed games" },
                new[] { "اختر اللعبة من هذا القسم، ثم اضغط:", "Verify Integrity" } } } },
            { "gog", new LauncherInfo { Name = "GOG Galaxy", Steps = new[] {
                new[] { "افتح صفحة اللعبة، واضغط أيقونة الإعدادات بجانب زر التشغيل، ثم اختر:", "Manage installation" },
                new[] { "ثم اضغط:", "Verify / Repair" } } } },
            { "ea", new LauncherInfo { Name = "EA app", Steps = new[] {
                new[] { "افتح المكتبة، واضغط النقاط الثلاث على صورة اللعبة، ثم اختر:", "Repair" } } } },
            { "xbox", new LauncherInfo { Name = "Xbox", Steps = new[] {
                new[] { "افتح المكتبة، واضغط النقاط الثلاث بجانب اسم اللعبة، ثم اختر:", "Manage" },
                new[] { "افتح تبويب الملفات:", "Files" },
                new[] { "اضغط:", "Verify and repair" } } } },
        };

        /// <summary>
        /// Plain prefix test against each root after trimming trailing slashes.
        /// </summary>
        private static bool Under(string dir, IEnumerable<string> roots)
        {
            foreach (var r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                string root = r.Trim().TrimEnd('\\', '/');
                // Roots of three characters or fewer are ignored. For example, "C:\" trims to "C:"
                // and is skipped, so a launcher entry at a drive root cannot claim every folder on
                // that drive.
                if (root.Length > 3 && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool Has(string dir, string part)
        {
            return dir.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static LauncherInfo Detect(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            string platform = null;
            try
            {
                // Order decides ties. A path containing \steamapps\ is Steam before any other
                // test, and the store-folder check comes next. The else-if chain means the
                // registry lookups for later launchers run only when earlier tests fail. The bare
                // \Epic Games\ name is tried last, after the Epic manifest roots.
                if (Has(dir, @"\steamapps\")) platform = "steam";
                else if (GameLocator.IsXbox(dir)) platform = "xbox";
                else if (Under(dir, GameLocator.EpicRoots())) platform = "epic";
                else if (Has(dir, @"Ubisoft Game Launcher") || Under(dir, GameLocator.LauncherRoots("ubisoft"))) platform = "ubisoft";
                else if (Has(dir, @"\Rockstar Games\") || Under(dir, GameLocator.LauncherRoots("rockstar"))) platform = "rockstar";
                else if (Has(dir, @"\GOG") || Under(dir, GameLocator.LauncherRoots("gog"))) platform = "gog";
                else if (Has(dir, @"\EA Games\") || Has(dir, @"\Origin Games\") || Under(dir, GameLocator.LauncherRoots("ea"))) platform = "ea";
                else if (Has(dir, @"\Epic Games\")) platform = "epic";
            }
            catch { }
            // An exception in any test leaves platform null, so the dialog then gets no launcher.
            return platform == null ? null : Info[platform];
        }

        /// <summary>
        /// Shows the dialog modally over owner and disposes it when closed. A null or empty gameDir
        /// passes null to HelpForm.
        /// </summary>
        public static void Show(IWin32Window owner, string gameDir)
        {
            using (var f = new HelpForm(Detect(gameDir)))
                f.ShowDialog(owner);
        }
    }
}
