namespace GalvaRia.Interface.Quote;

/// <summary>
/// Today's market sign: the outlook text, what is good and bad to do, and the daily quote. Each
/// is empty when its source did not answer.
/// </summary>
public sealed record DailySignSnapshot(string Outlook, string Good, string Bad, string Quote);
