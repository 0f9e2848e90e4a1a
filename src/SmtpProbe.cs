/*
 * Immutable record of five fields: Mx, Code, Stage, nullable CatchAll, Raw.
 */
namespace MailVet;

public sealed record SmtpProbe(string Mx, int Code, string Stage, bool? CatchAll, string Raw);
