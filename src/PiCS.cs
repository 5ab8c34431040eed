/*
 * Keeps the program's settings in static fields backed by a key=value text file. It also lets the
 * user drag two rectangles across all screens to mark a findings area and an opinion area, and
 * splits report text at findings, opinion and signature headings so the two bodies can be swapped
 * and put back. Cfg.Load fills the fields from the file, and Cfg.Save writes them back with
 * rectangles in the four-number form ParseRect reads. ScreenPicker leaves its result in Rect1,
 * Rect2, Step and Cancelled after it closes. Doc.Merge needs the Parts that Doc.Split returned,
 * because it reuses that record's Prefix, MidLabel and Tail around the new text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PacsHelper
{
    // ---------------- 配置 ----------------
    public static class Cfg
    {
        /// <summary>
        /// Default settings path under the roaming application data folder; Load replaces it when
        /// the override variable is set, so a later Save writes to that override path as well.
        /// </summary>
        public static string FilePath = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "RadiologyReportSystem"), "pacs_rects.ini");

        /// <summary>
        /// Four-number rectangles as returned by ParseRect; null means not set, and Save then
        /// leaves out all five keys for that side.
        /// </summary>
        public static int[] Finding = null;
        public static int[] Opinion = null;
        public static string FindingCh = "win";
        public static string OpinionCh = "win";
        public static int FindingPrio = 0;
        public static int OpinionPrio = 0;
        public static string FindingProc = "";
        public static string OpinionProc = "";
        public static string FindingCls = "";
        public static string OpinionCls = "";
        public static string Mode = "multi";
        public static string Channel = "win";
        public static int Empty = 0;
        public static string AssistMode = "paste";
        public static string PendingF = "";
        public static string PendingG = "";
        public static int NeedAssist = 0;
        public static string LastGood = "";
        /// <summary>
        /// Window handles are kept as numbers so they round-trip through the text file via
        /// long.TryParse.
        /// </summary>
        public static long FindingHwnd = 0;
        public static long OpinionHwnd = 0;

        public static void Load()
        {
            try
            {
                string over = Environment.GetEnvironmentVariable("RRS_PACS_CFG");
                if (!string.IsNullOrWhiteSpace(over)) FilePath = over.Trim();
                // A missing file leaves every field at its current value and raises no error.
                if (!File.Exists(FilePath)) return;
                // Removes any byte-order mark character, turns CR into LF and tabs into spaces; a
                // CRLF becomes two LFs, and the empty line this creates is skipped below.
                string text = File.ReadAllText(FilePath, Encoding.UTF8).Replace("\uFEFF", "").Replace("\r", "\n").Replace("\t", " ");
                foreach (string raw in text.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    // A line with two or more '=' signs is read as several space-separated pairs,
                    // e.g. "mode=multi empty=1" sets mode and empty separately; a line with one
                    // pair keeps its inner spaces in the value.
                    if (line.IndexOf('=') != line.LastIndexOf('=') && line.LastIndexOf('=') > 0 && line.IndexOf('=') >= 0)
                    {
                        foreach (string tok in line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            ApplyKV(tok);
                        continue;
                    }
                    ApplyKV(line);
                }
            }
            catch (Exception e) { Log.Ex("Cfg.Load", e); }
        }

        /// <summary>
        /// Splits at the first '=', so a value may itself contain '='; a line with no key (eq &lt;=
        /// 0) is ignored, keys match in any case, unknown keys are dropped, and numeric keys keep
        /// their old value when the number doesn't parse.
        /// </summary>
        private static void ApplyKV(string s)
        {
            int eq = s.IndexOf('=');
            if (eq <= 0) return;
            string k = s.Substring(0, eq).Trim().ToLower();
            string v = s.Substring(eq + 1).Trim();
            if (k == "finding_rect") { Finding = ParseRect(v); return; }
            if (k == "opinion_rect") { Opinion = ParseRect(v); return; }
            if (k == "finding_ch") { FindingCh = v; return; }
            if (k == "opinion_ch") { OpinionCh = v; return; }
            if (k == "finding_prio") { int n; if (int.TryParse(v, out n)) FindingPrio = n; return; }
            if (k == "opinion_prio") { int n; if (int.TryParse(v, out n)) OpinionPrio = n; return; }
            if (k == "finding_proc") { FindingProc = v; return; }
            if (k == "opinion_proc") { OpinionProc = v; return; }
            if (k == "finding_cls") { FindingCls = v; return; }
            if (k == "opinion_cls") { OpinionCls = v; return; }
            // These four values are stored lowercased whatever their case in the file.
            if (k == "mode") { Mode = v.ToLower(); return; }
            if (k == "channel") { Channel = v.ToLower(); return; }
            if (k == "empty") { int n; if (int.TryParse(v, out n)) Empty = n; return; }
            if (k == "assist_mode") { AssistMode = v.ToLower(); return; }
            if (k == "pending_f") { PendingF = v; return; }
            if (k == "pending_g") { PendingG = v; return; }
            if (k == "need_assist") { int n; if (int.TryParse(v, out n)) NeedAssist = n; return; }
            if (k == "last_good") { LastGood = v.ToLower(); return; }
            if (k == "finding_hwnd") { long n; if (long.TryParse(v, out n)) FindingHwnd = n; return; }
            if (k == "opinion_hwnd") { long n; if (long.TryParse(v, out n)) OpinionHwnd = n; return; }
        }
        /// <summary>
        /// Rewrites the whole file with CRLF line ends; like Load, it logs errors instead of
        /// throwing them.
        /// </summary>
        public static void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(FilePath);
                // GetDirectoryName gives an empty string for a bare file name, and then no folder
                // is created.
                if (dir != "" && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                sb.Append("mode=").Append(Mode).Append("\r\n");
                sb.Append("channel=").Append(Channel).Append("\r\n");
                sb.Append("empty=").Append(Empty).Append("\r\n");
                sb.Append("assist_mode=").Append(AssistMode).Append("\r\n");
                sb.Append("pending_f=").Append(PendingF).Append("\r\n");
                sb.Append("pending_g=").Append(PendingG).Append("\r\n");
                sb.Append("need_assist=").Append(NeedAssist).Append("\r\n");
                sb.Append("last_good=").Append(LastGood).Append("\r\n");
                sb.Append("finding_hwnd=").Append(FindingHwnd).Append("\r\n");
                sb.Append("opinion_hwnd=").Append(OpinionHwnd).Append("\r\n");
                // Per-side keys are written only for a side that has a rectangle, so setting
                // Finding to null also drops finding_ch, finding_prio, finding_proc and
                // finding_cls from the file.
                if (Finding != null)
                { sb.Append("finding_rect=").Append(Join(Finding)).Append("\r\n"); sb.Append("finding_ch=").Append(FindingCh).Append("\r\n"); sb.Append("finding_prio=").Append(FindingPrio).Append("\r\n"); sb.Append("finding_proc=").Append(FindingProc).Append("\r\n"); sb.Append("finding_cls=").Append(FindingCls).Append("\r\n"); }
                if (Opinion != null)
                { sb.Append("opinion_rect=").Append(Join(Opinion)).Append("\r\n"); sb.Append("opinion_ch=").Append(OpinionCh).Append("\r\n"); sb.Append("opinion_prio=").Append(OpinionPrio).Append("\r\n"); sb.Append("opinion_proc=").Append(OpinionProc).Append("\r\n"); sb.Append("opinion_cls=").Append(OpinionCls).Append("\r\n"); }
                File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { Log.Ex("Cfg.Save", e); }
        }
        /// <summary>
        /// Writes the four numbers separated by commas, which is the form ParseRect reads back.
        /// </summary>
        private static string Join(int[] a) { return a[0] + "," + a[1] + "," + a[2] + "," + a[3]; }
        /// <summary>
        /// Accepts optional surrounding brackets and comma or semicolon separators, e.g. "[10, 20;
        /// 300,400]" gives {10,20,300,400}; any count other than four, or any part that isn't an
        /// integer, returns null.
        /// </summary>
        public static int[] ParseRect(string s)
        {
            if (s == null) return null;
            string t = s.Trim().Trim('[', ']');
            string[] p = t.Split(new char[] { ',', ';' });
            if (p.Length != 4) return null;
            int[] r = new int[4];
            for (int i = 0; i < 4; i++) { int n; if (!int.TryParse(p[i].Trim(), out n)) return null; r[i] = n; }
            return r;
        }
    }
    // ---------------- 框选覆盖层 ----------------
    public class ScreenPicker : Form
    {
        /// <summary>
        /// Results the caller reads after the form closes, in virtual-screen coordinates; a Width
        /// of 0 means that box has not been drawn yet.
        /// </summary>
        public Rectangle Rect1 = Rectangle.Empty;
        public Rectangle Rect2 = Rectangle.Empty;
        public bool Cancelled = false;
        /// <summary>
        /// 0 while the first box is drawn, 1 for the second, 2 once both are set; paint colours and
        /// hint text depend on it.
        /// </summary>
        public int Step = 0;
        public WinInfo Best1 = null;
        public WinInfo Best2 = null;

        /// <summary>
        /// Drag start and current end in screen coordinates; _box is the normalized rectangle
        /// between them.
        /// </summary>
        private Point _start, _end;
        private bool _selecting = false;
        /// <summary>
        /// Makes Finish close the form only once.
        /// </summary>
        private bool _exiting = false;
        /// <summary>
        /// Set once the second box is drawn; Enter then finishes, and Backspace reopens the second
        /// box.
        /// </summary>
        private bool _awaitConfirm = false;
        private readonly string[] _hints = new string[]
        {
            "① 拖出矩形框住【影像所见 / 检查所见 / 描述】的文字区域，松开鼠标即确认（退格=回到上一步，Esc=取消）",
            "② 再拖出矩形框住【诊断意见 / 印象 / 结论】的文字区域，松开鼠标即确认"
        };
        private readonly Font _font = new Font("Microsoft YaHei", 14f, FontStyle.Bold);
        private readonly Brush _bg = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
        private readonly Brush _fg = new SolidBrush(Color.White);
        private Rectangle _box = Rectangle.Empty;
        /// <summary>
        /// Milliseconds until the overlay cancels itself; zero or less means no timer is started.
        /// </summary>
        private int _autoCloseMs;

        public ScreenPicker(int autoCloseMs)
        {
            _autoCloseMs = autoCloseMs;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.KeyPreview = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;   // ★禁DPI缩放
            this.Cursor = Cursors.Cross;
            this.BackColor = Color.Black;
            // Covers the bounding rectangle of all monitors, whose origin can be negative when a
            // monitor lies left of or above the primary one; mouse and paint code convert through
            // this offset.
            Rectangle vs = SystemInformation.VirtualScreen;
            this.Bounds = new Rectangle(vs.Left, vs.Top, vs.Width, vs.Height);
            try { this.Opacity = 0.45; } catch (Exception e) { Log.Ex("Opacity", e); }
            Log.Info("Picker 构造完成 虚拟屏幕=" + vs + " 自动关闭=" + _autoCloseMs + "ms");
        }
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); Log.Info("Picker OnLoad"); }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Log.Info("Picker OnShown");
            // Raises the overlay to the top and into the foreground so it receives the Enter,
            // Backspace and Escape keys; any failure is only logged.
            try { this.BringToFront(); this.Activate(); W32.SetWindowPos(this.Handle, W32.HWND_TOPMOST, 0, 0, 0, 0, W32.SWP_NOSIZE | W32.SWP_NOMOVE | W32.SWP_SHOWWINDOW); W32.SetForegroundWindow(this.Handle); this.Focus(); } catch (Exception ex) { Log.Ex("Picker.OnShown", ex); }
            if (_autoCloseMs > 0)
            {
                // The timer path calls Close directly with Cancelled set, without going through
                // Finish; the FormClosed handler disposes the timer however the form closes.
                Timer t = new Timer();
                t.Interval = _autoCloseMs;
                t.Tick += delegate(object sender, EventArgs a)
                {
                    t.Stop();
                    Log.Info("Picker 自检计时到，自动关闭");
                    Cancelled = true;
                    Close();
                };
                FormClosed += delegate { t.Dispose(); };
                t.Start();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The shared font and brushes last for the form's lifetime and are released after it
            // has closed.
            _font.Dispose(); _bg.Dispose(); _fg.Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                int ox = this.Bounds.Left, oy = this.Bounds.Top;   // 虚拟屏原点，窗口坐标=屏幕坐标-原点
                // The box for the current step is yellow and a finished box is lime; at Step 1,
                // Rect1 is lime, and at Step 2 both are lime because neither index matches.
                Rectangle[] rs = new Rectangle[] { Rect1, Rect2 };
                for (int i = 0; i < 2; i++)
                {
                    if (rs[i].Width <= 0) continue;
                    Color color = (i == Step) ? Color.Yellow : Color.Lime;
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(120, color)))
                        g.FillRectangle(sb, new Rectangle(rs[i].X - ox, rs[i].Y - oy, rs[i].Width, rs[i].Height));
                    using (Pen p = new Pen(color, 3f))
                        g.DrawRectangle(p, new Rectangle(rs[i].X - ox, rs[i].Y - oy, rs[i].Width, rs[i].Height));
                }
                // The live drag box is drawn in cyan, shifted from screen to window coordinates.
                if (_selecting && _box.Width > 0)
                {
                    Rectangle r = new Rectangle(_box.X - ox, _box.Y - oy, _box.Width, _box.Height);
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(120, Color.Cyan)))
                        g.FillRectangle(sb, r);
                    using (Pen p = new Pen(Color.Cyan, 3f))
                        g.DrawRectangle(p, r);
                }
                if (Rect1.Width > 0) using (Font f = new Font("Microsoft YaHei", 18f, FontStyle.Bold))
                using (Brush b = new SolidBrush(Color.Lime))
                    g.DrawString("①已框住", f, b, Rect1.Left - ox + 6, Rect1.Top - oy + 6);
                if (Rect2.Width > 0) using (Font f = new Font("Microsoft YaHei", 18f, FontStyle.Bold))
                using (Brush b = new SolidBrush(Color.Lime))
                    g.DrawString("②已框住", f, b, Rect2.Left - ox + 6, Rect2.Top - oy + 6);
                // The top-left banner shows the confirm prompt, the hint for the current step, or
                // the closing notice.
                if (_awaitConfirm)
                {
                    string s = "两个框都框好了 ▶ 按【回车】确认开始识别（退格=重框第②个框，Esc=取消）";
                    SizeF sz = g.MeasureString(s, _font);
                    g.FillRectangle(_bg, 20, 20, sz.Width + 20, sz.Height + 20);
                    g.DrawString(s, _font, _fg, 30, 30);
                }
                else if (Step < 2)
                {
                    string hint = _hints[Step];
                    SizeF sz = g.MeasureString(hint, _font);
                    g.FillRectangle(_bg, 20, 20, sz.Width + 20, sz.Height + 20);
                    g.DrawString(hint, _font, _fg, 30, 30);
                }
                else
                {
                    string s = "框选完成，正在识别…";
                    SizeF sz = g.MeasureString(s, _font);
                    g.FillRectangle(_bg, 20, 20, sz.Width + 20, sz.Height + 20);
                    g.DrawString(s, _font, _fg, 30, 30);
                }
            }
            catch (Exception ex) { Log.Ex("Picker.OnPaint", ex); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Left) return;
                _selecting = true;
                // Mouse positions are client coordinates, and adding the form origin stores them
                // as screen coordinates, e.g. a click at (100,50) on a form starting at (-1920,0)
                // gives (-1820,50).
                _start = new Point(e.X + this.Bounds.Left, e.Y + this.Bounds.Top);
                _end = _start;
                _box = new Rectangle(_start.X, _start.Y, 0, 0);
                this.Invalidate();
            }
            catch (Exception ex) { Log.Ex("Picker.OnMouseDown", ex); }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            try
            {
                // Movement without a started left-button drag is ignored.
                if (!_selecting) return;
                _end = new Point(e.X + this.Bounds.Left, e.Y + this.Bounds.Top);
                int x = Math.Min(_start.X, _end.X), y = Math.Min(_start.Y, _end.Y);
                _box = new Rectangle(x, y, Math.Abs(_end.X - _start.X), Math.Abs(_end.Y - _start.Y));
                this.Invalidate();
            }
            catch (Exception ex) { Log.Ex("Picker.OnMouseMove", ex); }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Left) return;
                // A left-button release with no matching press on this form is logged and ignored.
                if (!_selecting)
                {
                    Log.Info("忽略游离 MouseUp（无对应 MouseDown）");
                    return;
                }
                _selecting = false;
                _end = new Point(e.X + this.Bounds.Left, e.Y + this.Bounds.Top);
                int x = Math.Min(_start.X, _end.X), y = Math.Min(_start.Y, _end.Y);
                int w = Math.Abs(_end.X - _start.X), h = Math.Abs(_end.Y - _start.Y);
                // A drag under 20 pixels in either direction counts as a stray click; it is
                // discarded, and the step does not advance.
                if (w < 20 || h < 20)
                {
                    Log.Info("框太小(" + w + "x" + h + ")，忽略");
                    _box = Rectangle.Empty;
                    this.Invalidate();
                    return;
                }
                Commit(new Rectangle(x, y, w, h));
            }
            catch (Exception ex) { Log.Ex("Picker.OnMouseUp", ex); }
        }
        /// <summary>
        /// Fills the slot for the current step; the first box moves to step 1, and the second moves
        /// to step 2 and waits for Enter instead of closing.
        /// </summary>
        private void Commit(Rectangle box)
        {
            if (Step == 0)
            {
                Rect1 = box;
                Step = 1;
                Log.Info("确认 ①影像所见框 " + box);
            }
            else
            {
                Rect2 = box;
                Step = 2;
                Log.Info("确认 ②诊断意见框 " + box);
                _awaitConfirm = true;
                _box = Rectangle.Empty;
                this.Invalidate();
                return;
            }
            _box = Rectangle.Empty;
            this.Invalidate();
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Return)
                {
                    if (_awaitConfirm) { Log.Info("回车确认，开始识别"); Finish(); return; }
                    // With no confirmation pending, Enter commits the current _box; after
                    // Backspace at step 1 that is the restored first rectangle, so Enter accepts
                    // it again.
                    if (_box.Width >= 20 && _box.Height >= 20) Commit(_box);
                    return;
                }
                // Backspace and Left arrow undo one step: from the confirm prompt they clear
                // Rect2, and at step 1 they clear Rect1 but keep it as _box; at step 0 they do
                // nothing.
                if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Left)
                {
                    if (_awaitConfirm)
                    {
                        _awaitConfirm = false;
                        Rect2 = Rectangle.Empty;
                        Step = 1;
                        Log.Info("退回重框 ②");
                        this.Invalidate();
                        return;
                    }
                    if (Step == 1) { Step = 0; _box = Rect1; Rect1 = Rectangle.Empty; Log.Info("退回重框 ①"); this.Invalidate(); }
                    return;
                }
                // Escape marks the result as cancelled but leaves any drawn boxes in Rect1 and
                // Rect2.
                if (e.KeyCode == Keys.Escape) { Cancelled = true; Finish(); return; }
                base.OnKeyDown(e);
            }
            catch (Exception ex) { Log.Ex("Picker.OnKeyDown", ex); }
        }
        private void Finish()
        {
            if (_exiting) return;
            _exiting = true;
            Log.Info("Picker 结束 取消=" + Cancelled + " R1=" + Rect1 + " R2=" + Rect2);
            this.Close();
        }
    }
    // ---------------- 报告文本分段 ----------------
    public static class Doc
    {
        /// <summary>
        /// Findings headings; every one is searched and the earliest match wins, so the order of
        /// this list does not change the result.
        /// </summary>
        private static readonly string[] FindingLabels = new string[]
        { "影像所见", "检查所见", "影像描述", "检查描述", "影像表现", "检查结果", "所见", "描述", "检查印象" };
        private static readonly string[] OpinionLabels = new string[]
        { "诊断意见", "诊断结论", "检查结论", "诊断", "意见", "印象", "结论" };
        /// <summary>
        /// Headings that end the opinion body; the earliest one after the opinion heading becomes
        /// the start of Tail.
        /// </summary>
        private static readonly string[] TailLabels = new string[]
        { "报告医师", "报告医生", "审核医师", "审核医生", "报告时间", "审核时间", "签名", "检查技师", "检查技术员", "检查者", "诊断医师" };
        /// <summary>
        /// Result of Split; Ok is true only when both a findings and an opinion heading were found,
        /// and otherwise only Raw is filled. Prefix runs from the start through the findings
        /// heading and its colon, and MidLabel holds the opinion heading with its colon.
        /// </summary>
        public class Parts { public bool Ok; public string Finding = ""; public string Opinion = ""; public string Prefix = ""; public string MidLabel = ""; public string Tail = ""; public string Raw = ""; }

        // 返回 pos，hit 是命中的标签（取最靠前、同位则最长）
        private static int FindLabel(string doc, string[] labels, int from, out string hit)
        {
            // In "影像所见：…" both 影像所见 at 0 and 所见 at 2 match, and the one at 0 is kept.
            int best = -1; hit = "";
            for (int i = 0; i < labels.Length; i++)
            {
                int p = doc.IndexOf(labels[i], from);
                if (p < 0) continue;
                if (best < 0 || p < best || (p == best && labels[i].Length > hit.Length)) { best = p; hit = labels[i]; }
            }
            return best;
        }
        private static int LabelEnd(string doc, int pos, string label)
        {
            // Steps past the heading and any ASCII or full-width colons, spaces and tabs, so the
            // body starts at its first other character.
            int e = pos + label.Length;
            while (e < doc.Length && (doc[e] == ':' || doc[e] == '：' || doc[e] == ' ' || doc[e] == '\t')) e++;
            return e;
        }
        public static Parts Split(string doc)
        {
            Parts r = new Parts { Raw = (doc == null ? "" : doc) };
            // Null or empty input returns Ok=false with Raw as an empty string.
            if (string.IsNullOrEmpty(doc)) return r;
            string l1, l2;
            int fp = FindLabel(doc, FindingLabels, 0, out l1);
            if (fp < 0) return r;
            int fe = LabelEnd(doc, fp, l1);
            // The opinion search starts after the findings heading, so an opinion word that
            // appears before the findings is not taken.
            int op = FindLabel(doc, OpinionLabels, fe, out l2);
            if (op < 0) return r;
            // 「诊断」是「临床诊断」的尾字：避免把"临床诊断"误当"诊断"
            if (l2 == "诊断" && op >= 2 && doc.Substring(op - 2, 2) == "临床")
            {
                // op + 2 is just past the matched 诊断, so the next opinion heading after it is
                // used; if none follows, Ok stays false.
                op = FindLabel(doc, OpinionLabels, op + 2, out l2);
                if (op < 0) return r;
            }
            int oe = LabelEnd(doc, op, l2);
            // With no tail heading, the opinion runs to the end of the text and Tail is empty.
            int cut = doc.Length;
            for (int i = 0; i < TailLabels.Length; i++) { int tp = doc.IndexOf(TailLabels[i], oe); if (tp >= 0 && tp < cut) cut = tp; }
            // For "影像所见：A 诊断意见：B 报告医师": fe=5, op=7, oe=12 and cut=14, giving Finding "A", Opinion
            // "B", Prefix "影像所见：", MidLabel "诊断意见：" and Tail "报告医师".
            r.Finding = doc.Substring(fe, op - fe).Trim();
            r.Opinion = doc.Substring(oe, cut - oe).Trim();
            r.Prefix = doc.Substring(0, fe);
            r.MidLabel = doc.Substring(op, oe - op);
            r.Tail = doc.Substring(cut);
            r.Ok = true;
            return r;
        }
        /// <summary>
        /// Rebuilds the report as Prefix, new findings, opinion heading, new opinion and Tail, each
        /// on its own CRLF line; line breaks in the new text become CRLF, the text is trimmed, and
        /// null counts as empty.
        /// </summary>
        public static string Merge(Parts p, string finding, string opinion)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(p.Prefix.TrimEnd());
            sb.Append("\r\n");
            sb.Append((finding == null ? "" : finding.Replace("\r\n", "\n").Replace("\n", "\r\n")).Trim());
            sb.Append("\r\n");
            sb.Append(p.MidLabel.TrimEnd());
            sb.Append("\r\n");
            sb.Append((opinion == null ? "" : opinion.Replace("\r\n", "\n").Replace("\n", "\r\n")).Trim());
            sb.Append("\r\n");
            // An empty Tail adds nothing, so the result then ends with the CRLF after the opinion.
            if (!string.IsNullOrEmpty(p.Tail)) sb.Append(p.Tail.TrimStart());
            return sb.ToString();
        }
    }

}
