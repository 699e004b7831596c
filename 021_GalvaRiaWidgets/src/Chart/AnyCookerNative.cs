/*
 * Blittable mirrors of native engine structures for engine options, runtime limits, parse and
 * execute requests and their results. Sequential layout means field order and field types fix
 * every byte offset. Every struct except the session id begins with Size and AbiVersion and
 * carries reserved words. Pointer data travels as IntPtr fields, and flags are int rather than
 * bool because bool is not blittable. Adding, removing or reordering a field shifts every later
 * offset, so the layout must stay exactly as the native side expects.
 */
using System;
using System.Runtime.InteropServices;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Size = 64 reserves 64 bytes although only one byte field is declared. This gives a fixed opaque
/// buffer that AnyCookerEngineOptions embeds inline.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
public struct AnyCookerStrategySessionId
{
    private byte _element0;
}

/// <summary>
/// Engine options and execute requests both embed these limits by value, so any change here shifts
/// offsets in both of those structs.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerRuntimeLimits
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public long MaxMemoryBytes;
    public long MaxInstructionsPerBar;
    public long MaxStackDepth;
    public long MaxSeriesSize;
    public long MaxSeriesCount;
    public long MaxWallTimeMs;
}

[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerEngineOptions
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    public AnyCookerRuntimeLimits DefaultLimits;
    public int EnableHithinkOptimization;
    public int StrategyExecutionMode;
    public AnyCookerStrategySessionId StrategySessionId;
}

/// <summary>
/// The execute request embeds this handle by value, and VTable is carried only as a raw pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerDataProviderHandle
{
    public int Size;
    public int AbiVersion;
    public IntPtr VTable;
    public int ThreadSafe;
    public int Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;
}

/// <summary>
/// Columns and NumColumns form a pointer and count pair. The override limits come with
/// HasRuntimeLimitsOverride as a separate int flag, because an embedded struct field cannot itself
/// be null.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerExecuteRequest
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
    public IntPtr Script;
    public IntPtr ParamsJson;
    public IntPtr StyleJson;
    public int ScriptLanguage;
    public IntPtr Symbol;
    public IntPtr Market;
    public int PeriodRealId;
    public ulong ArtifactMask;
    public IntPtr Columns;
    public int NumColumns;
    public int Bars;
    public int RunMode;
    public int ExecuteFlags;
    public AnyCookerDataProviderHandle DataProvider;
    public AnyCookerRuntimeLimits RuntimeLimitsOverride;
    public int HasRuntimeLimitsOverride;
    public long RenderCursorVersion;
    public long RenderCursorEndIndex;
    public int RenderCursorFlags;
    public int RenderReserved0;
    public IntPtr SymbolInfo;
}

[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerResultStats
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    public double CompileDurationMs;
    public double RunDurationMs;
    public long RowCount;
    public long ProcessedBarBegin;
    public long ProcessedBarCount;
    public int OutputCount;
    public int AlertEventCount;
    public int TradeSignalCount;
    public int StrategyOrderIntentCount;
    public int EventModeApplied;
    public int ReservedFlags;
    public ulong ArtifactMask;
    public long RenderBaseVersion;
    public long RenderNextVersion;
    public int RenderMode;
    public int RenderBarAction;
    public long ReplacedBarIndex;
    public long PreviousResultId;
    public ulong ReservedV7;
}

[StructLayout(LayoutKind.Sequential)]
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

[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerParseRequest
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    public ulong Reserved2;
    public ulong Reserved3;
    public IntPtr Script;
    public IntPtr ParamsJson;
    public IntPtr StyleJson;
    public int ScriptLanguage;
    public IntPtr Symbol;
    public IntPtr Market;
    public int PeriodRealId;
    public ulong ArtifactMask;
}

/// <summary>
/// Each IntPtr list is paired with the int count that follows it, such as RequiredFields with
/// RequiredFieldCount, and ParseInfo is embedded by value.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AnyCookerParseSummary
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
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

/// <summary>
/// There are two profile kinds; Candle is zero and so is the default value.
/// </summary>
public enum ChartIndicatorProfileKind
{
    Candle,
    Trend,
}
