using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailVet.Tests;

/// <summary>
/// What every test runs on: a fresh data folder (XDG_DATA_HOME), MAILVET_DNS=127.0.0.1 and
/// dnsmasq serving stubs/dnsmasq.conf there. Set before anything touches Store.
/// </summary>
public sealed class Env : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private readonly Process? _dns;

    public Env()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Fresh());
        Environment.SetEnvironmentVariable("MAILVET_DNS", "127.0.0.1");
        _dns = Run("dnsmasq", $"--conf-file={Path.Combine(Bin, "dnsmasq.conf")} --keep-in-foreground --pid-file=");
        Thread.Sleep(500);
    }

    public void Dispose() { try { _dns?.Kill(); } catch { } }

    public static string Fresh()
    {
        string dir = Path.Combine(Path.GetTempPath(), "mailvet-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static Process Run(string file, string args, Action<ProcessStartInfo>? setup = null)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        setup?.Invoke(psi);
        return Process.Start(psi)!;
    }

    /// <summary>Starts the stand-in server on a free port; returns its address and the process.</summary>
    public static (string url, Process proc) Server(string key, string scopes, int bulkMax, int limit)
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Process p = Run("mono", $"{Path.Combine(Bin, "MailVetServer.exe")} {port} {key} {scopes} {bulkMax} {limit}");
        p.StandardOutput.ReadLine();   // the line it prints once listening
        return ($"http://127.0.0.1:{port}", p);
    }
}

[CollectionDefinition("env")]
public sealed class EnvCollection : ICollectionFixture<Env> { }

/// <summary>A Controller as MainForm joins it, with everything it posts kept as JSON.</summary>
public sealed class Page
{
    public readonly Controller C = new();
    private readonly List<JsonNode> _seen = new();

    public Page() => C.Post += o => { lock (_seen) _seen.Add(JsonSerializer.SerializeToNode(o)!); };

    public List<JsonNode> All(string t) { lock (_seen) return _seen.Where(n => (string?)n["t"] == t).ToList(); }

    public JsonNode Last(string t) => All(t).Last();

    public Task Settings(object request) => C.SaveSettings(JsonSerializer.SerializeToElement(request));

    /// <summary>Polls until the list with this id reaches the state, then returns it.</summary>
    public Job Until(string id, string state)
    {
        Wait(() => C.GetJob(id)!.State == state, () => $"list {id} stayed {C.GetJob(id)!.State}");
        return C.GetJob(id)!;
    }

    /// <summary>Polls for up to a minute until done() holds; fails with why() otherwise.</summary>
    public static void Wait(Func<bool> done, Func<string> why)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), why());
            Thread.Sleep(50);
        }
    }
}
