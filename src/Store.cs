/*
 * Persists settings under a per-user local application data folder named after Program.Name. Prefs
 * go to prefs.json through WriteJson, the server key goes to secrets.bin encrypted with DPAPI, and
 * LoadJson and WriteJson serve any other file beneath the folder. Every load falls back to a
 * default on any error.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MailVet;

/// <summary>
/// Serialized by System.Text.Json; properties absent from the file keep the initializer values
/// below.
/// </summary>
public sealed class Prefs
{
    public string Engine { get; set; } = "local";       // "local" | "server"
    public string ServerBase { get; set; } = "";
    public LocalOptions Local { get; set; } = new();
    public int Concurrency { get; set; } = 4;
    public bool SkipSmtp { get; set; }
    public bool SmartDedupe { get; set; } = true;
    public string Theme { get; set; } = "auto";
    public int X { get; set; } = -1;
    public int Y { get; set; } = -1;
    public int W { get; set; } = 1180;
    public int H { get; set; } = 760;
    public bool Maximized { get; set; }
    public long ListsUpdated { get; set; }
}

internal sealed class Secrets
{
    public string ServerKey { get; set; } = "";
}

public static class Store
{
    public static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.Name);
    public static string JobsDir => Path.Combine(Dir, "jobs");

    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
    // Fixed entropy isn't a secret - it just keeps us from sharing the DPAPI blob shape with anything else.
    private static readonly byte[] Entropy = "MailVet/secrets/v1"u8.ToArray();

    public static Prefs LoadPrefs()
    {
        // A missing file, bad JSON or a literal null all yield default Prefs.
        try { return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(Path.Combine(Dir, "prefs.json"))) ?? new(); }
        catch { return new(); }
    }
    public static void SavePrefs(Prefs p) => WriteJson("prefs.json", p);

    // DPAPI - CurrentUser scope, so it decrypts only under the same Windows account on this machine.
    public static string LoadKey()
    {
        // A missing file, corrupted bytes or a blob protected under another account all yield "".
        try { return JsonSerializer.Deserialize<Secrets>(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Dir, "secrets.bin")),
                   Entropy, DataProtectionScope.CurrentUser))?.ServerKey ?? ""; }
        catch { return ""; }
    }
    public static void SaveKey(string key)
    {
        // Failures are not caught here, so they reach the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllBytes(Path.Combine(Dir, "secrets.bin"), ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(new Secrets { ServerKey = key ?? "" }), Entropy, DataProtectionScope.CurrentUser));
    }

    // ---- atomic JSON files ----
    public static T LoadJson<T>(string name, T def)
    {
        try
        {
            var p = Path.Combine(Dir, name);
            return File.Exists(p) ? JsonSerializer.Deserialize<T>(File.ReadAllText(p)) ?? def : def;
        }
        catch { return def; }
    }
    public static void WriteJson(string name, object value)
    {
        try
        {
            var p = Path.Combine(Dir, name);
            // The name may contain a subfolder such as jobs, which is created as needed.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // Writing to a temporary file and then moving it over the target means readers see
            // either the old file or the whole new one; errors are swallowed, leaving the previous
            // file in place.
            var t = p + ".tmp"; File.WriteAllText(t, JsonSerializer.Serialize(value, Pretty)); File.Move(t, p, true);
        }
        catch { }
    }
}
