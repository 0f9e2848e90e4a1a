/*
 * Turns a file, in-memory text or pasted blob into a deduplicated list of addresses, and writes
 * verification results back out as CSV. Import bounds the file size and picks an encoding, then
 * ImportText chooses by extension between CSV parsing with email-column detection and a plain
 * regex scan. Both paths finish in Dedupe, which keeps Emails and Rows aligned by index, because
 * Export pairs a Job's Emails, Rows and Results position by position.
 */
using System.Text.RegularExpressions;

namespace MailVet;

/// <summary>The parsed source list. Rows & Header are empty for text sources.</summary>
public sealed class ImportedList
{
    /// <summary>
    /// For CSV sources Rows[i] is the original row that Emails[i] was taken from; text sources
    /// leave it empty.
    /// </summary>
    public List<string[]> Rows { get; set; } = new();
    public string[] Header { get; set; } = Array.Empty<string>();
    public int EmailCol { get; set; } = -1;
    public List<string> Emails { get; set; } = new();   // every candidate found, in file order
    public string File { get; set; } = "";
    public char Delimiter { get; set; } = ',';
    public int Duplicates { get; set; }                // removed during import
    public int Empty { get; set; }                     // rows with no recoverable email
}

/// <summary>Smart list import: finds the email column, dedupes (Gmail dot/alias-aware), exports.</summary>
public static class ListTools
{
    /// <summary>Every email appearing anywhere in free text.</summary>
    public static readonly Regex EmailRx = new(
        @"[A-Za-z0-9._%+'\-]+@[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)+",
        RegexOptions.Compiled);

    /// <summary>
    /// The first entry is the address column itself, omitted when source rows already carry it.
    /// </summary>
    private static readonly string[] Cols = {
        "email","status","score","reason","did_you_mean","disposable","role","free",
        "catch_all","provider","mx","smtp_code","engine","checked_at"};

    public const long MaxBytes = 200L * 1024 * 1024;   // 200 MB

    public static ImportedList Import(string path, bool smartDedupe)
    {
        // Size is checked before the whole file is read into memory; the limit is 209,715,200
        // bytes.
        if (new FileInfo(path).Length > MaxBytes)
            throw new InvalidDataException("the file is larger than 200 MB");
        return ImportText(Path.GetFileName(path), System.IO.File.ReadAllText(path, DetectEncoding(path)), smartDedupe);
    }

    /// <summary>Import from in-memory text.</summary>
    public static ImportedList ImportText(string name, string text, bool smartDedupe)
    {
        var ext = Path.GetExtension(name ?? "").ToLowerInvariant();
        // A null or extensionless name falls to the free-text scan, and a blank name is shown as
        // "List".
        var list = (ext == ".csv" || ext == ".tsv") ? FromCsv(text ?? "") : FromText(text ?? "");
        list.File = string.IsNullOrWhiteSpace(name) ? "List" : Path.GetFileName(name);
        Dedupe(list, smartDedupe);
        return list;
    }

    /// <summary>Import from a pasted blob — a CSV/TSV snippet or loose emails.</summary>
    public static ImportedList FromPaste(string text, bool smartDedupe)
    {
        // Pasted text is always scanned for addresses, so a pasted CSV keeps none of its other
        // columns.
        var list = FromText(text ?? "");
        list.File = "Pasted list";
        Dedupe(list, smartDedupe);
        return list;
    }

    // Excel "Unicode Text" / CSV saved from Excel is UTF-16 LE/BE — decoding it as UTF-8 would
    // hide NUL bytes between characters.
    private static System.Text.Encoding DetectEncoding(string path)
    {
        using var fs = System.IO.File.OpenRead(path);
        var bom = new byte[3];
        // Only the first two bytes decide; anything without a UTF-16 byte order mark is read as
        // UTF-8.
        int n = fs.Read(bom, 0, 3);
        if (n >= 2 && bom[0] == 0xFF && bom[1] == 0xFE) return System.Text.Encoding.Unicode;           // UTF-16 LE
        if (n >= 2 && bom[0] == 0xFE && bom[1] == 0xFF) return System.Text.Encoding.BigEndianUnicode;  // UTF-16 BE
        return new System.Text.UTF8Encoding(false);
    }

    // --- Plain text / messy list (rescues mis-extensioned CSVs like ";"-separated address dumps) ---

    private static ImportedList FromText(string text)
    {
        var l = new ImportedList();
        foreach (Match m in EmailRx.Matches(text))
            l.Emails.Add(m.Value.Trim('.', '\''));
        return l;
    }

    // --- CSV / TSV ---

    private static ImportedList FromCsv(string text)
    {
        var l = new ImportedList();
        var first = text.Split('\n', 2)[0];
        // The delimiter is whichever candidate appears most in the first line; the sort is stable,
        // so ties, including a line with none, go to the comma.
        l.Delimiter = new[] { ',', ';', '\t', '|' }.OrderByDescending(c => first.Count(x => x == c)).First();
        var rows = ParseCsv(text, l.Delimiter);
        if (rows.Count == 0) return l;

        // Find the email column by sampling the first 100 rows.
        int cols = rows.Max(r => r.Length);
        var hits = new int[cols];
        foreach (var row in rows.Take(100))
            for (int c = 0; c < row.Length; c++)
                if (EmailRx.IsMatch(row[c])) hits[c]++;
        l.EmailCol = Array.IndexOf(hits, hits.Max());
        // With no match in the sample, the whole text is rescanned as free text and the CSV layout
        // is discarded.
        if (hits.Max() == 0) return FromText(text);   // no email column at all

        // The first row counts as a header only when its email cell holds no address; otherwise
        // "Column 1" and onward are generated.
        bool hasHeader = !EmailRx.IsMatch(rows[0].ElementAtOrDefault(l.EmailCol) ?? "");
        l.Header = hasHeader ? rows[0] : Enumerable.Range(1, cols).Select(i => "Column " + i).ToArray();

        foreach (var row in rows.Skip(hasHeader ? 1 : 0))
        {
            var m = EmailRx.Match(row.ElementAtOrDefault(l.EmailCol) ?? "");
            if (!m.Success) { l.Empty++; continue; }   // counted, not kept
            l.Rows.Add(row);
            l.Emails.Add(m.Value);
        }
        return l;
    }

    /// <summary>RFC-4180-ish parser: quoted fields, escaped quotes, any delimiter.</summary>
    public static List<string[]> ParseCsv(string text, char d)
    {
        var rows = new List<string[]>();
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool q = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Inside quotes, delimiters and line breaks are literal, and a doubled quote becomes
            // one quote character.
            if (q)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                    else q = false;
                }
                else cur.Append(c);
            }
            else if (c == '"') q = true;
            else if (c == d) { fields.Add(cur.ToString()); cur.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one break, and a lone CR also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                fields.Add(cur.ToString()); cur.Clear();
                // Blank lines produce a single empty field and are skipped.
                if (fields.Count > 1 || fields[0].Length > 0) rows.Add(fields.ToArray());
                fields = new List<string>();
            }
            else cur.Append(c);
        }
        fields.Add(cur.ToString());
        if (fields.Count > 1 || fields[0].Length > 0) rows.Add(fields.ToArray());
        return rows;
    }

    // --- Dedupe ---

    private static void Dedupe(ImportedList l, bool smart)
    {
        var seen = new HashSet<string>();
        var emails = new List<string>();
        var rows = new List<string[]>();
        for (int i = 0; i < l.Emails.Count; i++)
        {
            var e = l.Emails[i].Trim();
            // Only the first occurrence of each key survives; later ones only raise Duplicates.
            if (!seen.Add(Canonical(e, smart))) { l.Duplicates++; continue; }
            emails.Add(e);
            // Rows[i] belongs to Emails[i], so the kept row is copied alongside; text sources have
            // no rows to copy.
            if (l.Rows.Count > i) rows.Add(l.Rows[i]);
        }
        l.Emails = emails;
        if (l.Rows.Count > 0) l.Rows = rows;
    }

    /// <summary>Dedupe key. Smart mode strips Gmail/Googlemail dots, +tags and the googlemail
    /// alias — those all land in the same mailbox. Output keeps the address the file used.</summary>
    public static string Canonical(string email, bool smart)
    {
        var e = email.Trim().ToLowerInvariant();
        if (!smart) return e;
        int at = e.LastIndexOf('@');
        if (at <= 0) return e;
        var local = e[..at]; var dom = e[(at + 1)..];
        int plus = local.IndexOf('+');
        if (plus > 0) local = local[..plus];
        if (dom == "gmail.com" || dom == "googlemail.com") { local = local.Replace(".", ""); dom = "gmail.com"; }
        return local + "@" + dom;
    }

    // --- Export ---

    /// <summary>Writes a report CSV. statuses = null → all rows.</summary>
    public static int Export(string path, Job job, HashSet<string>? statuses)
    {
        var sb = new System.Text.StringBuilder();
        // Source columns are reused only when each row pairs with its address; the result columns
        // then get an "mv_" prefix.
        bool hasSrcCols = job.Header.Length > 0 && job.Rows.Count == job.Emails.Count;
        var cols = new List<string>();
        if (hasSrcCols) cols.AddRange(job.Header);
        cols.AddRange(hasSrcCols ? Cols.Skip(1).Select(c => "mv_" + c) : Cols);
        sb.AppendLine(string.Join(",", cols.Select(Esc)));

        int n = 0;
        for (int i = 0; i < job.Emails.Count; i++)
        {
            // A missing result counts as "pending", and the status filter applies to that value
            // too.
            var r = job.Results.Count > i ? job.Results[i] : null;
            string status = r?.status ?? "pending";
            if (statuses != null && !statuses.Contains(status)) continue;

            var row = new List<string>();
            if (hasSrcCols) row.AddRange(job.Rows[i]);
            else row.Add(job.Emails[i]);
            // MX hosts are joined by spaces, and checked_at is Unix seconds shown in local time,
            // left blank when zero.
            row.AddRange(new[] { status, r?.score.ToString() ?? "", r?.reason ?? "", r?.did_you_mean ?? "",
                B(r?.disposable), B(r?.role), B(r?.free), B(r?.catch_all),
                r?.provider ?? "", r == null ? "" : string.Join(" ", r.mx_hosts.Select(m => m.host)),
                r?.smtp?.ToString() ?? "", r?.source ?? "",
                r == null || r.at == 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(r.at).ToLocalTime().ToString("yyyy-MM-dd HH:mm") });
            sb.AppendLine(string.Join(",", row.Select(Esc)));
            n++;
        }
        // The UTF-8 encoding is created with a byte order mark; the return is the number of data
        // rows written, header excluded.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
        return n;
    }

    private static string B(bool? b) => b is null ? "" : b.Value ? "yes" : "no";
    private static string Esc(string s)
    {
        s ??= "";
        // Cells starting with =, +, -, @, tab or CR get a leading apostrophe so spreadsheets show
        // them as text, e.g. "=SUM(A1)" becomes "'=SUM(A1)".
        if (s.Length > 0 && "=+-@\t\r".IndexOf(s[0]) >= 0) s = "'" + s;   // CSV formula injection
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
