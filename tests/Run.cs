/*
 * Gives each test a throwaway temp folder with its own home Desktop, optional config file and a
 * copy of the sample desktop text, then runs the built helper under mono with environment
 * variables pointing into that folder. Start launches the helper with redirected UTF-8 output,
 * Finish stores its output and exit code in Out and Code, and Run chains the two. A process copied
 * from sleep is started once, shared by every sandbox and killed when the domain unloads. The two
 * tests check the env action and an unknown action.
 */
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
    /// <summary>
    /// Resolved once when the type loads, by walking up from the test binary's folder until
    /// src/pacs_helper.csproj is found.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly string Dir, Home, CfgPath;

    public readonly string DesktopFile;
    /// <summary>
    /// Static, so only the first Sandbox constructor starts this process.
    /// </summary>
    static Process kpacs;

    /// <summary>A fresh copy of the sample stand-in desktop, and a running process named KPACS that its windows belong to.</summary>
    public Sandbox(string cfg = null)
    {
        // The "N" format gives 32 hex digits with no dashes, so each sandbox gets its own folder.
        Dir = Path.Combine(Path.GetTempPath(), "pacs_test_" + Guid.NewGuid().ToString("N"));
        Home = Path.Combine(Dir, "home");
        Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
        CfgPath = Path.Combine(Dir, "pacs_rects.ini");
        // With cfg null no file is written, and Cfg throws until something creates it.
        if (cfg != null) File.WriteAllText(CfgPath, cfg);
        DesktopFile = Path.Combine(Dir, "desktop.txt");
        File.Copy(Path.Combine(Root, "stubs", "desktop.txt"), DesktopFile);
        if (kpacs == null)
        {
            string exe = Path.Combine(Dir, "KPACS");
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x " + exe).WaitForExit();
            // The sleep binary runs under the new name, and "infinity" keeps it alive.
            kpacs = Process.Start(exe, "infinity");
            AppDomain.CurrentDomain.DomainUnload += delegate { kpacs.Kill(); };
        }
    }

    public string Desktop { get { return File.ReadAllText(DesktopFile); } set { File.WriteAllText(DesktopFile, value); } }
    public string Cfg { get { return File.ReadAllText(CfgPath); } }
    public string Report(string name) { return File.ReadAllText(Path.Combine(Home, "Desktop", name)); }

    public static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

    /// <summary>Waits until the program's log holds the text (the overlay or hint bar is up).</summary>
    public void WaitLog(string text)
    {
        string log = Path.Combine(Dir, "pacs_helper.log");
        // Up to 200 checks 100 ms apart, about 20 seconds, before a TimeoutException; a hit waits
        // another 300 ms.
        for (int i = 0; i < 200; i++)
        {
            if (File.Exists(log) && File.ReadAllText(log).Contains(text)) { System.Threading.Thread.Sleep(300); return; }
            System.Threading.Thread.Sleep(100);
        }
        throw new TimeoutException(text);
    }

    /// <summary>Mouse and keys on the X display, as a person would make them.</summary>
    public static void Xdo(string args)
    {
        Process.Start("xdotool", args).WaitForExit();
    }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "pacs_helper.csproj"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public int Code;
    public string Out;

    public Process Start(params string[] args)
    {
        // Only the exe path is quoted; the args are joined with single spaces as given.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "bin", "pacs_helper.exe") + "\" " + string.Join(" ", args));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.EnvironmentVariables["HOME"] = Home;
        // WaitLog looks for pacs_helper.log in Dir, and Report reads from Home/Desktop.
        psi.EnvironmentVariables["TMPDIR"] = Dir;
        psi.EnvironmentVariables["RRS_PACS_CFG"] = CfgPath;
        psi.EnvironmentVariables["PACS_DESKTOP"] = DesktopFile;
        return Process.Start(psi);
    }

    public string Finish(Process p)
    {
        // Output is read before waiting, so a child that fills the pipe cannot block its own exit.
        var read = p.StandardOutput.ReadToEndAsync();
        // 120000 ms is two minutes; the second WaitForExit makes sure the process has ended before
        // ExitCode is read.
        if (!p.WaitForExit(120000)) p.Kill();
        p.WaitForExit();
        // Removes U+FEFF byte order marks from the output.
        Out = read.Result.Replace("\uFEFF", "");
        Code = p.ExitCode;
        p.Dispose();
        return Out;
    }

    public string Run(params string[] args) { return Finish(Start(args)); }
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
        // The message is compared in its JSON-escaped form, exactly as printed.
        Assert.Equal("{\"success\":false,\"message\":\"\\u672a\\u77e5\\u52a8\\u4f5c\\uff1abogus\"}", s.Run("bogus").Trim());
        Assert.Equal(2, s.Code);
    }
}
