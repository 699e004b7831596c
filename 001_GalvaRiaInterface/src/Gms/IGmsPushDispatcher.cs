using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

/// <summary>
/// GMS 推送分发器接口。
/// </summary>
public interface IGmsPushDispatcher
{
    /// <summary>
    /// 分发 GMS 推送包。
    /// </summary>
    void Dispatch(GmsPushEnvelope envelope);
}
