/*
 * Runs the Controller against the MailVetServer process that Env.Server starts on a free port.
 * Each run is given key "k", a set of scopes, how many addresses a request may carry and a daily
 * limit. OnServer saves settings pointing the page at that server and kills the process
 * afterwards, even on failure. The tests cover connecting, single and chunked checks, the server
 * blocklist, the tools, refused scopes and the daily limit. A last test covers ServerClient.Detect
 * on its own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MailVet.Tests;

/// <summary>The server engine and tools, against the stand-in server in stubs/server.</summary>
[Collection("env")]
public class ServerTests
{
    /// <summary>Starts the stand-in server (key "k"), then runs the test on a page saved to use it.</summary>
    private static async Task OnServer(string scopes, int bulkMax, int limit, Func<Page, string, Task> test)
    {
        // The three numbers are passed to the server process as the scopes, the largest request
        // and the daily limit.
        var (url, server) = Env.Server("k", scopes, bulkMax, limit);
        try
        {
            var page = new Page();
            await page.Settings(new { key = "k", serverBase = url, checkWeb = false });
            await test(page, url);
        }
        finally { server.Kill(); }
    }

    /// <summary>
    /// Builds the JsonElement that ServerTool expects as the page's request.
    /// </summary>
    private static JsonElement Req(object o) => JsonSerializer.SerializeToElement(o);

    [Fact]
    public Task ConnectCheckAndRunAListInChunks() => OnServer("verify", 2, 100, async (page, url) =>
        {
            // A wrong key leaves an error in the posted state, and the engine stays local.
            await page.Settings(new { key = "wrong-key", serverBase = url, engine = "local" });
            Assert.StartsWith("The server refused the API key", (string?)page.Last("state")["server"]!["error"]);
            Assert.Equal("local", (string?)page.Last("state")["prefs"]!["engine"]);

            // An upper-case scheme and a trailing slash are accepted. The saved base is normalised
            // with the API path added, and the engine switches to server even though it is not
            // passed.
            await page.Settings(new { key = "k", serverBase = url.Replace("http://", "HTTP://") + "/" });
            JsonNode state = page.Last("state");
            Assert.Equal("server", (string?)state["prefs"]!["engine"]);
            Assert.Equal(url + "/MailVet/api/v1/emailstudio", (string?)state["prefs"]!["serverBase"]);
            Assert.Equal("", (string?)state["server"]!["error"]);

            await page.C.VerifyOne("jo@acme.test");
            JsonNode r = page.Last("result")["data"]!;
            Assert.Equal(("server", "risky"), ((string?)r["source"], (string?)r["status"]));
            // The single check is counted once in today's usage.
            Assert.Equal(1, (int)page.Last("state")["server"]!["info"]!["usage"]!["today"]!);

            // Five addresses, two a request at most.
            page.C.ImportPaste("a@acme.test b@acme.test c@nomail.test d@acme.test e@acme.test");
            string id = (string)page.Last("jobCreated")["data"]!["id"]!;
            // With at most 2 addresses a request, five addresses take three requests.
            page.C.StartJob(id);
            Job job = page.Until(id, "done");
            Assert.Equal("server", job.Engine);
            Assert.All(job.Results, x => Assert.Equal("server", x!.source));
            // The addresses at even positions come back in their own slots across chunks, so
            // results stay in list order.
            Assert.Equal(new[] { "a@acme.test", "c@nomail.test", "e@acme.test" }, job.Results.Where((_, i) => i % 2 == 0).Select(x => x!.email));
            Assert.Equal("no_mx", job.Results[2]!.status);
        });

    [Fact]
    public Task ServerBlocklistAndTools() => OnServer("verify,mailboxes,warmup,reports", 10, 100, async (page, _) =>
        {
            // The server stores the entry lower-cased, and the blocklist message says it lives on
            // the server.
            await page.C.Blocklist("add", "Spam.test");
            Assert.Equal("server", (string?)page.Last("blocklist")["where"]);
            Assert.Equal("spam.test", (string?)page.Last("blocklist")["entries"]!.AsArray().Single());
            await page.C.VerifyOne("x@spam.test");
            Assert.Equal("blocked", (string?)page.Last("result")["data"]!["status"]);
            await page.C.Blocklist("del", "spam.test");
            Assert.Empty(page.Last("blocklist")["entries"]!.AsArray());

            await page.C.ServerTool("mailboxAdd", Req(new { tool = "mailboxAdd", email = "desk@acme.test", password = "long enough" }));
            JsonNode tool = page.Last("tool");
            Assert.Equal("mailboxes", (string?)tool["tool"]);
            // The new mailbox comes back with the server's quota of 2048.
            Assert.Equal(2048, (int)tool["data"]!["mailboxes"]![0]!["quota_mb"]!);

            await page.C.ServerTool("warmup", Req(new { tool = "warmup" }));
            string box = (string)page.Last("tool")["data"]!["warmup"]![0]!["id"]!;
            // Toggling the first warm-up box turns it on.
            await page.C.ServerTool("warmupToggle", Req(new { tool = "warmupToggle", id = box }));
            Assert.True((bool)page.Last("tool")["data"]!["warmup"]![0]!["enabled"]!);

            await page.C.Inspect("acme.test");
            // Inspect also lists this server's mailboxes on the domain.
            Assert.Equal("desk@acme.test", (string?)page.Last("inspected")["server"]![0]);

            // days is sent as the string "3" and three days come back. The last day records one
            // check.
            await page.C.ServerTool("health", Req(new { tool = "health", days = "3" }));
            JsonArray days = page.Last("tool")["data"]!["days"]!.AsArray();
            Assert.Equal(3, days.Count);
            Assert.Equal(1, (int)days[2]!["checks"]!);

            await page.C.ServerTool("mailboxAdd", Req(new { tool = "mailboxAdd", email = "desk@acme.test", password = "long enough" }));
            // Adding the same mailbox again gives a toolError carrying the server's message.
            Assert.Contains("already exists", (string?)page.Last("toolError")["message"]);
        });

    [Fact]
    public Task RefusedScopeAndDailyLimitReachThePage() => OnServer("verify", 2, 3, async (page, _) =>
        {
            await page.C.ServerTool("usage", Req(new { tool = "usage" }));
            // This key has only the verify scope, so the usage tool is refused.
            Assert.StartsWith("Your API key isn't allowed to do this", (string?)page.Last("toolError")["message"]);

            page.C.ImportPaste("a@acme.test b@acme.test c@acme.test d@acme.test e@acme.test");
            string id = (string)page.Last("jobCreated")["data"]!["id"]!;
            page.C.StartJob(id);
            // With a limit of 3, the run pauses after three results instead of finishing, and the
            // note says why.
            Job job = page.Until(id, "paused");
            Assert.StartsWith("Daily limit reached", job.Note);
            Assert.Equal(3, job.Results.Count(r => r is not null));
        });

    [Fact]
    public async Task DetectReadsTheAddressAndReportsAStoppedServer()
    {
        // An address containing a space can't be read, so no URL is returned.
        var unreadable = await ServerClient.Detect("exa mple", "k");
        Assert.Null(unreadable.url);
        Assert.StartsWith("That isn't a server address", unreadable.err);
        var (url, info, err) = await ServerClient.Detect("127.0.0.1:9/base/", "k");
        // https is assumed when no scheme is given, and the trailing slash is removed. Nothing
        // listens on port 9, so info is null and the error names the host.
        Assert.Equal("https://127.0.0.1:9/base", url);
        Assert.Null(info);
        Assert.StartsWith("Couldn't reach the server at 127.0.0.1:9", err);
    }
}
