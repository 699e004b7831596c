/*
 * Returns a per-account device identifier stored in a small text file, writing a new GUID the
 * first time or whenever the stored text is blank. The directory is created first, so a missing
 * folder does not stop the write.
 */
using GalvaRia.Interface.Gms;

namespace GalvaRia.ServiceBase.Gms;

/// <summary>
/// 管理账号对应的 UDID 文件，缺失时同步补生成。
/// </summary>
internal sealed class GmsUdidStore
{
    private readonly IGmsRuntimeEnvironment _runtimeEnvironment;

    /// <summary>
    /// 创建 UDID 存储器。
    /// </summary>
    public GmsUdidStore(IGmsRuntimeEnvironment runtimeEnvironment)
    {
        _runtimeEnvironment = runtimeEnvironment;
    }

    /// <summary>
    /// 读取账号对应 UDID；若文件不存在则立即创建新的设备标识。
    /// </summary>
    public string GetOrCreate(string account)
    {
        var path = _runtimeEnvironment.GetUdidFilePath(account);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (File.Exists(path))
        {
            // Surrounding whitespace and newlines are trimmed, so a hand-edited file still returns
            // the bare value; whitespace-only content is replaced.
            var existing = File.ReadAllText(path).Trim();
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }
        }

        var udid = Guid.NewGuid().ToString();
        File.WriteAllText(path, udid);
        return udid;
    }
}
