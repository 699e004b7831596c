/*
 * Engine options with default runtime limits, integer settings for Garnonex optimization and
 * strategy execution mode, and a 64-byte inline buffer that holds the strategy session id.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalvaRia.Widgets.Chart;

public struct AnyCookerEngineOptions
{
    public int Size;
    public int AbiVersion;
    public ulong Reserved0;
    public ulong Reserved1;
    public AnyCookerRuntimeLimits DefaultLimits;
    public int EnableGarnonexOptimization;
    public int StrategyExecutionMode;
    public SessionIdBuffer StrategySessionId;

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    [UnsafeValueType]
    public struct SessionIdBuffer
    {
        public byte FixedElementField;
    }
}
