/*
 * Drives MainForm in this process against a local TestServer that every request reaches through
 * the default web proxy. A single static UI thread owns every form: Show builds the form there,
 * and Read and Click marshal each later access back onto it. Until polls those reads and fails the
 * test if the expected caption or status never appears, and the server's Targets show which
 * addresses were fetched. Tests run one at a time because each instance replaces the process-wide
 * proxy with its own server.
 */
using System.Net;
using CydeRo.WinShell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeRo.Tests;

// MainForm as Program.Main creates it, on a UI thread, against a server on 127.0.0.1
// that is also the proxy, so that no request leaves this machine.
public sealed class MainFormTests : IDisposable
{
    private readonly TestServer _server = new();
    private MainForm _form = null!;

    /// <summary>
    /// DefaultWebProxy is static, so each new test instance points every later request at its own
    /// server, including requests for outside hosts.
    /// </summary>
    public MainFormTests() => WebRequest.DefaultWebProxy = new WebProxy(_server.Url);

    // One UI thread for all the forms: Mono posts the continuations of every await to the first.
    private static readonly Control Ui = StartUi();

    /// <summary>
    /// The thread installs the WinForms synchronization context and gives a control a handle, which
    /// binds it to this thread, before it runs a message loop that lasts for the process.
    /// </summary>
    private static Control StartUi()
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var created = new Control();
                created.CreateControl();
                control = created;
            }
            finally { ready.Set(); }
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs an STA thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();
        return control ?? throw new InvalidOperationException("The UI thread could not open the display.");
    }

    private void Show(string path, bool showNav = true) => Ui.Invoke(() =>
    {
        _form = new MainForm(new AppConfig { Title = "T", Url = _server.Url + path, ShowNav = showNav });
        _form.Show();
    });

    /// <summary>
    /// Control properties must be read on the thread that owns the form, so every read goes through
    /// Invoke.
    /// </summary>
    private T Read<T>(Func<T> read) => (T)_form.Invoke(read);

    /// <summary>
    /// Single assumes exactly one Label sits directly on the form and throws if there is none or
    /// more than one.
    /// </summary>
    private string Status => Read(() => _form.Controls.OfType<Label>().Single().Text);

    /// <summary>
    /// Polls every 50 ms for up to 20 s, then asserts one last time so that a timeout fails the
    /// test.
    /// </summary>
    private void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < end) Thread.Sleep(50);
        Assert.True(done());
    }

    /// <summary>
    /// The button is looked up by its text inside the form's only Panel, the top bar.
    /// </summary>
    private void Click(string text) =>
        _form.Invoke(() => _form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick());

    public void Dispose()
    {
        // The form is closed on its own thread before the server stops, so no page is still
        // loading from a stopped listener.
        _form.Invoke(() => _form.Close());
        _server.Dispose();
    }

    [Fact]
    public void StartPageLoadsAndNamesTheCaption()
    {
        Show("/start");
        Until(() => Read(() => _form.Text) == "T — Page /start");
        // The status label shows the loaded address after two leading spaces.
        Assert.Equal("  " + _server.Url + "/start", Status);
    }

    [Fact]
    public void FailedPageAsksForReloadAndKeepsTheCaption()
    {
        Show("/missing");
        Until(() => Status == "  加载失败，请检查网络后点「刷新」");
        Assert.Equal("T", Read(() => _form.Text));
    }

    [Fact]
    public void EachSiteButtonLoadsItsOwnAddress()
    {
        Show("/start");
        Until(() => Read(() => _form.Text) == "T — Page /start");
        // Each button names an outside host, so the server receives an absolute-form target
        // through the proxy, and the caption path comes from that URL's path.
        foreach (var (name, path) in new[] { ("大厅", "app-gamehub"), ("单词", "app-english"), ("影视", "video-hub"), ("光隙", "flux"), ("装机", "config-pc") })
        {
            Click(name);
            Until(() => Read(() => _form.Text) == $"T — Page /{path}/");
            Assert.Equal($"  http://203.0.113.10/{path}/", Status);
            Assert.Contains($"http://203.0.113.10/{path}/", _server.Targets);
        }
    }

    [Fact]
    public void ReloadFetchesTheCurrentPageAgain()
    {
        Show("/start");
        // One recorded target means the start page was fetched once; after the reload a second
        // target must match it.
        Until(() => _server.Targets.Count == 1);
        Click("刷新");
        Until(() => _server.Targets.Count == 2);
        Assert.Single(_server.Targets.Distinct());
    }

    [Fact]
    public void WithoutNavThereIsNoTopBarAndThePageLoads()
    {
        Show("/bare", showNav: false);
        Until(() => Read(() => _form.Text) == "T — Page /bare");
        // With ShowNav false the form has no Panel at all.
        Assert.Empty(Read(() => _form.Controls.OfType<Panel>().ToList()));
    }
}
