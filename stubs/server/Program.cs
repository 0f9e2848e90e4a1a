// Stand-in for the user's own MailVet server, so the server engine and tools can be run and
// tested on this machine. An HttpListener on 127.0.0.1 serving the API that src/ServerClient.cs
// speaks. Checks run through MailVet's own LocalEngine with this server's blocklist; the
// blocklist, mailboxes, warm-up flags, usage and check log are kept in memory. It sends no mail.
// Usage: MailVetServer <port> <api key> <scopes, comma-separated> <bulk_max> <daily limit>
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MailVet;

// Starts Handle for each request without awaiting it, so requests can overlap, and the shared
// lists and counts are read and changed only under gate. Route checks the key and the endpoint's
// scope, parses the body, and answers the bookkeeping endpoints inside one lock. The two verify
// endpoints fall through to Check, which counts the addresses against today's total before any
// check runs, then records each result's status by UTC day for the health report. An HttpError
// becomes its own status code and any other exception becomes 500, each with a JSON error body.
const string ApiPath = "/MailVet/api/v1/emailstudio";
int port = int.Parse(args[0]), bulkMax = int.Parse(args[3]), limit = int.Parse(args[4]);
string key = args[1];
string[] scopes = args[2].Split(',');
var blocklist = new List<string>();
var mailboxes = new List<Mailbox>();
var checks = new List<(DateTime day, string status)>();
var used = new Dictionary<DateTime, int>();   // checks accepted per day, counted when asked for
object gate = new();
int nextId = 1;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}{ApiPath}/");
listener.Start();
Console.WriteLine($"MailVet stand-in server: http://127.0.0.1:{port}{ApiPath}");
while (true) _ = Handle(await listener.GetContextAsync());

async Task Handle(HttpListenerContext ctx)
{
    int code = 200;
    object reply;
    try { reply = await Route(ctx.Request); }
    catch (HttpError e) { code = e.Code; reply = new { error = e.Message }; }
    catch (Exception e) { code = 500; reply = new { error = e.Message }; }
    byte[] body = JsonSerializer.SerializeToUtf8Bytes(reply);
    ctx.Response.StatusCode = code;
    ctx.Response.ContentType = "application/json";
    await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
    ctx.Response.Close();
}

async Task<object> Route(HttpListenerRequest req)
{
    if (req.Headers["X-Api-Key"] != key) throw new HttpError(401, "invalid API key");
    string path = req.Url!.AbsolutePath[ApiPath.Length..].TrimEnd('/');
    string? scope = path switch
    {
        "/verify" or "/verify/bulk" or "/dns" or "/blocklist" => "verify",
        "/mailboxes" => "mailboxes",
        "/warmup" or "/warmup/toggle" => "warmup",
        "/health" or "/usage" => "reports",
        _ => null,
    };
    if (scope is not null && !scopes.Contains(scope)) throw new HttpError(403, $"this key lacks the \"{scope}\" scope");
    JsonObject body;
    try { body = req.HasEntityBody ? JsonNode.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd()) as JsonObject ?? new() : new(); }
    catch (JsonException) { throw new HttpError(400, "the request body is not JSON"); }
    string B(string k) => body[k] is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : "";
    bool skip = body["skip_smtp"] is JsonValue sv && sv.TryGetValue(out bool b) && b;
    string Q(string k) => (req.QueryString[k] ?? "").Trim();

    lock (gate)
        switch (req.HttpMethod + " " + path)
        {
            case "GET /info":
                return new { name = "MailVet server (stand-in)", version = "1.0.0", scopes, verify = new { bulk_max = bulkMax }, usage = Usage() };
            case "GET /usage": return Usage();
            case "GET /dns":
                var owned = mailboxes.Where(m => m.Email.EndsWith("@" + Q("domain").ToLowerInvariant())).Select(m => m.Email).ToList();
                return new { domain = Q("domain"), owner = owned.Count > 0 ? owned : null };
            case "GET /blocklist": return new { entries = blocklist };
            case "POST /blocklist":
                string entry = B("entry").ToLowerInvariant();
                if (!Rules.Syntax(entry) && !Rules.Syntax("x@" + entry)) throw new HttpError(400, "enter an email address or a domain");
                if (!blocklist.Contains(entry)) blocklist.Add(entry);
                return new { msg = $"{entry} is on the server blocklist." };
            case "DELETE /blocklist":
                if (!blocklist.Remove(Q("entry").ToLowerInvariant())) throw new HttpError(404, $"{Q("entry")} is not on the blocklist");
                return new { msg = $"{Q("entry")} was removed from the server blocklist." };
            case "GET /mailboxes": return new { mailboxes = mailboxes.Select(m => new { email = m.Email, quota_mb = m.QuotaMb }) };
            case "POST /mailboxes":
                string email = B("email").ToLowerInvariant();
                if (!Rules.Syntax(email)) throw new HttpError(400, "that is not a valid email address");
                if (B("password").Length < 8) throw new HttpError(400, "the password needs at least 8 characters");
                if (mailboxes.Any(m => m.Email == email)) throw new HttpError(409, $"{email} already exists");
                mailboxes.Add(new Mailbox((nextId++).ToString(), email, body["quota_mb"] is JsonValue q && q.TryGetValue(out int mb) ? mb : 1024));
                return new { msg = $"Mailbox {email} created." };
            case "DELETE /mailboxes":
                if (mailboxes.RemoveAll(m => m.Email == Q("email").ToLowerInvariant()) == 0) throw new HttpError(404, $"no mailbox {Q("email")}");
                return new { msg = $"Mailbox {Q("email")} deleted." };
            case "GET /warmup": return new { warmup = mailboxes.Select(m => new { id = m.Id, email = m.Email, enabled = m.Warmup }) };
            case "POST /warmup/toggle":
                Mailbox box = mailboxes.FirstOrDefault(m => m.Id == B("id")) ?? throw new HttpError(404, "no such mailbox");
                box.Warmup = !box.Warmup;
                return new { msg = $"Warm-up {(box.Warmup ? "started" : "stopped")} for {box.Email}." };
            case "GET /health":
                int days = Math.Clamp(int.TryParse(Q("days"), out int d) ? d : 7, 1, 90);
                return new
                {
                    days = Enumerable.Range(0, days).Select(i => DateTime.UtcNow.Date.AddDays(i - days + 1)).Select(day => new
                    {
                        date = day.ToString("yyyy-MM-dd"),
                        checks = checks.Count(c => c.day == day),
                        valid = checks.Count(c => c.day == day && c.status == "valid"),
                        invalid = checks.Count(c => c.day == day && c.status is "invalid" or "invalid_format" or "no_mx"),
                    }),
                };
        }

    switch (req.HttpMethod + " " + path)
    {
        case "POST /verify":
            return (await Check(new List<string> { B("email") }, skip))[0];
        case "POST /verify/bulk":
            var emails = (body["emails"] as JsonArray)?.Select(n => n?.ToString() ?? "").ToList() ?? new();
            if (emails.Count > bulkMax) throw new HttpError(400, $"at most {bulkMax} addresses a request");
            return new { results = await Check(emails, skip) };
        default:
            throw new HttpError(404, $"no endpoint {req.HttpMethod} {path}");
    }
}

int Today() => used.TryGetValue(DateTime.UtcNow.Date, out int n) ? n : 0;

object Usage() => new { today = Today(), limit };

async Task<VerifyResult[]> Check(List<string> emails, bool skipSmtp)
{
    lock (gate)
    {
        if (Today() + emails.Count > limit) throw new HttpError(429, $"this key's daily limit of {limit} checks is used up");
        used[DateTime.UtcNow.Date] = Today() + emails.Count;
    }
    bool Blocked(string e)
    {
        e = e.ToLowerInvariant();
        lock (gate) return blocklist.Contains(e) || blocklist.Contains(e[(e.LastIndexOf('@') + 1)..]);
    }
    VerifyResult[] results = await Task.WhenAll(emails.Select(e => LocalEngine.Verify(e, new LocalOptions { Smtp = !skipSmtp }, Blocked)));
    lock (gate)
        foreach (VerifyResult r in results) { r.source = "server"; checks.Add((DateTime.UtcNow.Date, r.status)); }
    return results;
}

sealed class Mailbox(string id, string email, int quotaMb)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public int QuotaMb { get; } = quotaMb;
    public bool Warmup { get; set; }
}

sealed class HttpError(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
