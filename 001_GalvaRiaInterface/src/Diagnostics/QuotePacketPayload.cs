namespace GalvaRia.Interface.Diagnostics;

/// <summary>
/// 包体解析结果。
/// </summary>
public sealed class QuotePacketPayload
{
    /// <summary>
    /// Table 结构数据。
    /// </summary>
    public QuotePacketTablePayload? Table { get; init; }

    /// <summary>
    /// 原始字节。
    /// </summary>
    public byte[]? RawBytes { get; init; }

    /// <summary>
    /// 解析错误。
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// 纯文本内容。
    /// </summary>
    public string PlainText { get; init; } = string.Empty;

    /// <summary>
    /// Xml 内容。
    /// </summary>
    public string Xml { get; init; } = string.Empty;
}

/// <summary>
/// Table 结构数据。
/// </summary>
public sealed class QuotePacketTablePayload
{
    /// <summary>
    /// 列名字段，表格展示为表头。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<QuotePacketTableColumnPayload> Columns { get; init; } = [];

    /// <summary>
    /// 数据行。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<object?>> Rows { get; init; } = [];
}

/// <summary>
/// 表格列结构定义。
/// </summary>
public sealed class QuotePacketTableColumnPayload
{
    /// <summary>
    /// 列名字段。
    /// 什么场景下使用：表头原始字段名显示与字段复制。
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 表头显示名称。
    /// 什么场景下使用：表格表头直接展示，优先使用字典中文名；未解析时回退原始字段名。
    /// </summary>
    public string Header { get; init; } = string.Empty;

    /// <summary>
    /// 是否为时间列。
    /// 什么场景下使用：解析层确认该列的数据就是一个时间能被输出为该值时，需要给出该信号
    /// 后续可能需要进行时区转换，重新格式化等等,不适合交给用户自主识别
    /// </summary>
    public bool IsTimeColumn { get; init; }
}
