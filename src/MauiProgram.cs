namespace SmpEssentials;

public static class MauiProgram
{
    /// <summary>
    /// Builds the app; the platform's host (WinUI/App.xaml.cs) calls this at startup.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
