/*
 * Resolves DNS records without any OS resolver API by hand-building a query, sending it to a
 * resolver over UDP and parsing the reply into DnsRecord rows. Query normalizes the name, serves a
 * five-minute cache, and otherwise tries up to four servers from Servers in order. Each attempt
 * runs Build, then Ask, which switches to AskTcp when the reply is truncated, then Parse, which
 * uses ReadName for every name. Mx builds on Query to turn MX rows into preference-ordered hosts.
 * The static Cache is shared by all callers and threads.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MailVet;

/// <summary>
/// Value holds address text, a lowercased host name or concatenated TXT text; Pri is filled only
/// for MX rows (the preference) and stays 0 otherwise.
/// </summary>
public sealed record DnsRecord(string Type, string Value, int Ttl, int Pri = 0);

/// <summary>Tiny recursive-free DNS client. Sends the query to the machine's own resolver and falls back
/// to well-known servers. Handles compression pointers, TXT chunks and truncated replies over TCP.</summary>
public static class Dns
{
    /// <summary>
    /// Standard DNS type codes; Parse uses Names to turn each code into the Type text of a row.
    /// </summary>
    public const ushort A = 1, NS = 2, CNAME = 5, SOA = 6, MX = 15, TXT = 16, AAAA = 28;
    private static readonly Dictionary<ushort, string> Names = new()
    {
        [A] = "A", [AAAA] = "AAAA", [MX] = "MX", [NS] = "NS", [TXT] = "TXT", [CNAME] = "CNAME", [SOA] = "SOA",
    };
    // domain+type -> (when, rows).
    private static readonly ConcurrentDictionary<string, (DateTime at, List<DnsRecord> rows)> Cache = new();

    /// <summary>
    /// Only IPv4 resolvers from interfaces that are up and not loopback are used, in the order the
    /// adapters list them, followed by the public fallbacks with duplicates removed. MAILVET_DNS
    /// (comma-separated IPv4 addresses), when set, names the only resolvers used.
    /// </summary>
    private static IPAddress[] Servers()
    {
        // An entry that IPAddress.Parse rejects throws FormatException here, outside Query's
        // per-server try, so the whole Query fails.
        if (Environment.GetEnvironmentVariable("MAILVET_DNS") is { Length: > 0 } set)
            return set.Split(',').Select(s => IPAddress.Parse(s.Trim())).ToArray();
        var list = new List<IPAddress>();
        // Any failure while enumerating adapters is swallowed, leaving only the fallbacks.
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    foreach (var a in ni.GetIPProperties().DnsAddresses)
                        if (a.AddressFamily == AddressFamily.InterNetwork && !list.Contains(a)) list.Add(a);
        }
        catch { }
        // Fallbacks go last, so with two adapter resolvers the list is r1, r2, then the three
        // fallbacks, and Query's Take(4) reaches only the first fallback.
        foreach (var s in new[] { "1.1.1.1", "8.8.8.8", "9.9.9.9" }) { var ip = IPAddress.Parse(s); if (!list.Contains(ip)) list.Add(ip); }
        return list.ToArray();
    }

    public static async Task<List<DnsRecord>> Query(string name, ushort type, CancellationToken ct = default)
    {
        // " Example.COM. " becomes "example.com", giving the MX cache key "15:example.com".
        name = name.Trim().TrimEnd('.').ToLowerInvariant();
        var key = type + ":" + name;
        // Freshness is a fixed five minutes whatever the record TTLs say; empty results are cached
        // too, entries are only overwritten, and every hit returns the same list instance.
        if (Cache.TryGetValue(key, out var c) && DateTime.UtcNow - c.at < TimeSpan.FromMinutes(5))
            return c.rows;

        Exception? last = null;
        // Servers are tried one after another; the first parsed reply wins even when empty, and
        // any failure except the caller's own cancellation moves on to the next server.
        foreach (var server in Servers().Take(4))
        {
            try
            {
                var rows = await Ask(server, name, type, ct);
                Cache[key] = (DateTime.UtcNow, rows);
                return rows;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { last = ex; }
        }
        // The message carries the last server's error.
        throw new IOException("No DNS server answered (" + (last?.Message ?? "timeout") + ").");
    }

    /// <summary>MX hosts ordered by preference; falls back to the domain's A record when there is no MX.
    /// A null MX (RFC 7505) yields no hosts.</summary>
    public static async Task<List<MxHost>> Mx(string domain, CancellationToken ct = default)
    {
        var rows = await Query(domain, MX, ct);
        // ReadName returns "" for the root name, so a null MX target is dropped here; OrderBy is
        // stable, so equal preferences keep reply order.
        var mx = rows.Where(static r => r.Value.Length > 0 && r.Value != ".")
                     .OrderBy(static r => r.Pri)
                     .Select(static r => new MxHost { host = r.Value.TrimEnd('.'), pri = r.Pri })
                     .ToList();
        if (mx.Count > 0) return mx;
        if (rows.Count > 0) return new();                              // explicit null MX => does not accept mail
        // Only when no MX rows exist at all: an A record makes the domain itself the single host
        // with preference 0; AAAA is not consulted.
        return (await Query(domain, A, ct)).Count > 0 ? new() { new MxHost { host = domain, pri = 0 } } : new();
    }

    private static async Task<List<DnsRecord>> Ask(IPAddress server, string name, ushort type, CancellationToken ct)
    {
        // The random id is kept so Parse can reject a reply to some other query.
        var q = Build(name, type, out var id);

        byte[] msg;
        using (var udp = new UdpClient(server.AddressFamily))
        {
            // A connected UDP socket only delivers datagrams from this server.
            udp.Connect(server, 53);
            await udp.SendAsync(q, ct);
            // A 2.5 s timer linked to the caller's token covers only the receive; when the timer
            // fires rather than the caller, it becomes a TimeoutException so Query tries the next
            // server.
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct); to.CancelAfter(2500);
            try { var r = await udp.ReceiveAsync(to.Token); msg = r.Buffer; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException("DNS timeout"); }
        }
        // TC is bit 0x02 of the first flags byte; the TCP retry resends the same bytes, so the
        // same id is checked.
        if (msg.Length >= 4 && (msg[2] & 0x02) != 0)                   // TC: truncated -> retry over TCP
            msg = await AskTcp(server, q, ct);
        return Parse(msg, id, type);
    }

    /// <summary>
    /// DNS over TCP prefixes each message with a two-byte big-endian length; one 4 s timer covers
    /// connect, write and both reads, and a stream that ends early throws.
    /// </summary>
    private static async Task<byte[]> AskTcp(IPAddress server, byte[] q, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        using var to = CancellationTokenSource.CreateLinkedTokenSource(ct); to.CancelAfter(4000);
        await tcp.ConnectAsync(server, 53, to.Token);
        var s = tcp.GetStream();
        var len = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(len, (ushort)q.Length);
        await s.WriteAsync(len, to.Token); await s.WriteAsync(q, to.Token);
        await s.ReadExactlyAsync(len, to.Token);
        var buf = new byte[BinaryPrimitives.ReadUInt16BigEndian(len)];
        await s.ReadExactlyAsync(buf, to.Token);
        return buf;
    }

    /// <summary>
    /// The header holds the id, flags with only recursion desired, one question and zero other
    /// counts; then come length-prefixed labels, a zero byte, QTYPE and QCLASS 1 (IN).
    /// "mx.example.com" becomes 02 mx 07 example 03 com 00.
    /// </summary>
    private static byte[] Build(string name, ushort type, out ushort id)
    {
        // GetInt32's upper bound is exclusive, so the id lies in 1..0xFFFE.
        id = (ushort)RandomNumberGenerator.GetInt32(1, 0xFFFF);
        var m = new MemoryStream();
        var head = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(head, id);
        head[2] = 0x01;                                                // recursion desired
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(4), 1);      // 1 question
        m.Write(head);
        foreach (var label in name.Split('.'))
        {
            var b = Encoding.ASCII.GetBytes(label);
            // Empty labels, as in "a..b" or an empty name, and labels over 63 bytes are refused.
            if (b.Length is > 63 or 0) throw new ArgumentException("Bad DNS name: " + name);
            m.WriteByte((byte)b.Length); m.Write(b);
        }
        m.WriteByte(0);
        var t = new byte[4]; BinaryPrimitives.WriteUInt16BigEndian(t, type); BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), 1);
        m.Write(t);
        return m.ToArray();
    }

    /// <summary>
    /// Returns an empty list for NXDOMAIN and throws for any other nonzero rcode. It skips the
    /// question section (name plus type and class), then walks answers through their fixed 10-byte
    /// header, keeping only rows whose type equals want or, with want 255, every listed type, so a
    /// CNAME met during an A lookup is skipped.
    /// </summary>
    private static List<DnsRecord> Parse(byte[] m, ushort id, ushort want)
    {
        if (m.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(m) != id) throw new IOException("Bad DNS reply");
        var rcode = m[3] & 0x0F;
        var rows = new List<DnsRecord>();
        if (rcode == 3) return rows;                                   // NXDOMAIN
        if (rcode != 0) throw new IOException("DNS error code " + rcode);
        int qd = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(4)), an = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(6));
        int p = 12;
        for (var i = 0; i < qd; i++) { ReadName(m, ref p); p += 4; }
        // Stops early when a record header or its data would run past the message.
        for (var i = 0; i < an && p + 10 <= m.Length; i++)
        {
            ReadName(m, ref p);
            var t = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(p));
            var ttl = (int)BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(p + 4));
            var rdlen = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(p + 8));
            p += 10;
            var end = p + rdlen;
            if (end > m.Length) break;
            if (t == want || want == 255)
            {
                var label = Names.TryGetValue(t, out var n) ? n : t.ToString();
                switch (t)
                {
                    case A: rows.Add(new(label, new IPAddress(m.AsSpan(p, 4).ToArray()).ToString(), ttl)); break;
                    case AAAA: rows.Add(new(label, new IPAddress(m.AsSpan(p, 16).ToArray()).ToString(), ttl)); break;
                    case MX:
                        // MX data is a two-byte preference followed by the exchange name.
                        var pp = p + 2; var ex = ReadName(m, ref pp);
                        rows.Add(new(label, ex, ttl, BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(p))));
                        break;
                    case NS or CNAME:
                        var q = p; rows.Add(new(label, ReadName(m, ref q), ttl));
                        break;
                    case TXT:
                        var sb = new StringBuilder(); var e = p;
                        // TXT data is a series of length-prefixed chunks joined without
                        // separators, so "v=spf1 " and "-all" read back as "v=spf1 -all".
                        while (e < end) { int l = m[e++]; sb.Append(Encoding.UTF8.GetString(m, e, Math.Min(l, end - e))); e += l; }
                        rows.Add(new(label, sb.ToString(), ttl));
                        break;
                }
            }
            // Jumping to end skips the data whatever ReadName consumed, and skips types the switch
            // ignores.
            p = end;
        }
        return rows;
    }

    /// <summary>
    /// A byte with both top bits set starts a two-byte pointer whose low 14 bits give an offset, so
    /// C0 0C jumps to offset 12, the question name. The caller's position moves only past the first
    /// pointer, since the rest of the name lives elsewhere; without one it moves past the closing
    /// zero. More than 16 jumps is treated as a loop, and the root name yields "".
    /// </summary>
    private static string ReadName(byte[] m, ref int p)
    {
        var labels = new List<string>();
        int jumps = 0, q = p;
        bool ptr = false;
        while (q < m.Length)
        {
            int len = m[q];
            if (len == 0) { q++; break; }
            if ((len & 0xC0) == 0xC0)
            {
                if (++jumps > 16) throw new IOException("DNS name loop");
                int target = ((len & 0x3F) << 8) | m[q + 1];
                if (!ptr) p = q + 2;
                ptr = true; q = target;
            }
            else { labels.Add(Encoding.ASCII.GetString(m, q + 1, len)); q += len + 1; }
        }
        if (!ptr) p = q;
        return string.Join('.', labels).ToLowerInvariant();
    }
}
