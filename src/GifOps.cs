/*
 * Converts a series of image files into an animated GIF, and reads GIF files back as frame
 * metadata or as PNG frames. When writing, each image is loaded and sized to the first frame, read
 * as ARGB ints, reduced to a palette by BuildPalette and Box, mapped to palette indices,
 * LZW-compressed and written as length-prefixed sub-blocks. The first frame's palette becomes the
 * global color table, and a later frame reuses it only when its own palette is byte-identical and
 * has the same transparent index. When reading, the block stream is walked by introducer byte, and
 * graphic control settings apply to the next image descriptor. ExtractFrames draws each decoded
 * frame onto one persistent canvas and applies disposal methods 2 and 3 after saving it.
 * NaturalCompare orders file names so that embedded digit runs compare as numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GreenToolbox
{
    /// <summary>Размер и задержка кадра GIF.</summary>
    public class GifFrameInfo
    {
        /// <summary>
        /// Filled by ReadInfo from an image descriptor; DelayMs is the graphic control delay times
        /// ten, 100 when no such extension came before the frame, or 0 for the fallback entry built
        /// from the logical screen size.
        /// </summary>
        public int Width;
        public int Height;
        public int DelayMs;
    }

    /// <summary>
    /// Stateless static helpers: every piece of state lives in locals and passes between methods as
    /// arguments or out parameters.
    /// </summary>
    public static class GifOps
    {
        // ============ Пиксели и общие ============

        public static int[] PixelsOf(Bitmap bmp)
        {
            // Returns the pixels row-major as 32bpp ARGB ints (alpha in the top byte, then red,
            // green, blue); a bitmap in any other pixel format is first drawn onto a temporary
            // ARGB copy.
            int w = bmp.Width, h = bmp.Height;
            Bitmap src = bmp;
            Bitmap own = null;
            if (bmp.PixelFormat != PixelFormat.Format32bppArgb)
            {
                own = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(own))
                {
                    // SourceCopy writes the source pixels, alpha included, instead of blending
                    // them over the new bitmap's transparent contents.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(bmp, new Rectangle(0, 0, w, h));
                }
                src = own;
            }
            int[] result = new int[w * h];
            int[] line = new int[w];
            // Rows are copied one at a time from Scan0 plus y times Stride, so any row padding in
            // the locked buffer does not shift pixels.
            BitmapData data = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), line, 0, w);
                    int dst = y * w;
                    for (int x = 0; x < w; x++) result[dst + x] = line[x];
                }
            }
            finally
            {
                // Only the temporary copy is disposed; the caller still owns the bitmap that was
                // passed in.
                src.UnlockBits(data);
                if (own != null) own.Dispose();
            }
            return result;
        }

        // ============ Палитра и LZW-кодирование ============

        /// <summary>Строит локальную палитру: корзина уникальных цветов кладётся в Box, ящики делятся.</summary>
        public static byte[] BuildPalette(int[] pixels, int maxColors, out int tableSize, out int colorCount)
        {
            // Counts how often each opaque RGB value occurs; pixels with alpha below 128 are left
            // out of the palette entirely.
            Dictionary<int, int> counts = new Dictionary<int, int>();
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                if (((p >> 24) & 255) < 128) continue; // прозрачное не учитывается
                int key = p & 0xFFFFFF;
                int value;
                if (counts.TryGetValue(key, out value)) counts[key] = value + 1;
                else counts[key] = 1;
            }
            // col and w are parallel lists: w[i] is the pixel count of color col[i], and Box keeps
            // the same pairing.
            List<int> col = new List<int>(counts.Keys);
            List<int> w = new List<int>(col.Count);
            for (int i = 0; i < col.Count; i++) w.Add(counts[col[i]]);

            List<int> result = new List<int>();
            // When the distinct colors fit, every one is kept exactly, in the dictionary's
            // enumeration order; otherwise a median cut reduces them.
            if (col.Count <= maxColors)
            {
                result.AddRange(col);
            }
            else
            {
                List<Box> boxes = new List<Box>();
                boxes.Add(new Box(col, w));
                // Each pass replaces the highest-scoring splittable box with its two halves, so
                // the box count grows by one until maxColors is reached.
                while (boxes.Count < maxColors)
                {
                    int best = -1;
                    double bestScore = -1;
                    for (int i = 0; i < boxes.Count; i++)
                    {
                        // A box holding a single color cannot be split and is skipped.
                        if (boxes[i].Colors.Count < 2) continue;
                        double s = boxes[i].Score();
                        if (s > bestScore)
                        {
                            bestScore = s;
                            best = i;
                        }
                    }
                    // When every box holds one color, no split is possible and the palette ends up
                    // with fewer than maxColors entries.
                    if (best < 0) break;
                    Box b = boxes[best];
                    Box x, y;
                    b.Split(out x, out y);
                    boxes.RemoveAt(best);
                    boxes.Add(x);
                    boxes.Add(y);
                }
                foreach (Box b in boxes) result.Add(b.Average());
            }
            // Empty or fully transparent input leaves no colors, so black (0) is added to keep the
            // table non-empty.
            if (result.Count == 0) result.Add(0);

            // colorCount is the number of real colors before padding; EncodeGif uses it as the
            // transparent index.
            colorCount = result.Count;
            // tableSize becomes the smallest power of two, at least 2, that holds every color: 1
            // color gives 2, 5 colors give 8, 200 give 256.
            tableSize = 2;
            while (tableSize < result.Count) tableSize *= 2;
            if (tableSize > 256) tableSize = 256;
            while (result.Count < tableSize) result.Add(result[0]);

            byte[] table = new byte[tableSize * 3];
            for (int i = 0; i < tableSize; i++)
            {
                int c = result[i % result.Count];
                // Each 0xRRGGBB int is split into consecutive red, green and blue bytes, the
                // layout GIF color tables use.
                table[i * 3] = (byte)((c >> 16) & 255);
                table[i * 3 + 1] = (byte)((c >> 8) & 255);
                table[i * 3 + 2] = (byte)(c & 255);
            }
            return table;
        }

        public static byte[] MapPixels(int[] pixels, byte[] table, int tableSize, int clearIndex)
        {
            // Gives each pixel the index of the nearest palette entry by squared RGB distance;
            // pixels with alpha below 128 get clearIndex instead, but only when clearIndex is 0 or
            // more, otherwise they are matched by RGB like the rest.
            byte[] idx = new byte[pixels.Length];
            // One slot for each 15-bit key (5 bits per channel), where -1 marks a key that has not
            // been matched yet.
            short[] cache = new short[32768];
            for (int i = 0; i < cache.Length; i++) cache[i] = -1;
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                if (clearIndex >= 0 && ((p >> 24) & 255) < 128)
                {
                    idx[i] = (byte)clearIndex;
                    continue;
                }
                p &= 0xFFFFFF;
                int r = (p >> 16) & 255, g = (p >> 8) & 255, b = p & 255;
                // Keeps the top 5 bits of each channel; for example r=200, g=100, b=7 gives 25<<10
                // | 12<<5 | 0 = 25984.
                int key = ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
                short hit = cache[key];
                int best;
                if (hit >= 0)
                {
                    best = hit;
                }
                else
                {
                    int bestDist = int.MaxValue;
                    best = 0;
                    // Only the first tableSize entries are searched; padding copies of entry 0
                    // cannot win, because a later entry replaces the best one only when its
                    // distance is strictly smaller.
                    for (int j = 0; j < tableSize; j++)
                    {
                        int dr = r - table[j * 3];
                        int dg = g - table[j * 3 + 1];
                        int db = b - table[j * 3 + 2];
                        int dist = dr * dr + dg * dg + db * db;
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            best = j;
                            // A distance of zero cannot be beaten, so the search stops at the
                            // first exact match.
                            if (dist == 0) break;
                        }
                    }
                    // Every later pixel in the same 5-bit bucket reuses this index even when its
                    // low bits differ, which trades exactness for speed.
                    cache[key] = (short)best;
                }
                idx[i] = (byte)best;
            }
            return idx;
        }

        /// <summary>LZW GIF-сжатие: коды переменной длины до 12 бит, LSB-first, блоки по 255 байт.</summary>
        public static List<byte> LzwEncode(byte[] indices, int minCodeSize)
        {
            List<byte> blocks = new List<byte>();
            // With minCodeSize 8, clear is 256, the end code is 257, new codes start at 258 and
            // the first codes are 9 bits wide.
            int clear = 1 << minCodeSize;
            int endCode = clear + 1;
            int codeSize = minCodeSize + 1;
            var dict = new Dictionary<int, int>();
            int nextCode = clear + 2;
            List<byte> packed = new List<byte>();
            // state[0] is the bit accumulator and state[1] the number of pending bits; EmitCode
            // updates both on every call.
            int[] state = new int[2];

            EmitCode(packed, clear, codeSize, state);
            // The input must hold at least one index, because indices[0] is read without a length
            // check.
            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                int k = indices[i];
                // The key is unique for each pair, because k is below 256 and prefix is below
                // 4096.
                int key = (prefix << 8) | k;
                int existing;
                if (dict.TryGetValue(key, out existing))
                {
                    prefix = existing;
                }
                else
                {
                    // The longest known string ends here, so its code is emitted and the string
                    // extended by k gets the next free code.
                    EmitCode(packed, prefix, codeSize, state);
                    dict[key] = nextCode;
                    nextCode++;
                    // The code width grows once the new code no longer fits: with minCodeSize 2,
                    // codes start 3 bits wide and become 4 bits wide after code 8 is assigned
                    // (nextCode 9 > 8).
                    if (nextCode > (1 << codeSize) && codeSize < 12) codeSize++;
                    // At 4096 entries the 12-bit code space is full, so a clear code is emitted at
                    // the current width and the dictionary and width start over.
                    if (nextCode >= 4096)
                    {
                        EmitCode(packed, clear, codeSize, state);
                        dict.Clear();
                        nextCode = clear + 2;
                        codeSize = minCodeSize + 1;
                    }
                    // The unmatched index starts the next string.
                    prefix = k;
                }
            }
            // Flushes the last pending string and the end code, then any leftover bits as a final
            // byte whose unused high bits are zero.
            EmitCode(packed, prefix, codeSize, state);
            EmitCode(packed, endCode, codeSize, state);
            if (state[1] > 0) packed.Add((byte)(state[0] & 255));

            // The packed stream is cut into sub-blocks of at most 255 bytes, each preceded by its
            // length byte.
            for (int i = 0; i < packed.Count; i += 255)
            {
                int count = Math.Min(255, packed.Count - i);
                blocks.Add((byte)count);
                for (int j = 0; j < count; j++) blocks.Add(packed[i + j]);
            }
            // A zero-length block ends the image data.
            blocks.Add(0);
            return blocks;
        }

        private static void EmitCode(List<byte> packed, int code, int codeSize, int[] st)
        {
            // Places the code above the pending bits, least significant bit first, then flushes
            // whole bytes; for example 3 pending bits plus a 9-bit code make 12 bits, so one byte
            // goes out and 4 bits remain.
            st[0] |= code << st[1];
            st[1] += codeSize;
            while (st[1] >= 8)
            {
                packed.Add((byte)(st[0] & 255));
                st[0] >>= 8;
                st[1] -= 8;
            }
        }

        /// <summary>LZW GIF-распаковка.</summary>
        public static byte[] LzwDecode(byte[] data, int minCodeSize, int pixelCount)
        {
            // Rebuilds the index stream that LzwEncode produces; a minimum code size outside 0..11
            // returns an empty array.
            if (minCodeSize < 0 || minCodeSize > 11) return new byte[0];
            int clear = 1 << minCodeSize;
            int endCode = clear + 1;
            int codeSize = minCodeSize + 1;
            var table = new List<byte[]>();
            // Entries 0..clear-1 are single-byte roots, and the two null slots stand for the clear
            // code and the end code.
            for (int i = 0; i < clear; i++) table.Add(new byte[] { (byte)i });
            table.Add(null);
            table.Add(null);
            // Sets only the initial list capacity; the output size is bounded further down.
            List<byte> result = new List<byte>(Math.Min(Math.Max(0, pixelCount), data.Length));
            int bitPos = 0;
            int prev = -1;

            while (true)
            {
                // ReadCode returns -1 when too few bits remain, and running out of bits ends
                // decoding just as the end code does.
                int code = ReadCode(data, ref bitPos, codeSize);
                if (code < 0) break;
                if (code == clear)
                {
                    codeSize = minCodeSize + 1;
                    // A clear code drops every learned entry but keeps the roots and the two
                    // reserved slots.
                    table.RemoveRange(clear + 2, table.Count - (clear + 2));
                    prev = -1;
                    continue;
                }
                if (code == endCode) break;

                byte[] entry;
                if (prev == -1)
                {
                    // The first code after a clear must be a root; anything else stops decoding.
                    if (code >= table.Count || table[code] == null) break;
                    entry = table[code];
                    result.AddRange(entry);
                    prev = code;
                    continue;
                }

                byte[] prevEntry = table[prev];
                if (code < table.Count)
                {
                    entry = table[code];
                }
                else if (code == table.Count)
                {
                    // A code equal to the next free slot refers to the entry being defined right
                    // now, which is the previous string plus its own first byte.
                    entry = new byte[prevEntry.Length + 1];
                    Array.Copy(prevEntry, entry, prevEntry.Length);
                    entry[prevEntry.Length] = prevEntry[0];
                }
                else
                {
                    // A code past the next free slot cannot be resolved, so decoding stops with
                    // whatever has been produced so far.
                    break;
                }
                result.AddRange(entry);
                // Each step defines the previous string plus the first byte of the current string,
                // one step behind the encoder.
                byte[] newEntry = new byte[prevEntry.Length + 1];
                Array.Copy(prevEntry, newEntry, prevEntry.Length);
                newEntry[prevEntry.Length] = entry[0];
                table.Add(newEntry);
                // The width grows when the table fills the current width, up to 12 bits: with
                // minCodeSize 2 the table starts at 6 entries and reaching 8 moves codes to 4
                // bits.
                if (table.Count == (1 << codeSize) && codeSize < 12) codeSize++;
                prev = code;
                // Stops once the output exceeds twice the expected pixel count plus 4096 bytes,
                // which bounds the output of a corrupt stream.
                if (result.Count > (long)Math.Max(0, pixelCount) * 2 + 4096) break;
            }
            return result.ToArray();
        }

        private static int ReadCode(byte[] data, ref int bitPos, int codeSize)
        {
            // Reads codeSize bits least significant first: bit i of the code is bit (bitPos+i)&7
            // of byte (bitPos+i)>>3.
            if (bitPos + codeSize > data.Length * 8) return -1;
            int value = 0;
            for (int i = 0; i < codeSize; i++)
            {
                int bit = bitPos + i;
                int b = (data[bit >> 3] >> (bit & 7)) & 1;
                value |= b << i;
            }
            bitPos += codeSize;
            return value;
        }

        // ============ Полный проход: серия изображений -> GIF ============

        public static void EncodeGif(string[] imagePaths, string outPath, int delayMs, int loopCount, int maxWidth,
                                     out int frames, out int width, out int height)
        {
            // Writes a GIF89a file: a header sized to the first frame with its palette as the
            // global table, a looping extension, then for each image a graphic control extension,
            // an image descriptor, an optional local table and LZW data, and a closing trailer
            // byte.
            if (imagePaths == null || imagePaths.Length == 0) throw new ArgumentException("没有可用的图片");
            frames = imagePaths.Length;
            width = 0;
            height = 0;
            // The delay is stored in hundredths of a second, rounded, with a minimum of 2: 33 ms
            // gives 3 and 0 ms gives 2.
            int delayCs = Math.Max(2, (int)Math.Round(delayMs / 10.0));

            byte[] globalTable = null;
            int globalTableSize = 0;
            int globalClearIndex = -1;

            using (FileStream fs = new FileStream(outPath, FileMode.Create, FileAccess.Write))
            {
                for (int n = 0; n < imagePaths.Length; n++)
                {
                    // For the first frame width and height are still 0, so only the maxWidth limit
                    // applies; each later image is stretched to the first frame's size.
                    Bitmap original = LoadFitted(imagePaths[n], maxWidth, width, height);
                    try
                    {
                        if (n == 0)
                        {
                            width = original.Width;
                            height = original.Height;
                        }
                        int[] px = PixelsOf(original);

                        bool hasAlpha = false;
                        for (int i = 0; i < px.Length; i++)
                        {
                            if (((px[i] >> 24) & 255) < 128) { hasAlpha = true; break; }
                        }
                        // When transparency is present, one table slot is kept free for the
                        // transparent index.
                        int maxColors = hasAlpha ? 255 : 256;
                        int tableSize, colorCount;
                        byte[] localTable = BuildPalette(px, maxColors, out tableSize, out colorCount);
                        // The transparent index sits right after the real colors.
                        int clearIndex = hasAlpha ? colorCount : -1;
                        // When the real colors fill the table, for example 4 colors in a 4-entry
                        // table, the table is doubled to 8 entries by repeating its bytes so that
                        // index 4 exists.
                        if (clearIndex >= tableSize)
                        {
                            byte[] grown = new byte[tableSize * 6];
                            for (int i = 0; i < grown.Length; i++) grown[i] = localTable[i % localTable.Length];
                            localTable = grown;
                            tableSize *= 2;
                        }

                        byte[] writePalette = localTable;
                        int writeSize = tableSize;
                        bool writeLocalTable = false;
                        // The first frame's palette becomes the global table written in the
                        // header.
                        if (n == 0)
                        {
                            globalTable = localTable;
                            globalTableSize = tableSize;
                            globalClearIndex = clearIndex;
                        }
                        else if (SameTable(localTable, globalTable) && clearIndex == globalClearIndex)
                        {
                            writePalette = globalTable;
                            writeSize = globalTableSize;
                        }
                        else
                        {
                            writeLocalTable = true;
                        }

                        // bits is log2 of the table size, at least 1: an 8-entry table gives 3,
                        // and the stored field bits-1 = 2 is read back as 2<<2 = 8 entries.
                        int bits = 1;
                        while ((1 << bits) < writeSize) bits++;

                        if (n == 0)
                        {
                            WriteAscii(fs, "GIF89a");
                            WriteShort(fs, width);
                            WriteShort(fs, height);
                            // Logical screen flags: 0x80 marks a global table and the low 3 bits
                            // encode its size; the background color index and aspect ratio are
                            // both written as 0.
                            fs.WriteByte((byte)(0x80 | (bits - 1)));
                            fs.WriteByte(0);
                            fs.WriteByte(0);
                            fs.Write(globalTable, 0, globalTable.Length);
                            // NETSCAPE2.0 application extension that sets the loop count; under
                            // that convention 0 means loop forever.
                            fs.WriteByte(0x21); fs.WriteByte(0xFF); fs.WriteByte(11);
                            WriteAscii(fs, "NETSCAPE2.0");
                            fs.WriteByte(3); fs.WriteByte(1);
                            WriteShort(fs, loopCount);
                            fs.WriteByte(0);
                        }

                        fs.WriteByte(0x21); fs.WriteByte(0xF9); fs.WriteByte(4);
                        // 0x09 sets disposal method 2 (restore to background) plus the
                        // transparency flag; 0x04 sets disposal method 1 (leave the frame in
                        // place) with no transparency.
                        fs.WriteByte((byte)(clearIndex >= 0 ? 0x09 : 0x04));
                        WriteShort(fs, delayCs);
                        fs.WriteByte((byte)(clearIndex >= 0 ? clearIndex : 0));
                        fs.WriteByte(0);

                        // Each image descriptor covers the whole logical screen, starting at 0,0.
                        fs.WriteByte(0x2C);
                        WriteShort(fs, 0);
                        WriteShort(fs, 0);
                        WriteShort(fs, width);
                        WriteShort(fs, height);
                        if (writeLocalTable)
                        {
                            // The local table flag and size field use the same encoding as the
                            // header.
                            fs.WriteByte((byte)(0x80 | (bits - 1)));
                            fs.Write(writePalette, 0, writePalette.Length);
                        }
                        else
                        {
                            fs.WriteByte(0);
                        }

                        // Indices are matched against whichever palette this frame actually uses.
                        byte[] indices = MapPixels(px, writePalette, writeSize, clearIndex);
                        // A GIF minimum code size is at least 2, even for a 2-entry table.
                        int minCodeSize = Math.Max(2, bits);
                        fs.WriteByte((byte)minCodeSize);
                        List<byte> blocks = LzwEncode(indices, minCodeSize);
                        fs.Write(blocks.ToArray(), 0, blocks.Count);
                    }
                    finally
                    {
                        original.Dispose();
                    }
                }
                // 0x3B is the GIF trailer that ends the file.
                fs.WriteByte(0x3B);
            }
        }

        private static Bitmap LoadFitted(string path, int maxWidth, int targetW, int targetH)
        {
            // Scales the image down to maxWidth while keeping its aspect ratio, for example
            // 1000x600 with maxWidth 400 becomes 400x240; when targetW is positive, the result is
            // then stretched to exactly targetW by targetH without keeping the aspect ratio.
            Bitmap bmp = new Bitmap(path);
            if (maxWidth > 0 && bmp.Width > maxWidth)
            {
                int newH = Math.Max(1, (int)Math.Round(bmp.Height * (double)maxWidth / bmp.Width));
                Bitmap scaled = new Bitmap(maxWidth, newH, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, 0, 0, maxWidth, newH);
                }
                // The intermediate bitmap is disposed once it has been replaced; the caller owns
                // the returned bitmap.
                bmp.Dispose();
                bmp = scaled;
            }
            if (targetW > 0 && (bmp.Width != targetW || bmp.Height != targetH))
            {
                Bitmap canvas = new Bitmap(targetW, targetH, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, new Rectangle(0, 0, targetW, targetH));
                }
                bmp.Dispose();
                bmp = canvas;
            }
            return bmp;
        }

        private static bool SameTable(byte[] a, byte[] b)
        {
            // Compares byte by byte; a null table never counts as equal.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static void WriteAscii(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        private static void WriteShort(Stream s, int v)
        {
            // Writes the low 16 bits in little-endian order, as GIF stores every 16-bit field.
            s.WriteByte((byte)(v & 255));
            s.WriteByte((byte)((v >> 8) & 255));
        }

        private static int ReadShort(byte[] d, int pos)
        {
            // Little-endian read with no bounds check, so a truncated buffer throws an index
            // exception.
            return d[pos] | (d[pos + 1] << 8);
        }

        // ============ Чтение: разбор заголовка и извлечение кадров ============

        public static List<GifFrameInfo> ReadInfo(byte[] gif)
        {
            List<GifFrameInfo> result = new List<GifFrameInfo>();
            // Skips the 6-byte signature; the logical screen descriptor is 7 bytes, with the flags
            // at offset 4.
            int pos = 6;
            int logicalW = ReadShort(gif, pos);
            int logicalH = ReadShort(gif, pos + 2);
            int packed = gif[pos + 4];
            pos += 7;
            bool hasGct = (packed & 0x80) != 0;
            // A size field of n means 2<<n entries: n = 7 gives 256 entries of 3 bytes each.
            int gctSize = hasGct ? (2 << (packed & 7)) : 0;
            if (hasGct) pos += gctSize * 3;

            // The delay defaults to 100 ms and carries over to every later frame until another
            // graphic control extension replaces it.
            int pendingDelay = 100;
            while (pos < gif.Length)
            {
                byte b = gif[pos];
                if (b == 0x3B) break;
                if (b == 0x21)
                {
                    if (pos + 1 >= gif.Length) break;
                    byte label = gif[pos + 1];
                    pos += 2;
                    // pos points at the block size byte, and the delay sits 2 bytes after it;
                    // skipping size+1 bytes and then the sub-blocks also consumes the terminator.
                    if (label == 0xF9 && pos + 3 < gif.Length)
                    {
                        int size = gif[pos];
                        pendingDelay = ReadShort(gif, pos + 2) * 10;
                        pos += size + 1;
                        pos = SkipSubBlocks(gif, pos);
                    }
                    else
                    {
                        // For any other extension the label has already been skipped, so only its
                        // sub-blocks remain.
                        pos = SkipSubBlocks(gif, pos);
                    }
                }
                else if (b == 0x2C)
                {
                    // The image descriptor is 10 bytes including 0x2C: width at offset 5, height
                    // at 7, flags at 9.
                    if (pos + 9 >= gif.Length) break;
                    int w = ReadShort(gif, pos + 5);
                    int h = ReadShort(gif, pos + 7);
                    int iPacked = gif[pos + 9];
                    pos += 10;
                    if ((iPacked & 0x80) != 0) pos += (2 << (iPacked & 7)) * 3;
                    // Skips the LZW minimum code size byte that comes before the data sub-blocks.
                    pos++;
                    pos = SkipSubBlocks(gif, pos);
                    GifFrameInfo f = new GifFrameInfo();
                    f.Width = w;
                    f.Height = h;
                    f.DelayMs = pendingDelay;
                    result.Add(f);
                }
                else
                {
                    // An unrecognised byte is stepped over one at a time until a known introducer
                    // turns up.
                    pos++;
                }
            }
            // When no image descriptor is found, one entry with the logical screen size and a
            // delay of 0 is returned.
            if (result.Count == 0)
            {
                GifFrameInfo f = new GifFrameInfo();
                f.Width = logicalW;
                f.Height = logicalH;
                f.DelayMs = 0;
                result.Add(f);
            }
            return result;
        }

        private static int SkipSubBlocks(byte[] d, int pos)
        {
            // Each sub-block is a length byte followed by that many bytes; the zero terminator is
            // consumed, and the returned position can lie past the end of a truncated buffer.
            while (pos < d.Length)
            {
                int n = d[pos];
                pos++;
                if (n == 0) break;
                pos += n;
            }
            return pos;
        }

        /// <summary>Декодирует GIF в PNG-кадры на холсте логического размера с учётом disposal-методов.</summary>
        public static List<string> ExtractFrames(string gifPath, string dir)
        {
            // The canvas holds ARGB ints and starts fully transparent; graphic control settings
            // apply to the next image only and are reset after it.
            byte[] gif = File.ReadAllBytes(gifPath);
            List<string> files = new List<string>();
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            int pos = 6;
            int logicalW = ReadShort(gif, pos);
            int logicalH = ReadShort(gif, pos + 2);
            int packed = gif[pos + 4];
            pos += 7;
            bool hasGct = (packed & 0x80) != 0;
            int gctSize = hasGct ? (2 << (packed & 7)) : 0;
            byte[] gct = null;
            if (hasGct)
            {
                gct = new byte[gctSize * 3];
                // Only the bytes actually present are copied, so a truncated table leaves its
                // missing entries black.
                Array.Copy(gif, pos, gct, 0, Math.Max(0, Math.Min(gctSize * 3, gif.Length - pos)));
                pos += gctSize * 3;
            }

            // The canvas is at least 1x1, even when the logical size is 0.
            int cw = Math.Max(1, logicalW);
            int ch = Math.Max(1, logicalH);
            int[] canvas = new int[cw * ch];
            int[] savedCanvas = null;
            int frameNo = 0;
            int pendingDispose = 0;
            bool pendingTransparent = false;
            int transIndex = 0;

            while (pos < gif.Length)
            {
                byte b = gif[pos];
                if (b == 0x3B) break;
                if (b == 0x21)
                {
                    if (pos + 1 >= gif.Length) break;
                    byte label = gif[pos + 1];
                    pos += 2;
                    if (label == 0xF9 && pos + 3 < gif.Length)
                    {
                        int size = gif[pos];
                        int gcp = gif[pos + 1];
                        pendingDispose = (gcp >> 2) & 7;
                        pendingTransparent = (gcp & 1) != 0;
                        // The transparent index is 4 bytes after the block size byte.
                        transIndex = (pos + 4 < gif.Length) ? gif[pos + 4] : 0;
                        pos += size + 1;
                        pos = SkipSubBlocks(gif, pos);
                    }
                    else
                    {
                        pos = SkipSubBlocks(gif, pos);
                    }
                }
                else if (b == 0x2C)
                {
                    if (pos + 9 >= gif.Length) break;
                    int left = ReadShort(gif, pos + 1);
                    int top = ReadShort(gif, pos + 3);
                    int fw = ReadShort(gif, pos + 5);
                    int fh = ReadShort(gif, pos + 7);
                    int iPacked = gif[pos + 9];
                    bool interlaced = (iPacked & 0x40) != 0;
                    pos += 10;
                    // A local table overrides the global one for this frame only.
                    byte[] palette = gct;
                    if ((iPacked & 0x80) != 0)
                    {
                        int lctSize = 2 << (iPacked & 7);
                        palette = new byte[lctSize * 3];
                        Array.Copy(gif, pos, palette, 0, Math.Max(0, Math.Min(lctSize * 3, gif.Length - pos)));
                        pos += lctSize * 3;
                    }
                    if (pos >= gif.Length) break;
                    int minCodeSize = gif[pos];
                    pos++;
                    List<byte> chunkBytes = new List<byte>();
                    while (pos < gif.Length)
                    {
                        int n = gif[pos];
                        pos++;
                        if (n == 0) break;
                        // A truncated sub-block contributes only the bytes that exist; pos may
                        // move past the end, which ends both loops.
                        int avail = Math.Min(n, gif.Length - pos);
                        for (int i = 0; i < avail; i++) chunkBytes.Add(gif[pos + i]);
                        pos += n;
                    }
                    // The expected pixel count is clamped to int range before being passed as
                    // LzwDecode's output limit.
                    byte[] indices = LzwDecode(chunkBytes.ToArray(), minCodeSize, (int)Math.Min(int.MaxValue, (long)fw * fh));

                    // Disposal 3 needs the canvas as it was before this frame, so a snapshot is
                    // taken before drawing.
                    if (pendingDispose == 3) savedCanvas = (int[])canvas.Clone();

                    // rowMap[y] is the position in the decoded data of the row displayed at y.
                    int[] rowMap = BuildRowOffsets(fh, interlaced);
                    for (int y = 0; y < fh; y++)
                    {
                        int cy = top + y;
                        // Pixels falling outside the canvas are clipped.
                        if (cy < 0 || cy >= ch) continue;
                        int srcRow = rowMap[y];
                        for (int x = 0; x < fw; x++)
                        {
                            int cx = left + x;
                            if (cx < 0 || cx >= cw) continue;
                            int si = srcRow * fw + x;
                            // When the decoded data is shorter than the frame, the remaining
                            // pixels keep their canvas values.
                            if (si >= indices.Length) continue;
                            int idx = indices[si];
                            // Transparent pixels leave the canvas underneath unchanged.
                            if (pendingTransparent && idx == transIndex) continue;
                            int pi = idx * 3;
                            int r = 0, g = 0, bl = 0;
                            // An index beyond the palette, or a missing palette, paints black.
                            if (palette != null && pi + 2 < palette.Length)
                            {
                                r = palette[pi]; g = palette[pi + 1]; bl = palette[pi + 2];
                            }
                            // Every drawn pixel is fully opaque.
                            canvas[cy * cw + cx] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | bl;
                        }
                    }

                    frameNo++;
                    // Frame numbers are zero-padded to three digits, so frame 7 becomes
                    // frame_007.png.
                    string file = Path.Combine(dir, "frame_" + frameNo.ToString("000") + ".png");
                    // The file is saved before disposal is applied, so it shows the fully composed
                    // frame.
                    SaveCanvas(canvas, cw, ch, file);
                    files.Add(file);

                    // Disposal 2 clears the frame rectangle to transparent zero rather than to a
                    // background color.
                    if (pendingDispose == 2)
                    {
                        for (int y = 0; y < fh; y++)
                        {
                            int cy = top + y;
                            if (cy < 0 || cy >= ch) continue;
                            for (int x = 0; x < fw; x++)
                            {
                                int cx = left + x;
                                if (cx < 0 || cx >= cw) continue;
                                canvas[cy * cw + cx] = 0;
                            }
                        }
                    }
                    else if (pendingDispose == 3 && savedCanvas != null)
                    {
                        // Disposal 3 makes the pre-frame snapshot the canvas again.
                        canvas = savedCanvas;
                        savedCanvas = null;
                    }
                    // Reset so that a frame without its own graphic control extension is not
                    // affected by earlier settings.
                    pendingDispose = 0;
                    pendingTransparent = false;
                }
                else
                {
                    pos++;
                }
            }
            return files;
        }

        private static void SaveCanvas(int[] canvas, int w, int h, string file)
        {
            // Writes the canvas into a 32bpp ARGB bitmap row by row through Stride, using the same
            // int layout PixelsOf reads, then saves it as PNG.
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int[] line = new int[w];
                    for (int y = 0; y < h; y++)
                    {
                        Array.Copy(canvas, y * w, line, 0, w);
                        Marshal.Copy(line, 0, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), w);
                    }
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
                bmp.Save(file, ImageFormat.Png);
            }
        }

        private static int[] BuildRowOffsets(int h, bool interlaced)
        {
            // Without interlacing, stored rows are in display order; with interlacing they come in
            // four passes: every 8th row from 0, every 8th from 4, every 4th from 2, then every
            // 2nd from 1.
            int[] map = new int[h];
            if (!interlaced)
            {
                for (int y = 0; y < h; y++) map[y] = y;
                return map;
            }
            int[][] passes = { new[] { 0, 8 }, new[] { 4, 8 }, new[] { 2, 4 }, new[] { 1, 2 } };
            int count = 0;
            for (int p = 0; p < passes.Length; p++)
            {
                // For h = 10 the passes visit rows 0,8 then 4 then 2,6 then 1,3,5,7,9, so for
                // example map[4] = 2 and map[1] = 5.
                for (int y = passes[p][0]; y < h; y += passes[p][1])
                {
                    map[y] = count;
                    count++;
                }
            }
            return map;
        }

        // ============ Естественное сравнение имён ============

        /// <summary>Сравнивает имена файлов с учётом чисел: «frame2» идёт перед «frame10».</summary>
        public static int NaturalCompare(string a, string b)
        {
            // Only the file-name part is compared; characters outside digit runs compare by char
            // code, so the comparison is case-sensitive.
            string s1 = Path.GetFileName(a);
            string s2 = Path.GetFileName(b);
            int i = 0, j = 0;
            while (i < s1.Length && j < s2.Length)
            {
                if (char.IsDigit(s1[i]) && char.IsDigit(s2[j]))
                {
                    long v1 = 0, v2 = 0;
                    while (i < s1.Length && char.IsDigit(s1[i])) { v1 = v1 * 10 + (s1[i] - '0'); i++; }
                    while (j < s2.Length && char.IsDigit(s2[j])) { v2 = v2 * 10 + (s2[j] - '0'); j++; }
                    // Digit runs compare by numeric value, so frame2 < frame10, and 01 ties with 1
                    // before the comparison moves on.
                    if (v1 != v2) return v1 < v2 ? -1 : 1;
                }
                else
                {
                    if (s1[i] != s2[j]) return s1[i] < s2[j] ? -1 : 1;
                    i++; j++;
                }
            }
            // When one name runs out first, the difference in remaining lengths decides: "a"
            // against "ab" gives 0 - 1 = -1.
            return (s1.Length - i) - (s2.Length - j);
        }
    }

    /// <summary>Ящик квантователя для палитры GIF.</summary>
    public class Box
    {
        /// <summary>
        /// Colors holds 0xRRGGBB values and Weights holds their pixel counts at matching positions.
        /// </summary>
        public List<int> Colors;
        public List<int> Weights;
        public Box(List<int> colors, List<int> weights)
        {
            Colors = colors;
            Weights = weights;
        }
        /// <summary>
        /// The score is the squared diagonal of the box's RGB bounding box times its number of
        /// distinct colors: ranges R 0–100, G 0, B 0–50 with 3 colors give (10000 + 2500) * 3 =
        /// 37500.
        /// </summary>
        public double Score()
        {
            int minR = 255, maxR = 0, minG = 255, maxG = 0, minB = 255, maxB = 0;
            for (int i = 0; i < Colors.Count; i++)
            {
                int c = Colors[i];
                int r = (c >> 16) & 255, g = (c >> 8) & 255, b = c & 255;
                if (r < minR) minR = r; if (r > maxR) maxR = r;
                if (g < minG) minG = g; if (g > maxG) maxG = g;
                if (b < minB) minB = b; if (b > maxB) maxB = b;
            }
            int dr = maxR - minR, dg = maxG - minG, db = maxB - minB;
            return (double)(dr * dr + dg * dg + db * db) * Colors.Count;
        }
        public void Split(out Box a, out Box b)
        {
            int minR = 255, maxR = 0, minG = 255, maxG = 0, minB = 255, maxB = 0;
            for (int i = 0; i < Colors.Count; i++)
            {
                int c = Colors[i];
                int r = (c >> 16) & 255, g = (c >> 8) & 255, bl = c & 255;
                if (r < minR) minR = r; if (r > maxR) maxR = r;
                if (g < minG) minG = g; if (g > maxG) maxG = g;
                if (bl < minB) minB = bl; if (bl > maxB) maxB = bl;
            }
            int dr = maxR - minR, dg = maxG - minG, db = maxB - minB;
            // Splits along the widest channel: ties go to green, then blue, and red is chosen only
            // when its range is strictly the largest.
            int axis = 0;
            if (dg >= dr && dg >= db) axis = 1;
            else if (db >= dr && db >= dg) axis = 2;

            var pairs = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < Colors.Count; i++) pairs.Add(new KeyValuePair<int, int>(Colors[i], Weights[i]));
            // List.Sort is unstable, so colors with the same value on the chosen channel may end
            // up in either half.
            pairs.Sort((x, y) =>
            {
                int cx = Channel(x.Key, axis), cy = Channel(y.Key, axis);
                return cx.CompareTo(cy);
            });

            // Splits at the median count of distinct colors rather than by weight; mid is at least
            // 1, so both halves are non-empty when the box holds two or more colors.
            int mid = pairs.Count / 2;
            if (mid < 1) mid = 1;
            List<int> c1 = new List<int>(), w1 = new List<int>(), c2 = new List<int>(), w2 = new List<int>();
            for (int i = 0; i < pairs.Count; i++)
            {
                if (i < mid) { c1.Add(pairs[i].Key); w1.Add(pairs[i].Value); }
                else { c2.Add(pairs[i].Key); w2.Add(pairs[i].Value); }
            }
            a = new Box(c1, w1);
            b = new Box(c2, w2);
        }
        private static int Channel(int c, int axis)
        {
            if (axis == 0) return (c >> 16) & 255;
            if (axis == 1) return (c >> 8) & 255;
            return c & 255;
        }
        /// <summary>
        /// Weight-averaged channels with truncating integer division: (10,0,0) with weight 3 and
        /// (20,0,0) with weight 1 give red (30 + 20) / 4 = 12; a box with zero total weight gives
        /// 0.
        /// </summary>
        public int Average()
        {
            long r = 0, g = 0, b = 0, w = 0;
            for (int i = 0; i < Colors.Count; i++)
            {
                int c = Colors[i];
                int wt = Weights[i];
                r += ((c >> 16) & 255) * wt;
                g += ((c >> 8) & 255) * wt;
                b += (c & 255) * wt;
                w += wt;
            }
            if (w == 0) return 0;
            return (int)((r / w) << 16 | (g / w) << 8 | (b / w));
        }
    }
}
