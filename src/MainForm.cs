/*
 * Hosts a WebView2 browser inside a desktop window, with an optional top bar of site buttons and a
 * one-line status label at the bottom. The constructor builds the controls and defers browser
 * start-up to the Load event. There, InitWebAsync creates the WebView2 environment, wires the
 * title, navigation and new-window handlers, and then opens the configured start URL. Site buttons
 * navigate the same browser control and echo their target in the status label, which also reports
 * load results and errors.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace CydeRo.WinShell;

internal sealed class MainForm : Form
{
    private readonly AppConfig _cfg;
    private readonly WebView2 _web;
    private readonly Panel _nav;
    private readonly Label _status;

    /// <summary>
    /// Fixed list of site names and URLs; BuildNav turns each pair into a button, in this order
    /// from left to right.
    /// </summary>
    static readonly (string Name, string Url)[] Sites = new[]
    {
        ("大厅", "http://203.0.113.10/app-gamehub/"),
        ("单词", "http://203.0.113.10/app-english/"),
        ("影视", "http://203.0.113.10/video-hub/"),
        ("光隙", "http://203.0.113.10/flux/"),
        ("装机", "http://203.0.113.10/config-pc/"),
    };

    public MainForm(AppConfig cfg)
    {
        _cfg = cfg;
        Text = cfg.Title;
        Width = 1280;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 560);
        BackColor = Color.FromArgb(7, 11, 22);
        Font = new Font("Microsoft YaHei UI", 9f);

        _nav = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.FromArgb(10, 16, 32) };
        _web = new WebView2 { Dock = DockStyle.Fill };
        _status = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            BackColor = Color.FromArgb(7, 11, 22),
            ForeColor = Color.FromArgb(148, 163, 184),
            Font = new Font("Segoe UI", 8f),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            Text = "  示例科技 · 加载中…",
        };

        // When ShowNav is false, the nav panel is neither filled nor added, so only the browser
        // and the status line are shown.
        if (cfg.ShowNav)
        {
            BuildNav();
        }

        // The Fill browser is added first because WinForms docks later-added controls first, so
        // the browser only takes the space the nav panel and the status bar leave.
        Controls.Add(_web);
        Controls.Add(_status);
        if (cfg.ShowNav) Controls.Add(_nav);

        // Browser setup waits for Load, after the form exists; InitWebAsync catches its own
        // exceptions.
        Load += async (_, _) => await InitWebAsync();
        // Exceptions from disposing the browser are swallowed so the form still closes.
        FormClosing += (_, _) => { try { _web.Dispose(); } catch { } };
    }

    private void BuildNav()
    {
        var logo = new Label
        {
            Text = "示例科技",
            AutoSize = true,
            ForeColor = Color.FromArgb(34, 211, 238),
            Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
            Location = new Point(14, 13),
        };
        _nav.Controls.Add(logo);

        // Site buttons start at x=110, right of the logo, and each next one is placed after the
        // previous button's width plus an 8-pixel gap; for example, a 60-pixel first button puts
        // the second at 178.
        var x = 110;
        foreach (var (name, url) in Sites)
        {
            var btn = MakeNavBtn(name, url);
            btn.Location = new Point(x, 8);
            _nav.Controls.Add(btn);
            x += btn.Width + 8;
        }

        var reload = MakeNavBtn("刷新", null);
        // The reload button gets an extra 8 pixels beyond the last site button, and the desktop
        // button is then placed relative to reload.Right.
        reload.Location = new Point(x + 8, 8);
        reload.Click += (_, _) =>
        {
            try { _web.Reload(); } catch { }
        };
        _nav.Controls.Add(reload);

        var toDesktop = MakeNavBtn("桌面", null);
        toDesktop.Location = new Point(reload.Right + 8, 8);
        toDesktop.Click += (_, _) =>
        {
            try
            {
                var exe = Environment.ProcessPath;
                // If the process path is unknown, the click does nothing and the status text stays
                // as it was.
                if (string.IsNullOrWhiteSpace(exe)) return;
                DesktopHelper.CreateDesktopShortcut(_cfg.Title, exe);
                _status.Text = "  已创建桌面快捷方式";
            }
            catch (Exception ex)
            {
                _status.Text = "  快捷方式失败：" + ex.Message;
            }
        };
        _nav.Controls.Add(toDesktop);
    }

    /// <summary>
    /// Buttons made with a null url get no click handler here; callers attach their own.
    /// </summary>
    private Button MakeNavBtn(string text, string? url)
    {
        var btn = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(20, 30, 55),
            Padding = new Padding(10, 4, 10, 4),
            Cursor = Cursors.Hand,
        };
        btn.FlatAppearance.BorderColor = Color.FromArgb(34, 211, 238);
        btn.FlatAppearance.BorderSize = 1;
        if (url is not null)
        {
            btn.Click += (_, _) =>
            {
                try
                {
                    _status.Text = "  " + url;
                    // Until the browser has finished starting, CoreWebView2 is null, so a click
                    // only updates the status text.
                    _web.CoreWebView2?.Navigate(url);
                }
                catch (Exception ex)
                {
                    _status.Text = "  打开失败：" + ex.Message;
                }
            };
        }
        return btn;
    }

    private async Task InitWebAsync()
    {
        try
        {
            // Null arguments let WebView2 use its default runtime and default user data location.
            var env = await CoreWebView2Environment.CreateAsync(null, null);
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // The window title becomes the configured title plus the page title; a blank page
            // title leaves the previous window title in place.
            _web.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                var t = _web.CoreWebView2.DocumentTitle;
                if (!string.IsNullOrWhiteSpace(t))
                {
                    Text = _cfg.Title + " — " + t;
                }
            };
            _web.CoreWebView2.NavigationCompleted += (_, e) =>
            {
                _status.Text = e.IsSuccess ? "  " + _web.CoreWebView2.Source : "  加载失败，请检查网络后点「刷新」";
            };
            // Marking the request handled suppresses the separate popup window, so links that ask
            // for a new window open in this same view.
            _web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (!string.IsNullOrWhiteSpace(e.Uri))
                {
                    _web.CoreWebView2.Navigate(e.Uri);
                }
            };

            _status.Text = "  " + _cfg.Url;
            _web.CoreWebView2.Navigate(_cfg.Url);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "无法启动内置浏览器（WebView2）。\n请安装「Microsoft Edge WebView2 运行库」后重试。\n\n" + ex.Message,
                "示例科技",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            _status.Text = "  WebView2 未就绪";
        }
    }
}
