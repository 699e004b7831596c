/*
 * Carries request settings with defaults. PeriodsCsv takes several comma-separated periods, and
 * SortDirection is a plain string defaulting to desc.
 */
using System.ComponentModel;
namespace GalvaRia.Capabilities.Market;

public sealed class MarketFactorSelectCapabilityRequest
{
    public string Universe { get; set; } = "main";
    [Description("逗号分隔周期，例如 1d,5m")]
    public string PeriodsCsv { get; set; } = "1d";
    public int Count { get; set; } = 60;
    public int TopN { get; set; } = 20;
    public int MaxContracts { get; set; } = 120;
    /// <summary>
    /// ConditionsJson, ScoreFormula and FieldsCsv default to empty strings rather than null.
    /// </summary>
    public string ConditionsJson { get; set; } = string.Empty;
    public string ScoreFormula { get; set; } = string.Empty;
    public string SortDirection { get; set; } = "desc";
    public string FieldsCsv { get; set; } = string.Empty;
}
