/*
 * Talks to the user's MailVet server. Every call goes through Send, which requires both a base URL
 * and a key, adds the X-Api-Key header, sends any body as JSON, and returns a successful reply as
 * a JsonObject. Timeouts, unreachable hosts, unreadable replies and error statuses all become
 * ApiError with a message for the user. Verify and VerifyBulk map the reply with case-insensitive
 * names and set each result's source to "server". Detect turns a typed address into a base URL and
 * tests it by calling Info with the key.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MailVet;

/// <summary>
/// Client for the user's own MailVet server: JSON over HTTP(S), the key in X-Api-Key. Every
/// failure surfaces as ApiError with a message a user can act on.
/// </summary>
public sealed class ServerClient
{
    /// <summary>
    /// Detect appends this when the typed address has no path of its own.
    /// </summary>
    public const string ApiPath = "/MailVet/api/v1/emailstudio";

    public sealed class ApiError(int code, string message) : Exception(message)
    {
        /// <summary>The HTTP status, or 0 when the server was not reached.</summary>
        public int Code { get; } = code;
    }

    public sealed class BulkReply
    {
        public List<VerifyResult> Results { get; set; } = new();
    }

    /// <summary>
    /// One HttpClient is shared by every instance, so the three-minute timeout applies to each
    /// call, bulk checks included; when it runs out, the cancellation is not the caller's and Send
    /// reports it as a timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };
    private static readonly JsonSerializerOptions Web = new() { PropertyNameCaseInsensitive = true };
    private readonly string _base, _key;

    public ServerClient(string baseUrl, string key) { _base = (baseUrl ?? "").TrimEnd('/'); _key = key ?? ""; }

    public bool Configured => _base.Length > 0 && _key.Length > 0;

    public Task<JsonObject> Info(CancellationToken ct = default) => Send(HttpMethod.Get, "/info", null, ct);

    public async Task<VerifyResult> Verify(string email, bool skipSmtp, CancellationToken ct = default)
        => Mark(Read<VerifyResult>(await Send(HttpMethod.Post, "/verify", new { email, skip_smtp = skipSmtp }, ct)));

    public async Task<BulkReply> VerifyBulk(List<string> emails, bool skipSmtp, CancellationToken ct = default)
    {
        BulkReply reply = Read<BulkReply>(await Send(HttpMethod.Post, "/verify/bulk", new { emails, skip_smtp = skipSmtp }, ct));
        foreach (VerifyResult r in reply.Results) Mark(r);
        return reply;
    }

    /// <summary>
    /// Query values are escaped, so a space in the domain is sent as "%20".
    /// </summary>
    public Task<JsonObject> DnsInfo(string domain) => Send(HttpMethod.Get, "/dns?domain=" + Uri.EscapeDataString(domain));
    public Task<JsonObject> Blocklist() => Send(HttpMethod.Get, "/blocklist");
    public Task<JsonObject> BlockAdd(string entry) => Send(HttpMethod.Post, "/blocklist", new { entry });
    public Task<JsonObject> BlockDel(string entry) => Send(HttpMethod.Delete, "/blocklist?entry=" + Uri.EscapeDataString(entry));
    public Task<JsonObject> Mailboxes() => Send(HttpMethod.Get, "/mailboxes");
    public Task<JsonObject> MailboxAdd(string email, string password, int quotaMb)
        => Send(HttpMethod.Post, "/mailboxes", new { email, password, quota_mb = quotaMb });
    public Task<JsonObject> MailboxDelete(string email) => Send(HttpMethod.Delete, "/mailboxes?email=" + Uri.EscapeDataString(email));
    public Task<JsonObject> Warmup() => Send(HttpMethod.Get, "/warmup");
    public Task<JsonObject> WarmupToggle(string id) => Send(HttpMethod.Post, "/warmup/toggle", new { id });
    public Task<JsonObject> Health(int days) => Send(HttpMethod.Get, "/health?days=" + days);
    public Task<JsonObject> Usage() => Send(HttpMethod.Get, "/usage");

    /// <summary>
    /// Reads what the user typed as a server address: https:// when no scheme is given, the API
    /// path when none is, no trailing slash. Then asks the server for its info with the key.
    /// </summary>
    public static async Task<(string? url, JsonObject? info, string? err)> Detect(string address, string key)
    {
        string a = (address ?? "").Trim();
        if (!a.Contains("://")) a = "https://" + a;
        // Other schemes such as ftp, and URIs without a host, are refused before any request is
        // made.
        if (!Uri.TryCreate(a, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            return (null, null, "That isn't a server address. Enter it like example.com or https://example.com.");
        string url = uri.GetLeftPart(UriPartial.Authority) + (uri.AbsolutePath.Trim('/').Length == 0 ? ApiPath : uri.AbsolutePath.TrimEnd('/'));
        // The normalized URL is returned on failure too, alongside the message.
        try { return (url, await new ServerClient(url, key).Info(), null); }
        catch (ApiError e) { return (url, null, e.Message); }
    }

    private const string Unreadable = "The server's reply wasn't understood — is this a MailVet server address?";

    private static T Read<T>(JsonObject o)
    {
        // Any reply that does not fit T becomes ApiError with code 0, even though the server did
        // answer.
        try { return o.Deserialize<T>(Web) ?? throw new JsonException(); }
        catch (JsonException) { throw new ApiError(0, Unreadable); }
    }

    /// <summary>
    /// Changes the given result in place and returns the same instance.
    /// </summary>
    private static VerifyResult Mark(VerifyResult r) { r.source = "server"; return r; }

    private async Task<JsonObject> Send(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        // This check runs before the request is built, so an unconfigured client sends nothing.
        if (!Configured) throw new ApiError(0, "Enter your server address and API key in Settings first.");
        using var req = new HttpRequestMessage(method, _base + path);
        req.Headers.Add("X-Api-Key", _key);
        if (body is not null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        HttpResponseMessage res;
        string text;
        try
        {
            res = await Http.SendAsync(req, ct);
            // The body is read before the status is checked, so an error reply's JSON can supply
            // the message.
            text = await res.Content.ReadAsStringAsync();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { throw new ApiError(0, "The server didn't answer in time. Try again, or check the address."); }
        catch (Exception e) when (e is HttpRequestException or IOException or System.Net.WebException)
        {
            // The message names only the host and port of the base URL, followed by the inner
            // exception's message when there is one.
            throw new ApiError(0, "Couldn't reach the server at " + new Uri(_base).Authority + " — check the address and that it is running. ("
                + (e.InnerException ?? e).Message + ")");
        }
        using (res)
        {
            JsonObject? o = null;
            // A body that is not JSON, or is JSON but not an object, leaves o null.
            try { o = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            if (res.IsSuccessStatusCode)
                return o ?? throw new ApiError((int)res.StatusCode, Unreadable);
            // A non-empty "error" field from the server is used as the message; otherwise the
            // status line is, e.g. "The server answered 502 Bad Gateway."
            string msg = o?["error"]?.ToString() is { Length: > 0 } err ? err : $"The server answered {(int)res.StatusCode} {res.ReasonPhrase}.";
            throw new ApiError((int)res.StatusCode, (int)res.StatusCode switch
            {
                401 => "The server refused the API key: " + msg,
                403 => "Your API key isn't allowed to do this: " + msg,
                429 => "Daily limit reached: " + msg,
                _ => msg,
            });
        }
    }
}
