using System.Net;
using SmpEssentials.Services;

namespace SmpEssentials.Tests;

public class ConnectTests : AppTest
{
    [Fact]
    public async Task Connect_opens_the_dashboard_on_a_served_page_and_saves_the_address()
    {
        var shell = StartApp();
        var main = (MainPage)shell.CurrentPage;
        main.FindByName<Entry>("ServerAddressEntry").Text = "  play.example.net:25565 ";
        ButtonWithText(main, "Connect →").SendClicked();

        var dashboard = await DashboardFor(shell, "play.example.net:25565");
        string url = ((UrlWebViewSource)dashboard.FindByName<WebView>("Browser").Source).Url;
        string page = await Http.GetStringAsync(url);
        Assert.Contains("new URLSearchParams(location.search).get(\"server\")", page);
        Assert.Equal("play.example.net:25565", RecentServersStore.Load()[0]);
    }

    [Fact]
    public void An_empty_address_shows_an_error_and_stays()
    {
        var shell = StartApp();
        var main = (MainPage)shell.CurrentPage;
        main.FindByName<Entry>("ServerAddressEntry").SendCompleted();

        var error = main.FindByName<Label>("ErrorLabel");
        Assert.True(error.IsVisible);
        Assert.Equal("Enter the server address players use to join.", error.Text);
        Assert.Same(main, shell.CurrentPage);
        Assert.Empty(RecentServersStore.Load());
    }

    [Fact]
    public async Task A_recent_server_row_connects_and_moves_to_the_top()
    {
        RecentServersStore.AddOrPromote("old.example.net");
        RecentServersStore.AddOrPromote("new.example.net");
        var shell = StartApp();
        var rows = shell.CurrentPage.FindByName<VerticalStackLayout>("RecentServersLayout")
            .Children.Cast<Button>().ToList();
        Assert.Equal(new[] { "new.example.net", "old.example.net" }, rows.Select(row => row.Text));

        rows[1].SendClicked();

        await DashboardFor(shell, "old.example.net");
        Assert.Equal(new[] { "old.example.net", "new.example.net" }, RecentServersStore.Load());
    }

    [Fact]
    public async Task SMPE_DEV_SERVER_opens_the_dashboard_on_load()
    {
        Environment.SetEnvironmentVariable("SMPE_DEV_SERVER", "dev.example.net:25565");
        var shell = StartApp();
        await DashboardFor(shell, "dev.example.net:25565");
    }

    [Fact]
    public async Task The_asset_server_starts_once_and_gives_404_for_other_paths()
    {
        string baseUrl = await LocalAssetServer.StartAsync();
        Assert.Equal(baseUrl, await LocalAssetServer.StartAsync());
        using var response = await Http.GetAsync(baseUrl + "missing.html");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
