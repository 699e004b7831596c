/*
 * Keeps a per-account list of message-center messages in memory, backed by a JSON state file, and
 * adds to it from two push-notification streams on the event bus. Every public operation first
 * calls EnsureStorageInitialized, which reloads the list from the current account's file whenever
 * the resolved account key or path has changed. Changes are made under _syncRoot; afterwards
 * PersistState writes a copy of the list and StateChanged is raised, and calls that change nothing
 * skip both steps. Push payloads are parsed from JSON into messages and go through AddMessage,
 * which upserts by Id and keeps the list sorted newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Gms;
using GalvaRia.Model.MessageCenter;
using GalvaRia.Util;
using System.IO;
using System.Text.Json;

namespace GalvaRia.Business.MessageCenter;

public sealed class MessageCenterService : IMessageCenterService
{
    /// <summary>
    /// Orders newest first by ReceivedAt; equal times fall back to descending ordinal Id, so the
    /// order is stable across reloads (same time, Ids "a" and "b" gives "b" then "a").
    /// </summary>
    private static readonly Comparison<MessageCenterMessage> MessageComparer = (left, right) =>
    {
        int compared = right.ReceivedAt.CompareTo(left.ReceivedAt);
        if (compared != 0)
        {
            return compared;
        }

        return string.CompareOrdinal(right.Id, left.Id);
    };

    /// <summary>
    /// Both subscriptions are kept only so Dispose can detach the push handlers.
    /// </summary>
    private readonly IDisposable _feedbackSubscription;
    private readonly IDisposable _communitySubscription;
    /// <summary>
    /// Guards _messages, _loadedAccountKey and _storagePath; file I/O and event raising happen
    /// outside it.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly List<MessageCenterMessage> _messages = new();

    /// <summary>
    /// Null until the first EnsureStorageInitialized call, so that first call always loads from
    /// disk.
    /// </summary>
    private string? _loadedAccountKey;
    private string? _storagePath;
    private bool _disposed;

    /// <summary>
    /// Pushes that arrive before any public call still load the account's file first, because
    /// AddMessage calls EnsureStorageInitialized.
    /// </summary>
    public MessageCenterService(CalreVioEventBus eventBus)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        _feedbackSubscription = eventBus.Subscribe<GmsFeedbackPushedEvent>(e => OnGmsFeedbackPush(e.Data));
        _communitySubscription = eventBus.Subscribe<GmsCommunityPushedEvent>(e => OnGmsCommunityPush(e.Data));
    }

    public event EventHandler? StateChanged;

    /// <summary>
    /// Only detaches the push handlers; the in-memory list and the state file are left as they are,
    /// and repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _feedbackSubscription.Dispose();
        _communitySubscription.Dispose();
    }

    /// <summary>
    /// Messages are cloned, so edits to the returned objects leave the stored list untouched;
    /// UnreadCount is computed under the same lock, so it matches the returned array.
    /// </summary>
    public MessageCenterSnapshot GetSnapshot()
    {
        EnsureStorageInitialized();
        lock (_syncRoot)
        {
            return new MessageCenterSnapshot
            {
                Messages = _messages
                    .Select(message => Clone(message))
                    .ToArray(),
                UnreadCount = _messages.Count(message => !message.IsRead)
            };
        }
    }

    public void AddMessage(MessageCenterMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        EnsureStorageInitialized();

        // Normalizing happens before the lookup, so a blank Id becomes a fresh GUID and always
        // appends, and a padded Id matches the trimmed stored one.
        MessageCenterMessage normalizedMessage = NormalizeMessage(message);
        lock (_syncRoot)
        {
            int existingIndex = _messages.FindIndex(candidate => string.Equals(candidate.Id, normalizedMessage.Id, StringComparison.Ordinal));
            if (existingIndex >= 0)
            {
                _messages[existingIndex] = normalizedMessage;
            }
            else
            {
                _messages.Add(normalizedMessage);
            }

            // The list is re-sorted after every upsert, because a replaced entry may carry a
            // different ReceivedAt.
            _messages.Sort(MessageComparer);
        }

        // Writing to disk and notifying subscribers run outside the lock, so slow I/O or handler
        // code never holds _syncRoot.
        PersistState();
        RaiseStateChanged();
    }

    public void MarkAllAsRead()
    {
        EnsureStorageInitialized();

        bool changed = false;
        lock (_syncRoot)
        {
            for (int i = 0; i < _messages.Count; i++)
            {
                if (_messages[i].IsRead)
                {
                    continue;
                }

                // The entry is swapped for a copy with IsRead set instead of being changed in
                // place.
                _messages[i] = Clone(_messages[i], isRead: true);
                changed = true;
            }
        }

        if (changed)
        {
            PersistState();
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// An unknown or already-read Id returns with no write and no event; a blank Id throws
    /// ArgumentException.
    /// </summary>
    public void MarkAsRead(string messageId)
    {
        EnsureStorageInitialized();

        string normalizedMessageId = NormalizeMessageId(messageId);
        bool changed = false;
        lock (_syncRoot)
        {
            int existingIndex = _messages.FindIndex(message => string.Equals(message.Id, normalizedMessageId, StringComparison.Ordinal));
            if (existingIndex < 0 || _messages[existingIndex].IsRead)
            {
                return;
            }

            _messages[existingIndex] = Clone(_messages[existingIndex], isRead: true);
            changed = true;
        }

        if (changed)
        {
            PersistState();
            RaiseStateChanged();
        }
    }

    public void RemoveMessage(string messageId)
    {
        EnsureStorageInitialized();

        string normalizedMessageId = NormalizeMessageId(messageId);
        bool changed;
        lock (_syncRoot)
        {
            // RemoveAll drops every entry with that Id, and only a positive count triggers the
            // write and the event.
            changed = _messages.RemoveAll(message => string.Equals(message.Id, normalizedMessageId, StringComparison.Ordinal)) > 0;
        }

        if (changed)
        {
            PersistState();
            RaiseStateChanged();
        }
    }

    public void Clear()
    {
        EnsureStorageInitialized();

        bool changed = false;
        lock (_syncRoot)
        {
            if (_messages.Count > 0)
            {
                _messages.Clear();
                changed = true;
            }
        }

        if (changed)
        {
            PersistState();
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// The account key is resolved on every call, so an account switch is picked up lazily: the old
    /// list is discarded and replaced by the new account's file contents, sorted.
    /// </summary>
    private void EnsureStorageInitialized()
    {
        string currentAccountKey = ResolveAccountKey();
        string currentStoragePath = AppPaths.GetMessageCenterStatePath(currentAccountKey);

        lock (_syncRoot)
        {
            if (string.Equals(_loadedAccountKey, currentAccountKey, StringComparison.Ordinal)
                && string.Equals(_storagePath, currentStoragePath, StringComparison.Ordinal))
            {
                return;
            }

            _loadedAccountKey = currentAccountKey;
            _storagePath = currentStoragePath;
            _messages.Clear();
            _messages.AddRange(LoadPersistedMessages(currentStoragePath));
            _messages.Sort(MessageComparer);
        }
    }

    private static string ResolveAccountKey()
    {
        return CurrentUserStorageIdentity.Require(nameof(MessageCenterService));
    }

    /// <summary>
    /// A missing file, a null or empty Messages list, and any read or parse error all give an empty
    /// list; errors are logged, not rethrown, so an unreadable file leaves the account with no
    /// messages.
    /// </summary>
    private static IReadOnlyList<MessageCenterMessage> LoadPersistedMessages(string storagePath)
    {
        if (!File.Exists(storagePath))
        {
            return Array.Empty<MessageCenterMessage>();
        }

        try
        {
            string rawJson = File.ReadAllText(storagePath);
            PersistedMessageCenterState? state = JsonHelper.DeserializeObjectByString<PersistedMessageCenterState>(rawJson);
            if (state?.Messages == null || state.Messages.Count == 0)
            {
                return Array.Empty<MessageCenterMessage>();
            }

            return state.Messages
                .Select(NormalizeMessage)
                .ToArray();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MessageCenter] Load persisted messages failed. path={storagePath}, error={ex.Message}");
            return Array.Empty<MessageCenterMessage>();
        }
    }

    /// <summary>
    /// The list is copied under the lock and written after it is released; with no storage path
    /// nothing is written, and a failed write is only logged, so the in-memory change stays.
    /// </summary>
    private void PersistState()
    {
        PersistedMessageCenterState snapshot;
        string storagePath;

        lock (_syncRoot)
        {
            if (string.IsNullOrWhiteSpace(_storagePath))
            {
                return;
            }

            storagePath = _storagePath;
            snapshot = new PersistedMessageCenterState
            {
                Messages = _messages
                    .Select(message => Clone(message))
                    .ToList()
            };
        }

        try
        {
            JsonHelper.SaveJsonFileAllType(snapshot, storagePath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MessageCenter] Persist messages failed. path={storagePath}, error={ex.Message}");
        }
    }

    /// <summary>
    /// Example: Id " x1 " becomes "x1"; a blank Title gets the fixed default; a null Content
    /// becomes ""; blank Source or ActionUrl becomes null; a default ReceivedAt becomes the current
    /// UTC time, and any other value is converted to UTC.
    /// </summary>
    private static MessageCenterMessage NormalizeMessage(MessageCenterMessage source)
    {
        return new MessageCenterMessage
        {
            Id = string.IsNullOrWhiteSpace(source.Id) ? Guid.NewGuid().ToString("N") : source.Id.Trim(),
            Title = string.IsNullOrWhiteSpace(source.Title) ? "消息通知" : source.Title.Trim(),
            Content = source.Content?.Trim() ?? string.Empty,
            Source = string.IsNullOrWhiteSpace(source.Source) ? null : source.Source.Trim(),
            ReceivedAt = source.ReceivedAt == default ? DateTimeOffset.UtcNow : source.ReceivedAt.ToUniversalTime(),
            IsRead = source.IsRead,
            ActionKind = source.ActionKind,
            ActionUrl = string.IsNullOrWhiteSpace(source.ActionUrl) ? null : source.ActionUrl.Trim()
        };
    }

    /// <summary>
    /// Copies every field; isRead, when given, overrides the copied read flag.
    /// </summary>
    private static MessageCenterMessage Clone(MessageCenterMessage source, bool? isRead = null)
    {
        return new MessageCenterMessage
        {
            Id = source.Id,
            Title = source.Title,
            Content = source.Content,
            Source = source.Source,
            ReceivedAt = source.ReceivedAt,
            IsRead = isRead ?? source.IsRead,
            ActionKind = source.ActionKind,
            ActionUrl = source.ActionUrl
        };
    }

    /// <summary>
    /// Ids are trimmed here because stored Ids are trimmed by NormalizeMessage, so " abc " matches
    /// "abc".
    /// </summary>
    private static string NormalizeMessageId(string? messageId)
    {
        if (string.IsNullOrWhiteSpace(messageId))
        {
            throw new ArgumentException("消息标识不能为空。", nameof(messageId));
        }

        return messageId.Trim();
    }

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Pushes that arrive after Dispose are ignored, and payloads that cannot be built into a
    /// message are dropped.
    /// </summary>
    private void OnGmsFeedbackPush(string data)
    {
        if (_disposed)
        {
            return;
        }

        if (!TryBuildMessageFromNotification(data, NotificationOrigin.Feedback, out MessageCenterMessage? message))
        {
            return;
        }

        AddMessage(message!);
    }

    private void OnGmsCommunityPush(string data)
    {
        if (_disposed)
        {
            return;
        }

        if (!TryBuildMessageFromNotification(data, NotificationOrigin.Community, out MessageCenterMessage? message))
        {
            return;
        }

        AddMessage(message!);
    }

    /// <summary>
    /// A payload needs a non-blank "title" or "alert"; any JSON or protocol parsing exception is
    /// caught below, logged with the raw data, and reported as false.
    /// </summary>
    private static bool TryBuildMessageFromNotification(
        string data,
        NotificationOrigin origin,
        out MessageCenterMessage? message)
    {
        message = null;
        if (string.IsNullOrWhiteSpace(data))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonHelper.ParseDocument(data);
            JsonElement root = document.RootElement;

            string? title = TryGetString(root, "title");
            string? content = TryGetString(root, "alert");
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            string source = origin == NotificationOrigin.Feedback
                ? "用户反馈"
                : "圈子论坛";
            DateTimeOffset receivedAt = DateTimeOffset.UtcNow;
            string? rawId = TryGetString(root, "notify_id");
            MessageCenterActionKind actionKind = MessageCenterActionKind.None;
            string? actionUrl = null;

            // When a protocol element is present, it can supply the time, a fallback Id and the
            // URL.
            if (TryGetProtocolElement(root, out JsonElement protocolElement))
            {
                receivedAt = TryParseNotificationTime(protocolElement) ?? receivedAt;
                // A root "notify_id" wins; "business_id" from the protocol is used only when
                // notify_id is missing or null.
                rawId ??= TryGetString(protocolElement, "business_id");
                ResolveAction(origin, root, protocolElement, out actionKind, out actionUrl);
            }
            else
            {
                ResolveAction(origin, root, null, out actionKind, out actionUrl);
            }

            // Without an Id, one is built from source, Unix seconds and title-or-content, e.g.
            // "{source}-1700000000-Hello"; an identical push in the same second then replaces the
            // first one through AddMessage's upsert.
            string id = rawId ?? $"{source}-{receivedAt.ToUnixTimeSeconds()}-{title ?? content}";
            message = new MessageCenterMessage
            {
                Id = id,
                Title = title ?? "消息通知",
                Content = content ?? string.Empty,
                Source = source,
                ReceivedAt = receivedAt,
                IsRead = false,
                ActionKind = actionKind,
                ActionUrl = actionUrl
            };
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MessageCenter] Parse GMS notification failed: {ex.Message}, data={data}");
            return false;
        }
    }

    /// <summary>
    /// Feedback pushes always get the Feedback action with the resolved feedback-detail endpoint;
    /// community pushes use "url" from the protocol first, then from the root, and keep None when
    /// both are blank.
    /// </summary>
    private static void ResolveAction(
        NotificationOrigin origin,
        JsonElement root,
        JsonElement? protocolElement,
        out MessageCenterActionKind actionKind,
        out string? actionUrl)
    {
        actionKind = MessageCenterActionKind.None;
        actionUrl = null;

        if (origin == NotificationOrigin.Feedback)
        {
            actionKind = MessageCenterActionKind.Feedback;
            actionUrl = HttpEndpoints.Resolve(UrlType.FeedBackDetailUrl);
            return;
        }

        string? value = protocolElement.HasValue
            ? TryGetString(protocolElement.Value, "url")
            : null;
        value ??= TryGetString(root, "url");
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        actionKind = MessageCenterActionKind.BrowserUrl;
        actionUrl = value.Trim();
    }

    /// <summary>
    /// "protocol" may be a JSON string holding JSON or an embedded value; both forms are parsed
    /// again.
    /// </summary>
    private static bool TryGetProtocolElement(JsonElement root, out JsonElement protocolElement)
    {
        protocolElement = default;
        if (!root.TryGetProperty("protocol", out JsonElement element))
        {
            return false;
        }

        string? rawProtocol = element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.GetRawText();
        if (string.IsNullOrWhiteSpace(rawProtocol))
        {
            return false;
        }

        using JsonDocument protocolDocument = JsonHelper.ParseDocument(rawProtocol);
        // The root is cloned because protocolDocument is disposed when the method returns, and its
        // elements stop being usable after that.
        protocolElement = protocolDocument.RootElement.Clone();
        return true;
    }

    /// <summary>
    /// Non-string values come back as their text, e.g. the number 123 as "123"; a JSON null and a
    /// missing property both give null.
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => value.ToString()
        };
    }

    private static DateTimeOffset? TryParseNotificationTime(JsonElement protocolElement)
    {
        string? rawTime = TryGetString(protocolElement, "time");
        if (string.IsNullOrWhiteSpace(rawTime))
        {
            return null;
        }

        // Integers of at least 1_000_000_000_000 are read as Unix milliseconds and smaller ones as
        // seconds: 1700000000 is read as seconds, 1700000000000 as milliseconds.
        if (long.TryParse(rawTime, out long timestamp))
        {
            return timestamp >= 1_000_000_000_000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(timestamp)
                : DateTimeOffset.FromUnixTimeSeconds(timestamp);
        }

        // Other text goes to DateTimeOffset.TryParse; if that fails the method returns null, and
        // the caller keeps the current time.
        return DateTimeOffset.TryParse(rawTime, out DateTimeOffset parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The shape written to and read from the state file.
    /// </summary>
    private sealed class PersistedMessageCenterState
    {
        public List<MessageCenterMessage> Messages { get; set; } = new();
    }

    private enum NotificationOrigin
    {
        Feedback = 0,
        Community = 1
    }
}
