/*
 * Starts renamed copies of the built assembly as separate mono processes, each with a private HOME
 * and with http_proxy set to a local TestServer. The file name of each copy selects the window
 * title and start address, and command-line switches override both. xwininfo lists the windows of
 * those processes by their quoted names, xdotool clicks a named button, and UntilWindow polls that
 * list. Dispose kills every process that Run started, stops the server and deletes the temporary
 * folder. The last test builds the project from source with a settings file to check built-in
 * settings.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using CydeRo.WinShell;
using Xunit;

namespace CydeRo.Tests;

// The built exe as a user starts it: under mono on the test's display, with HOME in a folder of
// the test's own and http_proxy at the test's server, so that no address that the code names is
// reached. xwininfo names each window: the caption, and the text of each label and button.
public sealed class ProgramRunTests : IDisposable
{
    private readonly TestServer _server = new();
    /// <summary>
    /// Each test instance gets a fresh random folder under the system temp path, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    private readonly List<Process> _runs = new();

    private string Home => Path.Combine(_dir, "home");

    /// <summary>
    /// The copy's file name is the input that TitleForExe and DefaultUrlForExe read.
    /// </summary>
    private string Copy(string name)
    {
        var exe = Path.Combine(_dir, name + ".exe");
        File.Copy(typeof(AppConfig).Assembly.Location, exe);
        return exe;
    }

    private void Run(string exe, string args)
    {
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        start.EnvironmentVariables["http_proxy"] = _server.Url;
        _runs.Add(Process.Start(start)!);
    }

    private static string Tool(string name, string args)
    {
        // LC_ALL and UTF-8 decoding keep non-ASCII window names intact in the captured output.
        var start = new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        start.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
        using var tool = Process.Start(start)!;
        // Output is read to the end before waiting, so a full pipe cannot block the tool.
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return output;
    }

    private static string Windows() => Tool("xwininfo", "-root -tree");

    /// <summary>
    /// Polls every 200 ms for up to 60 s, which allows for a mono process starting up.
    /// </summary>
    private static void UntilWindow(string name)
    {
        var end = DateTime.Now.AddSeconds(60);
        while (!Windows().Contains(name) && DateTime.Now < end) Thread.Sleep(200);
        Assert.Contains(name, Windows());
    }

    private static void Click(string button)
    {
        // xwininfo prints each window's id as the first word on its line, followed by its quoted
        // name; the click lands 10 px inside that window.
        var line = Windows().Split('\n').First(l => l.Contains($"\"{button}\""));
        Tool("xdotool", $"mousemove --window {line.Trim().Split(' ')[0]} 10 10 click 1");
    }

    public void Dispose()
    {
        foreach (var run in _runs)
        {
            // Kill throws InvalidOperationException when the process has already exited, and that
            // case is ignored.
            try { run.Kill(); } catch (InvalidOperationException) { }
            run.WaitForExit();
        }
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void FileNamePicksTitleAndStartAddress()
    {
        // Name matching ignores case ("PAOPAOCONFIG", "PaoPaoHub"), and both "CydeRo" and an
        // unknown name fall back to the same title and address.
        foreach (var (name, title, path) in new[]
        {
            ("torririo", "蓝鲸单词", "english/"), ("PaoPaoHub", "蓝鲸软件-游戏大厅", "gamehub/"),
            ("paopaovideo", "蓝鲸软件-影视中心", "video-hub/"), ("paopaoflux", "蓝鲸软件-光隙FLUX", "flux/"),
            ("PAOPAOCONFIG", "蓝鲸软件-配置电脑", "config-pc/"), ("CydeRo", "蓝鲸软件", "gamehub/"), ("other", "蓝鲸软件", "gamehub/"),
        })
        {
            Assert.Equal(title, AppConfig.TitleForExe(name));
            Assert.Equal("http://203.0.113.10/" + path, AppConfig.DefaultUrlForExe(name));
        }

        Run(Copy("PaoPaoVideo"), $"--no-shortcut --url={_server.Url}/start");
        // The caption is the title chosen by the file name, followed by the page's own title.
        UntilWindow("\"蓝鲸软件-影视中心 — Page /start\"");
        Assert.Contains($"\"  {_server.Url}/start\"", Windows());
        Assert.Contains("\"大厅\"", Windows());
    }

    [Fact]
    public void SwitchesOverrideTheNameAndSkipTheInstall()
    {
        Run(Copy("torririo"), $"--no-shortcut --no-nav --title=Custom --url={_server.Url}/switched");
        UntilWindow("\"Custom — Page /switched\"");
        Assert.DoesNotContain("\"大厅\"", Windows());
        // With --no-shortcut nothing is installed, so HOME is never even created.
        Assert.False(Directory.Exists(Home));
    }

    [Fact]
    public void FirstRunInstallsACopyAndGoesOnWithoutTheShell()
    {
        // Without --no-shortcut the first run copies the exe to
        // HOME/.local/share/CydeRo/<name>/<name>.exe and then opens its window as usual.
        Run(Copy("paopaohub"), $"--url={_server.Url}/installed");
        UntilWindow("\"蓝鲸软件-游戏大厅 — Page /installed\"");
        Assert.True(File.Exists(Path.Combine(Home, ".local/share/CydeRo/paopaohub/paopaohub.exe")));

        // Creating the desktop shortcut fails here, and the status label reports that failure.
        Click("桌面");
        UntilWindow("\"  快捷方式失败：");
    }

    [Fact]
    public void BuiltInSettingsOverrideTheFileNameDefaults()
    {
        // Here is the folder of this source file when it was compiled; two levels up is the
        // repository root.
        var root = Path.GetFullPath(Path.Combine(Here(), "../.."));
        var src = Directory.CreateDirectory(Path.Combine(_dir, "src")).FullName;
        var stubs = Directory.CreateDirectory(Path.Combine(_dir, "stubs/WebView2")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(root, "src"), "*.cs").Append(Path.Combine(root, "src/CydeRo.csproj")))
            File.Copy(file, Path.Combine(src, Path.GetFileName(file)));
        foreach (var file in Directory.GetFiles(Path.Combine(root, "stubs/WebView2")))
            File.Copy(file, Path.Combine(stubs, Path.GetFileName(file)));
        // The window must take its address from the first url line and its title from
        // appId=paopaoflux, despite the BOM, the repeated and blank keys, the commented line and
        // the line without a key; it also shows no top bar.
        File.WriteAllText(Path.Combine(src, "appsettings.txt"),
            $"\uFEFFurl={_server.Url}/settings\nurl=ftp://ignored/\n# url=http://ignored/\nno key here\nshowNav=yes\nappId=paopaoflux\nappId=\n");
        Tool("dotnet", $"build \"{src}\" -o \"{_dir}/out\" --disable-build-servers");

        // CydeRo.exe would get the default title and address from its file name, so the expected
        // caption can only come from the built-in settings.
        Run(Path.Combine(_dir, "out/CydeRo.exe"), "--no-shortcut");
        UntilWindow("\"蓝鲸软件-光隙FLUX — Page /settings\"");
        Assert.DoesNotContain("\"大厅\"", Windows());
    }

    private static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
