/*
 * Orders arbitrage contracts by SortOrder, highest first, then by CreateTime, earliest first,
 * parsed in the "yyyy-MM-dd HH:mm:ss" format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalvaRia.Business;

public class ArbitrageContractComparer : IComparer<ArbitrageContract>
{
    public int Compare(ArbitrageContract x, ArbitrageContract y)
    {
        // A null on either side counts as equal.
        if (x == null || y == null)
        {
            return 0; // 处理 null 值
        }

        // 先按照自定义合约的排序字段进行比较
        int cmp = y.SortOrder.CompareTo(x.SortOrder);
        if (cmp != 0)
        {
            return cmp;
        }

        if (string.IsNullOrEmpty(x.CreateTime) || string.IsNullOrEmpty(y.CreateTime))
        {
            return 0;
        }

        // An unparsable x time sorts x first; only when x parses does an unparsable y sort y
        // first.
        if (!DateTime.TryParseExact(x.CreateTime, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.CurrentCulture, DateTimeStyles.None, out var dateTime1))
        {
            return -1;
        }

        if (!DateTime.TryParseExact(y.CreateTime, "yyyy-MM-dd HH:mm:ss",
                CultureInfo.CurrentCulture, DateTimeStyles.None, out var dateTime2))
        {
            return 1;
        }

        // 排序字段相同时按创建时间比较
        return DateTime.Compare(dateTime1, dateTime2);
    }
}
