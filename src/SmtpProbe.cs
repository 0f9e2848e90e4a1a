using System.Diagnostics; using System.IO; using System.Net; using System.Net.Sockets; using System.Text;

namespace MailVet;

/// <summary>
/// CatchAll is null when it was not determined.
/// </summary>
public sealed record SmtpProbe(string Mx, int Code, string Stage, bool? CatchAll, string Raw);
