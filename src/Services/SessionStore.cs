using System.IO;
using System.Text.Json;

namespace SmpEssentials.Services;

/// <summary>
/// Persists the most recent successful login locally (unencrypted, in
/// %LocalAppData%) so it can be restored when the app is reopened.
/// </summary>
public static class SessionStore
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "SMPEssentialsApp", "session.json");

    public sealed class Session
    {
        public string SessionToken { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    public static Session? Load()
    {
        try
        {
            // A missing or corrupt file, or a file holding JSON null, is treated as no saved
            // session.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Session>(File.ReadAllText(FilePath))
                : null;
        }
        catch { return null; }
    }

    public static void Save(Session session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(session));
        }
        catch { } // a failed cache write only means the next launch logs in fresh
    }

    public static void Clear()
    {
        // This does nothing when no file exists. A failed delete is ignored, so a later Load can
        // still return the old session.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}
