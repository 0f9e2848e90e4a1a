/*
 * Checks an email address on the local machine and returns a VerifyResult with a status, a reason
 * and a score. Verify stamps the score, source and time onto whatever Core decides. Core runs its
 * checks in a fixed order: trim, syntax, blocklist, flags, MX lookup, provider, disposable and
 * then the mailbox probe. It returns at the first decisive outcome. ProbeRetry repeats Probe while
 * Verdict says "defer", and Probe talks SMTP to the MX hosts as far as RCPT TO. Two static states
 * are shared across calls: Port25Open, set once by TestPort25, and WebCache.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MailVet;

/// <summary>
/// Local verification: syntax, blocklist, MX lookup, provider rules, an SMTP RCPT probe
/// and an optional website check. Each result gets a status, a reason and a score.
/// </summary>
public static class LocalEngine
{
    /// <summary>
    /// A single shared client serves every website check; each HEAD request is capped at 5 seconds
    /// and follows at most 3 redirects.
    /// </summary>
    private static readonly HttpClient WebClient = new(new HttpClientHandler
    { AllowAutoRedirect = true, MaxAutomaticRedirections = 3 })
    { Timeout = TimeSpan.FromSeconds(5) };

    // Website liveness per domain, cached for the run.
    private static readonly ConcurrentDictionary<string, bool> WebCache = new();

    /// <summary>True once port 25 has been confirmed reachable this run, false once it was found blocked.</summary>
    public static bool? Port25Open { get; private set; }

    /// <summary>
    /// The first host that accepts a TCP connection on port 25 within 5 seconds sets Port25Open to
    /// true. Timeouts and socket errors move on to the next host, and only the caller's own
    /// cancellation propagates. If all three hosts fail, Port25Open becomes false.
    /// </summary>
    public static async Task<bool> TestPort25(CancellationToken ct = default)
    {
        foreach (var h in new[] { "gmail-smtp-in.l.google.com", "mx1.mail.icloud.com", "mta5.am0.yahoodns.net" })
            try
            {
                using var c = new TcpClient();
                // The linked source gives each host its own 5-second limit while still honouring
                // ct.
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                to.CancelAfter(5000);
                await c.ConnectAsync(h, 25, to.Token);
                return (Port25Open = true).Value;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        return (Port25Open = false).Value;
    }

    /// <summary>
    /// The score is computed only after Core has finished, so it sees every flag Core set; at is
    /// Unix seconds in UTC.
    /// </summary>
    public static async Task<VerifyResult> Verify(string email, LocalOptions o, Func<string, bool>? blocked, CancellationToken ct = default)
    {
        var r = await Core(email, o, blocked, ct);
        r.score = Rules.Score(r);
        r.source = "local";
        r.at = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return r;
    }

    private static async Task<VerifyResult> Core(string email, LocalOptions o, Func<string, bool>? blocked, CancellationToken ct)
    {
        // Null input becomes an empty string, and the trimmed text is what the result reports.
        email = (email ?? "").Trim();
        var r = new VerifyResult { email = email };

        if (!Rules.Syntax(email)) { r.status = "invalid_format"; r.reason = "Not a valid email address format."; return r; }
        r.format = true;
        var at = email.LastIndexOf('@');
        var local = email[..at].ToLowerInvariant();
        var domain = email[(at + 1)..].ToLowerInvariant();
        r.domain = domain;

        // The blocklist runs before any network work and receives the trimmed address with its
        // original case.
        if (blocked is not null && blocked(email))
        { r.status = "blocked"; r.reason = "On your blocklist — this address or domain is refused."; return r; }

        // These flags are set before the early returns below, so results such as no_mx or
        // disposable still carry them.
        r.did_you_mean = Rules.DidYouMean(email);
        r.typo = r.did_you_mean is not null;
        r.role = Rules.IsRole(local);
        r.free = Rules.IsFree(domain);
        r.disposable = Rules.IsDisposable(domain);

        List<MxHost> mx;
        // Cancellation is rethrown. Any other DNS error yields "unknown" rather than "no_mx",
        // because a failed lookup proves nothing about the domain.
        try { mx = await Dns.Mx(domain, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { r.status = "unknown"; r.reason = "DNS lookup failed: " + e.Message; return r; }

        if (mx.Count == 0) { r.status = "no_mx"; r.reason = "Domain has no mail servers (no MX / A record)."; return r; }
        r.mx = true;
        r.mx_hosts = mx;
        r.provider = Rules.Provider(domain, mx.Select(m => m.host), out var hosted);
        r.hosted = hosted;

        // The disposable status is applied after the MX lookup, so the result still lists the
        // hosts and the provider.
        if (r.disposable) { r.status = "disposable"; r.reason = "Disposable / temporary-email domain."; return r; }

        // Probing needs the SMTP option and a port not known to be blocked. For example, if
        // Port25Open is null and the option is on, TestPort25 runs once; if it returns false, this
        // address and every later one skip probing.
        var probing = o.Smtp && Port25Open != false;
        if (probing && Port25Open is null) probing = await TestPort25(ct);

        // Providers in NoProbe get their username rules checked first. Only a definite false means
        // invalid; a null answer falls through.
        if (Rules.NoProbe.Contains(r.provider))
        {
            if (Rules.ProviderFormatOk(r.provider, local) == false)
            { r.status = "invalid"; r.reason = "Doesn’t match " + r.provider + " username rules — this mailbox can’t exist."; return r; }
            if (!probing)
            {
                if (o.CheckWeb) r.web = await Web(domain, ct);
                r.status = "risky";
                r.reason = r.provider + " — valid format; mailbox not checked" + NoProbeWhy(o) + ".";
                return r;
            }
            // The catch-all probe is not used for these providers.
            var pr0 = await ProbeRetry(mx, email, false, o, ct);
            r.smtp = pr0.Code; r.smtp_detail = pr0.Raw;
            var who = r.hosted ? r.provider + " (this domain’s mail host)" : r.provider;
            // Here both "defer" and "unreachable" fall to default and give "risky", unlike the
            // general path below, where "defer" gives "unknown".
            switch (Verdict(pr0))
            {
                case "valid": r.status = "valid"; r.reason = who + " — mailbox exists and accepts mail."; break;
                case "invalid": r.status = "invalid"; r.reason = who + " rejected this mailbox — it does not exist. Server said: “" + Snip(pr0.Raw) + "”"; break;
                case "blocked":
                    if (o.CheckWeb) r.web = await Web(domain, ct);
                    r.status = "risky"; r.reason = who + " is refusing checks from this network (a reputation block, not a verdict on the mailbox). Server said: “" + Snip(pr0.Raw) + "”"; break;
                default:
                    if (o.CheckWeb) r.web = await Web(domain, ct);
                    r.status = "risky"; r.reason = who + ": valid format and the domain accepts mail, but the check was deferred." + (pr0.Code > 0 ? " Server said: “" + Snip(pr0.Raw) + "”" : ""); break;
            }
            return r;
        }

        if (!probing)
        {
            if (o.CheckWeb) r.web = await Web(domain, ct);
            r.status = "risky";
            // For example, an empty provider with SMTP switched off gives "Domain accepts mail;
            // mailbox not checked (SMTP check switched off)."
            r.reason = (string.IsNullOrEmpty(r.provider) ? "Domain" : r.provider) + " accepts mail" + (r.web == true ? ", has a live website" : "") + "; mailbox not checked" + NoProbeWhy(o) + ".";
            return r;
        }

        var pr = await ProbeRetry(mx, email, true, o, ct);
        r.smtp = pr.Code;
        r.smtp_detail = pr.Raw;
        // A null CatchAll, meaning the second RCPT was not sent, counts as false.
        r.catch_all = pr.CatchAll == true;

        switch (Verdict(pr))
        {
            case "valid":
                // An accepted mailbox on a domain that also accepted a random address cannot be
                // told apart, so it is reported as catch_all.
                if (r.catch_all) { r.status = "catch_all"; r.reason = "Domain is catch-all — it accepts any address, so the mailbox cannot be confirmed."; }
                else { r.status = "valid"; r.reason = "Mailbox exists and accepts mail." + (r.role ? " (role address)" : ""); }
                break;
            case "invalid": r.status = "invalid"; r.reason = "Mailbox was rejected by the mail server. Server said: “" + Snip(pr.Raw) + "”"; break;
            case "blocked":
                if (o.CheckWeb) r.web = await Web(domain, ct);
                r.status = "risky"; r.reason = "The mail server is refusing checks from this network (a reputation block, not a verdict on the mailbox). Server said: “" + Snip(pr.Raw) + "”";
                break;
            case "defer":
                r.status = "unknown";
                r.reason = "Temporary deferral / greylisting even after retries — try again shortly." + (pr.Code > 0 ? " Server said: “" + Snip(pr.Raw) + "”" : "");
                break;
            default:
                if (o.CheckWeb) r.web = await Web(domain, ct);
                r.status = "risky"; r.reason = "Domain accepts mail (MX present)" + (r.web == true ? ", has a live website" : "") + ", but its server didn’t allow a mailbox check.";
                break;
        }
        return r;
    }

    private static string NoProbeWhy(LocalOptions o)
        => !o.Smtp ? " (SMTP check switched off)"
        : (Port25Open == false ? " (this network blocks port 25 — use a server for mailbox checks)" : "");

    /// <summary>
    /// Collapses all whitespace, including the line breaks of multi-line replies, into single
    /// spaces. A 200-character reply becomes its first 107 characters plus an ellipsis.
    /// </summary>
    private static string Snip(string raw)
    {
        raw = Regex.Replace(raw ?? "", @"\s+", " ").Trim();
        return raw.Length > 110 ? raw[..107] + "…" : raw;
    }

    /// <summary>Maps a probe to valid, invalid, blocked, defer or unreachable. A 5xx with an x.7.x status or reputation wording is a block, not a verdict on the mailbox.</summary>
    public static string Verdict(SmtpProbe p)
    {
        var code = p.Code;
        if (code == 0) return "unreachable";
        // The order of these tests matters. A 252 at rcpt is "valid". A 550 with "5.7.1" or
        // "spamhaus" is "blocked", while a 550 "5.1.1 user unknown" is "invalid". Reputation
        // wording on a 4xx reply does not count as a block; a 451 at rcpt is "defer".
        if (code is >= 250 and < 260 && p.Stage == "rcpt") return "valid";
        if (Regex.IsMatch(p.Raw ?? "", @"\b5\.7\.\d+\b") || Regex.IsMatch(p.Raw ?? "", @"banned|blocklist|blacklist|spamhaus|barracuda|reputation|denied.*sending ip|client host .*(rejected|blocked)|too many (connections|errors)", RegexOptions.IgnoreCase))
            if (code >= 500) return "blocked";
        // A failure before RCPT, at the banner, EHLO or MAIL stage, says nothing about the
        // mailbox. So 554 at the banner is "blocked" and 421 is "defer".
        if (p.Stage != "rcpt") return code >= 500 ? "blocked" : "defer";
        if (code >= 500) return "invalid";
        return "defer";
    }

    private static async Task<SmtpProbe> ProbeRetry(List<MxHost> mx, string email, bool catchAll, LocalOptions o, CancellationToken ct)
    {
        SmtpProbe? p = null;
        // This makes Retries + 1 attempts, and a negative Retries is treated as 0. The waits
        // between attempts grow as 2, 5, 8 seconds.
        for (var i = 0; i <= Math.Max(0, o.Retries); i++)
        {
            p = await Probe(mx.Select(m => m.host).ToList(), email, catchAll, o, ct);
            if (Verdict(p) != "defer") break;
            await Task.Delay(TimeSpan.FromSeconds(2 + i * 3), ct);
        }
        return p!;
    }

    /// <summary>
    /// RCPT probe against up to five MX hosts. MAIL FROM is the null sender unless one is configured.
    /// </summary>
    public static async Task<SmtpProbe> Probe(List<string> hosts, string email, bool catchAll, LocalOptions o, CancellationToken ct = default)
    {
        var domain = email[(email.LastIndexOf('@') + 1)..];
        // Without a configured HELO name, the machine name plus ".local" is used.
        var helo = string.IsNullOrWhiteSpace(o.Helo) ? Environment.MachineName.ToLowerInvariant() + ".local" : o.Helo.Trim();
        // An empty sender produces "MAIL FROM:<>".
        var from = string.IsNullOrWhiteSpace(o.MailFrom) ? "" : o.MailFrom.Trim();
        // This value is returned unchanged when hosts is empty; otherwise it holds the failure
        // from the last host tried.
        var last = new SmtpProbe(null, 0, "connect", null, "no MX reachable");

        foreach (var mx in hosts.Take(5))
        {
            try
            {
                using var client = new TcpClient();
                // Each MX attempt has its own deadline, linked to the caller's cancel.
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout setting is clamped to 3–30 and tripled, so one host's whole
                // conversation gets 9–90 seconds.
                to.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(o.TimeoutSec, 3, 30) * 3));
                await client.ConnectAsync(mx, 25, to.Token);
                using var s = client.GetStream();
                using var rd = new StreamReader(s, Encoding.ASCII);

                // Reads reply lines until one whose fourth character is not '-', since multi-line
                // replies continue as "250-...". A line shorter than four characters, or the end
                // of the stream, also ends the reply.
                async Task<string> respAsync()
                {
                    var sb = new StringBuilder();
                    string? line;
                    do
                    {
                        line = await rd.ReadLineAsync(to.Token);
                        if (line is null) break;
                        sb.Append(line).Append('\n');
                    } while (line.Length >= 4 && line[3] != ' ');
                    return sb.ToString().Trim();
                }
                async Task sendAsync(string cmd)
                {
                    var b = Encoding.ASCII.GetBytes(cmd + "\r\n");
                    await s.WriteAsync(b, to.Token);
                }
                // The reply code is parsed from the first three characters, and non-numeric text
                // gives 0.
                static int codeOf(string resp)
                    => resp.Length >= 3 && int.TryParse(resp.AsSpan(0, 3), out var n) ? n : 0;

                string greet;
                if (codeOf(greet = await respAsync()) != 220)
                { last = new SmtpProbe(mx, codeOf(greet), "banner", null, greet); continue; }

                await sendAsync("EHLO " + helo);
                var resp = await respAsync();
                // Servers that refuse EHLO get a second chance with plain HELO before this host is
                // abandoned.
                if (codeOf(resp) != 250)
                {
                    await sendAsync("HELO " + helo);
                    resp = await respAsync();
                    if (codeOf(resp) != 250) { last = new SmtpProbe(mx, codeOf(resp), "ehlo", null, resp); continue; }
                }

                await sendAsync($"MAIL FROM:<{from}>");
                resp = await respAsync();
                if (codeOf(resp) != 250)
                { last = new SmtpProbe(mx, codeOf(resp), "mail", null, resp); await sendAsync("QUIT"); continue; }

                await sendAsync($"RCPT TO:<{email}>");
                resp = await respAsync();
                var code = codeOf(resp);
                bool? isCatchAll = null;
                if (catchAll)
                {
                    // The random local part is 16 lowercase hex characters at the same domain. A
                    // 2xx reply to it means the domain accepts any address.
                    await sendAsync($"RCPT TO:<{Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()}@{domain}>");
                    var c2 = codeOf(await respAsync());
                    isCatchAll = c2 is >= 250 and < 260;
                }
                // A failed QUIT is ignored because the result is already in hand.
                try { await sendAsync("QUIT"); } catch { }

                // The first host to reach RCPT decides the outcome whatever its code, so a 550
                // here means the later hosts are not asked.
                return new SmtpProbe(mx, code, "rcpt", isCatchAll, resp);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { last = new SmtpProbe(mx, 0, "connect", null, e.Message); }
        }
        return last;
    }

    private static async Task<bool?> Web(string domain, CancellationToken ct)
    {
        // Two concurrent first calls for the same domain may both go to the network, and the last
        // write wins.
        if (WebCache.TryGetValue(domain, out var cached)) return cached;
        foreach (var url in new[] { "https://" + domain, "https://www." + domain, "http://" + domain })
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                using var res = await WebClient.SendAsync(req, ct);
                // Any status below 500, including 403 or 404, counts as a live site.
                if ((int)res.StatusCode < 500) { WebCache[domain] = true; return true; }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
        }
        WebCache[domain] = false;
        return false;
    }
}

/// <summary>
/// Core fills these fields and Verify adds score, source and at. smtp stays null when no probe ran,
/// and web stays null when no website check ran.
/// </summary>
public sealed class VerifyResult
{
    public string email { get; set; } = "";
    public string status { get; set; } = "";
    public int score { get; set; }
    public string reason { get; set; } = "";
    public string domain { get; set; } = "";
    public string provider { get; set; } = "";
    public bool format { get; set; }
    public bool mx { get; set; }
    public List<MxHost> mx_hosts { get; set; } = new();
    public int? smtp { get; set; }
    public string? smtp_detail { get; set; }
    public bool catch_all { get; set; }
    public bool disposable { get; set; }
    public bool role { get; set; }
    public bool free { get; set; }
    public bool hosted { get; set; }
    public bool? web { get; set; }
    public string? did_you_mean { get; set; }
    public bool typo { get; set; }
    public string source { get; set; } = "local";
    public long at { get; set; }
}

/// <summary>
/// Probe uses only host, taking the hosts in the order of the list it is given.
/// </summary>
public sealed class MxHost
{
    public int pri { get; set; }
    public string host { get; set; } = "";
}
