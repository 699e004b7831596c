using System;
using System.Collections.Generic;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Dsh 表格动作：组件编号由命令传入。
/// </summary>
internal sealed record DshTableAction(
    string Action,
    string ComponentId,
    string? Code = null,
    string? Market = null,
    string? Field = null,
    int Pages = 0,
    bool Ascending = false,
    int Width = 0)
{
}

/// <summary>
/// 一次表格动作的执行结果。
/// </summary>
internal sealed record DshTableResult(string Error, int? FirstRow = null);

/// <summary>
/// 表格字段的公共描述。
/// </summary>
internal sealed record DshHeaderField(int Id, string Key, string Name, int Width);

/// <summary>
/// 表格当前字段，以及字段目录里的全部字段。
/// </summary>
internal sealed record DshHeaderSnapshot(
    IReadOnlyList<DshHeaderField> Fields,
    IReadOnlyList<DshHeaderField> Catalog,
    int StructuralCount = 0);

/// <summary>
/// 当前页绑定的证券。
/// </summary>
internal sealed record DshRuntimeSecurity(
    string Market,
    string Code,
    string Name,
    string AssetType);

/// <summary>
/// 页面运行时快照。
/// security 是可选字段，可为 null。
/// </summary>
internal sealed record DshRuntimeContext(
    long Revision,
    DateTimeOffset ChangedAt,
    string PageKey,
    IReadOnlyList<string> PagePath,
    DshRuntimeSecurity? Security,
    IReadOnlyList<string> Widgets);
