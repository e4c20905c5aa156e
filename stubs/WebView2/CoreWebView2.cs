// Stand-in for Microsoft.Web.WebView2.Core, whose Edge runtime can't run off Windows: it fetches
// each page over HTTP and reads its <title>, and renders nothing.
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder) =>
        Task.FromResult(new CoreWebView2Environment());
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; init; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; init; } = "";
    public bool Handled { get; set; }
}

public class CoreWebView2
{
    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = "";

    public event EventHandler<object?>? DocumentTitleChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    // Declared for MainForm; never raised, since nothing here opens a popup.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public void Navigate(string uri)
    {
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var address))
            throw new ArgumentException("Not an absolute URI: " + uri, nameof(uri));
        Source = address.AbsoluteUri;
        _ = LoadAsync(address);
    }

    public void Reload() => Navigate(Source);

    // Called on the UI thread, so the awaits come back there and the events are raised on it.
    private async Task LoadAsync(Uri address)
    {
        var success = false;
        var title = "";
        try
        {
            // The default proxy is read at each load: under Mono it follows http_proxy.
            using var http = new HttpClient(new HttpClientHandler { Proxy = WebRequest.DefaultWebProxy });
            using var response = await http.GetAsync(address);
            success = response.IsSuccessStatusCode;
            if (success)
            {
                var match = Regex.Match(await response.Content.ReadAsStringAsync(), "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
            }
        }
        catch (Exception) { }

        if (title != DocumentTitle)
        {
            DocumentTitle = title;
            DocumentTitleChanged?.Invoke(this, null);
        }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
    }
}
