/*
 * Decodes a VCDIFF delta (RFC 3284) against a source file and writes the result to a new file.
 * Each window takes its source segment from the source file, rebuilds its target bytes from the
 * ADD, RUN and COPY instructions of the default code table, and is written out before the next one
 * is read. Secondary compression, custom code tables and target-sourced windows are refused. The
 * Adler-32 checksum that xdelta3 adds to a window (indicator bit 0x04) is checked.
 */
using System;
using System.IO;

namespace ArabicPatcher
{
    public delegate void ProgressHandler(long written, long total);

    public static class VcdiffDecoder
    {
        private const int Noop = 0, Add = 1, Run = 2, Copy = 3;
        private const int NearSize = 4, SameSize = 3;

        // جدول التعليمات الافتراضي: لكل رمز تعليمتان (النوع، الحجم، نمط العنوان)
        private static readonly byte[,] Table = BuildTable();

        private static byte[,] BuildTable()
        {
            var t = new byte[256, 6];
            int i = 0;
            Action<int, int, int, int, int, int> set = (t1, s1, m1, t2, s2, m2) =>
            {
                t[i, 0] = (byte)t1; t[i, 1] = (byte)s1; t[i, 2] = (byte)m1;
                t[i, 3] = (byte)t2; t[i, 4] = (byte)s2; t[i, 5] = (byte)m2; i++;
            };
            set(Run, 0, 0, Noop, 0, 0);
            for (int s = 0; s <= 17; s++) set(Add, s, 0, Noop, 0, 0);
            for (int m = 0; m < 9; m++)
            {
                set(Copy, 0, m, Noop, 0, 0);
                for (int s = 4; s <= 18; s++) set(Copy, s, m, Noop, 0, 0);
            }
            for (int m = 0; m < 6; m++)
                for (int a = 1; a <= 4; a++)
                    for (int c = 4; c <= 6; c++) set(Add, a, 0, Copy, c, m);
            for (int m = 6; m < 9; m++)
                for (int a = 1; a <= 4; a++) set(Add, a, 0, Copy, 4, m);
            for (int m = 0; m < 9; m++) set(Copy, 4, m, Add, 1, 0);
            return t;
        }

        public static void Apply(string sourcePath, Stream delta, string destPath, long expectedSize, ProgressHandler progress)
        {
            if (ReadByte(delta) != 0xD6 || ReadByte(delta) != 0xC3 || ReadByte(delta) != 0xC4 || ReadByte(delta) != 0)
                throw new InvalidDataException("ملف التعريب ليس بصيغة VCDIFF");
            int hdr = ReadByte(delta);
            // 0x01 ضغط ثانوي و0x02 جدول تعليمات خاص: غير مدعومين. 0x04 بيانات التطبيق تُتخطى.
            if ((hdr & ~0x04) != 0) throw new InvalidDataException("صيغة VCDIFF غير مدعومة (ضغط ثانوي أو جدول تعليمات خاص)");
            if ((hdr & 0x04) != 0) ReadFully(delta, (int)ReadInt(delta));

            long written = 0;
            using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                int win;
                while ((win = delta.ReadByte()) >= 0)
                {
                    if ((win & ~0x05) != 0) throw new InvalidDataException("صيغة VCDIFF غير مدعومة (نافذة من الملف الناتج)");
                    byte[] source = new byte[0];
                    if ((win & 0x01) != 0)
                    {
                        long len = ReadInt(delta), pos = ReadInt(delta);
                        source = new byte[len];
                        src.Seek(pos, SeekOrigin.Begin);
                        int n = 0, k;
                        while (n < len && (k = src.Read(source, n, (int)len - n)) > 0) n += k;
                        if (n < len) throw new InvalidDataException("الملف الأصلي أقصر مما يتوقعه التعريب");
                    }
                    ReadInt(delta); // طول ترميز النافذة
                    byte[] target = new byte[ReadInt(delta)];
                    if (ReadByte(delta) != 0) throw new InvalidDataException("صيغة VCDIFF غير مدعومة (أقسام مضغوطة)");
                    int dataLen = (int)ReadInt(delta), instLen = (int)ReadInt(delta), addrLen = (int)ReadInt(delta);
                    uint adler = 0;
                    if ((win & 0x04) != 0)
                    {
                        byte[] a = ReadFully(delta, 4);
                        adler = (uint)(a[0] << 24 | a[1] << 16 | a[2] << 8 | a[3]);
                    }
                    var data = new MemoryStream(ReadFully(delta, dataLen));
                    var inst = new MemoryStream(ReadFully(delta, instLen));
                    var addr = new MemoryStream(ReadFully(delta, addrLen));
                    Decode(source, target, data, inst, addr);
                    if ((win & 0x04) != 0 && Adler32(target) != adler) throw new InvalidDataException("فشل التحقق من ملف التعريب (Adler-32)");
                    dst.Write(target, 0, target.Length);
                    written += target.Length;
                    if (progress != null) progress(written, expectedSize);
                }
            }
            if (written != expectedSize) throw new InvalidDataException("حجم الملف الناتج " + written + " لا يطابق المتوقع " + expectedSize);
        }

        private static void Decode(byte[] source, byte[] target, Stream data, Stream inst, Stream addr)
        {
            // The caches start empty in every window. Addresses below source.Length point into
            // the source segment, the rest into the target bytes already decoded.
            var near = new long[NearSize];
            var same = new long[SameSize * 256];
            int nextSlot = 0, t = 0;
            int code;
            while ((code = inst.ReadByte()) >= 0)
                for (int half = 0; half < 6; half += 3)
                {
                    int type = Table[code, half], size = Table[code, half + 1], mode = Table[code, half + 2];
                    if (type == Noop) continue;
                    if (size == 0) size = (int)ReadInt(inst);
                    if (t + size > target.Length) throw new InvalidDataException("تعليمات VCDIFF تتجاوز حجم النافذة");
                    if (type == Add) { Array.Copy(ReadFully(data, size), 0, target, t, size); t += size; continue; }
                    if (type == Run) { byte b = (byte)ReadByte(data); for (int k = 0; k < size; k++) target[t++] = b; continue; }

                    long here = source.Length + t, a;
                    if (mode == 0) a = ReadInt(addr);
                    else if (mode == 1) a = here - ReadInt(addr);
                    else if (mode < 2 + NearSize) a = near[mode - 2] + ReadInt(addr);
                    else a = same[(mode - 2 - NearSize) * 256 + ReadByte(addr)];
                    if (a < 0 || a >= here) throw new InvalidDataException("عنوان نسخ غير صالح في ملف التعريب");
                    near[nextSlot] = a; nextSlot = (nextSlot + 1) % NearSize;
                    same[a % (SameSize * 256)] = a;
                    // Byte by byte, since a copy from the target may overlap the bytes it writes.
                    for (int k = 0; k < size; k++, a++)
                    {
                        if (a < source.Length) target[t++] = source[a];
                        else target[t++] = target[a - source.Length];
                    }
                }
            if (t != target.Length) throw new InvalidDataException("نافذة VCDIFF ناقصة");
        }

        private static uint Adler32(byte[] b)
        {
            uint s1 = 1, s2 = 0;
            foreach (byte x in b) { s1 = (s1 + x) % 65521; s2 = (s2 + s1) % 65521; }
            return s2 << 16 | s1;
        }

        private static int ReadByte(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new InvalidDataException("ملف التعريب مقطوع");
            return b;
        }

        // عدد بصيغة VCDIFF: سبع بتات في كل بايت، والبت الأعلى يعني أن بعده بايتاً آخر
        private static long ReadInt(Stream s)
        {
            long v = 0;
            int b;
            do
            {
                b = ReadByte(s);
                if (v > long.MaxValue >> 7) throw new InvalidDataException("عدد غير صالح في ملف التعريب");
                v = v << 7 | (long)(b & 0x7F);
            }
            while ((b & 0x80) != 0);
            return v;
        }

        private static byte[] ReadFully(Stream s, int n)
        {
            var b = new byte[n];
            int got = 0, k;
            while (got < n && (k = s.Read(b, got, n - got)) > 0) got += k;
            if (got < n) throw new InvalidDataException("ملف التعريب مقطوع");
            return b;
        }
    }
}
