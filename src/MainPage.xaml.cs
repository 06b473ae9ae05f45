using SmpEssentials.Services;

namespace SmpEssentials;

public partial class MainPage : ContentPage
{
    private UpdateChecker.Manifest? manifest;

    public MainPage()
    {
        InitializeComponent();
        PopulateRecentServers();
        _ = CheckForUpdatesAsync();

        // Debug/dev convenience: skip the connect screen and jump straight to the
        // dashboard against a local server.
        string devServer = Environment.GetEnvironmentVariable("SMPE_DEV_SERVER") ?? "";
        if (devServer.Length > 0)
        {
            Loaded += (_, _) => Connect(devServer);
        }
    }

    private void PopulateRecentServers()
    {
        RecentServersLayout.Children.Clear();
        var recent = RecentServersStore.Load();
        RecentServersLayout.IsVisible = recent.Count > 0;

        foreach (string address in recent)
        {
            var row = new Button
            {
                Text = address,
                Style = (Style)Resources["RecentRowStyle"],
            };
            row.Clicked += (_, _) => Connect(address);
            RecentServersLayout.Children.Add(row);
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        manifest = await UpdateChecker.FetchAsync();
        if (manifest == null) return;

        // The running app's version (from the .csproj <Version>) is the baseline.
        string current = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3) ?? "0.0.0";

        if (manifest.App.Version.Length > 0 &&
            UpdateChecker.IsNewer(manifest.App.Version, current))
        {
            UpdateBannerText.Text = "A new version of the app is available (v" +
                                    manifest.App.Version + ").";
            UpdateBanner.IsVisible = true;
        }

        // Surface the plugin download even if the app itself is up to date.
        if (manifest.Plugin.Url.Length > 0)
        {
            DownloadPluginButton.Text = "⤓ Download Plugin v" +
                                        manifest.Plugin.Version + " (.jar)";
            DownloadPluginButton.IsVisible = true;
        }
    }

    private async void OnDownloadAppUpdateClicked(object sender, EventArgs e)
    {
        if (manifest?.App.Url is { Length: > 0 } url)
        {
            // Opens the update link in the external browser.
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(url);
        }
    }

    private async void OnDownloadPluginClicked(object sender, EventArgs e)
    {
        string? url = manifest?.Plugin.Url;
        if (url is not { Length: > 0 }) return;

        try
        {
            // Hands the URL to the OS browser, which downloads the .jar. Player-safe:
            // no file system access required — the browser owns the file.
            DownloadStatusLabel.Text = "Opening download...";
            DownloadStatusLabel.IsVisible = true;
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(url);
        }
        catch (Exception ex)
        {
            DownloadStatusLabel.Text = "Couldn't open the download: " + ex.Message;
        }
    }

    private async void OnMyAccountClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new AccountPage());
    }

    private void OnConnectClicked(object sender, EventArgs e)
    {
        string address = ServerAddressEntry.Text?.Trim() ?? "";
        if (address.Length == 0)
        {
            ErrorLabel.Text = "Enter the server address players use to join.";
            ErrorLabel.IsVisible = true;
            return;
        }

        Connect(address);
    }

    private async void Connect(string address)
    {
        ErrorLabel.IsVisible = false;
        RecentServersStore.AddOrPromote(address);
        await Navigation.PushAsync(new DashboardPage(address));
    }
}
