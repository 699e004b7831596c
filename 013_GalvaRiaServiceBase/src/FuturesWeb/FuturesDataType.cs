/*
 * Lists the kinds of futures data with fixed numeric values, each carrying a Description attribute
 * that holds its display label.
 */
using System.ComponentModel;

namespace GalvaRia.ServiceBase.FuturesWeb;

public enum FuturesDataType
{
    [Description("全量期货公司柜台地址")]
    COMPANIESDETAIL = 0,

    [Description("主力合约")]
    MAINCONTRACT = 1,

    [Description("主力合约明细")]
    MAINCONTRACTDETAIL = 2,

    [Description("SDK条件单")]
    CONDITION = 3,

    [Description("期权")]
    OPTION = 4,

    [Description("期商版本号")]
    COMPANYVERSION = 5,

    [Description("标准套利行情代码字典")]
    ARBITRAGEQUOTECODEDIC = 6,

    [Description("行业分类")]
    INDUSTRY = 7,

    [Description("所有品种信息")]
    AllVarietyInfo = 8,
}
