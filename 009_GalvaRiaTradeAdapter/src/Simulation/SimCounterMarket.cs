using System.Globalization;
using System.Text;

namespace GalvaRia.TradeAdapter.Simulation;

/// <summary>
/// One futures contract the simulated counter trades. Ids follow the counter's form: CZCE and CFFEX
/// in capitals, the others in small letters, always with a four-digit year-month (SR2507, rb2507).
/// </summary>
internal sealed class SimInstrument
{
    public string InstrumentId { get; init; } = string.Empty;
    public string ExchangeId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int VolumeMultiple { get; init; }
    public double PriceTick { get; init; }
    public double MarginRatio { get; init; }
    public double CommissionRatioByMoney { get; init; }
    public DateTime CreateDate { get; init; }
    public DateTime ExpireDate { get; init; }
}

/// <summary>
/// The contracts of the simulated counter: the main products of the six Chinese futures exchanges,
/// each listed for the next twelve months. Margin is a share of the contract value, commission a
/// share of the traded value, the same for open, close and close-today.
/// </summary>
internal static class SimCounterMarket
{
    // exchange, product, name, multiplier, tick, margin ratio
    private static readonly (string Exchange, string Product, string Name, int Multiple, double Tick, double Margin)[] Products =
    {
        ("SHFE", "cu", "沪铜", 5, 10, 0.10), ("SHFE", "al", "沪铝", 5, 5, 0.10), ("SHFE", "zn", "沪锌", 5, 5, 0.10),
        ("SHFE", "ni", "沪镍", 1, 10, 0.12), ("SHFE", "au", "沪金", 1000, 0.02, 0.08), ("SHFE", "ag", "沪银", 15, 1, 0.10),
        ("SHFE", "rb", "螺纹钢", 10, 1, 0.10), ("SHFE", "hc", "热轧卷板", 10, 1, 0.10), ("SHFE", "ru", "橡胶", 10, 5, 0.10),
        ("SHFE", "bu", "沥青", 10, 1, 0.10), ("SHFE", "fu", "燃料油", 10, 1, 0.10), ("SHFE", "sp", "纸浆", 10, 2, 0.10),
        ("INE", "sc", "原油", 1000, 0.1, 0.10), ("INE", "lu", "低硫燃料油", 10, 1, 0.10), ("INE", "nr", "20号胶", 10, 5, 0.10),
        ("DCE", "a", "豆一", 10, 1, 0.08), ("DCE", "m", "豆粕", 10, 1, 0.08), ("DCE", "y", "豆油", 10, 2, 0.08),
        ("DCE", "p", "棕榈油", 10, 2, 0.10), ("DCE", "c", "玉米", 10, 1, 0.08), ("DCE", "i", "铁矿石", 100, 0.5, 0.12),
        ("DCE", "j", "焦炭", 100, 0.5, 0.12), ("DCE", "jm", "焦煤", 60, 0.5, 0.12), ("DCE", "l", "塑料", 5, 1, 0.08),
        ("DCE", "pp", "聚丙烯", 5, 1, 0.08), ("DCE", "v", "PVC", 5, 1, 0.08), ("DCE", "eg", "乙二醇", 10, 1, 0.08),
        ("DCE", "lh", "生猪", 16, 5, 0.12),
        ("CZCE", "SR", "白糖", 10, 1, 0.08), ("CZCE", "CF", "棉花", 5, 5, 0.08), ("CZCE", "TA", "PTA", 5, 2, 0.08),
        ("CZCE", "MA", "甲醇", 10, 1, 0.08), ("CZCE", "FG", "玻璃", 20, 1, 0.10), ("CZCE", "SA", "纯碱", 20, 1, 0.10),
        ("CZCE", "RM", "菜粕", 10, 1, 0.08), ("CZCE", "OI", "菜油", 10, 1, 0.08), ("CZCE", "AP", "苹果", 10, 1, 0.10),
        ("CZCE", "UR", "尿素", 20, 1, 0.08),
        ("CFFEX", "IF", "沪深300", 300, 0.2, 0.12), ("CFFEX", "IH", "上证50", 300, 0.2, 0.12), ("CFFEX", "IC", "中证500", 200, 0.2, 0.12),
        ("CFFEX", "IM", "中证1000", 200, 0.2, 0.12), ("CFFEX", "T", "十年国债", 10000, 0.005, 0.02), ("CFFEX", "TF", "五年国债", 10000, 0.005, 0.02),
        ("GFEX", "si", "工业硅", 5, 5, 0.10), ("GFEX", "lc", "碳酸锂", 1, 50, 0.12),
    };

    /// <summary>
    /// Contracts listed from the month of <paramref name="today"/> on, twelve per product.
    /// </summary>
    public static List<SimInstrument> CreateInstruments(DateTime today)
    {
        var list = new List<SimInstrument>();
        var first = new DateTime(today.Year, today.Month, 1);
        foreach (var p in Products)
        {
            for (var i = 0; i < 12; i++)
            {
                var month = first.AddMonths(i);
                var yyMM = month.ToString("yyMM", CultureInfo.InvariantCulture);
                list.Add(new SimInstrument
                {
                    InstrumentId = p.Product + yyMM,
                    ExchangeId = p.Exchange,
                    Name = p.Name + yyMM,
                    VolumeMultiple = p.Multiple,
                    PriceTick = p.Tick,
                    MarginRatio = p.Margin,
                    CommissionRatioByMoney = p.Exchange == "CFFEX" ? 0.000023 : 0.0001,
                    CreateDate = month.AddYears(-1),
                    ExpireDate = month.AddDays(14),
                });
            }
        }
        return list;
    }

    /// <summary>
    /// Finds a contract by the id an order names, in any letter case; a CZCE code with a
    /// three-digit year-month (SR507) matches the listed four-digit one (SR2507).
    /// </summary>
    public static SimInstrument? Find(IReadOnlyList<SimInstrument> instruments, string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }
        var code = symbol.Trim();
        var exact = instruments.FirstOrDefault(x => string.Equals(x.InstrumentId, code, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }
        return instruments.FirstOrDefault(x => x.ExchangeId == "CZCE"
            && string.Equals(x.InstrumentId.Remove(x.InstrumentId.Length - 4, 1), code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The trading day a moment belongs to: the night session from 20:00 on counts for the next
    /// day, and a Saturday or Sunday moves on to Monday.
    /// </summary>
    public static DateTime TradingDay(DateTime now)
    {
        var day = now.Hour >= 20 ? now.Date.AddDays(1) : now.Date;
        while (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            day = day.AddDays(1);
        }
        return day;
    }

    /// <summary>
    /// Text fields go out Base64-encoded (UTF-8), the form SimTradeConvert.DecodeBase64 reads.
    /// </summary>
    public static string Encode(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));
    }

    public static string Num(double value)
    {
        return (value == 0 ? 0d : value).ToString("0.########", CultureInfo.InvariantCulture);
    }
}
