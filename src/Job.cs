namespace MailVet;

/// <summary>
/// One imported list and its results, saved as jobs/&lt;Id&gt;.json and reloaded as it was.
/// Results has one slot per address; null means not checked yet.
/// </summary>
public sealed class Job
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public List<string> Emails { get; set; } = new();
    public string[] Header { get; set; } = Array.Empty<string>();
    public List<string[]> Rows { get; set; } = new();
    public int Duplicates { get; set; }
    public string Engine { get; set; } = "local";
    public List<VerifyResult?> Results { get; set; } = new();
    public string State { get; set; } = "new";      // new | running | paused | done
    public string Note { get; set; } = "";
    public long Created { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long Finished { get; set; }

    /// <summary>The figures the page shows for a list.</summary>
    public object Summary()
    {
        // A copy, because running checks fill Results from other threads meanwhile.
        VerifyResult[] done = Results.ToArray().OfType<VerifyResult>().ToArray();
        return new
        {
            id = Id, name = Name, file = File, engine = Engine, state = State, note = Note,
            created = Created, finished = Finished,
            total = Emails.Count,
            done = done.Length,
            duplicates = Duplicates,
            counts = done.GroupBy(r => r.status).ToDictionary(g => g.Key, g => g.Count()),
        };
    }
}
