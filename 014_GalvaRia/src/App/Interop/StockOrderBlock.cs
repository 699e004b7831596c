namespace App.Interop;

using App.Core;
using GalvaRia.QuoteCore.Protocols;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Reads one stock order record of a V2 payload (business types 10204 and 10205). The offset
/// points at the record's 4-byte length; the record then holds the security (1-byte market id,
/// 15-byte ASCII code), a 4-byte order count and the orders, each a
/// <see cref="HxStockOrderRank2"/> followed by its m_nOrderLength 4-byte volumes. All numbers
/// are little-endian.
/// </summary>
internal sealed class StockOrderBlock
{
    private const int SecuritySize = 16;

    private readonly byte[] _data;
    private readonly int _start;
    private readonly int _end;
    private readonly int _orderCount;

    internal StockOrderBlock(byte[] data, int offset)
    {
        _data = data;
        if (!QuoteRecord.TryGetBounds(data, offset, SecuritySize, out _start, out _end))
        {
            return;
        }

        if (_end - _start >= SecuritySize + 4)
        {
            _orderCount = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(_start + SecuritySize));
        }
    }

    /// <summary>
    /// True for a record that names a security but holds no orders, and for an unreadable one.
    /// </summary>
    internal bool IsStockOrderWithoutDetail => _orderCount <= 0;

    internal unsafe bool TryReadSecurity(out byte market, out string code)
    {
        market = 0;
        code = string.Empty;
        if (_end == 0)
        {
            return false;
        }

        fixed (byte* source = _data)
        {
            code = BufferHelper.ReadStringUntil(source + _start + 1, Encoding.ASCII, SecuritySize - 1, 0xFF);
        }

        if (code.Length == 0)
        {
            return false;
        }

        market = _data[_start];
        return true;
    }

    /// <summary>
    /// The orders in record order; reading stops at the first one that does not fit.
    /// </summary>
    internal List<StockOrderData> GetStockOrders()
    {
        var orders = new List<StockOrderData>();
        if (IsStockOrderWithoutDetail || !TryReadSecurity(out var market, out var code))
        {
            return orders;
        }

        int headSize = System.Runtime.CompilerServices.Unsafe.SizeOf<HxStockOrderRank2>();
        int position = _start + SecuritySize + 4;
        for (int i = 0; i < _orderCount && _end - position >= headSize; i++)
        {
            var info = ByteArrayHelpers.ReadStruct<HxStockOrderRank2>(_data, position);
            position += headSize;
            if (info.m_nOrderLength < 0 || info.m_nOrderLength > (_end - position) / 4)
            {
                break;
            }

            var order = new StockOrderData { info = info, code = code, Market = market };
            for (int v = 0; v < info.m_nOrderLength; v++)
            {
                order.volumes.Add(BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(position)));
                position += 4;
            }

            orders.Add(order);
        }

        return orders;
    }
}
