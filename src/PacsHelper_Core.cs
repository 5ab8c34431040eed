using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace PacsHelper
{
    // =============================================================
    // UI Automation：Windows 自带的辅助功能接口。
    // 直接问 Windows 坐标处是个什么控件，读写其文本，
    // 不依赖目标程序用什么界面框架。
    // =============================================================
    public static class Uia
    {
        // ---- 属性 / 模式 ID ----
        private const int UIA_NamePropertyId = 30005;
        /// <summary>
        /// These numeric UIA property ids go to GetCurrentPropertyValue through Prop, and the
        /// pattern ids below go to GetCurrentPatternAs and GetCurrentPattern.
        /// </summary>
        private const int UIA_ControlTypePropertyId = 30003;
        private const int UIA_ClassNamePropertyId = 30012;
        private const int UIA_LocalizedControlTypePropertyId = 30004;
        private const int UIA_IsEnabledPropertyId = 30010;
        private const int UIA_AutomationIdPropertyId = 30011;
        private const int UIA_ValuePatternId = 10002;
        private const int UIA_TextPatternId = 10014;
        private const int UIA_LegacyIAccessiblePatternId = 10018;

        // ---- COM 导入（无 TypeLib 依赖）----
        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, int ctx, ref Guid iid,
            [MarshalAs(UnmanagedType.Interface)] out object iface);

        /// <summary>
        /// Builds a new automation object on every call rather than caching one, so each public
        /// method pays this cost once and holds no shared state. It returns null after logging the
        /// HRESULT when creation fails, and every caller checks for that null.
        /// </summary>
        private static IUIAutomation New()
        {
            // The iid must equal the Guid on IUIAutomation, because the cast at the end assumes
            // the returned pointer already is that interface.
            Guid clsid = new Guid("ff48dba4-60ef-4201-aa87-54103eef594e");
            Guid iid = new Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee");
            object o;
            int hr = CoCreateInstance(ref clsid, IntPtr.Zero, 1 /*CLSCTX_INPROC_SERVER*/, ref iid, out o);
            // The HRESULT is logged as eight hex digits; for example hr = -1 is written as
            // "0xFFFFFFFF".
            if (hr != 0 || o == null)
            {
                Log.Info("UIA CoCreateInstance hr=0x" + hr.ToString("X8"));
                return null;
            }
            return (IUIAutomation)o;
        }

        // ---- 手写 COM 接口 ----
        [ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomation
        {
            /// <summary>
            /// With InterfaceIsIUnknown, COM interop binds methods by their position in the vtable,
            /// so these declarations must keep the interface's exact slot order. ElementFromPoint
            /// works only because the four methods before it hold their places.
            /// </summary>
            [PreserveSig] int CompareElements(IntPtr a, IntPtr b, out int same);
            [PreserveSig] int CompareRuntimeIds(IntPtr a, IntPtr b, out int same);
            [PreserveSig] int GetRootElement(out IUIAutomationElement root);
            [PreserveSig] int ElementFromHandle(IntPtr hwnd, out IUIAutomationElement el);
            [PreserveSig] int ElementFromPoint(POINT pt, out IUIAutomationElement el);
            [PreserveSig] int GetFocusedElement(out IUIAutomationElement el);
        }

        /// <summary>
        /// Only GetCurrentPropertyValue, GetCurrentPatternAs and GetCurrentPattern are called in
        /// this code. The other members stay declared so that those three land on the right vtable
        /// slots.
        /// </summary>
        [ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomationElement
        {
            [PreserveSig] int SetFocus();
            [PreserveSig] int GetRuntimeId(out IntPtr rid);
            [PreserveSig] int FindFirst(int scope, IntPtr cond, out IUIAutomationElement found);
            [PreserveSig] int FindAll(int scope, IntPtr cond, out IntPtr found);
            [PreserveSig] int FindFirstBuildCache(int scope, IntPtr cond, IntPtr cache, out IUIAutomationElement found);
            [PreserveSig] int FindAllBuildCache(int scope, IntPtr cond, IntPtr cache, out IntPtr found);
            [PreserveSig] int BuildUpdatedCache(IntPtr cache, out IUIAutomationElement el);
            [PreserveSig] int GetCurrentPropertyValue(int propId, [MarshalAs(UnmanagedType.Struct)] out object val);
            [PreserveSig] int GetCurrentPropertyValueEx(int propId, int ignoreDefault, [MarshalAs(UnmanagedType.Struct)] out object val);
            [PreserveSig] int GetCachedPropertyValue(int propId, [MarshalAs(UnmanagedType.Struct)] out object val);
            [PreserveSig] int GetCachedPropertyValueEx(int propId, int ignoreDefault, [MarshalAs(UnmanagedType.Struct)] out object val);
            // GetCurrentPatternAs（按 IID 取模式接口；返回的指针要自己 Release）
            [PreserveSig] int GetCurrentPatternAs(int patternId, ref Guid riid, out IntPtr obj);
            [PreserveSig] int GetCachedPatternAs(int patternId, ref Guid riid, out IntPtr obj);
            [PreserveSig] int GetCurrentPattern(int patternId, out IntPtr obj);
        }

        [ComImport, Guid("828055ad-355b-4435-86d5-3b51c14a9b1b"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomationLegacyIAccessiblePattern
        {
            /// <summary>
            /// The slot order matters here too. Select and DoDefaultAction are declared only to
            /// hold their positions; get_CurrentValue is used by Probe and depends on the five
            /// entries above it.
            /// </summary>
            [PreserveSig] int Select(int flagsSelect);
            [PreserveSig] int DoDefaultAction();
            [PreserveSig] int SetValue([MarshalAs(UnmanagedType.BStr)] string val);
            [PreserveSig] int get_CurrentChildId(out int id);
            [PreserveSig] int get_CurrentName([MarshalAs(UnmanagedType.BStr)] out string v);
            [PreserveSig] int get_CurrentValue([MarshalAs(UnmanagedType.BStr)] out string v);
        }

        /// <summary>
        /// get_DocumentRange is the only member called here, and it depends on being the fifth
        /// slot.
        /// </summary>
        [ComImport, Guid("32eba289-3583-42c9-9c59-3b6d9a1e9b6a"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomationTextPattern
        {
            [PreserveSig] int GetSelection(out IntPtr ranges);
            [PreserveSig] int GetVisibleRanges(out IntPtr ranges);
            [PreserveSig] int RangeFromChild(IntPtr el, out IUIAutomationTextRange r);
            [PreserveSig] int RangeFromPoint(POINT pt, out IUIAutomationTextRange r);
            [PreserveSig] int get_DocumentRange(out IUIAutomationTextRange r);
            [PreserveSig] int get_SupportedTextSelection(out int v);
        }

        /// <summary>
        /// GetText is called through the tenth slot, so all nine entries before it must stay in
        /// place and in order.
        /// </summary>
        [ComImport, Guid("a543cc6a-f4ae-494b-8239-c814481187a8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomationTextRange
        {
            [PreserveSig] int Clone(out IUIAutomationTextRange r);
            [PreserveSig] int Compare(IUIAutomationTextRange r, out int same);
            [PreserveSig] int CompareEndpoints(int a, IUIAutomationTextRange r, int b, out int res);
            [PreserveSig] int ExpandToEnclosingUnit(int unit);
            [PreserveSig] int FindAttribute(int id, object val, int backward, out IUIAutomationTextRange r);
            [PreserveSig] int FindText([MarshalAs(UnmanagedType.BStr)] string txt, int backward, int ignoreCase, out IUIAutomationTextRange r);
            [PreserveSig] int GetAttributeValue(int id, [MarshalAs(UnmanagedType.Struct)] out object val);
            [PreserveSig] int GetBoundingRectangles(out IntPtr arr);
            [PreserveSig] int GetEnclosingElement(out IUIAutomationElement el);
            [PreserveSig] int GetText(int maxLength, [MarshalAs(UnmanagedType.BStr)] out string txt);
        }

        /// <summary>
        /// Slot order SetValue, get_CurrentValue, get_CurrentIsReadOnly is relied on by SetText and
        /// Probe.
        /// </summary>
        [ComImport, Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IUIAutomationValuePattern
        {
            [PreserveSig] int SetValue([MarshalAs(UnmanagedType.BStr)] string val);
            [PreserveSig] int get_CurrentValue([MarshalAs(UnmanagedType.BStr)] out string val);
            [PreserveSig] int get_CurrentIsReadOnly(out int ro);
        }

        /// <summary>
        /// Reads one current property as a string, turning a failed HRESULT, an empty VARIANT or
        /// any exception into "". Otherwise it uses the boxed value's ToString, so an int id prints
        /// as decimal digits and a bool as "True" or "False".
        /// </summary>
        private static string Prop(IUIAutomationElement el, int id)
        {
            try
            {
                object v = null;
                int hr = el.GetCurrentPropertyValue(id, out v);
                if (hr != 0 || v == null) return "";
                return v.ToString();
            }
            catch { return ""; }
        }

        // 读坐标处元素的文本：只用 TextPattern.GetText（自带换行）。
        public static string GetText(int x, int y)
        {
            // Returns the whole text of the element under the screen point, or null when
            // automation, the element, the TextPattern or the read is unavailable. There is no
            // fallback to ValuePattern, so controls without TextPattern always give null.
            // Exceptions are logged and also yield null.
            try
            {
                IUIAutomation u = New();
                if (u == null) return null;
                IUIAutomationElement el; POINT pt; pt.X = x; pt.Y = y;
                // ElementFromPoint takes screen coordinates, so x and y must be in screen space,
                // not client space.
                if (u.ElementFromPoint(pt, out el) != 0 || el == null) return null;
                // TextPattern：整段有换行
                Guid tid = new Guid("32eba289-3583-42c9-9c59-3b6d9a1e9b6a");
                IntPtr pd;
                if (el.GetCurrentPatternAs(UIA_TextPatternId, ref tid, out pd) == 0 && pd != IntPtr.Zero)
                {
                    try
                    {
                        // GetObjectForIUnknown adds its own reference for the wrapper, so the
                        // finally block's Release only balances the reference GetCurrentPatternAs
                        // handed back.
                        IUIAutomationTextPattern tp = (IUIAutomationTextPattern)Marshal.GetObjectForIUnknown(pd);
                        IUIAutomationTextRange tr;
                        if (tp.get_DocumentRange(out tr) == 0 && tr != null)
                        {
                            string s;
                            // A maxLength of -1 asks for the full text with no limit. A non-zero
                            // HRESULT falls through to the null return.
                            if (tr.GetText(-1, out s) == 0) return s;
                        }
                    }
                    finally { Marshal.Release(pd); }
                }
                return null;
            }
            catch (Exception ex) { Log.Ex("Uia.GetText", ex); return null; }
        }
        // 在坐标处的编辑框写文本：先 ValuePattern，不可写或失败 → 退到 LegacyIAccessiblePattern.SetValue（MSAA set_accValue）
        public static bool SetText(int x, int y, string text)
        {
            // Tries two writers in order and returns true only when one of them reports S_OK. Any
            // exception is logged and gives false.
            try
            {
                IUIAutomation u = New();
                if (u == null) return false;
                IUIAutomationElement el; POINT pt; pt.X = x; pt.Y = y;
                if (u.ElementFromPoint(pt, out el) != 0 || el == null) return false;
                // 1) ValuePattern
                Guid vid = new Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9");
                IntPtr pv;
                if (el.GetCurrentPatternAs(UIA_ValuePatternId, ref vid, out pv) == 0 && pv != IntPtr.Zero)
                {
                    try
                    {
                        IUIAutomationValuePattern vp = (IUIAutomationValuePattern)Marshal.GetObjectForIUnknown(pv);
                        // ro starts at 0 and a failing read leaves it there, so an element that
                        // cannot report read-only is still written to.
                        int ro = 0; try { vp.get_CurrentIsReadOnly(out ro); } catch { }
                        if (ro != 1)
                        {
                            int hr = vp.SetValue(text);
                            Log.Info("UIA ValuePattern.SetValue hr=0x" + hr.ToString("X8"));
                            // Only hr == 0 counts as success; any other code, including S_FALSE
                            // (1), falls through to the legacy pattern.
                            if (hr == 0) return true;
                        }
                        else Log.Info("UIA ValuePattern 只读");
                    }
                    finally { Marshal.Release(pv); }
                }
                // 2) LegacyIAccessiblePattern.SetValue（= MSAA set_accValue）
                Guid lid = new Guid("828055ad-355b-4435-86d5-3b51c14a9b1b");
                IntPtr pl;
                // Reached when ValuePattern is missing, read-only or failed. It writes through the
                // legacy MSAA value instead, with no read-only check.
                if (el.GetCurrentPatternAs(UIA_LegacyIAccessiblePatternId, ref lid, out pl) == 0 && pl != IntPtr.Zero)
                {
                    try
                    {
                        IUIAutomationLegacyIAccessiblePattern lp = (IUIAutomationLegacyIAccessiblePattern)Marshal.GetObjectForIUnknown(pl);
                        int hr = lp.SetValue(text);
                        Log.Info("UIA LegacyIAccessible.SetValue hr=0x" + hr.ToString("X8"));
                        if (hr == 0) return true;
                    }
                    finally { Marshal.Release(pl); }
                }
                // Both patterns were missing or both writes failed.
                return false;
            }
            catch (Exception ex) { Log.Ex("Uia.SetText", ex); return false; }
        }
        /// <summary>
        /// Makes a one-line preview: CR, LF and tab become spaces, copying stops once n characters
        /// are collected, and the trim can shorten the result further. For example "a\r\nb" with n
        /// = 60 becomes "a  b", and null becomes "".
        /// </summary>
        private static string Short(string t, int n)
        {
            if (t == null) return "";
            StringBuilder sb = new StringBuilder();
            // The loop stops on sb.Length, so a long string costs at most n characters of work.
            for (int i = 0; i < t.Length && sb.Length < n; i++)
            {
                char c = t[i];
                sb.Append((c == '\r' || c == '\n' || c == '\t') ? ' ' : c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Builds a multi-line report of what UIA sees under the point, for troubleshooting. When
        /// setText is non-null it really writes to the target, not just tests. Failures to create
        /// automation or find an element come back as message strings rather than null.
        /// </summary>
        public static string Probe(int x, int y, string setText)
        {
            StringBuilder sb = new StringBuilder();
            IUIAutomation u = New();
            if (u == null) return "UIA 不可用（系统缺 UIAutomationCore？）";
            IUIAutomationElement el = null; POINT pt; pt.X = x; pt.Y = y;
            int r = u.ElementFromPoint(pt, out el);
            if (r != 0 || el == null) return "ElementFromPoint hr=0x" + r.ToString("X8");
            // First line of the report holds name, numeric control type with its localized name,
            // class name and enabled flag, each through Prop so missing values print empty.
            sb.Append("名称=[").Append(Prop(el, UIA_NamePropertyId))
              .Append("]").Append(" 类型=").Append(Prop(el, UIA_ControlTypePropertyId))
              .Append("(").Append(Prop(el, UIA_LocalizedControlTypePropertyId)).Append(")")
              .Append(" 类名=[").Append(Prop(el, UIA_ClassNamePropertyId)).Append("]")
              .Append(" 可用=").Append(Prop(el, UIA_IsEnabledPropertyId));
            // ValuePattern：通过 GetCurrentPatternAs 按 IID 取
            Guid vid = new Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9");
            // pv is preset to Zero so the "ptr=" flag prints False when the call leaves it
            // untouched.
            IntPtr pv = IntPtr.Zero; r = el.GetCurrentPatternAs(UIA_ValuePatternId, ref vid, out pv);
            sb.Append("\r\n  GetCurrentPatternAs(Value) hr=0x").Append(r.ToString("X8")).Append(" ptr=").Append(pv != IntPtr.Zero);
            if (r == 0 && pv != IntPtr.Zero)
            {
                IUIAutomationValuePattern vp = (IUIAutomationValuePattern)Marshal.GetObjectForIUnknown(pv);
                // ro starts at -1, so a report showing -1 means the read-only query failed. cur
                // starts at "", so a failed value read shows length 0.
                string cur = ""; int ro = -1;
                try { vp.get_CurrentValue(out cur); } catch { }
                try { vp.get_CurrentIsReadOnly(out ro); } catch { }
                sb.Append("\r\n  ★ValuePattern=有  只读=").Append(ro).Append(" 当前值长度=").Append(cur == null ? 0 : cur.Length);
                // Writes unless the element says it is read-only; an unknown state (-1) still
                // writes.
                if (setText != null && ro != 1)
                {
                    int hr = vp.SetValue(setText);
                    sb.Append("\r\n  ★SetValue 结果 hr=0x").Append(hr.ToString("X8"));
                }
                Marshal.Release(pv);
            }
            else sb.Append("\r\n  ValuePattern=无(hr=0x").Append(r.ToString("X8")).Append(")");
            // TextPattern
            IntPtr pt2 = IntPtr.Zero;
            // Checks only whether a TextPattern exists, releasing the pointer at once; the text
            // itself is read further down.
            r = el.GetCurrentPattern(UIA_TextPatternId, out pt2);
            sb.Append("\r\n  TextPattern=").Append(r == 0 ? "有" : "无");
            if (r == 0 && pt2 != IntPtr.Zero) Marshal.Release(pt2);
            // LegacyIAccessiblePattern：GetCurrentPatternAs(Legacy) + SetValue(BSTR)
            Guid lid = new Guid("828055ad-355b-4435-86d5-3b51c14a9b1b");
            IntPtr pl = IntPtr.Zero; int hrL = el.GetCurrentPatternAs(UIA_LegacyIAccessiblePatternId, ref lid, out pl);
            sb.Append("\r\n  GetCurrentPatternAs(Legacy) hr=0x").Append(hrL.ToString("X8")).Append(" ptr=").Append(pl != IntPtr.Zero);
            if (hrL == 0 && pl != IntPtr.Zero)
            {
                IUIAutomationLegacyIAccessiblePattern lp = (IUIAutomationLegacyIAccessiblePattern)Marshal.GetObjectForIUnknown(pl);
                // cur starts null here, so a failed legacy read shows length -1, unlike the
                // ValuePattern line above.
                string cur = null; try { lp.get_CurrentValue(out cur); } catch { }
                sb.Append(" 当前值长度=").Append(cur == null ? -1 : cur.Length);
                // No read-only check guards this write. With setText set, the target can therefore
                // be written twice, once per pattern.
                if (setText != null)
                {
                    int hr = lp.SetValue(setText);
                    sb.Append("\r\n  ★LegacyIAccessible.SetValue hr=0x").Append(hr.ToString("X8"));
                }
                Marshal.Release(pl);
            }
            // TextPattern：GetCurrentPatternAs + TextRange（get_DocumentRange / GetText 有换行）
            Guid xid = new Guid("32eba289-3583-42c9-9c59-3b6d9a1e9b6a");
            // Repeats the TextPattern lookup by IID to show the document text length and a
            // 60-character preview from Short.
            IntPtr pt3 = IntPtr.Zero; int hrT = el.GetCurrentPatternAs(UIA_TextPatternId, ref xid, out pt3);
            sb.Append("\r\n  GetCurrentPatternAs(Text) hr=0x").Append(hrT.ToString("X8")).Append(" ptr=").Append(pt3 != IntPtr.Zero);
            if (hrT == 0 && pt3 != IntPtr.Zero)
            {
                try
                {
                    IUIAutomationTextPattern tp = (IUIAutomationTextPattern)Marshal.GetObjectForIUnknown(pt3);
                    IUIAutomationTextRange tr = null;
                    int hr2 = tp.get_DocumentRange(out tr);
                    if (hr2 == 0 && tr != null)
                    {
                        string s = null; int hr3 = tr.GetText(-1, out s);
                        sb.Append("\r\n  DocumentRange.GetText hr=0x").Append(hr3.ToString("X8"))
                          .Append(" 文本长度=").Append(s == null ? -1 : s.Length)
                          .Append(" 预览=[").Append(s == null ? "" : Short(s, 60)).Append("]");
                    }
                    else sb.Append("\r\n  get_DocumentRange hr=0x").Append(hr2.ToString("X8"));
                }
                catch (Exception ex) { sb.Append("\r\n  TextPattern 异常:" + ex.Message); }
                // The Release sits after the try/catch, so it runs even when reading the text
                // pattern threw.
                Marshal.Release(pt3);
            }
            return sb.ToString();
        }
    }

    // =============================================================
    // 提示条：置顶悬浮显示提示文字，不抢焦点。
    // =============================================================
    public class AssistPanel : Form
    {
        /// <summary>
        /// Public so Assist.WaitClick can set the hint text directly.
        /// </summary>
        public Label Lbl;
        public AssistPanel()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 92);
            BackColor = Color.FromArgb(0x20, 0x60, 0xA8);
            Lbl = new Label();
            Lbl.ForeColor = Color.White;
            Lbl.Font = new Font("Microsoft YaHei", 10F);
            Lbl.Dock = DockStyle.Fill;
            Lbl.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(Lbl);
        }
        /// <summary>
        /// Together with WS_EX_NOACTIVATE below, showing the panel does not activate it. The
        /// foreground window that CaretReady inspects stays the target program.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            // WS_EX_NOACTIVATE also keeps a click on the panel from activating it, which lets
            // WaitClick treat such a click as a cancel without losing the target's focus.
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/; return cp; }
        }
    }

    // =============================================================
    // 「点哪打哪」辅助：判断前台窗口的焦点是否在文本控件 / 有插入符，
    // 并等待用户在指定区域内点击。
    // =============================================================
    public static class Assist
    {
        /// <summary>
        /// Virtual-key code for the left mouse button, polled through GetAsyncKeyState.
        /// </summary>
        private const int VK_LBUTTON = 1;
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint t, ref GUITHREADINFO i);

        /// <summary>
        /// Field order and the leading cbSize must follow the Win32 layout. CaretReady sets cbSize
        /// to this struct's marshalled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            public int cbSize; public uint flags; public IntPtr hwndActive, hwndFocus, hwndCapture,
                hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret;
        }

        // 控件级过滤：GetGUIThreadInfo 拿焦点控件和插入符。
        public static bool CaretReady()
        {
            // Returns true when the focused control of the foreground window's thread looks like
            // text entry or a caret rectangle is set. It also returns true when GetGUIThreadInfo
            // fails or anything throws, so errors never block the action.
            try
            {
                IntPtr fg = Input.GetForegroundWindow();
                uint pid;
                uint tid = W32.GetWindowThreadProcessId(fg, out pid);
                GUITHREADINFO gti = new GUITHREADINFO(); gti.cbSize = Marshal.SizeOf(typeof(GUITHREADINFO));
                if (!GetGUIThreadInfo(tid, ref gti)) return true; // 异常放行
                string focCls = gti.hwndFocus == IntPtr.Zero ? "" : W32.Cls(gti.hwndFocus);
                // Matching is a case-insensitive substring test on the string W32.Cls returns for
                // the focused window. A class such as "RichEdit20W" matches both "Rich" and
                // "Edit", and a window with no focus gives "" and matches nothing.
                bool isText = focCls.IndexOf("LwWord", StringComparison.OrdinalIgnoreCase) >= 0
                              || focCls.IndexOf("Edit", StringComparison.OrdinalIgnoreCase) >= 0
                              || focCls.IndexOf("Rich", StringComparison.OrdinalIgnoreCase) >= 0;
                // A caret at exactly (0,0) counts as no caret, since only a non-zero Left or Top
                // passes.
                bool caretInRect = (gti.rcCaret.Left != 0 || gti.rcCaret.Top != 0);
                return isText || caretInRect; // 焦点是文本类控件或有插入符即放行
            }
            catch { return true; }
        }

        /// <summary>
        /// r holds left, top, right, bottom; both edges are inclusive. For example {10,20,110,70}
        /// contains (110,70) but not (111,70), and a null array contains nothing.
        /// </summary>
        private static bool InRect(int[] r, int x, int y)
        {
            return r != null && x >= r[0] && x <= r[2] && y >= r[1] && y <= r[3];
        }

        // 等用户点击一次。点中书写区返回 true；超时 / 点到提示条本身 → false。
        public static bool WaitClick(int[] rect, int[] alt, int timeoutMs, AssistPanel panel, string hint)
        {
            // Blocks the calling thread, polling every 50 ms, until a fresh left-button press
            // lands in rect or alt (true), on the panel (false), or the time runs out (false).
            panel.Lbl.Text = hint;
            // Seeding was with the current state means a button already held at entry is not
            // counted; only a release followed by a new press triggers.
            bool was = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
            int t = 0;
            while (t < timeoutMs)
            {
                // t counts sleeps, not real time, so the wait lasts at least timeoutMs; for
                // example 3000 ms allows at most 60 checks.
                System.Threading.Thread.Sleep(50); t += 50;
                bool down = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
                POINT p; GetCursorPos(out p);
                // Reacts only on the up-to-down transition, so holding the button down is seen
                // once.
                if (down && !was)
                {
                    // The panel check comes first, so a click on the panel cancels even if the
                    // panel overlaps a target rectangle.
                    if (panel != null && panel.Bounds.Contains(new Point(p.X, p.Y)))
                    {
                        Log.Info("点击提示条 → 取消本次「点哪打哪」");
                        return false; // 等于取消
                    }
                    // Either rectangle may be null. A click outside both is only logged, and the
                    // wait goes on.
                    bool ins = InRect(rect, p.X, p.Y) || InRect(alt, p.X, p.Y);
                    Log.Info("Assist 检测到点击 (" + p.X + "," + p.Y + ") 命中书写区=" + ins);
                    if (ins) return true;
                }
                // Updated on every poll so the next one can detect a new press.
                was = down;
            }
            // Timeout with no qualifying click.
            return false;
        }
    }

    // =============================================================
    // 模拟 PACS 的演示窗口
    // 默认           两个多行编辑框（所见 / 诊断）
    // single=true    整篇报告一个编辑框
    // emptyDoc=true  整篇编辑框版但正文初始为空
    // =============================================================
    public class DemoForm : Form
    {
        /// <summary>
        /// TxtF is always created. TxtO exists only in the two-box layout and stays null when
        /// single is true.
        /// </summary>
        public TextBox TxtF, TxtO;
        public DemoForm() : this(false) { }
        public DemoForm(bool single) : this(single, false) { }
        /// <summary>
        /// single picks one whole-report box over two separate boxes. emptyDoc changes the body
        /// text only in the single layout, though the title checks it first.
        /// </summary>
        public DemoForm(bool single, bool emptyDoc)
        {
            Text = emptyDoc ? "模拟PACS（整篇编辑器·空白正文）" : (single ? "模拟PACS（整篇编辑器版）" : "模拟PACS测试窗口（演示/自检用）");
            StartPosition = FormStartPosition.CenterScreen;
            // Turning off auto-scaling keeps the controls at the fixed pixel sizes below, which
            // makes on-screen rectangles for self-tests predictable.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(820, 660);
            this.Font = new Font("Microsoft YaHei", 10F);
            TopMost = true;
            // The single layout builds its own controls and returns early, so none of the two-box
            // code after this block runs.
            if (single)
            {
                Label note1 = new Label();
                note1.Text = "模拟「整篇报告一个编辑器」的 PACS：影像所见/诊断意见都在下面这一个框里";
                note1.Location = new Point(15, 12); note1.AutoSize = true;
                Controls.Add(note1);

                TxtF = new TextBox();
                TxtF.Multiline = true; TxtF.ScrollBars = ScrollBars.Vertical;
                TxtF.Location = new Point(15, 40); TxtF.Size = new Size(790, 560);
                TxtF.Text = emptyDoc
                    ? ""
                    : "检查所见：\r\n双肺纹理清晰，未见明显实质性病变。\r\n诊断意见：\r\n双肺未见活动性病变，建议随访。\r\n报告医师：张三";
                Controls.Add(TxtF);

                Label note2 = new Label();
                note2.Text = emptyDoc
                    ? "自检：正文是空白的（像新报告）。第①框框在检查所见区域，第②框框在诊断意见区域，然后点推送。"
                    : "自检：把整个大框当作“报告正文”框一次（第①框）；再在诊断意见那行上框一次（第②框）。";
                note2.Location = new Point(15, 606); note2.Size = new Size(790, 40);
                note2.ForeColor = Color.DarkBlue;
                Controls.Add(note2);
                Log.Info("Demo(整篇编辑器版) 窗口已创建");
                // Leaves TxtO null for the single-editor variant.
                return;
            }
            // Two-box layout: each box is 220 pixels tall, the first at y = 40 and the second at y
            // = 303, with labels above them.
            Label l1 = new Label();
            l1.Text = "影像所见 / 检查描述（演示用编辑框）：";
            l1.Location = new Point(15, 12); l1.AutoSize = true;
            Controls.Add(l1);

            TxtF = new TextBox();
            TxtF.Multiline = true; TxtF.ScrollBars = ScrollBars.Vertical;
            TxtF.Location = new Point(15, 40); TxtF.Size = new Size(790, 220);
            TxtF.Text = "演示文字：双肺纹理清晰，未见明显实质性病变。（这是模拟 PACS 的影像所见）";
            Controls.Add(TxtF);

            Label l2 = new Label();
            l2.Text = "诊断意见（演示用编辑框）：";
            l2.Location = new Point(15, 275); l2.AutoSize = true;
            Controls.Add(l2);

            TxtO = new TextBox();
            TxtO.Multiline = true; TxtO.ScrollBars = ScrollBars.Vertical;
            TxtO.Location = new Point(15, 303); TxtO.Size = new Size(790, 220);
            TxtO.Text = "演示文字：双肺未见活动性病变，建议随访。（这是模拟 PACS 的诊断意见）";
            Controls.Add(TxtO);

            // Instruction text for the self-test; it uses "\n" while the box texts use "\r\n", and
            // a Label renders both as line breaks.
            Label note = new Label();
            note.Text = "自检步骤：① 在报告软件里点「框选」，分别框住上面两个编辑框（每框一次按 Enter）\n② 点「提取」，两个框的文字应出现在软件里；③ 在软件里改点内容后点「推送」，看是否写回这里";
            note.Location = new Point(15, 535); note.Size = new Size(790, 70);
            note.ForeColor = Color.DarkBlue;
            Controls.Add(note);
            Log.Info("Demo 窗口已创建");
        }
    }
}
