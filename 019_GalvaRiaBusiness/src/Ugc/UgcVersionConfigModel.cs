using System.Collections.Generic;

namespace GalvaRia.Business.Ugc;

/// <summary>
/// UGC配置模型
/// </summary>
internal class UgcVersionConfigModel
{
    /// <summary>
    /// 业务类型
    /// </summary>
    public List<BizTypeModel> BizTypeList { get; set; } = [];
}
