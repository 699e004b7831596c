/*
 * Runs the new UI process's side of the post-update startup handshake, talking to an install
 * monitor through JSON files in the update directory. TryBegin must succeed first; until then
 * EnsureRecoveryMonitorAsync and ConfirmReady throw, and ReportFailure does nothing.
 * EnsureRecoveryMonitorAsync relaunches the monitor unless a waiting installer is alive.
 * ConfirmReady writes the ready ack and, when no installer is waiting, the success result; it then
 * removes the rollback backup and both handshake files. The loaded request is the shared state,
 * and it is rewritten to disk whenever its waiting flag changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Business.Update;

/// <summary>
/// 界面进程启动交接器
/// -----------------
/// 启动监护随进程退出会自动回滚。新界面必须先读取同一次启动操作的
/// 请求文件，把界面存活和冻结检查的确认写回该次操作目录，随后重新拉起
/// 安装监护；监护确认该次操作后才删除旧应用备份。
/// </summary>
public sealed class UpdateStartupHandshake
{
    private readonly string _applicationPath;
    private readonly string _updateDirectory;
    private readonly string _currentVersion;
    /// <summary>
    /// Null until TryBegin validates the request file; every other public method depends on it.
    /// </summary>
    private StartupRequest? _request;

    /// <summary>创建当前安装布局的交接器。</summary>
    public UpdateStartupHandshake(
        string applicationPath,
        string updateDirectory,
        string currentVersion)
    {
        _applicationPath = applicationPath;
        _updateDirectory = updateDirectory;
        _currentVersion = currentVersion;
    }

    /// <summary>启动监护放在事务作用域内的请求文件。</summary>
    private string RequestPath => Path.Combine(
        _updateDirectory,
        "startup-request.json");

    /// <summary>该次操作的交接确认文件。</summary>
    private string AckPath => Path.Combine(_updateDirectory, "startup-ack.json");

    /// <summary>读取并校验当前启动的升级操作。</summary>
    public bool TryBegin()
    {
        // Returns false and leaves _request null, writing no ack, on any of these: an unreadable
        // file, a null request, an id that is not a 32-hex-digit GUID, a different release
        // version, or a target path not ordinally equal to this app's full path.
        if (!JsonHelper.TryReadJsonFileData<StartupRequest>(
                RequestPath,
                out StartupRequest? request) ||
            request == null ||
            !Guid.TryParseExact(request.OperationId, "N", out _) ||
            !SameVersion(request.Version, _currentVersion) ||
            !string.Equals(
                request.TargetApp,
                Path.GetFullPath(_applicationPath),
                StringComparison.Ordinal))
            return false;

        _request = request;
        // The starting ack is written only after _request is set, because WriteAck requires it.
        WriteAck("starting", null);
        return true;
    }

    /// <summary>在回滚期限届满前重新拉起安装监护。</summary>
    public async Task EnsureRecoveryMonitorAsync(string? logPath)
    {
        var request = _request
                      ?? throw new InvalidOperationException("启动操作尚未验证");
        // Exits when the request marks an installer as waiting and its recorded process is alive.
        // Otherwise the waiting flag is set and saved before the launch attempt, so the file
        // already shows it when the monitor starts.
        if (request.InstallerWaiting && IsProcessRunning(request.InstallerPid))
            return;
        _request = request with { InstallerWaiting = true };
        JsonHelper.SaveJsonFileAllType(_request, RequestPath);
        if (await MacUpdateInstaller.StartStartupMonitorAsync(
                    _applicationPath,
                    _updateDirectory,
                    request.Version,
                    request.OperationId,
                    logPath)
                .ConfigureAwait(false))
            return;

        // On launch failure the original request is restored in memory and on disk before
        // throwing, so the waiting flag is not left set.
        _request = request;
        JsonHelper.SaveJsonFileAllType(request, RequestPath);
        throw new InvalidOperationException("无法启动升级恢复监护，旧包备份已保留");
    }
    /// <summary>记录该次升级的交接确认。</summary>
    public void ConfirmReady()
    {
        var request = _request
                      ?? throw new InvalidOperationException("启动操作尚未验证");
        WriteAck("ready", null);
        // Rereads the file so a waiting flag written since TryBegin is seen. A file carrying a
        // different operation id is ignored, and the in-memory request is used instead.
        if (JsonHelper.TryReadJsonFileData<StartupRequest>(
                RequestPath,
                out StartupRequest? currentRequest) &&
            currentRequest != null &&
            currentRequest.OperationId == request.OperationId)
        {
            request = currentRequest;
        }

        // 监护已经发布最终结果，随后会消费请求并清理回滚备份。
        if (request.InstallerWaiting)
            return;

        // The backup sits beside the app. For operation id X it is ".galvaria-rollback.X.app" in
        // the app's parent directory.
        var rollbackDirectory = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(_applicationPath))!,
            $".galvaria-rollback.{request.OperationId}.app");
        // 最终结果先于清理写出：监护可能在本函数返回前淘汰该次操作。
        JsonHelper.SaveJsonFileAllType(
            new
            {
                success = true,
                version = request.Version,
                operation_id = request.OperationId,
                stage = "success",
                message = "新版本启动确认完成",
            },
            Path.Combine(_updateDirectory, "update-result.json"));

        // I/O and permission errors while deleting the backup are only logged. The request and ack
        // files are still removed, so the startup still counts as confirmed.
        try
        {
            if (Directory.Exists(rollbackDirectory))
                Directory.Delete(rollbackDirectory, true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            LogHelper.Quote.LogWarn(
                "[Update] Startup confirmed; backup retained: " + ex.GetType().Name);
        }

        // Removing both files ends the handshake, so a later TryBegin finds no request and returns
        // false.
        File.Delete(RequestPath);
        File.Delete(AckPath);
    }

    /// <summary>记录当前启动失败的原因。</summary>
    public void ReportFailure(string message)
    {
        // Before a successful TryBegin there is no operation to report against, so the failure is
        // dropped.
        if (_request != null)
            WriteAck("failed", message);
    }

    /// <summary>写入带操作标识的交接状态。</summary>
    private void WriteAck(string status, string? message)
    {
        var request = _request
                      ?? throw new InvalidOperationException("启动操作尚未验证");
        // Overwrites the single ack file each time, so it holds only the latest status: starting,
        // ready or failed.
        JsonHelper.SaveJsonFileAllType(
            new
            {
                operation_id = request.OperationId,
                version = request.Version,
                target_app = request.TargetApp,
                process_id = Environment.ProcessId,
                status,
                message,
            },
            AckPath);
        LogHelper.Quote.LogInfo(
            $"[Update] startup operation={request.OperationId} status={status}");
    }

    /// <summary>检查记录中的界面进程是否仍在运行。</summary>
    private static bool IsProcessRunning(int pid)
    {
        // Non-positive ids mean no recorded installer. A process that has exited, or that
        // GetProcessById cannot find, counts as not running.
        if (pid <= 0)
            return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>忽略补零版本段：0.9.0.1 与 0.9.0.1.1 是同一发布版本。</summary>
    private static bool SameVersion(string left, string right)
    {
        return Version.TryParse(left, out var leftVersion) &&
               Version.TryParse(right, out var rightVersion) &&
               leftVersion.Major == rightVersion.Major &&
               leftVersion.Minor == rightVersion.Minor &&
               Math.Max(0, leftVersion.Build) == Math.Max(0, rightVersion.Build) &&
               Math.Max(0, leftVersion.Revision) == Math.Max(0, rightVersion.Revision);
    }

    /// <summary>UI 与安装监护之间的启动请求契约。</summary>
    private sealed record StartupRequest
    {
        /// <summary>
        /// Snake_case names define the file format shared with the install monitor. TryBegin only
        /// accepts OperationId in GUID "N" format.
        /// </summary>
        [JsonPropertyName("operation_id")]
        public string OperationId { get; init; }

        [JsonPropertyName("version")]
        public string Version { get; init; }

        [JsonPropertyName("target_app")]
        public string TargetApp { get; init; }

        [JsonPropertyName("installer_waiting")]
        public bool InstallerWaiting { get; init; }

        [JsonPropertyName("installer_pid")]
        public int InstallerPid { get; init; }
    }
}
