/*
 * Covers the simulated trade adapter and its counter. Init on the simulated adapter is expected to
 * fail with error -1. A simulated SHFE account is checked for close-today bookkeeping, and trade
 * records are checked for time ordering.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.TradeAdapter.Simulation;
using Xunit;

namespace GalvaRia.Tests.TradeAdapter;

public class SimulatedCounterTests
{
    [Fact]
    public void SimulatedTradingStaysBehindItsLicence()
    {
        var adapter = new SimTradeAdapter2
        {
            AdapterCfg = new TradeAdapterCfg { Address = "tcp://127.0.0.1:1", BrokerAccount = "sim-test" }
        };

        var result = adapter.Init();

        Assert.Equal(-1, result.ErrorNo);
    }

    [Fact]
    public void CloseTodayOnShfeBooksProfitAndKeepsTheRestOpen()
    {
        var now = new DateTime(2026, 12, 14, 10, 0, 0);
        // Picks the first SHFE instrument whose id begins with rb from the simulated market
        // created at the given time.
        var rb = SimCounterMarket.CreateInstruments(now).First(i => i.ExchangeId == "SHFE" && i.InstrumentId.StartsWith("rb"));
        var account = new SimCounterAccount("1001", "pw");

        // Opens three lots at 3500; a null return means the order was accepted.
        Assert.Null(account.Insert(rb, isBuy: true, "0", 3500, 3, now, out _, out _));
        // A plain close of today's lots is refused on SHFE; close-today fills.
        Assert.NotNull(account.Insert(rb, isBuy: false, "1", 3520, 1, now, out _, out _));
        Assert.Null(account.Insert(rb, isBuy: false, "3", 3520, 1, now, out _, out var trade));

        // Closing one lot at 3520 gives (3520 − 3500) × 10 = 200, which fits a contract multiplier
        // of 10. The trade record carries the same figure as text.
        Assert.Equal(200d, account.CloseProfit);
        Assert.Equal("200", trade["close_profit"]);
        // Margin remains on the two open lots: 3500 × 10 × 2 × the instrument's margin ratio.
        Assert.Equal(3500d * 10 * 2 * rb.MarginRatio, account.CurrMargin, 6);
        // The 400 equals (3520 − 3500) × 10 on each of the two open lots. It is added to the
        // initial balance together with the 200 realised profit, less commissions.
        Assert.Equal(SimCounterAccount.InitialBalance + 200 + 400 - account.Commission, account.Balance, 6);
        // Opening beyond the available funds is refused and books nothing.
        Assert.NotNull(account.Insert(rb, isBuy: true, "0", 3500, 100_000, now, out _, out _));
        // Only the opening fill and the close-today fill are booked; the refused orders add no
        // trade.
        Assert.Equal(2, account.Trades.Count);
    }

    [Fact]
    public void AscendingTradeOrderPutsTheEveningSessionFirst()
    {
        var day = new TransactionInfo { ExecutionID = "2", ExecutionTime = new DateTime(2026, 12, 14, 9, 30, 0) };
        var evening = new TransactionInfo { ExecutionID = "1", ExecutionTime = new DateTime(2026, 12, 14, 21, 0, 0) };

        // Both trades are on the same date, yet the 21:00 trade must come before the 9:30 trade.
        var ordered = new List<TransactionInfo> { day, evening }.OrderByTime();

        Assert.Equal([evening, day], ordered);
    }
}
