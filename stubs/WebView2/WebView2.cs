// Stand-in for the Edge web view control of Microsoft.Web.WebView2.WinForms, which can't run off
// Windows: it hands MainForm a CoreWebView2 stand-in and shows no page; its area stays empty.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment)
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }

    public void Reload() => CoreWebView2.Reload();
}
