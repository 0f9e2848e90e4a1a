using System.Text.Json;
using System.Text.RegularExpressions;

namespace MailVet;

/// <summary>
/// The rule set behind every check: address syntax, typo suggestions, role mailboxes, the
/// free-mail and disposable-domain lists, mail providers and their username rules, and the score.
/// </summary>
public static class Rules
{
    // Dot-atom or quoted local part, then dot-separated labels ending in an alphabetic (or
    // punycode) top-level domain.
    private static readonly Regex SyntaxRx = new(
        @"^(?:[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*|""(?:[^""\\\r\n]|\\.)+"")" +
        @"@(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+(?:[A-Za-z]{2,63}|xn--[A-Za-z0-9-]{1,59})$",
        RegexOptions.Compiled);

    public static bool Syntax(string email)
    {
        email ??= "";
        int at = email.LastIndexOf('@');
        return at is > 0 and <= 64 && email.Length <= 254 && SyntaxRx.IsMatch(email);
    }

    // ---- typos ----

    private static readonly string[] Common =
    {
        "gmail.com", "googlemail.com", "yahoo.com", "ymail.com", "hotmail.com", "outlook.com", "live.com",
        "msn.com", "icloud.com", "me.com", "mac.com", "aol.com", "proton.me", "protonmail.com", "gmx.com",
        "gmx.de", "mail.com", "yandex.com", "zoho.com", "comcast.net", "verizon.net", "att.net",
        "hotmail.co.uk", "yahoo.co.uk", "web.de", "mail.ru",
    };

    private static readonly Dictionary<string, string> TldTypos = new()
    {
        ["con"] = "com", ["cpm"] = "com", ["cmo"] = "com", ["ocm"] = "com", ["vom"] = "com", ["xom"] = "com",
        ["comm"] = "com", ["coom"] = "com", ["nte"] = "net", ["ner"] = "net", ["nett"] = "net",
        ["ogr"] = "org", ["rog"] = "org", ["orgg"] = "org",
    };

    /// <summary>The corrected address when the domain looks like a typo of a common mail domain, else null.</summary>
    public static string? DidYouMean(string email)
    {
        int at = (email ?? "").LastIndexOf('@');
        if (at <= 0) return null;
        string local = email![..at], domain = email[(at + 1)..].ToLowerInvariant();
        if (Common.Contains(domain)) return null;
        // One slip anywhere, or two in a longer name, is taken as a typo.
        var (nearest, slips) = Common.Select(c => (c, Distance(domain, c))).OrderBy(p => p.Item2).First();
        string? best = slips <= (domain.Length >= 10 ? 2 : 1) ? nearest : null;
        if (best is null)
        {
            int dot = domain.LastIndexOf('.');
            if (dot > 0 && TldTypos.TryGetValue(domain[(dot + 1)..], out var tld)) best = domain[..(dot + 1)] + tld;
        }
        return best is null ? null : local + "@" + best;
    }

    // Edit distance counting a swap of two neighbours as one edit.
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length];
    }

    // ---- role mailboxes ----

    private static readonly HashSet<string> Roles = new()
    {
        "admin", "administrator", "info", "support", "sales", "noreply", "no-reply", "donotreply", "postmaster",
        "hostmaster", "webmaster", "abuse", "contact", "help", "billing", "office", "marketing", "hr", "jobs",
        "careers", "team", "hello", "security", "privacy", "legal", "accounts", "enquiries", "inquiries",
        "press", "media", "newsletter", "root", "service", "feedback",
    };

    public static bool IsRole(string local) => Roles.Contains(Untagged(local));

    // The mailbox name without its +tag, lower-cased.
    private static string Untagged(string local)
    {
        local = (local ?? "").ToLowerInvariant();
        int plus = local.IndexOf('+');
        return plus > 0 ? local[..plus] : local;
    }

    // ---- free-mail and disposable lists ----

    private static readonly string[] BuiltInFree =
    {
        "gmail.com", "googlemail.com", "yahoo.com", "ymail.com", "rocketmail.com", "hotmail.com", "outlook.com",
        "live.com", "msn.com", "icloud.com", "me.com", "mac.com", "aol.com", "proton.me", "protonmail.com",
        "gmx.com", "gmx.de", "gmx.net", "mail.com", "yandex.com", "yandex.ru", "zoho.com", "web.de", "mail.ru",
        "hotmail.co.uk", "yahoo.co.uk", "comcast.net", "verizon.net", "att.net", "fastmail.com", "tutanota.com",
    };

    private static readonly string[] BuiltInDisposable =
    {
        "mailinator.com", "guerrillamail.com", "guerrillamail.net", "sharklasers.com", "10minutemail.com",
        "temp-mail.org", "tempmail.com", "throwawaymail.com", "yopmail.com", "trashmail.com", "getnada.com",
        "dispostable.com", "maildrop.cc", "mintemail.com", "fakeinbox.com", "mohmal.com", "emailondeck.com",
        "spamgourmet.com", "mailnesia.com", "tempr.email",
    };

    private static HashSet<string> _free = new(), _disposable = new();

    static Rules() => ReloadLists();

    public static string ListsDir => Path.Combine(Store.Dir, "lists");
    public static int FreeCount => _free.Count;
    public static int DisposableCount => _disposable.Count;
    public static bool IsFree(string domain) => _free.Contains((domain ?? "").ToLowerInvariant());
    public static bool IsDisposable(string domain) => _disposable.Contains((domain ?? "").ToLowerInvariant());

    /// <summary>Loads the downloaded lists from ListsDir; the built-in ones stand until those files exist.</summary>
    public static void ReloadLists()
    {
        static HashSet<string> Set(IEnumerable<string> items) => new(items.Select(s => s.Trim().ToLowerInvariant())
            .Where(s => s.Length > 0 && !s.StartsWith('#')));
        string disp = Path.Combine(ListsDir, "disposable-domains.txt"), free = Path.Combine(ListsDir, "free-domains.json");
        _disposable = Set(File.Exists(disp) ? File.ReadAllLines(disp) : BuiltInDisposable);
        _free = Set(File.Exists(free) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(free)) ?? BuiltInFree : BuiltInFree);
    }

    // ---- providers ----

    private static readonly (string Suffix, string Name)[] ByDomain =
    {
        ("gmail.com", "Gmail"), ("googlemail.com", "Gmail"),
        ("outlook.com", "Outlook"), ("hotmail.com", "Outlook"), ("hotmail.co.uk", "Outlook"), ("live.com", "Outlook"), ("msn.com", "Outlook"),
        ("yahoo.com", "Yahoo"), ("yahoo.co.uk", "Yahoo"), ("ymail.com", "Yahoo"), ("rocketmail.com", "Yahoo"),
        ("icloud.com", "iCloud"), ("me.com", "iCloud"), ("mac.com", "iCloud"),
        ("aol.com", "AOL"), ("proton.me", "Proton Mail"), ("protonmail.com", "Proton Mail"),
        ("gmx.com", "GMX"), ("gmx.de", "GMX"), ("gmx.net", "GMX"), ("yandex.com", "Yandex"), ("yandex.ru", "Yandex"),
        ("zoho.com", "Zoho"), ("fastmail.com", "Fastmail"), ("mail.ru", "Mail.ru"),
    };

    private static readonly (string Suffix, string Name)[] ByMx =
    {
        ("google.com", "Google Workspace"), ("googlemail.com", "Google Workspace"),
        ("mail.protection.outlook.com", "Microsoft 365"), ("outlook.com", "Outlook"), ("hotmail.com", "Outlook"),
        ("yahoodns.net", "Yahoo"), ("icloud.com", "iCloud"), ("me.com", "iCloud"), ("aol.com", "AOL"),
        ("protonmail.ch", "Proton Mail"), ("zoho.com", "Zoho"), ("zoho.eu", "Zoho"), ("messagingengine.com", "Fastmail"),
        ("yandex.net", "Yandex"), ("pphosted.com", "Proofpoint"), ("mimecast.com", "Mimecast"),
        ("secureserver.net", "GoDaddy"), ("emailsrvr.com", "Rackspace"), ("mx.cloudflare.net", "Cloudflare"),
    };

    private static string? Match((string Suffix, string Name)[] table, string host)
    {
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        return table.FirstOrDefault(p => host == p.Suffix || host.EndsWith("." + p.Suffix)).Name;
    }

    /// <summary>The provider's display name, from the domain itself or else from its MX hosts (viaMx); "" when unknown.</summary>
    public static string Provider(string domain, IEnumerable<string> mxHosts, out bool viaMx)
    {
        viaMx = false;
        if (Match(ByDomain, domain ?? "") is { } own) return own;
        foreach (string h in mxHosts)
            if (Match(ByMx, h) is { } name) { viaMx = true; return name; }
        return "";
    }

    /// <summary>Big consumer providers whose username rules are known; never probed for catch-all.</summary>
    public static readonly HashSet<string> NoProbe = new() { "Gmail", "Outlook", "Yahoo", "iCloud", "AOL" };

    // Allowed characters and length of a username, per provider; a +tag is not part of it.
    private static readonly Dictionary<string, Regex> Usernames = new()
    {
        ["Gmail"] = new(@"^(?=(?:[a-z0-9]\.?){6,30}$)[a-z0-9](?:\.?[a-z0-9])*$"),
        ["Outlook"] = new(@"^(?=.{1,64}$)[a-z](?:[a-z0-9_-]|\.(?!\.))*(?<!\.)$"),
        ["Yahoo"] = new(@"^(?=.{4,32}$)[a-z][a-z0-9_]*(?:\.[a-z0-9_]+)?(?<![._])$"),
        ["iCloud"] = new(@"^(?=.{3,20}$)[a-z][a-z0-9._]*(?<![._])$"),
        ["AOL"] = new(@"^(?=.{3,32}$)[a-z][a-z0-9._]*(?<![._])$"),
    };

    /// <summary>False when the local part breaks the provider's username rules, true when it fits, null when they aren't known.</summary>
    public static bool? ProviderFormatOk(string provider, string local)
    {
        return Usernames.TryGetValue(provider ?? "", out var rx) ? rx.IsMatch(Untagged(local)) : null;
    }

    // ---- score ----

    public static int Score(VerifyResult r)
    {
        int score = r.status switch
        {
            "valid" => 95,
            "catch_all" => 60,
            "risky" => 45,
            "unknown" => 30,
            "disposable" => 5,
            _ => 0,   // invalid, invalid_format, no_mx, blocked
        };
        // Deductions only matter where the address may still be mailed.
        if (score >= 30)
        {
            if (r.role) score -= 10;
            if (r.typo) score -= 20;
            if (r.free) score -= 5;
        }
        return Math.Clamp(score, 0, 100);
    }
}
