/*
 * Rounds alert prices to the security's display digits.
 */
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Model;

namespace GalvaRia.Business.CloudWarn;

/// <summary>
/// 预警价格按证券的显示小数位取整（与 <see cref="CodeDecimalHelper.FormatDisplayPrice"/> 显示的一致），
/// 使画线价与最新价按相同精度比较。非有限值原样返回。
/// </summary>
public static class CloudWarnPriceHelper
{
    public static double NormalizeToDisplayPrice(Security? security, double price)
    {
        if (!double.IsFinite(price))
        {
            return price;
        }

        // Capped at 15 because Math.Round rejects more digits; for example, 1.25 at one digit
        // rounds away from zero to 1.3.
        var digits = (int)Math.Min(CodeDecimalHelper.ResolveDisplayDigits(security), 15u);
        return Math.Round(price, digits, MidpointRounding.AwayFromZero);
    }
}
