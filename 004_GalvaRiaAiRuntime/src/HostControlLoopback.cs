/*
 * Declares the contracts between the runtime and its host. They cover a web view with failure and
 * load events and a reload call, cookie lookup per account key, and HTTP execution for JSON and
 * binary payloads. They also cover a platform dispatcher keyed by operation type and epoch, a
 * secret store, and control of a child process and its process group. Results travel as
 * HostControlDataResult or HostControlCookieResult values, and the enums name the reasons, error
 * codes and states these contracts report. Only declarations live here; every behaviour belongs to
 * the implementations.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// SuperCodeWebViewRecovery subscribes to both events and treats a false ReloadAsync result as
/// final, stopping any further reloads.
/// </summary>
public interface ISuperCodeWebView
{
    event Action Failed;
    event Action? Loaded;
    Task<bool> ReloadAsync(CancellationToken cancellationToken);
}

public interface IHostControlCookie { Task<HostControlCookieResult> GetAsync(string accountKey, CancellationToken cancellationToken); }
public interface IHostControlHttp { Task<HostControlDataResult> ExecuteAsync(JsonElement payload, CancellationToken cancellationToken); }
public interface IHostControlBinaryHttp { Task<HostControlDataResult> ExecuteBinaryAsync(JsonElement payload, byte[] body, CancellationToken cancellationToken); }
public interface IHostControlHttpTransport : IHostControlHttp, IHostControlBinaryHttp
{ Task<HostControlDataResult> ExecuteAccountGetAsync(Uri url, IReadOnlyDictionary<string, string> headers, int timeoutMs, IHostControlCookie credentialSource, string accountKey, CancellationToken cancellationToken); }
public interface IHostControlPlatform
{
    IReadOnlyList<string> Capabilities { get; }
    /// <summary>
    /// Besides the type, payload and epoch, commit takes a function that produces a
    /// HostControlDataResult and returns one, so an implementation can hand the final
    /// result-building step back to its caller.
    /// </summary>
    Task<HostControlDataResult> ExecuteAsync(string type, JsonElement payload, long epoch, Func<Func<HostControlDataResult>, HostControlDataResult> commit, CancellationToken cancellationToken);
    void RevokeEpoch(long epoch);
    void Discard(object? payload);
}
public enum HostControlCookieReason
{ SignedOut, CookieMissing, UserIdMismatch, UserStatusInvalid, CookieInvalid, CookieUnavailable }
public enum HostControlErrorCode
{ Unsupported, BadRequest, StaleEpoch, StaleRevision, Unauthorized, NotFound, Conflict, Cancelled, Timeout, TooLarge, Unavailable, Revoked, AuthUnavailable, Denied,
  InternalError, OperationFailed, ApplicationFailed, NativeOperationFailed, CaptureFailed, ConnectionFailed, Terminal }
public enum SuperCodeSupervisorState { Stopped, Starting, Ready, Stopping, CleanupRequired, Faulted }
public enum SuperCodeOwnerFailure { IdentityUnconfirmed, CleanupRequired, RecordUnavailable, LeaseInUse }
public enum HostControlSecretStatus { Ok, NotFound, Duplicate, Failed }
/// <summary>
/// Both lookups and additions are keyed by service and account; TryRead hands the secret back
/// through an out array while TryAdd takes it as a read-only span.
/// </summary>
public interface IHostControlSecretStore
{ HostControlSecretStatus TryRead(string service, string account, out byte[] secret); HostControlSecretStatus TryAdd(string service, string account, ReadOnlySpan<byte> secret); }
internal interface ISuperCodeProcess : IDisposable
{
    int Pid { get; }
    int? ExitCode { get; }
    StreamReader Stdout { get; }
    StreamReader Stderr { get; }
    bool ReapIfExited();
}
internal interface ISuperCodeProcessOperations
{
    ISuperCodeProcess Start(ProcessStartInfo start);
    int GroupOf(int pid);
    bool IsAlive(int pid);
    SuperCodeProcessIdentity Identity(int pid);
    Task<bool> GroupHasLiveMembersAsync(int group);
    void SignalGroup(int group, long minimumStartMicros, bool force, long? leaderStartMicros);
}
