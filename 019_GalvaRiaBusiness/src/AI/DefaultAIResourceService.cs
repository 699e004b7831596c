/*
 * Exposes a fixed list of named, read-only resources to AI clients and turns a resource name into
 * a content object that carries both the built data and its indented JSON text. ReadResourceAsync
 * first rejects blank or unlisted names with an unknown_resource payload. For a listed name it
 * takes one context snapshot and dispatches by exact name to a builder. Each builder reads the
 * snapshot, the command catalog, the capability registry, the event bus, the watch list service or
 * the audit trail. When an optional collaborator is null, the builder reports zero counts, empty
 * arrays or an error object instead of failing.
 */
using System.Text.Json;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.WatchList;
using GalvaRia.Util;

namespace GalvaRia.Business.AI;

public sealed class DefaultAIResourceService : IAIResourceService
{
    /// <summary>
    /// These names are both the membership test in ReadResourceAsync and the source of each
    /// returned Description. A name added here without a matching switch arm produces the
    /// unknown_resource fallback payload under a valid description.
    /// </summary>
    private static readonly IReadOnlyList<AIResourceDescriptor> Resources =
    [
        new AIResourceDescriptor { Name = "system/runtime-state", Description = "读取当前应用运行态。" },
        new AIResourceDescriptor { Name = "mcp/capability-index", Description = "读取外部 MCP 客户端低 token 成本能力索引。" },
        new AIResourceDescriptor { Name = "artifacts/renderers", Description = "读取可交互 artifact/dashboard 渲染器目录。" },
        new AIResourceDescriptor { Name = "skills/workflow-skills", Description = "读取 GalvaRia 内置工作流任务包目录。" },
        new AIResourceDescriptor { Name = "workspace/current-page", Description = "读取当前页面。" },
        new AIResourceDescriptor { Name = "workspace/available-pages", Description = "读取可用页面列表。" },
        new AIResourceDescriptor { Name = "workspace/displayed-widgets", Description = "读取当前页面正在展示的控件以及对应只读数据入口。" },
        new AIResourceDescriptor { Name = "security/current", Description = "读取当前合约。" },
        new AIResourceDescriptor { Name = "widgets/catalog", Description = "读取组件目录。" },
        new AIResourceDescriptor { Name = "trade/asset-summary", Description = "读取当前交易账户资金摘要。" },
        new AIResourceDescriptor { Name = "trade/positions", Description = "读取当前交易账户持仓摘要。" },
        new AIResourceDescriptor { Name = "trade/orders", Description = "读取当前交易账户最近委托摘要。" },
        new AIResourceDescriptor { Name = "trade/transactions", Description = "读取当前交易账户最近成交摘要。" },
        new AIResourceDescriptor { Name = "watchlist/list", Description = "读取自选列表。" },
        new AIResourceDescriptor { Name = "capabilities/list", Description = "读取客户端已注册能力清单。" },
        new AIResourceDescriptor { Name = "events/recent", Description = "读取最近的能力域事件（客户端状态变更通知）。" },
        new AIResourceDescriptor { Name = "audit/recent", Description = "读取最近 AI 审计事件。" },
        new AIResourceDescriptor { Name = "audit/export", Description = "导出当前内存保留窗口内的 AI 审计事件（已脱敏）。" }
    ];

    /// <summary>
    /// Shared by every serialization in this class, so the Text field is always multi-line,
    /// human-readable JSON.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    private readonly IAIContextProvider _contextProvider;
    private readonly IAIAuditTrail _auditTrail;
    /// <summary>
    /// This and the fields below are optional; the builders check each one for null and degrade
    /// rather than throw.
    /// </summary>
    private readonly IAIWorkspaceHost? _workspaceHost;
    private readonly IAICommandCatalog? _commandCatalog;
    private readonly ICapabilityRegistry? _capabilityRegistry;
    private readonly ICapabilityEventBus? _eventBus;
    private readonly IWatchListService? _watchListService;

    public DefaultAIResourceService(
        IAIContextProvider contextProvider,
        IAIAuditTrail auditTrail,
        IAIWorkspaceHost? workspaceHost = null,
        IAICommandCatalog? commandCatalog = null,
        ICapabilityRegistry? capabilityRegistry = null,
        ICapabilityEventBus? eventBus = null,
        IWatchListService? watchListService = null)
    {
        // Only these two are required, because every listed resource read takes a context snapshot
        // and both audit resources read the trail.
        _contextProvider = contextProvider ?? throw new ArgumentNullException(nameof(contextProvider));
        _auditTrail = auditTrail ?? throw new ArgumentNullException(nameof(auditTrail));
        _workspaceHost = workspaceHost;
        _commandCatalog = commandCatalog;
        _capabilityRegistry = capabilityRegistry;
        _eventBus = eventBus;
        _watchListService = watchListService;
    }

    public IReadOnlyList<AIResourceDescriptor> ListResources(CancellationToken cancellationToken = default)
    {
        // Returns the same static list instance on every call; the cancellation token is not
        // consulted.
        return Resources;
    }

    public async Task<AIResourceContent> ReadResourceAsync(string resourceUri, CancellationToken cancellationToken = default)
    {
        object data;
        string text;

        // Covers null, empty and whitespace input; a null name is reported as an empty string.
        if (string.IsNullOrWhiteSpace(resourceUri))
        {
            data = new { error = "unknown_resource", resourceUri };
            return new AIResourceContent
            {
                Name = resourceUri ?? string.Empty,
                Description = "未知资源",
                Data = data,
                Text = JsonHelper.SerializeObjectByModel(data, IndentedJsonOptions)
            };
        }

        // This membership check ignores case, but the switch below matches case-sensitively. For
        // example, "Trade/Orders" passes here, falls to the default arm and returns
        // unknown_resource data, while its Description is still the text listed for
        // "trade/orders".
        if (!Resources.Any(r => string.Equals(r.Name, resourceUri, StringComparison.OrdinalIgnoreCase)))
        {
            data = new { error = "unknown_resource", resourceUri };
            return new AIResourceContent
            {
                Name = resourceUri,
                Description = "未知资源",
                Data = data,
                Text = JsonHelper.SerializeObjectByModel(data, IndentedJsonOptions)
            };
        }

        // One snapshot per read keeps every field in a payload consistent with the same context
        // state.
        var snapshot = _contextProvider.GetCurrent();

        // Dispatches on the exact name. Async builders are awaited in place, so cancellation is
        // observed only where a builder passes the token on.
        data = resourceUri switch
        {
            "system/runtime-state" => new
            {
                isWorkspaceHostAvailable = _workspaceHost is not null,
                currentPageKey = snapshot.CurrentPageKey,
                currentSecurityCode = snapshot.CurrentSecurityCode,
                currentSecurityName = snapshot.CurrentSecurityName,
                registeredCapabilityCount = _capabilityRegistry?.GetAll().Count ?? 0,
                resourceCount = Resources.Count
            },
            "mcp/capability-index" => BuildMcpCapabilityIndexResource(),
            "artifacts/renderers" => BuildArtifactRendererCatalogResource(),
            "skills/workflow-skills" => CallaTro.CallaTroWorkflowPackCatalog.BuildWorkflowSkillsResource(),
            "workspace/current-page" => new { currentPageKey = snapshot.CurrentPageKey },
            "workspace/available-pages" => new { availablePageKeys = snapshot.AvailablePageKeys },
            "workspace/displayed-widgets" => await BuildDisplayedWidgetsResourceAsync(snapshot, cancellationToken).ConfigureAwait(false),
            "security/current" => new { code = snapshot.CurrentSecurityCode, name = snapshot.CurrentSecurityName },
            "widgets/catalog" => new
            {
                widgets = snapshot.WidgetDisplayNames.Select(item => new { key = item.Key, displayName = item.Value })
                    .ToArray()
            },
            "trade/asset-summary" => await BuildTradeSummaryAsync("get-asset-summary", cancellationToken).ConfigureAwait(false),
            "trade/positions" => await BuildTradeSummaryAsync("get-position-summary", cancellationToken).ConfigureAwait(false),
            "trade/orders" => await BuildTradeSummaryAsync("get-orders", cancellationToken).ConfigureAwait(false),
            "trade/transactions" => await BuildTradeSummaryAsync("get-transactions", cancellationToken).ConfigureAwait(false),
            "watchlist/list" => await BuildWatchListListResourceAsync(null, 50, cancellationToken).ConfigureAwait(false),
            "capabilities/list" => BuildCapabilitiesListResource(),
            "events/recent" => BuildRecentEventsResource(),
            "audit/recent" => BuildAuditEntries(20),
            "audit/export" => BuildAuditExportResource(),
            _ => new
            {
                error = "unknown_resource",
                resourceUri
            }
        };

        // Text is serialized from the same object returned as Data, so the two always describe the
        // same content.
        text = JsonHelper.SerializeObjectByModel(data, IndentedJsonOptions);

        // Description is looked up again ignoring case and falls back to the raw name; Safety and
        // both artifact fields are left null for every resource.
        return new AIResourceContent
        {
            Name = resourceUri,
            Description = Resources.FirstOrDefault(item =>
                              string.Equals(item.Name, resourceUri, StringComparison.OrdinalIgnoreCase))
                          ?.Description
                          ?? resourceUri,
            Data = data,
            Text = text,
            Safety = null,
            Artifact = null,
            ArtifactPackage = null
        };
    }

    /// <summary>
    /// Builds a compact per-tool index from the command catalog; without a catalog the result is
    /// toolCount 0 and an empty tools array. A blank Title falls back to Description, so each entry
    /// still carries a short label.
    /// </summary>
    private object BuildMcpCapabilityIndexResource()
    {
        var tools = _commandCatalog?.List().ToArray() ?? Array.Empty<AICommandDescriptor>();
        return new
        {
            schemaVersion = "galvaria.ai.mcp-capability-index.v1",
            toolCount = tools.Length,
            tools = tools.Select(tool => new
            {
                name = tool.Name,
                title = string.IsNullOrWhiteSpace(tool.Title) ? tool.Description : tool.Title,
                category = tool.Category,
                riskLevel = tool.RiskLevel,
                readOnly = tool.IsReadOnly,
                mutating = tool.IsMutating,
                requiredScopes = tool.RequiredScopes,
                recommendedProfiles = tool.RecommendedClientProfiles,
                componentTags = tool.ComponentTags
            }).ToArray()
        };
    }

    /// <summary>
    /// Returns a static catalog of two renderer descriptors plus a fallback contract that tells
    /// clients to read the data JSON when a renderer is unsupported. It uses no instance state.
    /// </summary>
    private static object BuildArtifactRendererCatalogResource()
    {
        return new
        {
            schemaVersion = "galvaria.ai.artifact-renderers.v1",
            payloadRole = "data",
            purpose = "GalvaRia artifactPackage.suggestedRenderer 的机器可读目录；客户端不支持 renderer 时应回退读取 data/message JSON。",
            renderers = new object[]
            {
                BuildRendererDescriptor(
                    "galvaria.table",
                    "table",
                    "通用来源表格",
                    ["orders-table", "transactions-table", "watchlist-table", "items-table", "source-citations"],
                    "适合普通明细、委托、成交、自选和带来源归因的数据表。"),
                BuildRendererDescriptor(
                    "galvaria.trade-position-risk-panel",
                    "risk-panel",
                    "持仓风险面板",
                    ["summary-cards", "positions-table", "risk-highlights"],
                    "用于交易持仓资源，突出浮盈亏、保证金和风险提示。")
            },
            applyContract = new
            {
                fallback = "read data/message JSON and show artifactPackage.descriptor.title as heading"
            }
        };
    }

    /// <summary>
    /// Shapes one renderer entry; payloadRole is fixed to "data" for every descriptor.
    /// </summary>
    private static object BuildRendererDescriptor(
        string id,
        string kind,
        string displayName,
        string[] blocks,
        string description)
    {
        return new
        {
            id,
            kind,
            displayName,
            blocks,
            description,
            payloadRole = "data"
        };
    }

    /// <summary>
    /// Wraps up to 200 redacted audit entries with a schema version, the local export time and the
    /// redaction settings. The maxRetainedEntries value here is a literal and is not read from the
    /// trail.
    /// </summary>
    private object BuildAuditExportResource()
    {
        return new
        {
            schemaVersion = "galvaria.ai.audit-export.v1",
            exportedAt = DateTime.Now,
            source = new
            {
                service = "in-memory",
                maxRetainedEntries = 200
            },
            redactionProfile = new
            {
                freeTextRedacted = true,
                redactedMarker = "[REDACTED]"
            },
            entries = BuildAuditEntries(200)
        };
    }

    /// <summary>
    /// Projects recent audit entries into anonymous objects. maxCount is passed straight to the
    /// trail: 20 for audit/recent and 200 for audit/export.
    /// </summary>
    private object[] BuildAuditEntries(int maxCount)
    {
        return _auditTrail.GetRecentEntries(maxCount)
            .Select(item => (object)new
            {
                // Message and UserId go through the free-text redactor. A non-blank SessionId is
                // replaced wholesale by the marker, and a blank one becomes null. Timestamp, names
                // and trace id pass through unchanged.
                timestamp = item.Timestamp,
                eventName = item.EventName,
                level = item.Level,
                message = AISensitiveDataRedactor.RedactFreeText(item.Message),
                commandName = item.CommandName,
                pageKey = item.PageKey,
                userId = AISensitiveDataRedactor.RedactFreeText(item.UserId),
                sessionId = string.IsNullOrWhiteSpace(item.SessionId)
                    ? null
                    : "[REDACTED]",
                traceId = item.TraceId
            })
            .ToArray();
    }

    /// <summary>
    /// Reads up to 50 recent capability events; without an event bus, count is 0 and events is
    /// empty.
    /// </summary>
    private object BuildRecentEventsResource()
    {
        // The cast gives both operands of ?? the same IReadOnlyList type so the expression
        // compiles.
        var events = _eventBus?.GetRecent(50) ?? (IReadOnlyList<CapabilityEvent>)Array.Empty<CapabilityEvent>();
        return new
        {
            count = events.Count,
            events = events.Select(item => new
            {
                type = item.Type,
                capabilityId = item.CapabilityId,
                source = item.Source,
                message = item.Message,
                timestamp = item.Timestamp,
                traceId = item.TraceId
            }).ToArray()
        };
    }

    /// <summary>
    /// Lists each registered capability's descriptor, with risk emitted as its enum name.
    /// requestType prefers the full type name and falls back to the short name when FullName is
    /// null.
    /// </summary>
    private object BuildCapabilitiesListResource()
    {
        var capabilities = _capabilityRegistry?.GetAll() ?? (IReadOnlyList<IClientCapability>)Array.Empty<IClientCapability>();
        return new
        {
            count = capabilities.Count,
            capabilities = capabilities.Select(capability =>
            {
                var descriptor = capability.Descriptor;
                return new
                {
                    id = descriptor.Id,
                    displayName = descriptor.DisplayName,
                    category = descriptor.Category,
                    risk = descriptor.Risk.ToString(),
                    requiresConfirmation = descriptor.RequiresConfirmation,
                    requestType = capability.RequestType.FullName ?? capability.RequestType.Name
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// trade/* 资源保留 URI 但不再返回账户数据，仅返回下线提示。
    /// </summary>
    private static Task<object> BuildTradeSummaryAsync(string toolName, CancellationToken cancellationToken)
    {
        // Returns an already completed task without awaiting anything; the cancellation token is
        // unused. Echoing toolName lets each of the four trade URIs still yield a distinguishable
        // payload.
        return Task.FromResult<object>(new
        {
            tool = toolName,
            message = "trade/* 资源已下线，相关数据请通过 AI 对话实时查询 CallaTro runtime。"
        });
    }

    /// <summary>
    /// watchlist/list calls this with futuresOnly null and maxCount 50, and the null filter is
    /// passed straight to QueryAsync. A missing service or a failed query returns an error object
    /// rather than throwing.
    /// </summary>
    private async Task<object> BuildWatchListListResourceAsync(bool? futuresOnly, int maxCount, CancellationToken cancellationToken)
    {
        if (_watchListService is null)
        {
            return new
            {
                error = "watchlist_service_unavailable",
                message = "自选服务不可用。"
            };
        }

        // The cancellation token is not passed to the query.
        var result = await _watchListService.QueryAsync(futuresOnly).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // ErrorMessage is preferred; when it is null, the status name is reported instead.
            return new
            {
                error = "watchlist_query_failed",
                message = result.ErrorMessage ?? result.Status.ToString()
            };
        }

        // Clamps the limit to at least 1, so a maxCount of 0 or less still returns one security.
        // count reports the full list size, not the trimmed one: 80 securities with maxCount 50
        // give count 80 and 50 entries.
        var limited = Math.Max(1, maxCount);
        var securities = result.Securities
            .Take(limited)
            .Select(item =>
                new
                {
                    code = item.Code.ToString(),
                    market = item.Market.ToString(),
                    display = item.ToString()
                })
            .ToArray();

        return new
        {
            count = result.Securities.Count,
            securities
        };
    }

    /// <summary>
    /// Embeds the host-provided widgets JSON snapshot as the window field. When no snapshot exists,
    /// it returns an error object that carries only the page key. The token is unused.
    /// </summary>
    private async Task<object> BuildDisplayedWidgetsResourceAsync(
        AIContextSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(snapshot.DisplayedWidgetsJson))
        {
            return new
            {
                currentPageKey = snapshot.CurrentPageKey,
                error = "displayed_widgets_unavailable",
                message = "当前工作区宿主尚未提供展示控件快照。"
            };
        }

        using var document = JsonHelper.ParseDocument(snapshot.DisplayedWidgetsJson);
        // Clone detaches the element from the JsonDocument, which the using declaration disposes
        // on return, so the returned root stays valid for serialization later.
        var root = document.RootElement.Clone();
        return new
        {
            currentPageKey = snapshot.CurrentPageKey,
            currentSecurityCode = snapshot.CurrentSecurityCode,
            currentSecurityName = snapshot.CurrentSecurityName,
            window = root
        };
    }
}
