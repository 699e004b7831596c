/*
 * Serves a local MCP endpoint over one HTTP route: a POST carries one JSON-RPC message or a batch,
 * a DELETE drops a session, and any other verb gets 405. A POST body is size-checked, parsed and
 * charged against a per-minute request budget. Each message is then routed by method to handlers
 * that list or call catalog tools and list or read resources, and mutating or sensitive operations
 * are gated by options, explicit confirmation and a second budget. Sessions come from initialize
 * and must be marked initialized by a notification before any method other than ping is served.
 * McpJsonRpc builds the reply envelopes, and McpRequestBudget holds the fixed-window counters that
 * all sessions share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.AI;
using GalvaRia.Util;
using Microsoft.AspNetCore.Http;

namespace GalvaRia.Business.AI.Mcp;

/// <summary>
/// 本地 MCP Adapter：把 GalvaRia 的 IAICommandCatalog / IAIResourceService /
/// IToolInvoker 映射为 MCP 暴露的 tools / resources。
/// 不暴露内部 Gateway 的请求入口；所有变更类工具仍需用户确认。
/// </summary>
internal sealed class LocalMcpEndpoint
{
    private readonly IAICommandCatalog _commandCatalog;
    private readonly IAIResourceService _resourceService;
    private readonly IToolInvoker _toolInvoker;
    private readonly IAIAuditTrail _auditTrail;
    /// <summary>
    /// Sessions live in this endpoint instance; an id is handed out only by initialize and is read
    /// back from the Mcp-Session-Id header on later requests.
    /// </summary>
    private readonly McpSessionRegistry _sessions = new();
    /// <summary>
    /// One budget for the whole endpoint, so all clients and sessions draw on the same per-minute
    /// counts.
    /// </summary>
    private readonly McpRequestBudget _budget = new();
    /// <summary>
    /// Null means tools are exposed under their catalog names; otherwise it maps external names to
    /// exports. Readers copy it to a local once, so a single request sees one consistent map.
    /// </summary>
    private IReadOnlyDictionary<string, ExportedTool>? _toolExports;

    public LocalMcpEndpoint(
        IAICommandCatalog commandCatalog,
        IAIResourceService resourceService,
        IToolInvoker toolInvoker,
        IAIAuditTrail auditTrail)
    {
        _commandCatalog = commandCatalog;
        _resourceService = resourceService;
        _toolInvoker = toolInvoker;
        _auditTrail = auditTrail;
    }

    /// <summary>
    /// Null or empty exports keep every catalog tool under its own name. Otherwise each export is
    /// resolved and its schema projected now, so a bad schema fails the start rather than a call;
    /// exports whose internal tool is not in the catalog are left out.
    /// </summary>
    public void ConfigureToolExports(IReadOnlyList<LocalMcpToolExport>? exports)
    {
        if (exports is null || exports.Count == 0)
        {
            _toolExports = null;
            return;
        }

        // Ordinal keys make external names case-sensitive; when two exports share an external
        // name, the later one overwrites the earlier.
        var resolved = new Dictionary<string, ExportedTool>(StringComparer.Ordinal);
        foreach (var export in exports)
        {
            var descriptor = _commandCatalog.Find(export.InternalName);
            if (descriptor == null)
            {
                continue;
            }

            // With no projection the catalog schema is kept as is; a projection that throws
            // propagates out of this method.
            var inputSchema = export.ProjectInputSchema?.Invoke(descriptor.InputSchema) ?? descriptor.InputSchema;
            resolved[export.ExternalName] = new ExportedTool(export, inputSchema);
        }

        // The field is assigned only after the whole map is built, so a concurrent list or call
        // sees either the old map or the complete new one.
        _toolExports = resolved;
    }

    public async Task HandleAsync(HttpContext context, LocalMcpAdapterOptions options, CancellationToken cancellationToken)
    {
        // Upper-casing makes the verb check case-insensitive, so "post" is handled like "POST".
        var method = context.Request.Method.ToUpperInvariant();
        if (method == "POST")
        {
            await HandlePostAsync(context, options, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (method == "DELETE")
        {
            // A missing header gives an empty string; the 204 reply does not depend on whether a
            // matching session existed.
            var deleteSessionId = context.Request.Headers["Mcp-Session-Id"].ToString();
            _sessions.Remove(deleteSessionId);
            context.Response.StatusCode = (int)HttpStatusCode.NoContent;
            context.Response.ContentLength = 0;
            return;
        }

        // Any other verb, including GET, is refused with 405 and an Allow header naming the two
        // supported verbs.
        context.Response.Headers["Allow"] = "POST, DELETE";
        context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
        context.Response.ContentLength = 0;
    }

    private async Task HandlePostAsync(HttpContext context, LocalMcpAdapterOptions options, CancellationToken cancellationToken)
    {
        // Null means the body was too large and a 413 reply has already been written.
        var body = await ReadBodyAsync(context, options.MaxRequestBodyBytes, cancellationToken).ConfigureAwait(false);
        if (body == null)
        {
            return;
        }

        JsonDocument document;
        try
        {
            // A blank body is treated as an empty object, which has neither method nor id, so it
            // ends as a 202 with no content.
            document = JsonHelper.ParseDocument(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        }
        catch (JsonException ex)
        {
            // -32700 is the JSON-RPC parse-error code; the reply carries no id because none could
            // be read.
            await WriteJsonAsync(context.Response, (int)HttpStatusCode.BadRequest, McpJsonRpc.ErrorWithoutId(-32700, "JSON 解析失败: " + ex.Message)).ConfigureAwait(false);
            return;
        }

        using (document)
        {
            var root = document.RootElement;
            // A single message counts as 1 and a batch counts as its length, so a batch of 10 uses
            // 10 units of the request budget.
            var messageCount = root.ValueKind == JsonValueKind.Array ? root.GetArrayLength() : 1;
            // An oversized batch is rejected before the budget is charged, so it uses none of it.
            if (root.ValueKind == JsonValueKind.Array && messageCount > options.MaxBatchItems)
            {
                await WriteJsonAsync(context.Response, (int)HttpStatusCode.RequestEntityTooLarge,
                    McpJsonRpc.ErrorWithoutId(-32600, $"JSON-RPC batch 最多支持 {options.MaxBatchItems} 条消息。")).ConfigureAwait(false);
                return;
            }

            // An empty batch would count 0; raising the count to 1 makes even an empty array cost
            // one request.
            messageCount = Math.Max(1, messageCount);
            // Example: limit 60, with 55 already used in this window, and a batch of 10: 65 > 60,
            // so the whole batch is refused, not just the overflow, and Retry-After gets the
            // seconds left in the window.
            if (!_budget.TryAcquireRequests(messageCount, options.MaxRequestsPerMinute, out var retryAfterSeconds))
            {
                context.Response.Headers["Retry-After"] = retryAfterSeconds.ToString();
                await WriteJsonAsync(context.Response, (int)HttpStatusCode.TooManyRequests,
                    McpJsonRpc.ErrorWithoutId(-32000, "MCP 请求频率超出本地安全限制，请稍后重试。", new
                    {
                        code = "mcp_rate_limit_exceeded",
                        retryAfterSeconds
                    })).ConfigureAwait(false);
                return;
            }

            // Batch items are dispatched one after another in array order, and the responses keep
            // that order.
            if (root.ValueKind == JsonValueKind.Array)
            {
                var responses = new List<object>();
                foreach (var item in root.EnumerateArray())
                {
                    // isBatch makes per-item errors come back as array entries instead of being
                    // written straight to the HTTP response.
                    var response = await DispatchSingleAsync(context, options, item, isBatch: true).ConfigureAwait(false);
                    if (response != null)
                    {
                        responses.Add(response);
                    }
                }

                // Every item was a notification or produced no reply, so the batch is answered
                // with 202 and an empty body.
                if (responses.Count == 0)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Accepted;
                    context.Response.ContentLength = 0;
                    return;
                }

                await WriteJsonAsync(context.Response, (int)HttpStatusCode.OK, responses).ConfigureAwait(false);
                return;
            }

            // Null here means no reply object is owed, as for a notification.
            var response2 = await DispatchSingleAsync(context, options, root, isBatch: false).ConfigureAwait(false);
            if (response2 == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Accepted;
                context.Response.ContentLength = 0;
                return;
            }

            await WriteJsonAsync(context.Response, (int)HttpStatusCode.OK, response2).ConfigureAwait(false);
        }
    }

    private async Task<object?> DispatchSingleAsync(
        HttpContext context,
        LocalMcpAdapterOptions options,
        JsonElement msg,
        bool isBatch)
    {
        // A non-object item such as a string, number or array has no readable id, so the error
        // goes out without one; outside a batch it is written directly with status 400.
        if (msg.ValueKind != JsonValueKind.Object)
        {
            return isBatch
                ? McpJsonRpc.ErrorWithoutId(-32600, "消息必须是 JSON 对象。")
                : await RespondErrorAsync(context, (int)HttpStatusCode.BadRequest, default, -32600, "消息必须是 JSON 对象。").ConfigureAwait(false);
        }

        // An absent id becomes a default element of kind Undefined, which the error builders turn
        // into a reply with no id.
        var id = msg.TryGetProperty("id", out var idEl) ? idEl : default;
        // A missing id and "id": null both make the message a notification, which gets no reply.
        var hasId = id.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null;
        var method = msg.TryGetProperty("method", out var methodEl) ? methodEl.GetString() ?? string.Empty : string.Empty;
        var parameters = msg.TryGetProperty("params", out var paramsEl) ? paramsEl : default;

        if (string.IsNullOrWhiteSpace(method))
        {
            // With no id there is nobody to answer, so a message lacking both method and id is
            // dropped silently.
            return hasId ? McpJsonRpc.Error(id, -32600, "缺少 method 字段。") : null;
        }

        if (!hasId)
        {
            // Notifications are handled only for their side effects; notifications with unknown
            // methods are ignored.
            HandleNotification(context, method);
            return null;
        }

        // initialize is the only request served without a session header, because it is what
        // creates the session.
        if (method == "initialize")
        {
            return HandleInitialize(context, id, parameters, options);
        }

        var sessionId = context.Request.Headers["Mcp-Session-Id"].ToString();
        // Touch gets the raw header, and an empty or unknown id yields null, so the request is
        // refused.
        var session = _sessions.Touch(sessionId);
        if (session == null)
        {
            // A batch item gets the error inline; a single request gets it written as HTTP 404,
            // which tells the client to initialize again.
            return isBatch
                ? McpJsonRpc.Error(id, -32600, "Mcp-Session-Id 缺失或无效，请重新 initialize。")
                : await RespondErrorAsync(context, (int)HttpStatusCode.NotFound, id, -32600, "Mcp-Session-Id 缺失或无效，请重新 initialize。").ConfigureAwait(false);
        }

        // Between initialize and the notifications/initialized notification only ping works; every
        // other method gets -32002.
        if (!session.Initialized && method != "ping")
        {
            return McpJsonRpc.Error(id, -32002, "尚未完成 initialize 握手。");
        }

        // The resource methods match only when ExposeResourceMethods is on; when it is off they
        // fall through to the -32601 unsupported-method error, the same as unknown names.
        return method switch
        {
            "ping" => McpJsonRpc.Success(id, new { }),
            "tools/list" => HandleToolsList(id, options),
            "tools/call" => await HandleToolsCallAsync(session, id, parameters, options).ConfigureAwait(false),
            "resources/list" when options.ExposeResourceMethods => HandleResourcesList(id, options),
            "resources/read" when options.ExposeResourceMethods => await HandleResourcesReadAsync(id, parameters, options).ConfigureAwait(false),
            _ => McpJsonRpc.Error(id, -32601, "不支持的方法: " + method)
        };
    }

    /// <summary>
    /// Every initialize creates a fresh session, even for a client that already has one, and
    /// returns its id in the Mcp-Session-Id response header; the new session starts uninitialized.
    /// </summary>
    private object HandleInitialize(HttpContext context, JsonElement id, JsonElement parameters, LocalMcpAdapterOptions options)
    {
        // This default is used when params are missing, are not an object, or carry no string
        // protocolVersion.
        var requestedVersion = "2025-03-26";
        string? clientName = null;

        if (parameters.ValueKind == JsonValueKind.Object)
        {
            if (parameters.TryGetProperty("protocolVersion", out var pv) && pv.ValueKind == JsonValueKind.String)
            {
                requestedVersion = pv.GetString() ?? requestedVersion;
            }

            if (parameters.TryGetProperty("clientInfo", out var ci) && ci.ValueKind == JsonValueKind.Object)
            {
                if (ci.TryGetProperty("name", out var name))
                    clientName = name.GetString();
            }
        }

        // Besides the client name, which may be null, the session stores the sensitive-reads
        // setting in force when it was created.
        var session = _sessions.Create(clientName, options.AllowSensitiveReads);
        context.Response.Headers["Mcp-Session-Id"] = session.Id;

        return McpJsonRpc.Success(id, new
        {
            // 当前 Adapter 使用 Streamable HTTP 单端点；优先返回客户端请求版本。
            protocolVersion = NegotiateProtocolVersion(requestedVersion),
            serverInfo = new { name = "GalvaRia MCP Adapter", version = "0.3.0" },
            instructions = "GalvaRia MCP Adapter exposes the local GalvaRia desktop state and client capabilities. It is a thin adapter over IAIResourceService and IToolInvoker, not the legacy Gateway. Prefer resources/read for state snapshots, call workflow.plan before multi-step financial workflows, and never assume market/account data is current without reading a fresh resource or tool result. The adapter is disabled by default and requires a loopback Bearer pairing token. Mutating tools are disabled unless GALVARIA_MCP_ALLOW_MUTATING=true and every call explicitly sets confirmMutatingTool=true. Sensitive account reads require GALVARIA_MCP_ALLOW_SENSITIVE_READS=true.",
            capabilities = new
            {
                tools = new { listChanged = false },
                resources = new { listChanged = false, subscribe = false }
            }
        });
    }

    /// <summary>
    /// The requested version is echoed back only if it is one of the two recognized strings;
    /// anything else, including a malformed value, is answered with the default.
    /// </summary>
    private static string NegotiateProtocolVersion(string requested)
    {
        return requested switch
        {
            "2025-03-26" => requested,
            "2024-11-05" => requested,
            _ => "2025-03-26"
        };
    }

    private void HandleNotification(HttpContext context, string method)
    {
        // Only this notification has an effect: it marks the session named in the header as
        // initialized, so later requests beyond ping are served. An unknown or missing id is
        // ignored without error.
        if (method == "notifications/initialized")
        {
            var sessionId = context.Request.Headers["Mcp-Session-Id"].ToString();
            var session = _sessions.Touch(sessionId);
            if (session != null)
            {
                session.Initialized = true;
            }
        }
    }

    private object HandleToolsList(JsonElement id, LocalMcpAdapterOptions options)
    {
        // 先挑出当前配置允许暴露的工具，避免声明一个实际无法调用的面。
        // With exports configured, only exported tools are listed, under their external names and
        // projected schemas.
        var exports = _toolExports;
        // Both branches yield (name, descriptor, schema) triples. The export branch looks each
        // descriptor up again, so an export whose internal tool has left the catalog drops out.
        // The two option filters match those tools/call applies, so a listed tool is not refused
        // by those same checks.
        var tools = (exports == null
                ? _commandCatalog.List().Select(tool => (Name: tool.Name, Tool: tool, InputSchema: tool.InputSchema))
                : exports.Select(pair => (Name: pair.Key, Tool: _commandCatalog.Find(pair.Value.Export.InternalName), InputSchema: pair.Value.InputSchema))
                    .Where(entry => entry.Tool != null)
                    .Select(entry => (entry.Name, Tool: entry.Tool!, entry.InputSchema)))
            .Where(entry => options.AllowMutatingTools || !entry.Tool.IsMutating)
            .Where(entry => options.AllowSensitiveReads || !IsSensitiveTool(entry.Tool))
            .ToArray();

        // 工具名本身必须保持 AI 指令名称稳定；标题使用 MCP 标准 title 或从描述前缀安全推断。
        var mcpTools = new List<object>(tools.Length);
        // The external name is what clients call; title, description and annotations still come
        // from the internal descriptor.
        foreach (var (toolName, tool, inputSchema) in tools)
        {
            var item = new Dictionary<string, object?>
            {
                ["name"] = toolName,
                ["title"] = ResolveToolTitle(tool),
                ["description"] = BuildToolDescription(tool),
                ["inputSchema"] = ParseJsonOrEmpty(inputSchema),
                ["annotations"] = BuildToolAnnotations(tool)
            };
            // An output schema is added only when it parses to a JSON object; blank, malformed or
            // non-object schemas are left out rather than failing the listing.
            if (TryParseSchemaObject(tool.OutputSchema, out var outputSchema))
            {
                item["outputSchema"] = outputSchema;
            }
            mcpTools.Add(item);
        }

        return McpJsonRpc.Success(id, new
        {
            tools = mcpTools
        });
    }

    private async Task<object> HandleToolsCallAsync(McpSession session, JsonElement id, JsonElement parameters, LocalMcpAdapterOptions options)
    {
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return McpJsonRpc.Error(id, -32602, "params 必须是对象。");
        }

        var name = parameters.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? string.Empty : string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            return McpJsonRpc.Error(id, -32602, "缺少 name 字段。");
        }

        // With exports configured, the name must be an exported external name; the call goes to
        // its internal tool.
        ExportedTool? exported = null;
        var exports = _toolExports;
        // When exports are configured, a catalog name that is not also an external name is treated
        // as unknown.
        if (exports != null && !exports.TryGetValue(name, out exported))
        {
            return McpJsonRpc.Error(id, -32601, "未找到工具: " + name);
        }

        // Without exports, the client's name is the catalog name; with exports, it is translated
        // to the internal name first.
        var descriptor = _commandCatalog.Find(exported?.Export.InternalName ?? name);
        if (descriptor == null)
        {
            return McpJsonRpc.Error(id, -32601, "未找到工具: " + name);
        }

        // The option check runs before the confirmation check, so with mutating tools disabled the
        // client gets mutating_tools_disabled even if it confirmed.
        if (descriptor.IsMutating && !options.AllowMutatingTools)
        {
            return McpJsonRpc.Error(id, -32000, "MCP adapter 默认禁用修改类工具。设置 GALVARIA_MCP_ALLOW_MUTATING=true 后仍需显式确认。", new { code = "mutating_tools_disabled" });
        }

        var arguments = parameters.TryGetProperty("arguments", out var argsEl) ? argsEl : default;
        // Confirmation may sit on params or inside arguments. When it sits inside arguments, it is
        // also forwarded to the tool as part of the arguments text.
        var explicitlyConfirmed = HasTruthyProperty(parameters, "confirmMutatingTool") || HasTruthyProperty(arguments, "confirmMutatingTool");
        if (descriptor.IsMutating && !explicitlyConfirmed)
        {
            return McpJsonRpc.Error(id, -32000, "修改类工具需要显式设置 confirmMutatingTool=true。", new { code = "mutating_tool_confirmation_required" });
        }

        // IsSensitiveTool also counts tools that map to sensitive resources, for example one that
        // maps to an audit/ name.
        var sensitiveRead = IsSensitiveTool(descriptor);
        if (sensitiveRead && !options.AllowSensitiveReads)
        {
            return McpJsonRpc.Error(id, -32000, "MCP adapter 默认不开放账户类敏感读取。", new { code = "sensitive_reads_disabled" });
        }

        // One unit of the sensitive budget is taken per call, before argument validation, so a
        // call later rejected for bad arguments still counts.
        if (sensitiveRead && !_budget.TryAcquireSensitiveRequests(1, options.MaxSensitiveRequestsPerMinute, out var retryAfterSeconds))
        {
            return McpJsonRpc.Error(id, -32000, "敏感读取频率超出本地安全限制，请稍后重试。", new { code = "sensitive_rate_limit_exceeded", retryAfterSeconds });
        }

        // An exported tool checks its arguments against the tool's original input schema first.
        if (exported?.Export.ValidateArguments is { } validate)
        {
            // Absent arguments are validated as an empty object; the using declaration keeps this
            // document alive until the method returns, which covers the validate call.
            using var emptyArguments = JsonDocument.Parse("{}");
            var validationError = validate(
                descriptor.InputSchema,
                arguments.ValueKind == JsonValueKind.Undefined ? emptyArguments.RootElement : arguments);
            // A non-null string is the validator's message and is returned as a -32602
            // invalid-params error.
            if (validationError != null)
            {
                return McpJsonRpc.Error(id, -32602, validationError);
            }
        }

        // Only objects and arrays are forwarded as raw JSON; a scalar or missing value becomes
        // "{}", even though a scalar was passed to the validator as is.
        var argumentsJson = arguments.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? arguments.GetRawText()
            : "{}";

        // descriptor.Name is used rather than the client-facing name, so an export always runs its
        // internal tool.
        var result = await ExecuteToolAsync(descriptor.Name, argumentsJson, session, options, explicitlyConfirmed).ConfigureAwait(false);
        // The result is sent twice: as serialized text in content and as structuredContent. Tool
        // failure is shown through isError, taken from Success, rather than as a JSON-RPC error.
        var payload = JsonHelper.SerializeObjectByModel(result, McpJsonRpc.Options);

        return McpJsonRpc.Success(id, new
        {
            content = new[]
            {
                new
                {
                    type = "text",
                    text = payload
                }
            },
            structuredContent = result,
            isError = !result.Success
        });
    }

    private async Task<AICommandResult> ExecuteToolAsync(
        string toolName,
        string argumentsJson,
        McpSession session,
        LocalMcpAdapterOptions options,
        bool explicitlyConfirmed)
    {
        // A tool with a resource mapping is answered by reading that resource, so _toolInvoker is
        // never called for it.
        var resourceUri = MapToolNameToResourceUri(toolName);
        if (!string.IsNullOrWhiteSpace(resourceUri))
        {
            var resource = await _resourceService.ReadResourceAsync(resourceUri).ConfigureAwait(false);
            return AICommandResult.Ok("已读取资源", new
            {
                tool = toolName,
                resource.Name,
                resource.Description,
                value = resource.Data
            });
        }

        // A new execution context is built for each call from the session's context plus the
        // current options, so option values apply per call.
        var context = new AIExecutionContext
        {
            SessionId = session.Context.SessionId,
            UserId = session.Context.UserId,
            PageKey = session.Context.PageKey,
            TraceId = session.Context.TraceId,
            AllowMutatingTools = options.AllowMutatingTools,
            IsUserConfirmed = explicitlyConfirmed,
            AllowSensitiveReads = options.AllowSensitiveReads
        };

        return await _toolInvoker.InvokeAsync(toolName, argumentsJson, context).ConfigureAwait(false);
    }

    private object HandleResourcesList(JsonElement id, LocalMcpAdapterOptions options)
    {
        var resources = _resourceService.ListResources()
            .Where(resource => options.AllowSensitiveReads || !IsSensitiveResource(resource.Name))
            .Select(resource => new
            {
                uri = "galvaria://" + resource.Name,
                name = resource.Name,
                description = resource.Description,
                mimeType = "application/json"
            })
            .ToArray();

        return McpJsonRpc.Success(id, new
        {
            resources
        });
    }

    private async Task<object> HandleResourcesReadAsync(JsonElement id, JsonElement parameters, LocalMcpAdapterOptions options)
    {
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return McpJsonRpc.Error(id, -32602, "params 必须是对象。");
        }

        var uri = parameters.TryGetProperty("uri", out var uriEl) ? uriEl.GetString() ?? string.Empty : string.Empty;
        if (string.IsNullOrWhiteSpace(uri))
        {
            return McpJsonRpc.Error(id, -32602, "缺少 uri 字段。");
        }

        var name = uri.StartsWith("galvaria://", StringComparison.OrdinalIgnoreCase)
            ? uri.Substring("galvaria://".Length)
            : uri;

        if (IsSensitiveResource(name) && !options.AllowSensitiveReads)
        {
            return McpJsonRpc.Error(id, -32000, "MCP adapter 默认不开放账户类敏感资源。", new { code = "sensitive_reads_disabled" });
        }

        // The sensitive budget is charged only for sensitive names, and only after the permission
        // check has passed.
        if (IsSensitiveResource(name) && !_budget.TryAcquireSensitiveRequests(1, options.MaxSensitiveRequestsPerMinute, out var retryAfterSeconds))
        {
            return McpJsonRpc.Error(id, -32000, "敏感资源读取频率超出本地安全限制，请稍后重试。", new { code = "sensitive_rate_limit_exceeded", retryAfterSeconds });
        }

        var resource = await _resourceService.ReadResourceAsync(name).ConfigureAwait(false);
        // A resource's own Text takes precedence; otherwise its Data is serialized, so the reply
        // always carries text.
        var text = resource.Text ?? JsonHelper.SerializeObjectByModel(resource.Data, McpJsonRpc.Options);

        return McpJsonRpc.Success(id, new
        {
            contents = new[]
            {
                new
                {
                    // The URI is rebuilt from the name the service reports, not echoed from the
                    // request.
                    uri = "galvaria://" + resource.Name,
                    mimeType = "application/json",
                    text
                }
            }
        });
    }

    private static bool IsSensitiveResource(string resourceName)
    {
        // The prefixes include the slash, so "accounts/x" is not sensitive while "account/x" is;
        // events/recent matches only exactly.
        return resourceName.StartsWith("trade/", StringComparison.OrdinalIgnoreCase)
            || resourceName.StartsWith("account/", StringComparison.OrdinalIgnoreCase)
            || resourceName.StartsWith("positions/", StringComparison.OrdinalIgnoreCase)
            || resourceName.StartsWith("orders/", StringComparison.OrdinalIgnoreCase)
            || resourceName.StartsWith("transactions/", StringComparison.OrdinalIgnoreCase)
            || resourceName.StartsWith("audit/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(resourceName, "events/recent", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSensitiveTool(AICommandDescriptor descriptor)
    {
        // Example: context.get-audit-recent maps to audit/recent, which starts with audit/, so the
        // tool is sensitive even when AIToolSecurityPolicy alone does not flag it.
        var resourceUri = MapToolNameToResourceUri(descriptor.Name);
        return AIToolSecurityPolicy.IsSensitiveRead(descriptor)
            || (resourceUri != null && IsSensitiveResource(resourceUri));
    }

    private static string? MapToolNameToResourceUri(string toolName)
    {
        return toolName switch
        {
            "context.get-runtime-state" => "system/runtime-state",
            "context.get-capability-index" => "mcp/capability-index",
            "context.get-artifact-renderers" => "artifacts/renderers",
            "context.get-workflow-skills" => "skills/workflow-skills",
            "context.get-current-page" => "workspace/current-page",
            "context.list-available-pages" => "workspace/available-pages",
            "context.get-displayed-widgets" => "workspace/displayed-widgets",
            "context.get-current-security" => "security/current",
            "context.list-widget-catalog" => "widgets/catalog",
            "context.get-audit-recent" => "audit/recent",
            "diagnostics.export-audit" => "audit/export",
            _ => null
        };
    }

    private static object BuildToolAnnotations(AICommandDescriptor tool)
    {
        // A tool counts as read-only only when it is marked read-only and is not mutating;
        // destructiveHint is simply the negation, so every other tool is flagged destructive.
        var readOnlyHint = tool.IsReadOnly && !tool.IsMutating;
        return new
        {
            title = ResolveToolTitle(tool),
            readOnlyHint,
            destructiveHint = !readOnlyHint
        };
    }

    private static string ResolveToolTitle(AICommandDescriptor tool)
    {
        if (!string.IsNullOrWhiteSpace(tool.Title))
        {
            return tool.Title.Trim();
        }

        var description = tool.Description.Trim();
        // The title is the text before the first ideographic full stop: "Get quote。Returns price"
        // gives "Get quote". A stop at index 0 does not count.
        var splitAt = description.IndexOf('。');
        if (splitAt > 0)
        {
            return description.Substring(0, splitAt).Trim();
        }

        // With no usable stop, the whole trimmed description becomes the title, or the tool name
        // when the description is blank.
        return string.IsNullOrWhiteSpace(description) ? tool.Name : description;
    }

    private static string BuildToolDescription(AICommandDescriptor tool)
    {
        // The metadata is appended in brackets, as in "Reads X [risk=...; readOnly=true;
        // exposure=...; scopes=a,b]".
        var annotations = new List<string>(3)
        {
            "risk=" + tool.RiskLevel,
            "readOnly=" + tool.IsReadOnly.ToString().ToLowerInvariant(),
            "exposure=" + tool.ExternalExposureMode
        };

        if (tool.RequiredScopes.Count > 0)
        {
            annotations.Add("scopes=" + string.Join(",", tool.RequiredScopes));
        }

        return tool.Description + " [" + string.Join("; ", annotations) + "]";
    }

    private static JsonElement ParseJsonOrEmpty(string json)
    {
        try
        {
            // A blank schema becomes an empty object schema; the root is cloned because the
            // document is disposed when the using block ends.
            using var document = JsonHelper.ParseDocument(string.IsNullOrWhiteSpace(json) ? "{\"type\":\"object\",\"properties\":{}}" : json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed schema JSON falls back to the same empty object schema, so tools/list does
            // not fail on a bad input schema; valid JSON that is not an object is returned as is.
            using var fallback = JsonHelper.ParseDocument("{\"type\":\"object\",\"properties\":{}}");
            return fallback.RootElement.Clone();
        }
    }

    private static bool TryParseSchemaObject(string json, out JsonElement schema)
    {
        schema = default;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var document = JsonHelper.ParseDocument(json);
            schema = document.RootElement.Clone();
            // Valid JSON that is not an object, such as an array or a string, still reports false.
            return schema.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool HasTruthyProperty(JsonElement element, string propertyName)
    {
        // This also returns false when the element is Undefined, as with absent arguments, so
        // callers can pass either level without checking first.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        // Only true, "true" in any letter case, "1" and the integer 1 count; false, 0, "yes" and 2
        // do not.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.String => string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) || value.GetString() == "1",
            JsonValueKind.Number => value.TryGetInt32(out var number) && number == 1,
            _ => false
        };
    }

    /// <summary>
    /// Used only outside batches: it writes the error itself and returns null, so the caller has no
    /// reply object to send.
    /// </summary>
    private async Task<object?> RespondErrorAsync(HttpContext context, int statusCode, JsonElement id, int code, string message)
    {
        // A default (Undefined) id gives an error with no id; any other id, including JSON null,
        // is echoed.
        var payload = id.ValueKind == JsonValueKind.Undefined
            ? McpJsonRpc.ErrorWithoutId(code, message)
            : McpJsonRpc.Error(id, code, message);

        await WriteJsonAsync(context.Response, statusCode, payload).ConfigureAwait(false);
        return null;
    }

    private static async Task<string?> ReadBodyAsync(HttpContext context, int maxBytes, CancellationToken cancellationToken)
    {
        // A declared Content-Length over the limit is refused before anything is read; with no
        // length the comparison is false, and the loop below enforces the limit.
        if (context.Request.ContentLength > maxBytes)
        {
            await WriteJsonAsync(context.Response, (int)HttpStatusCode.RequestEntityTooLarge,
                McpJsonRpc.ErrorWithoutId(-32600, $"MCP 请求体不能超过 {maxBytes} 字节。")).ConfigureAwait(false);
            return null;
        }

        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var bytesRead = await context.Request.Body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                break;
            }

            // The check runs before copying, so the buffer never exceeds maxBytes, and a body of
            // exactly maxBytes is accepted. With a limit of 10000, a full first read of 8192 fits,
            // and a second full read would make 16384, so the body is refused.
            if (buffer.Length + bytesRead > maxBytes)
            {
                await WriteJsonAsync(context.Response, (int)HttpStatusCode.RequestEntityTooLarge,
                    McpJsonRpc.ErrorWithoutId(-32600, $"MCP 请求体不能超过 {maxBytes} 字节。")).ConfigureAwait(false);
                return null;
            }

            await buffer.WriteAsync(chunk.AsMemory(0, bytesRead)).ConfigureAwait(false);
        }

        // The bytes are decoded as UTF-8 whatever charset the request declares.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static async Task WriteJsonAsync(HttpResponse response, int statusCode, object payload)
    {
        // Every writer completes the response, so nothing may write to it afterwards.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, McpJsonRpc.Options);
        // Serializing to bytes first gives the exact Content-Length before the headers go out.
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength = bytes.Length;
        await response.Body.WriteAsync(bytes).ConfigureAwait(false);
        await response.CompleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Pairs an export with the input schema projected at configuration time, so tools/list does
    /// not run the projection again.
    /// </summary>
    private sealed record ExportedTool(LocalMcpToolExport Export, string InputSchema);
}

internal static class McpJsonRpc
{
    /// <summary>
    /// The camel-case policy renames members of anonymous reply objects (resource.Name becomes
    /// name). Nulls are omitted, so an envelope writes only result or only error, and an id of C#
    /// null is left out entirely.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static object Success(JsonElement id, object result)
    {
        return new JsonRpcEnvelope
        {
            Id = CloneOrNull(id),
            Result = result
        };
    }

    /// <summary>
    /// When data is null it is omitted from the output.
    /// </summary>
    public static object Error(JsonElement id, int code, string message, object? data = null)
    {
        return new JsonRpcEnvelope
        {
            Id = CloneOrNull(id),
            Error = new JsonRpcError
            {
                Code = code,
                Message = message,
                Data = data
            }
        };
    }

    /// <summary>
    /// Used when no id is known, as for parse failures, oversized bodies and rate limiting.
    /// </summary>
    public static object ErrorWithoutId(int code, string message, object? data = null)
    {
        return new JsonRpcEnvelope
        {
            Id = null,
            Error = new JsonRpcError
            {
                Code = code,
                Message = message,
                Data = data
            }
        };
    }

    /// <summary>
    /// An Undefined id becomes C# null and is omitted. Any other id is cloned, so the reply no
    /// longer depends on the request's JsonDocument, which is disposed later.
    /// </summary>
    private static object? CloneOrNull(JsonElement id)
        => id.ValueKind == JsonValueKind.Undefined ? null : id.Clone();
}

internal sealed class JsonRpcEnvelope
{
    /// <summary>
    /// The explicit JSON names on this class take precedence over the camel-case policy; jsonrpc is
    /// always "2.0".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; } = "2.0";

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public object? Id { get; set; }

    /// <summary>
    /// McpJsonRpc never sets both Result and Error, so exactly one of them is written.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public object? Result { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public JsonRpcError? Error { get; set; }
}

internal sealed class JsonRpcError
{
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public int Code { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public object? Data { get; set; }
}

/// <summary>
/// A fixed one-minute window shared by two counters; the lock makes each check-and-add atomic
/// across concurrent requests.
/// </summary>
internal sealed class McpRequestBudget
{
    private readonly object _gate = new();
    /// <summary>
    /// The first window starts when the budget is constructed, not at the first request.
    /// </summary>
    private DateTime _windowStartUtc = DateTime.UtcNow;
    private int _requestCount;
    private int _sensitiveRequestCount;

    public bool TryAcquireRequests(int count, int limit, out int retryAfterSeconds)
    {
        lock (_gate)
        {
            ResetWindowIfNeeded();
            // A refused attempt adds nothing. With limit 60 and 58 used, a count of 3 gives 61 >
            // 60 and is refused; a count of 2 is granted and reaches 60.
            if (_requestCount + count > limit)
            {
                retryAfterSeconds = GetRetryAfterSeconds();
                return false;
            }

            _requestCount += count;
            retryAfterSeconds = 0;
            return true;
        }
    }

    /// <summary>
    /// This counter has its own limit but shares the window with ordinary requests; a sensitive
    /// call has also already used one unit of the request budget through its POST.
    /// </summary>
    public bool TryAcquireSensitiveRequests(int count, int limit, out int retryAfterSeconds)
    {
        lock (_gate)
        {
            ResetWindowIfNeeded();
            if (_sensitiveRequestCount + count > limit)
            {
                retryAfterSeconds = GetRetryAfterSeconds();
                return false;
            }

            _sensitiveRequestCount += count;
            retryAfterSeconds = 0;
            return true;
        }
    }

    private void ResetWindowIfNeeded()
    {
        // Both counters reset together once a full minute has passed since the window began; the
        // new window starts now, not on a minute boundary.
        if (DateTime.UtcNow - _windowStartUtc >= TimeSpan.FromMinutes(1))
        {
            _windowStartUtc = DateTime.UtcNow;
            _requestCount = 0;
            _sensitiveRequestCount = 0;
        }
    }

    private int GetRetryAfterSeconds()
    {
        // Returns the seconds left in the window, rounded up and at least 1: with 40.2 s elapsed,
        // 19.8 s remain, reported as 20.
        var retryAfter = TimeSpan.FromMinutes(1) - (DateTime.UtcNow - _windowStartUtc);
        return Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
    }
}
