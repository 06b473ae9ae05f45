// Does the platform's part on a machine without one: a plain dispatcher, the app's window, and a
// printout of each page the shell shows and each address a WebView on it is sent to.
using HeadlessHost;
using Microsoft.Maui.Dispatching;
using SmpEssentials;

DispatcherProvider.SetCurrent(new HeadlessDispatcher());
var mauiApp = MauiProgram.CreateMauiApp();
var app = mauiApp.Services.GetRequiredService<IApplication>();
((Application)app).DescendantAdded += (_, e) =>
{
    if (e.Element is WebView webView)
        webView.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(WebView.Source) && webView.Source is UrlWebViewSource source)
                Console.WriteLine("webview: " + source.Url);
        };
};
var window = (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
var shell = (Shell)window.Page!;
// The shell's stack starts with null, which stands for its root page.
foreach (var stacked in shell.Navigation.NavigationStack)
{
    var page = stacked ?? (Page)shell.CurrentItem.CurrentItem.CurrentItem.Content;
    Console.WriteLine($"page: {page.GetType().Name} \"{page.Title}\"");
}
Console.WriteLine("Press Enter to quit.");
Console.ReadLine();
