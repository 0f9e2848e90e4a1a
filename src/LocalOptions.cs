namespace MailVet;

/// <summary>The user's knobs for the Local engine. Persisted as part of Prefs (no secrets in it).</summary>
public sealed class LocalOptions
{
    public bool Smtp { get; set; } = true;
    public string Helo { get; set; } = "";
    public string MailFrom { get; set; } = "";
    /// <summary>
    /// Timeout is in seconds.
    /// </summary>
    public int TimeoutSec { get; set; } = 8;
    public int Retries { get; set; } = 1;
    public bool CheckWeb { get; set; } = true;
}
