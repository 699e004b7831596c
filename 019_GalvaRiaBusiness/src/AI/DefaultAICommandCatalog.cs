/*
 * Builds the list of AI tool descriptors offered to agents by merging two sources: capabilities
 * from the injected registry and descriptors from the static AICommandRegistry. List and Find
 * consult capabilities first, so a capability and a static entry with the same name yield one
 * descriptor carrying the capability's metadata. Every descriptor returned is a fresh clone that
 * passes through ApplyCapabilityMetadata and then ApplyExternalMetadataDefaults, which fill in
 * schemas, title, risk, scopes, client profiles and component tags. Names blocked by
 * CapabilityCatalog are left out of both paths.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Business.AI.Capabilities;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Business.AI;

/// <summary>
/// 聚合 Capability Kernel 与静态工具注册表。
/// IClientCapability 是所有工具的唯一真实来源；同名静态工具会被能力上下文覆盖。
/// </summary>
public sealed class DefaultAICommandCatalog : IAICommandCatalog
{
    /// <summary>
    /// Titles derived from the description are cut to this many characters; an explicitly set title
    /// is only trimmed, never shortened.
    /// </summary>
    private const int ToolTitleMaxLength = 40;
    private readonly ICapabilityRegistry _capabilityRegistry;

    public DefaultAICommandCatalog(ICapabilityRegistry capabilityRegistry)
    {
        _capabilityRegistry = capabilityRegistry
            ?? throw new ArgumentNullException(nameof(capabilityRegistry));
    }

    public IReadOnlyList<AICommandDescriptor> List()
    {
        var result = new List<AICommandDescriptor>();
        // Case-insensitive, so a static tool named "Market.Quote" counts as a duplicate of a
        // capability named "market.quote" and is skipped.
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var capability in _capabilityRegistry.GetAll())
        {
            // Blocked capabilities are left out entirely, and the static pass below does not add
            // them back, because it skips blocked names as well.
            if (CapabilityCatalog.IsAgentExecutionBlocked(capability.Descriptor.Id))
                continue;

            var descriptor = BuildDescriptorFromCapability(capability);
            result.Add(descriptor);
            added.Add(descriptor.Name);
        }

        // Static entries are added after all capabilities, so the result keeps the registry's
        // order for capabilities, followed by the static order for the rest.
        foreach (var descriptor in AICommandRegistry.ListDescriptors())
        {
            if (added.Contains(descriptor.Name)
                || CapabilityCatalog.IsAgentExecutionBlocked(descriptor.Name))
                continue;

            result.Add(ApplyCapabilityMetadata(descriptor));
            added.Add(descriptor.Name);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Uses the same precedence as List: the blocked check runs on the requested name, then the
    /// capability registry wins over the static registry, and the result is null when neither has
    /// the name.
    /// </summary>
    public AICommandDescriptor? Find(string name)
    {
        if (CapabilityCatalog.IsAgentExecutionBlocked(name))
            return null;

        var capability = _capabilityRegistry.Find(name);
        if (capability is not null)
            return BuildDescriptorFromCapability(capability);

        var descriptor = AICommandRegistry.FindDescriptor(name);
        return descriptor is null ? null : ApplyCapabilityMetadata(descriptor);
    }

    private AICommandDescriptor BuildDescriptorFromCapability(
        IClientCapability capability)
    {
        var capabilityDescriptor = capability.Descriptor;
        // A static descriptor with the capability's id is reused as the base so its hand-written
        // fields, such as title or scopes, survive; otherwise a minimal capability-backed
        // descriptor is created.
        var existing = AICommandRegistry.FindDescriptor(
            capabilityDescriptor.Id);

        var descriptor = existing ?? new AICommandDescriptor
        {
            Name = capabilityDescriptor.Id,
            CapabilityId = capabilityDescriptor.Id,
            IsCapabilityBacked = true,
        };

        return ApplyCapabilityMetadata(descriptor);
    }

    private AICommandDescriptor ApplyCapabilityMetadata(
        AICommandDescriptor descriptor)
    {
        // Working on a clone keeps the descriptors held by AICommandRegistry unchanged across
        // calls; the list properties are shared by reference but are only ever replaced here, not
        // modified.
        var cloned = Clone(descriptor);
        // The capability is looked up by the descriptor's name, so a static tool whose name
        // matches a capability id is upgraded to capability-backed here.
        var capability = _capabilityRegistry.Find(cloned.Name);

        if (capability is null)
            return ApplyExternalMetadataDefaults(cloned);

        var capabilityDescriptor = capability.Descriptor;
        cloned.CapabilityId = capabilityDescriptor.Id;
        cloned.IsCapabilityBacked = true;
        cloned.Category = capabilityDescriptor.Category;
        cloned.RiskLevel = capabilityDescriptor.Risk.ToString();
        // Any risk other than ReadOnly counts as mutating, and IsReadOnly is kept as its exact
        // inverse.
        cloned.IsMutating = capabilityDescriptor.Risk
            != CapabilityRisk.ReadOnly;
        cloned.IsReadOnly = !cloned.IsMutating;
        cloned.RequiresUserConfirmation =
            capabilityDescriptor.RequiresConfirmation;
        cloned.ExposureKind = capabilityDescriptor.ExposureKind;
        cloned.RequiresExplicitSecurityTarget = capabilityDescriptor.RequiresExplicitSecurityTarget;
        cloned.Description = capabilityDescriptor.Description;
        // The input schema is always regenerated from the capability's request type, replacing
        // whatever the static descriptor carried.
        cloned.InputSchema = CapabilityInputSchemaGenerator.Generate(
            capability.RequestType,
            cloned.IsMutating);

        // The output schema and examples are replaced only when the capability supplies non-empty
        // values; otherwise the static descriptor's values stay.
        if (!string.IsNullOrWhiteSpace(capabilityDescriptor.OutputSchema))
            cloned.OutputSchema = capabilityDescriptor.OutputSchema!;

        if (capabilityDescriptor.Examples is { Count: > 0 })
            cloned.Examples = capabilityDescriptor.Examples;

        return ApplyExternalMetadataDefaults(cloned);
    }

    private static AICommandDescriptor ApplyExternalMetadataDefaults(
        AICommandDescriptor descriptor)
    {
        // Recomputed here because static-only descriptors never pass through the capability branch
        // that sets it.
        descriptor.IsReadOnly = !descriptor.IsMutating;

        // Fallback schemas apply only to capability-backed tools; a mutating tool's fallback input
        // schema still declares the optional confirmMutatingTool boolean.
        if (descriptor.IsCapabilityBacked && IsEmptyObjectSchema(descriptor.InputSchema))
        {
            descriptor.InputSchema = descriptor.IsMutating
                ? "{\"type\":\"object\",\"properties\":{\"confirmMutatingTool\":{\"type\":\"boolean\"}},\"required\":[]}"
                : "{\"type\":\"object\",\"properties\":{}}";
        }

        if (descriptor.IsCapabilityBacked && IsEmptyObjectSchema(descriptor.OutputSchema))
            descriptor.OutputSchema = "{\"type\":\"object\",\"properties\":{}}";

        if (descriptor.IsCapabilityBacked && string.IsNullOrWhiteSpace(descriptor.Description))
            descriptor.Description = descriptor.Name;

        if (descriptor.IsCapabilityBacked && string.IsNullOrWhiteSpace(descriptor.RiskLevel))
            descriptor.RiskLevel = descriptor.IsMutating ? "UiMutation" : "ReadOnly";

        // Example: a blank title with the description "查询行情。返回最新报价" becomes "查询行情" through
        // ResolveToolTitle.
        descriptor.Title = string.IsNullOrWhiteSpace(descriptor.Title)
            ? ResolveToolTitle(descriptor)
            : descriptor.Title.Trim();

        // 已有显式元数据时不再覆盖。
        if (descriptor.RequiredScopes.Count > 0
            && descriptor.RecommendedClientProfiles.Count > 0
            && descriptor.ComponentTags.Count > 0)
        {
            // This early return also skips the LocalOnly-to-RemoteReadOnly promotion below, so
            // that promotion happens only when at least one of the three lists was empty.
            return descriptor;
        }

        var groupKey = ResolveToolGroupKey(descriptor);
        var scope = ResolveScope(descriptor, groupKey);
        var profiles = ResolveProfiles(descriptor, groupKey);
        var componentTags = ResolveComponentTags(descriptor, groupKey);

        // Each list is filled independently: an explicitly set list is kept even when the others
        // are derived from the group key.
        descriptor.RequiredScopes =
            descriptor.RequiredScopes.Count > 0 ? descriptor.RequiredScopes : [scope];
        descriptor.RecommendedClientProfiles =
            descriptor.RecommendedClientProfiles.Count > 0
                ? descriptor.RecommendedClientProfiles
                : profiles;
        descriptor.ComponentTags =
            descriptor.ComponentTags.Count > 0
                ? descriptor.ComponentTags
                : componentTags;
        // A read-only tool marked LocalOnly is promoted to RemoteReadOnly; any other mode, and
        // every mutating tool, keeps its value.
        descriptor.ExternalExposureMode =
            descriptor.ExternalExposureMode == "LocalOnly"
            && descriptor.IsReadOnly
                ? "RemoteReadOnly"
                : descriptor.ExternalExposureMode;

        return descriptor;
    }

    /// <summary>
    /// Treats null, whitespace and a bare "{}" (after trimming) as empty; "{ }" with an inner space
    /// does not count as empty.
    /// </summary>
    private static bool IsEmptyObjectSchema(string? schema)
    {
        return string.IsNullOrWhiteSpace(schema)
            || string.Equals(schema.Trim(), "{}", StringComparison.Ordinal);
    }

    private static string ResolveToolTitle(AICommandDescriptor descriptor)
    {
        var text = descriptor.Description.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return descriptor.Name;

        // Only the full-width '。' ends a sentence; an index of 0, meaning the text starts with it,
        // leaves the whole text as the candidate.
        var firstSentenceEnd = text.IndexOf('。');
        var candidate = firstSentenceEnd > 0
            ? text[..firstSentenceEnd].Trim()
            : text;

        // Example: a 55-character first sentence is cut to its first 40 characters and then
        // trimmed, so the result can be shorter than 40.
        return candidate.Length <= ToolTitleMaxLength
            ? candidate
            : candidate[..ToolTitleMaxLength].Trim();
    }

    /// <summary>
    /// Maps a name to a group by its dot prefix, compared case-insensitively; the first matching
    /// branch wins, and unmatched names get null, which the resolvers below map to generic client
    /// defaults.
    /// </summary>
    private static string? ResolveToolGroupKey(AICommandDescriptor descriptor)
    {
        var name = descriptor.Name ?? string.Empty;

        if (name.StartsWith("context.", StringComparison.OrdinalIgnoreCase))
            return "context";
        if (name.StartsWith("market.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("indicator.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("quote.", StringComparison.OrdinalIgnoreCase))
            return "market";
        if (name.StartsWith("layout.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("widget.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("workspace.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "layout.add-widget", StringComparison.OrdinalIgnoreCase))
            return "workspace";
        if (name.StartsWith("trade.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("portfolio.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("account.", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("order-check.", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "trade.place-simulated-order", StringComparison.OrdinalIgnoreCase))
            return "trade";
        if (name.StartsWith("watchlist.", StringComparison.OrdinalIgnoreCase))
            return "watchlist";
        if (name.StartsWith("diagnostics.", StringComparison.OrdinalIgnoreCase))
            return "diagnostics";

        return null;
    }

    private static string ResolveScope(AICommandDescriptor descriptor, string? groupKey)
    {
        // Example: "watchlist.add" with IsMutating true gives "watchlist:write"; every trade tool
        // except the simulated order gets "trade:read" whatever its mutating flag; an ungrouped
        // mutating tool gets "client:write".
        return groupKey switch
        {
            "context" => "context:read",
            "market" => "market:read",
            "workspace" when !descriptor.IsMutating => "workspace:read",
            "workspace" => "workspace:write",
            "trade" when string.Equals(descriptor.Name, "trade.place-simulated-order", StringComparison.OrdinalIgnoreCase)
                => "trade:simulate",
            "trade" => "trade:read",
            "watchlist" when descriptor.IsMutating => "watchlist:write",
            "watchlist" => "watchlist:read",
            "diagnostics" => "diagnostics:read",
            _ when descriptor.IsMutating => "client:write",
            _ => "client:read",
        };
    }

    private static string[] ResolveProfiles(AICommandDescriptor descriptor, string? groupKey)
    {
        // Mirrors the branches of ResolveScope, so a tool's scope and its profiles are chosen by
        // the same case.
        return groupKey switch
        {
            "context" => ["readonly"],
            "market" => ["readonly", "market"],
            "workspace" when !descriptor.IsMutating => ["readonly", "workspace"],
            "workspace" => ["workspace"],
            "trade" when string.Equals(descriptor.Name, "trade.place-simulated-order", StringComparison.OrdinalIgnoreCase)
                => ["trade-simulated"],
            "trade" => ["readonly", "trade-read"],
            "watchlist" when descriptor.IsMutating => ["watchlist"],
            "watchlist" => ["readonly", "watchlist"],
            "diagnostics" => ["internal-debug"],
            _ when descriptor.IsMutating => ["mutation"],
            _ => ["readonly"],
        };
    }

    private static string[] ResolveComponentTags(AICommandDescriptor descriptor, string? groupKey)
    {
        // The inner switch on context names is an exact, case-sensitive match, unlike the
        // case-insensitive prefix test that chose the group, so "Context.Get-Current-Page" falls
        // through to "runtime-context".
        return groupKey switch
        {
            "context" => descriptor.Name switch
            {
                "context.get-displayed-widgets" => ["workspace", "visible-widgets"],
                "context.list-widget-catalog" => ["widget-catalog"],
                "context.get-current-security" => ["security-selector"],
                "context.get-current-page" or "context.list-available-pages" => ["workspace-navigation"],
                _ => ["runtime-context"],
            },
            "market" => ["market-data", "quote-widgets", "chart-widgets"],
            "workspace" when descriptor.Name.StartsWith("layout.", StringComparison.OrdinalIgnoreCase) => ["workspace", "layout", "widget-shell"],
            "workspace" => ["workspace", "widget-shell"],
            "trade" => ["trade-account-widgets"],
            "watchlist" => ["watchlist-widgets", "security-list"],
            "diagnostics" => ["diagnostics"],
            _ => ["client-capability"],
        };
    }

    /// <summary>
    /// Shallow copy: the list and example references are shared with the source. IsReadOnly is
    /// forced to false whenever IsMutating is true.
    /// </summary>
    private static AICommandDescriptor Clone(AICommandDescriptor descriptor)
    {
        return new AICommandDescriptor
        {
            Name = descriptor.Name,
            Description = descriptor.Description,
            Title = descriptor.Title,
            Category = descriptor.Category,
            CapabilityId = descriptor.CapabilityId,
            IsCapabilityBacked = descriptor.IsCapabilityBacked,
            RiskLevel = descriptor.RiskLevel,
            IsMutating = descriptor.IsMutating,
            RequiresUserConfirmation = descriptor.RequiresUserConfirmation,
            IsReadOnly = descriptor.IsReadOnly && !descriptor.IsMutating,
            ExternalExposureMode = descriptor.ExternalExposureMode,
            RequiredScopes = descriptor.RequiredScopes,
            RecommendedClientProfiles = descriptor.RecommendedClientProfiles,
            ComponentTags = descriptor.ComponentTags,
            InputSchema = descriptor.InputSchema,
            OutputSchema = descriptor.OutputSchema,
            Examples = descriptor.Examples,
            ExposureKind = descriptor.ExposureKind,
            RequiresExplicitSecurityTarget = descriptor.RequiresExplicitSecurityTarget,
        };
    }
}
