namespace GalvaRia.Model;

/// <summary>
/// A new nested condition order: its items and the nest type name.
/// </summary>
public class ConditionNestInsertArg
{
    public string InvestorId { get; set; }
    public string BrokerId { get; set; }
    public string NestType { get; set; }
    public List<ConditionInsertArg> Items { get; set; } = new();
}
