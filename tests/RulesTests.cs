/*
 * Calls the pure Rules functions directly and runs the DNS client against the dnsmasq zone the
 * "env" collection serves. It checks the SMTP probe against a small mail server started on
 * loopback for each probe. Probe opens that server, lets LocalEngine.Probe talk to it and stops
 * it. LocalEngine.Verdict then turns each probe into a status.
 */
using System.Net;
using System.Net.Sockets;

namespace MailVet.Tests;

/// <summary>The rules, the DNS client and the SMTP probe that every check rests on.</summary>
[Collection("env")]
public class RulesTests
{
    [Fact]
    public void SyntaxAcceptsAndRejects()
    {
        // These pass: a plus tag, a quoted local part containing @, an apostrophe, a punycode
        // top-level label, and a domain with several labels.
        foreach (string ok in new[] { "jane.doe+news@acme.test", "\"john@home\"@acme.test", "o'neil@mail.xn--bcher-kva", "x@sub.acme.co.uk" })
            Assert.True(Rules.Syntax(ok), ok);
        // These fail: a double dot, a leading dot, an empty local or domain part, a single-label
        // domain, a label starting with a hyphen, a digit in the top-level label, a space, and a
        // 65-character local part.
        foreach (string bad in new[] { "a..b@acme.test", ".a@acme.test", "jane@", "@acme.test", "jane@acme", "jane@-acme.test", "jane@acme.c0m", "jane doe@acme.test", new string('a', 65) + "@acme.test" })
            Assert.False(Rules.Syntax(bad), bad);
    }

    [Fact]
    public void TypoSuggestions()
    {
        // Misspelt well-known domains are corrected, and so is a ".con" ending. The answer comes
        // back lower-cased even when the input was "Yahoo.con".
        Assert.Equal("jo@gmail.com", Rules.DidYouMean("jo@gmial.com"));
        Assert.Equal("jo@hotmail.com", Rules.DidYouMean("jo@hotmal.com"));
        Assert.Equal("jo@yahoo.com", Rules.DidYouMean("jo@Yahoo.con"));
        Assert.Equal("jo@acme.com", Rules.DidYouMean("jo@acme.con"));
        // Null means nothing to suggest. That covers a correct domain, mail.com (close to
        // gmail.com yet left alone) and an unknown domain.
        Assert.Null(Rules.DidYouMean("jo@gmail.com"));
        Assert.Null(Rules.DidYouMean("jo@mail.com"));
        Assert.Null(Rules.DidYouMean("jo@acme.test"));
    }

    [Fact]
    public void ProviderByDomainThenByMx()
    {
        // googlemail.com is known by its domain, so viaMx is false.
        Assert.Equal("Gmail", Rules.Provider("googlemail.com", new[] { "gmail-smtp-in.l.google.com" }, out bool viaMx));
        Assert.False(viaMx);
        // An unknown domain is matched through its MX hosts, and viaMx is true. A trailing dot on
        // the host is tolerated.
        Assert.Equal("Microsoft 365", Rules.Provider("acme.test", new[] { "acme-test.mail.protection.outlook.com" }, out viaMx));
        Assert.True(viaMx);
        Assert.Equal("Outlook", Rules.Provider("acme.test", new[] { "acme-test.olc.protection.outlook.com." }, out _));
        // A host that only contains google.com in a longer name does not match. No provider gives
        // "", not null.
        Assert.Equal("", Rules.Provider("acme.test", new[] { "mx1.acme.test", "notgoogle.com" }, out viaMx));
        Assert.False(viaMx);
    }

    [Fact]
    public void ProviderUsernameRules()
    {
        Assert.True(Rules.ProviderFormatOk("Gmail", "Jane.Doe+shop"));
        Assert.False(Rules.ProviderFormatOk("Gmail", "jo.li"));          // under 6 letters
        Assert.False(Rules.ProviderFormatOk("Gmail", "jane_doe"));
        Assert.False(Rules.ProviderFormatOk("Outlook", "2jane"));
        Assert.False(Rules.ProviderFormatOk("Yahoo", "jane-doe"));
        Assert.False(Rules.ProviderFormatOk("iCloud", "alexandria.montgomery"));
        // Null means no username rule exists for that provider, as opposed to false, which means
        // the rule is broken.
        Assert.Null(Rules.ProviderFormatOk("Google Workspace", "x"));
        Assert.Null(Rules.ProviderFormatOk("", "x"));
    }

    [Fact]
    public void ScoreFollowsStatusThenFlags()
    {
        // A local helper that scores a result with only the status and the two flags set.
        int S(string status, bool role = false, bool typo = false) => Rules.Score(new VerifyResult { status = status, role = role, typo = typo });
        Assert.True(S("valid") > S("catch_all") && S("catch_all") > S("risky") && S("risky") > S("unknown") && S("unknown") > S("disposable"));
        Assert.True(S("disposable") >= S("invalid") && S("invalid") == S("no_mx") && S("no_mx") == S("blocked"));
        Assert.True(S("valid", role: true) < S("valid") && S("valid", typo: true) < S("valid", role: true));
        // The worst status with both flags scores exactly 0.
        Assert.Equal(0, S("invalid", role: true, typo: true));
    }

    [Fact]
    public async Task DnsAgainstTheLocalZone()
    {
        // Both MX hosts come back in the order mx1, mx2.
        Assert.Equal(new[] { "mx1.acme.test", "mx2.acme.test" }, (await Dns.Mx("acme.test")).Select(m => m.host));
        Assert.Empty(await Dns.Mx("nomail.test"));                                   // null MX, despite its A record
        // webonly.test has no MX, so its own name stands in as the mail host.
        Assert.Equal("webonly.test", Assert.Single(await Dns.Mx("webonly.test")).host); // A fallback
        Assert.Equal("v=spf1 mx include:_spf.acme.test -all", Assert.Single(await Dns.Query("acme.test", Dns.TXT)).Value);
        // Case and a trailing dot in the queried name make no difference.
        Assert.Equal("127.0.0.1", Assert.Single(await Dns.Query("ACME.test.", Dns.A)).Value);
        Assert.Empty(await Dns.Query("nothere.test", Dns.A));
        Assert.Empty(await Dns.Mx("nothere.test"));
    }

    /// <summary>A mail server on 127.0.0.1:25 for one probe, answering RCPT with what rcpt says.</summary>
    private static async Task<SmtpProbe> Probe(string email, bool catchAll, Func<string, string> rcpt)
    {
        var listener = new TcpListener(IPAddress.Loopback, 25);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        // Accepts one client and greets it with 220. It answers EHLO with two 250 lines, RCPT with
        // rcpt(line) and anything else with 250, until QUIT or the end of the stream.
        _ = Task.Run(async () =>
        {
            using TcpClient c = await listener.AcceptTcpClientAsync();
            var r = new StreamReader(c.GetStream());
            var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            await w.WriteLineAsync("220 mx.acme.test ESMTP");
            for (string? line; (line = await r.ReadLineAsync()) is not null && line != "QUIT";)
                await w.WriteLineAsync(line.StartsWith("EHLO") ? "250-mx.acme.test\r\n250 SIZE 1000000"
                    : line.StartsWith("RCPT") ? rcpt(line) : "250 2.0.0 OK");
        });
        // The listener is stopped even if the probe throws, so the next probe can bind port 25.
        try { return await LocalEngine.Probe(new List<string> { "127.0.0.1" }, email, catchAll, new LocalOptions()); }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task ProbeAndVerdictAgainstAMailServer()
    {
        // Accepts only recipients starting with jane and rejects any other as an unknown user.
        Func<string, string> onlyJane = l => l.Contains("<jane@") ? "250 2.1.5 OK" : "550 5.1.1 <x>: Recipient address rejected: User unknown";
        SmtpProbe p = await Probe("jane@acme.test", true, onlyJane);
        // With catch-all testing on, onlyJane rejects other recipients, so CatchAll is false and a
        // 250 at the rcpt stage means valid.
        Assert.Equal((250, "rcpt", (bool?)false), (p.Code, p.Stage, p.CatchAll));
        Assert.Equal("valid", LocalEngine.Verdict(p));

        p = await Probe("gone@acme.test", false, onlyJane);
        Assert.Equal("invalid", LocalEngine.Verdict(p));
        Assert.Contains("5.1.1", p.Raw);

        // A 554 naming a blocked client host gives blocked, not invalid.
        p = await Probe("jane@acme.test", false, _ => "554 5.7.1 Service unavailable; client host blocked");
        Assert.Equal("blocked", LocalEngine.Verdict(p));

        // The server accepts every recipient, so the catch-all test reports true.
        p = await Probe("jane@acme.test", true, _ => "250 OK");
        Assert.True(p.CatchAll);

        p = await Probe("jane@acme.test", false, _ => "451 4.7.1 Greylisted, try again later");
        // A 4xx greylisting reply is treated as a retryable defer.
        Assert.Equal("defer", LocalEngine.Verdict(p));
        // A failure at the connect stage with code 0 gives unreachable.
        Assert.Equal("unreachable", LocalEngine.Verdict(new SmtpProbe("", 0, "connect", null, "refused")));
    }
}
