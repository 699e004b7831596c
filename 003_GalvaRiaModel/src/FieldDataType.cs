using System;

namespace GalvaRia.Model
{
    /// <summary>
    /// 字段数据类型枚举。
    /// </summary>
    public enum FieldDataType
    {
        /// <summary>整数</summary>
        Integer = 0,
        /// <summary>浮点数</summary>
        Floating = 1,
        /// <summary>布尔值</summary>
        Boolean = 2,
        /// <summary>文本</summary>
        Text = 3,
        /// <summary>用户自定义类型</summary>
        UserDefined = 4,
        /// <summary>金额</summary>
        Money = 5
    }
}
