using System.IO;
using System.Text.Json;

namespace SmpEssentials.Services;

/// <summary>
/// Last 6 used server addresses, persisted locally. Addresses are
/// case-insensitive-deduplicated when reordering.
/// </summary>
public static class RecentServersStore
{
    private const int MaxEntries = 6;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "SMPEssentialsApp", "recent-servers.json");

    public static List<string> Load()
    {
        try
        {
            // A missing, unreadable or malformed file all give an empty list.
            if (!File.Exists(FilePath)) return new List<string>();
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new List<string>();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Moves <paramref name="address"/> to the top of the list (adding it if
    /// new), deduplicates case-insensitively, and caps the list at six.
    /// </summary>
    public static void AddOrPromote(string address)
    {
        address = address.Trim();
        if (address.Length == 0) return;

        var current = Load();
        // Removing before inserting keeps one entry per address regardless of case. The casing
        // just passed in replaces the stored one.
        current.RemoveAll(a => string.Equals(a, address, StringComparison.OrdinalIgnoreCase));
        current.Insert(0, address);
        // With 6 as the cap, a seventh address drops the oldest entry.
        if (current.Count > MaxEntries)
            current.RemoveRange(MaxEntries, current.Count - MaxEntries);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(current));
        }
        catch { }
    }
}
