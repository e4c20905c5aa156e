/*
 * Startup builds an AppConfig, hands it to DesktopHelper for install and shortcut setup, then runs
 * MainForm with it. AppConfig.Load takes defaults from the executable's file name, lets an
 * embedded appsettings.txt override url, showNav and appId, then applies command-line flags last
 * so they win. The url default is looked up once from the file-name key and is not looked up again
 * when appId changes it; only the title is.
 */
using System.Reflection;
using System.Text;

namespace CydeRo.WinShell;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        var config = AppConfig.Load();
        // Runs before the form is created, and gets the same config the form will get.
        DesktopHelper.EnsureInstallAndDesktopShortcut(config);
        Application.Run(new MainForm(config));
    }
}

internal sealed class AppConfig
{
    public string Title { get; init; } = "蓝鲸软件";

    public string Url { get; init; } = "http://203.0.113.10/gamehub/";

    public bool ShowNav { get; init; } = true;

    public string AppKey { get; init; } = "CydeRo";

    public static string TitleForExe(string appKey)
    {
        // Matching ignores case, so "BelroNexVideo" maps like "paopaovideo". An unknown name gets
        // the generic title.
        return appKey.ToLowerInvariant() switch
        {
            "torririo" => "蓝鲸单词",
            "paopaohub" => "蓝鲸软件-游戏大厅",
            "paopaovideo" => "蓝鲸软件-影视中心",
            "paopaoflux" => "蓝鲸软件-光隙FLUX",
            "paopaoconfig" => "蓝鲸软件-配置电脑",
            "cydero" => "蓝鲸软件",
            _ => "蓝鲸软件",
        };
    }

    /// <summary>
    /// Keys missing from this switch, such as "paopaohub" and "cydero", get the same default URL as
    /// an unknown key.
    /// </summary>
    public static string DefaultUrlForExe(string appKey)
    {
        return appKey.ToLowerInvariant() switch
        {
            "torririo" => "http://203.0.113.10/english/",
            "paopaovideo" => "http://203.0.113.10/video-hub/",
            "paopaoflux" => "http://203.0.113.10/flux/",
            "paopaoconfig" => "http://203.0.113.10/config-pc/",
            _ => "http://203.0.113.10/gamehub/",
        };
    }

    public static AppConfig Load()
    {
        // 先按本文件名取默认标题和地址，appsettings.txt 里的值会覆盖
        var appKey = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "CydeRo");
        // This title is always replaced once the resource has been read, so only the URL depends
        // on the file-name key.
        var title = TitleForExe(appKey);
        var url = DefaultUrlForExe(appKey);
        var showNav = true;
        // An exception while reading keeps every value set before it and falls through to the
        // command-line step.
        try
        {
            // When no resource has this exact name, the stream is null and the defaults stand.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CydeRo.WinShell.appsettings.txt");
            if (stream is not null)
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    // The byte-order mark is stripped after trimming, so a first line that begins
                    // with one still parses.
                    line = line.Trim().TrimStart('\uFEFF');
                    if (line.Length == 0 || line.StartsWith('#'))
                        continue;
                    var i = line.IndexOf('=');
                    // Skips lines with no '=' (index -1) and lines with an empty key such as "=x"
                    // (index 0).
                    if (i <= 0)
                        continue;
                    var key = line[..i].Trim();
                    var value = line[(i + 1)..].Trim();
                    // A url value that does not start with "http" is ignored, and a later valid
                    // line replaces an earlier one.
                    if (key.Equals("url", StringComparison.OrdinalIgnoreCase) && value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        url = value;
                    else if (key.Equals("showNav", StringComparison.OrdinalIgnoreCase))
                        showNav = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
                    else if (key.Equals("appId", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                        appKey = value;
                }
            }
        }
        catch { }

        // appsettings.txt 覆盖 appKey 时，按新 id 重新取窗口标题
        title = TitleForExe(appKey);

        // 命令行：--url=... --title=... --no-nav
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            // The value is cut at the prefix length (6 or 8) and is not checked, and a later
            // argument replaces an earlier one.
            if (arg.StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
                url = arg[6..];
            else if (arg.StartsWith("--title=", StringComparison.OrdinalIgnoreCase))
                title = arg[8..];
            else if (arg.Equals("--no-nav", StringComparison.OrdinalIgnoreCase))
                showNav = false;
        }

        return new AppConfig { Title = title, Url = url, ShowNav = showNav, AppKey = appKey };
    }
}
