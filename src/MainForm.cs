/*
 * Hosts the page in a WebView2 and relays between it and the Controller. Each web message is
 * parsed as a JSON object and dispatched by its "t" string to a Controller call, and every object
 * the Controller raises on Post is serialized and posted back to the page. Window size and
 * position come from Prefs in the constructor and are written back on closing, before the
 * Controller is shut down. A file path given at launch waits until the page sends "ready"; one
 * passed by a second instance is imported at once.
 */
using System.Drawing;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace MailVet;

/// <summary>
/// The window: one WebView2 showing wwwroot/index.html. Page requests go to the one Controller;
/// every object the Controller posts goes back to the page.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// One Controller for the window's lifetime; the constructor subscribes Send to its Post event.
    /// </summary>
    private readonly Controller _c = new();
    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(Store.Dir, "WebView2") },
    };
    /// <summary>
    /// The launch path is kept until the page sends "ready", then cleared so a repeated "ready"
    /// does not import it again.
    /// </summary>
    private string? _open;

    public MainForm(string? open)
    {
        _open = open;
        Text = Program.Name;
        Prefs p = _c.Prefs;
        Size = new Size(p.W, p.H);
        // Only when both X and Y are -1 is there no saved position; if either one is set, the
        // saved point is used as it is.
        if (p.X != -1 || p.Y != -1) { StartPosition = FormStartPosition.Manual; Location = new Point(p.X, p.Y); }
        else StartPosition = FormStartPosition.CenterScreen;
        if (p.Maximized) WindowState = FormWindowState.Maximized;
        Controls.Add(_web);
        _c.Post += Send;
        // CoreWebView2 is null until EnsureCoreWebView2Async completes, so the message handler is
        // attached after it, and navigation comes last so no message from the page can arrive
        // before the handler exists.
        Load += async (_, _) =>
        {
            await _web.EnsureCoreWebView2Async();
            _web.CoreWebView2.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
            _web.CoreWebView2.Navigate(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot", "index.html")).AbsoluteUri);
        };
    }

    /// <summary>Serialized at once on the raising thread (list runs raise from workers), posted on the UI thread.</summary>
    private void Send(object o)
    {
        string json = JsonSerializer.Serialize(o);
        // Nothing is posted before the window handle exists or after disposal. BeginInvoke returns
        // without waiting, and the ?. skips the post while CoreWebView2 is not initialized yet.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(() => _web.CoreWebView2?.PostWebMessageAsJson(json));
    }

    /// <summary>A second launch: "show" brings this window to the front, "open &lt;path&gt;" also imports the file.</summary>
    public void FromOtherInstance(string msg)
    {
        // Any other message is ignored without bringing the window forward.
        if (msg != "show" && !msg.StartsWith("open ")) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        // The path is everything after the five-character prefix, so "open C:\a.csv" gives
        // "C:\a.csv".
        if (msg.StartsWith("open ")) _c.ImportFile(msg[5..]);
    }

    private async void OnMessage(string json)
    {
        JsonElement m;
        try { m = JsonSerializer.Deserialize<JsonElement>(json); } catch (JsonException) { return; }
        if (m.ValueKind != JsonValueKind.Object) return;
        // The three readers never throw. S gives "" for a missing or non-string value, N gives 0
        // for a missing value, a non-number or one outside int range, and A gives null when the
        // value is not an array, turning each element into its text.
        string S(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int N(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;
        string[]? A(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ToString()).ToArray() : null;
        switch (S("t"))
        {
            case "ready":
                // Start is begun first, the launch file is imported while it runs, and only then
                // is it awaited.
                Task start = _c.Start();
                if (_open is not null) { _c.ImportFile(_open); _open = null; }
                await start;
                break;
            case "verify": await _c.VerifyOne(S("email")); break;
            case "clearHistory": _c.ClearHistory(); break;
            case "importPaste": _c.ImportPaste(S("text")); break;
            case "importText": _c.ImportText(S("name"), S("text")); break;
            case "importFile":
                using (var d = new OpenFileDialog { Filter = "Lists (*.csv;*.tsv;*.txt)|*.csv;*.tsv;*.txt|All files (*.*)|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK) _c.ImportFile(d.FileName);
                break;
            case "startJob": _c.StartJob(S("id"), A("redo")); break;
            case "pauseJob": _c.PauseJob(S("id")); break;
            case "deleteJob": _c.DeleteJob(S("id")); break;
            // This reply goes straight back to the page rather than through the Controller's Post
            // event.
            case "jobRows": Send(_c.JobRows(S("id"), N("offset"), N("limit"), S("filter"), S("q"))); break;
            case "export": Export(S("id"), A("statuses")); break;
            case "find": await _c.Find(S("first"), S("last"), S("domain")); break;
            case "inspect": await _c.Inspect(S("domain")); break;
            case "saveSettings": await _c.SaveSettings(m); break;
            case "testServer": await _c.TestServer(); break;
            case "retestPort25": await _c.RetestPort25(); break;
            case "updateLists": await _c.UpdateLists(); break;
            case "blocklist": await _c.Blocklist(S("op"), S("entry")); break;
            case "tool": await _c.ServerTool(S("tool"), m); break;
        }
    }

    private void Export(string id, string[]? statuses)
    {
        // An unknown id does nothing, not even a toast.
        if (_c.GetJob(id) is not { } job) return;
        using var d = new SaveFileDialog { FileName = job.Name + ".csv", Filter = "CSV files (*.csv)|*.csv" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // A missing statuses array is passed on as a null set, not as an empty one; N0 adds
            // group separators, so 12345 is shown as "12,345" in an English culture.
            int n = ListTools.Export(d.FileName, job, statuses is null ? null : new HashSet<string>(statuses));
            Send(new { t = "toast", msg = $"Exported {n:N0} rows to {Path.GetFileName(d.FileName)}.", kind = "ok" });
        }
        catch (Exception e) { Send(new { t = "toast", msg = "Couldn't write the file: " + e.Message, kind = "err" }); }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The normal bounds are kept even when maximized or minimized, so a restore lands where it was.
        Prefs p = _c.Prefs;
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        (p.X, p.Y, p.W, p.H) = (b.X, b.Y, b.Width, b.Height);
        // The maximized flag is saved separately so that the next start first sizes the window to
        // its normal bounds and then maximizes it.
        p.Maximized = WindowState == FormWindowState.Maximized;
        Store.SavePrefs(p);
        // Prefs are written before the Controller is shut down.
        _c.Shutdown();
        base.OnFormClosing(e);
    }
}
