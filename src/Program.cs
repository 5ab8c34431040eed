/*
 * Drives a separate report editor (the "PACS" window) from the command line. It captures two
 * screen rectangles for the findings and opinion sections and remembers the window, process, class
 * and access channel under each. Main dispatches on the first argument. Pick writes the shared Cfg
 * state (rectangles, mode, channel, preferred strategy, pending text). Fetch, Push, AssistAction
 * and SendOneAction reload that state, re-resolve targets through ResolveRole or Resolve, and act
 * on them. Writes go through ordered strategy lists and are judged by reading the document back.
 * Results are one-line JSON on stdout; diagnostic actions write UTF-8 files to the desktop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace PacsHelper
{
    /// <summary>
    /// Every command is a static method. The only state carried between runs is what Cfg loads and
    /// saves, so each action starts with Cfg.Load, directly or through Resolve. Any change that
    /// must persist, such as LastGood, NeedAssist or PendingF/PendingG, is followed by Cfg.Save.
    /// </summary>
    public static class Program
    {
        /// <summary>用来区分「PACS 控件里原本就是空的」和「没读到任何东西」的哨兵文本</summary>
        const string SENTINEL = "<<PACS_HELPER_SENTINEL_7f3a>>";

        static string Out(string s)
        {
            return s;
        }

        /// <summary>构建时间戳（取自本程序文件的修改时间）。换了新包一眼就能看出来。</summary>
        public static string BuildStamp
        {
            // Takes the entry assembly's location and falls back to Application.ExecutablePath
            // when that is null or empty. The file's last write time is formatted to the minute. A
            // missing file or any exception yields "(未知)", so the property never throws.
            get
            {
                try
                {
                    string path = System.Reflection.Assembly.GetEntryAssembly() == null
                        ? null : System.Reflection.Assembly.GetEntryAssembly().Location;
                    if (string.IsNullOrEmpty(path)) path = Application.ExecutablePath;
                    if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                        return System.IO.File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm");
                }
                catch { }
                return "(未知)";
            }
        }

        /// <summary>
        /// 判断某个进程的顶层窗口里有没有本项目自家的"模拟PACS演示窗口"。
        /// </summary>
        static bool LooksLikeDemoHost(int pid)
        {
            // Enumerates every top-level window and answers true as soon as one owned by pid has a
            // title containing "模拟PACS". Any exception during enumeration is swallowed and counts
            // as not a demo host.
            try
            {
                var tops = Collect.TopWindows(0, 0, 0, 0, false);
                for (int i = 0; i < tops.Count; i++)
                {
                    var w = Collect.Describe(tops[i]);
                    if (w != null && w.Pid == pid && w.Title != null
                        && w.Title.IndexOf("模拟PACS") >= 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Ends every other process that shares this executable's name, so normally only this
        /// instance sends clicks, keys and clipboard changes. A process currently showing the demo
        /// window is spared, so an open demo stays available as a target. A failed Kill is ignored
        /// and is not counted.
        /// </summary>
        static void KillOtherInstances()
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                Process[] all = Process.GetProcessesByName(current.ProcessName);
                int killed = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].Id == current.Id) continue;
                    if (LooksLikeDemoHost(all[i].Id))
                    {
                        Log.Info("跳过演示窗口宿主 PID=" + all[i].Id);
                        continue;
                    }
                    try { all[i].Kill(); killed++; } catch { }
                }
                if (killed > 0)
                {
                    Log.Info("结束其它 pacs_helper 实例 " + killed + " 个");
                    // The short pause runs only after at least one kill, before this instance
                    // starts working. When nothing was killed, startup continues at once.
                    Thread.Sleep(350);
                }
            }
            catch (Exception ex) { Log.Ex("KillOtherInstances", ex); }
        }

        /// <summary>
        /// Windows Forms and the Clipboard calls used by the paste strategies need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Runs first, so an older instance is not left acting on the same windows.
            // LooksLikeDemoHost enumerates all top-level windows once per sibling process found.
            KillOtherInstances();
            // UTF-8 output keeps the Chinese JSON messages intact for whatever reads stdout. The
            // setter can throw when there is no console, so failure is ignored.
            try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }
            // DPI awareness is set before any coordinates are taken, so saved rectangles, window
            // rectangles and click positions share one pixel space.
            try { W32.MakeDpiAware(); } catch { }
            // 未捕获窗体异常会静默杀死消息泵，记下来
            try
            {
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
                {
                    Log.Ex("ThreadException", e.Exception);
                };
                // Exceptions on other threads are only logged here; the runtime still ends the
                // process after this event.
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
                {
                    Log.Info("UnhandledException: " + e.ExceptionObject);
                };
            }
            catch { }

            // Only the first argument picks the action, compared in lower case. With no arguments
            // the action is "" and falls through to the unknown-action reply with exit code 2.
            string action = args.Length > 0 ? args[0].ToLower() : "";
            Log.Info("=== pacs_helper 启动 action=" + action + " 参数=" + string.Join(" ", args) + " ===");
            Log.Info("OS=" + Environment.OSVersion + " x64OS=" + Bits.Is64BitOS()
                + " x64Proc=" + Bits.Is64BitProcess() + " CLR=" + Environment.Version
                + " DPI=" + W32.DpiAwareness());

            // Exit code 2 means an unknown action or a missing --rect. Exit code 1 comes from Fail
            // and from any exception caught below; everything else returns 0. Many failures still
            // return 0 and report "success":false in the JSON, so callers must read the JSON, not
            // just the exit code.
            try
            {
                if (action == "env")
                {
                    Console.WriteLine("pacs_helper 构建时间: " + BuildStamp);
                    EnvInfo();
                    return 0;
                }
                if (action == "msaa")
                {
                    // 点(x,y)处控件的无障碍信息
                    string[] at = Arg(args, "--at", "0,0").Split(',');
                    // "--at x,y" is split on the comma. A missing or non-numeric part throws; the
                    // catch at the end of Main reports it with exit code 1.
                    int mx = int.Parse(at[0]), my = int.Parse(at[1]);
                    string d = Msaa.ProbeAt(mx, my);
                    Console.WriteLine("点(" + mx + "," + my + ") " + d);
                    return 0;
                }
                // Each of these delegates to a method that prints its own output and chooses its
                // own exit code.
                if (action == "diagnose") return Diagnose(args);
                if (action == "resolve") return ResolveDebug();
                if (action == "discover") return Discover(args);
                if (action == "selftest") return SelfTest(args);
                if (action == "pick") return Pick();
                // demo, demo2 and demo3 open DemoForm with different constructor flags and block
                // until the form closes.
                if (action == "demo") { W32.MakeDpiAware(); Application.EnableVisualStyles(); Application.Run(new DemoForm()); return 0; }
                if (action == "assist") return AssistAction(args);
                if (action == "sendone") return SendOneAction(args);
                if (action == "sendfocus") return SendFocusAction(args);
                // onediag gathers configuration, probes of both boxes, the control tree and log
                // tails into one desktop file. ProbePopupMenu right-clicks each box and then
                // presses Esc, so this action does interact with the report window.
                if (action == "onediag")
                {
                    // 一键诊断：把实测要用的信息全读一遍
                    var os = new System.Text.StringBuilder();
                    os.Append("=== 一键诊断（整个文件发我即可）===").Append("\r\n");
                    os.Append("构建时间: ").Append(BuildStamp).Append("\r\n");
                    os.Append("运行时间: ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
                    os.Append("OS=").Append(Environment.OSVersion)
                      .Append(" 64位系统=").Append(Bits.Is64BitOS())
                      .Append(" 64位进程=").Append(Bits.Is64BitProcess())
                      .Append(" CLR=").Append(Environment.Version)
                      .Append(" DPI感知=").Append(W32.DpiAwareness()).Append("\r\n");
                    os.Append("虚拟屏幕=").Append(SystemInformation.VirtualScreen)
                      .Append(" 显示器数=").Append(Screen.AllScreens.Length).Append("\r\n");
                    // Cfg must be loaded before ArmPacs, which reads Cfg.Finding and its saved
                    // channel, process and class.
                    Cfg.Load();
                    os.Append("\r\n---- 保存的框选配置 ----\r\n");
                    os.Append("mode=").Append(Cfg.Mode).Append(" channel=").Append(Cfg.Channel)
                      .Append(" empty=").Append(Cfg.Empty)
                      .Append(" assist_mode=").Append(Cfg.AssistMode)
                      .Append(" need_assist=").Append(Cfg.NeedAssist).Append("\r\n");
                    os.Append("框①(影像所见)=").Append(Show(Cfg.Finding))
                      .Append(" 类=[").Append(Cfg.FindingCls).Append("] 进程=").Append(Cfg.FindingProc)
                      .Append(" 通道=").Append(Cfg.FindingCh).Append("\r\n");
                    os.Append("框②(诊断意见)=").Append(Show(Cfg.Opinion))
                      .Append(" 类=[").Append(Cfg.OpinionCls).Append("] 进程=").Append(Cfg.OpinionProc)
                      .Append(" 通道=").Append(Cfg.OpinionCh).Append("\r\n");
                    os.Append("\r\n---- 探测（自动把 PACS 提到最前）----\r\n");
                    WinInfo onew1; bool onew1ok;
                    // ArmPacs raises the report window and reports whether the finding box centre
                    // now lies on that window's process. Every probe below runs only when it does.
                    os.Append(ArmPacs(out onew1, out onew1ok)).Append("\r\n");
                    int[][] onerects = new int[][] { Cfg.Finding, Cfg.Opinion };
                    string[] onetag = new string[] { "①影像所见框", "②诊断意见框" };
                    if (onew1ok)
                    {
                        for (int oi = 0; oi < 2; oi++)
                        {
                            if (onerects[oi] == null) { os.Append(onetag[oi]).Append(": 未框选\r\n"); continue; }
                            // The probe point is the box centre: a box saved as 100,200,500,400 is
                            // probed at (300,300). Integer division rounds toward zero.
                            int ocx = (onerects[oi][0] + onerects[oi][2]) / 2;
                            int ocy = (onerects[oi][1] + onerects[oi][3]) / 2;
                            os.Append(onetag[oi]).Append(" 中心(").Append(ocx).Append(",").Append(ocy).Append(")\r\n");
                            POINT op; op.X = ocx; op.Y = ocy;
                            IntPtr oh = W32.WindowFromPoint(op);
                            uint opid; W32.GetWindowThreadProcessId(oh, out opid);
                            os.Append("  该点窗口: [").Append(W32.Cls(oh)).Append("] 进程=").Append(Collect.ProcName(opid)).Append("\r\n");
                            os.Append("  UIA: ").Append(Uia.Probe(ocx, ocy, null)).Append("\r\n");
                            os.Append("  MSAA: ").Append(Msaa.ProbeAt(ocx, ocy)).Append("\r\n");
                            os.Append("  菜单: ").Append(ProbePopupMenu(ocx, ocy, "    ")).Append("\r\n");
                        }
                        os.Append("\r\n---- 报告窗口控件树 ----\r\n");
                        // The control tree is cut off at depth 6 below the report window.
                        if (onew1 != null) Walk(os, onew1.H, 0, 6);
                    }
                    os.Append("\r\n---- pacs_helper.log 末尾 ----\r\n");
                    // Appends the last 160 lines of this program's log and the last 60 lines of
                    // the report software's log, both read from the temp folder.
                    os.Append(TailFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pacs_helper.log"), 160));
                    os.Append("\r\n---- 报告软件日志末尾 ----\r\n");
                    os.Append(TailFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "影像报告系统_PACS日志.txt"), 60));
                    string oOut = null;
                    try
                    {
                        oOut = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "一键诊断_请发给我.txt");
                        // UTF8Encoding(true) writes a byte order mark, so editors detect UTF-8 for
                        // the Chinese text. If the desktop write fails, the path becomes null and
                        // the console points to the log file instead.
                        System.IO.File.WriteAllText(oOut, os.ToString(), new System.Text.UTF8Encoding(true));
                    }
                    catch (Exception ex) { Log.Ex("onediag", ex); oOut = null; }
                    Console.WriteLine(oOut != null ? "已写出：" + oOut : "写入失败，见日志：" + Log.LogFile);
                    return 0;
                }
                // menuprobe runs the same arm-then-probe sequence as onediag but only records
                // which right-click menu each box produces. It also echoes the report to the
                // console.
                if (action == "menuprobe")
                {
                    // 看这台编辑器有没有右键菜单可用作写入通路：右键→菜单出现→记录。
                    Cfg.Load();
                    var mp = new System.Text.StringBuilder();
                    mp.Append("=== 右键菜单探测（看有没有官方“粘贴/插入”）===").Append("\r\n");
                    mp.Append("构建时间：").Append(BuildStamp).Append("\r\n");
                    mp.Append("时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n\r\n");
                    WinInfo mpw; bool mpok;
                    string mparm = ArmPacs(out mpw, out mpok);
                    mp.Append(mparm).Append("\r\n\r\n");
                    if (mpok)
                    {
                        int[][] mpr = new int[][] { Cfg.Finding, Cfg.Opinion };
                        string[] mpn = new string[] { "①影像所见框", "②诊断意见框" };
                        for (int mi = 0; mi < 2; mi++)
                        {
                            if (mpr[mi] == null) { mp.Append(mpn[mi]).Append(": 未框选\r\n\r\n"); continue; }
                            int mcx = (mpr[mi][0] + mpr[mi][2]) / 2, mcy = (mpr[mi][1] + mpr[mi][3]) / 2;
                            mp.Append(mpn[mi]).Append(" 中心(").Append(mcx).Append(",").Append(mcy).Append(")\r\n");
                            mp.Append(ProbePopupMenu(mcx, mcy, "  ")).Append("\r\n");
                        }
                    }
                    mp.Append("判读：菜单里有“粘贴/插入/引用”之类 → 可以试着自动调用它（官方写入通道，瞬间）。\r\n");
                    string mpOut = null;
                    try
                    {
                        string mpDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                        mpOut = System.IO.Path.Combine(mpDir, "右键菜单探测_请发给我.txt");
                        System.IO.File.WriteAllText(mpOut, mp.ToString(), new System.Text.UTF8Encoding(true));
                    }
                    catch (Exception mex) { Log.Ex("menuprobe", mex); mpOut = null; }
                    Console.WriteLine(mp.ToString());
                    Console.WriteLine(mpOut != null ? "已写出：" + mpOut : "写入失败，见日志：" + Log.LogFile);
                    return 0;
                }
                // Unlike onediag, uiaprobe records the window under each box centre even when
                // ArmPacs failed, which shows what is covering the box. UIA and MSAA are probed
                // only when armed.
                if (action == "uiaprobe")
                {
                    // 回答"编辑器暴不暴露 UIA/MSAA"这个有无问题。
                    Cfg.Load();
                    var up = new System.Text.StringBuilder();
                    up.Append("=== UIA 探针（能否整篇一次性写入）===").Append("\r\n");
                    up.Append("时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n\r\n");
                    WinInfo upw; bool upok;
                    string uparm = ArmPacs(out upw, out upok);
                    up.Append(uparm).Append("\r\n\r\n");
                    int[][] uprect = new int[][] { Cfg.Finding, Cfg.Opinion };
                    string[] uptag = new string[] { "①影像所见框", "②诊断意见框" };
                    for (int ui = 0; ui < 2; ui++)
                    {
                        if (uprect[ui] == null) { up.Append(uptag[ui]).Append(": 未框选\r\n"); continue; }
                        int ux = (uprect[ui][0] + uprect[ui][2]) / 2, uy = (uprect[ui][1] + uprect[ui][3]) / 2;
                        up.Append(uptag[ui]).Append(" 中心(").Append(ux).Append(",").Append(uy).Append(")\r\n");
                        if (upok)
                        {
                            up.Append("  UIA: ").Append(Uia.Probe(ux, uy, null)).Append("\r\n");
                            up.Append("  MSAA: ").Append(Msaa.ProbeAt(ux, uy)).Append("\r\n");
                        }
                        POINT up0; up0.X = ux; up0.Y = uy;
                        IntPtr uh = W32.WindowFromPoint(up0);
                        uint upid; W32.GetWindowThreadProcessId(uh, out upid);
                        up.Append("  该点窗口: [").Append(W32.Cls(uh)).Append("] 进程=").Append(Collect.ProcName(upid)).Append("\r\n\r\n");
                    }
                    up.Append("判读：\r\n")
                      .Append(" · ValuePattern=有（且只读=0）→ 可以瞬间整篇写入 ← 最理想\r\n")
                      .Append(" · LegacyIAccessible=有 → 也值得一试（put_accValue）\r\n")
                      .Append(" · 两个都没有 → 这台编辑器只能靠“粘贴”或“逐字输入”\r\n");
                    string upOut = null;
                    try
                    {
                        string upDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                        upOut = System.IO.Path.Combine(upDir, "UIA探测_请发给我.txt");
                        System.IO.File.WriteAllText(upOut, up.ToString(), new System.Text.UTF8Encoding(true));
                    }
                    catch (Exception uex) { Log.Ex("uiaprobe", uex); upOut = null; }
                    Console.WriteLine(up.ToString());
                    Console.WriteLine(upOut != null ? "已写出：" + upOut : "写入失败，见日志：" + Log.LogFile);
                    return 0;
                }
                if (action == "uia")
                {
                    string[] at = Arg(args, "--at", "0,0").Split(',');
                    int ux = int.Parse(at[0]), uy = int.Parse(at[1]);
                    string setb64 = Arg(args, "--set-b64", "");
                    // With --set-b64 the decoded text is passed to Uia.Probe as its third
                    // argument; without it, null is passed.
                    string udesc = Uia.Probe(ux, uy, setb64.Length > 0 ? B64Decode(setb64) : null);
                    Console.WriteLine("UIA(" + ux + "," + uy + "): " + udesc.Replace("\r\n", "  "));
                    return 0;
                }
                if (action == "tree") return Tree(args);
                // typeat clicks the --rect centre twice, selects all and sends the decoded text,
                // so the control's existing content is replaced.
                if (action == "typeat")
                {
                    // 把 base64 文本送进指定矩形里：全选→换掉旧内容。
                    //   type   默认，整段键入
                    //   wmchar 逐字符 WM_CHAR 送进文档窗口
                    int[] rq = Cfg.ParseRect(Arg(args, "--rect", null));
                    // A null ParseRect result gives the JSON error and exit code 2.
                    if (rq == null) { Console.WriteLine("{\"success\":false,\"message\":\"缺少 --rect\"}"); return 2; }
                    string text = B64Decode(Arg(args, "--text-b64", ""));
                    // Batch size and gap are static settings on Input. An unparsable value leaves
                    // whatever Input already holds.
                    try { Input.TypeBatch = int.Parse(Arg(args, "--batch", "6")); } catch { }
                    try { Input.TypeGapMs = int.Parse(Arg(args, "--gap-ms", "4")); } catch { }
                    bool byWm = Arg(args, "--mode", "type") == "wmchar";
                    POINT rqp; rqp.X = (rq[0] + rq[2]) / 2; rqp.Y = (rq[1] + rq[3]) / 2;
                    // GetAncestor with flag 2 (GA_ROOT) maps the control under the point to its
                    // top-level window, which is what ForceForeground then raises.
                    IntPtr rqh = W32.GetAncestor(W32.WindowFromPoint(rqp), 2u);
                    bool fg = Input.ForceForeground(rqh);
                    Input.ClickTwice((rq[0] + rq[2]) / 2, (rq[1] + rq[3]) / 2);
                    Input.SelectAll();
                    // wmchar sends to the window that Input.DocWindowFromForeground picks after
                    // the click; the default goes through Input.TypeText. "success" reflects only
                    // that call's return value, not a read-back.
                    bool typed = byWm ? Input.TypeByWmChar(Input.DocWindowFromForeground(), text) : Input.TypeText(text);
                    Console.WriteLine("{\"success\":" + (typed ? "true" : "false")
                        + ",\"foreground\":" + (fg ? "true" : "false")
                        + ",\"focus\":" + Json.Esc(Input.FocusInfo())
                        + ",\"message\":" + Json.Esc("逐字输入测试完成") + "}");
                    return 0;
                }
                if (action == "demo3")
                {
                    W32.MakeDpiAware(); Application.EnableVisualStyles();
                    Application.Run(new DemoForm(true, true));
                    return 0;
                }
                if (action == "demo2")
                {
                    W32.MakeDpiAware(); Application.EnableVisualStyles();
                    Application.Run(new DemoForm(true));
                    return 0;
                }
                if (action == "fetch") return Fetch();
                if (action == "push") return Push(args);
                if (action == "read") return ReadOne(args);
                if (action == "write") return WriteOne(args);

                // Any other action, including "", yields an error JSON and exit code 2.
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("未知动作：" + action) + "}");
                return 2;
            }
            catch (Exception ex)
            {
                // Exceptions from any action end here, such as bad numbers, bad base64 or failed
                // window calls. They are logged and reported as JSON with the message, with exit
                // code 1.
                Log.Ex("Main", ex);
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("程序异常：" + ex.Message) + "}");
                return 1;
            }
        }

        // ===================== 参数与工具 =====================

        static string Arg(string[] a, string name, string def)
        {
            // Scans only up to the second-to-last argument, so a[i+1] always exists; a name given
            // as the last argument has no value and yields def. Matching ignores case and the
            // first occurrence wins: {"push","--B64","QQ=="} with name "--b64" returns "QQ==".
            for (int i = 0; i < a.Length - 1; i++)
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase))
                    return a[i + 1];
            return def;
        }

        /// <summary>
        /// Case-insensitive presence test over all arguments, including the action itself.
        /// </summary>
        static bool HasFlag(string[] a, string name)
        {
            for (int i = 0; i < a.Length; i++)
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Null or empty input gives "" without decoding. Malformed base64 throws FormatException,
        /// which Main turns into exit code 1. The bytes are read as UTF-8.
        /// </summary>
        static string B64Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        // ===================== 环境 =====================

        static void EnvInfo()
        {
            // Prints OS, bitness, CLR, DPI awareness (0, 1 or 2 as labelled below) and every
            // screen's bounds and working area. The env action prints the build stamp before this.
            var sb = new System.Text.StringBuilder();
            sb.Append("OS=").Append(Environment.OSVersion).Append("\r\n");
            sb.Append("64位系统=").Append(Bits.Is64BitOS())
              .Append(" 64位进程=").Append(Bits.Is64BitProcess()).Append("\r\n");
            sb.Append("CLR=").Append(Environment.Version).Append("\r\n");
            sb.Append("DPI感知=").Append(W32.DpiAwareness())
              .Append(" (0=不感知 1=系统 2=每显示器)\r\n");
            sb.Append("虚拟屏幕=").Append(SystemInformation.VirtualScreen).Append("\r\n");
            sb.Append("显示器数=").Append(Screen.AllScreens.Length).Append("\r\n");
            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                Screen s = Screen.AllScreens[i];
                sb.Append("  ").Append(s.DeviceName).Append(" 主屏=").Append(s.Primary).Append(" 范围=").Append(s.Bounds)
                  .Append(" 工作区=").Append(s.WorkingArea).Append("\r\n");
            }
            Console.WriteLine(sb.ToString());
        }

        // ===================== 诊断 =====================

        static int Diagnose(string[] args)
        {
            // Diagnose reads windows and writes only its report. --rect limits the listing to
            // windows overlapping that rectangle and enables the centre hit test, MSAA probe and
            // candidate ranking. --all changes the TopWindows filter flag.
            W32.MakeDpiAware();
            string rectArg = Arg(args, "--rect", null);
            int[] r = Cfg.ParseRect(rectArg);
            bool all = HasFlag(args, "--all");
            int rx1 = 0, ry1 = 0, rx2 = 0, ry2 = 0;
            if (r != null) { rx1 = r[0]; ry1 = r[1]; rx2 = r[2]; ry2 = r[3]; }
            var sb = new System.Text.StringBuilder();
            sb.Append("=========== PACS 诊断报告 ===========\r\n");
            sb.Append("时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
            sb.Append("操作系统：").Append(Environment.OSVersion)
              .Append("   64位系统：").Append(Bits.Is64BitOS())
              .Append("   本程序64位：").Append(Bits.Is64BitProcess()).Append("\r\n");
            sb.Append(".NET(CLR)：").Append(Environment.Version)
              .Append("   DPI感知：").Append(W32.DpiAwareness()).Append("\r\n");
            sb.Append("虚拟屏幕：").Append(SystemInformation.VirtualScreen).Append("   显示器数：").Append(Screen.AllScreens.Length).Append("\r\n");
            for (int i = 0; i < Screen.AllScreens.Length; i++)
            {
                Screen s = Screen.AllScreens[i];
                sb.Append("  显示器 ").Append(i).Append(": ").Append(s.DeviceName).Append(s.Primary ? " (主屏)" : "")
                  .Append(" 范围=").Append(s.Bounds).Append("\r\n");
            }
            if (r != null) sb.Append("诊断矩形：").Append(rectArg).Append("\r\n");
            sb.Append("\r\n");

            // The filter flag is true unless --all is given. Without --rect the rectangle passed
            // is all zeros.
            var tops = Collect.TopWindows(rx1, ry1, rx2, ry2, all ? false : true);
            sb.Append("===== 顶层窗口（共 ").Append(tops.Count).Append(" 个）=====\r\n");
            sb.Append("句柄        类名                          可见 标题 / 矩形 / 进程\r\n");
            for (int i = 0; i < tops.Count; i++)
            {
                WinInfo w = Collect.Describe(tops[i]);
                // Describe can return null, for example when a window vanished between enumeration
                // and description; such entries are skipped.
                if (w == null) continue;
                sb.Append(string.Format("{0,-11} {1,-30} {2}  [{3}] {4}  pid={5}({6})\r\n",
                    Hex(w.H), Trim(w.Cls, 30), w.Visible ? "是" : "否", Rect(w.R), Trim(w.Title, 60), w.Pid, w.Proc));
            }

            sb.Append("\r\n===== 全部子控件（含候选评分）=====\r\n");
            sb.Append("评分=优先级(4标准编辑框/3类名像编辑器/2能读文字/1叶子窗口)×1e12 + 叶子×1e11 + 相交面积\r\n\r\n");
            int cnt = 0;
            for (int i = 0; i < tops.Count; i++)
            {
                WinInfo top = Collect.Describe(tops[i]);
                if (top == null) continue;
                sb.Append("--- 顶层 ").Append(Hex(top.H)).Append(" [").Append(top.Cls).Append("] ").Append(Trim(top.Title, 50))
                  .Append(" 进程=").Append(top.Proc).Append("\r\n");
                List<IntPtr> desc = Collect.Descendants(top.H);
                sb.Append("    后代窗口数：").Append(desc.Count).Append("\r\n");
                for (int j = 0; j < desc.Count; j++)
                {
                    WinInfo w = Collect.Describe(desc[j]);
                    if (w == null) continue;
                    // With a rectangle, only descendants that strictly overlap it are printed.
                    if (r != null && !Overlaps(w.R, rx1, ry1, rx2, ry2)) continue;
                    // 不指定矩形时跳过不可见、无文字、无优先级的控件，避免几百行噪音
                    if (r == null && !w.Visible && w.TextLen <= 0 && w.Prio == 0) continue;
                    cnt++;
                    sb.Append(string.Format("    {0,-10} P{1} {2} 叶子={3} 子窗口={4} 可见={5} 可用={6} 文字长={7} {8} [{9}]\r\n",
                        Hex(w.H), w.Prio, Rect(w.R), w.IsLeaf ? "是" : "否", w.ChildCount, w.Visible ? "是" : "否",
                        w.Enabled ? "是" : "否", w.TextLen, Trim(w.Cls, 34), Trim(OneLine(w.Text), 70)));
                }
                if (desc.Count == 0) sb.Append("    （无子窗口）\r\n");
            }
            sb.Append("\r\n显示/打印的子控件行数：").Append(cnt).Append("\r\n");

            if (r != null)
            {
                // 在矩形中心点做一次"真实命中"判断
                int cx = (rx1 + rx2) / 2, cy = (ry1 + ry2) / 2;
                POINT pt; pt.X = cx; pt.Y = cy;
                // WindowAtPoint names the window that owns the centre pixel. If something covers
                // the box, this may belong to a different process than the candidates.
                IntPtr at = W32.WindowAtPoint(pt);
                sb.Append("\r\n===== 框中心 (").Append(cx).Append(",").Append(cy).Append(") 的归属 =====\r\n");
                if (at != IntPtr.Zero)
                {
                    WinInfo w = Collect.Describe(at);
                    uint pid; W32.GetWindowThreadProcessId(at, out pid);
                    sb.Append("窗口=").Append(Hex(at)).Append(" 类名=[").Append(W32.Cls(at)).Append("] pid=").Append(pid)
                      .Append(w == null ? "" : " 进程=" + w.Proc + " 可见=" + w.Visible).Append("\r\n");
                }
                else sb.Append("（该点没有窗口）\r\n");

                // MSAA 探测（无障碍接口）
                sb.Append("\r\n===== MSAA（无障碍接口）在框中心的探测 =====\r\n");
                sb.Append(Msaa.ProbeAt(cx, cy)).Append("\r\n");

                var cands = Collect.Candidates(rx1, ry1, rx2, ry2, 1, false);
                // The comparer compares q to p, which sorts by descending Score; only the top 20
                // are printed.
                cands.Sort(delegate(WinInfo p, WinInfo q) { return q.Score.CompareTo(p.Score); });
                sb.Append("\r\n===== 框内候选（按本程序打分排序，最多 20 条）=====\r\n");
                for (int i = 0, n = Math.Min(20, cands.Count); i < n; i++)
                {
                    WinInfo w = cands[i];
                    sb.Append(string.Format("{0,-10} 分={1} {2} 叶子={3} 类名=[{4}] 文字=[{5}]\r\n",
                        Hex(w.H), w.Score, Rect(w.R), w.IsLeaf ? "是" : "否", w.Cls, Trim(OneLine(w.Text), 60)));
                }
                if (cands.Count == 0) sb.Append("（无）\r\n");
            }

            // Without --out the report goes to a timestamped desktop file. If the write fails, the
            // whole report is printed to the console instead.
            string outPath = Arg(args, "--out", null);
            if (string.IsNullOrEmpty(outPath))
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                outPath = System.IO.Path.Combine(desk, "PACS诊断_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            }
            try
            {
                System.IO.File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(true));
                Console.WriteLine("诊断报告已写入：" + outPath);
            }
            catch (Exception ex) { Console.WriteLine("写入失败：" + ex.Message); Console.WriteLine(sb.ToString()); }
            Console.WriteLine("日志文件：" + Log.LogFile);
            return 0;
        }

        // ===================== 控件树 =====================

        /// <summary>
        /// 导出某个进程下的顶层窗口及其子控件树。
        /// 用法：pacs_helper.exe tree [--proc KPACS] [--class 可选，按类名过滤] [--depth 9]
        /// </summary>
        static int Tree(string[] args)
        {
            // Picks the first visible top-level window whose process name equals --proc (ignoring
            // case). When --class is non-empty, the class must also contain it. A --depth value
            // that doesn't parse keeps 9.
            W32.MakeDpiAware();
            string proc = Arg(args, "--proc", "KPACS");
            string want = Arg(args, "--class", "");
            int maxDepth = 9;
            try { maxDepth = int.Parse(Arg(args, "--depth", "9")); } catch { }
            var tops = Collect.TopWindows(0, 0, 0, 0, false);
            IntPtr found = IntPtr.Zero;
            for (int i = 0; i < tops.Count; i++)
            {
                WinInfo w = Collect.Describe(tops[i]);
                // The match is against the process name as Describe reports it, so --proc must use
                // that same form.
                if (w == null || !string.Equals(w.Proc, proc, StringComparison.OrdinalIgnoreCase)) continue;
                if (!w.Visible) continue;
                if (want.Length > 0 && (w.Cls == null || w.Cls.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                found = tops[i]; break;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append("=== PACS 控件树导出 ===\r\n时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
              .Append("\r\n进程=").Append(proc).Append(" 类名含=[").Append(want).Append("]\r\n")
              .Append("OS=").Append(Environment.OSVersion).Append(" DPI感知=").Append(W32.DpiAwareness()).Append("\r\n\r\n");
            // With no match the file is still written, holding only the header and a not-found
            // line.
            if (found == IntPtr.Zero) { sb.Append("!! 没找到匹配的顶层窗口\r\n"); }
            else
            {
                WinInfo top = Collect.Describe(found);
                sb.Append("顶层: ").Append(Hex(found)).Append(" [").Append(top.Cls).Append("] ").Append(top.Title).Append("\r\n\r\n");
                Walk(sb, found, 0, maxDepth);
            }
            string outPath = null;
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The file name is fixed, so each export overwrites the previous one.
                outPath = System.IO.Path.Combine(desk, "PACS控件树_请发给我.txt");
                System.IO.File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex) { Log.Ex("Tree", ex); outPath = null; }
            Log.Info("控件树已写出: " + outPath);
            Console.WriteLine(outPath != null ? "已导出控件树：" + outPath : "写入失败，见日志：" + Log.LogFile);
            return 0;
        }

        /// <summary>
        /// Depth-first listing of child windows: each child of h is printed, indented two spaces
        /// per level, and then walked itself. Siblings are followed with GW_HWNDNEXT, capped at 200
        /// per parent. Recursion stops once depth exceeds maxDepth, so maxDepth 6 prints levels 0
        /// through 6.
        /// </summary>
        static void Walk(System.Text.StringBuilder sb, IntPtr h, int depth, int maxDepth)
        {
            if (depth > maxDepth) return;
            IntPtr c = W32.GetWindow(h, W32.GW_CHILD);
            for (int g = 0; c != IntPtr.Zero && g < 200; c = W32.GetWindow(c, W32.GW_HWNDNEXT), g++)
            {
                WinInfo w = Collect.Describe(c);
                if (w != null)
                {
                    sb.Append(new string(' ', depth * 2)).Append(Hex(c)).Append(" [").Append(w.Cls).Append("]")
                      .Append(w.Visible ? " 可见" : " 隐藏").Append(" P").Append(w.Prio)
                      .Append(" 矩形=").Append(w.R.Left).Append(",").Append(w.R.Top).Append(",").Append(w.R.Right).Append(",").Append(w.R.Bottom)
                      .Append(" 文字长=").Append(w.TextLen);
                    if (!string.IsNullOrEmpty(w.Text)) sb.Append(" 文字=[").Append(Trim(OneLine(w.Text), 60)).Append("]");
                    sb.Append("\r\n");
                }
                // Recursion also runs when Describe returned null, so a child that couldn't be
                // described still has its own children listed.
                Walk(sb, c, depth + 1, maxDepth);
            }
        }

        // ===================== 自检 =====================

        static int SelfTest(string[] args)
        {
            // --ms sets how long the ScreenPicker overlay stays before closing itself (default
            // 8000); a bad value keeps 8000. Reaching the lines after Application.Run means the
            // overlay opened and closed without throwing.
            int ms = 8000;
            try { ms = int.Parse(Arg(args, "--ms", "8000")); } catch { }
            W32.MakeDpiAware();
            Log.Info("自检开始：准备显示框选遮罩 " + ms + "ms");
            var f = new ScreenPicker(ms);
            Application.EnableVisualStyles();
            Application.Run(f);
            Log.Info("自检结束（遮罩已正常显示/关闭）");
            Console.WriteLine("自检完成：遮罩已显示并自动关闭。日志：" + Log.LogFile);
            return 0;
        }

        // ===================== 点哪打哪（assist）与单块推送（sendone/sendfocus）=====================

        /// <summary>
        /// 把一块内容（影像所见或诊断意见）送进框选时记下的那块位置：点进去、光标移到末尾，
        /// 依次试 paste/menupaste/wmchar/type，回读正文里这段开头出现的次数变多就算写进去了；
        /// 正文读不到时只送一次，不核对。
        /// </summary>
        static int SendOneAction(string[] args)
        {
            W32.MakeDpiAware();
            Cfg.Load();
            // Both boxes must have been picked, even though only one field is sent.
            if (Cfg.Finding == null || Cfg.Opinion == null)
                return Fail("", "还没有框选过：请先在软件里点「框选」，把影像所见、诊断意见两块框好。");
            string field = Arg(args, "--field", "finding");
            // The decoded text loses a leading heading line such as "影像所见：", so the editor's own
            // heading is not duplicated. If nothing remains, the call fails.
            string text = StripLeadTitle(B64Decode(Arg(args, "--b64", "")));
            if (text.Length == 0) return Fail(field, "这一块是空的，没有可送的内容。");

            // Any --field value other than "opinion" is treated as the finding.
            int[] rect; string ch, proc, cls;
            if (field == "opinion")
            {
                rect = Cfg.Opinion; ch = Cfg.OpinionCh; proc = Cfg.OpinionProc; cls = Cfg.OpinionCls;
            }
            else
            {
                rect = Cfg.Finding; ch = Cfg.FindingCh; proc = Cfg.FindingProc; cls = Cfg.FindingCls;
            }
            WinInfo w; int cx, cy;
            // ResolveRole matches current candidates against the saved process and class. w can be
            // null even when found is true (saved channel "msaa"), and that case is rejected as
            // well.
            bool found = ResolveRole(rect, ch, proc, cls, out w, out cx, out cy);
            if (!found || w == null)
                return Fail(field, "没找到 PACS 报告窗口（进程/类名对不上）。请先打开报告，再重新框选一次。");
            // PreflightPacs requires the window to be visible and the box centre to belong to its
            // process. Its message becomes the failure text.
            string guard = PreflightPacs(w, rect);
            if (guard != null) return Fail(field, guard);

            IntPtr fgw = W32.GetForegroundWindow();
            WinInfo fgi = Collect.Describe(fgw);
            string fgText = fgi == null || fgi.Text == null ? "" : fgi.Text;
            // A foreground window whose text contains the report software's title means the user
            // hasn't clicked into the target yet. The send is refused rather than typed into the
            // wrong program.
            if (fgText.IndexOf("影像诊断报告系统", StringComparison.Ordinal) >= 0)
                return Fail(field, "现在焦点还在报告软件里。\r\n请先用鼠标点一下医院系统的报告正文（把光标放到要写的位置），再按 F2。");
            // The window is raised only when it isn't already in front. The 260 ms pause gives the
            // switch time to settle before reading and clicking.
            if (fgw != w.H)
            {
                Input.ForceForeground(w.H);
                Thread.Sleep(260);
            }

            // beforeDoc keeps null apart from "": null means the document couldn't be read at all,
            // which turns verification off below. Safe maps it to "" only for counting.
            string beforeDoc = ReadWholeDoc(w, rect, Cfg.Channel);
            string before = Safe(beforeDoc);
            // The first six characters, with all whitespace removed, act as a fingerprint. If the
            // document held them once before and twice after a strategy, the count rose from 1 to
            // 2 and the text counts as inserted. Text shorter than six characters is used whole.
            string probe = text.Length >= 6 ? text.Substring(0, 6) : text;
            int countBefore = CountOf(Norm(before), Norm(probe));
            // The user's clipboard is saved before any paste strategy overwrites it, and restored
            // after the loop.
            IDataObject savedClip = Input.SnapClip();
            string[] plan = new string[] { "paste", "menupaste", "wmchar", "type" };
            // Click point: horizontal centre, one third of the way down, but at least 8 px below
            // the top. A box 100,200,500,500 gives (300,300); a 15 px tall box gives top+8.
            int clickX = (rect[0] + rect[2]) / 2;
            int clickY = rect[1] + Math.Max(8, (rect[3] - rect[1]) / 3);
            Input.Click(clickX, clickY);
            Thread.Sleep(260);
            // Ctrl+End puts the caret at the end of the document, so each strategy appends instead
            // of replacing a selection.
            Input.CtrlEnd();
            Thread.Sleep(140);

            int countAfter = countBefore;
            string used = "";
            // Strategies run in fixed order: paste, menupaste, wmchar, type. Each is followed by a
            // 380 ms wait and a full re-read of the document.
            for (int i = 0; i < plan.Length; i++)
            {
                // If no caret is detected, the box is clicked again before the next strategy.
                if (!Assist.CaretReady())
                {
                    Input.Click(clickX, clickY);
                    Thread.Sleep(320);
                }
                InsertByStrategy(plan[i], text, rect);
                Thread.Sleep(380);
                string after = Safe(ReadWholeDoc(w, rect, Cfg.Channel));
                countAfter = CountOf(Norm(after), Norm(probe));
                used = plan[i];
                // 读不到正文就没法核对：只送一次，免得换方式重复插入
                if (countAfter > countBefore || beforeDoc == null) break;
                Log.Info("sendone 用 " + plan[i] + " 没写进去，换下一种（字段=" + field + "）");
            }
            // RestoreClip receives the sent text as well as the snapshot; what it does with it is
            // up to Input.
            Input.RestoreClip(savedClip, text);

            if (countAfter > countBefore || beforeDoc == null)
            {
                // The strategy that worked is saved as AssistMode. AssistAction starts with "type"
                // only when this value is "type", and with "paste" for any other value.
                Cfg.AssistMode = used; Cfg.Save();
                Console.WriteLine("{\"success\":true,\"field\":" + Json.Esc(field) + ",\"used\":" + Json.Esc(used)
                    + ",\"chars\":" + text.Length + ",\"message\":"
                    + Json.Esc("已送到「" + (field == "opinion" ? "诊断意见" : "影像所见") + "」（" + text.Length + " 字）"
                        + (beforeDoc == null ? "。读不到 PACS 正文，没法自动核对，扫一眼即可" : "")) + "}");
                return 0;
            }
            // On failure the text is left on the clipboard for a manual paste, and Fail returns
            // exit code 1.
            try { Clipboard.SetText(text); } catch (Exception) { }
            return Fail(field, "没送进去：PACS 正文没有变化。\r\n可能原因：光标没落在书写区（点在标题/受保护区域上），或这份报告不可编辑。\r\n剪贴板已放好这段内容：点进 PACS 正文 → Ctrl+V 手动粘一次。");
        }

        /// <summary>
        /// 把一块内容粘到当前前台窗口的光标处；能读到正文时顺便核对有没有粘进去。
        /// </summary>
        static int SendFocusAction(string[] args)
        {
            // Needs no saved rectangles. It pastes into whatever control has keyboard focus in the
            // current foreground window, and verifies only when that control's text can be read
            // reliably.
            string field = Arg(args, "--field", "finding");
            string text = StripLeadTitle(B64Decode(Arg(args, "--b64", "")));
            if (text.Length == 0) return Fail(field, "这一块是空的，没有可送的内容。");

            IntPtr fg = W32.GetForegroundWindow();
            if (fg == IntPtr.Zero) return Fail(field, "没拿到前台窗口。请先在医院系统里点一下要写的位置，再按 F2。");
            string title = W32.Title(fg) ?? "";
            uint pid; W32.GetWindowThreadProcessId(fg, out pid);
            string proc = Collect.ProcName(pid);
            // Refuses when the foreground is the report software itself, recognised by its title
            // or by either listed process name.
            if (title.IndexOf("影像诊断报告系统", StringComparison.Ordinal) >= 0
                || string.Equals(proc, "electron", StringComparison.OrdinalIgnoreCase)
                || string.Equals(proc, "影像诊断报告系统", StringComparison.OrdinalIgnoreCase))
                return Fail(field, "焦点还在报告软件里。\r\n请先用鼠标点一下医院系统的报告正文（把光标放到要写的位置），再按 F2。");

            IntPtr focus; bool hasCaret;
            // FocusHwndOf yields the focused control inside fg and whether it shows a caret. With
            // no focused control, nothing is attempted.
            Input.FocusHwndOf(fg, out focus, out hasCaret);
            string focusCls = focus == IntPtr.Zero ? "" : W32.Cls(focus);
            Log.Info("sendfocus 前台=" + title + " 进程=" + proc + " 焦点类=" + focusCls + " 有插入点=" + hasCaret);
            if (focus == IntPtr.Zero) return Fail(field, "没找到能写字的位置。\r\n请在 PACS 报告正文里点一下（看到竖线光标），再按 F2。");

            // These class-name substrings count as an editor even without a caret. Matching
            // ignores case, so "RichEdit20W" matches both "Rich" and "Edit".
            bool editLike = focusCls.IndexOf("LwWord", StringComparison.OrdinalIgnoreCase) >= 0
                || focusCls.IndexOf("Edit", StringComparison.OrdinalIgnoreCase) >= 0
                || focusCls.IndexOf("Rich", StringComparison.OrdinalIgnoreCase) >= 0
                || focusCls.IndexOf("Abi", StringComparison.OrdinalIgnoreCase) >= 0
                || focusCls.IndexOf("Doc", StringComparison.OrdinalIgnoreCase) >= 0
                || focusCls.StartsWith("_Ww", StringComparison.OrdinalIgnoreCase);
            // Either a caret or an editor-like class is enough to continue.
            if (!hasCaret && !editLike)
                return Fail(field, "光标没有落在可写的位置（焦点在「" + focusCls + "」上）。\r\n请在报告正文里点一下，看到竖线光标后再按 F2。");

            string probe = text.Length >= 6 ? text.Substring(0, 6) : text;
            string before = null;
            try { before = W32.ReadText(focus); } catch (Exception) { before = null; }
            // -1 marks a "before" that couldn't be read; readable below then stays false, so it is
            // never compared.
            int countBefore = before == null ? -1 : CountOf(Norm(before), Norm(probe));

            IDataObject savedClip = Input.SnapClip();
            bool clipOk = false;
            // The clipboard may be held by another program. Four attempts are made 120 ms apart
            // before the send fails.
            for (int i = 0; i < 4 && !clipOk; i++)
            {
                try { Clipboard.SetText(text); clipOk = true; }
                catch (Exception) { Thread.Sleep(120); }
            }
            if (!clipOk) return Fail(field, "剪贴板被别的程序占着，写不进去。再按一次 F2 试试。");
            Thread.Sleep(150);
            Input.Paste();
            Thread.Sleep(320);

            string after = null;
            try { after = W32.ReadText(focus); } catch (Exception) { after = null; }
            // Verification is possible only when the control returned non-empty text both before
            // and after the paste.
            bool readable = !string.IsNullOrEmpty(before) && !string.IsNullOrEmpty(after);
            string winTitle = "";
            try { winTitle = W32.Title(fg); } catch (Exception) { winTitle = ""; }
            // 这些控件读到的是标题或外壳文字，不是正文，没法据此核对
            bool unreliable;
            // For these class prefixes, for text containing the listed marker, or for text equal
            // to the window title, the value read is not the document body. Readability is then
            // forced off.
            if (focusCls.StartsWith("_Ww", StringComparison.OrdinalIgnoreCase)
                || focusCls.StartsWith("Chrome_RenderWidgetHost", StringComparison.OrdinalIgnoreCase)
                || focusCls.StartsWith("Internet Explorer_Server", StringComparison.OrdinalIgnoreCase)
                || focusCls.StartsWith("Mozilla", StringComparison.OrdinalIgnoreCase))
                unreliable = true;
            else if (before != null && before.IndexOf("Microsoft Word", StringComparison.OrdinalIgnoreCase) >= 0)
                unreliable = true;
            else
                unreliable = !string.IsNullOrEmpty(winTitle) && string.Equals(before, winTitle, StringComparison.Ordinal);
            if (unreliable) readable = false;

            int countAfter = readable ? CountOf(Norm(after), Norm(probe)) : -1;
            // Either more occurrences of the six-character probe, or any change at all in the read
            // text, counts as accepted.
            bool verified = readable && (countAfter > countBefore || !string.Equals(after, before, StringComparison.Ordinal));
            Input.RestoreClip(savedClip, text);
            // Only a readable control that stayed unchanged is a hard failure. An unreadable one
            // reports success with "verified":false and a message asking the user to check.
            if (readable && !verified)
            {
                try { Clipboard.SetText(text); } catch (Exception) { }
                return Fail(field, "没送进去：这个位置没有接受粘贴。\r\n剪贴板里已放好这段内容，点进正文 Ctrl+V 手动粘一次即可。");
            }
            string msg = verified
                ? "已送到光标处（" + text.Length + " 字，已校验）"
                : "已送到光标处（" + text.Length + " 字）。这个编辑器读不到正文，没法自动核对，扫一眼即可";
            Console.WriteLine("{\"success\":true,\"field\":" + Json.Esc(field) + ",\"used\":\"paste-focus\",\"verified\":"
                + (verified ? "true" : "false") + ",\"chars\":" + text.Length + ",\"message\":" + Json.Esc(msg) + "}");
            return 0;
        }

        /// <summary>
        /// Prints success:false with the field name and message, and returns exit code 1, unlike
        /// most failure paths that return 0.
        /// </summary>
        static int Fail(string field, string msg)
        {
            Console.WriteLine("{\"success\":false,\"field\":" + Json.Esc(field) + ",\"message\":" + Json.Esc(msg) + "}");
            return 1;
        }

        /// <summary>
        /// Counts non-overlapping ordinal occurrences by restarting the search just after each
        /// match: "aaaa" with "aa" gives 2, not 3. Null or empty inputs give 0, so an empty probe
        /// never looks like an increase.
        /// </summary>
        static int CountOf(string hay, string needle)
        {
            if (hay == null || needle == null || hay.Length == 0 || needle.Length == 0) return 0;
            int count = 0, pos = 0;
            while ((pos = hay.IndexOf(needle, pos, StringComparison.Ordinal)) >= 0)
            {
                count++;
                pos += needle.Length;
            }
            return count;
        }

        /// <summary>
        /// "点哪打哪"：用户点一下书写区，程序把内容写进去。
        /// 首选方式取自 Cfg.AssistMode（paste 或 type），其余方式依次兜底：
        ///   paste  程序灌剪贴板 → 粘贴（整段一次填入）
        ///   type   程序把整段文字键入进去（不依赖剪贴板）
        /// 字段①=影像所见（Cfg.Finding）字段②=诊断意见（Cfg.Opinion），各点一回。
        /// 写完后回读正文，两段开头出现的次数都比写之前多才算成功。
        /// </summary>
        static int AssistAction(string[] args)
        {
            W32.MakeDpiAware();
            System.Windows.Forms.Application.EnableVisualStyles();
            Cfg.Load();
            // Both boxes are required. Without them a plain-text message (not JSON) is printed and
            // exit code 2 returned.
            if (Cfg.Finding == null || Cfg.Opinion == null)
            { Console.WriteLine("还没有框选过：请先在软件里点「框选」，把影像所见、诊断意见两块框好。"); return 2; }
            string b64a = Arg(args, "--finding-b64", "");
            string b64o = Arg(args, "--opinion-b64", "");
            // With neither argument given, it falls back to the base64 texts that Push stored in
            // PendingF/PendingG when it handed the job over.
            if (b64a.Length == 0 && b64o.Length == 0)
            {
                b64a = Cfg.PendingF;   // 报告软件推送失败时自动存的待发送内容
                b64o = Cfg.PendingG;
            }
            // Both sections lose a leading heading line. If both are then empty, there is nothing
            // to write.
            string f = StripLeadTitle(B64Decode(b64a)), g = StripLeadTitle(B64Decode(b64o));
            if (f.Length == 0 && g.Length == 0)
            { Console.WriteLine("没有可写入的内容：请先在报告软件里点「推送」（或带上 --finding-b64 / --opinion-b64）。"); return 2; }

            WinInfo w1; int cx, cy;
            bool e1ok = ResolveRole(Cfg.Finding, Cfg.FindingCh, Cfg.FindingProc, Cfg.FindingCls, out w1, out cx, out cy);
            // Only the finding box is resolved and preflighted; the opinion box is taken to belong
            // to the same editor window.
            string guard = e1ok ? PreflightPacs(w1, Cfg.Finding) : "没找到 PACS 报告窗口（请先打开报告再重新框选）。";
            if (guard != null)
            {
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("「点哪打哪」没法开始：\r\n" + guard) + "}");
                return 0;
            }
            // The whole editor window's rectangle is passed to WaitClickForField as the
            // alternative area, so a click anywhere in the editor counts, not only inside the
            // saved box.
            int[] rect = new int[] { w1.R.Left, w1.R.Top, w1.R.Right, w1.R.Bottom };  // 正文区（整个编辑域）
            Log.Info("assist 字段框=" + ShowRect(Cfg.Finding) + " 正文区=" + ShowRect(rect));
            string before = Safe(ReadWholeDoc(w1, Cfg.Finding, Cfg.Channel));   // 写之前的正文：校验要看开头出现的次数变多

            // The panel stays visible as the prompt. DoEvents plus a short sleep lets it paint
            // before the first wait.
            var panel = new AssistPanel();
            // 提示条放在工作区底部居中，不遮挡字段①
            var scr = Screen.FromRectangle(new System.Drawing.Rectangle(Cfg.Finding[0], Cfg.Finding[1], Cfg.Finding[2] - Cfg.Finding[0], Cfg.Finding[3] - Cfg.Finding[1]));
            var wa = scr.WorkingArea;
            // Placed at the bottom centre of the working area of the screen that holds the finding
            // box, 12 px above the bottom edge.
            panel.Location = new System.Drawing.Point(wa.Left + (wa.Width - panel.Width) / 2, wa.Bottom - panel.Height - 12);
            panel.Show();
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(300);

            // The saved AssistMode decides only the first entry: "type" starts with typing, and
            // any other value (including empty) starts with paste. The rest follow as listed.
            string first = Cfg.AssistMode == "type" ? "type" : "paste";
            string[] plan = first == "paste"
                ? new string[] { "paste", "menupaste", "wmchar", "type" }
                : new string[] { "type",  "menupaste", "wmchar", "paste" };

            bool ok = false;
            string used = "";
            // Every attempt asks the user to click again for each field, because a failed strategy
            // may have moved the caret.
            for (int attempt = 0; attempt < plan.Length && !ok; attempt++)
            {
                string st = plan[attempt];
                if (attempt > 0)
                {
                    panel.Lbl.Text = "刚才那种方式没写进去，再来一次（这次换一种方式）…";
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(700);
                }
                bool clicked = WaitClickForField(Cfg.Finding, rect, panel,
                    "第 1 步：请点一下「检查所见 / 影像所见」下面的正文空白处（正文范围内任意位置都行）\n点下去我就自动填进去　（不想要了：点这个提示条即可取消）");
                // WaitClickForField returned false, for example on cancel. The loop ends with ok
                // still false, and the failure path below runs.
                if (!clicked) break;

                InsertByStrategy(st, f, Cfg.Finding);
                // The opinion step is skipped when g is empty. If the user doesn't click for it,
                // the opinion isn't written and the check below fails for that section.
                if (g.Length > 0)
                {
                    bool clicked2 = WaitClickForField(Cfg.Opinion, rect, panel,
                        "第 2 步：请再点一下「诊断意见」下面的正文空白处");
                    if (clicked2) InsertByStrategy(st, g, Cfg.Opinion);
                }

                System.Threading.Thread.Sleep(450);
                // 重读前重新解析编辑区
                WinInfo rw; int rcx, rcy;
                // The editor is resolved again before reading. If that fails, the read-back is ""
                // and the check fails.
                bool rok = ResolveRole(Cfg.Finding, Cfg.FindingCh, Cfg.FindingProc, Cfg.FindingCls, out rw, out rcx, out rcy);
                string back = rok ? Safe(ReadWholeDoc(rw, Cfg.Finding, Cfg.Channel)) : "";
                // Four-character fingerprints are used here (six in SendOneAction). An empty
                // section counts as satisfied.
                string need1 = f.Length >= 4 ? f.Substring(0, 4) : f;
                string need2 = g.Length >= 4 ? g.Substring(0, 4) : g;
                // Each non-empty section must occur more often than in the text read before the
                // loop. "双肺纹理" present once before and twice after passes.
                ok = (need1.Length == 0 || CountOf(Norm(back), Norm(need1)) > CountOf(Norm(before), Norm(need1)))
                  && (need2.Length == 0 || CountOf(Norm(back), Norm(need2)) > CountOf(Norm(before), Norm(need2)));
                used = st;
                Log.Info("assist 方式=" + st + " 校验=" + ok + " 回读长度=" + back.Length);
            }

            panel.Close();
            if (ok)
            {
                // Only a verified strategy is saved, so the next run starts with it. The message
                // describes any strategy other than paste as "逐字输入".
                Cfg.AssistMode = used; Cfg.Save();
                Console.WriteLine("{\"success\":true,\"message\":" + Json.Esc("「点哪打哪」已写入并通过校验（方式：" + (used == "paste" ? "一次性粘贴" : "逐字输入") + "）") + "}");
                return 0;
            }
            // If the original document splits into sections, the clipboard gets the whole document
            // with both sections replaced. Otherwise it gets just the two texts joined by a line
            // break, ready for a manual Ctrl+A then Ctrl+V.
            Doc.Parts bp = Doc.Split(before);
            Input.ClipSet(bp.Ok ? Doc.Merge(bp, f, g) : (f + "\r\n" + g).Trim());
            Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("「点哪打哪」写入后 PACS 正文没有变化。\n可能原因：点的位置不是书写区（点在标题字/受保护区域上不会有插入点），或这份报告不可编辑。\n也可以手动粘一次：点进 PACS 正文 → Ctrl+A → Ctrl+V（剪贴板已放好整篇报告）") + "}");
            return 0;
        }

        /// <summary>
        /// 等用户点一下正文（每次最多等 45 秒），点击后再确认插入点已到位；
        /// 没到位就重新提示再点，最多 3 次。用户取消时返回 false。
        /// </summary>
        static bool WaitClickForField(int[] rect, int[] alt, AssistPanel panel, string hint)
        {
            // Runs up to three rounds of prompt, wait (45 s each) and caret check, checking at 200
            // ms and again 500 ms later. From the second round the hint adds advice to click on
            // blank space. Returns false only when Assist.WaitClick does; after three rounds with
            // no caret it still returns true.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                panel.Lbl.Text = hint + (attempt > 0 ? "\n（刚才那一下好像没点进书写区：请点在这块区域的空白处，别点在标题文字上）" : "");
                System.Windows.Forms.Application.DoEvents();
                if (!Assist.WaitClick(rect, alt, 45000, panel, panel.Lbl.Text)) return false;
                // 给插入点一点时间到位，否则提示再点一次
                System.Threading.Thread.Sleep(200);
                if (Assist.CaretReady()) return true;
                System.Threading.Thread.Sleep(500);
                if (Assist.CaretReady()) return true;
                Log.Info("assist 第" + (attempt + 1) + "次点击未检测到插入点，重新提示");
            }
            return true;   // 3 次都没确认到插入点，给它一次机会继续写
        }

        /// <summary>
        /// Formats a rectangle as "l,t,r,b", or "(无)" for null; same output as Show.
        /// </summary>
        static string ShowRect(int[] r)
        {
            return r == null ? "(无)" : (r[0] + "," + r[1] + "," + r[2] + "," + r[3]);
        }

        // 把 (text, rect) 按指定策略写一遍。paste = 剪贴板粘贴；其余交给 Input.InsertFieldBy。
        static void InsertByStrategy(string st, string text, int[] rect)
        {
            // Does nothing for null or empty text. "paste" loads the clipboard and pastes at once.
            // Any other name goes to Input.InsertFieldBy with the window
            // Input.DocWindowFromForeground picks. A 180 ms pause follows every insert.
            if (text == null || text.Length == 0) return;
            if (st == "paste")      { Input.ClipSet(text); Input.PasteNow(); }
            else                    { Input.InsertFieldBy(st, Input.DocWindowFromForeground(), rect, text); }
            System.Threading.Thread.Sleep(180);
        }

        // 把 PACS 报告窗口提到最前，并确认框①中心确实落在 PACS 进程的窗口上
        static string ArmPacs(out WinInfo w1, out bool ok)
        {
            // Returns a readable status and sets ok only when, after raising, the pixel at the
            // finding box centre belongs to the resolved window's process. Cfg.Finding must be
            // set, since it is indexed directly.
            ok = false; w1 = null;
            int dummy1, dummy2;
            bool e1 = ResolveRole(Cfg.Finding, Cfg.FindingCh, Cfg.FindingProc, Cfg.FindingCls, out w1, out dummy1, out dummy2);
            if (!e1 || w1 == null) return "没找到 PACS 报告窗口（进程/类名对不上）。请先打开报告、再重新框选一次，然后再跑本工具。";
            // The 450 ms pause after raising lets the window order change before the hit test.
            Input.ForceForeground(w1.H);
            System.Threading.Thread.Sleep(450);
            int cx = (Cfg.Finding[0] + Cfg.Finding[2]) / 2, cy = (Cfg.Finding[1] + Cfg.Finding[3]) / 2;
            POINT p; p.X = cx; p.Y = cy;
            IntPtr at = W32.WindowAtPoint(p); uint pid; W32.GetWindowThreadProcessId(at, out pid);
            string proc = Collect.ProcName(pid);
            // Compares process ids, not handles, so any window of the report process under the
            // point passes.
            if (pid != w1.Pid) return "探测点(" + cx + "," + cy + ")上现在是 [" + W32.Cls(at) + "] 进程=" + proc
                + "，不是 PACS。\r\n  → 请先把 PACS 报告窗口点到最前（或重新框选一次），再跑本工具。";
            ok = true;
            return "已把 PACS 报告窗口提到最前，探测点确认在 PACS 上（类=[" + W32.Cls(at) + "]）。";
        }

        static string TailFile(string path, int lines)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return "(无此文件: " + path + ")\r\n";
                string[] all = System.IO.File.ReadAllLines(path);
                int start = Math.Max(0, all.Length - lines);
                System.Text.StringBuilder b = new System.Text.StringBuilder();
                for (int i = start; i < all.Length; i++) b.Append(all[i]).Append("\r\n");
                return b.ToString();
            }
            catch (Exception ex) { return "(读取失败: " + ex.Message + ")\r\n"; }
        }

        // 在 PACS 控件上右键，看它有没有弹出菜单、弹出的是什么。
        // 只记录、Esc 关掉，不点任何菜单项——绝不动文档。
        static string ProbePopupMenu(int x, int y, string indent)
        {
            // Moves the cursor there, right-clicks, waits 550 ms and takes the first visible
            // top-level window whose class looks like a menu. That window is probed through MSAA
            // and UIA 10 px inside its top-left corner. Nothing in the menu is clicked.
            var sb = new System.Text.StringBuilder();
            try
            {
                Input.MoveCursor(x, y);
                System.Threading.Thread.Sleep(120);
                Input.RightClick();
                System.Threading.Thread.Sleep(550);
                List<IntPtr> tops = Collect.TopWindows(0, 0, 0, 0, true);
                IntPtr popup = IntPtr.Zero;
                for (int i = 0; i < tops.Count; i++)
                {
                    WinInfo w = Collect.Describe(tops[i]);
                    if (w == null || !w.Visible) continue;
                    string cls = w.Cls == null ? "" : w.Cls;
                    // "#32768" is the standard Windows menu class. The other tests are substring
                    // matches, so any class containing "Menu" (ignoring case) also qualifies.
                    if (cls.IndexOf("PopupMenu", StringComparison.OrdinalIgnoreCase) >= 0
                        || cls == "#32768" || cls.IndexOf("TPopup") >= 0 || cls.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0)
                    { popup = tops[i]; break; }
                }
                if (popup == IntPtr.Zero)
                {
                    sb.Append(indent).Append("没检测到弹出菜单（这个控件可能没有右键菜单）\r\n");
                }
                else
                {
                    WinInfo w = Collect.Describe(popup);
                    sb.Append(indent).Append("弹出菜单窗口: [").Append(w.Cls).Append("] ").Append(w.R.Left).Append(",").Append(w.R.Top).Append("\r\n");
                    int hx = w.R.Left + 10, hy = w.R.Top + 10;
                    sb.Append(indent).Append("MSAA: ").Append(Msaa.ProbeTree(hx, hy, 12)).Append("\r\n");
                    sb.Append(indent).Append("UIA : ").Append(Uia.Probe(hx, hy, null)).Append("\r\n");
                }
                // Esc is sent whether or not a menu was found. An exception earlier in the try
                // skips it.
                Input.KeyEsc();
                System.Threading.Thread.Sleep(200);
            }
            catch (Exception ex) { sb.Append(indent).Append("异常: ").Append(ex.Message).Append("\r\n"); }
            return sb.ToString();
        }

        // ===================== 探测（供 bat 调用：拿候选控件列表）=====================

        static int Discover(string[] args)
        {
            // Requires --rect. Prints every candidate overlapping it with minimum priority 1 as a
            // JSON array, sorted by descending score. hwnd is a decimal number and text is
            // flattened and cut to 80 characters.
            W32.MakeDpiAware();
            string rectArg = Arg(args, "--rect", null);
            int[] r = Cfg.ParseRect(rectArg);
            if (r == null) { Console.WriteLine("{\"success\":false,\"message\":\"缺少 --rect\"}"); return 2; }
            var cands = Collect.Candidates(r[0], r[1], r[2], r[3], 1, false);
            cands.Sort(delegate(WinInfo p, WinInfo q) { return q.Score.CompareTo(p.Score); });
            var sb = new System.Text.StringBuilder();
            sb.Append("[");
            for (int i = 0; i < cands.Count; i++)
            {
                WinInfo w = cands[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"hwnd\":").Append((long)w.H).Append(",\"class\":").Append(Json.Esc(w.Cls))
                  .Append(",\"proc\":").Append(Json.Esc(w.Proc))
                  .Append(",\"visible\":").Append(w.Visible ? "true" : "false")
                  .Append(",\"rect\":").Append(Json.Arr(new int[] { w.R.Left, w.R.Top, w.R.Right, w.R.Bottom }))
                  .Append(",\"prio\":").Append(w.Prio).Append(",\"leaf\":").Append(w.IsLeaf ? "true" : "false")
                  .Append(",\"score\":").Append(w.Score).Append(",\"text\":").Append(Json.Esc(Trim(OneLine(w.Text), 80)))
                  .Append("}");
            }
            sb.Append("]");
            Console.WriteLine(sb.ToString());
            return 0;
        }

        // ===================== 框选 =====================

        static int Pick()
        {
            // Runs the two-rectangle ScreenPicker, decides per box which control and channel to
            // use, and saves it all to Cfg. If both boxes land on one control and barely overlap,
            // it is saved as "single" mode; otherwise each box keeps its own control and channel.
            W32.MakeDpiAware();
            Cfg.Load();
            // Mode is set to "multi" up front. It is persisted only by a later Cfg.Save, and the
            // single-editor branch overwrites it.
            Cfg.Mode = "multi";
            ScreenPicker f = new ScreenPicker(0);
            Application.EnableVisualStyles();
            Application.Run(f);
            if (f.Cancelled) { Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("框选已取消") + "}"); return 0; }
            // A box narrower than 20 px counts as not drawn.
            if (f.Rect1.Width < 20 || f.Rect2.Width < 20) { Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("两次框选没有完成，请重新框选") + "}"); return 0; }

            int[] r1 = new int[] { f.Rect1.Left, f.Rect1.Top, f.Rect1.Right, f.Rect1.Bottom };
            int[] r2 = new int[] { f.Rect2.Left, f.Rect2.Top, f.Rect2.Right, f.Rect2.Bottom };
            // Candidates for both boxes are logged before choosing, so the log shows what
            // ChooseTarget picked from.
            DumpCandidates("影像所见框", r1, Collect.Candidates(r1[0], r1[1], r1[2], r1[3], 1, false));
            DumpCandidates("诊断意见框", r2, Collect.Candidates(r2[0], r2[1], r2[2], r2[3], 1, false));

            WinInfo w1, w2; string mode1, mode2; int prio1, prio2; string note1, note2;
            bool got1 = ChooseTarget(r1, out w1, out mode1, out prio1, out note1);
            bool got2 = ChooseTarget(r2, out w2, out mode2, out prio2, out note2);

            if (!got1 || !got2)
            {
                string n1 = Safe(note1), n2 = Safe(note2);
                if (n1.StartsWith("BADPROC:") || n2.StartsWith("BADPROC:"))
                {
                    // The note has the form "BADPROC:proc|class"; Substring(8) drops the
                    // eight-character prefix, leaving "proc|class" for the message.
                    string badproc = n1.StartsWith("BADPROC:") ? n1.Substring(8) : n2.Substring(8);
                    Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc(
                        "框到的是【别的窗口】而不是 PACS 报告窗口（探测到：" + badproc + "）。\n\n"
                        + "最常见原因：打开 PACS 诊断工具的那个【文件夹窗口】正好挡在报告位置上。\n"
                        + "请先：\n  1) 点一下 PACS 的报告窗口，让它显示在最前面；\n  2) 把文件夹窗口挪开或最小化（别挡住报告）；\n  3) 重新点「框选」框这两块。") + "}");
                    return 0;
                }
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("未在框选区域内找到可读文字（编辑框或文字控件均可），请重新框选\n\n提示：请只框【文字区域】本身，不要把标签、边框之外的整块面板都框进去。") + "}");
                return 0;
            }

            // 整篇编辑器：两次框选落在同一个文字控件上
            if (mode1 == "win" && mode2 == "win" && w1 != null && w2 != null && w1.H == w2.H)
            {
                // Overlap is measured against the smaller box. Boxes 0,0,100,100 and 0,60,100,160
                // share 100×40 = 4000 of 10000, which is 40%. That is below the 50% threshold, so
                // they count as two sections of one editor.
                long inter = IntersectAreaRects(r1, r2);
                long a1 = (long)(r1[2] - r1[0]) * (r1[3] - r1[1]);
                long a2 = (long)(r2[2] - r2[0]) * (r2[3] - r2[1]);
                long small = Math.Min(a1, a2);
                // small > 0 guards the division; a zero-area box makes overlapBig false.
                bool overlapBig = small > 0 && (inter * 100 / small) >= 50;
                // 两框重叠不大、且都落在这个控件里 → 按「整篇报告一个编辑器」处理
                if (!overlapBig && Covers(w1, r1) && Covers(w1, r2))
                {
                    // Direct read first. If it yields null or "", the clipboard route is used, and
                    // the channel is saved as "clip" so later reads skip the direct read.
                    string sv = W32.ReadText(w1.H); string ch = "win";
                    if (string.IsNullOrEmpty(sv)) { Log.Info("WM_GETTEXT 读不到正文，改试剪贴板通道（强制前台→点两次→全选→复制）"); sv = ClipReadFrom(w1.H, r1); ch = "clip"; }
                    Doc.Parts docp = Doc.Split(sv);
                    // Empty is 1 only when the text read is exactly "". Both roles get the same
                    // window handle, process, class and priority.
                    Cfg.Mode = "single"; Cfg.Channel = ch; Cfg.Empty = sv == "" ? 1 : 0;   // null = 读不到，不算空正文
                    Cfg.Finding = r1; Cfg.Opinion = r2;
                    Cfg.FindingCh = "win"; Cfg.OpinionCh = "win";
                    Cfg.FindingPrio = w1.Prio; Cfg.OpinionPrio = w1.Prio;
                    Cfg.FindingHwnd = (long)w1.H; Cfg.OpinionHwnd = (long)w1.H;
                    Cfg.FindingProc = w1.Proc; Cfg.OpinionProc = w1.Proc;
                    Cfg.FindingCls = w1.Cls;   Cfg.OpinionCls = w1.Cls;
                    // A fresh pick clears any earlier need for the click-to-type flow.
                    Cfg.NeedAssist = 0;
                    Cfg.Save();
                    Log.Info("single 模式：控件=[" + w1.Cls + "] 通道=" + ch + " 空正文=" + Cfg.Empty + " 分段成功=" + docp.Ok + " 正文长度=" + Safe(sv).Length);
                    // Three replies, all success: headings found (with the split texts), an empty
                    // document, or text without headings (a diagnostic file is written).
                    if (docp.Ok)
                        Console.WriteLine("{\"success\":true,\"message\":" + Json.Esc("框选成功（识别为「整篇报告一个编辑器」" + (ch == "clip" ? "，用剪贴板读取" : "")
                            + "，已按【影像所见】【诊断意见】标题自动分段）") + ",\"finding_text\":" + Json.Esc(docp.Finding) + ",\"opinion_text\":" + Json.Esc(docp.Opinion)
                            + ",\"mode\":\"single\",\"channel\":\"" + ch + "\",\"finding_class\":" + Json.Esc(w1.Cls) + ",\"opinion_class\":" + Json.Esc(w1.Cls)
                            + ",\"config\":{\"finding_rect\":" + Json.Arr(r1) + ",\"opinion_rect\":" + Json.Arr(r2) + "}}");
                    else if (Cfg.Empty == 1)
                        Console.WriteLine("{\"success\":true,\"message\":" + Json.Esc("框选成功（报告正文当前是空的，已记下两个区域；点「推送」时会按位置分别写入影像所见和诊断意见）") + ",\"finding_text\":\"\",\"opinion_text\":\"\",\"mode\":\"single\",\"empty\":1,\"finding_class\":" + Json.Esc(w1.Cls) + ",\"opinion_class\":" + Json.Esc(w1.Cls)
                            + ",\"config\":{\"finding_rect\":" + Json.Arr(r1) + ",\"opinion_rect\":" + Json.Arr(r2) + "}}");
                    else
                    {
                        string dump = DumpFrames("框选：正文里没有【影像所见/检查所见】【诊断意见/结论】标题", r1, r2,
                            "读到正文(" + Safe(sv).Length + "字)=[" + Trim(OneLine(Safe(sv)), 600) + "]");
                        Console.WriteLine("{\"success\":true,\"finding_text\":\"\",\"opinion_text\":\"\",\"mode\":\"single\",\"message\":" +
                            Json.Esc("框选成功（没读到你报告里的标题文字，但这不影响写入：推送时会提示你点一下书写区，我自动填字）。\n"
                                + "诊断文件" + DumpWhere(dump)) + ",\"config\":{\"finding_rect\":" + Json.Arr(r1) + ",\"opinion_rect\":" + Json.Arr(r2) + "}}");
                    }
                    return 0;
                }
                // Same control with 50% or more overlap, or a box the control doesn't cover:
                // rejected as both boxes pointing at one area.
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc(
                    "两次框选指向了同一个文字区域。\n请把第①框框在【影像所见/描述】上，第②框框在【诊断意见/结论】上；两个框不要重叠、也不要框到同一块地方。") + "}");
                return 0;
            }

            // Multi mode: each box keeps its own channel and priority. A box chosen through MSAA
            // has no window, so handle 0, the process from ProcUnder and an empty class are saved.
            Cfg.Finding = r1; Cfg.Opinion = r2;
            Cfg.FindingCh = mode1; Cfg.FindingPrio = prio1;
            Cfg.OpinionCh = mode2; Cfg.OpinionPrio = prio2;
            Cfg.FindingHwnd = (w1 != null) ? (long)w1.H : 0; Cfg.OpinionHwnd = (w2 != null) ? (long)w2.H : 0;
            Cfg.FindingProc = w1 != null ? w1.Proc : ProcUnder(r1); Cfg.OpinionProc = w2 != null ? w2.Proc : ProcUnder(r2);
            Cfg.FindingCls = w1 != null ? w1.Cls : ""; Cfg.OpinionCls = w2 != null ? w2.Cls : "";
            Cfg.Save();

            // Current texts are read back to show the user what was captured; MSAA boxes are read
            // at their centres.
            string text1 = Safe(ReadBy(mode1, w1, r1)).Trim();
            string text2 = Safe(ReadBy(mode2, w2, r2)).Trim();
            Log.Info("框选成功 finding=" + (mode1 == "msaa" ? "MSAA" : (Hex(w1.H) + "[" + w1.Cls + "]")) + " P" + prio1
                + " opinion=" + (mode2 == "msaa" ? "MSAA" : (Hex(w2.H) + "[" + w2.Cls + "]")) + " P" + prio2);
            string note = "框选成功";
            // A priority below 2 means only a weak candidate was found, so the message asks the
            // user to verify with fetch.
            if (prio1 < 2 || prio2 < 2) note += "（低置信度：没找到标准编辑框，已按疑似文字控件记录，请用「提取」验证一下能否读到文字）";
            else if (mode1 == "msaa" || mode2 == "msaa") note += "（部分框选走的是无障碍接口）";
            var sb = new System.Text.StringBuilder();
            sb.Append(",\"finding_class\":").Append(Json.Esc(mode1 == "msaa" ? "(无障碍接口)" : w1.Cls));
            sb.Append(",\"opinion_class\":").Append(Json.Esc(mode2 == "msaa" ? "(无障碍接口)" : w2.Cls));
            sb.Append(",\"finding_prio\":").Append(prio1);
            sb.Append(",\"opinion_prio\":").Append(prio2);
            Console.WriteLine("{\"success\":true,\"message\":" + Json.Esc(note) + ",\"finding_text\":" + Json.Esc(text1)
                + ",\"opinion_text\":" + Json.Esc(text2) + sb.ToString()
                + ",\"config\":{\"finding_rect\":" + Json.Arr(r1) + ",\"opinion_rect\":" + Json.Arr(r2) + "}}");
            return 0;
        }

        /// <summary>
        /// 选定框选目标控件。
        /// 第①步：框中心真实命中的窗口若属于 explorer/本软件等 → 判定不是 PACS 窗口，直接失败（BADPROC）。
        /// 第②步：框中心所在进程里 Prio≥2 的候选（编辑框/类名像编辑器/可读文字）。
        /// 第③步：跨进程 Prio≥2 的候选。
        /// 第④步：MSAA（无障碍接口）——框中心本身像编辑框/文本时采纳。
        /// 第⑤步：低置信度兜底——P1 的候选（同进程优先，否则跨进程）。
        /// </summary>
        static bool ChooseTarget(int[] r, out WinInfo win, out string channel, out int prio, out string note)
        {
            // Outputs default to no window, channel "win", priority 0 and an empty note. The
            // centre hit test decides which process is searched first.
            win = null; channel = "win"; prio = 0; note = "";
            int cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
            POINT pt; pt.X = cx; pt.Y = cy;
            IntPtr h = W32.WindowAtPoint(pt);
            uint pid = 0; string cls = "";
            if (h != IntPtr.Zero)
            {
                W32.GetWindowThreadProcessId(h, out pid);
                cls = W32.Cls(h);
            }
            Log.Info("框中心窗口 " + Hex(h) + " [" + cls + "] pid=" + pid);

            // 框中心落在的窗口若明显不是 PACS（文件夹窗口/本软件），不拿它收集候选
            string hp = "";
            if (h != IntPtr.Zero)
            {
                hp = Collect.ProcName(pid);
                // A demo window passes even when its process name would be rejected, so picking on
                // the demo works.
                if (IsBadProcess(hp) && !LooksLikeDemoHost((int)pid))
                {
                    note = "BADPROC:" + hp + "|" + cls;
                    Log.Info("框中心是 [" + cls + "] 进程=" + hp + " → 判为框错窗口（不是 PACS）");
                    return false;
                }
            }

            // 候选池先限定在"框中心真实命中的窗口"所属的进程里
            var all = new List<WinInfo>();
            // Restricted to the hit process and minimum priority 2; BestInRect then picks among
            // them for this rectangle.
            if (pid != 0) all = Collect.Candidates(r[0], r[1], r[2], r[3], 2, false, pid);  // 同进程，Prio≥2（编辑框/类名像编辑器/可读文字）
            WinInfo prim = Collect.BestInRect(all, r[0], r[1], r[2], r[3]);
            if (prim != null) { win = prim; channel = "win"; prio = prim.Prio; Log.Info("选中(P" + prio + "，同进程) " + Hex(prim.H) + " [" + prim.Cls + "] 可见=" + prim.Visible); return true; }

            // 同进程里没有"编辑框/文字控件"，再退到跨进程高置信候选。
            all = Collect.Candidates(r[0], r[1], r[2], r[3], 2, false, 0);
            prim = Collect.BestInRect(all, r[0], r[1], r[2], r[3]);
            if (prim != null) { win = prim; channel = "win"; prio = prim.Prio; Log.Info("选中(P" + prio + "，跨进程) " + Hex(prim.H) + " [" + prim.Cls + "] 可见=" + prim.Visible); return true; }

            // 框中心的 MSAA：只认"框中心恰好是编辑框/文本"这种确凿信号
            string probe = Msaa.ProbeAt(cx, cy);
            Log.Info("编辑框未命中，MSAA 探测(" + cx + "," + cy + ")： " + probe);
            if (LooksAccessible(probe))
            {
                // The MSAA channel has no window handle; later reads and writes address the box
                // centre.
                channel = "msaa"; prio = 2; note = "无障碍接口";   // 推送/读取走 MSAA（IAccessible.accValue）
                return true;
            }

            // 兜底：同进程（否则跨进程）里 P1 的控件
            var lowCands = pid != 0 ? Collect.Candidates(r[0], r[1], r[2], r[3], 1, false, pid)
                                    : Collect.Candidates(r[0], r[1], r[2], r[3], 1, false, 0);
            WinInfo lowBest = Collect.BestInRect(lowCands, r[0], r[1], r[2], r[3]);
            // When the same-process search finds nothing, every process is searched.
            if (lowBest == null) lowBest = Collect.BestInRect(Collect.Candidates(r[0], r[1], r[2], r[3], 1, false, 0), r[0], r[1], r[2], r[3]);
            // Only an exact priority-1 result is accepted here. Anything else falls through to
            // failure with an empty note.
            if (lowBest != null && lowBest.Prio == 1)
            {
                win = lowBest; channel = "win"; prio = 1;
                Log.Info("低置信度兜底(P1) " + Hex(lowBest.H) + " [" + lowBest.Cls + "]");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the direct window read unless the channel is "msaa" or there is no window. A null
        /// result falls back to MSAA at the box centre, while "" is returned as it is.
        /// </summary>
        static string ReadBy(string ch, WinInfo w, int[] r)
        {
            int cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
            if (ch != "msaa" && w != null)
            {
                string t = W32.ReadText(w.H);
                if (t != null) return t;
            }
            return Msaa.GetValue(cx, cy);
        }

        /// <summary>
        /// Same order as ReadBy: the direct write first, then MSAA at the centre only if that
        /// returns false or doesn't apply.
        /// </summary>
        static bool WriteBy(string ch, WinInfo w, int[] r, string text)
        {
            int cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
            if (ch != "msaa" && w != null && W32.WriteText(w.H, text)) return true;
            return Msaa.SetValue(cx, cy, text);
        }

        /// <summary>MSAA 探测结果像不像一个能读写的文字元素（编辑框/文本，或带值/名字）。</summary>
        static bool LooksAccessible(string desc)
        {
            // Classifies the text Msaa.ProbeAt produced, and rejects error results. "role=4 "
            // keeps its trailing space so longer role numbers starting with 4 don't match. A
            // non-empty value or name also qualifies, judged by the character after "value=" or
            // "name=".
            if (string.IsNullOrEmpty(desc)) return false;
            if (desc.IndexOf("MSAA异常") >= 0 || desc.StartsWith("hr=0x")) return false;
            if (desc.IndexOf("role=4 ") >= 0) return true;
            if (desc.IndexOf("role=42") >= 0) return true;
            if (desc.IndexOf("value=") >= 0 && desc.IndexOf("value= |") < 0) return true;
            if (desc.IndexOf("name=") >= 0 && desc.IndexOf("name= ") < 0) return true;
            return false;
        }

        /// <summary>
        /// Null becomes "", used wherever a failed read should count as no text.
        /// </summary>
        static string Safe(string s) { return s == null ? "" : s; }

        /// <summary>去掉开头那一行单独的标题（"影像所见：""诊断意见"等），其余原样返回。</summary>
        static string StripLeadTitle(string s)
        {
            // Line endings are first normalised to \n and leading blank lines skipped. The first
            // non-blank line is trimmed, stripped of trailing ASCII or full-width colons and
            // compared exactly with the title list. "影像所见：\r\n双肺清晰\r\n" becomes "双肺清晰". With no
            // match, or all-blank input, the original string returns untouched, original line
            // endings included.
            if (s == null) return "";
            string[] lines = s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int first = 0;
            while (first < lines.Length && lines[first].Trim().Length == 0) first++;
            if (first >= lines.Length) return s;
            string head = lines[first].Trim().TrimEnd('：', ':').Trim();
            string[] titles = new string[] { "影像所见", "检查所见", "描述", "检查描述", "所见", "检查意见", "影像表现", "表现", "诊断意见", "诊断", "结论", "印象", "诊断提示" };
            for (int i = 0; i < titles.Length; i++)
            {
                if (head != titles[i]) continue;
                var sb = new System.Text.StringBuilder();
                for (int j = first + 1; j < lines.Length; j++)
                {
                    sb.Append(lines[j]);
                    if (j < lines.Length - 1) sb.Append("\r\n");
                }
                // The remaining lines are rejoined with CRLF and leading or trailing line breaks
                // are removed.
                return sb.ToString().Trim('\r', '\n');
            }
            return s;
        }

        /// <summary>去掉全部空白（含全角空格与不换行空格），用于比对。</summary>
        static string Norm(string s)
        {
            // Drops spaces, tabs, CR, LF, ideographic space and no-break space, so "双肺 清晰\r\n" and
            // "双肺清晰" compare equal. Other whitespace characters are kept.
            if (s == null) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != ' ' && c != '\t' && c != '\r' && c != '\n' && c != '\u3000' && c != '\u00A0') sb.Append(c);
            }
            return sb.ToString();
        }

        // DumpFrames 的结果怎么告诉用户：写不到桌面时内容只在日志里
        static string DumpWhere(string path) { return path != null ? "已写到桌面：" + path : "没能写到桌面，已记进日志：" + Log.LogFile; }

        /// <summary>
        /// Same as the four-argument overload with no extra evidence.
        /// </summary>
        static string DumpFrames(string reason, int[] r1, int[] r2)
        {
            return DumpFrames(reason, r1, r2, null);
        }

        /// <summary>把两个框的候选控件、框中心归属、MSAA、焦点与顶层窗口写到桌面诊断文件，返回文件路径；写不成返回 null。</summary>
        static string DumpFrames(string reason, int[] r1, int[] r2, string extra)
        {
            // The fixed file name means each dump replaces the previous one. The full content is
            // also written to the log, so it survives when the desktop write fails and the method
            // returns null.
            var sb = new System.Text.StringBuilder();
            sb.Append("=== PACS Helper 框选诊断 ===\r\n");
            sb.Append("时间：").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
            sb.Append("原因：").Append(reason).Append("\r\n");
            sb.Append("OS=").Append(Environment.OSVersion)
              .Append(" 64位系统=").Append(Bits.Is64BitOS())
              .Append(" 64位进程=").Append(Bits.Is64BitProcess())
              .Append(" CLR=").Append(Environment.Version)
              .Append(" DPI感知=").Append(W32.DpiAwareness()).Append("\r\n");
            sb.Append("虚拟屏幕=").Append(SystemInformation.VirtualScreen)
              .Append(" 显示器数=").Append(Screen.AllScreens.Length).Append("\r\n");
            sb.Append("矩形①=").Append(Show(r1)).Append("\r\n矩形②=").Append(Show(r2)).Append("\r\n");
            sb.Append("当前前台窗口=[").Append(Input.ForegroundInfo()).Append("]\r\n");
            if (extra != null) sb.Append("\r\n---- 附加证据 ----\r\n").Append(extra).Append("\r\n");
            sb.Append("\r\n");

            int[][] rs = new int[][] { r1, r2 };
            string[] tags = new string[] { "①影像所见框", "②诊断意见框" };
            for (int i = 0; i < 2; i++)
            {
                if (rs[i] == null) continue;
                int[] r = rs[i];
                sb.Append("--- ").Append(tags[i]).Append(" (").Append(Show(r)).Append(") 框内候选控件 ---\r\n");
                // Top 25 candidates with minimum priority 1, sorted by descending score.
                var cands = Collect.Candidates(r[0], r[1], r[2], r[3], 1, false);
                cands.Sort(delegate(WinInfo p, WinInfo q) { return q.Score.CompareTo(p.Score); });
                int n = Math.Min(25, cands.Count);
                if (n == 0) sb.Append("  （框内没有找到任何候选控件）\r\n");
                for (int j = 0; j < n; j++)
                {
                    WinInfo w = cands[j];
                    sb.Append(string.Format("  {0} P{1} {2} {3} 类=[{4}] 矩形={5},{6},{7},{8} 进程={9} 文字长={10} 文字=[{11}]\r\n",
                        Hex(w.H), w.Prio, w.Visible ? "可见" : "隐藏", w.IsLeaf ? "叶子" : "有子窗口", w.Cls,
                        w.R.Left, w.R.Top, w.R.Right, w.R.Bottom, w.Proc, w.TextLen, Trim(OneLine(w.Text), 60)));
                }
                int cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
                POINT pt; pt.X = cx; pt.Y = cy;
                IntPtr at = W32.WindowAtPoint(pt);
                sb.Append("  【框中心 ").Append(cx).Append(",").Append(cy).Append("】窗口=").Append(Hex(at))
                  .Append(" 类=[").Append(W32.Cls(at)).Append("] 文字长=").Append(W32.TextLen(at))
                  .Append(" 文字=[").Append(Trim(OneLine(W32.ReadText(at)), 60)).Append("]\r\n");
                sb.Append("  【无障碍接口 MSAA】").Append(Msaa.ProbeAt(cx, cy)).Append("\r\n");
                sb.Append("  【MSAA子元素】").Append(Msaa.ProbeTree(cx, cy, 8)).Append("\r\n");
                sb.Append("  【焦点】").Append(Input.FocusInfo()).Append("\r\n\r\n");
            }

            sb.Append("--- 顶层窗口（可见）---\r\n");
            List<IntPtr> tops = Collect.TopWindows(0, 0, 0, 0, true);
            for (int i = 0; i < tops.Count; i++)
            {
                WinInfo w = Collect.Describe(tops[i]);
                if (w == null) continue;
                sb.Append(string.Format("  {0} [{1}] {2} 矩形={3},{4},{5},{6} 进程={7}\r\n",
                    Hex(w.H), w.Cls, Trim(w.Title, 40), w.R.Left, w.R.Top, w.R.Right, w.R.Bottom, w.Proc));
            }

            string outPath = null;
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                outPath = System.IO.Path.Combine(desk, "PACS诊断_请发给我.txt");
                System.IO.File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex) { Log.Ex("DumpFrames", ex); outPath = null; }
            Log.Info("框选诊断已写出: " + outPath);
            Log.Info("---- 诊断内容开始 ----\r\n" + sb.ToString() + "---- 诊断内容结束 ----");
            return outPath;
        }

        static long IntersectAreaRects(int[] a, int[] b)
        {
            // Rectangles are [left, top, right, bottom]. Non-overlap, including touching edges,
            // gives 0. Long arithmetic avoids int overflow for large boxes. 0,0,100,100 and
            // 50,50,150,150 give 50×50 = 2500.
            int l = Math.Max(a[0], b[0]);
            int t = Math.Max(a[1], b[1]);
            int r = Math.Min(a[2], b[2]);
            int btm = Math.Min(a[3], b[3]);
            if (r <= l || btm <= t) return 0;
            return (long)(r - l) * (btm - t);
        }

        // 框中心所在进程若是 explorer/本软件等，整个框选判为框错窗口（比对值须全小写）
        static bool IsBadProcess(string proc)
        {
            // The name is lowered before comparing, so the ASCII entries must be written in lower
            // case; the Chinese entry is unaffected by ToLower. A null or empty name is never
            // rejected.
            if (string.IsNullOrEmpty(proc)) return false;
            string p = proc.ToLower();
            return p == "explorer" || p == "explorer.exe"
                || p.IndexOf("pacs_helper") >= 0          // 本软件自己
                || p.IndexOf("影像诊断报告系统") >= 0      // 报告软件
                || p.IndexOf("radiology") >= 0
                || p.IndexOf("cua-driver") >= 0;
        }

        /// <summary>推送前预检：确认目标窗口可见、框中心确实落在它所属的进程上。通过返回 null。</summary>
        static string PreflightPacs(WinInfo w, int[] r)
        {
            // Returns null when the window is visible and the pixel at the box centre belongs to
            // its process. Otherwise it returns a message naming the class and process now at that
            // point.
            if (w == null || w.H == IntPtr.Zero) return "没找到 PACS 报告窗口（请先打开报告，再重新框选一次）。";
            if (!W32.IsWindowVisible(w.H)) return "PACS 报告窗口当前【不可见】（可能被最小化、或被别的窗口完全挡住）。\n请先把 PACS 报告窗口切到最前，再点推送。";
            // 探针：报告框中心点的窗口，必须属于目标窗口的进程
            int cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
            POINT p; p.X = cx; p.Y = cy;
            IntPtr at = W32.WindowAtPoint(p); uint pid = 0;
            if (at != IntPtr.Zero) W32.GetWindowThreadProcessId(at, out pid);
            // No window at the point also counts as a mismatch.
            if (at == IntPtr.Zero || pid != w.Pid)
            {
                string cls = W32.Cls(at), proc = Collect.ProcName(pid);
                return "框选位置(" + cx + "," + cy + ")上现在不是 PACS 报告窗口，而是 [" + cls + "]（进程=" + proc + "）。\n"
                     + "最常见原因：别的窗口（浏览器/其它软件）挡住了报告，或报告窗口被移动过。\n"
                     + "请：① 点一下 PACS 报告窗口让它显示在最前；② 如果报告窗口位置变了，请重新框选一次。";
            }
            return null;
        }

        /// <summary>框是否落进这个窗口里（中心点在窗口内、且窗口面积≥框面积的1/2）。</summary>
        static bool Covers(WinInfo w, int[] r)
        {
            // The box centre must lie inside the window rectangle (edges included), and the window
            // area must be at least half the box area. A 400×200 box (80000) is covered by a
            // window of 40000 or more.
            if (w == null) return false;
            int cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
            if (cx < w.R.Left || cx > w.R.Right || cy < w.R.Top || cy > w.R.Bottom) return false;
            long frameArea = (long)(r[2] - r[0]) * (r[3] - r[1]);
            return w.Area * 2 >= frameArea;   // 1/2
        }

        /// <summary>
        /// 强制前台 + 点击定位 + Ctrl+A + Ctrl+C，用剪贴板取正文（WM_GETTEXT 读不到的 PACS 才用这条慢路）。
        /// 先往剪贴板放哨兵字符串，复制后仍是哨兵说明没复制出任何内容。
        /// 最后都会 CollapseSelection，防止残留选区被误当成正文写回。
        /// </summary>
        static string ClipReadFrom(IntPtr h, int[] r)
        {
            // Order matters: the sentinel goes on the clipboard first, so an unchanged clipboard
            // after Ctrl+A, Ctrl+C means nothing was copied. Returns null when the clipboard
            // couldn't be set, the window couldn't be raised or the clipboard couldn't be read.
            // Returns "" when nothing was copied, otherwise the copied text.
            if (!Input.ClipSet(SENTINEL)) return null;   // 剪贴板被占用，读不到也不能当"空正文"
            bool fg = Input.ForceForeground(h);
            Log.Info("ClipReadFrom 强制前台=" + fg + " 前台类=[" + Input.ForegroundInfo() + "]");
            if (!fg) return null;
            Input.ClickTwice((r[0] + r[2]) / 2, (r[1] + r[3]) / 2);  // 两次无间隔点击
            Input.SelectAll();
            Input.Copy();
            string clip = Input.ClipGet();
            // The selection is collapsed right after copying, before any of the returns below.
            Input.CollapseSelection();
            if (clip == null) return null;           // 读不到剪贴板——拿不到真相
            if (clip == SENTINEL) return "";          // 没复制出任何内容 → 当作空正文
            return clip;
        }

        /// <summary>读一个整篇编辑器的正文：依次试 WM_GETTEXT、UIA、剪贴板、MSAA；都读不到返回 null。</summary>
        static string ReadWholeDoc(WinInfo w, int[] r, string channel)
        {
            // Tries a direct read (skipped for channel "clip"), then UIA at the box centre, then
            // the clipboard, then MSAA. A direct read giving "" also falls through. Because
            // ClipReadFrom returns "" for an empty document, null comes back only when the
            // clipboard route failed and MSAA also returned null.
            if (w == null) return null;
            string t;
            if (channel != "clip")
            {
                t = W32.ReadText(w.H);
                if (!string.IsNullOrEmpty(t)) return t;
            }
            // UIA 读到的内容必须像报告（含关键词）才采纳，避免把无关窗口的字当成报告正文。
            try
            {
                string ut = Uia.GetText((r[0] + r[2]) / 2, (r[1] + r[3]) / 2);
                if (!string.IsNullOrEmpty(ut))
                {
                    if (ut.IndexOf("所见") >= 0 || ut.IndexOf("意见") >= 0 || ut.IndexOf("描述") >= 0)
                    { Log.Info("UIA 直接读到正文 " + ut.Length + " 字"); return ut; }
                }
            }
            catch { }
            string sv = ClipReadFrom(w.H, r); if (sv != null) return sv;
            string mv = Msaa.GetValue((r[0] + r[2]) / 2, (r[1] + r[3]) / 2);
            Log.Info("剪贴板读取失败，MSAA 兜底=" + (mv == null ? "无" : "有(" + mv.Length + "字)"));
            return mv;
        }

        /// <summary>
        /// Sets the MSAA value at the box centre and logs the result; Push uses it as its final
        /// strategy.
        /// </summary>
        static bool TryMsaaWrite(int[] r, string text)
        {
            int cx = (r[0] + r[2]) / 2, cy = (r[1] + r[3]) / 2;
            bool ok = Msaa.SetValue(cx, cy, text);
            Log.Info("MSAA 写入(" + cx + "," + cy + ")=" + ok);
            return ok;
        }

        /// <summary>强制前台 → 点两下 → Ctrl+A → 键入文本替换。</summary>
        static bool TypeReplaceAll(IntPtr h, int[] r, string text)
        {
            // Gives up without typing if the window can't be raised. Otherwise the double click
            // and Ctrl+A make the typed text replace the whole content.
            bool fg = Input.ForceForeground(h);
            Log.Info("TypeReplaceAll 前台=" + fg + " 焦点=[" + Input.FocusInfo() + "]");
            if (!fg) return false;
            Input.ClickTwice((r[0] + r[2]) / 2, (r[1] + r[3]) / 2);
            Log.Info("TypeReplaceAll 点击后 焦点=[" + Input.FocusInfo() + "]");
            Input.SelectAll();
            return Input.TypeText(text);
        }

        /// <summary>
        /// Loads the clipboard first, so a busy clipboard fails before any clicks. true only means
        /// the paste was sent; callers check the result by reading back.
        /// </summary>
        static bool ClipReplaceAll(IntPtr h, int[] r, string text)
        {
            if (!Input.ClipSet(text)) return false;
            bool fg = Input.ForceForeground(h);
            Log.Info("ClipReplaceAll 强制前台=" + fg + " 前台类=[" + Input.ForegroundInfo() + "]");
            if (!fg) return false;
            Input.ClickTwice((r[0] + r[2]) / 2, (r[1] + r[3]) / 2);  // 两次无间隔点击
            Input.SelectAll();
            Input.Paste();
            Log.Info("ClipReplaceAll 粘贴完成 前台类=[" + Input.ForegroundInfo() + "]");
            return true;
        }

        // 剪贴板被占用时统一返回的失败 JSON（提示要等一会再试，而不是让人手动粘贴）
        static void FailClip()
        {
            // Prints the clipboard-busy failure JSON with method "single" and a retry-later
            // message.
            Console.WriteLine("{\"success\":false,\"method\":\"single\",\"message\":" + Json.Esc("剪贴板被别的程序占着，暂时写不进去，请稍后重试。") + "}");
        }

        /// <summary>探测框中心落在的窗口所属进程名（寻源日志用）。</summary>
        static string ProcUnder(int[] r)
        {
            // Process name of the window at the box centre, taken from Describe. Returns "" when
            // there's no window, no description or any exception.
            try
            {
                POINT p; p.X = (r[0] + r[2]) / 2; p.Y = (r[1] + r[3]) / 2;
                IntPtr h = W32.WindowAtPoint(p);
                if (h == IntPtr.Zero) return "";
                uint pid; W32.GetWindowThreadProcessId(h, out pid);
                WinInfo w = Collect.Describe(h);
                return w == null ? "" : w.Proc;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Sorts the passed list in place by descending score, so the caller's list changes order.
        /// Logs at most 15 entries.
        /// </summary>
        static void DumpCandidates(string tag, int[] rect, List<WinInfo> cands)
        {
            cands.Sort(delegate(WinInfo a, WinInfo b) { return b.Score.CompareTo(a.Score); });
            Log.Info("--- " + tag + " " + Rect(new RECT { Left = rect[0], Top = rect[1], Right = rect[2], Bottom = rect[3] })
                + " 候选 " + cands.Count + " 个 ---");
            for (int i = 0, n = Math.Min(15, cands.Count); i < n; i++)
            {
                WinInfo w = cands[i];
                Log.Info(string.Format("  {0} 分={1} P{2} 叶子={3} [{4}] 文字长={5} 文字=[{6}]",
                    Hex(w.H), w.Score, w.Prio, w.IsLeaf ? "是" : "否", w.Cls, w.TextLen, Trim(OneLine(w.Text), 40)));
            }
        }

        /// <summary>推送/提取前，按保存的进程、类名和矩形重新认出这回要写的目标（句柄失效也能顶上）。</summary>
        static bool ResolveRole(int[] r, string ch, string proc, string cls, out WinInfo win, out int cx, out int cy)
        {
            // Re-identifies a box's target on each call. Candidates from the saved rectangle are
            // narrowed to the saved process, then to the saved class. The same-class pool is
            // preferred and the same-process pool is the fallback; with no candidate in the saved
            // process it fails. An empty saved process or class matches everything. cx and cy are
            // always the box centre.
            cx = (r[0] + r[2]) / 2; cy = (r[1] + r[3]) / 2;
            win = null;
            // The MSAA channel succeeds with win null; callers that need a window must check for
            // it.
            if (ch == "msaa") return true;   // 坐标靠空间映射，不依赖句柄
            var cands = Collect.Candidates(r[0], r[1], r[2], r[3], 1, false);
            var samePool = new List<WinInfo>(); var sameProc = new List<WinInfo>();
            for (int i = 0; i < cands.Count; i++)
            {
                if (proc == "" || cands[i].Proc == proc) { sameProc.Add(cands[i]); if (cls == "" || cands[i].Cls == cls) samePool.Add(cands[i]); }
            }
            var pool = samePool.Count > 0 ? samePool : sameProc;
            if (pool.Count == 0)
            {
                Log.Info("ResolveRole 矩形=" + r[0] + "," + r[1] + "," + r[2] + "," + r[3] + " 候选=" + cands.Count + " 但框选时的进程[" + proc + "]一个都没匹配上 → 判定失效");
                return false;
            }   // 进程都对不上 → 认出来的不是 PACS
            // BestInRect can still return null for the pool, which makes the method return false.
            win = Collect.BestInRect(pool, r[0], r[1], r[2], r[3]);
            Log.Info("ResolveRole 矩形=" + r[0] + "," + r[1] + "," + r[2] + "," + r[3] + " 候选=" + cands.Count
                + " 同进程=" + sameProc.Count + " 同类=" + samePool.Count + " 池=" + pool.Count + " 期望类=[" + cls + "]"
                + " 选中=" + (win == null ? "无" : (Hex(win.H) + " [" + win.Cls + "] P" + win.Prio + " 可见=" + win.Visible)));
            if (samePool.Count == 0 && sameProc.Count > 0)
            {
                // 排查时的线索：同进程里有这些候选，但类名没匹配上期望
                for (int qi = 0; qi < sameProc.Count && qi < 6; qi++)
                    Log.Info("    同进程候选 " + Hex(sameProc[qi].H) + " [" + sameProc[qi].Cls + "] 可见=" + sameProc[qi].Visible);
            }
            return win != null;
        }

        /// <summary>
        /// 把保存的配置以及两个框的候选排名、本程序会选中的控件一次性打印出来。
        /// 只读不写，不点菜单。
        /// </summary>
        static int ResolveDebug()
        {
            // Prints the saved configuration and, for each box, the top 8 candidates and the one
            // BestInRect would choose. This ranking ignores the saved process and class that
            // ResolveRole applies.
            W32.MakeDpiAware();
            Cfg.Load();
            var sb = new System.Text.StringBuilder();
            sb.Append("配置文件：").Append(Cfg.FilePath).Append("\r\n");
            sb.Append("影像所见 rect=").Append(Show(Cfg.Finding))
              .Append(" 通道=").Append(Cfg.FindingCh).Append(" 置信度=P").Append(Cfg.FindingPrio).Append("\r\n");
            sb.Append("诊断意见 rect=").Append(Show(Cfg.Opinion))
              .Append(" 通道=").Append(Cfg.OpinionCh).Append(" 置信度=P").Append(Cfg.OpinionPrio).Append("\r\n\r\n");
            string[] tags = new string[] { "影像所见", "诊断意见" };
            int[][] rs = new int[][] { Cfg.Finding, Cfg.Opinion };
            for (int i = 0; i < 2; i++)
            {
                if (rs[i] == null) { sb.Append(tags[i]).Append("：未配置\r\n"); continue; }
                int[] r = rs[i];
                sb.Append("--- ").Append(tags[i]).Append(" 框 (")
                  .Append(r[0]).Append(",").Append(r[1]).Append(",").Append(r[2]).Append(",").Append(r[3]).Append(") 候选：\r\n");
                var cands = Collect.Candidates(r[0], r[1], r[2], r[3], 1, false);
                cands.Sort(delegate(WinInfo p, WinInfo q) { return q.Score.CompareTo(p.Score); });
                for (int j = 0; j < Math.Min(8, cands.Count); j++)
                {
                    WinInfo w = cands[j];
                    sb.Append("    ").Append(Hex(w.H)).Append(" P").Append(w.Prio).Append(w.Visible ? " 可见" : " 隐藏")
                      .Append(w.IsLeaf ? " 叶子" : "").Append(" 分=").Append(w.Score)
                      .Append(" [").Append(w.Cls).Append("] 文字=[").Append(Trim(OneLine(w.Text), 30)).Append("]\r\n");
                }
                WinInfo pick = Collect.BestInRect(cands, r[0], r[1], r[2], r[3]);
                sb.Append("    本程序会选中：").Append(pick == null ? "（无）" : Hex(pick.H) + " [" + pick.Cls + "]").Append("\r\n\r\n");
            }
            Console.WriteLine(sb.ToString());
            return 0;
        }

        /// <summary>
        /// Same format as ShowRect.
        /// </summary>
        static string Show(int[] r) { return r == null ? "(无)" : (r[0] + "," + r[1] + "," + r[2] + "," + r[3]); }

        /// <summary>
        /// Takes the fast route when the saved finding handle still exists, can be described, and
        /// matches the saved process (or none was saved). The opinion handle defaults to the
        /// finding handle, and centres come from the windows' current rectangles, not the saved
        /// boxes. Otherwise both roles are resolved from their rectangles through ResolveRole.
        /// </summary>
        static bool Resolve(out WinInfo w1, out WinInfo w2, out int x1, out int y1, out int x2, out int y2)
        {
            w1 = w2 = null; x1 = y1 = x2 = y2 = 0;
            Cfg.Load();
            if (Cfg.Finding == null || Cfg.Opinion == null) return false;
            // 1) 如果保存过句柄且窗口仍在、进程也对得上，直接用句柄
            if (Cfg.FindingHwnd != 0 && W32.IsWindow((IntPtr)Cfg.FindingHwnd))
            {
                WinInfo a = Collect.Describe((IntPtr)Cfg.FindingHwnd);
                IntPtr oh = Cfg.OpinionHwnd != 0 ? (IntPtr)Cfg.OpinionHwnd : (IntPtr)Cfg.FindingHwnd;
                WinInfo b = oh.Equals((IntPtr)Cfg.FindingHwnd) ? a : Collect.Describe(oh);
                // An empty saved process disables the process check.
                bool sameProc = Cfg.FindingProc == null || Cfg.FindingProc.Length == 0
                    || (a != null && a.Proc == Cfg.FindingProc);
                if (a != null && b != null && sameProc)
                {
                    w1 = a; w2 = b;
                    x1 = (a.R.Left + a.R.Right) / 2; y1 = (a.R.Top + a.R.Bottom) / 2;
                    x2 = (b.R.Left + b.R.Right) / 2; y2 = (b.R.Top + b.R.Bottom) / 2;
                    // In single mode both roles always share the finding window.
                    if (Cfg.Mode == "single") w2 = w1;
                    Log.Info("Resolve 走句柄快路径 f=" + a.H + " o=" + b.H);
                    return true;
                }
                Log.Info("Resolve 句柄不可用（进程不符或窗口已关闭），回退按坐标重认");
            }
            // 2) 否则按保存的矩形在线认出
            if (!ResolveRole(Cfg.Finding, Cfg.FindingCh, Cfg.FindingProc, Cfg.FindingCls, out w1, out x1, out y1)) return false;
            if (!ResolveRole(Cfg.Opinion, Cfg.OpinionCh, Cfg.OpinionProc, Cfg.OpinionCls, out w2, out x2, out y2)) return false;
            // In multi mode, both boxes resolving to the same window is rejected.
            if (w1 != null && w2 != null && w1.H == w2.H && Cfg.Mode != "single") return false;
            if (Cfg.Mode == "single" && w1 != null) w2 = w1;
            return true;
        }

        // ===================== 提取 =====================

        static int Fetch()
        {
            // Resolve failing, or the preflight failing, stops the fetch before anything is read.
            WinInfo w1, w2; int x1, y1, x2, y2;
            if (!Resolve(out w1, out w2, out x1, out y1, out x2, out y2))
            {
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("PACS 编辑框已失效，请重新框选。") + "}");
                return 0;
            }
            // 护栏：认出来的目标若不是 PACS 本进程的窗口（常见原因=PACS 窗口被别的窗口挡住/移走了），直接拒绝
            string guardErr = PreflightPacs(w1, Cfg.Finding);
            if (guardErr != null)
            {
                Log.Info("预检未通过: " + guardErr.Replace("\r\n", " "));
                Console.WriteLine("{\"success\":false,\"method\":\"preflight\",\"message\":" + Json.Esc(guardErr) + "}");
                return 0;
            }

            // Single mode reads the whole document and splits it by headings. Nothing is written
            // back, unlike high-confidence multi mode below.
            if (Cfg.Mode == "single")
            {
                string doc = ReadWholeDoc(w1, Cfg.Finding, Cfg.Channel);
                Log.Info("fetch(single) 通道=" + Cfg.Channel + " 正文长度=" + Safe(doc).Length);
                // null means no route could read the document; it is reported as a failure rather
                // than as an empty report.
                if (doc == null)
                {
                    // 拿不到正文就实话实说，别假装是空报告
                    Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("读不到报告正文（既读不出文字，也没法用 Ctrl+A/Ctrl+C 复制）。\n请确认 PACS 报告窗口没有被别的窗口挡住、并且正文框可以点进去。") + ",\"exam\":\"\"}");
                    return 0;
                }
                // Whitespace-only text is a successful, empty read.
                if (doc.Trim().Length == 0)
                {
                    Console.WriteLine("{\"success\":true,\"message\":" + Json.Esc("报告正文当前是空的（没有内容可提取）") + ",\"describe\":\"\",\"diagnose\":\"\",\"exam\":\"\"}");
                    return 0;
                }
                Doc.Parts parts = Doc.Split(doc);
                if (!parts.Ok)
                {
                    string dump = DumpFrames("single 模式提取：正文里找不到【影像所见/检查所见】【诊断意见/结论】标题", Cfg.Finding, Cfg.Opinion);
                    Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("读到了报告正文，但里面没有【影像所见/检查所见】和【诊断意见/结论】标题，没法自动分段。\n"
                        + "正文前 200 字：" + Trim(OneLine(doc), 200) + "\n\n诊断信息" + DumpWhere(dump) + "，请发我。")
                        + ",\"dump\":" + Json.Esc(Safe(dump)) + ",\"exam\":\"\"}");
                    return 0;
                }
                // 只读取 PACS 的文字，PACS 侧保持不动
                Console.WriteLine("{\"success\":true,\"message\":" + Json.Esc("已读取（整篇编辑器，按标题分段；为避免误改，PACS 里的文字保持不动）")
                    + ",\"describe\":" + Json.Esc(parts.Finding) + ",\"diagnose\":" + Json.Esc(parts.Opinion) + ",\"exam\":\"\"}");
                return 0;
            }

            // 分框模式
            string sv = ReadBy(Cfg.FindingCh, w1, Cfg.Finding);
            // Both sections must be readable; either one being null fails the whole fetch.
            string so = ReadBy(Cfg.OpinionCh, w2, Cfg.Opinion);
            Log.Info("fetch 通道=" + Cfg.FindingCh + "/" + Cfg.OpinionCh + " 长度=" + Safe(sv).Length + "," + Safe(so).Length);
            if (sv == null || so == null)
            {
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("编辑框不支持直接读取，请手动复制粘贴。") + "}");
                return 0;
            }
            // 低置信度命中（没找到标准编辑框）：不清空 PACS，只把读到的填过去，请用户核对
            bool low = Cfg.FindingPrio < 2 || Cfg.OpinionPrio < 2;
            string msg;
            // When both boxes were chosen with priority 2 or more, the PACS fields are cleared by
            // writing "" after reading, which makes fetch a cut. The results of those writes
            // aren't checked. With low confidence nothing is cleared.
            if (low) msg = "已读取（低置信度：不确定是否框到了真正的编辑框，为避免误清空，PACS 里的文字保持不动，请自行确认）";
            else
            {
                // 提取=从 PACS 剪切（影像所见 + 诊断意见）
                WriteBy(Cfg.FindingCh, w1, Cfg.Finding, ""); WriteBy(Cfg.OpinionCh, w2, Cfg.Opinion, "");
                msg = "已从 PACS 剪切（影像所见 + 诊断意见）";
            }
            Console.WriteLine("{\"success\":true,\"message\":" + Json.Esc(msg) + ",\"describe\":" + Json.Esc(sv)
                + ",\"diagnose\":" + Json.Esc(so) + ",\"exam\":\"\"}");
            return 0;
        }

        // ===================== 推送 =====================

        static int Push(string[] args)
        {
            // In multi mode the decoded texts are written as given; in single mode their leading
            // headings are stripped first.
            string f = B64Decode(Arg(args, "--finding-b64", ""));
            string g = B64Decode(Arg(args, "--opinion-b64", ""));
            WinInfo w1, w2; int x1, y1, x2, y2;
            if (!Resolve(out w1, out w2, out x1, out y1, out x2, out y2))
            {
                Console.WriteLine("{\"success\":false,\"message\":" + Json.Esc("PACS 编辑框已失效，请重新框选。") + "}");
                return 0;
            }

            // Single mode is handled entirely inside this branch and returns. Any other mode falls
            // to the per-field writes at the end.
            if (Cfg.Mode == "single")
            {
                string doc = ReadWholeDoc(w1, Cfg.Finding, Cfg.Channel);   // 读到的就是"整篇报告一个编辑器"的原文
                Doc.Parts parts = Doc.Split(doc);
                Log.Info("push(single) 通道=" + Cfg.Channel + " 正文长度=" + Safe(doc).Length + " 分段成功=" + parts.Ok);
                // 从 Word 复制下来的内容前缀常带着"影像所见：""诊断意见："等标题文字，直接贴回去会出现两行标签，先剥掉
                string sA = StripLeadTitle(Safe(f).Trim()), sO = StripLeadTitle(Safe(g).Trim());
                // 白纸报告（正文为空）或读不到正文：按位置分别写入两段
                if (doc == null || doc.Trim().Length == 0)
                {
                    // An empty or unreadable document has no headings to replace, so the two texts
                    // are written at their positions through FieldWriteByStrategy. Success
                    // requires each non-empty text, whitespace removed, to appear in the
                    // read-back.
                    string[] plan = new string[] { "field" };
                    string used = ""; bool ok = false; string back = "";
                    for (int i = 0; i < plan.Length && !ok; i++)
                    {
                        bool act = Input.FieldWriteByStrategy(plan[i], w1.H, Cfg.Finding, sA, Cfg.Opinion, sO);
                        System.Threading.Thread.Sleep(650);   // 等书写面板刷新
                        back = Safe(ReadWholeDoc(w1, Cfg.Finding, Cfg.Channel));
                        string nb = Norm(back);
                        ok = act && (sA.Length == 0 || nb.IndexOf(Norm(sA)) >= 0)
                              && (sO.Length == 0 || nb.IndexOf(Norm(sO)) >= 0);
                        used = plan[i];
                        Log.Info("push(空白) 方式=" + used + " 动作=" + act + " 校验=" + ok + " 回读=" + back.Length);
                    }
                    if (ok)
                    {
                        // With "field" as the only plan entry, AssistMode is set to "type" here.
                        Cfg.AssistMode = (used == "fieldpaste") ? "paste" : "type"; Cfg.Save();
                        Console.WriteLine("{\"success\":true,\"method\":\"single\",\"message\":" + Json.Esc("已写入 PACS（分别写入影像所见与诊断意见）") + "}");
                        return 0;
                    }
                    // On failure the texts are saved as pending and NeedAssist is set, so
                    // AssistAction can take over without arguments.
                    Cfg.PendingF = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sA));
                    Cfg.PendingG = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sO));
                    Cfg.NeedAssist = 1; Cfg.Save();
                    string dump = DumpFrames("空白/读不到正文：三套按位置写入都没生效", Cfg.Finding, Cfg.Opinion,
                        "回读正文(" + Safe(back).Length + "字)=[" + Trim(OneLine(Safe(back)), 400) + "]");
                    Console.WriteLine("{\"success\":false,\"method\":\"single\",\"message\":" + Json.Esc("这三套“按位置写入”都没生效（这个编辑器要真人点击才会出现输入光标）。\n马上会弹出提示条：请按提示点一下书写区，我替你把字打进去。\n（若没弹提示条：双击 PACS诊断工具\\11-点哪打哪(手动运行).bat）")
                        + ",\"dump\":" + Json.Esc(Safe(dump)) + "}");
                    return 0;
                }
                if (!parts.Ok)
                {
                    string dump = DumpFrames("single 模式推送：正文里找不到标题，且正文非空", Cfg.Finding, Cfg.Opinion);
                    Console.WriteLine("{\"success\":false,\"method\":\"single\",\"message\":" + Json.Esc("报告正文里没有【影像所见/检查所见】和【诊断意见/结论】标题，没法自动写入。（正文前 200 字：" + Trim(OneLine(Safe(doc)), 200) + "）\n诊断信息" + DumpWhere(dump) + "，请发我。")
                        + ",\"dump\":" + Json.Esc(Safe(dump)) + "}");
                    return 0;
                }
                // Merge builds the full document with both sections replaced; the whole-document
                // strategies write this.
                string newdoc = Doc.Merge(parts, sA, sO);
                // 已知这台 PACS 需要"点哪打哪"：存好待写内容，交给 assist
                if (Cfg.NeedAssist == 1)
                {
                    // NeedAssist, set by an earlier failure, makes push skip every strategy. It
                    // stores the texts and reports failure with the click-to-type instructions.
                    Cfg.PendingF = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sA));
                    Cfg.PendingG = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sO));
                    Cfg.Save();
                    Console.WriteLine("{\"success\":false,\"method\":\"single\",\"message\":" + Json.Esc("这台 PACS 需要「点哪打哪」才能写进去，这次直接走它：\n马上会弹出提示条 → 请点一下「检查所见」的空白书写处 → 再点一下「诊断意见」的空白书写处。") + "}");
                    return 0;
                }
                // Default order of whole-document and per-field strategies. Any name the loop
                // doesn't match falls to the MSAA write.
                string[] plan2 = new string[] { "uia", "menupaste", "field", "fieldchar", "wm", "wmchar", "type", "wmpaste", "emrep", "paste", "msaa" };
                string[] order = plan2;
                // The last verified strategy moves to the front and the rest keep their order.
                // LastGood "type" gives type, uia, menupaste, field, fieldchar, wm, wmchar,
                // wmpaste, emrep, paste, msaa. A saved name not in the list leaves the order
                // unchanged.
                if (Cfg.LastGood != null && Cfg.LastGood.Length > 0)
                {
                    // 这台 PACS 上次证实可行的通道排第一，其余按原顺序回退
                    var orderedPref = new List<string>();
                    for (int qi = 0; qi < plan2.Length; qi++) if (plan2[qi] == Cfg.LastGood) orderedPref.Add(plan2[qi]);
                    for (int qi = 0; qi < plan2.Length; qi++) if (plan2[qi] != Cfg.LastGood) orderedPref.Add(plan2[qi]);
                    order = orderedPref.ToArray();
                    Log.Info("push(single) 优先通道=" + Cfg.LastGood);
                }

                string back2 = "";
                Doc.Parts bp = null;
                bool verified = false;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                string usedCh = "(未写入)";
                bool wroteBack = false;
                var trail = new System.Text.StringBuilder();
                for (int i = 0; i < order.Length && !verified; i++)
                {
                    // The 8 s budget is checked only before starting another attempt. The first
                    // attempt always runs, and one slow attempt can push the total past 8 s.
                    if (i > 0 && sw.ElapsedMilliseconds > 8000)
                    {
                        Log.Info("通道试错超 8 秒，停止继续尝试");
                        break;
                    }
                    string q = order[i];
                    bool act;
                    // "field" and "fieldchar" write the two sections separately by clicking into
                    // each box; every other strategy writes newdoc whole.
                    if (q == "wm") act = WriteBy(Cfg.FindingCh, w1, Cfg.Finding, newdoc);
                    else if (q == "paste") act = ClipReplaceAll(w1.H, Cfg.Finding, newdoc);
                    else if (q == "type") act = TypeReplaceAll(w1.H, Cfg.Finding, newdoc);
                    else if (q == "wmchar") act = Input.WmCharReplace(w1.H, Cfg.Finding, newdoc);
                    else if (q == "wmpaste") act = Input.WmPasteReplace(w1.H, Cfg.Finding, newdoc);
                    else if (q == "emrep") act = Input.EmReplaceAll(w1.H, Cfg.Finding, newdoc);
                    else if (q == "uia") act = Uia.SetText((Cfg.Finding[0] + Cfg.Finding[2]) / 2, (Cfg.Finding[1] + Cfg.Finding[3]) / 2, newdoc);
                    else if (q == "menupaste") act = Input.MenuPasteReplace(w1.H, Cfg.Finding, newdoc);
                    else if (q == "field") act = Input.FieldTypeByClick(w1.H, Cfg.Finding, sA, Cfg.Opinion, sO, false);
                    else if (q == "fieldchar") act = Input.FieldTypeByClick(w1.H, Cfg.Finding, sA, Cfg.Opinion, sO, true);
                    else act = TryMsaaWrite(Cfg.Finding, newdoc);

                    // The strategy already known to work gets a shorter settle time.
                    System.Threading.Thread.Sleep(q == Cfg.LastGood ? 600 : 900);
                    back2 = Safe(ReadWholeDoc(w1, Cfg.Finding, Cfg.Channel));
                    bp = Doc.Split(back2);
                    // Verified only when the read-back splits into sections and each equals the
                    // intended text after whitespace removal. The "act" result alone never counts.
                    verified = bp.Ok && Norm(bp.Finding) == Norm(sA) && Norm(bp.Opinion) == Norm(sO);

                    trail.Append("通道 ").Append(q).Append(": 动作发出=").Append(act).Append(" 正文变了吗=").Append(verified)
                         .Append(" 回读=").Append(Safe(back2).Length).Append("字");
                    trail.Append(" 焦点=[").Append(Input.FocusInfo()).Append("]\r\n");
                    IntPtr fgw = Input.GetForegroundWindow();
                    uint fgPid; W32.GetWindowThreadProcessId(fgw, out fgPid);
                    // A leftover selection is cleared only while the report process is in front,
                    // so no other program receives that keystroke.
                    if (fgPid == w1.Pid)
                    {
                        Input.ClearSelection();
                        Log.Info("已收掉选区（防变蓝）");
                    }
                    Log.Info("push(single) 通道" + q + " 动作=" + act + " 校验=" + verified);
                    if (verified) { wroteBack = true; usedCh = q; }
                }
                Log.Info("push(single) 方式=" + usedCh + " 写回=" + wroteBack + " 校验=" + verified);
                // LastGood and NeedAssist are saved only when they actually change.
                if (verified && (Cfg.LastGood != usedCh || Cfg.NeedAssist != 0))
                {
                    Cfg.LastGood = usedCh;
                    Cfg.NeedAssist = 0;
                    Cfg.Save();
                    Log.Info("记住可用通道=" + usedCh);
                }
                if (verified)
                {
                    Console.WriteLine("{\"success\":true,\"method\":\"single\",\"message\":" + Json.Esc("已推送到 PACS（整篇编辑器：替换了影像所见与诊断意见两段，其它内容保持不变）") + "}");
                    return 0;
                }

                // On failure, later pushes go straight to the click-to-type flow. The merged
                // document is put on the clipboard for a manual paste, and the dump records every
                // attempt.
                Cfg.NeedAssist = 1;
                Cfg.PendingF = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sA));
                Cfg.PendingG = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sO));
                Cfg.Save();
                bool clipOk = Input.ClipSet(newdoc);
                string dumpFail = DumpFrames("single 模式推送后校验不通过", Cfg.Finding, Cfg.Opinion,
                    "写入方式=" + usedCh + "  写回成功=" + wroteBack
                    + "\r\n通道尝试轨迹:\r\n" + trail.ToString()
                    + "\r\n写入用配置: mode=" + Cfg.Mode + " channel=" + Cfg.Channel + " empty=" + Cfg.Empty
                    + "\r\n框①(影像所见)=" + Show(Cfg.Finding) + " 类=[" + Cfg.FindingCls + "] 进程=" + Cfg.FindingProc + " 通道=" + Cfg.FindingCh
                    + "\r\n框②(诊断意见)=" + Show(Cfg.Opinion) + " 类=[" + Cfg.OpinionCls + "] 进程=" + Cfg.OpinionProc + " 通道=" + Cfg.OpinionCh
                    + "\r\n本次要写的 影像所见=[" + Trim(sA, 800) + "]"
                    + "\r\n本次要写的 诊断意见=[" + Trim(sO, 800) + "]"
                    + "\r\n写入前读到的正文(" + Safe(doc).Length + "字)=[" + Trim(Safe(doc), 1500) + "]"
                    + "\r\n准备写回的整篇(" + newdoc.Length + "字)=[" + Trim(newdoc, 1500) + "]"
                    + "\r\n写入后回读的正文(" + Safe(back2).Length + "字)=[" + Trim(Safe(back2), 1500) + "]"
                    + "\r\n回读分段成功=" + (bp != null && bp.Ok)
                    + "\r\n分段逐字对比(忽略空白): 影像所见=" + (bp != null && Norm(bp.Finding) == Norm(sA))
                    + " 诊断意见=" + (bp != null && Norm(bp.Opinion) == Norm(sO)));
                Console.WriteLine("{\"success\":false,\"method\":\"single\",\"message\":" + Json.Esc(
                    "推送没成功：PACS 这个报告编辑器把“程序模拟的输入”全部忽略了（你手动能打字，说明报告本身可编辑，但这个自绘控件不认模拟按键/粘贴）。\n请手动粘一次：点进 PACS 报告正文 → Ctrl+A 全选 → Ctrl+V。（剪贴板里是【整篇报告】，已含姓名/设备等表头，与自动写入等效，不会丢内容）\n把下面这个诊断文件发我，我继续想办法。\n"
                    + (clipOk ? "我已经把【影像所见 + 诊断意见】放进剪贴板了：请点进 PACS 报告正文 → Ctrl+A 全选 → Ctrl+V 粘贴，（若只想替换两段，可只选中那两段再粘）\n" : "")
                    + "诊断信息（含写入前后正文原文）" + DumpWhere(dumpFail) + "，请发我。")
                    + ",\"dump\":" + Json.Esc(Safe(dumpFail)) + "}");
                return 0;
            }

            // 分框模式：影像所见、诊断意见各框各写
            bool okA = WriteBy(Cfg.FindingCh, w1, Cfg.Finding, f);
            // Multi mode: okA from the line above and okB here both come from WriteBy, which tries
            // the direct write and then MSAA. Nothing is read back to check them.
            bool okB = WriteBy(Cfg.OpinionCh, w2, Cfg.Opinion, g);
            Log.Info("push 通道=" + Cfg.FindingCh + "/" + Cfg.OpinionCh + " 结果=" + okA + "," + okB);
            // Success requires both writes; a low-priority box adds a reminder to check where the
            // text landed.
            if (okA && okB)
            {
                string msg = "已推送到 PACS（影像所见 + 诊断意见）";
                if (Cfg.FindingPrio < 2 || Cfg.OpinionPrio < 2) msg += "\n（低置信度：请到 PACS 里核对一下文字是否落在正确的位置）";
                Console.WriteLine("{\"success\":true,\"method\":\"direct\",\"message\":" + Json.Esc(msg) + "}");
                return 0;
            }
            Console.WriteLine("{\"success\":false,\"method\":\"direct\",\"message\":" + Json.Esc("推送失败：PACS 编辑框不接受直接写入。\n请用软件的「复制」按钮，在 PACS 里手动粘贴。") + "}");
            return 0;
        }

        // ===================== 内部单次操作 =====================

        static int ReadOne(string[] args)
        {
            // --hwnd is a decimal handle value, 0 when missing. success is false only when the
            // read returns null, and text is then "".
            IntPtr h = new IntPtr(long.Parse(Arg(args, "--hwnd", "0")));
            string t = W32.ReadText(h);
            Console.WriteLine("{\"success\":" + (t == null ? "false" : "true") + ",\"class\":" + Json.Esc(W32.Cls(h))
                + ",\"text\":" + Json.Esc(t == null ? "" : t) + "}");
            return 0;
        }

        static int WriteOne(string[] args)
        {
            // Writes the decoded text to the given handle; success reflects only W32.WriteText's
            // return value.
            IntPtr h = new IntPtr(long.Parse(Arg(args, "--hwnd", "0")));
            string b64 = Arg(args, "--b64", "");
            string text = B64Decode(b64);
            bool ok = W32.WriteText(h, text);
            Console.WriteLine("{\"success\":" + (ok ? "true" : "false") + "}");
            return 0;
        }

        // ===================== 辅助 =====================

        static string Hex(IntPtr h) { return "0x" + ((long)h).ToString("X"); }
        /// <summary>
        /// Formats as "(l,t,r,b)" for log and report lines.
        /// </summary>
        static string Rect(RECT r) { return "(" + r.Left + "," + r.Top + "," + r.Right + "," + r.Bottom + ")"; }
        /// <summary>
        /// Uses strict comparisons, so touching edges don't count: a window 0,0,100,100 against a
        /// box 100,0,200,100 gives false.
        /// </summary>
        static bool Overlaps(RECT a, int l, int t, int r, int b)
        {
            int l1 = a.Left, t1 = a.Top, r1 = a.Right, b1 = a.Bottom;
            return (r1 > l) && (l1 < r) && (b1 > t) && (t1 < b);
        }
        /// <summary>
        /// CR, LF and tab become spaces so text fits on one report line; null gives "".
        /// </summary>
        static string OneLine(string s) { return s == null ? "" : s.Replace("\r", " ").Replace("\n", " ").Replace("\t", " "); }
        /// <summary>
        /// Cuts to n characters and appends "…": ("abcdef", 3) gives "abc…". Shorter strings pass
        /// unchanged and null gives "".
        /// </summary>
        static string Trim(string s, int n) { if (s == null) return ""; if (s.Length <= n) return s; return s.Substring(0, n) + "…"; }
    }
}
