/*
 * Writes one JSON line per client lifecycle event, through a writer in the HDP state directory, at
 * a level chosen from the stage and status. Identifiers go out mainly as SHA-256 references from
 * Reference, the 64-character lowercase hex that HdpDiagnosticReader accepts; plain ids and keys
 * appear only when they pass character checks. Write catches every exception, so logging problems
 * do not reach command processing, and the first failure raises a single warning.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Logging;
using GalvaRia.Util;
using Serilog.Events;

namespace GalvaRia.ServiceBase.Gms;

internal sealed class HdpCommandLifecycleLog
{
    private readonly HdpLifecycleLogWriter _writer;
    private readonly Action<string> _warning;
    /// <summary>
    /// 0 until the first failure; Warn flips it to 1 exactly once.
    /// </summary>
    private int _warned;

    public HdpCommandLifecycleLog(string stateDirectory, Action<string> warning)
    {
        _writer = LogHelper.HdpLifecycle.CreateWriter(stateDirectory);
        _warning = warning;
    }

    /// <summary>
    /// Hashes the domain, a NUL, then each part as "&lt;UTF-8 byte length&gt;:&lt;part&gt;". The
    /// length prefix keeps parts apart, so ("ab","c") gives "2:ab1:c" while ("a","bc") gives
    /// "1:a2:bc". The domain keeps equal values of different kinds from sharing a reference.
    /// </summary>
    private static string Reference(string domain, params string[] parts)
    {
        var value = new StringBuilder(domain).Append('\0');
        foreach (var part in parts)
        {
            value.Append(Encoding.UTF8.GetByteCount(part).ToString(CultureInfo.InvariantCulture)).Append(':').Append(part);
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToString()))).ToLowerInvariant();
    }

    public void Write(HdpLifecycleStage stage, string environment = "production",
        string user = "", string hdp = "", string id = "", string key = "", string status = "none",
        HdpLifecycleReason reason = HdpLifecycleReason.None, string? packet = null)
    {
        try
        {
            // A failed business completion logs at Error; rejections and receipt rejection or
            // retry log at Warning; everything else logs at Information.
            var level = stage == HdpLifecycleStage.BusinessCompleted && status == "failed" ? LogEventLevel.Error :
                stage is HdpLifecycleStage.Rejected or HdpLifecycleStage.ClientReceiptRejected or HdpLifecycleStage.ClientReceiptRetry
                    ? LogEventLevel.Warning
                    : LogEventLevel.Information;
            // Below the enabled level nothing is built or hashed.
            if (!LogHelper.HdpLifecycle.IsEnabled(level))
            {
                return;
            }

            var fields = new Dictionary<string, object?>
            {
                ["schema"] = 1,
                ["time_ms"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["pid"] = Environment.ProcessId,
                ["component"] = "client",
                ["source"] = "client_ipc",
                ["level"] = level == LogEventLevel.Error ? "error" : level == LogEventLevel.Warning ? "warn" : "info",
                ["environment"] = environment == "production" ? "production" :
                    environment.StartsWith("test-", StringComparison.Ordinal) ? "test" : "unknown",
                ["environment_ref"] = Reference("hdp-environment-v1", environment),
                ["stage"] = stage switch
                {
                    HdpLifecycleStage.ClientStarted => "client_started",
                    HdpLifecycleStage.Received => "received",
                    HdpLifecycleStage.Rejected => "rejected",
                    HdpLifecycleStage.BusinessStarted => "business_started",
                    HdpLifecycleStage.BusinessCompleted => "business_completed",
                    HdpLifecycleStage.BusinessDeduplicated => "business_deduplicated",
                    HdpLifecycleStage.ClientReceiptSending => "client_receipt_sending",
                    HdpLifecycleStage.ClientReceiptAccepted => "client_receipt_accepted",
                    HdpLifecycleStage.ClientReceiptRejected => "client_receipt_rejected",
                    HdpLifecycleStage.ClientReceiptRetry => "client_receipt_retry",
                    HdpLifecycleStage.EnvironmentChanged => "environment_changed",
                    HdpLifecycleStage.Recovered => "recovered",
                    HdpLifecycleStage.BusinessPending => "business_pending",
                    _ => "unknown"
                },
                ["reason"] = reason switch
                {
                    HdpLifecycleReason.None => "none",
                    HdpLifecycleReason.Malformed => "malformed",
                    HdpLifecycleReason.IdentityMismatch => "identity_mismatch",
                    HdpLifecycleReason.Duplicate => "duplicate",
                    HdpLifecycleReason.TransportFailed => "transport_failed",
                    HdpLifecycleReason.ResultMismatch => "result_mismatch",
                    HdpLifecycleReason.Interrupted => "interrupted",
                    HdpLifecycleReason.HandlerFailed => "handler_failed",
                    _ => "unknown"
                },
                ["status"] = status is "success" or "failed" or "cancelled" or "pending" or "delivered" or "none" ? status : "invalid"
            };
            // The plain instruction_id is written only for ids of up to 64 digits or colons.
            // command_ref hashes user, hdp and id together, so the same id under another user gets
            // a different reference.
            if (id.Length > 0)
            {
                if (id.Length <= 64 && IsSafeIdentifier(id, true))
                {
                    fields["instruction_id"] = id;
                }

                fields["command_ref"] = Reference("hdp-command-v1", user, hdp, id);
                fields["instruction_ref"] = Reference("hdp-instruction-v1", id);
            }

            if (key.Length > 0)
            {
                // A key of up to 128 ASCII letters, digits, '-', '.' or '_' is written as is; any
                // other becomes CUSTOM. The reader narrows keys further to its fixed list.
                fields["key"] = key.Length <= 128 && IsSafeIdentifier(key, false) ? key : "CUSTOM";
                fields["key_ref"] = Reference("hdp-key-v1", key);
            }

            if (packet is not null)
            {
                // Only the packet's UTF-8 byte count and, up to 4 MiB, its hash are recorded; the
                // packet text itself is not written.
                fields["count"] = Encoding.UTF8.GetByteCount(packet);
                if ((int)fields["count"]! <= 4 * 1024 * 1024) fields["message_ref"] = Reference("hdp-message-v1", packet);
            }
            // The writer reports failure with false instead of throwing; that is also warned
            // about.
            if (!_writer.TryAppend(JsonHelper.SerializeObjectByModelOrThrow(fields), level))
            {
                Warn();
            }
        }
        catch (Exception)
        {
            Warn();
        }
    }

    /// <summary>
    /// In numeric mode only ASCII digits and ':' pass; otherwise ASCII letters, digits, '-', '.'
    /// and '_'. An empty string passes, but callers check the length first.
    /// </summary>
    private static bool IsSafeIdentifier(string text, bool numeric)
    {
        foreach (var character in text)
        {
            if (numeric && !char.IsAsciiDigit(character) && character != ':' ||
                !numeric && !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_')
            {
                return false;
            }
        }
        return true;
    }

    private void Warn()
    {
        // Only the first failure in the life of this log produces a warning.
        if (Interlocked.Exchange(ref _warned, 1) != 0)
        {
            return;
        }

        try
        {
            // An exception from the warning callback is swallowed so it cannot break Write.
            _warning?.Invoke("[HdpLifecycle] log unavailable; command processing continues");
        }
        catch (Exception)
        {
        }
    }
}
