using Microsoft.UI.Xaml;

namespace SmpEssentials.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	/// <summary>
	/// Initializes the singleton application object.  This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
	public App()
	{
		// Loads what App.xaml declares; it must run before those resources are used.
		this.InitializeComponent();
	}

	/// <summary>
	/// The host calls this at startup to build the app from MauiProgram.
	/// </summary>
	protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
