/*
 * Finds, reads and writes the text of controls in other processes' windows through user32 window
 * messages, with MSAA accessibility objects as a second, point-based route. Collect lists
 * top-level windows that overlap a screen rectangle, adds all their descendants, and turns each
 * one into a WinInfo with Describe. Each entry is ranked by a class-name Priority and its overlap
 * area, and BestInRect picks the winner, whose handle W32.ReadText and W32.WriteText then act on.
 * W32.WindowAtPoint and the Msaa methods start from a single screen point instead, and skip
 * overlay windows. Json formats values and Log appends diagnostics to a file in the temp folder.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;

namespace PacsHelper
{
    /* ---------------- 最小 JSON ---------------- */
    public static class Json
    {
        public static string Esc(string s)
        {
            if (s == null) return "null";
            StringBuilder b = new StringBuilder("\"");
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (c < 32 || c > 126) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append("\"").ToString();
        }
        /// <summary>
        /// Values are comma-separated with no spaces, so {3,-1,7} gives [3,-1,7] and an empty array
        /// gives [].
        /// </summary>
        public static string Arr(int[] a)
        {
            StringBuilder b = new StringBuilder("[");
            for (int i = 0; i < a.Length; i++)
            {
                if (i > 0) b.Append(",");
                b.Append(a[i]);
            }
            return b.Append("]").ToString();
        }
    }

    /* ---------------- 调试日志 ---------------- */
    public static class Log
    {
        /// <summary>
        /// Public and not readonly, so a caller may point logging elsewhere before the first write.
        /// </summary>
        public static string LogFile = Path.Combine(Path.GetTempPath(), "pacs_helper.log");
        /// <summary>
        /// Serializes appends from threads of this process only; writers in other processes are not
        /// coordinated.
        /// </summary>
        private static object _lock = new object();
        public static void Info(string msg)
        {
            // Any I/O failure is swallowed, so logging never throws into the caller; the only
            // effect is a lost line.
            try
            {
                lock (_lock)
                {
                    // Each call opens the file, appends one UTF-8 line prefixed with a local
                    // timestamp to the millisecond, and closes it again.
                    File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, msg, Environment.NewLine), Encoding.UTF8);
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes two entries: first the location tag, exception type and message, then the stack
        /// trace with every following line indented by four spaces. A null trace leaves an entry of
        /// just four spaces.
        /// </summary>
        public static void Ex(string where, Exception e)
        {
            Info("[" + where + "] 异常 " + e.GetType().Name + ": " + e.Message);
            Info("    " + (e.StackTrace == null ? "" : e.StackTrace.Replace("\n", "\n    ")));
        }
    }

    /* ---------------- 位数判断 ---------------- */
    public static class Bits
    {
        // 本进程是 32 位还是 64 位（IntPtr.Size == 8 说明运行在 64 位进程里）
        public static bool Is64BitProcess() { return IntPtr.Size == 8; }
        // 64 位系统上默认也会启动 32 位进程，所以单看进程位数不够
        // 需要再看环境变量：PROCESSOR_ARCHITEW6432 只在 32 位进程里 = 宿主系统是 64 位
        public static bool Is64BitOS()
        {
            // Example: a 32-bit process on 64-bit Windows sees PROCESSOR_ARCHITEW6432 set and
            // returns true at once, while a 64-bit process finds AMD64 in PROCESSOR_ARCHITECTURE.
            // Any other value, a missing variable or an exception gives false.
            try
            {
                string wow = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
                if (!string.IsNullOrEmpty(wow)) return true; // 在 WoW64 下
                string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                if (arch == null) return false;
                // Upper-cased so that a lower-case value still matches.
                arch = arch.ToUpper();
                return arch == "AMD64" || arch == "IA64";
            }
            catch { return false; }
        }
    }

    /* ---------------- Win32 结构 ---------------- */
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /* ---------------- user32 ---------------- */
    public static class W32
    {
        /// <summary>
        /// SMTO_BLOCK keeps the calling thread from handling other messages while it waits;
        /// SMTO_ABORTIFHUNG returns at once if the target thread is judged hung.
        /// </summary>
        public const uint SMTO_BLOCK = 0x0001, SMTO_ABORTIFHUNG = 0x0002, SMTO_NORMAL = 0x0000;

        // 消息超时（毫秒）
        public const uint MSG_TIMEOUT = 2000;
        /// <summary>
        /// Edit-control messages, used only by WriteText's fallback path.
        /// </summary>
        public const uint EM_SETSEL = 0x00B1, EM_REPLACESEL = 0x00C2;

        /// <summary>
        /// Callers must keep the callback delegate reachable until the enumeration call returns,
        /// which is why every caller follows it with GC.KeepAlive.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr p);
        [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr p);
        public delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsWindowEnabled(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
        public const uint GW_CHILD = 5, GW_HWNDNEXT = 2;

        [DllImport("user32.dll")] public static extern int GetWindowTextLengthW(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextW(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassNameW(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr h);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);

        public const uint WM_CHAR = 0x0102, WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;
        public const uint WM_PASTE = 0x0302;
        public const uint SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_SHOWWINDOW = 0x40;
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        public const uint WM_GETTEXT = 0x000D, WM_GETTEXTLENGTH = 0x000E, WM_SETTEXT = 0x000C;
        public const uint GW_OWNER = 4;

        /// <summary>
        /// Three marshalling forms of one Unicode entry point: a raw lParam, a string sent in, and
        /// a StringBuilder the target window fills.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)] public static extern IntPtr SendMsg(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)] public static extern IntPtr SendMsgStr(IntPtr h, uint msg, IntPtr w, string l);
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)] public static extern IntPtr SendMsgSb(IntPtr h, uint msg, IntPtr w, StringBuilder l);

        // 带超时的消息发送：个别窗口可能长时间不回复消息，
        // 用带超时的版本可以避免个别窗口把我们卡死。
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMsgT(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint ms, out IntPtr res);
        /// <summary>
        /// Returns zero when the call failed or timed out; the window's own reply arrives in res,
        /// which is how Title, ReadText and TextLen get lengths.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMsgTStr(IntPtr h, uint msg, IntPtr w, string l, uint flags, uint ms, out IntPtr res);
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMsgTSb(IntPtr h, uint msg, IntPtr w, StringBuilder l, uint flags, uint ms, out IntPtr res);

        // DPI 感知。屏幕坐标一律按物理像素处理。
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        /// <summary>
        /// This DLL or export can be absent on older systems, so MakeDpiAware wraps the call in
        /// try/catch, where the failure shows up as an exception.
        /// </summary>
        [DllImport("shcore.dll")] public static extern int SetProcessDpiAwareness(int value);
        [DllImport("user32.dll")] public static extern IntPtr SetProcessDpiAwarenessContext(IntPtr ctx);
        [DllImport("user32.dll")] public static extern IntPtr GetThreadDpiAwarenessContext();
        [DllImport("user32.dll")] public static extern int GetAwarenessFromDpiAwarenessContext(IntPtr ctx);

        /// <summary>
        /// pvarChild comes back either as an int child id or as an object; Msaa.Prop reduces it to
        /// an id.
        /// </summary>
        [DllImport("oleacc.dll")]
        public static extern int AccessibleObjectFromPoint(POINT pt,
            [MarshalAs(UnmanagedType.Interface)] out object ppacc,
            [MarshalAs(UnmanagedType.Struct)] out object pvarChild);

        // 命中测试
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT pt);
        [DllImport("user32.dll")] public static extern IntPtr GetTopWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool ScreenToClient(IntPtr h, ref POINT p);
        [DllImport("user32.dll")] public static extern IntPtr ChildWindowFromPointEx(IntPtr h, POINT p, uint flags);
        /// <summary>
        /// The 32-bit GetWindowLong; here it only reads the extended style bits.
        /// </summary>
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int idx);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        // 模拟输入（Input 用）
        [DllImport("user32.dll")] public static extern uint SendInput(uint n, INPUT[] inputs, int cbSize);
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);

        // 覆盖层窗口（点击穿透、光标覆盖、屏幕取色、贴屏截图等）要全部排除
        public static bool IsOverlay(IntPtr h)
        {
            // A null handle is reported as not an overlay.
            if (h == IntPtr.Zero) return false;
            // Only the click-through bit of the extended style is tested.
            int ex = GetWindowLong(h, -20);
            if ((ex & 0x00000020) != 0) return true;          // WS_EX_TRANSPARENT：点击穿透的都当 Overlay
            // Matched lower-cased and by substring, so any class containing one of the five
            // fragments counts, whatever its prefix or suffix.
            string cls = Cls(h).ToLowerInvariant();
            if (cls.Contains("cursoroverlay") || cls.Contains("agentcursor") ||
                cls.Contains("screenpicker") || cls.Contains("snipaste") ||
                cls.Contains("screenshotmask"))
                return true;
            // The last check uses the owning process name from Collect's PID cache; a process
            // whose name can't be read is cached as "?" plus its PID and never matches.
            uint pid; GetWindowThreadProcessId(h, out pid);
            string pn = Collect.ProcName(pid).ToLowerInvariant();
            if (pn.Contains("cua-driver")) return true;
            return false;
        }

        // 取屏幕某点的窗口句柄。
        // 命中覆盖层时按 Z 序自顶向下取可见窗口再排除。
        public static IntPtr WindowAtPoint(POINT p)
        {
            // 1) 先试 WindowFromPoint，最快最直接
            IntPtr h = WindowFromPoint(p);
            // Fast path: the WindowFromPoint result is used as is when it is non-null and not an
            // overlay.
            if (h != IntPtr.Zero && !IsOverlay(h)) return h;

            // 2) 自顶向下遍历顶层窗口
            IntPtr top = GetTopWindow(IntPtr.Zero);
            // Caps the walk at 6000 top-level windows, so a sibling chain that keeps changing
            // cannot loop forever.
            int guard = 0;
            while (top != IntPtr.Zero && guard++ < 6000)
            {
                if (IsWindowVisible(top))
                {
                    RECT r;
                    // Right and Bottom are exclusive, so a point at X == Right belongs to the
                    // neighbouring window.
                    if (GetWindowRect(top, out r) &&
                        p.X >= r.Left && p.Y >= r.Top && p.X < r.Right && p.Y < r.Bottom)
                    {
                        // An overlay that contains the point is skipped, and the walk goes on down
                        // to the window beneath it.
                        if (!IsOverlay(top))
                        {
                            POINT cp = p;
                            // ChildWindowFromPointEx expects client coordinates of top, so the
                            // conversion is done on a copy and p stays in screen coordinates.
                            ScreenToClient(top, ref cp);
                            // Only direct children of top are tested, and hidden or disabled ones
                            // are skipped. A zero result falls back to top itself.
                            IntPtr hc = ChildWindowFromPointEx(top, cp, 0x0003); // CWP_SKIPINVISIBLE | CWP_SKIPDISABLED
                            return hc != IntPtr.Zero ? hc : top;
                        }
                    }
                }
                top = GetWindow(top, GW_HWNDNEXT);
            }
            // No non-overlay window contains the point, so the original WindowFromPoint result is
            // returned; it may be zero or an overlay.
            return h;
        }

        public static string Cls(IntPtr h)
        {
            // A failed call gives "" rather than null, so callers can lower-case the result
            // without a null check.
            StringBuilder sb = new StringBuilder(512);
            int n = GetClassNameW(h, sb, sb.Capacity);
            return n > 0 ? sb.ToString() : "";
        }
        public static string Title(IntPtr h)
        {
            // Reads with a 300 ms budget and SMTO_ABORTIFHUNG only; any failure, timeout or
            // exception yields "", so a blank title does not prove the window has none.
            try
            {
                IntPtr res;
                IntPtr r = SendMsgT(h, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 300, out res);
                if (r == IntPtr.Zero) return "";
                int n = res.ToInt32();
                if (n <= 0) return "";
                // Caps the read at 512 characters: a window holding 2000 characters returns only
                // its first 512.
                if (n > 512) n = 512;
                StringBuilder sb = new StringBuilder(n + 2);
                // wParam n+1 counts the terminating null, so all n characters fit into the
                // builder, which is allocated with n+2.
                r = SendMsgTSb(h, WM_GETTEXT, new IntPtr(n + 1), sb, SMTO_ABORTIFHUNG, 300, out res);
                return r == IntPtr.Zero ? "" : sb.ToString();
            }
            catch { return ""; }
        }

        // 读控件文本。返回 null 表示读不到（句柄失效/不回复），返回 "" 表示真的是空的。
        // 先用 WM_GETTEXTLENGTH 做一次轻量探测，不回复就直接判失败，不为一个抽风的窗口死等。
        public static string ReadText(IntPtr h)
        {
            // A stale handle gives null before any message is sent.
            if (!IsWindow(h)) return null;
            IntPtr res;
            // Unlike Title, this read adds SMTO_BLOCK and waits up to MSG_TIMEOUT (2000 ms).
            IntPtr r = SendMsgT(h, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, SMTO_BLOCK | SMTO_ABORTIFHUNG, MSG_TIMEOUT, out res);
            if (r == IntPtr.Zero) return null;
            int n = res.ToInt32();
            // A negative length reply is treated as unreadable.
            if (n < 0) return null;
            if (n == 0) return "";
            StringBuilder sb = new StringBuilder(n + 2);
            r = SendMsgTSb(h, WM_GETTEXT, new IntPtr(n + 1), sb, SMTO_BLOCK | SMTO_ABORTIFHUNG, MSG_TIMEOUT, out res);
            // If WM_GETTEXT copies nothing even though the length was positive, the result is
            // null, not "".
            if (r == IntPtr.Zero || res.ToInt32() <= 0) return null;
            return sb.ToString();
        }

        /// <summary>
        /// Returns the reported length in characters, or -1 for a dead handle or no reply. Describe
        /// uses it to decide whether to read text at all and to feed Priority.
        /// </summary>
        public static int TextLen(IntPtr h)
        {
            if (!IsWindow(h)) return -1;
            IntPtr res;
            IntPtr r = SendMsgT(h, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, SMTO_BLOCK | SMTO_ABORTIFHUNG, MSG_TIMEOUT, out res);
            return r == IntPtr.Zero ? -1 : res.ToInt32();
        }

        // 写控件文本。双保险：
        //   1) SETTEXT 后回读校验
        //   2) 不对再走 SETSEL(全选)+REPLACESEL——这是应用真正编辑文本的那条路
        //   3) 两条都验证不通过才报失败
        public static bool WriteText(IntPtr h, string text)
        {
            if (!IsWindow(h)) return false;
            // Normalises line breaks to CRLF in two passes: CRLF to LF first, then every LF to
            // CRLF. So "a\nb\r\nc" becomes "a\r\nb\r\nc" with no doubled CR, and both read-backs
            // compare against this form.
            string nl = text.Replace("\r\n", "\n").Replace("\n", "\r\n");

            IntPtr res;
            // The WM_SETTEXT result is ignored; success is judged only by reading the text back.
            SendMsgTStr(h, WM_SETTEXT, IntPtr.Zero, nl, SMTO_BLOCK | SMTO_ABORTIFHUNG, MSG_TIMEOUT, out res);
            // Invalidating and then calling UpdateWindow forces an immediate repaint, so the new
            // text shows even if the control does not redraw itself.
            InvalidateRect(h, IntPtr.Zero, true);
            UpdateWindow(h);
            // Exact comparison: a null from ReadText (no reply) counts as a mismatch and drops
            // into the fallback.
            if (ReadText(h) == nl) return true;

            // Start 0 and end -1 select the entire contents.
            SendMsgT(h, EM_SETSEL, IntPtr.Zero, new IntPtr(-1), SMTO_BLOCK | SMTO_ABORTIFHUNG, MSG_TIMEOUT, out res);
            // wParam 1 asks the edit control to keep the replacement undoable.
            SendMsgTStr(h, EM_REPLACESEL, new IntPtr(1), nl, SMTO_BLOCK | SMTO_ABORTIFHUNG, MSG_TIMEOUT, out res);
            InvalidateRect(h, IntPtr.Zero, true);
            UpdateWindow(h);
            // Only the second read-back decides the result; if neither path leaves exactly nl in
            // the control, false is returned.
            return ReadText(h) == nl;
        }

        // 强制重绘
        [DllImport("user32.dll")] public static extern bool InvalidateRect(IntPtr h, IntPtr r, bool erase);
        [DllImport("user32.dll")] public static extern bool UpdateWindow(IntPtr h);

        // 请求每监视器 DPI 感知。Win10 1703+ 用 PER_MONITOR_AWARE_V2，旧系统回退到系统级。
        // 调一次就够，顺序很关键：先新接口，再旧接口。
        public static bool MakeDpiAware()
        {
            // Each attempt is wrapped because on older Windows the newer entry points are missing,
            // and the P/Invoke then throws instead of returning an error.
            try
            {
                // DPI_AWARENESS_CONTEXT 是负数句柄（-4 = PER_MONITOR_AWARE_V2），直接拼出来
                if (SetProcessDpiAwarenessContext(new IntPtr(-4)) != IntPtr.Zero) return true;
            }
            catch { }
            // HRESULT 0 means accepted; any error, including awareness having already been set,
            // falls through to the oldest call.
            try { if (SetProcessDpiAwareness(2) == 0) return true; } catch { }      // PROCESS_PER_MONITOR_DPI_AWARE
            // The last resort only makes the process system-DPI aware, and its bool result is
            // returned as is.
            try { return SetProcessDPIAware(); } catch { return false; }
        }

        // 查本进程当前的 DPI 感知级别，排查用
        public static int DpiAwareness()
        {
            try
            {
                // Reads the calling thread's awareness context and converts it to its awareness
                // number; -1 means one of the calls threw, as happens where these exports don't
                // exist.
                IntPtr ctx = GetThreadDpiAwarenessContext();
                return GetAwarenessFromDpiAwarenessContext(ctx);
            }
            catch { return -1; }
        }
    }

    /// <summary>
    /// One described window. Collect.Describe fills it, and AddInfo then sets Intersect, Depth and
    /// Score once it passes the filters.
    /// </summary>
    public class WinInfo
    {
        public IntPtr H;
        public RECT R;
        public bool Visible;
        public bool Enabled;
        /// <summary>
        /// True when DescendantCount found no child windows at any depth, not merely no direct
        /// children.
        /// </summary>
        public bool IsLeaf;
        /// <summary>
        /// Count of all descendant windows reported by EnumChildWindows.
        /// </summary>
        public int ChildCount;
        public uint Pid;
        /// <summary>
        /// A value from 0 to 4 from Collect.Priority; 0 covers both blocked classes and containers
        /// with no text.
        /// </summary>
        public int Prio;
        /// <summary>
        /// Sort key built so that Prio always outranks leaf status and leaf status always outranks
        /// overlap area; AddInfo shows the formula.
        /// </summary>
        public long Score;
        /// <summary>
        /// Overlap with the search region in square pixels, clamped to int.MaxValue.
        /// </summary>
        public int Intersect;
        /// <summary>
        /// 0 for a top-level window and 1 for any descendant, however deep.
        /// </summary>
        public int Depth;
        public int Width { get { return R.Right - R.Left; } }
        public int Height { get { return R.Bottom - R.Top; } }
        public long Area { get { return (long)Width * Height; } }
        public string Cls = "";
        public string Title = "";
        /// <summary>
        /// -1 means unknown or unreadable.
        /// </summary>
        public int TextLen = -1;
        /// <summary>
        /// Filled only when TextLen is above zero; it stays "" otherwise or when the read fails.
        /// </summary>
        public string Text = "";
        public string Proc = "";
    }

    public static class Collect
    {
        // PID -> 进程名 缓存
        private static Dictionary<uint, string> _procCache = new Dictionary<uint, string>();

        // 窗口矩形与区域相交。边界重合的窗口不算相交。
        private static bool Intersect(RECT a, int l, int t, int r, int b)
        {
            // The comparisons are strict: a window whose right edge is 100 only touches a region
            // whose left is 100, so the two don't intersect.
            return a.Right > l && a.Left < r && a.Bottom > t && a.Top < b;
        }

        private static long IntersectArea(RECT a, int l, int t, int r, int b)
        {
            // The overlap runs from the larger left/top to the smaller right/bottom. For example,
            // window (0,0,100,50) against region (50,20,200,200) gives x 50..100 and y 20..50, an
            // area of 50 × 30 = 1500. An empty or touching overlap gives 0, and the multiplication
            // is done in long.
            int x1 = Math.Max(a.Left, l), y1 = Math.Max(a.Top, t);
            int x2 = Math.Min(a.Right, r), y2 = Math.Min(a.Bottom, b);
            return (x2 <= x1 || y2 <= y1) ? 0L : (long)(x2 - x1) * (y2 - y1);
        }

        // PID -> 进程名
        public static string ProcName(uint pid)
        {
            // Names are cached for the life of the process and never evicted. A failed lookup
            // stores "?" plus the PID, such as "?4120", and is not retried.
            if (_procCache.ContainsKey(pid)) return _procCache[pid];
            string n = "";
            try { n = Process.GetProcessById((int)pid).ProcessName; }
            catch { n = "?" + pid; }
            _procCache[pid] = n;
            return n;
        }

        public static List<IntPtr> TopWindows(int l, int t, int r, int b, bool requireVisible, uint onlyPid)
        {
            List<IntPtr> list = new List<IntPtr>();
            // A region with zero or negative width or height, such as (0,0,0,0), turns the
            // rectangle filter off, and every window that passes the other checks is kept.
            bool useRect = r > l && b > t;
            W32.EnumProc cb = delegate (IntPtr h, IntPtr p)
            {
                // The callback always returns true, so enumeration never stops early; skipping a
                // window is just an early return.
                if (requireVisible && !W32.IsWindowVisible(h)) return true;
                if (onlyPid != 0)
                {
                    uint pid; W32.GetWindowThreadProcessId(h, out pid);
                    if (pid != onlyPid) return true;
                }
                RECT r2;
                // Windows whose rectangle can't be read are dropped even when no region filter is
                // active.
                if (!W32.GetWindowRect(h, out r2)) return true;
                if (useRect && !Intersect(r2, l, t, r, b)) return true;
                list.Add(h);
                return true;
            };
            W32.EnumWindows(cb, IntPtr.Zero);
            // Keeps the delegate alive until EnumWindows has returned; it is only called during
            // that call.
            GC.KeepAlive(cb);
            return list;
        }

        /// <summary>
        /// Passing PID 0 disables the process filter.
        /// </summary>
        public static List<IntPtr> TopWindows(int l, int t, int r, int b, bool requireVisible)
        {
            return TopWindows(l, t, r, b, requireVisible, 0);
        }

        /// <summary>
        /// Breadth-first collection of every window below top, not including top itself; each
        /// handle appears once.
        /// </summary>
        public static List<IntPtr> Descendants(IntPtr top)
        {
            List<IntPtr> all = new List<IntPtr>();
            List<IntPtr> q = new List<IntPtr>();
            q.Add(top);
            while (q.Count > 0)
            {
                // q is used as a FIFO queue; removing index 0 shifts the whole list.
                IntPtr cur = q[0]; q.RemoveAt(0);
                W32.EnumProc cb = null;
                List<IntPtr> found = new List<IntPtr>();
                cb = delegate (IntPtr c, IntPtr p)
                {
                    // EnumChildWindows already walks all depths, so most handles are reported
                    // again when their parents are dequeued. The Contains check on all drops these
                    // repeats, and only new handles are queued.
                    if (c != IntPtr.Zero && !all.Contains(c)) { all.Add(c); found.Add(c); }
                    return true;
                };
                // Exceptions from the enumeration are swallowed, so one failing window doesn't end
                // the walk.
                try { W32.EnumChildWindows(cur, cb, IntPtr.Zero); }
                catch { }
                GC.KeepAlive(cb);
                for (int i = 0; i < found.Count; i++) q.Add(found[i]);
                // Stops once more than 8000 handles are gathered; the check runs after a whole
                // batch, so the list can end somewhat above 8000.
                if (all.Count > 8000) break;
            }
            return all;
        }

        /// <summary>
        /// Counts every window EnumChildWindows reports under h, at all depths; a count of 0 makes
        /// the window a leaf for Priority and for scoring.
        /// </summary>
        public static int DescendantCount(IntPtr h)
        {
            int n = 0;
            W32.EnumProc cb = null;
            cb = delegate (IntPtr c, IntPtr p) { n++; return true; };
            W32.EnumChildWindows(h, cb, IntPtr.Zero);
            GC.KeepAlive(cb);
            return n;
        }

        // 优先级：编辑类 > 有文字/文本类 > 叶子 > 其他容器
        private static int Priority(string cls, int textLen, int childCount)
        {
            // Lower-cased once so that every class test below ignores case. A null class becomes
            // "", which blocks nothing and then ends at 2, 1 or 0 depending on textLen and
            // childCount.
            string c = cls == null ? "" : cls.ToLower();
            // 系统/外壳/覆盖层窗口，绝不能下手
            string[] blocked = {
                "d3d","intermediate","hook window","ime","broadcast",
                "sysshadow","tooltip","messagewindow","gdi+","chrome_widgetwin",
                "renderwidgethost","default ime","msctfime",
                "windows.ui.core","applicationfra","directui",
                "syslistview","systreeview","shelldll","shell_tray",
                "progman","cabinetwclass","workerw","traywnd","desktopwindow",
                "cursoroverlay","agentcursor","screenpicker","snipaste","screenshotmask"
            };
            // Blocked names are matched as substrings and checked before anything else, so a class
            // containing any listed piece gets 0 even if it also looks like an editor.
            // "time" is taken out first, so "ime" does not block a date/time control.
            for (int i = 0; i < blocked.Length; i++)
                if (c.Replace("time", "").IndexOf(blocked[i]) >= 0) return 0;
            // Exact or well-known editor class names score 4, for example "edit", or "richedit50w"
            // because it starts with "richedit".
            if (c == "edit" || c == "richedit" || c.StartsWith("richedit") ||
                c == "tedit" || c == "trichedit" || c == "textbox" ||
                c == "anyrichedit" || c.IndexOf("textedit") >= 0 || c.IndexOf("cxtext") >= 0) return 4;
            // Any other class containing "edit" scores 3, for example a framework class such as
            // "foo.edit.app1".
            if (c.IndexOf("edit") >= 0) return 3;
            if (c.IndexOf("memo") >= 0 || c.IndexOf("editor") >= 0 ||
                c.IndexOf("document") >= 0 || c.IndexOf("richedit") >= 0) return 3;
            // Checked before the class-name test, so any window that reported text scores 2, for
            // example a button with a caption.
            if (textLen > 0) return 2;
            if (c.IndexOf("text") >= 0 || c.IndexOf("static") >= 0 || c.IndexOf("label") >= 0) return 2;
            // A childless window without text is a leaf and scores 1; a container with children
            // and no text scores 0, the same as a blocked class.
            if (childCount == 0) return 1;
            return 0;
        }

        /// <summary>
        /// Collects candidates at two levels: each top-level window that passes TopWindows (Depth
        /// 0), then every one of its descendants (Depth 1), each filtered and scored by AddInfo.
        /// Descendants are tested against the same region, PID and visibility rules, so a child
        /// outside the region is dropped even when its parent is kept. Each handle costs one
        /// Describe with several timed messages, so run time grows with the window count.
        /// </summary>
        public static List<WinInfo> Candidates(int l, int t, int r, int b, int minPrio, bool requireVisible, uint onlyPid)
        {
            List<WinInfo> outList = new List<WinInfo>();
            List<IntPtr> tops = TopWindows(l, t, r, b, requireVisible, onlyPid);
            for (int i = 0; i < tops.Count; i++)
            {
                IntPtr h = tops[i];
                AddInfo(outList, h, l, t, r, b, minPrio, requireVisible, onlyPid, 0);
                List<IntPtr> ch = Descendants(h);
                for (int j = 0; j < ch.Count; j++)
                    AddInfo(outList, ch[j], l, t, r, b, minPrio, requireVisible, onlyPid, 1);
            }
            return outList;
        }

        /// <summary>
        /// Overload with no process filter.
        /// </summary>
        public static List<WinInfo> Candidates(int l, int t, int r, int b, int minPrio, bool requireVisible)
        {
            return Candidates(l, t, r, b, minPrio, requireVisible, 0);
        }

        private static void AddInfo(List<WinInfo> outList, IntPtr h, int l, int t, int r, int b,
            int minPrio, bool requireVisible, uint onlyPid, int depth)
        {
            // Filters in this order: null handle, a window Describe can't build, wrong process,
            // invisible while visibility is required, no overlap with a non-empty region, and
            // finally Prio below minPrio.
            if (h == IntPtr.Zero) return;
            WinInfo wi = Describe(h);
            if (wi == null) return;
            if (onlyPid != 0 && wi.Pid != onlyPid) return;
            if (requireVisible && !wi.Visible) return;
            long ia = IntersectArea(wi.R, l, t, r, b);
            // With an empty region no overlap is required, and both Intersect and the area part of
            // Score are then 0.
            if (r > l && b > t && ia <= 0) return;
            if (wi.Prio < minPrio) return;

            wi.Intersect = (int)Math.Min(ia, int.MaxValue);
            wi.Depth = depth;
            // Score = Prio × 10^12, plus 10^11 for a leaf, plus the overlap capped at
            // 99,999,999,999. The area part never reaches the leaf bonus, and bonus plus area
            // never reach one Prio step. For example, Prio 4, leaf, overlap 1500 gives
            // 4,100,000,001,500, which no Prio 3 window can beat.
            wi.Score = wi.Prio * 1000000000000L + (wi.IsLeaf ? 100000000000L : 0) + Math.Min(ia, 99999999999L);
            outList.Add(wi);
        }

        /// <summary>
        /// Builds a WinInfo from live queries. It returns null when the handle is gone, its
        /// rectangle can't be read, or anything throws; exceptions are also logged.
        /// </summary>
        public static WinInfo Describe(IntPtr h)
        {
            try
            {
                if (!W32.IsWindow(h)) return null;
                WinInfo wi = new WinInfo();
                wi.H = h;
                wi.Cls = W32.Cls(h);
                // Title and Text come from separate reads: Title uses the capped 300 ms read and
                // Text the full ReadText.
                wi.Title = W32.Title(h);
                RECT rr;
                if (!W32.GetWindowRect(h, out rr)) return null;
                wi.R = rr;
                wi.Visible = W32.IsWindowVisible(h);
                wi.Enabled = W32.IsWindowEnabled(h);
                // Every Describe enumerates the whole subtree below h to get this count.
                wi.ChildCount = DescendantCount(h);
                wi.IsLeaf = (wi.ChildCount == 0);
                wi.TextLen = W32.TextLen(h);
                // Text is fetched only after a positive length was reported; an unreadable text
                // leaves "".
                if (wi.TextLen > 0)
                {
                    string tx = W32.ReadText(h);
                    wi.Text = tx == null ? "" : tx;
                }
                uint pid;
                W32.GetWindowThreadProcessId(h, out pid);
                wi.Pid = pid;
                wi.Proc = ProcName(pid);
                // Priority needs the class, length and descendant count gathered above, so it must
                // come last.
                wi.Prio = Priority(wi.Cls, wi.TextLen, wi.ChildCount);
                return wi;
            }
            catch (Exception ex) { Log.Ex("Describe", ex); return null; }
        }

        // 读区域内"最像文字控件"的那一个
        public static WinInfo BestInRect(List<WinInfo> list, int l, int t, int r, int b)
        {
            // best keeps the highest Score among visible windows and any among all overlapping
            // ones; an invisible window is returned only when no visible window overlaps. Only a
            // strictly higher Score replaces the current pick, so ties keep the earlier entry.
            WinInfo best = null;
            WinInfo any = null;
            for (int i = 0; i < list.Count; i++)
            {
                WinInfo w = list[i];
                // Overlap is recomputed against the region passed here, so an empty region or a
                // list with no overlap returns null.
                if (IntersectArea(w.R, l, t, r, b) <= 0) continue;
                if (any == null || w.Score > any.Score) any = w;
                if (!w.Visible) continue;
                if (best == null || w.Score > best.Score) best = w;
            }
            return best != null ? best : any;
        }
    }

    /* ---------------- MSAA ---------------- */
    public static class Msaa
    {
        /// <summary>
        /// Fetches the accessible object by window handle and object id instead of by point.
        /// </summary>
        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwId, ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out object ppvObject);

        // 最近一次读取的诊断信息
        public static string Desc = null;

        /// <summary>
        /// Stores a one-line summary, or the failing HRESULT or exception text, in the static Desc,
        /// then returns the object or null. Desc is shared and overwritten on every call, so
        /// callers must read it before the next At, GetValue or ProbeAt.
        /// </summary>
        public static object At(int x, int y)
        {
            try
            {
                POINT pt = new POINT(); pt.X = x; pt.Y = y;
                object acc, child;
                int hr = W32.AccessibleObjectFromPoint(pt, out acc, out child);
                // A non-zero HRESULT or a missing object gives null, and Desc holds the code as
                // eight hex digits.
                if (hr != 0 || acc == null) { Desc = "hr=0x" + hr.ToString("X8"); return null; }
                Desc = Describe(acc, child);
                return acc;
            }
            catch (Exception e) { Desc = "MSAA异常: " + e.Message; return null; }
        }

        // 枚举窗口句柄代表的控件的直接子项名称。
        // AccessibleObjectFromWindow 直接按句柄取，不按坐标取。
        public static List<string> ChildNames(IntPtr hwnd)
        {
            List<string> res = new List<string>();
            try
            {
                Guid iid = new Guid("618736e0-3c3d-11cf-810c-00aa00389b71"); // IAccessible
                object acc;
                // Requests the object for the window's client area.
                uint OBJID_CLIENT = 0xFFFFFFFC;
                int hr = AccessibleObjectFromWindow(hwnd, OBJID_CLIENT, ref iid, out acc);
                if (hr != 0 || acc == null) { Log.Info("AccessibleObjectFromWindow hr=0x" + hr.ToString("X8")); return res; }
                int n = 0;
                // If accChildCount throws, n stays 0 and the empty list is returned.
                try { n = Convert.ToInt32(Invoke(acc, "accChildCount", new object[] { })); } catch { }
                // Child ids start at 1 (id 0 is the object itself), and at most 60 are read. Empty
                // names are skipped; a failing read yields Prop's bracketed error text, which is
                // non-empty and so is kept.
                for (int i = 1; i <= n && i <= 60; i++)
                {
                    string nm = Prop(acc, "accName", i);
                    if (!string.IsNullOrEmpty(nm)) res.Add(nm);
                }
            }
            catch (Exception ex) { Log.Ex("Msaa.ChildNames", ex); }
            return res;
        }

        // 诊断：把某点能读到的 MSAA 信息全部打出来，排查用
        public static string ProbeAt(int x, int y)
        {
            // At sets Desc on every path, so this returns the summary, the HRESULT text or the
            // exception text.
            At(x, y);
            return Desc;
        }

        // 深度诊断：MSAA 对象 + 它的子元素
        public static string ProbeTree(int x, int y, int maxChildren)
        {
            try
            {
                // Repeats the hit test itself instead of calling At, so Desc is left as it was.
                POINT pt = new POINT(); pt.X = x; pt.Y = y;
                object acc, child;
                int hr = W32.AccessibleObjectFromPoint(pt, out acc, out child);
                if (hr != 0 || acc == null) return "hr=0x" + hr.ToString("X8");
                StringBuilder sb = new StringBuilder();
                sb.Append(Describe(acc, child));
                int cnt = 0;
                try { cnt = Convert.ToInt32(Invoke(acc, "accChildCount", new object[] { })); }
                catch (Exception e) { sb.Append(" | 子元素数异常:" + e.Message); }
                // maxChildren caps the listing; a value of 0 or less lists no children.
                if (cnt > maxChildren) cnt = maxChildren;
                for (int i = 1; i <= cnt; i++)
                {
                    // Each child goes on its own CRLF-separated, indented line, with role, name,
                    // value and state queried by child id i.
                    sb.Append("\r\n    child[").Append(i).Append("] ")
                      .Append("role=").Append(Prop(acc, "accRole", i))
                      .Append(" name=[").Append(Prop(acc, "accName", i)).Append("]")
                      .Append(" value=[").Append(Prop(acc, "accValue", i)).Append("]")
                      .Append(" state=").Append(Prop(acc, "accState", i));
                }
                return sb.ToString();
            }
            catch (Exception e) { return "MSAA树异常: " + e.Message; }
        }

        /// <summary>
        /// The children count is read from acc itself, not from the hit child. A failing property
        /// shows up inline as Prop's bracketed error text instead of ending the summary.
        /// </summary>
        private static string Describe(object acc, object child)
        {
            try
            {
                string name = Prop(acc, "accName", child);
                string val = Prop(acc, "accValue", child);
                string role = Prop(acc, "accRole", child);
                string desc = Prop(acc, "accDescription", child);
                int cnt = 0;
                try { cnt = Convert.ToInt32(Invoke(acc, "accChildCount", new object[] { })); } catch { }
                string state = Prop(acc, "accState", child);
                return "role=" + role + " | name=" + name + " | value=" + val + " | state=" + state + " | desc=" + desc + " | children=" + cnt;
            }
            catch (Exception e) { return "MSAA异常: " + e.Message; }
        }

        // 读 MSAA value
        public static string GetValue(int x, int y)
        {
            // At runs first; it updates Desc and returns null when nothing is found at the point.
            object acc = At(x, y);
            if (acc == null) return null;
            object child = null;
            try
            {
                POINT pt = new POINT(); pt.X = x; pt.Y = y;
                object a2, c2;
                // The second hit test supplies the child id that At doesn't return. If it fails,
                // At's object is used with id 0.
                if (W32.AccessibleObjectFromPoint(pt, out a2, out c2) == 0 && a2 != null) { acc = a2; child = c2; }
            }
            catch { }
            // A simple child id from the second lookup (a list item, a cell) reads that child's
            // value; otherwise Prop asks for id 0, the object itself. An empty value returns
            // null, so callers cannot tell empty from unreadable.
            string v = Prop(acc, "accValue", child);
            return (v != null && v.Length > 0) ? v : null;
        }

        // 走 MSAA 写控件
        public static bool SetValue(int x, int y, string text)
        {
            // Writes by setting accValue through late binding, with the raw child variant as the
            // property index, then reads the value back.
            try
            {
                POINT pt = new POINT(); pt.X = x; pt.Y = y;
                object acc, child;
                int hr = W32.AccessibleObjectFromPoint(pt, out acc, out child);
                if (hr != 0 || acc == null) return false;
                object[] args = new object[] { child, text };
                acc.GetType().InvokeMember("accValue", BindingFlags.SetProperty, null, acc, args);
                string v = Prop(acc, "accValue", child);
                // True only when the read-back equals text exactly, so a control that reformats
                // the value reports failure.
                return v != null && v == text;
            }
            catch (Exception e) { Log.Ex("Msaa.SetValue", e); return false; }
        }

        private static object Invoke(object o, string member, object[] args)
        {
            // A late-bound property get by name on the COM object; a missing member or a failing
            // call throws to the caller.
            return o.GetType().InvokeMember(member, BindingFlags.GetProperty, null, o, args);
        }

        private static string Prop(object acc, string name, object child)
        {
            try
            {
                // Only an int child id is passed through; anything else, null or an object
                // included, becomes 0, which addresses the object itself.
                object ch = child is int ? child : (object)0;
                object v = Invoke(acc, name, new object[] { ch });
                // A null property gives "" and any exception becomes its message in angle
                // brackets, so Prop never returns null.
                return v == null ? "" : v.ToString();
            }
            catch (Exception e) { return "<" + e.Message + ">"; }
        }
    }
}
