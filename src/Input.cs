/*
 * Drives another program's UI on Windows in three ways: it builds keyboard and mouse events and
 * submits them through SendInput, it sends edit-control messages with a timeout, and it stages
 * text on the clipboard. Key and Mouse fill INPUT records, and Send submits a whole array in one
 * call; Chord, the clicks, Drag and TypeText are all built on that. Synthesized input goes to
 * whatever window is in front and focused, so the position-based writers call ForceForeground
 * first. The clipboard helpers support a sequence of snapshot, set, paste, then restore, and the
 * restore happens only if the clipboard still holds the text that was placed. The public write
 * routines combine these pieces into strategies selected by string keys.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PacsHelper
{
    /* ---------------- SendInput 结构（与 Windows 头文件同布局，x64 上 40 字节）---------------- */
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT { public uint Type; public INPUTUNION U; }

    /// <summary>
    /// Mi and Ki both start at offset 0, so the union is as large as MOUSEINPUT, the larger record.
    /// That size is what makes Marshal.SizeOf(INPUT) equal the native 40 bytes that SendInput
    /// checks. Key and Mouse each fill only their own member and leave the rest zero.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT Mi; [FieldOffset(0)] public KEYBDINPUT Ki; }

    /// <summary>
    /// Dx and Dy stay 0 in every record built here, and no move flag is set, so each button event
    /// acts at the cursor position already set by SetCursorPos.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int Dx, Dy; public uint Data, Flags, Time; public IntPtr Extra; }

    /// <summary>
    /// When KEYEVENTF_UNICODE is set, Scan carries a UTF-16 code unit and Vk stays 0. Otherwise Vk
    /// names the key and Scan is left 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }

    // =============================================================
    // 模拟输入：键盘 / 鼠标（SendInput）、前台与焦点、剪贴板。
    // 所有写入通道最终都落到这里。
    // =============================================================
    public static class Input
    {
        // 逐字输入：每批 SendInput 的字符数、批与批之间的间隔（毫秒）
        public static int TypeBatch = 6;
        /// <summary>
        /// TypeText reads both fields on every call. A TypeBatch below 1 is treated as 1, and a
        /// TypeGapMs of 0 or less sends the batches back to back.
        /// </summary>
        public static int TypeGapMs = 4;

        private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
        /// <summary>
        /// KEYEVENTF_UNICODE lets TypeText enter any character without mapping it through the
        /// keyboard layout.
        /// </summary>
        private const uint KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4;
        private const uint MOUSEEVENTF_LEFTDOWN = 2, MOUSEEVENTF_LEFTUP = 4, MOUSEEVENTF_RIGHTDOWN = 8, MOUSEEVENTF_RIGHTUP = 0x10;
        private const ushort VK_RETURN = 0x0D, VK_CONTROL = 0x11, VK_ESCAPE = 0x1B, VK_END = 0x23;

        public static IntPtr GetForegroundWindow() { return W32.GetForegroundWindow(); }

        // ---- SendInput 基础 ----
        private static INPUT Key(ushort vk, ushort scan, uint flags)
        {
            INPUT i = new INPUT(); i.Type = INPUT_KEYBOARD;
            i.U.Ki.Vk = vk; i.U.Ki.Scan = scan; i.U.Ki.Flags = flags;
            return i;
        }
        private static INPUT Mouse(uint flags)
        {
            INPUT i = new INPUT(); i.Type = INPUT_MOUSE; i.U.Mi.Flags = flags;
            return i;
        }
        /// <summary>
        /// Returns true only when SendInput reports that every record was inserted, so a partial
        /// insert such as 3 of 4 counts as failure. Exceptions are logged and become false, which
        /// lets callers accumulate results with &amp;=.
        /// </summary>
        private static bool Send(params INPUT[] a)
        {
            try { return W32.SendInput((uint)a.Length, a, Marshal.SizeOf(typeof(INPUT))) == a.Length; }
            catch (Exception e) { Log.Ex("SendInput", e); return false; }
        }
        // Ctrl+某键
        private static void Chord(ushort vk)
        {
            // Keys are released in reverse order, so Ctrl is still down when the key goes up. All
            // four records go in one SendInput call, so no other input can come in between.
            Send(Key(VK_CONTROL, 0, 0), Key(vk, 0, 0), Key(vk, 0, KEYEVENTF_KEYUP), Key(VK_CONTROL, 0, KEYEVENTF_KEYUP));
        }

        // 把 h 所在的顶层窗口强制提到前台：最小化的先还原，挂到前台线程的输入上再 SetForegroundWindow。
        public static bool ForceForeground(IntPtr h)
        {
            if (h == IntPtr.Zero) return false;
            try
            {
                // GA_ROOT turns a child control handle into its top-level window, because only a
                // top-level window can be brought to the foreground. If that lookup fails, the
                // handle itself is used.
                IntPtr top = W32.GetAncestor(h, 2u);   // GA_ROOT
                if (top == IntPtr.Zero) top = h;
                if (W32.IsIconic(top)) W32.ShowWindow(top, 9);   // SW_RESTORE
                IntPtr fg = W32.GetForegroundWindow();
                if (fg != top)
                {
                    uint pid, me = W32.GetCurrentThreadId();
                    uint fgT = fg == IntPtr.Zero ? 0 : W32.GetWindowThreadProcessId(fg, out pid);
                    // Attaching this thread's input to the foreground thread lets
                    // SetForegroundWindow succeed for a caller that is not in front. The attach is
                    // skipped when there is no foreground window or when it belongs to this
                    // thread.
                    bool att = fgT != 0 && fgT != me && W32.AttachThreadInput(me, fgT, true);
                    W32.BringWindowToTop(top);
                    W32.SetForegroundWindow(top);
                    // Detaches only when the attach actually succeeded, so the two threads do not
                    // stay linked.
                    if (att) W32.AttachThreadInput(me, fgT, false);
                    // Gives the activation time to take effect before the check below.
                    Thread.Sleep(80);
                }
                // Success is judged by reading the foreground window again, not by the return
                // values of the calls above, so false means the window really is not in front.
                bool ok = W32.GetForegroundWindow() == top;
                Log.Info("ForceForeground " + W32.Cls(top) + " 结果=" + ok);
                return ok;
            }
            catch (Exception e) { Log.Ex("ForceForeground", e); return false; }
        }

        // ---- 鼠标 ----
        public static void MoveCursor(int x, int y) { W32.SetCursorPos(x, y); }
        public static void Click(int x, int y)
        {
            MoveCursor(x, y);
            Send(Mouse(MOUSEEVENTF_LEFTDOWN), Mouse(MOUSEEVENTF_LEFTUP));
        }
        // 两次无间隔点击
        public static void ClickTwice(int x, int y)
        {
            MoveCursor(x, y);
            // Both down/up pairs go in one batch with no pause, so nothing can arrive between the
            // two clicks.
            Send(Mouse(MOUSEEVENTF_LEFTDOWN), Mouse(MOUSEEVENTF_LEFTUP), Mouse(MOUSEEVENTF_LEFTDOWN), Mouse(MOUSEEVENTF_LEFTUP));
        }
        /// <summary>
        /// Acts at the current cursor position, so callers must place the cursor first.
        /// </summary>
        public static void RightClick() { Send(Mouse(MOUSEEVENTF_RIGHTDOWN), Mouse(MOUSEEVENTF_RIGHTUP)); }
        // 按住左键从 (x1,y1) 拖到 (x2,y2)：选中中间的文字
        private static void Drag(int x1, int y1, int x2, int y2)
        {
            MoveCursor(x1, y1);
            Send(Mouse(MOUSEEVENTF_LEFTDOWN));
            // The pauses on either side of the move let the target register the press, then the
            // new position, before the release.
            Thread.Sleep(40);
            MoveCursor(x2, y2);
            Thread.Sleep(40);
            Send(Mouse(MOUSEEVENTF_LEFTUP));
        }

        // ---- 按键 ----
        public static void KeyEsc() { Send(Key(VK_ESCAPE, 0, 0), Key(VK_ESCAPE, 0, KEYEVENTF_KEYUP)); }
        public static void SelectAll() { Chord((ushort)'A'); }
        /// <summary>
        /// The 120 ms pause after Ctrl+C gives the target time to put its selection on the
        /// clipboard before a caller reads it.
        /// </summary>
        public static void Copy() { Chord((ushort)'C'); Thread.Sleep(120); }
        public static void PasteNow() { Chord((ushort)'V'); }
        // 稍等剪贴板就绪再粘贴
        public static void Paste() { Thread.Sleep(60); PasteNow(); }
        public static void CtrlEnd() { Chord(VK_END); }

        // 收掉焦点控件的选区（不改文字）：EM_SETSEL(-1) 把选区收到插入点上
        public static void CollapseSelection()
        {
            IntPtr h = DocWindowFromForeground();
            if (h == IntPtr.Zero) return;
            IntPtr res;
            // EM_SETSEL with start -1 removes the selection and leaves the text unchanged. The
            // message goes to the focused control with abort-if-hung, so a frozen target does not
            // block this thread. The result is ignored.
            W32.SendMsgT(h, W32.EM_SETSEL, new IntPtr(-1), IntPtr.Zero, W32.SMTO_ABORTIFHUNG, W32.MSG_TIMEOUT, out res);
        }
        public static void ClearSelection() { CollapseSelection(); }

        // 在插入点键入整段文字：每个字符走 KEYEVENTF_UNICODE，换行按 Enter
        public static bool TypeText(string text)
        {
            // Null or empty text counts as success, and nothing is sent.
            if (string.IsNullOrEmpty(text)) return true;
            // All line endings become a single '\n' first, so "a\r\nb" produces one Enter rather
            // than two.
            string t = text.Replace("\r\n", "\n").Replace('\r', '\n');
            int batch = Math.Max(1, TypeBatch);
            bool all = true;
            // Example with TypeBatch 6: "abcdefgh" goes as one SendInput of 12 records (six
            // down/up pairs) and then one of 4 records, with a TypeGapMs sleep after each batch.
            for (int i = 0; i < t.Length; i += batch)
            {
                var list = new System.Collections.Generic.List<INPUT>();
                for (int j = i; j < t.Length && j < i + batch; j++)
                {
                    // A newline is pressed as the Enter key; every other character is injected as
                    // a Unicode down/up pair.
                    if (t[j] == '\n') { list.Add(Key(VK_RETURN, 0, 0)); list.Add(Key(VK_RETURN, 0, KEYEVENTF_KEYUP)); }
                    else { list.Add(Key(0, t[j], KEYEVENTF_UNICODE)); list.Add(Key(0, t[j], KEYEVENTF_UNICODE | KEYEVENTF_KEYUP)); }
                }
                // Once any batch is not fully accepted, all stays false, but the later batches are
                // still sent.
                all &= Send(list.ToArray());
                if (TypeGapMs > 0) Thread.Sleep(TypeGapMs);
            }
            Log.Info("TypeText " + t.Length + " 字 全部发出=" + all);
            return all;
        }

        // 逐字符 WM_CHAR 送进 h（换行送 '\r'）
        public static bool TypeByWmChar(IntPtr h, string text)
        {
            if (h == IntPtr.Zero) return false;
            if (string.IsNullOrEmpty(text)) return true;
            // CRLF and LF both become a single '\r', the character an Enter press produces as
            // WM_CHAR.
            string t = text.Replace("\r\n", "\n").Replace('\n', '\r');
            for (int i = 0; i < t.Length; i++)
            {
                IntPtr res;
                // A zero result counts as the character not being delivered. Typing stops at that
                // point, so the text may be only partly entered.
                if (W32.SendMsgT(h, W32.WM_CHAR, new IntPtr(t[i]), IntPtr.Zero, W32.SMTO_ABORTIFHUNG, W32.MSG_TIMEOUT, out res) == IntPtr.Zero)
                {
                    Log.Info("TypeByWmChar 第" + i + "字没送进去 [" + W32.Cls(h) + "]");
                    return false;
                }
            }
            return true;
        }

        // ---- 焦点 ----
        private static bool ThreadInfo(uint tid, out Assist.GUITHREADINFO gti)
        {
            // cbSize must be set before GetGUIThreadInfo is called. Any exception is turned into
            // false.
            gti = new Assist.GUITHREADINFO(); gti.cbSize = Marshal.SizeOf(typeof(Assist.GUITHREADINFO));
            try { return Assist.GetGUIThreadInfo(tid, ref gti); } catch { return false; }
        }

        // 前台窗口线程里有焦点的控件；拿不到就用前台窗口本身
        public static IntPtr DocWindowFromForeground()
        {
            IntPtr fg = W32.GetForegroundWindow();
            IntPtr focus; bool caret;
            FocusHwndOf(fg, out focus, out caret);
            return focus != IntPtr.Zero ? focus : fg;
        }

        public static void FocusHwndOf(IntPtr fg, out IntPtr focus, out bool hasCaret)
        {
            focus = IntPtr.Zero; hasCaret = false;
            if (fg == IntPtr.Zero) return;
            uint pid;
            Assist.GUITHREADINFO gti;
            // Focus and caret are tracked per thread, so asking about the foreground window's
            // thread finds its focused control even when it belongs to another process.
            if (!ThreadInfo(W32.GetWindowThreadProcessId(fg, out pid), out gti)) return;
            focus = gti.hwndFocus;
            hasCaret = gti.hwndCaret != IntPtr.Zero || (gti.flags & 1) != 0;   // GUI_CARETBLINKING
        }

        public static string FocusInfo()
        {
            IntPtr fg = W32.GetForegroundWindow();
            IntPtr focus; bool caret;
            FocusHwndOf(fg, out focus, out caret);
            if (focus == IntPtr.Zero) return "无焦点控件";
            // The handle is printed in hex; for example, 65554 prints as 0x10012.
            return "0x" + ((long)focus).ToString("X") + " [" + W32.Cls(focus) + "] 插入符=" + (caret ? "有" : "无");
        }

        public static string ForegroundInfo()
        {
            IntPtr fg = W32.GetForegroundWindow();
            if (fg == IntPtr.Zero) return "无前台窗口";
            uint pid; W32.GetWindowThreadProcessId(fg, out pid);
            return "0x" + ((long)fg).ToString("X") + " [" + W32.Cls(fg) + "] 标题=" + W32.Title(fg) + " 进程=" + Collect.ProcName(pid);
        }

        // ---- 剪贴板 ----
        // 放文字到剪贴板，被占用或没放上时重试几次；一直不行返回 false
        public static bool ClipSet(string text)
        {
            // Makes up to five attempts. Only an exception waits 100 ms before retrying; a
            // read-back mismatch retries at once.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    // Null or empty text clears the clipboard instead, and the read-back then
                    // expects "".
                    if (string.IsNullOrEmpty(text)) Clipboard.Clear(); else Clipboard.SetText(text);
                    // 回读确认：剪贴板里真是这段文字了才算放好
                    if (Clipboard.GetText() == (text ?? "")) return true;
                }
                catch (Exception e) { Log.Info("剪贴板被占用(" + (i + 1) + "): " + e.Message); Thread.Sleep(100); }
            }
            return false;
        }

        // 读剪贴板文字；读不到返回 null
        public static string ClipGet()
        {
            // Makes three attempts, 100 ms apart. Null means every read threw, which is different
            // from the "" returned for a clipboard that holds no text.
            for (int i = 0; i < 3; i++)
            {
                try { return Clipboard.GetText(); }
                catch (Exception e) { Log.Info("读剪贴板失败(" + (i + 1) + "): " + e.Message); Thread.Sleep(100); }
            }
            return null;
        }

        // 记下用户剪贴板里原有的内容（逐格式拷一份，之后改剪贴板不影响它）
        public static IDataObject SnapClip()
        {
            try
            {
                IDataObject src = Clipboard.GetDataObject();
                if (src == null) return null;
                DataObject copy = new DataObject();
                // GetFormats(false) lists only the formats actually stored. A format that fails to
                // read is dropped without notice, so the copy can hold fewer formats than the
                // original.
                foreach (string f in src.GetFormats(false))
                {
                    try { object d = src.GetData(f, false); if (d != null) copy.SetData(f, false, d); } catch { }
                }
                return copy;
            }
            catch (Exception e) { Log.Ex("SnapClip", e); return null; }
        }

        // 剪贴板里还是我们放的文字时，才把用户原来的内容放回去
        public static void RestoreClip(IDataObject saved, string text)
        {
            if (saved == null) return;
            try
            {
                // Puts the saved contents back only while the clipboard text still equals the text
                // placed earlier, so anything the user copied in the meantime is kept. The true
                // argument keeps the data on the clipboard after this process exits.
                if (Clipboard.GetText() == text) Clipboard.SetDataObject(saved, true);
            }
            catch (Exception e) { Log.Ex("RestoreClip", e); }
        }

        // ---- 写入通道 ----
        // 在插入点写入：menupaste = 右键菜单里的「粘贴」；wmchar = 逐字 WM_CHAR；其余 = 键入
        public static void InsertFieldBy(string st, IntPtr doc, int[] rect, string text)
        {
            // With menupaste, nothing happens when the clipboard could not be set. Any other key,
            // including null, falls through to TypeText.
            if (st == "menupaste")
            {
                if (ClipSet(text)) MenuPaste();
            }
            else if (st == "wmchar") TypeByWmChar(doc, text);
            else TypeText(text);
        }

        // 在鼠标所在处右键，弹出菜单后按 P（粘贴(P)）。没弹出菜单返回 false。
        private static bool MenuPaste()
        {
            RightClick();
            // The 400 ms wait lets the context menu appear before the top-level windows are
            // scanned.
            Thread.Sleep(400);
            foreach (IntPtr t in Collect.TopWindows(0, 0, 0, 0, true))
            {
                string cls = W32.Cls(t);
                // #32768 is the standard Windows menu class. The other two tests match menus whose
                // class names contain those words anywhere.
                if (cls == "#32768" || cls.IndexOf("TPopup") >= 0 || cls.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // P is pressed as a plain key to trigger the menu's paste accelerator. The
                    // first matching window ends the scan.
                    Send(Key((ushort)'P', 0, 0), Key((ushort)'P', 0, KEYEVENTF_KEYUP));
                    Log.Info("右键菜单 [" + cls + "] → 粘贴");
                    return true;
                }
            }
            Log.Info("右键没弹出菜单");
            return false;
        }

        // 按位置写入：点进 r1 写 a，点进 r2 写 b。field = 键入，fieldpaste = 粘贴
        public static bool FieldWriteByStrategy(string plan, IntPtr h, int[] r1, string a, int[] r2, string b)
        {
            // A failed foreground attempt is only logged; the clicks still go ahead.
            if (!ForceForeground(h)) Log.Info("FieldWriteByStrategy 没能提到前台，照样点进去写");
            int[][] rs = new int[][] { r1, r2 };
            string[] ts = new string[] { a, b };
            bool ok = true;
            for (int i = 0; i < 2; i++)
            {
                // An empty text is skipped entirely, so its rectangle is not clicked either.
                if (string.IsNullOrEmpty(ts[i])) continue;
                // A rect is {left, top, right, bottom}, and the click goes to its centre; for
                // example, 70,100,650,280 gives (360,190).
                Click((rs[i][0] + rs[i][2]) / 2, (rs[i][1] + rs[i][3]) / 2);
                Thread.Sleep(150);
                // In the paste branch, ok records only whether the clipboard was set.
                if (plan == "fieldpaste") { ok &= ClipSet(ts[i]); Paste(); Thread.Sleep(150); }
                else ok &= TypeText(ts[i]);
            }
            Log.Info("FieldWriteByStrategy " + plan + " 动作=" + ok);
            return ok;
        }

        // 整篇编辑器：拖选每个框里的文字，键入新文字盖掉（byChar = WM_CHAR 送焦点控件）
        public static bool FieldTypeByClick(IntPtr h, int[] r1, string a, int[] r2, string b, bool byChar)
        {
            // Unlike FieldWriteByStrategy, a failed foreground attempt stops here before any input
            // is sent.
            if (!ForceForeground(h)) return false;
            int[][] rs = new int[][] { r1, r2 };
            string[] ts = new string[] { a, b };
            bool ok = true;
            for (int i = 0; i < 2; i++)
            {
                int[] r = rs[i];
                // The drag is inset 4 pixels from each corner; for example, 730,80,1210,250 drags
                // from (734,84) to (1206,246).
                Drag(r[0] + 4, r[1] + 4, r[2] - 4, r[3] - 4);
                Thread.Sleep(80);
                // In byChar mode the focused control is looked up after the drag. Empty texts are
                // not skipped here, so an empty text leaves its selection in place.
                ok &= byChar ? TypeByWmChar(DocWindowFromForeground(), ts[i]) : TypeText(ts[i]);
            }
            return ok;
        }

        // 整篇替换：先 EM_SETSEL(0,-1) 全选
        private static bool SelectWhole(IntPtr h)
        {
            IntPtr res;
            // EM_SETSEL(0, -1) selects all the text. A zero result from the wrapper counts as
            // failure, which stops each replace routine below before it writes anything.
            return W32.SendMsgT(h, W32.EM_SETSEL, IntPtr.Zero, new IntPtr(-1), W32.SMTO_ABORTIFHUNG, W32.MSG_TIMEOUT, out res) != IntPtr.Zero;
        }

        public static bool WmCharReplace(IntPtr h, int[] r, string text)
        {
            return SelectWhole(h) && TypeByWmChar(h, text);
        }

        public static bool WmPasteReplace(IntPtr h, int[] r, string text)
        {
            // The clipboard is set before the selection is made, so it stays changed even when the
            // selection fails.
            if (!ClipSet(text) || !SelectWhole(h)) return false;
            IntPtr res;
            return W32.SendMsgT(h, W32.WM_PASTE, IntPtr.Zero, IntPtr.Zero, W32.SMTO_ABORTIFHUNG, W32.MSG_TIMEOUT, out res) != IntPtr.Zero;
        }

        public static bool EmReplaceAll(IntPtr h, int[] r, string text)
        {
            if (!SelectWhole(h)) return false;
            IntPtr res;
            // Normalizes to CRLF, so "a\nb" and "a\r\nb" both become "a\r\nb". A wParam of 1 makes
            // the replacement undoable.
            string nl = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            return W32.SendMsgTStr(h, W32.EM_REPLACESEL, new IntPtr(1), nl, W32.SMTO_ABORTIFHUNG, W32.MSG_TIMEOUT, out res) != IntPtr.Zero;
        }

        public static bool MenuPasteReplace(IntPtr h, int[] r, string text)
        {
            if (!ClipSet(text) || !SelectWhole(h)) return false;
            // The cursor is moved to the frame centre so that MenuPaste's right-click lands on the
            // control.
            MoveCursor((r[0] + r[2]) / 2, (r[1] + r[3]) / 2);
            return MenuPaste();
        }
    }
}
