/*
 * Serves a fixed catalog of named, read-only resources to an AI host as JSON. ListResources
 * returns the static catalog. ReadResourceAsync rejects blank names and names outside the catalog,
 * takes one context snapshot, picks a builder by name, and serializes the result with indented
 * JSON so the caller gets both the object and its text. The builders read from optional
 * collaborators (workspace host, command catalog, capability registry, event bus, watch list
 * service) and return empty data or an error-shaped object when one is missing. Audit resources
 * pass message and user text through the redactor before exposing them.
 */
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Util;
using System.Text.Json;

namespace GalvaRia.Business.AI
{
    /// <summary>
    /// AI 资源服务默认实现。
    /// </summary>
    public sealed class DefaultAIResourceService : IAIResourceService
    {
        /// <summary>
        /// Caps the items in both watch list views and is also used as the number of recent
        /// capability events fetched for events/recent.
        /// </summary>
        private const int MaxWorkspaceWatchListItems = 50;
        /// <summary>
        /// Static catalog returned as-is by ListResources; a name passes ReadResourceAsync's
        /// membership check only if it appears here, so a new entry also needs a matching arm in
        /// the switch there or it falls to the default unknown_resource object.
        /// </summary>
        private static readonly IReadOnlyList<AIResourceDescriptor> Resources =
        [
            new AIResourceDescriptor
            {
                // The Name string is the lookup key: it must equal a switch arm label in
                // ReadResourceAsync and is echoed back as the content Name.
                Name = "system/runtime-state",
                Description = "读取当前应用运行态。"
            },
            new AIResourceDescriptor
            {
                Name = "mcp/capability-index",
                Description = "读取外部 MCP 客户端低 token 成本能力索引。"
            },
            new AIResourceDescriptor
            {
                Name = "artifacts/renderers",
                Description = "读取可交互 artifact/dashboard 渲染器目录。"
            },
            new AIResourceDescriptor
            {
                Name = "workspace/snapshot",
                Description = "单次读取当前页面、唯一聚焦标的和有界自选列表。"
            },
            new AIResourceDescriptor
            {
                Name = "workspace/current-page",
                Description = "读取当前页面。"
            },
            new AIResourceDescriptor
            {
                Name = "workspace/available-pages",
                Description = "读取可用页面列表。"
            },
            new AIResourceDescriptor
            {
                Name = "workspace/displayed-widgets",
                Description = "读取当前页面正在展示的控件以及对应只读数据入口。"
            },
            new AIResourceDescriptor
            {
                Name = "security/current",
                Description = "每次调用实时读取当前聚焦合约。"
            },
            new AIResourceDescriptor
            {
                Name = "widgets/catalog",
                Description = "读取组件目录。"
            },
            new AIResourceDescriptor
            {
                Name = "trade/asset-summary",
                Description = "读取当前交易账户资金摘要。"
            },
            new AIResourceDescriptor
            {
                Name = "trade/positions",
                Description = "读取当前交易账户持仓摘要。"
            },
            new AIResourceDescriptor
            {
                Name = "trade/orders",
                Description = "读取当前交易账户最近委托摘要。"
            },
            new AIResourceDescriptor
            {
                Name = "trade/transactions",
                Description = "读取当前交易账户最近成交摘要。"
            },
            new AIResourceDescriptor
            {
                Name = "watchlist/list",
                Description = "读取自选列表。"
            },
            new AIResourceDescriptor
            {
                Name = "capabilities/list",
                Description = "读取客户端对外暴露的原子能力清单。"
            },
            new AIResourceDescriptor
            {
                Name = "events/recent",
                Description = "读取最近的能力域事件（客户端状态变更通知）。"
            },
            new AIResourceDescriptor
            {
                Name = "audit/recent",
                Description = "读取最近 AI 审计事件。"
            },
            new AIResourceDescriptor
            {
                Name = "audit/export",
                Description = "导出当前内存保留窗口内的 AI 审计事件（已脱敏）。"
            }
        ];

        /// <summary>
        /// Shared by every serialization in this class, so each returned Text payload is indented
        /// JSON.
        /// </summary>
        private static readonly JsonSerializerOptions IndentedJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// Required; every accepted read calls GetCurrent once, and most builders take their fields
        /// from that snapshot.
        /// </summary>
        private readonly IAIContextProvider _contextProvider;
        /// <summary>
        /// Required; the source for audit/recent (20 entries) and audit/export (200 entries).
        /// </summary>
        private readonly IAIAuditTrail _auditTrail;
        /// <summary>
        /// Used only as a presence flag in system/runtime-state; its members are never called here.
        /// </summary>
        private readonly IAIWorkspaceHost? _workspaceHost;
        /// <summary>
        /// Feeds mcp/capability-index; when null that resource reports zero capabilities instead of
        /// failing.
        /// </summary>
        private readonly IAICommandCatalog? _commandCatalog;
        /// <summary>
        /// Feeds the active count in system/runtime-state and the list in capabilities/list; null
        /// yields 0 and an empty list.
        /// </summary>
        private readonly ICapabilityRegistry? _capabilityRegistry;
        /// <summary>
        /// Feeds events/recent; null yields count 0 and no events.
        /// </summary>
        private readonly ICapabilityEventBus? _eventBus;
        /// <summary>
        /// Backs both watchlist/list (async query) and the watch list part of workspace/snapshot
        /// (already-loaded snapshot); null yields an "unavailable" error shape in each.
        /// </summary>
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
            // Only these two collaborators are mandatory; throwing here lets later methods use
            // them without null checks, while the optional ones are stored as given.
            _contextProvider = contextProvider ?? throw new ArgumentNullException(nameof(contextProvider));
            _auditTrail = auditTrail ?? throw new ArgumentNullException(nameof(auditTrail));
            _workspaceHost = workspaceHost;
            _commandCatalog = commandCatalog;
            _capabilityRegistry = capabilityRegistry;
            _eventBus = eventBus;
            _watchListService = watchListService;
        }
        /// <summary>
        /// 列出当前可用资源目录。
        /// </summary>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>资源目录。</returns>
        public IReadOnlyList<AIResourceDescriptor> ListResources(CancellationToken cancellationToken = default)
        {
            // Returns the same static list on every call, with no filtering by which collaborators
            // are present.
            return Resources;
        }
        /// <summary>
        /// 读取单个资源的最小 JSON 内容。
        /// </summary>
        /// <param name="resourceUri">资源标识。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>资源内容。</returns>
        public async Task<AIResourceContent> ReadResourceAsync(string resourceUri, CancellationToken cancellationToken = default)
        {
            // A null or whitespace name gets an error object instead of an exception; Name is
            // coalesced to an empty string only for null, so "  " is echoed back unchanged.
            if (string.IsNullOrWhiteSpace(resourceUri))
            {
                var unknownData = new
                {
                    error = "unknown_resource",
                    resourceUri
                };

                return new AIResourceContent
                {
                    Name = resourceUri ?? string.Empty,
                    Description = "未知资源",
                    Data = unknownData,
                    Text = JsonHelper.SerializeObjectByModel(unknownData, IndentedJsonOptions)
                };
            }

            // Unknown names are answered before the context provider or any collaborator is
            // touched, using the same error shape as the blank case.
            if (!Resources.Any(resource => string.Equals(resource.Name, resourceUri, StringComparison.OrdinalIgnoreCase)))
            {
                var unknownData = new
                {
                    error = "unknown_resource",
                    resourceUri
                };

                return new AIResourceContent
                {
                    Name = resourceUri,
                    Description = "未知资源",
                    Data = unknownData,
                    Text = JsonHelper.SerializeObjectByModel(unknownData, IndentedJsonOptions)
                };
            }

            // Taken once so that every field of one resource, such as page key and security in
            // runtime-state, describes the same moment.
            var context = _contextProvider.GetCurrent();
            // The cast on the first arm gives the switch a common type of object, so each arm can
            // produce a differently shaped anonymous object or a named snapshot type.
            var data = resourceUri switch
            {
                "system/runtime-state" => (object)new
                {
                    // Reports only whether a workspace host was supplied, not anything read from
                    // it.
                    workspaceHosted = _workspaceHost != null,
                    pageKey = context.CurrentPageKey,
                    securityCode = context.CurrentSecurity?.Code,
                    market = context.CurrentSecurity?.Market,
                    securityName = context.CurrentSecurity?.Name,
                    activeCapabilityCount = _capabilityRegistry?.GetAll().Count ?? 0,
                    exposedResourceCount = Resources.Count,
                },
                "mcp/capability-index" => BuildMcpCapabilityIndexResource(),
                "artifacts/renderers" => BuildArtifactRendererCatalogResource(),
                "workspace/snapshot" => BuildWorkspaceSnapshotResource(context),
                "workspace/current-page" => new
                {
                    pageKey = context.CurrentPageKey,
                    primaryTab = context.CurrentPrimaryTab,
                    secondaryTab = context.CurrentSecondaryTab
                },
                "workspace/available-pages" => new
                {
                    pageKeys = context.AvailablePageKeys
                },
                "workspace/displayed-widgets" => await BuildDisplayedWidgetsResourceAsync(context, cancellationToken).ConfigureAwait(false),
                "security/current" => new
                {
                    schemaVersion = "galvaria.ai.security-current.v2",
                    snapshotId = context.SnapshotId,
                    revision = context.Revision,
                    observedAtMs = context.ObservedAtMs,
                    stableId = context.CurrentSecurity?.StableId,
                    code = context.CurrentSecurity?.Code,
                    market = context.CurrentSecurity?.Market,
                    name = context.CurrentSecurity?.Name,
                    assetClass = context.CurrentSecurity?.AssetClass,
                    exchangeCode = context.CurrentSecurity?.ExchangeCode
                },
                "widgets/catalog" => new
                {
                    widgets = context.WidgetDisplayNames.Select(item => new { key = item.Key, displayName = item.Value }).ToArray()
                },
                "trade/asset-summary" => await BuildTradeSummaryAsync("get-asset-summary", cancellationToken).ConfigureAwait(false),
                "trade/positions" => await BuildTradeSummaryAsync("get-position-summary", cancellationToken).ConfigureAwait(false),
                "trade/orders" => await BuildTradeSummaryAsync("get-orders", cancellationToken).ConfigureAwait(false),
                "trade/transactions" => await BuildTradeSummaryAsync("get-transactions", cancellationToken).ConfigureAwait(false),
                "watchlist/list" => await BuildWatchListListResourceAsync(MaxWorkspaceWatchListItems, cancellationToken).ConfigureAwait(false),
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

            // Serialized once here so Data and Text describe the same object, including error
            // objects returned by builders.
            var text = JsonHelper.SerializeObjectByModel(data, IndentedJsonOptions);

            // Description is looked up again from the catalog and falls back to the raw name if no
            // entry matches.
            return new AIResourceContent
            {
                Name = resourceUri,
                Description = Resources.FirstOrDefault(item => string.Equals(item.Name, resourceUri, StringComparison.OrdinalIgnoreCase))?.Description ?? resourceUri,
                Data = data,
                Text = text
            };
        }

        /// <summary>
        /// Builds a compact per-command index; summary uses Title and falls back to Description
        /// when Title is blank or whitespace, and the enum ExposureKind is emitted as its name
        /// string.
        /// </summary>
        private object BuildMcpCapabilityIndexResource()
        {
            // Materialized into an array so totalCount and the capabilities list are computed from
            // the same sequence.
            var tools = _commandCatalog?.List().ToArray() ?? Array.Empty<AICommandDescriptor>();
            return new
            {
                schemaVersion = "galvaria.ai.mcp-capability-index.v1",
                totalCount = tools.Length,
                capabilities = tools
                    .Select(tool => new
                    {
                        name = tool.Name,
                        summary = string.IsNullOrWhiteSpace(tool.Title) ? tool.Description : tool.Title,
                        category = tool.Category,
                        exposureKind = tool.ExposureKind.ToString(),
                        riskLevel = tool.RiskLevel,
                        isReadOnly = tool.IsReadOnly,
                        isMutating = tool.IsMutating,
                        requiresExplicitSecurityTarget = tool.RequiresExplicitSecurityTarget,
                        requiredScopes = tool.RequiredScopes,
                        recommendedClientProfiles = tool.RecommendedClientProfiles,
                        componentTags = tool.ComponentTags,
                    })
                    .ToArray()
            };
        }

        /// <summary>
        /// Builds a fixed catalog that depends on no collaborator or context, so every call returns
        /// the same content: two renderer descriptors plus a fallback hint for clients that cannot
        /// render.
        /// </summary>
        private static object BuildArtifactRendererCatalogResource()
        {
            return new
            {
                schemaVersion = "galvaria.ai.artifact-renderers.v1",
                dataKey = "data",
                policy = "GalvaRia artifactPackage.suggestedRenderer 的机器可读目录；客户端不支持 renderer 时应回退读取 data/message JSON。",
                renderers = new object[]
                {
                    BuildRendererDescriptor(
                        id: "galvaria.table",
                        kind: "table",
                        displayName: "通用来源表格",
                        blocks: ["orders-table", "transactions-table", "watchlist-table", "items-table", "source-citations"],
                        description: "适合普通明细、委托、成交、自选和带来源归因的数据表。"),
                    BuildRendererDescriptor(
                        id: "galvaria.trade-position-risk-panel",
                        kind: "risk-panel",
                        displayName: "持仓风险面板",
                        blocks: ["summary-cards", "positions-table", "risk-highlights"],
                        description: "用于交易持仓资源，突出浮盈亏、保证金和风险提示。"),
                },
                fallback = new
                {
                    artifactInterpreter = "read data/message JSON and show artifactPackage.descriptor.title as heading"
                }
            };
        }

        /// <summary>
        /// Every descriptor gets dataKey "data", the same key declared at the top of the renderer
        /// catalog, so clients find the payload in one place whichever renderer they choose.
        /// </summary>
        private static object BuildRendererDescriptor(string id, string kind, string displayName, string[] blocks, string description)
        {
            return new
            {
                id,
                kind,
                displayName,
                blocks,
                description = description,
                dataKey = "data"
            };
        }

        /// <summary>
        /// Wraps up to 200 redacted audit entries with export metadata; the window maxCount literal
        /// mirrors the count passed to BuildAuditEntries, so changing one means changing the other,
        /// and exportedAt uses local time.
        /// </summary>
        private object BuildAuditExportResource()
        {
            var entries = BuildAuditEntries(200);
            return new
            {
                schemaVersion = "galvaria.ai.audit-export.v1",
                exportedAt = DateTime.Now,
                window = new
                {
                    kind = "in-memory",
                    maxCount = 200
                },
                redactionPolicy = new
                {
                    redactSensitiveValues = true,
                    replacement = "[REDACTED]"
                },
                entries
            };
        }

        /// <summary>
        /// Projects recent audit entries into a redacted shape: message and userId go through
        /// RedactFreeText, sessionId becomes "[REDACTED]" when present and null when blank, and the
        /// remaining fields are copied unchanged; maxCount is forwarded to the audit trail as the
        /// retrieval limit.
        /// </summary>
        private object[] BuildAuditEntries(int maxCount)
        {
            var entries = _auditTrail.GetRecentEntries(maxCount)
                .Select(item => (object)new
                {
                    // Fields are listed one by one instead of serializing the entry directly, so
                    // only these nine properties appear in the output.
                    timestamp = item.Timestamp,
                    eventName = item.EventName,
                    level = item.Level,
                    message = AISensitiveDataRedactor.RedactFreeText(item.Message),
                    commandName = item.CommandName,
                    pageKey = item.PageKey,
                    userId = AISensitiveDataRedactor.RedactFreeText(item.UserId),
                    sessionId = string.IsNullOrWhiteSpace(item.SessionId) ? null : "[REDACTED]",
                    traceId = item.TraceId
                })
                .ToArray();

            return entries;
        }

        /// <summary>
        /// Reads up to 50 recent capability events, reusing the watch list cap as the limit; count
        /// reflects what the bus returned, not a total.
        /// </summary>
        private object BuildRecentEventsResource()
        {
            var events = _eventBus?.GetRecent(MaxWorkspaceWatchListItems) ?? Array.Empty<CapabilityEvent>();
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
                    traceId = item.TraceId,
                }).ToArray()
            };
        }

        /// <summary>
        /// Lists only capabilities whose exposure kind is AtomicTool, so count is the filtered
        /// number; risk and exposure kind are emitted as enum names.
        /// </summary>
        private object BuildCapabilitiesListResource()
        {
            // A missing registry becomes an empty sequence so the filter and the count of 0 still
            // work.
            var capabilities = (_capabilityRegistry?.GetAll() ?? Array.Empty<IClientCapability>())
                .Where(capability => capability.Descriptor.ExposureKind == CapabilityExposureKind.AtomicTool)
                .ToArray();
            return new
            {
                count = capabilities.Length,
                capabilities = capabilities.Select(capability =>
                {
                    // requestType below prefers the full type name and uses the short name when
                    // FullName is null.
                    var descriptor = capability.Descriptor;
                    return new
                    {
                        id = descriptor.Id,
                        displayName = descriptor.DisplayName,
                        category = descriptor.Category,
                        exposureKind = descriptor.ExposureKind.ToString(),
                        risk = descriptor.Risk.ToString(),
                        requiresConfirmation = descriptor.RequiresConfirmation,
                        requiresExplicitSecurityTarget = descriptor.RequiresExplicitSecurityTarget,
                        requestType = capability.RequestType.FullName ?? capability.RequestType.Name,
                    };
                }).ToArray()
            };
        }

        private static Task<object> BuildTradeSummaryAsync(string toolName, CancellationToken cancellationToken)
        {
            return Task.FromResult<object>(new
            {
                tool = toolName,
                message = "trade/* 资源已下线，相关数据请通过 AI 宿主的受限能力工具查询。"
            });
        }

        /// <summary>
        /// Returns one of three shapes: service unavailable, query failed (with the service's
        /// message or, if that is null, its status name), or a bounded item list with the full
        /// count.
        /// </summary>
        private async Task<object> BuildWatchListListResourceAsync(int maxCount, CancellationToken cancellationToken)
        {
            if (_watchListService == null)
            {
                return new
                {
                    error = "watchlist_service_unavailable",
                    message = "自选服务不可用。"
                };
            }

            // Unlike the workspace snapshot path, this performs a fresh query rather than reading
            // the already-loaded snapshot.
            var result = await _watchListService.QueryAsync().ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                return new
                {
                    error = "watchlist_query_failed",
                    message = result.ErrorMessage ?? result.Status.ToString()
                };
            }

            // The limit is clamped to at least one, so a maxCount of 0 or -5 still takes one item;
            // the only caller passes 50.
            var take = Math.Max(1, maxCount);
            var items = result.Securities
                .Take(take)
                .Select(item => new
                {
                    code = item.Code.ToString(),
                    market = item.Market.ToString(),
                    symbol = item.ToString()
                })
                .ToArray();

            // totalCount is the full list size, so with 73 securities the result has totalCount 73
            // and 50 items; no truncation flag is given here, unlike the workspace snapshot.
            return new
            {
                totalCount = result.Securities.Count,
                items
            };
        }

        /// <summary>
        /// Copies page, tab and security fields straight from the given context and attaches a
        /// bounded watch list, so the whole workspace can be read in one call.
        /// </summary>
        private AIWorkspaceSnapshot BuildWorkspaceSnapshotResource(AIContextSnapshot context)
        {
            return new AIWorkspaceSnapshot
            {
                SnapshotId = context.SnapshotId,
                Revision = context.Revision,
                ObservedAtMs = context.ObservedAtMs,
                CurrentPageKey = context.CurrentPageKey,
                CurrentPrimaryTab = context.CurrentPrimaryTab,
                CurrentSecondaryTab = context.CurrentSecondaryTab,
                CurrentSecurity = context.CurrentSecurity,
                WatchList = BuildWorkspaceWatchListSnapshot()
            };
        }

        /// <summary>
        /// Reads the watch list the service already holds, without waiting on a query, and reports
        /// the outcome in Status: "unavailable" for no service, "failed" for an unsuccessful
        /// snapshot, "ready" otherwise.
        /// </summary>
        private AIWorkspaceWatchListSnapshot BuildWorkspaceWatchListSnapshot()
        {
            if (_watchListService == null)
            {
                return new AIWorkspaceWatchListSnapshot
                {
                    Status = "unavailable",
                    ErrorCode = "watchlist_service_unavailable"
                };
            }

            var result = _watchListService.GetLoadedSnapshot();
            if (!result.IsSuccess)
            {
                return new AIWorkspaceWatchListSnapshot
                {
                    Status = "failed",
                    ErrorCode = "watchlist_query_failed"
                };
            }

            // Takes at most 50 securities; with 73 loaded, ReturnedCount is 50, TotalCount 73 and
            // Truncated true, while with 12 loaded both counts are 12 and Truncated is false.
            var items = result.Securities
                .Take(MaxWorkspaceWatchListItems)
                .Select(item => new AIWorkspaceSecuritySnapshot(item.ToString(), item.Code.ToString(), item.Market.ToString()))
                .ToArray();
            return new AIWorkspaceWatchListSnapshot
            {
                Status = "ready",
                TotalCount = result.Securities.Count,
                ReturnedCount = items.Length,
                Truncated = result.Securities.Count > items.Length,
                Items = items
            };
        }

        /// <summary>
        /// Passes the host's displayed-widget JSON through as a parsed element next to the current
        /// page and security fields; a null or blank JSON string yields an error shape that still
        /// carries pageKey.
        /// </summary>
        private async Task<object> BuildDisplayedWidgetsResourceAsync(AIContextSnapshot snapshot, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(snapshot.DisplayedWidgetsJson))
            {
                return new
                {
                    pageKey = snapshot.CurrentPageKey,
                    error = "displayed_widgets_unavailable",
                    message = "当前工作区宿主尚未提供展示控件快照。"
                };
            }

            // The parsed document is disposed when this method returns, so the root element is
            // cloned to stay readable when ReadResourceAsync serializes the result afterwards.
            using var document = JsonHelper.ParseDocument(snapshot.DisplayedWidgetsJson);
            var root = document.RootElement.Clone();
            return new
            {
                pageKey = snapshot.CurrentPageKey,
                currentSecurityCode = snapshot.CurrentSecurity?.Code,
                currentSecurityMarket = snapshot.CurrentSecurity?.Market,
                securityName = snapshot.CurrentSecurity?.Name,
                securityAssetClass = snapshot.CurrentSecurity?.AssetClass,
                widgets = root
            };
        }
    }
}
