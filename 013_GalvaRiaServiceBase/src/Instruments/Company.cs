using System.Collections.Generic;

using GalvaRia.Model;

namespace GalvaRia.ServiceBase.Instruments;

/// <summary>
/// 公司配置
/// </summary>
public class Company : ICompany
{
    /// <summary>
    /// 公司类型
    /// </summary>
    public string Category { get; set; }

    /// <summary>
    /// 公司ID
    /// </summary>
    public string CompanyID { get; set; }

    /// <summary>
    /// 公司名称
    /// </summary>
    public string CompanyName { get; set; }

    /// <summary>
    /// 柜台名称列表
    /// </summary>
    public List<Counter> CounterList { get; set; }

    /// <summary>
    /// 该公司的应用ID
    /// </summary>
    public string AppID { get; set; }
}
