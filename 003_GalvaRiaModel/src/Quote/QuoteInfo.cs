/*
 * Holds one quote snapshot for a symbol: five ask and five bid levels, change figures, positions,
 * volume and reference prices. Prices start as NaN so an unfilled price can be told apart from a
 * real zero, while volumes and counts start at 0.
 */
namespace GalvaRia.Model.Quote;

public class QuoteInfo
{
  public string? Symbol { get; set; }

  public int AskVolume1 { get; set; }
  public int AskVolume2 { get; set; }
  public int AskVolume3 { get; set; }
  public int AskVolume4 { get; set; }
  public int AskVolume5 { get; set; }
  public int BidVolume1 { get; set; }
  public int BidVolume2 { get; set; }
  public int BidVolume3 { get; set; }
  public int BidVolume4 { get; set; }
  public int BidVolume5 { get; set; }

  /// <summary>
  /// Any comparison with NaN is false, so readers should test double.IsNaN before using a price.
  /// </summary>
  public double AskPrice1 { get; set; } = double.NaN;
  public double AskPrice2 { get; set; } = double.NaN;
  public double AskPrice3 { get; set; } = double.NaN;
  public double AskPrice4 { get; set; } = double.NaN;
  public double AskPrice5 { get; set; } = double.NaN;
  public double BidPrice1 { get; set; } = double.NaN;
  public double BidPrice2 { get; set; } = double.NaN;
  public double BidPrice3 { get; set; } = double.NaN;
  public double BidPrice4 { get; set; } = double.NaN;
  public double BidPrice5 { get; set; } = double.NaN;

  /// <summary>
  /// These change and count fields default to 0, not NaN, so an unset value looks like no change.
  /// </summary>
  public double RisePercent { get; set; }
  public double Rise { get; set; }
  public int PrePosition { get; set; }
  public int Position { get; set; }
  public int Volume { get; set; }
  public int TodayPosition { get; set; }
  public double UpperLimitPx { get; set; } = double.NaN;
  public double LowerLimitPx { get; set; } = double.NaN;
  public double LastPrice { get; set; } = double.NaN;
  public double PreClosePx { get; set; } = double.NaN;
  public double PreSettlementPx { get; set; } = double.NaN;
  public double OpenPrice { get; set; } = double.NaN;
  public double SettlementPx { get; set; } = double.NaN;
}
