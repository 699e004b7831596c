namespace GalvaRia.Interface.Gms;

/// <summary>
/// GMS 本地运行环境抽象。
/// 数据层只向顶层请求候选库与显式路径，具体平台的包结构和目录规则留在顶层。
/// </summary>
public interface IGmsRuntimeEnvironment
{
    /// <summary>
    /// The top layer supplies these per platform, so the data layer needs no directory rules.
    /// </summary>
    string ConfigFilePath { get; }

    string LogDirectoryPath { get; }

    /// <summary>返回按优先级排序、以绝对路径表达的本机 GMS 动态库候选。</summary>
    IReadOnlyList<string> GetNativeLibraryCandidates();

    /// <summary>返回某个资金账户的独立 UDID 文件路径。</summary>
    string GetUdidFilePath(string account);
}
