namespace GalvaRia.Capabilities;

/// <summary>
/// 客户端能力注册表。
/// </summary>
/// <remarks>注册表管理 AI 可调度的客户端能力，保证能力标识唯一，供 MCP 工具和内部能力调用共同使用。</remarks>
public sealed class CapabilityRegistry : Interface.Capabilities.ICapabilityRegistry
{
    /// <summary>
    /// 能力集合。
    /// </summary>
    private readonly IReadOnlyList<Interface.Capabilities.IClientCapability> _capabilities;

    /// <summary>
    /// 能力标识索引。
    /// </summary>
    private readonly IReadOnlyDictionary<string, Interface.Capabilities.IClientCapability> _capabilityMap;

    /// <summary>
    /// 初始化客户端能力注册表。
    /// </summary>
    /// <param name="capabilities">能力实例集合。</param>
    public CapabilityRegistry(IEnumerable<Interface.Capabilities.IClientCapability> capabilities)
    {
        // The input is materialised once, so GetAll and the id map share the same instances and
        // the source sequence is not enumerated again.
        _capabilities = capabilities.ToArray();
        // Ids compare case-insensitively. Two capabilities whose ids differ only by case make
        // ToDictionary throw, so a duplicate id fails at construction.
        _capabilityMap = _capabilities.ToDictionary(item => item.Descriptor.Id, item => item, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 获取全部能力。
    /// </summary>
    /// <returns>能力集合。</returns>
    public IReadOnlyList<Interface.Capabilities.IClientCapability> GetAll()
    {
        return _capabilities;
    }

    /// <summary>
    /// 按标识查询能力。
    /// </summary>
    /// <param name="capabilityId">能力标识。</param>
    /// <returns>能力实例；不存在时返回空。</returns>
    public Interface.Capabilities.IClientCapability? Find(string capabilityId)
    {
        return _capabilityMap.TryGetValue(capabilityId, out var capability) ? capability : null;
    }
}
