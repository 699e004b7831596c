/*
 * Keeps MCP sessions in memory, keyed by a generated id. Create issues each session an execution
 * context that forbids mutating tools and carries the caller's sensitive-read flag. Touch
 * refreshes LastSeenUtc on every successful lookup. Expired sessions are swept only when Create
 * runs, so idle sessions stay until the next Create.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI.Mcp;

/// <summary>MCP 会话注册表。</summary>
internal sealed class McpSessionRegistry
{
    private readonly ConcurrentDictionary<string, McpSession> _sessions = new(StringComparer.Ordinal);

    /// <summary>创建新的会话。</summary>
    public McpSession Create(string clientName, bool allowSensitiveReads)
    {
        PurgeExpired();
        // The 32-hex-digit "N" form of a new Guid is used as Id, SessionId and TraceId alike.
        var id = Guid.NewGuid().ToString("N");
        var session = new McpSession
        {
            Id = id,
            ClientName = clientName,
            LastSeenUtc = DateTime.UtcNow,
            Context = new AIExecutionContext
            {
                SessionId = id,
                UserId = "mcp-local",
                TraceId = id,
                AllowMutatingTools = false,
                AllowSensitiveReads = allowSensitiveReads
            }
        };
        _sessions[id] = session;
        return session;
    }

    /// <summary>根据 ID 查找并更新活跃时间。</summary>
    public McpSession? Touch(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        if (_sessions.TryGetValue(id, out var session))
        {
            session.LastSeenUtc = DateTime.UtcNow;
            return session;
        }
        return null;
    }

    /// <summary>移除会话。</summary>
    public bool Remove(string? id)
    {
        // Null or blank ids return false without touching the dictionary.
        return !string.IsNullOrWhiteSpace(id) && _sessions.TryRemove(id, out _);
    }

    /// <summary>清理 30 分钟未活跃的会话。</summary>
    private void PurgeExpired()
    {
        // Only sessions whose LastSeenUtc is strictly older than the cutoff are removed, and
        // ConcurrentDictionary allows removal while enumerating.
        var cutoff = DateTime.UtcNow.AddMinutes(-30);
        foreach (var (key, session) in _sessions)
        {
            if (session.LastSeenUtc < cutoff)
                _sessions.TryRemove(key, out _);
        }
    }
}

/// <summary>McpSession 会话记录。</summary>
internal sealed class McpSession
{
    public string Id { get; init; } = string.Empty;
    public string? ClientName { get; init; }
    public bool Initialized { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public AIExecutionContext Context { get; init; } = new();
}
