/*
 * Starts the external shell script that installs a downloaded macOS update, passes it everything
 * it needs as command-line flags, and reports a numeric outcome both to the caller and through
 * APMUpdate.InstallerLaunch. LaunchAsync finds the script and builds the argument list. It first
 * tries TryLaunchViaHostAsync, which runs the script under an osascript host and waits for a ready
 * file that holds the script's process id. If the host route fails, macOS 27 and later stops with
 * -5, while older systems start /bin/bash directly. Outcome codes are 0 for success, -2 for a
 * missing script, -3 when the direct start returns no process and -4 for any exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.Business.Update
{
    public sealed class MacUpdateInstaller : IUpdateInstaller
    {
        /// <summary>
        /// Relative to the install directory; from App.app/Contents/MacOS this points into
        /// App.app/Contents/Resources/updater.
        /// </summary>
        private const string InstallerScriptRelativePath = "../Resources/updater/galvaria-update.sh";

        /// <summary>
        /// The host takes the ready-file path as its first argument and uses the remaining
        /// arguments as the bash command line. It launches bash with an accessory activation
        /// policy, writes the bash process id to the ready file atomically, then waits for bash to
        /// exit. If writing the ready file fails, it terminates bash before raising the error, so
        /// the script never keeps running without the ready signal.
        /// </summary>
        private const string HostAppleScript =
            """
            use framework "Foundation"
            use framework "AppKit"
            use scripting additions

            on run argv
            	set nsApp to current application's NSApplication's sharedApplication()
            	nsApp's setActivationPolicy:(current application's NSApplicationActivationPolicyAccessory)
            	set readyPath to item 1 of argv
            	set task to current application's NSTask's alloc()'s init()
            	task's setExecutableURL:(current application's NSURL's fileURLWithPath:"/bin/bash")
            	task's setArguments:(rest of argv)
            	set {launched, launchError} to task's launchAndReturnError:(reference)
            	if not launched then error (launchError's localizedDescription() as text)
            	try
            		set readyText to current application's NSString's stringWithString:((task's processIdentifier()) as text)
            		set {written, writeError} to readyText's writeToFile:readyPath atomically:true encoding:(current application's NSUTF8StringEncoding) |error|:(reference)
            		if not written then error (writeError's localizedDescription() as text)
            	on error errorMessage
            		task's terminate()
            		task's waitUntilExit()
            		error errorMessage
            	end try
            	task's waitUntilExit()
            end run
            """;

        /// <summary>
        /// Upper bound on polling for the ready file before the host process tree is killed.
        /// </summary>
        private static readonly TimeSpan HostReadyTimeout = TimeSpan.FromSeconds(10);

        public async Task<ResultInfo> LaunchAsync(UpdateInstallRequest request)
        {
            try
            {
                var installDir = AppPaths.InstallDir;

                // Two levels up from the install directory, e.g.
                // /Applications/App.app/Contents/MacOS resolves to /Applications/App.app, which
                // the script receives as --target.
                var targetAppPath = Path.GetFullPath(Path.Combine(installDir, "..", ".."));

                var resultJson = Path.Combine(AppPaths.UpdateDownloadsDir, "update-result.json");
                var updaterLog = Path.Combine(AppPaths.LogDir, "updater.log");

                var scriptPath = ResolveInstallerScriptPath(installDir);
                if (scriptPath == null)
                {
                    LogHelper.Quote.LogError($"MacUpdateInstaller: 安装脚本缺失 under {installDir}");
                    APMUpdate.InstallerLaunch(-2, request.Version, request.RelaunchAfterInstall, "安装脚本缺失");
                    return new ResultInfo(-2, "安装脚本缺失（未在打包/开发输出目录找到 galvaria-update.sh）");
                }

                // The script path comes first because both launch routes run /bin/bash with this
                // list as its arguments; the current process id is passed as --pid.
                var scriptArgs = new List<string>
                {
                    scriptPath,
                    "--dmg", request.ArtifactPath,
                    "--target", targetAppPath,
                    "--pid", Environment.ProcessId.ToString(),
                    "--version", request.Version,
                    "--result", resultJson,
                    "--log", updaterLog,
                    "--relaunch", request.RelaunchAfterInstall ? "true" : "false"
                };

                // The recovery URL pair is appended only when the value is non-blank; otherwise
                // the script sees no --recovery-url flag at all.
                if (!string.IsNullOrWhiteSpace(request.RecoveryUrl))
                {
                    scriptArgs.Add("--recovery-url");
                    scriptArgs.Add(request.RecoveryUrl!);
                }

                // The mere presence of the flag file turns the option on; the --allow-unverified
                // pair is always passed, with "false" when the file is absent.
                var allowUnverified = File.Exists(Path.Combine(AppPaths.UpdateConfigDir, "allow-unverified.flag"));
                scriptArgs.Add("--allow-unverified");
                scriptArgs.Add(allowUnverified ? "true" : "false");
                if (allowUnverified)
                {
                    LogHelper.Quote.LogWarn("MacUpdateInstaller: allow-unverified.flag 存在，安装将跳过公证/签名校验（仅限联调）。");
                }

                var launchMode = "host";
                var launchDetail = await TryLaunchViaHostAsync(scriptArgs).ConfigureAwait(false);
                if (launchDetail == null)
                {
                    // On macOS 27.0 or newer there is no direct fallback, and a failed host launch
                    // ends with -5.
                    if (OperatingSystem.IsMacOSVersionAtLeast(27, 0))
                    {
                        APMUpdate.InstallerLaunch(-5, request.Version, request.RelaunchAfterInstall, "安装脚本宿主未就绪");
                        return new ResultInfo(-5, "安装器启动失败");
                    }

                    launchMode = "direct";
                    // Direct route: bash gets the same arguments, so the script sees an identical
                    // command line either way.
                    var startInfo = new ProcessStartInfo("/bin/bash")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = AppPaths.UpdateDownloadsDir
                    };
                    foreach (var arg in scriptArgs)
                    {
                        startInfo.ArgumentList.Add(arg);
                    }

                    var process = Process.Start(startInfo);
                    if (process == null)
                    {
                        APMUpdate.InstallerLaunch(-3, request.Version, request.RelaunchAfterInstall, "安装脚本拉起失败");
                        return new ResultInfo(-3, "安装脚本拉起失败");
                    }
                    // Unlike the host route, nothing waits for readiness here; success only means
                    // the process started.
                    launchDetail = $"scriptPid={process.Id}";
                }

                LogHelper.Quote.LogInfo($"MacUpdateInstaller: installer started. mode={launchMode} {launchDetail} target={targetAppPath} dmg={request.ArtifactPath} relaunch={request.RelaunchAfterInstall}");
                // The telemetry detail is empty for the host route and marks the direct route
                // explicitly.
                APMUpdate.InstallerLaunch(0, request.Version, request.RelaunchAfterInstall, launchMode == "host" ? "" : "launchMode=direct");
                return new ResultInfo(0, "ok");
            }
            catch (Exception ex)
            {
                // Any unexpected failure, including one from the path lookups, is logged and
                // mapped to -4 with the exception message.
                LogHelper.Quote.LogError($"MacUpdateInstaller exception: {ex}");
                APMUpdate.InstallerLaunch(-4, request.Version, request.RelaunchAfterInstall, ex.Message);
                return new ResultInfo(-4, "拉起安装脚本异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns a detail string such as "hostPid=100 scriptPid=101 readyMs=250" once the host
        /// has written the script's pid. Returns null when the host could not start, exited early
        /// or timed out, which tells LaunchAsync to consider the direct route.
        /// </summary>
        private static async Task<string?> TryLaunchViaHostAsync(List<string> scriptArgs)
        {
            var readyPath = Path.Combine(AppPaths.UpdateDownloadsDir, "updater-host.ready");
            Process? host;
            try
            {
                // Removes a ready file left over from an earlier attempt, so a stale pid cannot be
                // taken as this launch being ready.
                File.Delete(readyPath);
                var hostStartInfo = new ProcessStartInfo("/usr/bin/osascript")
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppPaths.UpdateDownloadsDir
                };
                // Arguments after the inline script become argv in AppleScript: item 1 is the
                // ready path and the rest goes to bash.
                hostStartInfo.ArgumentList.Add("-e");
                hostStartInfo.ArgumentList.Add(HostAppleScript);
                hostStartInfo.ArgumentList.Add(readyPath);
                foreach (var arg in scriptArgs)
                {
                    hostStartInfo.ArgumentList.Add(arg);
                }

                host = Process.Start(hostStartInfo);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("MacUpdateInstaller: start installer host failed. " + ex.Message);
                return null;
            }

            if (host == null)
            {
                LogHelper.Quote.LogWarn("MacUpdateInstaller: start installer host returned null.");
                return null;
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 50 ms and checks the ready file before the host's exit state, so a host
            // that wrote the pid and has already finished still counts as ready.
            while (stopwatch.Elapsed < HostReadyTimeout)
            {
                var scriptPid = ReadReadyPid(readyPath);
                if (scriptPid != null)
                {
                    return $"hostPid={host.Id} scriptPid={scriptPid} readyMs={stopwatch.ElapsedMilliseconds}";
                }

                if (host.HasExited)
                {
                    LogHelper.Quote.LogWarn($"MacUpdateInstaller: installer host exited before ready. hostPid={host.Id} exitCode={host.ExitCode}");
                    return null;
                }

                await Task.Delay(50).ConfigureAwait(false);
            }

            try
            {
                // Kill(true) ends the whole process tree, which also stops any bash child the host
                // already launched; the wait afterwards is capped at one second.
                host.Kill(true);
                host.WaitForExit(1000);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"MacUpdateInstaller: kill installer host tree failed. hostPid={host.Id} {ex.Message}");
            }

            LogHelper.Quote.LogWarn($"MacUpdateInstaller: installer host not ready within {HostReadyTimeout.TotalMilliseconds}ms, host tree killed. hostPid={host.Id}");
            return null;
        }

        private static string? ReadReadyPid(string readyPath)
        {
            if (!File.Exists(readyPath))
            {
                return null;
            }

            var pid = File.ReadAllText(readyPath).Trim();
            // An empty or whitespace-only file counts as not yet ready, so polling goes on.
            return pid.Length == 0 ? null : pid;
        }

        /// <summary>
        /// 按优先级查找安装脚本：先 Resources 目录，再安装目录下的 updater 目录；均不存在返回 null。
        /// </summary>
        private static string? ResolveInstallerScriptPath(string installDir)
        {
            // Each candidate is normalised with GetFullPath, so the returned path has no ".."
            // segments when it is handed to bash.
            var candidates = new[]
            {
                Path.GetFullPath(Path.Combine(installDir, InstallerScriptRelativePath)),
                Path.GetFullPath(Path.Combine(installDir, "updater", "galvaria-update.sh"))
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }
    }
}
