/*
 * Tests Cfg's rectangle parsing and its loading and saving of a key=value file, whose path is
 * taken from the RRS_PACS_CFG environment variable.
 */
using System;
using System.IO;
using System.Text;
using PacsHelper;
using Xunit;

public class CfgTests
{
    [Theory]
    [InlineData("[10,20;300,400]", new[] { 10, 20, 300, 400 })]
    [InlineData(" 1, -2 ,3,4 ", new[] { 1, -2, 3, 4 })]
    [InlineData("1,2,3", null)]
    [InlineData("1,2,x,4", null)]
    [InlineData(null, null)]
    public void ParseRectAcceptsOnlyFourIntegers(string s, int[] want)
    {
        // Exactly four integers are required. Brackets, semicolons and spaces are accepted, while
        // three values, a non-number or null give null.
        Assert.Equal(want, Cfg.ParseRect(s));
    }

    static string UseTempCfg(string content)
    {
        // A fresh GUID directory for each call keeps tests from sharing a file. The content is
        // written with a BOM, which Load has to skip.
        string path = Path.Combine(Path.GetTempPath(), "cfgtest_" + Guid.NewGuid().ToString("N"), "pacs_rects.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (content != null) File.WriteAllText(path, content, new UTF8Encoding(true));
        Environment.SetEnvironmentVariable("RRS_PACS_CFG", path);
        return path;
    }

    [Fact]
    public void LoadReadsMultiKeyLinesBomAndSkipsBadValues()
    {
        // Covers several pairs on one line, mixed case, tabs and spaces around keys, a line with
        // no '=' and a line with an empty key.
        UseTempCfg("mode=SINGLE channel=Clip\r\nfinding_rect=1,2,3,4\r\nfinding_prio=abc\r\nopinion_rect=1,2\r\n\tlast_good = WM\r\nnoequals\r\n=x\r\n");
        // The preset values show that a bad number leaves FindingPrio unchanged, while a
        // two-number rect sets Opinion to null.
        Cfg.FindingPrio = 7; Cfg.Opinion = new[] { 9, 9, 9, 9 };
        Cfg.Load();
        Assert.Equal("single", Cfg.Mode);
        Assert.Equal("clip", Cfg.Channel);
        Assert.Equal(new[] { 1, 2, 3, 4 }, Cfg.Finding);
        Assert.Equal(7, Cfg.FindingPrio);
        Assert.Null(Cfg.Opinion);
        Assert.Equal("wm", Cfg.LastGood);
    }

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        string path = UseTempCfg(null);
        Cfg.Load();
        Assert.Equal(path, Cfg.FilePath);
        Cfg.Mode = "multi"; Cfg.Finding = new[] { 5, 6, 70, 80 }; Cfg.FindingCls = "Edit"; Cfg.FindingProc = "KPACS";
        Cfg.Opinion = null; Cfg.PendingF = "5b2x"; Cfg.FindingHwnd = 65554; Cfg.NeedAssist = 1;
        Cfg.Save();
        // Every field is changed before the reload, so the assertions prove the values came back
        // from the file.
        Cfg.Finding = null; Cfg.FindingCls = ""; Cfg.PendingF = ""; Cfg.FindingHwnd = 0; Cfg.NeedAssist = 0; Cfg.Mode = "x";
        Cfg.Load();
        Assert.Equal("multi", Cfg.Mode);
        Assert.Equal(new[] { 5, 6, 70, 80 }, Cfg.Finding);
        Assert.Equal("Edit", Cfg.FindingCls);
        Assert.Equal("5b2x", Cfg.PendingF);
        Assert.Equal(65554L, Cfg.FindingHwnd);
        Assert.Equal(1, Cfg.NeedAssist);
        // A null rect is left out of the file rather than written empty.
        Assert.DoesNotContain("opinion_rect", File.ReadAllText(path));
    }
}
