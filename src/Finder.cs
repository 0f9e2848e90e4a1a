/*
 * Builds a ranked list of likely email addresses for a person at a domain, entirely in memory.
 * Patterns cleans both names, reduces the domain to a bare lowercase host, then appends
 * local-parts in a fixed order, dropping empty and repeated results.
 */
namespace MailVet;

/// <summary>
/// Email finder: generates likely addresses for a person + domain. Pure offline logic.
/// </summary>
public static class Finder
{
    /// <summary>Candidate local-parts, most common pattern first.</summary>
    public static List<string> Patterns(string first, string last, string domain)
    {
        var f = Clean(first); var l = Clean(last);
        var d = (domain ?? "").Trim().ToLowerInvariant().TrimStart('@');
        if (d.StartsWith("http") && Uri.TryCreate(d, UriKind.Absolute, out var uri)) d = uri.Host;
        if (d.StartsWith("www.")) d = d[4..];
        var list = new List<string>();
        void add(string local)
        {
            if (local.Length == 0) return;
            var a = local + "@" + d;
            // Short names make patterns collide, e.g. first "j" and last "doe" give "j.doe" twice;
            // only the first stays.
            if (!list.Contains(a)) list.Add(a);
        }
        if (f.Length > 0 && l.Length > 0)
        {
            add(f + "." + l);           // jane.doe
            add(f);                     // jane
            add(f + l);                 // janedoe
            add(f[0] + l);              // jdoe
            add(f[0] + "." + l);        // j.doe
            add(f + l[0]);              // janed
            add(f + "." + l[0]);        // jane.d
            add(l + "." + f);           // doe.jane
            add(l + f);                 // doejane
            add(f + "_" + l);           // jane_doe
            add(f + "-" + l);           // jane-doe
            add(l);                     // doe
            add(l + f[0]);              // doej
            add(f[0] + l[0].ToString()); // jd
        }
        else add(f.Length > 0 ? f : l);
        return list;
    }

    private static string Clean(string s)
    {
        // FormD splits accented letters into a base letter plus a mark, and the filter below drops
        // marks, spaces and punctuation, so "José" becomes "jose" and "O'Brien" becomes "obrien".
        s = (s ?? "").Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var b = new System.Text.StringBuilder();
        foreach (var ch in s)
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) b.Append(ch);
        return b.ToString();
    }
}
