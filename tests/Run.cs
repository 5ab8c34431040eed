using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// pacs_helper.exe ends every other pacs_helper process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the built pacs_helper.exe under Mono in a folder of its own (HOME with Desktop, config file).</summary>
public class Sandbox
{
    public static readonly string Root = FindRoot();
    public readonly string Dir, Home, CfgPath;

    public Sandbox()
    {
        Dir = Path.Combine(Path.GetTempPath(), "pacs_test_" + Guid.NewGuid().ToString("N"));
        Home = Path.Combine(Dir, "home");
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        CfgPath = Path.Combine(Dir, "pacs_rects.ini");
    }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "pacs_helper.csproj"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public int Code;
    public string Out;

    public string Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "bin", "pacs_helper.exe") + "\" " + string.Join(" ", args));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["RRS_PACS_CFG"] = CfgPath;
        using (var p = Process.Start(psi))
        {
            Out = p.StandardOutput.ReadToEnd().Replace("\uFEFF", "");
            if (!p.WaitForExit(120000)) p.Kill();
            Code = p.ExitCode;
        }
        return Out;
    }
}

public class RunTests
{
    [Fact]
    public void EnvReportsScreen()
    {
        var s = new Sandbox();
        string o = s.Run("env");
        Assert.Equal(0, s.Code);
        Assert.Contains("pacs_helper 构建时间", o);
        Assert.Contains("虚拟屏幕={X=0,Y=0,Width=", o);
    }

    [Fact]
    public void UnknownActionExitsTwo()
    {
        var s = new Sandbox();
        Assert.Equal("{\"success\":false,\"message\":\"\\u672a\\u77e5\\u52a8\\u4f5c\\uff1abogus\"}", s.Run("bogus").Trim());
        Assert.Equal(2, s.Code);
    }
}
