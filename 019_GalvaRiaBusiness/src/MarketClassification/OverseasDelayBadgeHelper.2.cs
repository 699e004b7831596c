/*
 * Decides whether the delay badge is shown on the overseas-commodity view, either for a tab named
 * by primary and secondary display text or for one security by its market. Both paths first reduce
 * their input to an OverseasDelayCategory and then call ShouldShowCore. ShouldShowCore shows the
 * badge when the IsDelayTab operation config enables that category's integer value and the current
 * user lacks realtime permission for it. Only CME, NYMEX, COMEX and CBOT have a realtime check, so
 * any other enabled category always shows the badge.
 */
using System.Linq;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.FeatureSwitches;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.MarketClassification;

/// <summary>
/// 外盘商品二级 Tab 柜台延时标识的归一化业务规则。
/// </summary>
public static class OverseasDelayBadgeHelper
{
    /// <summary>
    /// 外盘商品二级分类的业务语义枚举值，直接映射后台并只用于内部比较。
    /// </summary>
    private enum OverseasDelayCategory
    {
        /// <summary>伦敦有色，接口值 1。</summary>
        LME = 1,

        /// <summary>香港交易所，接口值 2。</summary>
        HKEX = 2,

        /// <summary>纽约商业交易所 NYMEX，接口值 3。</summary>
        NYMEX = 3,

        /// <summary>纽约商品交易所 COMEX，接口值 4。</summary>
        COMEX = 4,

        /// <summary>芝加哥商品交易所 CBOT，接口值 5。</summary>
        CBOT = 5,

        /// <summary>纽约洲际交易所 ICE，接口值 6。</summary>
        NewYorkICE = 6,

        /// <summary>伦敦洲际交易所 ICE，接口值 7。</summary>
        LondonICE = 7,

        /// <summary>新加坡交易所，接口值 8。</summary>
        SGX = 8,

        /// <summary>马来西亚衍生品交易所，接口值 9。</summary>
        BMD = 9,

        /// <summary>外盘期货连续合约，接口值 10。</summary>
        OuterContinuous = 10,

        /// <summary>芝加哥商品交易所 CME，接口值 18。</summary>
        CME = 18,
    }


    //1.定义字段区

    private const string PrimaryOverseas = "外盘";
    /// <summary>
    /// These texts serve as exact, ordinal lookup keys into SecondaryDelayCategories, so each must
    /// equal the tab's display label character for character.
    /// </summary>
    private const string SecondaryOverseasContinuous = "外盘期货连续";
    private const string SecondaryOverseasCme = "芝加哥CME";
    private const string SecondaryOverseasNymex = "纽约NYMEX";
    private const string SecondaryOverseasComex = "纽约COMEX";
    private const string SecondaryOverseasCbot = "芝加哥CBOT";
    private const string SecondaryOverseasNyIce = "纽约ICE";
    private const string SecondaryOverseasLondonIce = "伦敦ICE";
    private const string SecondaryOverseasLme = "伦敦有色";
    private const string SecondaryOverseasHkex = "香港HKEX";
    private const string SecondaryOverseasSgx = "新加坡SGX";
    private const string SecondaryOverseasBmd = "马来西亚BMD";

    //4.定义公共方法区

    public static bool ShouldShowForMarketTab(
        string primaryKey,
        string secondaryKey)
    {
        // The secondary lookup runs only when the primary key matches. A null secondaryKey at that
        // point makes the dictionary lookup throw ArgumentNullException.
        if (!string.Equals(primaryKey, PrimaryOverseas, StringComparison.Ordinal)
            || !SecondaryDelayCategories.TryGetValue(
                secondaryKey,
                out OverseasDelayCategory category))
        {
            return false;
        }
        return ShouldShowCore(category);
    }

    public static bool ShouldShowForSecurity(Security security)
    {
        // The bad-security check comes first, so Market is read only on a usable security.
        if (Security.IsNullOrBad(security)
            || !TryResolveSecurityCategory(security.Market, out OverseasDelayCategory category))
        {
            return false;
        }
        return ShouldShowCore(category);
    }

    //5.定义私有方法区
    private static bool TryResolveSecurityCategory(
        Market market,
        out OverseasDelayCategory category)
    {
        // 外盘期货走连续合约映射。
        if (market == GalvaRia.ServiceBase.MarketData.Markets.ForeignFutures)
        {
            // Markets reach just seven of the categories; LME, NewYorkICE, SGX and BMD can be
            // reached only through tab names.
            category = OverseasDelayCategory.OuterContinuous;
            return true;
        }
        // 伦敦 ICE 市场走 ICE 映射。
        if (market == GalvaRia.ServiceBase.MarketData.Markets.LondonIce)
        {
            category = OverseasDelayCategory.LondonICE;
            return true;
        }
        // 港期市场族走 HKEX 映射。
        if (market.IsHongKongFutures())
        {
            category = OverseasDelayCategory.HKEX;
            return true;
        }
        // 芝期/澳期市场族走 CME 映射。
        if (market == GalvaRia.ServiceBase.MarketData.Markets.SpecialFutures
            || market == GalvaRia.ServiceBase.MarketData.Markets.UMEF)
        {
            category = OverseasDelayCategory.CME;
            return true;
        }
        // 美交纽能市场走 NYMEX 映射。
        if (market == GalvaRia.ServiceBase.MarketData.Markets.UNXF)
        {
            category = OverseasDelayCategory.NYMEX;
            return true;
        }
        // 美交纽豆市场走 COMEX 映射。
        if (market == GalvaRia.ServiceBase.MarketData.Markets.UCXF)
        {
            category = OverseasDelayCategory.COMEX;
            return true;
        }
        // 美交芝椒市场走 CBOT 映射。
        if (market == GalvaRia.ServiceBase.MarketData.Markets.UCTF)
        {
            category = OverseasDelayCategory.CBOT;
            return true;
        }
        // Unmatched markets return false, and the default value assigned here is ignored by the
        // caller.
        category = default;
        return false;
    }
    /// <summary>
    /// 执行延时标识的最终业务判断，供 Tab 和行情行复用。
    /// </summary>
    /// <param name="category">已经归一化的外盘商品语义分类。</param>
    /// <returns>符合业务规则时返回 true，否则返回 false。</returns>
    private static bool ShouldShowCore(OverseasDelayCategory category)
    {
        if (!IsDelayCategoryEnabled(category))
        {
            return false;
        }
        return !HasRealtimePermission(category);
    }

    private static bool IsDelayCategoryEnabled(OverseasDelayCategory category)
    {
        // With no config, every category counts as enabled. A config that exists but is not
        // available, or has a blank value, disables every category.
        OperationConfig? config = OperationManager.Getinstance().GetOperationConfigSync(FutureOperationType.IsDelayTab);
        if (config == null)
        {
            return true;
        }
        if (config.IsAvailable != 1 || string.IsNullOrWhiteSpace(config.Value))
        {
            return false;
        }
        // 后台 csv 使用枚举的整型字符串值参与比较。
        int targetValue = (int)category;
        // Entries are trimmed, and empty or non-numeric entries are skipped. For Value "3, 4,,18"
        // the entries are 3, 4 and 18, so NYMEX, COMEX and CME are enabled and LME (1) is not.
        return config.Value.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(value => int.TryParse(value, out int enabledValue)
                && enabledValue == targetValue);
    }

    private static bool HasRealtimePermission(OverseasDelayCategory category)
    {
        // A missing permission object counts as no realtime access, so enabled categories with a
        // permission flag then show the badge.
        bool hasRealtime = category switch
        {
            OverseasDelayCategory.CME => CurrentUser.UserPermission?.IsCMERealtime ?? false,
            OverseasDelayCategory.NYMEX => CurrentUser.UserPermission?.IsNYMEXRealtime ?? false,
            OverseasDelayCategory.COMEX => CurrentUser.UserPermission?.IsCOMEXRealtime ?? false,
            OverseasDelayCategory.CBOT => CurrentUser.UserPermission?.IsCBOTRealtime ?? false,
            _ => false,
        };
        return hasRealtime;
    }

    //6.定义静态字段区
    /// <summary>
    /// 二级菜单展示名到业务语义的映射，展示文案只在这里作为配置键使用。
    /// 权限与开关判断使用枚举值，避免把字符串误当作业务枚举值传播。
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OverseasDelayCategory> SecondaryDelayCategories =
        new Dictionary<string, OverseasDelayCategory>(StringComparer.Ordinal)
        {
            [SecondaryOverseasContinuous] = OverseasDelayCategory.OuterContinuous,
            [SecondaryOverseasCme] = OverseasDelayCategory.CME,
            [SecondaryOverseasNymex] = OverseasDelayCategory.NYMEX,
            [SecondaryOverseasComex] = OverseasDelayCategory.COMEX,
            [SecondaryOverseasCbot] = OverseasDelayCategory.CBOT,
            [SecondaryOverseasNyIce] = OverseasDelayCategory.NewYorkICE,
            [SecondaryOverseasLondonIce] = OverseasDelayCategory.LondonICE,
            [SecondaryOverseasLme] = OverseasDelayCategory.LME,
            [SecondaryOverseasHkex] = OverseasDelayCategory.HKEX,
            [SecondaryOverseasSgx] = OverseasDelayCategory.SGX,
            [SecondaryOverseasBmd] = OverseasDelayCategory.BMD,
        };
}
