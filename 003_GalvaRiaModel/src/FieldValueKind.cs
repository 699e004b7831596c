using System;

namespace GalvaRia.Model
{
    /// <summary>
    /// 字段值种类枚举。
    /// </summary>
    public enum FieldValueKind : byte
    {
        /// <summary>空值</summary>
        Null = 0,
        /// <summary>64 位整数</summary>
        Int64 = 1,
        /// <summary>双精度浮点数</summary>
        Double = 2,
        /// <summary>字符串</summary>
        String = 3,
        /// <summary>布尔值</summary>
        Bool = 4,
        /// <summary>日期时间</summary>
        DateTime = 5
    }
}
