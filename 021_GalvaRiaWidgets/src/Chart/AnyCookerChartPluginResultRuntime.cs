/*
 * Two header-prefixed value layouts: statistics for a run, covering compile and run timings, row
 * and processed-bar ranges, event counts and render versioning, and a set of runtime caps on
 * memory, instructions per bar, stack depth, series and wall time.
 */
namespace GalvaRia.Widgets.Chart;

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

/// <summary>
/// Embedded by value in AnyCookerExecuteRequest as RuntimeLimitsOverride.
/// </summary>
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
