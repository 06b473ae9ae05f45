/*
 * Application shell whose content InitializeComponent builds from its XAML.
 */
namespace SmpEssentials;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
