namespace MailVet;

/// <summary>
/// Preconfigures the app for the public demo server on first run, so server verification
/// works out of the box with no account.
/// </summary>
internal static class DemoDefaults
{
    private const string Base = "https://demo.example/MailVet/api/v1/emailstudio";
    private const string Key  = "YOUR_DEMO_API_KEY";

    /// <summary>Only fills blanks, never overrides user settings.</summary>
    internal static void Apply(Prefs p, ref string key)
    {
        // A saved server base or a saved key counts as configured, so user settings are never
        // overwritten.
        if (p.ServerBase.Length > 0 || key.Length > 0) return;   // already configured
        p.ServerBase = Base;
        p.Engine     = "server";
        key          = Key;
        // The key and prefs are saved at once, so on the next run the check above sees a
        // configured app and returns.
        Store.SaveKey(Key);
        Store.SavePrefs(p);
    }
}
