/*
 * Launches MailVet.exe under mono inside xvfb-run on a 1600x1200 screen, with its own
 * XDG_DATA_HOME. Page requests are written to its standard input as JSON lines, and posted
 * messages are read as JSON lines from its standard output. Closing standard input ends the page
 * and closes the window.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace MailVet.Tests;

/// <summary>The real program under Xvfb, its page played over the WebView2 stand-in's standard streams.</summary>
[Collection("env")]
public class WindowTests
{
    private static Process Start(string data) =>
        Env.Run("xvfb-run", $"-a -s \"-screen 0 1600x1200x24\" mono \"{Path.Combine(Env.Bin, "MailVet.exe")}\"",
            p => p.EnvironmentVariables["XDG_DATA_HOME"] = data);

    /// <summary>Reads posted messages until one of type t arrives.</summary>
    private static JsonNode Await(Process p, string t)
    {
        // Skips non-JSON output and messages of other types. Each read waits up to 60 seconds, and
        // a null line means the program's output ended.
        while (true)
        {
            Task<string?> line = p.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(60)), "no " + t + " posted");
            Assert.NotNull(line.Result);
            if (line.Result!.StartsWith("{") && JsonNode.Parse(line.Result) is { } m && (string?)m["t"] == t) return m;
        }
    }

    [Fact]
    public void PageRequestsReachTheControllerAndItsEventsComeBack()
    {
        Process p = Start(Env.Fresh());
        p.StandardInput.WriteLine("{\"t\":\"ready\"}");
        Assert.Equal("1.0.0", (string?)Await(p, "state")["version"]);
        // A line that isn't JSON must not stop the loop: the verify after it still gets its
        // answer.
        p.StandardInput.WriteLine("not json");
        p.StandardInput.WriteLine("{\"t\":\"saveSettings\",\"engine\":\"local\",\"checkWeb\":false}");
        p.StandardInput.WriteLine("{\"t\":\"verify\",\"email\":\"x@nomail.test\"}");
        Assert.Equal("no_mx", (string?)Await(p, "result")["data"]!["status"]);
        // Closing input must make the program exit by itself within 30 seconds.
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(30000));
    }

    [Fact]
    public void WindowBoundsAreSavedOnCloseAndRestored()
    {
        string data = Env.Fresh(), file = Path.Combine(data, "MailVet", "prefs.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // With W 900 and H 640 on a 1600x1200 screen, the centred position is (1600−900)/2 = 350
        // and (1200−640)/2 = 280.
        JsonNode Run(string prefs)
        {
            File.WriteAllText(file, prefs);
            Process p = Start(data);
            p.StandardInput.Close();   // the page goes away: the window closes
            Assert.True(p.WaitForExit(30000));
            JsonNode saved = JsonNode.Parse(File.ReadAllText(file))!;
            return new JsonArray((int)saved["X"]!, (int)saved["Y"]!, (int)saved["W"]!, (int)saved["H"]!);
        }
        // No position yet: centred on the 1600x1200 screen, and that is saved.
        Assert.Equal("[350,280,900,640]", Run("{\"Engine\":\"local\",\"W\":900,\"H\":640}").ToJsonString());
        // A saved position is kept as given rather than recentred.
        Assert.Equal("[100,120,800,600]", Run("{\"Engine\":\"local\",\"X\":100,\"Y\":120,\"W\":800,\"H\":600}").ToJsonString());
    }
}
