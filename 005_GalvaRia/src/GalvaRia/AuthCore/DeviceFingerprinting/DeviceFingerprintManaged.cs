// Managed holder of the device fingerprint that AuthCenter reads. The fingerprint itself comes
// from DevicePlatform.DeviceFingerprintApi (023_DeviceInfo); this class keeps its last result and
// the settings AuthCenter hands in, and caches the result in CacheFilePath.
using System.Text.Json;
using DevicePlatform;

namespace GalvaRia.AuthCore.DeviceFingerprinting;

public sealed class DeviceFingerprintOptions
{
    public string AuthHost { get; init; } = string.Empty;
    public string DeviceUKey { get; init; } = string.Empty;
    public string CacheFilePath { get; init; } = string.Empty;
    public Func<byte[], string>? GarvitiaBase64Encode { get; init; }
    public Action<string>? LogInfo { get; init; }
    public Action<string>? LogDebug { get; init; }
    public Action<string>? LogFatal { get; init; }
    public Action<Exception, string>? ReportException { get; init; }
}

public sealed class DeviceFingerprintManaged
{
    private readonly Lock _gate = new();
    private DeviceFingerprintOptions _options = new();

    public static DeviceFingerprintManaged Instance { get; } = new();

    /// <summary>
    /// The 023 API is managed code and collects its hardware data on every desktop platform.
    /// </summary>
    public static bool IsSupportedPlatform => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    public string DeviceFingerprint { get; private set; } = string.Empty;
    public string DevicePass { get; private set; } = string.Empty;
    public string DeviceUKey => _options.DeviceUKey;
    public string AuthHost => _options.AuthHost;

    /// <summary>
    /// Takes the settings and loads the fingerprint cached by an earlier run, if any.
    /// </summary>
    public void Configure(DeviceFingerprintOptions options)
    {
        _options = options ?? new DeviceFingerprintOptions();
        DeviceFingerprintLog.Logger = _options.LogDebug;
        LoadCache();
    }

    public void RegisterHttpDelegate(HttpRequestCallback callback)
    {
        DeviceFingerprintApi.RegisterHttpRequestFunc(callback);
    }

    /// <summary>
    /// Asks for a fingerprint synchronously, sending the cached pass code. On success the new
    /// fingerprint and pass code replace the cached ones; on failure the cached ones stay.
    /// </summary>
    public bool TryGetDeviceFingerprint()
    {
        bool succeeded = false;
        try
        {
            DeviceFingerprintApi.RequestDeviceFingerprint(string.Empty, DevicePass,
                (reqId, deviceFingerprint, pass, timeStamp) =>
                {
                    lock (_gate)
                    {
                        DeviceFingerprint = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(deviceFingerprint) ?? string.Empty;
                        DevicePass = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pass) ?? string.Empty;
                    }
                    succeeded = true;
                },
                (reqId, retCode, jsonErrInfo) =>
                    _options.LogInfo?.Invoke($"DeviceFingerprintManaged: request failed, ret={retCode}, error={System.Runtime.InteropServices.Marshal.PtrToStringAnsi(jsonErrInfo)}"),
                false);
        }
        catch (Exception ex)
        {
            _options.ReportException?.Invoke(ex, "DeviceFingerprintManaged.TryGetDeviceFingerprint");
            _options.LogFatal?.Invoke($"DeviceFingerprintManaged: request threw {ex}");
            return false;
        }

        if (succeeded)
        {
            SaveCache();
        }
        return succeeded;
    }

    private void LoadCache()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_options.CacheFilePath) || !File.Exists(_options.CacheFilePath))
            {
                return;
            }

            var cache = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_options.CacheFilePath));
            if (cache != null)
            {
                DeviceFingerprint = cache.GetValueOrDefault(nameof(DeviceFingerprint)) ?? string.Empty;
                DevicePass = cache.GetValueOrDefault(nameof(DevicePass)) ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            _options.LogInfo?.Invoke($"DeviceFingerprintManaged: cache not read, {ex.Message}");
        }
    }

    private void SaveCache()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_options.CacheFilePath))
            {
                return;
            }

            var cache = new Dictionary<string, string>
            {
                [nameof(DeviceFingerprint)] = DeviceFingerprint,
                [nameof(DevicePass)] = DevicePass
            };
            File.WriteAllText(_options.CacheFilePath, JsonSerializer.Serialize(cache));
        }
        catch (Exception ex)
        {
            _options.LogInfo?.Invoke($"DeviceFingerprintManaged: cache not written, {ex.Message}");
        }
    }
}
