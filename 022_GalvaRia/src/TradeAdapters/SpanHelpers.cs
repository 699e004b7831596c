/*
 * Reinterprets a reference to one value as a span or element reference of another type through
 * Unsafe.As, without copying; callers must keep length and index within the memory behind the
 * source.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TradeAdapters;

/// <summary>
/// 按目标元素类型重新解释内存的辅助方法。
/// </summary>
internal sealed class SpanHelpers
{
    internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
        => MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);

    internal static ref TTo GetRefAt<TFrom, TTo>(ref TFrom source, int index)
        => ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), index);
}
