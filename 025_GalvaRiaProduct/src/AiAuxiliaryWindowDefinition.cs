using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalvaRia.Product;

/// <summary>
/// 辅助窗口角色定义：AI 宿主按 window.create 的 role 查找，决定默认尺寸、标题、每个账号周期的数量上限、
/// 工作台页面 id、是否抢焦点，以及 initialData 中哪一项必填并作为复用同一窗口的实例键。
/// 未列出的角色没有定义，宿主不会为其建窗。
/// </summary>
public sealed record AiAuxiliaryWindowDefinition(
    string Role,
    int Width,
    int Height,
    string? DefaultTitle = null,
    int? MaxPerEpoch = null,
    string? WorkbenchPageId = null,
    bool ShowActivated = true,
    string? InstanceKeyProperty = null,
    string? FixedInstanceKey = null)
{
    private const int MaxInstanceKeyLength = 256;

    /// <summary>
    /// The assistant window carries one chat session (initialData.sessionId) and only one may be
    /// open per account epoch; widget and notification popups carry a workbench presentation
    /// (initialData.presentationId); settings is a single window that a second request reuses.
    /// </summary>
    public static IReadOnlyList<AiAuxiliaryWindowDefinition> All { get; } = Array.AsReadOnly(new[]
    {
        new AiAuxiliaryWindowDefinition("secondary", 960, 720),
        new AiAuxiliaryWindowDefinition("settings", 880, 640, FixedInstanceKey: "settings"),
        new AiAuxiliaryWindowDefinition("assistant", 420, 720, MaxPerEpoch: 1, InstanceKeyProperty: "sessionId"),
        new AiAuxiliaryWindowDefinition("widget-popup", 480, 360, WorkbenchPageId: "workbench", InstanceKeyProperty: "presentationId"),
        new AiAuxiliaryWindowDefinition("notification-popup", 360, 160, WorkbenchPageId: "workbench", ShowActivated: false, InstanceKeyProperty: "presentationId")
    });

    /// <summary>按角色查找定义，角色区分大小写；未知或空角色返回 null。</summary>
    public static AiAuxiliaryWindowDefinition? Find(string? role)
        => string.IsNullOrEmpty(role) ? null : All.FirstOrDefault(item => string.Equals(item.Role, role, StringComparison.Ordinal));

    /// <summary>
    /// Checks the request's initialData for this role and derives the instance key. A role with an
    /// instance-key property needs that property as a non-empty string of at most 256 characters;
    /// otherwise the request is refused. Other roles accept any (already validated) data.
    /// </summary>
    public bool TryAdmitInitialData(JsonElement? initialData, out string? instanceKey)
    {
        instanceKey = FixedInstanceKey;
        if (InstanceKeyProperty is null)
        {
            return true;
        }

        if (initialData is not { ValueKind: JsonValueKind.Object } data
            || !data.TryGetProperty(InstanceKeyProperty, out var value)
            || value.ValueKind != JsonValueKind.String
            || value.GetString() is not { Length: > 0 and <= MaxInstanceKeyLength } key)
        {
            return false;
        }

        instanceKey = key;
        return true;
    }
}
