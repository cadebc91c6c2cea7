/*
 * Tests the GIF tool in four ways: the GifOps encoder and decoder, the GifForm window's make,
 * split and info jobs, the built executable's command line, and GifSelfTest. Each test gets its
 * own temporary directory. The constructor creates it and Dispose deletes it. Helpers write solid
 * PNGs, round-trip an image through EncodeGif and ExtractFrames, hand-assemble GIF bytes with
 * GifOps.LzwEncode, and run the assembly as a child process. Pixel checks compare RGB within a
 * tolerance, or compare exact ARGB where no colour loss is allowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using GreenToolbox;
using Xunit;

// GifForm and GifSelfTest share WinForms and static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GreenToolbox.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test sees an empty directory of its own.
    /// </summary>
    public class GifToolTests : IDisposable
    {
        private readonly string dir;

        public GifToolTests()
        {
            // The "N" format gives 32 hex digits with no dashes, so runs never share or collide on
            // a folder.
            dir = Path.Combine(Path.GetTempPath(), "giftool-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // A failed delete, for example while a bitmap still holds a file open, is ignored so
            // that cleanup never fails a test.
            try { Directory.Delete(dir, true); } catch { }
        }

        private string Png(string name, int w, int h, Color color)
        {
            string path = Path.Combine(dir, name);
            using (Bitmap b = new Bitmap(w, h))
            {
                // The Graphics object is disposed before Save, so the fill is complete in the
                // bitmap that gets written.
                using (Graphics g = Graphics.FromImage(b)) { g.Clear(color); }
                b.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>Saves the image as name.png, makes name.gif from it and returns its first extracted frame.</summary>
        private string RoundTrip(Bitmap source, string name)
        {
            string png = Path.Combine(dir, name + ".png");
            source.Save(png, ImageFormat.Png);
            int frames, w, h;
            GifOps.EncodeGif(new string[] { png }, Path.Combine(dir, name + ".gif"), 100, 0, 0, out frames, out w, out h);
            // Frames land in a subfolder named after the image, and index 0 is the first extracted
            // PNG path.
            return GifOps.ExtractFrames(Path.Combine(dir, name + ".gif"), Path.Combine(dir, name))[0];
        }

        /// <summary>
        /// Alpha is ignored. With tolerance 8, (250,0,3) is near (255,0,0) because each channel
        /// differs by at most 8.
        /// </summary>
        private static bool Near(Color a, Color b, int tolerance)
        {
            return Math.Abs(a.R - b.R) <= tolerance && Math.Abs(a.G - b.G) <= tolerance && Math.Abs(a.B - b.B) <= tolerance;
        }

        private static string RunTool(params string[] args)
        {
            string exe = typeof(GifOps).Assembly.Location;
            ProcessStartInfo psi = new ProcessStartInfo();
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Outside Windows the assembly is started through mono, with the exe path as mono's
            // first quoted argument.
            psi.FileName = windows ? exe : "mono";
            StringBuilder line = new StringBuilder(windows ? "" : "\"" + exe + "\"");
            foreach (string a in args) { line.Append(" \"" + a + "\""); }
            psi.Arguments = line.ToString();
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Reading all of stdout before WaitForExit keeps the child from blocking on a full
                // pipe. A nonzero exit code fails the calling test.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output.Trim();
            }
        }

        /// <summary>The loop count of the NETSCAPE2.0 block (0 = forever).</summary>
        private static int LoopCount(byte[] gif)
        {
            // ASCII decoding maps each byte to one char, so the string index equals the byte
            // index. The 11 characters of the identifier, the sub-block length byte and the
            // sub-block id byte put the 16-bit little-endian count 13 bytes on.
            int at = Encoding.ASCII.GetString(gif).IndexOf("NETSCAPE2.0") + 13;
            return gif[at] | (gif[at + 1] << 8);
        }

        /// <summary>A hand-built GIF: 4-colour global table (black, red, green, blue) and the given frames.</summary>
        private static byte[] BuildGif(int w, int h, params Frame[] frames)
        {
            List<byte> g = new List<byte>(Encoding.ASCII.GetBytes("GIF89a"));
            // Only the low byte of each dimension is written, so w and h must be below 256.
            g.Add((byte)w); g.Add(0); g.Add((byte)h); g.Add(0);
            // 0x81 sets the global-table flag with size field 1, which gives 2^(1+1) = 4 entries.
            // The background index and aspect byte are 0.
            g.Add(0x81); g.Add(0); g.Add(0);
            g.AddRange(new byte[] { 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255 });
            foreach (Frame f in frames)
            {
                // This is the graphic control extension. Flags go straight into the packed byte,
                // where disposal sits in bits 2–4: 0x04 is method 1, 0x08 is 2 and 0x0C is 3. The
                // transparency bit stays clear. The delay is in centiseconds, low byte first.
                g.AddRange(new byte[] { 0x21, 0xF9, 4, (byte)f.Flags, (byte)(f.DelayCs & 255), (byte)(f.DelayCs >> 8), 0, 0 });
                // This is the image descriptor: position and size as low bytes, then packed 0 (no
                // local table, not interlaced) and LZW minimum code size 2.
                g.AddRange(new byte[] { 0x2C, (byte)f.Left, 0, (byte)f.Top, 0, (byte)f.W, 0, (byte)f.H, 0, 0, 2 });
                byte[] idx = new byte[f.W * f.H];
                // Every pixel gets the same index, so each frame is a solid rectangle of one
                // palette colour.
                for (int i = 0; i < idx.Length; i++) { idx[i] = (byte)f.Index; }
                // The encoder output is appended as is, and BuildGif adds no sub-block framing of
                // its own.
                g.AddRange(GifOps.LzwEncode(idx, 2));
            }
            g.Add(0x3B);
            return g.ToArray();
        }

        private class Frame
        {
            /// <summary>
            /// Index selects black, red, green or blue from the global table. Green is (0,255,0),
            /// which System.Drawing calls Lime.
            /// </summary>
            public int Left, Top, W, H, Index, Flags, DelayCs;
            public Frame(int left, int top, int w, int h, int index, int flags, int delayCs)
            {
                Left = left; Top = top; W = w; H = h; Index = index; Flags = flags; DelayCs = delayCs;
            }
        }

        // ===== --selftest =====
        [Fact]
        public void SelfTestPasses()
        {
            string keep = Png("keep.png", 2, 2, Color.Red);
            // Run must return 0 and leave the directory as it found it. It removes its own files
            // and keeps a file that was already there.
            Assert.Equal(0, GifSelfTest.Run(dir));
            Assert.Equal(new[] { keep }, Directory.GetFileSystemEntries(dir));
        }

        // ===== --make and --extract =====
        [Fact]
        public void CommandLineMakeThenExtract()
        {
            // Given out of order: natural sort puts f2 (40x20) first, so f10 (20x20) is stretched
            // to its size, and width 20 halves the height.
            string f10 = Png("f10.png", 20, 20, Color.Blue);
            string f2 = Png("f2.png", 40, 20, Color.Red);
            string gif = Path.Combine(dir, "out.gif");
            string made = RunTool("--make", gif, "20", "150", "3", f10, f2);
            // The reported byte count must match the file actually written.
            Assert.Equal("OK frames=2 size=20x10 bytes=" + new FileInfo(gif).Length, made);
            byte[] raw = File.ReadAllBytes(gif);
            List<GifFrameInfo> info = GifOps.ReadInfo(raw);
            Assert.Equal(2, info.Count);
            Assert.Equal(150, info[0].DelayMs);
            Assert.Equal(150, info[1].DelayMs);
            Assert.Equal(3, LoopCount(raw));

            string outDir = Path.Combine(dir, "frames");
            Assert.Equal("OK frames=2", RunTool("--extract", gif, outDir));
            using (Bitmap a = new Bitmap(Path.Combine(outDir, "frame_001.png")))
            using (Bitmap b = new Bitmap(Path.Combine(outDir, "frame_002.png")))
            {
                Assert.Equal(new Size(20, 10), a.Size);
                // Frame 1 is red because f2 sorts first. The tolerance of 8 allows for palette
                // rounding.
                Assert.True(Near(a.GetPixel(10, 5), Color.Red, 8));
                Assert.True(Near(b.GetPixel(10, 5), Color.Blue, 8));
            }
        }

        // ===== the window's three jobs =====
        [Fact]
        public void WindowMakeUsesDefaultsAndReportsFailure()
        {
            using (GifForm f = new GifForm())
            {
                // Redirecting output keeps the window's files inside the test directory.
                f.outDirOverride = Path.Combine(dir, "out");
                string gif = f.MakeGif(new string[] { Png("a.png", 400, 2, Color.Red), Png("b.png", 400, 2, Color.Lime) });
                Assert.Equal(f.outDirOverride, Path.GetDirectoryName(gif));
                byte[] raw = File.ReadAllBytes(gif);
                List<GifFrameInfo> info = GifOps.ReadInfo(raw);
                Assert.Equal(2, info.Count);
                Assert.Equal(200, info[1].DelayMs);
                // With no settings given, the window uses 200 ms per frame and loop count 0, which
                // loops forever.
                Assert.Equal(0, LoopCount(raw));
                Assert.Contains("帧数 2 · 尺寸 400x2 · 每帧 200ms", f.TestLog);

                string notImage = Path.Combine(dir, "note.png");
                File.WriteAllText(notImage, "not an image");
                // A file with a .png name but text content makes MakeGif return an empty string
                // rather than throw.
                Assert.Equal(string.Empty, f.MakeGif(new string[] { notImage }));
                Assert.Contains("合成失败", f.TestLog);
            }
        }

        [Fact]
        public void WindowSplitWritesFramesAndReportsFailure()
        {
            string gif = Path.Combine(dir, "cat.gif");
            // Two solid 4x4 frames, red then green, use disposal 1 and 100 ms each.
            File.WriteAllBytes(gif, BuildGif(4, 4, new Frame(0, 0, 4, 4, 1, 0x04, 10), new Frame(0, 0, 4, 4, 2, 0x04, 10)));
            using (GifForm f = new GifForm())
            {
                f.outDirOverride = Path.Combine(dir, "out");
                List<string> pngs = f.SplitGif(gif);
                Assert.Equal(2, pngs.Count);
                // Frames are numbered from 1 with three digits, inside a folder derived from the
                // GIF's base name.
                Assert.Equal(Path.Combine(f.outDirOverride, "cat_帧", "frame_002.png"), pngs[1]);
                Assert.True(File.Exists(pngs[1]));

                string tiny = Path.Combine(dir, "tiny.gif");
                File.WriteAllBytes(tiny, Encoding.ASCII.GetBytes("GIF89a"));
                // A six-byte header-only file and a missing file both yield an empty list, and the
                // failure is logged.
                Assert.Empty(f.SplitGif(tiny));
                Assert.Empty(f.SplitGif(Path.Combine(dir, "missing.gif")));
                Assert.Contains("拆帧失败", f.TestLog);
            }
        }

        [Fact]
        public void WindowInfoReportsSizeFramesAndTotalTime()
        {
            // A delay of 0 counts as 100 ms: 100 + 200 + 200 = 0.5 s.
            string gif = Path.Combine(dir, "info.gif");
            File.WriteAllBytes(gif, BuildGif(6, 5, new Frame(0, 0, 6, 5, 1, 0x04, 0),
                new Frame(0, 0, 6, 5, 2, 0x04, 20), new Frame(0, 0, 6, 5, 3, 0x04, 20)));
            using (GifForm f = new GifForm())
            {
                string text = f.GifInfoText(gif);
                Assert.Contains("文件：info.gif", text);
                // The separators are a multiplication sign and an ideographic space, and the
                // assertion matches them exactly.
                Assert.Contains("尺寸：6 × 5　帧数：3", text);
                Assert.Contains("总时长：0.5 秒", text);
            }
        }

        // ===== rules the jobs rest on =====
        [Fact]
        public void ManyColoursAreReducedWithinTolerance()
        {
            using (Bitmap a = new Bitmap(64, 64))
            {
                for (int y = 0; y < 64; y++)
                {
                    // R and G step by 4 (0–252) and B by 2, giving 4096 distinct colours for at
                    // most 256 palette entries. Pixel (63,63) is (252,252,252).
                    for (int x = 0; x < 64; x++) { a.SetPixel(x, y, Color.FromArgb(x * 4, y * 4, (x + y) * 2)); }
                }
                using (Bitmap b = new Bitmap(RoundTrip(a, "grad")))
                {
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 64; x++) { Assert.True(Near(a.GetPixel(x, y), b.GetPixel(x, y), 16), x + "," + y); }
                    }
                }
            }
        }

        [Fact]
        public void TransparentPixelsStayTransparent()
        {
            string frame;
            // The 32-bit ARGB format keeps alpha, so the right half starts fully transparent while
            // columns 0–3 are blue.
            using (Bitmap a = new Bitmap(8, 8, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(a))
                {
                    g.Clear(Color.Transparent);
                    g.FillRectangle(Brushes.Blue, 0, 0, 4, 8);
                }
                frame = RoundTrip(a, "half");
            }
            using (Bitmap b = new Bitmap(frame))
            {
                // Pixel (6,3) is in the untouched half and must come back with alpha 0. Blue must
                // survive exactly, not just nearly.
                Assert.Equal(0, b.GetPixel(6, 3).A);
                Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(1, 3).ToArgb());
            }
        }

        [Fact]
        public void DisposalTwoClearsAndThreeRestores()
        {
            // Red base; a green 2x2 patch at (0,0) with disposal 2; a blue pixel at (3,3) with
            // disposal 3; a last green pixel at (2,2).
            string gif = Path.Combine(dir, "dispose.gif");
            File.WriteAllBytes(gif, BuildGif(4, 4, new Frame(0, 0, 4, 4, 1, 0x04, 10), new Frame(0, 0, 2, 2, 2, 0x08, 10),
                new Frame(3, 3, 1, 1, 3, 0x0C, 10), new Frame(2, 2, 1, 1, 2, 0x04, 10)));
            List<string> pngs = GifOps.ExtractFrames(gif, Path.Combine(dir, "dispose"));
            Assert.Equal(4, pngs.Count);
            using (Bitmap third = new Bitmap(pngs[2]))
            using (Bitmap last = new Bitmap(pngs[3]))
            {
                // The green patch used disposal 2, so by frame three its area is cleared to
                // transparent, not to the red base. Outside it, (2,0) stays red.
                Assert.Equal(0, third.GetPixel(1, 1).A);
                Assert.Equal(Color.Red.ToArgb(), third.GetPixel(2, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), third.GetPixel(3, 3).ToArgb());
                // Frame three used disposal 3, so (3,3) returns to red. The earlier transparent
                // patch at (0,0) persists into the last frame.
                Assert.Equal(Color.Red.ToArgb(), last.GetPixel(3, 3).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), last.GetPixel(2, 2).ToArgb());
                Assert.Equal(0, last.GetPixel(0, 0).A);
            }
        }

        [Fact]
        public void NoisyImagePastLzwTableLimitRoundTripsExactly()
        {
            // 256 colours in random order: far more than 4096 codes, so the encoder clears its table
            // several times. Each colour has its own 5-bit cache slot in MapPixels, so none is
            // approximated.
            Random rnd = new Random(7);
            // The channel values take 8, 8 and 4 levels, so there are exactly 256 colours and each
            // one fits the palette. The fixed seed makes the noise the same on every run.
            using (Bitmap a = new Bitmap(128, 128, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        int i = rnd.Next(256);
                        a.SetPixel(x, y, Color.FromArgb((i >> 5) * 32, ((i >> 2) & 7) * 32, (i & 3) * 64));
                    }
                }
                using (Bitmap ours = new Bitmap(RoundTrip(a, "noise")))
                using (Bitmap gdi = new Bitmap(Path.Combine(dir, "noise.gif")))
                {
                    for (int y = 0; y < 128; y++)
                    {
                        for (int x = 0; x < 128; x++)
                        {
                            Assert.Equal(a.GetPixel(x, y).ToArgb(), ours.GetPixel(x, y).ToArgb());
                            Assert.Equal(a.GetPixel(x, y).ToArgb(), gdi.GetPixel(x, y).ToArgb());
                        }
                    }
                }
            }
        }
    }
}
