using SmpEssentials.Services;

namespace SmpEssentials.Tests;

public class RuleTests : AppTest
{
    [Fact]
    public void Recent_servers_dedup_without_case_and_keep_the_newest_six()
    {
        for (var i = 1; i <= 7; i++)
            RecentServersStore.AddOrPromote($"s{i}.example.net");
        RecentServersStore.AddOrPromote("S5.Example.NET");

        Assert.Equal(new[] { "S5.Example.NET", "s7.example.net", "s6.example.net", "s4.example.net",
                             "s3.example.net", "s2.example.net" }, RecentServersStore.Load());
    }

    [Fact]
    public void IsNewer_compares_numeric_segments()
    {
        Assert.True(UpdateChecker.IsNewer("1.10.0", "1.9.9"));
        Assert.False(UpdateChecker.IsNewer("1.2", "1.2.0"));
        Assert.False(UpdateChecker.IsNewer("1.2.beta", "1.2.0"));
        Assert.False(UpdateChecker.IsNewer("0.9", "1.0.0"));
    }

    [Fact]
    public void A_corrupt_session_file_counts_as_no_session()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "SMPEssentialsApp");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "session.json"), "{ not json");

        Assert.Null(SessionStore.Load());
    }
}
