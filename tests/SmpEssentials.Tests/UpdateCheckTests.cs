using SmpEssentials.Services;

namespace SmpEssentials.Tests;

public class UpdateCheckTests : AppTest
{
    /// <summary>Serves <paramref name="json"/> from the stand-in's downloads and points the app at it.</summary>
    private static void ServeManifest(string name, string? json)
    {
        if (json != null)
            File.WriteAllText(Path.Combine(DownloadsFolder, name), json);
        Environment.SetEnvironmentVariable("SMPE_MANIFEST_URL", StubUrl + "downloads/" + name);
    }

    [Fact]
    public async Task The_served_manifest_shows_the_update_banner_and_the_plugin_download()
    {
        ServeManifest("manifest.json", null);
        var main = StartApp().CurrentPage;

        await Until(() => Shows(main, "UpdateBanner") && Shows(main, "DownloadPluginButton"));
        Assert.Equal("A new version of the app is available (v1.1.0).", main.FindByName<Label>("UpdateBannerText").Text);
        Assert.Equal("⤓ Download Plugin v2.3.0 (.jar)", main.FindByName<Button>("DownloadPluginButton").Text);
    }

    [Fact]
    public async Task An_app_version_that_is_not_newer_shows_only_the_plugin_download()
    {
        ServeManifest("manifest-current.json", """
            { "app": { "version": "1.0.0", "url": "x", "filename": "x" },
              "plugin": { "version": "2.3.0", "url": "x.jar", "filename": "x.jar" } }
            """);
        var main = StartApp().CurrentPage;

        await Until(() => Shows(main, "DownloadPluginButton"));
        Assert.False(Shows(main, "UpdateBanner"));
    }

    [Fact]
    public async Task A_manifest_missing_a_key_shows_neither()
    {
        ServeManifest("manifest-missing-key.json", """
            { "app": { "version": "9.0.0", "url": "x", "filename": "x" },
              "plugin": { "version": "2.3.0", "filename": "x.jar" } }
            """);
        var main = StartApp().CurrentPage;

        // The page's own check has run once the same fetch, made after it, has failed.
        Assert.Null(await UpdateChecker.FetchAsync());
        await Task.Delay(300);
        Assert.False(Shows(main, "UpdateBanner"));
        Assert.False(Shows(main, "DownloadPluginButton"));
    }
}
