/*
 * Builds animated GIFs from picture files, splits GIFs into numbered PNG frames and reports a
 * GIF's size, frame count and duration, with the byte-level encoding and decoding done by GifOps.
 * The window's buttons open file dialogs and pass the chosen paths to MakeGif, SplitGif or
 * GifInfoText, which read the combo boxes, call GifOps and append results or errors to the log
 * box. GifSelfTest writes small GIFs byte by byte, then runs LZW round trips, encode, decode, GDI+
 * reading and the form's own methods, counting each check. Main picks self-test, batch make,
 * extract or the window from the first command-line argument.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GreenToolbox
{
    /// <summary>GIF动图工具箱 —— 图片序列合成 GIF、GIF 拆帧、动图信息。全程手写 GIF89a/LZW，离线本地处理。</summary>
    public class GifForm : Form
    {
        /// <summary>
        /// MakeGif maps these boxes by SelectedIndex, so the order of the items added below must
        /// stay in step with the switch and conditionals there.
        /// </summary>
        private ComboBox cmbDelay, cmbLoop, cmbWidth;
        private Button btnMake, btnSplit, btnInfo;
        private TextBox txtLog;
        private Label lblStatus;
        /// <summary>
        /// It is read on every MakeGif and SplitGif call, so it can be set after construction; the
        /// startup log line still shows OutDir() because the constructor runs before any override
        /// can be set.
        /// </summary>
        internal string outDirOverride; // 自测用：把输出导到临时目录，不污染「图片\GIF动图」

        public GifForm()
        {
            InitUi();
        }

        private void InitUi()
        {
            Text = "GIF动图工具箱 - 绿色工具箱";
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(34, 40, 36);
            ClientSize = new Size(720, 500);
            MinimumSize = new Size(720, 500);

            // x stays fixed as the left margin while y is a running cursor moved down after each
            // row of controls.
            int x = 16; int y = 14;
            Label intro = new Label(); intro.Text = "图片序列合成 GIF 动图 / GIF 拆成逐帧 PNG / 查看动图信息；全程本地处理，原文件不动";
            intro.Location = new Point(x, y); intro.AutoSize = true; intro.ForeColor = Color.FromArgb(120, 130, 124);
            Controls.Add(intro);
            y += 36;

            Label l1 = new Label(); l1.Text = "每帧时长"; l1.Location = new Point(x, y + 6); l1.AutoSize = true; Controls.Add(l1);
            cmbDelay = new ComboBox(); cmbDelay.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDelay.Items.AddRange(new object[] { "100 毫秒", "200 毫秒", "300 毫秒", "500 毫秒", "1000 毫秒" });
            // Index 1 makes 200 ms the default, which the self-test's form run depends on.
            cmbDelay.SelectedIndex = 1; cmbDelay.Location = new Point(x + 66, y + 2); cmbDelay.Size = new Size(110, 26); Controls.Add(cmbDelay);

            Label l2 = new Label(); l2.Text = "循环"; l2.Location = new Point(x + 190, y + 6); l2.AutoSize = true; Controls.Add(l2);
            cmbLoop = new ComboBox(); cmbLoop.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLoop.Items.AddRange(new object[] { "无限循环", "播 1 次", "播 3 次" });
            cmbLoop.SelectedIndex = 0; cmbLoop.Location = new Point(x + 226, y + 2); cmbLoop.Size = new Size(100, 26); Controls.Add(cmbLoop);

            Label l3 = new Label(); l3.Text = "宽度"; l3.Location = new Point(x + 342, y + 6); l3.AutoSize = true; Controls.Add(l3);
            cmbWidth = new ComboBox(); cmbWidth.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbWidth.Items.AddRange(new object[] { "保持原宽", "320 px", "480 px", "640 px" });
            cmbWidth.SelectedIndex = 0; cmbWidth.Location = new Point(x + 378, y + 2); cmbWidth.Size = new Size(110, 26); Controls.Add(cmbWidth);
            y += 44;

            btnMake = new Button(); btnMake.Text = "选图片合成 GIF…"; btnMake.Location = new Point(x, y); btnMake.Size = new Size(170, 38);
            btnMake.BackColor = Color.FromArgb(0, 145, 88); btnMake.ForeColor = Color.White; btnMake.FlatStyle = FlatStyle.Flat;
            btnMake.Click += new EventHandler(MakeClick); Controls.Add(btnMake);

            btnSplit = new Button(); btnSplit.Text = "选 GIF 拆帧…"; btnSplit.Location = new Point(x + 186, y); btnSplit.Size = new Size(150, 38);
            btnSplit.Click += new EventHandler(SplitClick); Controls.Add(btnSplit);

            btnInfo = new Button(); btnInfo.Text = "查看 GIF 信息…"; btnInfo.Location = new Point(x + 352, y); btnInfo.Size = new Size(150, 38);
            btnInfo.Click += new EventHandler(InfoClick); Controls.Add(btnInfo);
            y += 52;

            txtLog = new TextBox(); txtLog.Multiline = true; txtLog.ScrollBars = ScrollBars.Vertical; txtLog.ReadOnly = true;
            txtLog.Location = new Point(x, y); txtLog.Size = new Size(688, 250);
            Controls.Add(txtLog);
            y += 262;

            lblStatus = new Label(); lblStatus.Text = "提示：GIF 最多 256 色（照片会有轻微色阶）；PNG 的透明区域会保留；输出到「图片\\GIF动图」。";
            lblStatus.Location = new Point(x, y); lblStatus.AutoSize = true; lblStatus.ForeColor = Color.FromArgb(120, 130, 124);
            Controls.Add(lblStatus);

            Log("点下面的按钮开始：合成 GIF / 拆帧 / 看信息");
            Log("支持 PNG、JPG、BMP、GIF（GIF 取第一帧）；PNG 的透明区域会保留");
            // This shows the real destination at startup; outDirOverride cannot be set yet.
            Log("输出目录：" + OutDir());
            Log("");
        }

        internal static string OutDir()
        {
            // The Pictures folder is used when it resolves and exists; otherwise the Desktop is
            // the base.
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            // Only the path is built here; MakeGif creates the folder on demand.
            return Path.Combine(dir, "GIF动图");
        }

        private void Log(string line)
        {
            // A multiline TextBox breaks lines on CRLF, so each call adds one visible line.
            txtLog.AppendText(line + "\r\n");
        }

        // ===== 合成 GIF =====
        private void MakeClick(object sender, EventArgs e)
        {
            // The dialog is disposed when the using block ends; cancelling returns before anything
            // is logged or written.
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择图片（可多选，按文件名自然顺序合成）";
                ofd.Multiselect = true;
                ofd.Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";
                if (ofd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // FileNames holds every selected path in the dialog's order; MakeGif re-sorts
                // them.
                MakeGif(ofd.FileNames);
            }
        }

        /// <summary>合成 GIF 并返回产物路径（供自测直接调用）。</summary>
        internal string MakeGif(string[] files)
        {
            // Array.Sort works in place, so the caller's array is reordered too; with natural
            // comparison "图2.png" comes before "图10.png".
            Array.Sort(files, new Comparison<string>(GifOps.NaturalCompare));
            // Index 0, and any index the switch does not list, keeps 100 ms.
            int delayMs = 100;
            switch (cmbDelay.SelectedIndex)
            {
                case 1: delayMs = 200; break;
                case 2: delayMs = 300; break;
                case 3: delayMs = 500; break;
                case 4: delayMs = 1000; break;
            }
            // Index 0 gives 0 (the infinite choice in the list), index 1 gives 1 and index 2 gives
            // 3.
            int loop = cmbLoop.SelectedIndex == 0 ? 0 : (cmbLoop.SelectedIndex == 1 ? 1 : 3);
            // Zero means keep the source width; indexes 1 to 3 give 320, 480 and 640 pixels.
            int fitWidth = cmbWidth.SelectedIndex == 0 ? 0 : (cmbWidth.SelectedIndex == 1 ? 320 : (cmbWidth.SelectedIndex == 2 ? 480 : 640));

            // An existing folder is reused; CreateDirectory is only reached when it is missing.
            string outDir = outDirOverride != null ? outDirOverride : OutDir();
            if (!Directory.Exists(outDir))
            {
                Directory.CreateDirectory(outDir);
            }
            // The name carries the time to the second, for example 动图_20240101_120000.gif style,
            // so each run in a new second gets a new file.
            string outPath = Path.Combine(outDir, "动图_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".gif");
            int frames, w, h;
            try
            {
                // EncodeGif reports the frame count and final dimensions through the out
                // parameters, which the log line below uses.
                GifOps.EncodeGif(files, outPath, delayMs, loop, fitWidth, out frames, out w, out h);
            }
            catch (Exception ex)
            {
                Log("合成失败：" + ex.Message);
                // An empty string signals failure to callers; the self-test checks its length
                // before using the path.
                return string.Empty;
            }
            // The size is read only after a successful encode; dividing by 1024 truncates, so 1500
            // bytes logs as 1KB.
            long size = new FileInfo(outPath).Length;
            Log("已合成：" + outPath);
            Log("  帧数 " + frames + " · 尺寸 " + w + "x" + h + " · 每帧 " + delayMs + "ms · 体积 " + (size / 1024) + "KB");
            Log("");
            return outPath;
        }

        // ===== 拆帧 =====
        private void SplitClick(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择 GIF 文件";
                ofd.Filter = "GIF 动图 (*.gif)|*.gif";
                if (ofd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                SplitGif(ofd.FileName);
            }
        }

        /// <summary>
        /// Frames go to a base path beside other output, for example clip.gif gives a base of
        /// clip_帧 in the output folder; failures are logged and an empty list is returned.
        /// </summary>
        internal List<string> SplitGif(string gifPath)
        {
            string outDir = outDirOverride != null ? outDirOverride : OutDir();
            string outBase = Path.Combine(outDir, Path.GetFileNameWithoutExtension(gifPath) + "_帧");
            List<string> outs;
            try
            {
                outs = GifOps.ExtractFrames(gifPath, outBase);
            }
            catch (Exception ex)
            {
                Log("拆帧失败：" + ex.Message);
                return new List<string>();
            }
            Log("已拆出 " + outs.Count + " 帧到：" + outBase);
            Log("");
            return outs;
        }

        // ===== GIF 信息 =====
        private void InfoClick(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "选择 GIF 文件";
                ofd.Filter = "GIF 动图 (*.gif)|*.gif";
                if (ofd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // Any exception from reading or parsing, including an empty frame list, is
                    // caught below and logged instead of closing the window.
                    Log(GifInfoText(ofd.FileName));
                }
                catch (Exception ex)
                {
                    Log("读取信息失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the whole file once, then builds a four-line summary from the parsed frame list
        /// and the byte count; exceptions are left to the caller.
        /// </summary>
        internal string GifInfoText(string gifPath)
        {
            byte[] raw = File.ReadAllBytes(gifPath);
            List<GifFrameInfo> info = GifOps.ReadInfo(raw);
            // info[0] needs at least one parsed frame; an empty list throws here and the caller's
            // handler logs it.
            int w = info[0].Width, h = info[0].Height;
            int totalMs = 0;
            foreach (GifFrameInfo f in info)
            {
                // A zero or negative delay counts as 100 ms; three frames of 200, 0 and 200 ms
                // total 500 ms, shown as 0.5 seconds.
                totalMs += (f.DelayMs <= 0 ? 100 : f.DelayMs);
            }
            StringBuilder b = new StringBuilder();
            b.AppendLine("文件：" + Path.GetFileName(gifPath));
            b.AppendLine("尺寸：" + w + " × " + h + "　帧数：" + info.Count);
            // The per-frame figure is the first frame's raw delay, not the substituted 100 ms
            // value.
            b.AppendLine("总时长：" + (totalMs / 1000.0).ToString("0.0") + " 秒（每帧约 " + info[0].DelayMs + "ms）");
            b.AppendLine("体积：" + (raw.Length / 1024) + " KB");
            return b.ToString();
        }

        internal string TestLog
        {
            // Exposes everything logged so far, so a caller can inspect the form's output without
            // showing it.
            get { return txtLog.Text; }
        }
    }

    // ==========================================================
    // 自测：关键路径单独跑一遍验收
    // 运行：giftool.exe --selftest
    // ==========================================================
    public static class GifSelfTest
    {
        /// <summary>
        /// Static counters and lines shared by Check and Run; Run resets them at its start so
        /// repeated runs do not accumulate.
        /// </summary>
        private static int _pass = 0, _fail = 0;
        private static List<string> _lines = new List<string>();

        /// <summary>手写一个交织（隔行）的图，验证解码器能读。</summary>
        private static byte[] BuildInterlacedGif()
        {
            // A 4-by-8 image lets eight rows cover all four interlace passes, with one palette
            // colour per row.
            int w = 4, h = 8;
            List<byte> g = new List<byte>();
            g.AddRange(Encoding.ASCII.GetBytes("GIF89a"));
            // Width and height are 16-bit little-endian values; the high bytes are zero, so both
            // must stay below 256 here.
            g.Add((byte)w); g.Add(0); g.Add((byte)h); g.Add(0);
            // In the GIF packed field the low three bits 2 give 2^(2+1) = 8 table entries,
            // matching the eight colours written below.
            g.Add(0x82); // 有全局表，2bit
            // Background colour index and pixel aspect ratio, both zero.
            g.Add(0); g.Add(0);
            // 8 色全局表
            for (int i = 0; i < 8; i++) { g.Add((byte)(i * 30)); g.Add((byte)(255 - i * 30)); g.Add((byte)(i * 10)); }
            // GCE：延时 10
            g.Add(0x21); g.Add(0xF9); g.Add(4); g.Add(0x04);
            // The delay is in hundredths of a second, so 10 means 100 ms.
            g.Add(10); g.Add(0);
            // Transparent index 0 is ignored because flag 0x04 has no transparency bit; the next
            // zero ends the extension.
            g.Add(0);
            g.Add(0);
            // 图像描述符（交织）
            g.Add(0x2C); g.Add(0); g.Add(0); g.Add(0); g.Add(0);
            g.Add((byte)w); g.Add(0);
            g.Add((byte)h); g.Add(0);
            g.Add(0x40); // 无局部表 + 交织
            // LZW minimum code size 3 matches the eight-entry table, so indexes 0 to 7 are literal
            // codes.
            g.Add(3);
            // Stored row p holds display row displayRows[p], which is the GIF interlace order for 8
            // rows (pass 1 row 0, pass 2 row 4, pass 3 rows 2 and 6, pass 4 the odd rows). Each
            // row's index equals its display row, so a correct decoder shows colour y on row y.
            int[] displayRows = { 0, 4, 2, 6, 1, 3, 5, 7 };
            // idx is in stored order, so row p of the buffer holds the colour of display row
            // displayRows[p].
            byte[] idx = new byte[w * h];
            for (int p = 0; p < displayRows.Length; p++)
            {
                for (int x = 0; x < w; x++)
                {
                    idx[p * w + x] = (byte)displayRows[p];
                }
            }
            // LzwEncode returns length-prefixed sub-blocks, the same layout Run unpacks before
            // decoding.
            g.AddRange(GifOps.LzwEncode(idx, 3));
            // 0x3B is the GIF trailer that closes the file.
            g.Add(0x3B);
            return g.ToArray();
        }

        /// <summary>两帧小动图（块级、带丢弃方式与矩形补丁），验证块级解码 + 帧局部坐标。</summary>
        private static byte[] BuildRectGif()
        {
            // Builds an 8-by-8 canvas with a full red first frame and a 4-by-4 green patch at
            // (2,2) whose top-left pixel is transparent.
            List<byte> g = new List<byte>();
            g.AddRange(Encoding.ASCII.GetBytes("GIF89a"));
            // Logical screen of 8 by 8, little-endian.
            g.Add(8); g.Add(0); g.Add(8); g.Add(0);
            g.Add(0x81); g.Add(0); g.Add(0); // 4 色全局表
            // 0 黑 · 1 红 · 2 绿 · 3 白
            g.AddRange(new byte[] { 0, 0, 0, 255, 0, 0, 0, 255, 0, 255, 255, 255 });
            // —— 底帧 8×8 红底 ——
            byte[] baseFrame = new byte[8 * 8];
            for (int i = 0; i < baseFrame.Length; i++) { baseFrame[i] = 1; }
            AddRectFrame(g, 0, 0, 8, 8, 0x04, 0, baseFrame); // 丢弃方式 1
            // —— 补丁 4×4 在 (2,2)，绿底 + 透明缺口 ——
            byte[] patchFrame = new byte[4 * 4];
            for (int i = 0; i < patchFrame.Length; i++) { patchFrame[i] = 2; }
            patchFrame[0] = 0; // 左上角透明（透出底帧）
            AddRectFrame(g, 2, 2, 4, 4, 0x05, 0, patchFrame); // 丢弃方式 1，透明色 0
            g.Add(0x3B);
            return g.ToArray();
        }

        /// <summary>
        /// Appends one graphic control extension, one image descriptor and LZW data; gceFlag
        /// carries disposal and transparency bits and transIndex names the transparent colour.
        /// </summary>
        private static void AddRectFrame(List<byte> g, int left, int top, int w, int h,
            int gceFlag, int transIndex, byte[] idx)
        {
            g.Add(0x21); g.Add(0xF9); g.Add(4);
            g.Add((byte)gceFlag);
            // Each frame gets a 10 (100 ms) delay.
            g.Add(10); g.Add(0);
            g.Add((byte)transIndex);
            g.Add(0);
            g.Add(0x2C);
            // Each coordinate is split low byte first; a left of 300 would write 0x2C then 0x01.
            g.Add((byte)(left & 0xFF)); g.Add((byte)(left >> 8));
            g.Add((byte)(top & 0xFF)); g.Add((byte)(top >> 8));
            g.Add((byte)(w & 0xFF)); g.Add((byte)(w >> 8));
            g.Add((byte)(h & 0xFF)); g.Add((byte)(h >> 8));
            g.Add(0); // 无局部表
            // Code size 2 fits the four global colours, so idx values must stay within 0 to 3.
            g.Add(2);
            g.AddRange(GifOps.LzwEncode(idx, 2));
        }

        /// <summary>
        /// Formats bytes as upper-case hex pairs joined by spaces, for example 0x44 and 0x14 become
        /// "44 14", the form the byte checks compare against.
        /// </summary>
        private static string Hex(List<byte> data)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < data.Count; i++)
            {
                if (i > 0) { s.Append(' '); }
                s.Append(data[i].ToString("X2"));
            }
            return s.ToString();
        }

        private static void Check(string name, object got, object want)
        {
            // Values are compared through ToString, so a byte 0x3B and an int 0x3B both become
            // "59" and match, and bools compare as "True"; null counts as an empty string.
            bool ok = string.Equals((got == null ? "" : got.ToString()), (want == null ? "" : want.ToString()));
            if (ok) { _pass++; _lines.Add("  [ok] " + name); }
            else { _fail++; _lines.Add("  [!!] " + name + "  got=" + got + " want=" + want); }
        }

        /// <summary>运行全部自测并写结果，返回失败数（0 = 全通过）。</summary>
        public static int Run(string dir)
        {
            // Resetting here keeps counts from one Run from leaking into the next.
            _pass = 0; _fail = 0; _lines = new List<string>();
            _lines.Add("GIF动图工具箱 自测 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Eight hex characters from a new GUID give each run its own folder, under the temp
            // path when no directory is passed.
            string baseDir = Path.Combine(string.IsNullOrEmpty(dir) ? Path.GetTempPath() : dir,
                "gt-gif-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(baseDir);

                // —— LZW 自洽 ——
                byte[] idx = { 0, 1, 2, 1, 1, 3, 3, 2, 0, 0, 1, 2, 3, 3, 3, 0 };
                // Code size 2 covers the values 0 to 3 in idx.
                List<byte> blocks = GifOps.LzwEncode(idx, 2);
                List<byte> inner = new List<byte>();
                int p = 0;
                // Each sub-block starts with its length; the loop copies only payload bytes and
                // stops at a zero length, giving the raw code stream LzwDecode expects.
                while (p < blocks.Count)
                {
                    int n = blocks[p]; p++;
                    if (n == 0) { break; }
                    for (int k = 0; k < n; k++) { inner.Add(blocks[p + k]); }
                    p += n;
                }
                byte[] dec = GifOps.LzwDecode(inner.ToArray(), 2, idx.Length);
                // The decoder may return more than requested, so only the first idx.Length bytes
                // are compared.
                bool same = dec.Length >= idx.Length;
                for (int i = 0; i < idx.Length && same; i++)
                {
                    if (dec[i] != idx[i]) { same = false; }
                }
                Check("LZW 往返一致", same, true);
                // 16 像素 2bit 标准码流
                Check("LZW 码流与标准字节一致(16 像素)", Hex(inner), "44 14 31 23 60 B2 06 28");

                // 大一点的样本
                byte[] big = new byte[5000];
                // (i*7)%16 cycles through all 16 values, which needs a 4-bit minimum code size.
                for (int i = 0; i < big.Length; i++) { big[i] = (byte)((i * 7) % 16); }
                List<byte> blocks2 = GifOps.LzwEncode(big, 4);
                List<byte> inner2 = new List<byte>();
                p = 0;
                while (p < blocks2.Count) { int n = blocks2[p]; p++; if (n == 0) break; for (int k = 0; k < n; k++) inner2.Add(blocks2[p + k]); p += n; }
                byte[] dec2 = GifOps.LzwDecode(inner2.ToArray(), 4, big.Length);
                bool same2 = dec2.Length >= big.Length;
                for (int i = 0; i < big.Length && same2; i++) { if (dec2[i] != big[i]) { same2 = false; } }
                Check("LZW 5000 字节往返", same2, true);

                // 200 像素样本的码流校验
                byte[] idx3 = new byte[200];
                // Values 0 to 7 under code size 4 exercise a code size wider than the data needs.
                for (int i = 0; i < idx3.Length; i++) { idx3[i] = (byte)(i % 8); }
                List<byte> blocks3 = GifOps.LzwEncode(idx3, 4);
                List<byte> inner3 = new List<byte>();
                p = 0;
                while (p < blocks3.Count) { int n = blocks3[p]; p++; if (n == 0) break; for (int k = 0; k < n; k++) inner3.Add(blocks3[p + k]); p += n; }
                // The expected string fixes the encoder's exact output, so any change to how codes
                // are packed makes this check fail even if round trips still pass.
                Check("LZW 码流与标准字节一致(200 像素)", Hex(inner3), "10 04 31 48 31 47 52 8B 75 BD D9 F4 75 22 17 6E A0 67 AA 69 D9 A2 24 7C 8E F3 EA C6 34 8B DB B2 5E BF B9 DB 6F 07 34 45 00");

                // —— 合成 3 帧 16×16 GIF ——
                Color[] colors = { Color.Red, Color.Lime, Color.Blue };
                string[] pngs = new string[colors.Length];
                for (int i = 0; i < colors.Length; i++)
                {
                    pngs[i] = Path.Combine(baseDir, "img" + (i + 1) + ".png");
                    // Each picture is a solid 16-by-16 colour, so any single pixel identifies its
                    // frame.
                    using (Bitmap b = new Bitmap(16, 16))
                    {
                        using (Graphics g = Graphics.FromImage(b)) { g.Clear(colors[i]); }
                        b.Save(pngs[i], ImageFormat.Png);
                    }
                }
                string gifPath = Path.Combine(baseDir, "out.gif");
                int frames, w, h;
                // 200 ms per frame, loop value 0 and width 0, which keeps the 16-pixel width.
                GifOps.EncodeGif(pngs, gifPath, 200, 0, 0, out frames, out w, out h);
                Check("GIF 已生成", File.Exists(gifPath) && new FileInfo(gifPath).Length > 100, true);
                Check("帧数", frames, 3);
                Check("尺寸", w + "x" + h, "16x16");

                // —— 文件结构 ——
                byte[] raw = File.ReadAllBytes(gifPath);
                Check("文件头 GIF89a", Encoding.ASCII.GetString(raw, 0, 6), "GIF89a");
                // raw[raw.Length - 1] is a byte and 0x3B an int; Check's ToString comparison makes
                // them equal.
                Check("有文件尾 0x3B", raw[raw.Length - 1], 0x3B);
                List<GifFrameInfo> info = GifOps.ReadInfo(raw);
                Check("解析帧数", info.Count, 3);
                Check("解析尺寸", info[0].Width + "x" + info[0].Height, "16x16");
                Check("解析每帧时长", info[0].DelayMs, 200);

                // —— 拆回逐帧 PNG 并逐像素比对 ——
                string outBase = Path.Combine(baseDir, "frames");
                List<string> pngsOut = GifOps.ExtractFrames(gifPath, outBase);
                Check("拆出 3 帧", pngsOut.Count, 3);
                for (int i = 0; i < pngsOut.Count; i++)
                {
                    using (Bitmap b = new Bitmap(pngsOut[i]))
                    {
                        // The centre pixel is tested with a tolerance of 8 per channel, allowing
                        // small colour shifts from palette reduction.
                        Color c = b.GetPixel(8, 8);
                        bool ok = Math.Abs(c.R - colors[i].R) <= 8 && Math.Abs(c.G - colors[i].G) <= 8 && Math.Abs(c.B - colors[i].B) <= 8;
                        Check("第 " + (i + 1) + " 帧颜色正确", ok, true);
                    }
                }

                // —— GDI+ 自己读一遍，确认标准解码器也认 ——
                int gdiFrames = 0; bool gdiColorsOk = true;
                // The stream stays open while the image is in use, as GDI+ requires for images
                // loaded from a stream.
                using (FileStream fs = new FileStream(gifPath, FileMode.Open, FileAccess.Read))
                using (Image img = Image.FromStream(fs))
                {
                    FrameDimension dim = new FrameDimension(img.FrameDimensionsList[0]);
                    gdiFrames = img.GetFrameCount(dim);
                    // The loop is capped at colors.Length, so extra decoded frames would not index
                    // past the colour list.
                    for (int i = 0; i < gdiFrames && i < colors.Length; i++)
                    {
                        img.SelectActiveFrame(dim, i);
                        using (Bitmap fr = new Bitmap(img))
                        {
                            Color c = fr.GetPixel(8, 8);
                            if (Math.Abs(c.R - colors[i].R) > 8 || Math.Abs(c.G - colors[i].G) > 8 || Math.Abs(c.B - colors[i].B) > 8) { gdiColorsOk = false; }
                        }
                    }
                }
                Check("GDI+ 能读出 3 帧", gdiFrames, 3);
                Check("GDI+ 读出的颜色正确", gdiColorsOk, true);

                // —— 宽度变化 ——
                string smallGif = Path.Combine(baseDir, "small.gif");
                // A fit width of 8 on 16-by-16 input must give 8 by 8, so the height is expected
                // to scale with the width.
                GifOps.EncodeGif(pngs, smallGif, 100, 0, 8, out frames, out w, out h);
                Check("缩放后宽 8", w, 8);
                Check("缩放后高 8", h, 8);

                // —— 排序 ——
                Check("自然排序 2<10", GifOps.NaturalCompare("图2.png", "图10.png") < 0, true);
                Check("自然排序 1<2", GifOps.NaturalCompare("a1.png", "a2.png") < 0, true);

                // —— 块级解码：透明色 + 矩形补丁 ——
                string rectGif = Path.Combine(baseDir, "rect.gif");
                // The hand-built bytes are written to disk so ExtractFrames reads them the same
                // way as a real file.
                File.WriteAllBytes(rectGif, BuildRectGif());
                List<string> rectFrames = GifOps.ExtractFrames(rectGif, Path.Combine(baseDir, "rectout"));
                Check("矩形帧拆出 2 帧", rectFrames.Count, 2);
                if (rectFrames.Count == 2)
                {
                    using (Bitmap f1 = new Bitmap(rectFrames[0]))
                    using (Bitmap f2 = new Bitmap(rectFrames[1]))
                    {
                        // The second output is expected at full canvas size, not the 4-by-4 patch
                        // size, so frames are composed onto the canvas.
                        Check("矩形帧画布尺寸", f2.Width + "x" + f2.Height, "8x8");
                        Color cOut = f2.GetPixel(0, 0);      // 补丁外：底帧红
                        Color cGap = f2.GetPixel(2, 2);      // 补丁透明缺口 → 透出底帧红
                        Color cPatch = f2.GetPixel(3, 3);    // 补丁内：绿
                        Check("补丁外保留底帧", cOut.R > 200 && cOut.G < 60, true);
                        Check("透明像素透出底帧", cGap.R > 200 && cGap.G < 60, true);
                        Check("补丁像素已覆盖", cPatch.G > 200 && cPatch.R < 60, true);
                        // 第一帧应是整幅红
                        Color c0 = f1.GetPixel(0, 0);
                        Check("首帧整幅为红", c0.R > 200 && c0.G < 60, true);
                    }
                }

                // —— 块级解码：交织（隔行） ——
                string interlacedGif = Path.Combine(baseDir, "inter.gif");
                File.WriteAllBytes(interlacedGif, BuildInterlacedGif());
                List<string> interlacedFrames = GifOps.ExtractFrames(interlacedGif, Path.Combine(baseDir, "interout"));
                // Exactly one frame is expected; any other count fails the check without opening a
                // file.
                bool interOk = interlacedFrames.Count == 1;
                if (interOk)
                {
                    using (Bitmap b = new Bitmap(interlacedFrames[0]))
                    {
                        // A size other than 4 by 8 fails at once; otherwise row y must show
                        // palette entry y, with red y*30 and green 255-y*30.
                        if (b.Width != 4 || b.Height != 8) { interOk = false; }
                        for (int y = 0; y < 8 && interOk; y++)
                        {
                            Color c = b.GetPixel(0, y);
                            // 颜色应该就是它自己的行（按显示高回放，而不是按存储顺序）
                            if (c.R != y * 30 || c.G != 255 - y * 30) { interOk = false; }
                        }
                    }
                }
                Check("隔行 GIF 行序正确", interOk, true);

                // —— GifForm 合成与拆帧全链路 ——
                using (GifForm f = new GifForm())
                {
                    // The override is set before any call, and the untouched combo boxes give 200
                    // ms, the infinite choice and the original width.
                    f.outDirOverride = Path.Combine(baseDir, "formout");
                    Directory.CreateDirectory(f.outDirOverride);
                    // pngs is already in natural order, so MakeGif's in-place sort leaves it
                    // unchanged.
                    string gifOut = f.MakeGif(pngs);
                    Check("Form 合成产物存在", gifOut.Length > 0 && File.Exists(gifOut), true);
                    List<string> pngsF = f.SplitGif(gifOut);
                    Check("Form 拆帧数量", pngsF.Count, 3);
                    string info2 = f.GifInfoText(gifOut);
                    // GifInfoText writes the frame count as 帧数：3 for this three-frame file.
                    Check("Form 信息含帧数", info2.Contains("帧数：3"), true);
                }
            }
            catch (Exception ex)
            {
                // An exception counts as one failure and skips every check after the point where
                // it was thrown.
                _fail++;
                _lines.Add("  [!!] 自测中途异常：" + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                // Only the run's own folder is deleted, whether or not the run failed; a directory
                // passed in by the caller keeps its other files.
                try { Directory.Delete(baseDir, true); } catch { }
            }

            _lines.Add("");
            // The summary counts every check; for example 30 passes and 2 failures give 32 items.
            _lines.Add(_fail == 0 ? ("结果：共 " + (_pass + _fail) + " 项，全部通过 ✓") : ("结果：共 " + (_pass + _fail) + " 项，通过 " + _pass + "，失败 " + _fail + " ✗"));
            string report = string.Join("\r\n", _lines.ToArray());
            Console.WriteLine(report);
            try
            {
                // The report goes to the current directory as UTF-8 with a byte-order mark; a
                // write failure is ignored so the console report still stands.
                File.WriteAllText(Path.Combine(Directory.GetCurrentDirectory(), "selftest-gif.txt"), report, new UTF8Encoding(true));
            }
            catch { }
            // Returns 0 when every check passed and 1 otherwise, which Main passes on as the
            // process exit code.
            return _fail == 0 ? 0 : 1;
        }
    }

    /// <summary>
    /// Chooses between the self-test, batch make, batch extract and the window from the
    /// command-line arguments.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and the common file dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            if (args != null && args.Length > 0 && args[0] == "--selftest")
            {
                // Environment.Exit ends the process with the self-test result, so no window opens;
                // a second argument chooses the base folder.
                Environment.Exit(GifSelfTest.Run(args.Length >= 2 ? args[1] : null));
            }
            // 批量合成：--make 输出.gif 宽度 每帧毫秒 循环次数 图1 图2 …
            // 例：--make out.gif 320 100 0 <目录里所有图>
            if (args != null && args.Length >= 6 && args[0] == "--make")
            {
                string outPath = args[1];
                // int.Parse throws on a non-numeric width, delay or loop value, and nothing here
                // catches it.
                int fitW = int.Parse(args[2]);
                int delayMs = int.Parse(args[3]);
                int loop = int.Parse(args[4]);
                // Every argument from the sixth onward is an input file, so at least one is
                // required by the length check.
                string[] files = new string[args.Length - 5];
                Array.Copy(args, 5, files, 0, files.Length);
                // Files are sorted the same natural way as in the form, so batch output matches
                // window output.
                Array.Sort(files, new Comparison<string>(GifOps.NaturalCompare));
                int fr, w, h;
                GifOps.EncodeGif(files, outPath, delayMs, loop, fitW, out fr, out w, out h);
                Console.WriteLine("OK frames=" + fr + " size=" + w + "x" + h + " bytes=" + new FileInfo(outPath).Length);
                return;
            }
            // 拆帧：--extract 输入.gif 输出目录
            if (args != null && args.Length >= 3 && args[0] == "--extract")
            {
                // Frames are written under the given base path and only the count is printed.
                List<string> outs = GifOps.ExtractFrames(args[1], args[2]);
                Console.WriteLine("OK frames=" + outs.Count);
                return;
            }
            // Reached only when no recognised command matched, including with no arguments at all.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GifForm());
        }
    }
}
