/*
 * Execution request layout whose fields through ArtifactMask repeat AnyCookerParseRequest in
 * order, followed by column data, bar count, run settings, data provider, a limits override and a
 * render cursor.
 */
using System;

namespace GalvaRia.Widgets.Chart;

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
    /// <summary>
    /// Int flag paired with RuntimeLimitsOverride; the struct itself is always present.
    /// </summary>
    public int HasRuntimeLimitsOverride;
    public long RenderCursorVersion;
    public long RenderCursorEndIndex;
    public int RenderCursorFlags;
    public int RenderReserved0;
    public IntPtr SymbolInfo;
}
