/*
 * Runs the helper executable with an action and its arguments inside a Sandbox. Each test then
 * checks the printed JSON or report files, the desktop text the Sandbox keeps (window lines with
 * handle, class, rect and text) and the saved config. Multi describes two separate edit boxes, one
 * per section; Single places both frames inside one editor that holds the whole report. The
 * interactive actions (pick, assist) start the process, wait for a log line, then drive the mouse
 * and keyboard through Sandbox.Xdo before collecting the output.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using PacsHelper;
using Xunit;

/// <summary>Each job run as pacs_helper.exe against the stand-in desktop (stubs/desktop.txt).</summary>
public class JobTests
{
    const string Multi = "mode=multi\nfinding_rect=70,100,650,280 finding_prio=4 finding_proc=KPACS finding_cls=Edit\n"
        + "opinion_rect=70,330,650,510 opinion_prio=4 opinion_proc=KPACS opinion_cls=Edit\n";
    const string Single = "mode=single channel=win\nfinding_rect=730,80,1210,250 finding_prio=4 finding_proc=KPACS finding_cls=Edit\n"
        + "opinion_rect=730,300,1210,520 opinion_prio=4 opinion_proc=KPACS opinion_cls=Edit\n";
    const string Finding = "双肺纹理清晰，未见明显实质性病变。", Opinion = "双肺未见活动性病变，建议随访。";
    /// <summary>
    /// The \r\n here are literal backslash sequences, the form in which the desktop text stores
    /// line breaks.
    /// </summary>
    const string WholeReport = "检查所见：\\r\\n肝脏大小形态正常，实质回声均匀。\\r\\n诊断意见：\\r\\n肝脏未见明显异常。\\r\\n报告医师：李四";

    // JSON text as pacs_helper writes it (non-ASCII escaped), without the quotes
    static string J(string s) { return Json.Esc(s).Trim('"'); }

    // pick: drags each frame {l,t,r,b} on the overlay, then Enter (Esc when there is none)
    static string Pick(Sandbox s, params int[][] frames)
    {
        Process p = s.Start("pick");
        s.WaitLog("Picker OnShown");
        foreach (int[] f in frames)
            Sandbox.Xdo("mousemove " + f[0] + " " + f[1] + " mousedown 1 sleep 0.1 mousemove " + (f[0] + f[2]) / 2 + " " + (f[1] + f[3]) / 2
                + " sleep 0.1 mousemove " + f[2] + " " + f[3] + " sleep 0.1 mouseup 1 sleep 0.3");
        // Return confirms the frames; with no frames, Escape cancels, which PickEscCancels relies
        // on.
        Sandbox.Xdo(frames.Length > 0 ? "key Return" : "key Escape");
        return s.Finish(p);
    }

    [Fact]
    public void DiagnoseReportsWindowsCandidatesAndCentreOwner()
    {
        var s = new Sandbox();
        string o = s.Run("diagnose", "--rect", "70,100,650,280");
        // The report path follows the first full-width colon in the output, and only the rest of
        // that line is taken.
        string path = o.Substring(o.IndexOf('：') + 1).Split('\n')[0].Trim();
        string rep = File.ReadAllText(path);
        Assert.StartsWith(Path.Combine(s.Home, "Desktop", "PACS诊断_"), path);
        Assert.Contains("(KPACS)", rep);
        Assert.Contains("[TKPACSReport] KPACS 报告编辑", rep);
        Assert.Contains("窗口=0x10012 类名=[Edit]", rep);
        Assert.Contains("框内候选（按本程序打分排序，最多 20 条）=====\r\n0x10012    分=41", rep);
    }

    [Fact]
    public void TreeExportsTheKpacsWindow()
    {
        var s = new Sandbox();
        s.Run("tree");
        string rep = s.Report("PACS控件树_请发给我.txt");
        Assert.Contains("顶层: 0x10010 [TKPACSReport]", rep);
        Assert.Contains("0x10014 [Edit] 可见 P4 矩形=60,325,660,515 文字长=15", rep);
    }

    [Fact]
    public void DiscoverListsTheEditFirst()
    {
        var s = new Sandbox();
        // 65554 is 0x10012, the Edit whose rect 60,95,660,285 encloses the frame 70,100,650,280.
        Assert.StartsWith("[{\"hwnd\":65554,\"class\":\"Edit\",\"proc\":\"KPACS\",\"visible\":true,\"rect\":[60,95,660,285],\"prio\":4",
            s.Run("discover", "--rect", "70,100,650,280"));
    }

    [Fact]
    public void ResolveShowsTheControlEachFramePicks()
    {
        string o = new Sandbox(Multi).Run("resolve");
        Assert.Contains("影像所见 rect=70,100,650,280 通道=win 置信度=P4", o);
        Assert.Contains("本程序会选中：0x10012 [Edit]", o);
        Assert.Contains("本程序会选中：0x10014 [Edit]", o);
    }

    [Fact]
    public void PickTwoBoxesSavesFramesAndReadsTexts()
    {
        var s = new Sandbox();
        string o = Pick(s, new[] { 70, 100, 650, 280 }, new[] { 70, 330, 650, 510 });
        Assert.StartsWith("{\"success\":true", o);
        Assert.Contains("\"finding_text\":\"" + J(Finding) + "\",\"opinion_text\":\"" + J(Opinion) + "\"", o);
        // Pick also saves the channel, priority, process and class for each frame, as CRLF lines.
        Assert.Contains("finding_rect=70,100,650,280\r\nfinding_ch=win\r\nfinding_prio=4\r\nfinding_proc=KPACS\r\nfinding_cls=Edit", s.Cfg);
    }

    [Fact]
    public void PickOnTheWholeReportEditorIsSingleMode()
    {
        var s = new Sandbox();
        string o = Pick(s, new[] { 730, 80, 1210, 250 }, new[] { 730, 300, 1210, 520 });
        Assert.Contains("\"finding_text\":\"" + J("肝脏大小形态正常，实质回声均匀。") + "\",\"opinion_text\":\"" + J("肝脏未见明显异常。") + "\",\"mode\":\"single\"", o);
        // Because both frames lie in one editor, pick saves mode=single and gets the two texts by
        // splitting the report.
        Assert.Contains("mode=single\r\nchannel=win\r\nempty=0", s.Cfg);
    }

    [Fact]
    public void PickEscCancels()
    {
        Assert.Equal("{\"success\":false,\"message\":\"" + J("框选已取消") + "\"}", Pick(new Sandbox()).Trim());
    }

    [Fact]
    public void FetchTwoBoxesReadsThenEmptiesThem()
    {
        var s = new Sandbox(Multi);
        string o = s.Run("fetch");
        Assert.Contains("\"describe\":\"" + J(Finding) + "\",\"diagnose\":\"" + J(Opinion) + "\"", o);
        // In multi mode, fetch empties each box after reading it, so neither text remains on the
        // desktop.
        Assert.DoesNotContain(Finding, s.Desktop);
        Assert.DoesNotContain(Opinion, s.Desktop);
    }

    [Fact]
    public void FetchWholeReportSplitsAndLeavesTheDocument()
    {
        var s = new Sandbox(Single);
        string o = s.Run("fetch");
        Assert.Contains("\"describe\":\"" + J("肝脏大小形态正常，实质回声均匀。") + "\",\"diagnose\":\"" + J("肝脏未见明显异常。") + "\"", o);
        // In single mode, fetch leaves the whole report untouched.
        Assert.Contains("text=" + WholeReport, s.Desktop);
    }

    static string Push(Sandbox s, string finding, string opinion)
    {
        // The texts are passed base64-encoded, so newlines and non-ASCII characters survive the
        // command line.
        return s.Run("push", "--finding-b64", Sandbox.B64(finding), "--opinion-b64", Sandbox.B64(opinion));
    }

    [Fact]
    public void PushTwoBoxesWritesBoth()
    {
        var s = new Sandbox(Multi);
        string o = Push(s, "新所见\n第二行", "新意见");
        Assert.StartsWith("{\"success\":true,\"method\":\"direct\"", o);
        Assert.Contains("text=新所见\\r\\n第二行\n", s.Desktop);
        Assert.Contains("text=新意见\n", s.Desktop);
    }

    [Fact]
    public void PushWholeReportMergesVerifiesAndRemembersTheChannel()
    {
        var s = new Sandbox(Single);
        string o = Push(s, "影像所见：\n新所见", "新意见");
        Assert.StartsWith("{\"success\":true,\"method\":\"single\"", o);
        // The findings title in the input is dropped, the existing labels and signature are kept,
        // and wm is saved as the channel that worked.
        Assert.Contains("text=检查所见：\\r\\n新所见\\r\\n诊断意见：\\r\\n新意见\\r\\n报告医师：李四\n", s.Desktop);
        Assert.Contains("last_good=wm\r\n", s.Cfg);
    }

    [Fact]
    public void PushIntoAnEmptyReportWritesByPosition()
    {
        var s = new Sandbox(Single);
        // Once the editor is emptied, Split finds no titles, so push falls back to clicking each
        // frame and typing. Both texts land in the same control one after the other, and
        // assist_mode=type is saved.
        s.Desktop = s.Desktop.Replace("text=" + WholeReport, "text=");
        string o = Push(s, "新所见", "新意见");
        Assert.Contains(J("已写入 PACS（分别写入影像所见与诊断意见）"), o);
        Assert.Contains("text=新所见新意见\n", s.Desktop);
        Assert.Contains("assist_mode=type\r\n", s.Cfg);
    }

    [Fact]
    public void WriteThenReadByHandle()
    {
        var s = new Sandbox();
        // 65556 is 0x10014. The read shows that write stored LF as CRLF, and an unknown handle
        // reads as failure with an empty class and text.
        Assert.Equal("{\"success\":true}", s.Run("write", "--hwnd", "65556", "--b64", Sandbox.B64("甲\n乙")).Trim());
        Assert.Equal("{\"success\":true,\"class\":\"Edit\",\"text\":\"" + J("甲\r\n乙") + "\"}", s.Run("read", "--hwnd", "65556").Trim());
        Assert.Equal("{\"success\":false,\"class\":\"\",\"text\":\"\"}", s.Run("read", "--hwnd", "12345").Trim());
    }

    [Theory]
    [InlineData("type")]
    [InlineData("wmchar")]
    public void TypeAtReplacesTheText(string mode)
    {
        var s = new Sandbox();
        // In both modes, typeat drags inside the frame and types over the selection, so the old
        // opinion is replaced.
        string o = s.Run("typeat", "--rect", "70,330,650,510", "--text-b64", Sandbox.B64("新诊断\n第二行"), "--mode", mode);
        Assert.StartsWith("{\"success\":true,\"foreground\":true,\"focus\":\"0x10014 [Edit]", o);
        Assert.Contains("text=新诊断\\r\\n第二行\n", s.Desktop);
        Assert.DoesNotContain(Opinion, s.Desktop);
    }

    [Fact]
    public void SendOneLandsThroughTheFirstChannelAccepted()
    {
        var s = new Sandbox(Multi);
        string o = s.Run("sendone", "--field", "opinion", "--b64", Sandbox.B64("诊断意见：\n补充一句"));
        // The section title is stripped from the input, and the text is appended to the existing
        // opinion. The result reports wmchar as the channel that worked and chars=4 for the four
        // characters sent.
        Assert.StartsWith("{\"success\":true,\"field\":\"opinion\",\"used\":\"wmchar\",\"chars\":4", o);
        Assert.Contains("text=" + Opinion + "补充一句\n", s.Desktop);
        Assert.Contains("assist_mode=wmchar", s.Cfg);
    }

    [Fact]
    public void SendFocusReportsAnEditThatRefusesThePaste()
    {
        var s = new Sandbox();
        string o = s.Run("sendfocus", "--field", "finding", "--b64", Sandbox.B64("新所见"));
        Assert.Contains(J("没送进去：这个位置没有接受粘贴"), o);
        Assert.Equal(1, s.Code);
    }

    [Fact]
    public void SendFocusIntoAnUnreadableEditorIsSentUnverified()
    {
        var s = new Sandbox();
        // Focus moves to a new TLwWordDoc window with empty text, so the write cannot be read back
        // and is reported as unverified.
        s.Desktop = s.Desktop.Replace("focus 0x10012", "focus 0x10015")
            + "window 0x10015 parent=0x10010 rect=60,520,660,555 class=TLwWordDoc text=\n";
        string o = s.Run("sendfocus", "--field", "finding", "--b64", Sandbox.B64("新所见"));
        Assert.StartsWith("{\"success\":true,\"field\":\"finding\",\"used\":\"paste-focus\",\"verified\":false", o);
        Assert.Contains(J("已送到光标处（3 字）"), o);
    }

    // assist: clicks into the whole-report editor each time the hint bar asks, until the program ends
    static string Assist(Sandbox s, string finding, string opinion)
    {
        Process p = s.Start("assist", "--finding-b64", Sandbox.B64(finding), "--opinion-b64", Sandbox.B64(opinion));
        // This log line appears once the hint bar is up. The loop then clicks into the editor once
        // a second, at most 60 times, until the process exits.
        s.WaitLog("assist 字段框");
        for (int i = 0; i < 60 && !p.HasExited; i++)
            Sandbox.Xdo("mousemove 900 200 mousedown 1 sleep 0.2 mouseup 1 sleep 1");
        return s.Finish(p);
    }

    [Fact]
    public void AssistInsertsBothTextsWhereTheUserClicks()
    {
        var s = new Sandbox(Single);
        string o = Assist(s, "补充所见", "补充意见");
        Assert.StartsWith("{\"success\":true,\"message\":\"" + J("「点哪打哪」已写入并通过校验"), o);
        Assert.Contains("报告医师：李四补充所见补充意见\n", s.Desktop);
    }

    [Fact]
    public void AssistIntoAnEditorThatTakesNothingFailsThoughTheTextsBeginAlike()
    {
        var s = new Sandbox(Single);
        // Marking the editor disabled makes it accept nothing. The check must still fail even
        // though the new texts begin with the same characters as the report.
        s.Desktop = s.Desktop.Replace("class=Edit text=检查所见", "class=Edit disabled text=检查所见");
        Assert.StartsWith("{\"success\":false,\"message\":\"" + J("「点哪打哪」写入后 PACS 正文没有变化"), Assist(s, "肝脏大小正常", "肝脏未见异常"));
        Assert.Contains("text=" + WholeReport + "\n", s.Desktop);
    }

    [Theory]
    [InlineData("onediag", "一键诊断_请发给我.txt", "UIA: UIA 不可用（系统缺 UIAutomationCore？）\r\n  MSAA: hr=0x80004005\r\n  菜单:     没检测到弹出菜单")]
    [InlineData("menuprobe", "右键菜单探测_请发给我.txt", "①影像所见框 中心(360,190)\r\n  没检测到弹出菜单")]
    [InlineData("uiaprobe", "UIA探测_请发给我.txt", "  MSAA: hr=0x80004005\r\n  该点窗口: [Edit] 进程=KPACS")]
    public void ProbeReportsSayWhatTheDesktopOffers(string action, string file, string want)
    {
        var s = new Sandbox(Multi);
        string o = s.Run(action);
        Assert.Contains("已写出：" + Path.Combine(s.Home, "Desktop", file), o);
        Assert.Contains(want, s.Report(file));
    }

    [Theory]
    [InlineData("uia", "UIA(360,190): UIA 不可用（系统缺 UIAutomationCore？）")]
    [InlineData("msaa", "点(360,190) hr=0x80004005")]
    public void PointProbesSayWhatTheDesktopOffers(string action, string want)
    {
        // 360,190 is the centre of the Multi findings frame 70,100,650,280.
        Assert.Equal(want, new Sandbox().Run(action, "--at", "360,190").Trim());
    }

    [Theory]
    [InlineData(null, "fetch", "PACS 编辑框已失效，请重新框选。", 0)]
    [InlineData(null, "push --finding-b64 5a2X", "PACS 编辑框已失效，请重新框选。", 0)]
    [InlineData(null, "sendone --b64 5a2X", "还没有框选过", 1)]
    [InlineData(Multi, "sendone --field finding --b64 ", "这一块是空的，没有可送的内容。", 1)]
    [InlineData(null, "typeat --text-b64 5a2X", "缺少 --rect", 2)]
    public void MistakesAreReported(string cfg, string args, string message, int code)
    {
        var s = new Sandbox(cfg);
        string o = s.Run(args.Split(' '));
        Assert.StartsWith("{\"success\":false", o);
        Assert.Contains(message, Regex.Unescape(o));
        Assert.Equal(code, s.Code);
    }
}
