using System.Net;
using System.Net.Sockets;
using HeadlessHost;
using Microsoft.Maui.Dispatching;
using SmpEssentials;

// Settings and saved files are process-wide, so every test runs in one collection, one at a time.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace SmpEssentials.Tests;

/// <summary>
/// Starts the app as the headless host does and acts on its pages as a user would. Each test
/// begins with no saved files and no settings but SMPE_ACCOUNTS_URL, which points at the stand-in.
/// </summary>
public abstract class AppTest
{
    private static readonly string DataHome = Directory.CreateTempSubdirectory("smpe-tests").FullName;

    /// <summary>The stand-in accounts server and download host, on a free loopback port.</summary>
    protected static readonly string StubUrl = StartStub();

    protected static readonly HttpClient Http = new();

    protected AppTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("SMPE_DEV_SERVER", null);
        Environment.SetEnvironmentVariable("SMPE_MANIFEST_URL", null);
        Environment.SetEnvironmentVariable("SMPE_ACCOUNTS_URL", StubUrl);
        foreach (var saved in Directory.GetFileSystemEntries(DataHome))
            Directory.Delete(saved, recursive: true);
    }

    protected static string DownloadsFolder => Path.Combine(AppContext.BaseDirectory, "downloads");

    protected static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string StartStub()
    {
        int port = FreePort();
        StubServer.Build(port, DownloadsFolder).StartAsync().Wait();
        return $"http://127.0.0.1:{port}/";
    }

    protected static Shell StartApp()
    {
        DispatcherProvider.SetCurrent(new HeadlessDispatcher());
        var mauiApp = MauiProgram.CreateMauiApp();
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        return (Shell)window.Page!;
    }

    protected static Button ButtonWithText(Page page, string text) =>
        page.GetVisualTreeDescendants().OfType<Button>().Single(button => button.Text == text);

    protected static bool Shows(Page page, string name) => page.FindByName<VisualElement>(name).IsVisible;

    protected static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "timed out waiting for the page");
            await Task.Delay(50);
        }
    }

    protected static async Task<DashboardPage> DashboardFor(Shell shell, string server)
    {
        await Until(() => shell.CurrentPage is DashboardPage page &&
                          page.FindByName<WebView>("Browser").Source is UrlWebViewSource);
        var dashboard = (DashboardPage)shell.CurrentPage;
        var source = (UrlWebViewSource)dashboard.FindByName<WebView>("Browser").Source;
        Assert.EndsWith("dashboard.html?server=" + Uri.EscapeDataString(server), source.Url);
        return dashboard;
    }
}
