/*
 * Drives a Controller through Page, which keeps every message the Controller posts as JSON, with
 * the local engine chosen and web checks off. Each test calls a Controller method and then either
 * reads the last posted message of a given type or polls the Job through GetJob until it reaches a
 * state. DNS answers come from the dnsmasq zone that the "env" collection starts, so acme.test,
 * nomail.test, workspace.test and family.test resolve to fixed records. Tests never run in
 * parallel. This matters because the data folder and the Rules lists are shared by the whole
 * process.
 */
using System.Text.Json.Nodes;

namespace MailVet.Tests;

/// <summary>The jobs a user runs on the local engine, through the Controller as the window joins it.</summary>
[Collection("env")]
public class LocalJobsTests
{
    /// <summary>
    /// Awaits SaveSettings before returning the page, so every later check already runs on the
    /// local engine without the web check.
    /// </summary>
    private static async Task<Page> Local()
    {
        var page = new Page();
        await page.Settings(new { engine = "local", checkWeb = false });
        return page;
    }

    /// <summary>
    /// VerifyOne is awaited first, so the last "result" message is this address's answer. Only its
    /// data object is returned.
    /// </summary>
    private static async Task<JsonNode> Check(Page page, string email)
    {
        await page.C.VerifyOne(email);
        return page.Last("result")["data"]!;
    }

    /// <summary>
    /// Turns what JobRows or Snapshot return into a JsonNode, so a test can index it by property
    /// name as the page would.
    /// </summary>
    private static JsonNode Json(object o) => System.Text.Json.JsonSerializer.SerializeToNode(o)!;

    [Fact]
    public void ImportedListIsSavedAndComesBackPausedIfItWasRunning()
    {
        var page = new Page();
        page.C.ImportText("leads.csv", "name,email\r\nAnn,ann@acme.test\r\nBob,BOB@acme.test\r\nNo one,\r\nBob again,bob@acme.test\r\n");
        JsonNode created = page.Last("jobCreated");
        Assert.Equal("email", (string?)created["mappedColumn"]);
        Assert.Equal(1, (int)created["blankRows"]!);
        Assert.Equal(1, (int)created["data"]!["duplicates"]!);
        string id = (string)created["data"]!["id"]!;

        // As if the program stopped while the list ran.
        string file = Path.Combine(Store.JobsDir, id + ".json");
        // This match only works if the saved file is indented with exactly `"State": "new"`. It
        // marks the list as running on disk.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"State\": \"new\"", "\"State\": \"running\""));
        // A new Controller has nothing in memory, so this job is read back from the saved file. A
        // list saved as running comes back paused, with one result slot per kept address.
        Job back = new Controller().GetJob(id)!;
        Assert.Equal(new[] { "ann@acme.test", "BOB@acme.test" }, back.Emails);
        Assert.Equal(new[] { "Bob", "BOB@acme.test" }, back.Rows[1]);
        Assert.Equal(2, back.Results.Count);
        Assert.Equal("paused", back.State);
    }

    [Fact]
    public async Task SingleChecks()
    {
        Page page = await Local();
        // The domain part is missing, so the syntax rule decides and no DNS is needed.
        Assert.Equal("invalid_format", (string?)(await Check(page, "jane.doe@"))["status"]);

        await page.C.Blocklist("add", "blocked.test");
        // The entry was added in lower case and the address uses Blocked.test, so the blocklist
        // match ignores case. The result also reports mx as false.
        JsonNode blocked = await Check(page, "x@Blocked.test");
        Assert.Equal("blocked", (string?)blocked["status"]);
        Assert.False((bool)blocked["mx"]!);

        // nomail.test publishes a null MX in the zone, which gives no_mx.
        Assert.Equal("no_mx", (string?)(await Check(page, "x@nomail.test"))["status"]);

        // The MX of workspace.test identifies Google Workspace. The status is only risky, because
        // the reason says the mailbox itself was not checked.
        JsonNode hosted = await Check(page, "jo@workspace.test");
        Assert.Equal("risky", (string?)hosted["status"]);
        Assert.Equal("Google Workspace", (string?)hosted["provider"]);
        Assert.StartsWith("Google Workspace accepts mail; mailbox not checked", (string?)hosted["reason"]);

        // family.test is served as iCloud, and "2cool" breaks its username rules, so the address
        // is invalid.
        JsonNode icloud = await Check(page, "2cool@family.test");
        Assert.Equal("invalid", (string?)icloud["status"]);
        Assert.Contains("iCloud username rules", (string?)icloud["reason"]);
    }

    [Fact]
    public async Task ListRunsFiltersRetestsAndExports()
    {
        Page page = await Local();
        // Semicolons, newlines and commas all separate addresses. The four results keep paste
        // order: ann, a..b, cy, dee.
        page.C.ImportPaste("ann@acme.test; a..b@acme.test\ncy@nomail.test, dee@acme.test");
        string id = (string)page.Last("jobCreated")["data"]!["id"]!;
        page.C.StartJob(id);
        Job job = page.Until(id, "done");
        Assert.Equal(new[] { "risky", "invalid_format", "no_mx", "risky" }, job.Results.Select(r => r!.status));
        // The last jobProgress carries the final counts: ann and dee are both risky.
        Assert.Equal(2, (int)page.Last("jobProgress")["data"]!["counts"]!["risky"]!);

        // Filtering on "risky" gives a total of 2.
        Assert.Equal(2, (int)Json(page.C.JobRows(id, 0, 50, "risky", ""))["total"]!);
        Assert.Equal(2, (int)Json(page.C.JobRows(id, 0, 50, "all", "CY@"))["rows"]!.AsArray().Single()!["i"]!);

        // References are kept so the rerun can be checked object by object.
        VerifyResult noMx = job.Results[2]!, first = job.Results[0]!;
        // Passing statuses reruns only the results with those statuses. Index 2 gets a new result
        // object and index 0 keeps the same instance.
        page.C.StartJob(id, new[] { "no_mx" });
        page.Until(id, "done");
        Assert.NotSame(noMx, job.Results[2]);
        Assert.Same(first, job.Results[0]);

        // Export writes a header and only the rows whose status is in the set, and returns how
        // many it wrote. lines[1] is ann and lines[2] is dee, whose risky score is 45.
        string csv = Path.Combine(Env.Fresh(), "out.csv");
        Assert.Equal(2, ListTools.Export(csv, job, new HashSet<string> { "risky" }));
        string[] lines = File.ReadAllLines(csv);
        Assert.StartsWith("email,status,score", lines[0]);
        Assert.StartsWith("dee@acme.test,risky,45,", lines[2]);

        // Many domains, so many checks finish at once while progress is counted.
        page.C.ImportPaste(string.Join("\n", Enumerable.Range(0, 2000).Select(i => $"p{i}@d{i % 200}.test")));
        // The 2000 addresses spread over 200 domains (i % 200).
        string many = (string)page.Last("jobCreated")["data"]!["id"]!;
        page.C.StartJob(many);
        // Waits for any state other than running, so a run that ends paused or with a note fails
        // on the next assert, which shows both state and note.
        Page.Wait(() => page.C.GetJob(many)!.State != "running", () => "the run never ended");
        Assert.Equal(("done", ""), (page.C.GetJob(many)!.State, page.C.GetJob(many)!.Note));
    }

    [Fact]
    public async Task ListDeletedWhileRunningStaysDeleted()
    {
        Page page = await Local();
        page.C.ImportPaste(string.Join("\n", Enumerable.Range(0, 40).Select(i => $"p{i}@acme.test")));
        string id = (string)page.Last("jobCreated")["data"]!["id"]!;
        page.C.StartJob(id);
        // Deleted straight after starting, while the run is still going.
        page.C.DeleteJob(id);
        // Run's last word: the jobProgress its finally block posts after its last save.
        Page.Wait(() => page.All("jobProgress").Any(p => (string?)p["data"]!["id"] == id && (int)p["eta"]! == -1),
            () => "the run never ended");
        // A fresh Controller sees only saved files. Null here means the run's later saves did not
        // bring the deleted list back.
        Assert.Null(new Controller().GetJob(id));
    }

    [Fact]
    public async Task FinderMovesOnOnlyPastAClearInvalid()
    {
        Page page = await Local();
        await page.C.Find("Alexandria", "Montgomery", "family.test");
        // The first two guesses are first.last@ and then first@.
        var guesses = page.Last("finderStart")["guesses"]!.AsArray().Select(g => (string?)g).ToList();
        Assert.Equal(new[] { "alexandria.montgomery@family.test", "alexandria@family.test" }, guesses.Take(2));
        // The first guess breaks iCloud's 20-character rule; the second can't be judged, so the search stops.
        Assert.Equal(new[] { "invalid", "risky" }, page.All("finderStep").Select(s => (string?)s["data"]!["status"]));
        // The search stopped on a risky guess, so nothing is reported as found.
        JsonNode done = page.Last("finderDone");
        Assert.Null(done["found"]);
        Assert.Equal("risky", (string?)done["lastStatus"]);

        // The last name is empty and the domain has no dot, so the search never starts and an
        // error is posted instead.
        await page.C.Find("Jane", "", "nodot");
        Assert.Equal("Enter a first name, a last name and a company domain.", (string?)page.Last("finderError")["message"]);
    }

    [Fact]
    public async Task InspectorReadsTheDomainsMailRecords()
    {
        Page page = await Local();
        // A full URL is accepted. The scheme, the www label and the path are dropped, leaving
        // acme.test.
        await page.C.Inspect("https://www.acme.test/about");
        JsonNode got = page.Last("inspected");
        Assert.Equal("acme.test", (string?)got["domain"]);
        Assert.Equal("mx1.acme.test", (string?)got["mx"]![0]!["host"]);
        Assert.Equal("v=spf1 mx include:_spf.acme.test -all", (string?)got["spf"]);
        Assert.Equal("reject (strongest)", (string?)got["checks"]![3]!["detail"]);
        // Every check passes for acme.test, which gives the top score of 100.
        Assert.Equal(100, (int)got["score"]!);

        await page.C.Inspect("workspace.test");
        got = page.Last("inspected");
        Assert.False((bool)got["checks"]![1]!["ok"]!);   // +all lets anyone send
        // One failed check (+all) drops workspace.test to 50.
        Assert.Equal(50, (int)got["score"]!);

        await page.C.Inspect("not a domain");
        Assert.Equal("That isn't a domain name.", (string?)page.Last("inspectError")["message"]);
    }

    [Fact]
    public async Task LocalBlocklistAddsRefusesAndDeletes()
    {
        Page page = await Local();
        // The added entry is trimmed and lower-cased before it is stored.
        await page.C.Blocklist("add", " Spam.test ");
        Assert.Contains("spam.test", page.Last("blocklist")["entries"]!.AsArray().Select(e => (string?)e));
        // Something that is neither a domain nor an address is refused with an error toast, not
        // added.
        await page.C.Blocklist("add", "not an address!");
        Assert.Equal("err", (string?)page.Last("toast")["kind"]);
        await page.C.Blocklist("del", "spam.test");
        Assert.DoesNotContain("spam.test", page.Last("blocklist")["entries"]!.AsArray().Select(e => (string?)e));
        // A new Controller's Snapshot also lacks the entry, so the delete was saved and not only
        // held in memory.
        Assert.DoesNotContain("spam.test", Json(new Controller().Snapshot())["env"]!["localBlock"]!.AsArray().Select(e => (string?)e));
    }

    [Fact]
    public async Task DownloadedListsReplaceTheBuiltInOnes()
    {
        Page page = await Local();
        Directory.CreateDirectory(Rules.ListsDir);
        // The text list holds a comment line, a blank line and a mixed-case name, so only 2
        // entries count.
        File.WriteAllText(Path.Combine(Rules.ListsDir, "disposable-domains.txt"), "# list\nburner.test\n\nBurner2.test\n");
        File.WriteAllText(Path.Combine(Rules.ListsDir, "free-domains.json"), "[\"acme.test\"]");
        try
        {
            Rules.ReloadLists();
            Assert.Equal((2, 1), (Rules.DisposableCount, Rules.FreeCount));
            Assert.Equal("disposable", (string?)(await Check(page, "x@burner.test"))["status"]);
            Assert.True((bool)(await Check(page, "x@acme.test"))["free"]!);
            // gmail.com is no longer free, so the downloaded lists replace the built-in ones
            // rather than add to them.
            Assert.False(Rules.IsFree("gmail.com"));
        }
        finally
        {
            // Deleting the folder and reloading restores the built-in lists, which other tests
            // share through the static Rules.
            Directory.Delete(Rules.ListsDir, true);
            Rules.ReloadLists();
        }
    }
}
