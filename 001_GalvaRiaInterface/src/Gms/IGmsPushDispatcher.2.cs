using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

/// <summary>
/// 接收已经完成 GMS 频道解码的 Push 字典。
/// </summary>
public interface IGmsPushDispatcher
{
    /// <summary>
    /// 将解码后的 Push 字典分发到对应的 Model 处理器。
    /// </summary>
    void Dispatch(GmsPushEnvelope envelope);
}
