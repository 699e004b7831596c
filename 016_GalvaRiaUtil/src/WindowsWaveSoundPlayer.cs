/*
 * Plays a WAV file through winmm MCI string commands. It opens the file under a unique alias,
 * starts playback and polls the alias's mode every 50 ms until it reads stopped, then closes the
 * alias in a finally once it was opened. It returns true only on reaching stopped; a failed
 * command or any other mode gives false, and cancellation throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Util;

/// <summary>通过 winmm 的 MCI 命令播放 wav 声音文件，支持取消。</summary>
internal static class WindowsWaveSoundPlayer
{
    private static readonly TimeSpan StatusInterval = TimeSpan.FromMilliseconds(50);

    [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MciSendString(
        string command,
        StringBuilder? result,
        int resultLength,
        IntPtr callback);

    internal static Task<bool> PlayAsync(string path, CancellationToken cancellationToken)
    {
        return PlayAsync(path, cancellationToken, MciSendString);
    }

    internal static async Task<bool> PlayAsync(
        string path,
        CancellationToken cancellationToken,
        SendCommand send)
    {
        // A quote, NUL or line break would end or split the quoted MCI command, so such a path is
        // refused before anything is opened.
        if (path.IndexOfAny(['"', '\0', '\r', '\n']) >= 0)
        {
            return false;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A fresh GUID alias keeps concurrent plays from addressing each other's device.
        var alias = $"galvaria_sound_{Guid.NewGuid():N}";
        if (send($"open \"{path}\" type waveaudio alias {alias}", null, 0, IntPtr.Zero) != 0)
            return false;

        var played = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (send($"play {alias}", null, 0, IntPtr.Zero) != 0)
                return false;

            var status = new StringBuilder(32);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                status.Clear();
                if (send($"status {alias} mode", status, status.Capacity, IntPtr.Zero) != 0)
                    return false;

                var mode = status.ToString();
                if (string.Equals(mode, "stopped", StringComparison.Ordinal))
                {
                    played = true;
                    break;
                }

                if (!string.Equals(mode, "playing", StringComparison.Ordinal))
                    return false;

                await Task.Delay(StatusInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // The close also runs on early false returns and on cancellation. A failed close
            // throws, replacing any exception already in flight.
            if (send($"close {alias}", null, 0, IntPtr.Zero) != 0)
                throw new InvalidOperationException("关闭指标声音设备失败");
        }

        return played;
    }

    internal delegate uint SendCommand(
        string command,
        StringBuilder? result,
        int resultLength,
        IntPtr callback);
}
