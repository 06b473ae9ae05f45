namespace SmpEssentials;
using SmpEssentials.Services;
public partial class DashboardPage : ContentPage
{
    readonly string serverAddress;

    public DashboardPage(string serverAddress)
    {
        InitializeComponent();
        this.serverAddress = serverAddress;

        Browser.Navigating += (_, _) => { };
        Browser.Navigated += (_, _) => { LoadingPanel.IsVisible = false; };

        Loaded += async (_, _) => await NavigateAsync();
    }

    async Task NavigateAsync()
    {
        try
        {
            string page = await LocalAssetServer.StartAsync() + "dashboard.html?server="
                + Uri.EscapeDataString(serverAddress);
            Browser.Source = page;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed to start: " + ex.Message;
        }
    }
}
