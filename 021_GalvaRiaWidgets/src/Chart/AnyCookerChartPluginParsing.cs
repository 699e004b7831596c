/*
 * Value-type layouts for parsing a script: a request carrying script, parameter, style and
 * instrument addresses, and a summary reporting parse facts plus pointer-and-count lists. Each
 * struct opens with Size and AbiVersion. The legacy pair repeats the current pair without three
 * trailing flags, so the legacy structs are smaller. Structs default to sequential layout, so
 * field order is memory order and reordering changes every later offset.
 */
using System;
using System.Text.Json;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Matches AnyCookerParseInfo field for field up to NeedRequestExtraData and lacks
/// HasAlertFunction, HasTradeFunction and HasFutureFunction.
/// </summary>
internal struct AnyCookerLegacyParseInfo
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public int MaxPeriod;
    public int MinPeriodCount;
    public int RecommendedWarmupBars;
    /// <summary>
    /// Yes/no values are int rather than bool, so each takes a fixed four bytes.
    /// </summary>
    public int HasBacktrackFunction;
    public int NeedRequestExtraData;
}

internal struct AnyCookerLegacyParseSummary
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    /// <summary>
    /// Embeds the legacy info by value, so every field after it sits earlier than in
    /// AnyCookerParseSummary.
    /// </summary>
    public AnyCookerLegacyParseInfo ParseInfo;
    /// <summary>
    /// Each IntPtr list below is paired with the count field that follows it.
    /// </summary>
    public IntPtr RequiredFields;
    public int RequiredFieldCount;
    public IntPtr ExtraKlineFields;
    public int ExtraKlineFieldCount;
    public IntPtr RealtimeFields;
    public int RealtimeFieldCount;
    public IntPtr DependFunctions;
    public int DependFunctionCount;
    public IntPtr OutputFieldMap;
    public int OutputFieldMapCount;
    public IntPtr CrossPeriods;
    public int CrossPeriodCount;
    public IntPtr CrossSecurities;
    public int CrossSecurityCount;
}

public struct AnyCookerParseInfo
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public int MaxPeriod;
    public int MinPeriodCount;
    public int RecommendedWarmupBars;
    public int HasBacktrackFunction;
    public int NeedRequestExtraData;
    public int HasAlertFunction;
    public int HasTradeFunction;
    public int HasFutureFunction;
}

public struct AnyCookerParseRequest
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
    /// <summary>
    /// Script, ParamsJson, StyleJson, Symbol and Market are raw addresses rather than managed
    /// strings.
    /// </summary>
    public IntPtr Script;
    public IntPtr ParamsJson;
    public IntPtr StyleJson;
    public int ScriptLanguage;
    public IntPtr Symbol;
    public IntPtr Market;
    public int PeriodRealId;
    public ulong ArtifactMask;
}

public struct AnyCookerParseSummary
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    /// <summary>
    /// Holds the full info with the three extra flags, so offsets from here on differ from the
    /// legacy summary.
    /// </summary>
    public AnyCookerParseInfo ParseInfo;
    public IntPtr RequiredFields;
    public int RequiredFieldCount;
    public IntPtr ExtraKlineFields;
    public int ExtraKlineFieldCount;
    public IntPtr RealtimeFields;
    public int RealtimeFieldCount;
    public IntPtr DependFunctions;
    public int DependFunctionCount;
    public IntPtr OutputFieldMap;
    public int OutputFieldMapCount;
    public IntPtr CrossPeriods;
    public int CrossPeriodCount;
    public IntPtr CrossSecurities;
    public int CrossSecurityCount;
}
