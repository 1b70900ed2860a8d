/*
 * Plain data records that the config parser fills in. A Variant groups everything one build of the
 * game needs: whole-file replacements, files to add, in-place byte-region patches, marker files
 * that identify the folder, and optional mod registration fields.
 */
using System.Collections.Generic;

namespace ArabicPatcher
{
    public class PatchFile
    {
        public string RelPath;
        public string OrigMd5;
        public long OrigSize;
        public string ArMd5;
        public long ArSize;
        /// <summary>
        /// Filled by later "OldAr" lines, always in pairs, so entry i of OldArMd5 and entry i of
        /// OldArSize describe the same earlier translated file.
        /// </summary>
        public List<string> OldArMd5 = new List<string>();
        public List<long> OldArSize = new List<long>();
        public string FwdRes;
        /// <summary>
        /// Null when the File line has no seventh field or leaves it empty.
        /// </summary>
        public string RevRes;
    }

    public class AddFile
    {
        public string RelPath;
        public string Md5;
        public string Res;
        public long Size;
        /// <summary>
        /// True only when the Add line's fifth field is exactly "1".
        /// </summary>
        public bool Shared;
    }

    // تغيير جزئي داخل ملف: مكان محدد فقط (مثل ترقيم الرسائل النصية)
    public class RegionPatch
    {
        public string RelPath;
        public string OrigMd5;     // البصمة قبل التغيير (الأصلية غالباً)
        public List<string> OldArMd5 = new List<string>(); // بصمات سابقة مقبولة للاسترجاع
        public string ArMd5;       // البصمة بعد التغيير
        public string Res;         // ملف المنطقة الجديدة داخل التعريب
        public long FileSize;      // حجم الملف الكامل
        public long Offset;        // موضع المنطقة داخل الملف
        public int Length;
    }

    public class Variant
    {
        public string Name = "default";
        public List<PatchFile> Files = new List<PatchFile>();
        /// <summary>
        /// Relative paths that must exist, together with every entry in Files, for a folder to
        /// count as this variant's game folder.
        /// </summary>
        public List<string> Markers = new List<string>();
        public List<AddFile> Adds = new List<AddFile>();
        public List<RegionPatch> Regions = new List<RegionPatch>();
        public string ModsXml;     // مسار mods.xml داخل مجلد اللعبة
        public string ModFolder;   // مجلد المود
        public string ModName;     // الاسم الذي يظهر في قائمة المودات داخل اللعبة
    }
}
