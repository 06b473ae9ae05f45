namespace SmpEssentials;
using SmpEssentials.Services;
public partial class DashboardPage : ContentPage
{
    readonly string serverAddress;

    public DashboardPage(string serverAddress)
    {
        InitializeComponent();
        this.serverAddress = serverAddress;

        Browser.Navigated += (_, _) => { LoadingPanel.IsVisible = false; };

        Loaded += async (_, _) => await NavigateAsync();
    }

    async Task NavigateAsync()
    {
        try
        {
            Browser.Source = await LocalAssetServer.StartAsync() + "dashboard.html?server="
                + Uri.EscapeDataString(serverAddress);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Failed to start: " + ex.Message;
        }
    }
}
