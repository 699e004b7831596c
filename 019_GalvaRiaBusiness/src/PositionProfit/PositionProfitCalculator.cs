/*
 * Builds an account's equity curve over a session from current holdings, trades, quote snapshots
 * and per-symbol static data, taking all input through parameters. Calculate chains three steps.
 * CalculateBackwardPositions undoes trades from newest to oldest, starting from the current
 * holdings, to rebuild the holdings before the earliest trade. CalculateOpeningEquity values those
 * holdings against the previous close and settlement. CalculateProfitSeries then walks the
 * snapshots in time order. At each snapshot it settles trades into today and yesterday position
 * lists and adds floating profit. Those lists and caches belong to one CalculateProfitSeries call
 * and are changed as it goes, so each snapshot depends on the ones before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;

namespace GalvaRia.Business.PositionProfit {
	/// <summary>
	/// 持仓权益变化的纯计算器。
	/// 全程无 I/O 与副作用：所有数据通过入参进入，所有结果通过返回值出。
	/// </summary>
	public static class PositionProfitCalculator {
		/// <summary>
		/// 期初权益 = PreBalance - 出金 + 入金 + 期初头寸按昨收相对昨结算的盈亏（期权按昨收市值）。
		/// </summary>
		public static double CalculateOpeningEquity(
			AssetInfo asset,
			IReadOnlyList<PositionInfo> openingPositions,
			IReadOnlyDictionary<string, PositionProfitSecurityStatic> statics) {
			ArgumentNullException.ThrowIfNull(openingPositions);
			ArgumentNullException.ThrowIfNull(statics);

			// A null asset makes basePart NaN, so the returned equity is NaN, and so is every
			// point CalculateProfitSeries later derives from it.
			double basePart = asset == null ? double.NaN : asset.PreBalance - asset.OutBalance + asset.InBalance;

			double holdingPart = 0;
			foreach (PositionInfo position in openingPositions) {
				if (position?.Symbol == null || !statics.TryGetValue(position.Symbol, out PositionProfitSecurityStatic info))
					continue;
				// Both prices must be present even for options, which only use PrevClose.
				if (double.IsNaN(info.PrevClose) || double.IsNaN(info.PreSettlement))
					continue;

				// 净空按负贡献计入。
				int sign = position.PosSide == PosSide.Short ? -1 : 1;
				// Example: a long future of 2 lots, PrevClose 105, PreSettlement 100, Multiplier
				// 10 adds (105-100)*2*10 = 100, and the same short position adds -100. An option
				// instead adds its full previous-close market value.
				holdingPart += info.IsOption
					? info.PrevClose * position.Position * info.Multiplier * sign
					: (info.PrevClose - info.PreSettlement) * position.Position * info.Multiplier * sign;
			}

			return basePart + holdingPart;
		}

		/// <summary>
		/// 反推持仓时间线：从当前持仓出发，把成交记录逆序回放一遍，
		/// 给出每个成交时刻下「成交之前」的头寸形态。
		/// </summary>
		public static SortedList<DateTime, List<PositionInfo>> CalculateBackwardPositions(
			IReadOnlyList<PositionInfo> currentPositions,
			DateTime snapshotTime,
			IReadOnlyList<TransactionInfo> transactions,
			IReadOnlyDictionary<string, PositionProfitSecurityStatic> statics) {
			ArgumentNullException.ThrowIfNull(currentPositions);
			ArgumentNullException.ThrowIfNull(transactions);
			ArgumentNullException.ThrowIfNull(statics);

			SortedList<DateTime, List<PositionInfo>> timeline = new();
			// evolving is the holdings state being unwound, and entries with a null symbol are
			// dropped from it.
			List<PositionInfo> evolving = currentPositions.Where(p => p?.Symbol != null).Select(p => p.DeepCopy()).ToList();
			// 起点是快照时刻的当前头寸。
			timeline[snapshotTime] = evolving.Select(p => p.DeepCopy()).ToList();

			// 逆序回放：从最晚一笔成交向更早的方向倒推。
			IEnumerable<TransactionInfo> orderedDescending = transactions
				.Where(t => t?.Symbol != null)
				.OrderByDescending(t => t.ExecutionTime);

			foreach (TransactionInfo trade in orderedDescending) {
				// Trades whose symbol has no static entry are never undone, so they leave no mark
				// on the timeline.
				if (!statics.ContainsKey(trade.Symbol))
					continue;

				// 每笔成交复制一份落到时间点，免得后续回放污染前一笔成交的时间戳。
				List<PositionInfo> previous = evolving.Select(p => p.DeepCopy()).ToList();
				// The list stored under the trade time is the one adjusted below, so the entry
				// ends up holding the state before this trade. Trades sharing a timestamp
				// overwrite the same key, which leaves the state before all of them.
				timeline[trade.ExecutionTime] = previous;

				// The match is found by symbol and by the side the trade affects: an open builds
				// its order side, a close reduces the opposite side.
				PosSide tradeSide = (trade.Offset == Offset.Open) == (trade.OrderSide == OrderSide.Buy) ? PosSide.Long : PosSide.Short;
				PositionInfo match = previous.FirstOrDefault(p => p.Symbol.Equals(trade.Symbol) && p.PosSide == tradeSide);
				if (match != null) {
					if (trade.Offset == Offset.Open) {
						// Undoing an open removes the trade's volume and price from the average.
						// Example: 3 lots at 102 minus an open of 1 at 100 with no fee gives
						// (306-100)/2 = 103 on 2 lots.
						match.OpenAvgPrice = SafeDivide(
							match.OpenAvgPrice * match.Position - trade.Price * trade.Volume + trade.Fee,
							match.Position - trade.Volume);
						match.Position -= trade.Volume;
					} else if (trade.Offset != Offset.None) {
						// Undoing a close adds the closed volume back, and the trade price,
						// CloseProfit and fee are folded into the average. Offset.None leaves the
						// match unchanged.
						match.OpenAvgPrice = SafeDivide(
							match.OpenAvgPrice * match.Position + trade.Price * trade.Volume + trade.CloseProfit + trade.Fee,
							match.Position + trade.Volume);
						match.Position += trade.Volume;
					}
				} else {
					// With no position on that side, a new entry is added for any offset, with its
					// side taken from the order side (buy to Short, sell to Long).
					previous.Add(new PositionInfo {
						Symbol = trade.Symbol,
						OpenAvgPrice = SafeDivide(trade.Price * trade.Volume + trade.Fee + trade.CloseProfit, trade.Volume),
						Position = trade.Volume,
						Exchange = trade.Exchange,
						ProductClass = trade.ProductClass,
						BrokerAccount = trade.BrokerAccount,
						// 平仓记录按方向取反映射盈亏侧。
						PosSide = trade.OrderSide == OrderSide.Buy ? PosSide.Short : PosSide.Long
					});
				}

				// The next, earlier trade is undone from this state, so each timeline entry builds
				// on the one after it.
				evolving = previous;
			}

			return timeline;
		}

		/// <summary>
		/// 按时间顺序遍历快照，叠加「已平仓盈亏」与「持仓浮动盈亏」得到每个时点的权益序列。
		/// </summary>
		public static IReadOnlyList<PositionProfitPoint> CalculateProfitSeries(
			double openingEquity,
			IReadOnlyList<PositionInfo> openingPositions,
			IReadOnlyList<TransactionInfo> transactions,
			IReadOnlyList<PositionProfitQuoteSnapshot> snapshots,
			IReadOnlyDictionary<string, PositionProfitSecurityStatic> statics) {
			ArgumentNullException.ThrowIfNull(openingPositions);
			ArgumentNullException.ThrowIfNull(transactions);
			ArgumentNullException.ThrowIfNull(snapshots);
			ArgumentNullException.ThrowIfNull(statics);

			double realizedTotal = 0;
			List<PositionInfo> todayPositions = new();
			List<PositionInfo> yesterdayPositions = openingPositions
				.Where(p => p?.Symbol != null)
				.Select(p => p.DeepCopy())
				.ToList();

			// 浮动项的瞬时缓存：只在快照里刷新这只票的最新价时才重算，其余时点复用缓存。
			Dictionary<PositionInfo, double> todayFloatCache = new();
			Dictionary<PositionInfo, double> yesterdayFloatCache = new();

			// 待结算成交队列：成交时间早于快照时间的，才能在该快照时刻被结算。
			List<TransactionInfo> pending = transactions
				.Where(t => t?.Symbol != null)
				.OrderBy(t => t.ExecutionTime)
				.ToList();

			List<PositionProfitPoint> points = new(snapshots.Count);

			foreach (PositionProfitQuoteSnapshot snapshot in snapshots.OrderBy(s => s.Time)) {
				// Realized profit accumulates across snapshots because settled trades leave the
				// pending list and are counted only once.
				realizedTotal += SettleTransactions(snapshot, pending, statics, todayPositions, yesterdayPositions);

				double currentBalance = openingEquity + realizedTotal;
				// Today lots are measured from their own open price and yesterday holdings from
				// PrevClose, so the two add up without counting the same price move twice.
				currentBalance += AccumulateFloat(todayPositions, snapshot, statics, todayFloatCache, useOpenPriceBase: true);
				currentBalance += AccumulateFloat(yesterdayPositions, snapshot, statics, yesterdayFloatCache, useOpenPriceBase: false);

				// ProfitRatio is a percentage rounded to 2 places. Example: an opening equity of
				// 1000 and a current balance of 1025 give 2.5. A zero opening equity gives 0 to
				// avoid dividing by zero.
				points.Add(new PositionProfitPoint {
					Time = snapshot.Time,
					CurrentBalance = currentBalance,
					ProfitAmount = currentBalance - openingEquity,
					PreBalance = openingEquity,
					ProfitRatio = openingEquity == 0 ? 0 : Math.Round((currentBalance - openingEquity) / openingEquity * 100, 2)
				});
			}

			return points;
		}

		/// <summary>
		/// 端到端一站式入口：先算期初权益与反推持仓，再顺着快照逐点产出权益曲线。
		/// </summary>
		public static PositionProfitResult Calculate(
			AssetInfo asset,
			IReadOnlyList<PositionInfo> currentPositions,
			DateTime snapshotTime,
			IReadOnlyList<TransactionInfo> transactions,
			IReadOnlyList<PositionProfitQuoteSnapshot> snapshots,
			IReadOnlyDictionary<string, PositionProfitSecurityStatic> statics) {
			SortedList<DateTime, List<PositionInfo>> timeline = CalculateBackwardPositions(
				currentPositions, snapshotTime, transactions, statics);

			// SortedList orders by key, so Values[0] is the entry with the earliest time, the
			// holdings before the earliest undone trade.
			List<PositionInfo> openingPositions = timeline.Count > 0 ? timeline.Values[0] : new List<PositionInfo>();
			double openingEquity = CalculateOpeningEquity(asset, openingPositions, statics);

			IReadOnlyList<PositionProfitPoint> points = CalculateProfitSeries(
				openingEquity, openingPositions, transactions, snapshots, statics);

			return new PositionProfitResult {
				OpeningEquity = openingEquity,
				// 权益为零时 ProfitRatio 在所有点都等于 0。
				IsProfitRatioAvailable = !(openingEquity == 0d),
				Points = points
			};
		}
		/// <summary>
		/// 前向结转成交结算：只处理成交时间早于快照时间、且快照里有该票价格的成交。
		/// 开仓记入今仓并扣手续费；平仓按今仓、昨仓顺序结算盈亏。
		/// </summary>
		private static double SettleTransactions(
			PositionProfitQuoteSnapshot snapshot,
			List<TransactionInfo> pending,
			IReadOnlyDictionary<string, PositionProfitSecurityStatic> statics,
			List<PositionInfo> todayPositions,
			List<PositionInfo> yesterdayPositions) {
			if (pending.Count == 0)
				return 0;

			double delta = 0;
			HashSet<TransactionInfo> consumed = new();

			// The comparison is strict, so a trade stamped exactly at a snapshot's time is settled
			// at the next snapshot. The filtered copy is taken before any removal.
			foreach (TransactionInfo trade in pending.Where(t => t.ExecutionTime < snapshot.Time).ToList()) {
				// Without a price in this snapshot, the trade stays pending for a later one.
				// Without static data it is skipped and stays pending through every snapshot.
				if (!snapshot.CloseBySymbol.ContainsKey(trade.Symbol))
					continue;
				if (!statics.TryGetValue(trade.Symbol, out PositionProfitSecurityStatic info))
					continue;

				// 单只票缺静态数据：不计盈亏，直接出队。
				if (double.IsNaN(info.PrevClose) || info.Multiplier <= 0) {
					consumed.Add(trade);
					continue;
				}

				// An open enters today's lots at the bare trade price and its fee is charged at
				// once. Every other offset, None included, goes to SettleClose.
				if (trade.Offset == Offset.Open) {
					// 开仓是费用项，发生即记账。
					todayPositions.Add(new PositionInfo {
						Symbol = trade.Symbol,
						Position = trade.Volume,
						OpenAvgPrice = trade.Price,
						PosSide = trade.OrderSide == OrderSide.Buy ? PosSide.Long : PosSide.Short
					});
					delta -= trade.Fee;
					consumed.Add(trade);
				} else {
					delta += SettleClose(trade, info, todayPositions, yesterdayPositions);
					consumed.Add(trade);
				}
			}

			if (consumed.Count > 0)
				pending.RemoveAll(consumed.Contains);

			return delta;
		}

		/// <summary>
		/// 先消耗同向今仓（按开仓价计盈亏），再消耗同向昨仓（按昨收计盈亏）。
		/// </summary>
		private static double SettleClose(
			TransactionInfo trade,
			PositionProfitSecurityStatic info,
			List<PositionInfo> todayPositions,
			List<PositionInfo> yesterdayPositions) {
			PosSide closingSide = trade.OrderSide == OrderSide.Buy ? PosSide.Short : PosSide.Long;
			// 买入平仓对应空头，盈亏方向取反。
			int positionSign = trade.OrderSide == OrderSide.Buy ? -1 : 1;

			int remaining = trade.Volume;
			double realized = 0;

			// Today lots are consumed in the order they were added. Lots already at zero are
			// skipped so the fee is still charged on the first real slice.
			foreach (PositionInfo position in todayPositions.Where(p => p.Symbol.Equals(trade.Symbol) && p.PosSide == closingSide)) {
				if (remaining == 0)
					break;
				if (position.Position == 0)
					continue;

				int consumed = Math.Min(position.Position, remaining);
				// The fee is charged only while remaining equals the full volume, that is, on the
				// first slice. Example: a sell to close of 3 at 110 against a today long of 2 at
				// 100, with Multiplier 10 and fee 5, gives 10*2*10 - 5 = 195, leaving 1 lot.
				realized += (trade.Price - position.OpenAvgPrice) * consumed * info.Multiplier * positionSign - (remaining == trade.Volume ? trade.Fee : 0);
				position.Position -= consumed;
				remaining -= consumed;
			}

			if (remaining > 0) {
				// Only the first matching yesterday entry is used, and its position is not clamped
				// at zero. If there is none, the remaining volume realizes nothing.
				PositionInfo yesterday = yesterdayPositions.Find(p => p.Symbol.Equals(trade.Symbol) && p.PosSide == closingSide);
				if (yesterday != null) {
					// Continuing the example, if PrevClose is 105 the last lot adds (110-105)*1*10
					// = 50 with no fee, for a total of 245.
					realized += (trade.Price - info.PrevClose) * remaining * info.Multiplier * positionSign - (remaining == trade.Volume ? trade.Fee : 0);
					yesterday.Position -= remaining;
				}
			}

			return realized;
		}

		/// <summary>
		/// 把一侧头寸按最新收盘价逐只算盈亏累加。净空按负贡献计入。
		/// 缓存语义：当快照里拿不到某只票的最新价且缓存里有历史值时，沿用上次结果；
		/// 今仓以开仓价为基准，昨仓以昨收为基准。
		/// </summary>
		private static double AccumulateFloat(
			List<PositionInfo> positions,
			PositionProfitQuoteSnapshot snapshot,
			IReadOnlyDictionary<string, PositionProfitSecurityStatic> statics,
			Dictionary<PositionInfo, double> cache,
			bool useOpenPriceBase) {
			double total = 0;

			foreach (PositionInfo position in positions) {
				// Fully closed today lots are skipped. Yesterday entries are not skipped, but an
				// entry at zero adds nothing.
				if (useOpenPriceBase && position.Position <= 0)
					continue;
				if (!statics.TryGetValue(position.Symbol, out PositionProfitSecurityStatic info))
					continue;
				if (info.Multiplier <= 0)
					continue;

				// A fresh price recomputes the value and stores it in the cache. With no price,
				// the value from the last snapshot that had one is reused, as computed with the
				// position size at that time. With neither, the position adds 0.
				if (snapshot.CloseBySymbol.TryGetValue(position.Symbol, out double close)) {
					double basis = useOpenPriceBase ? position.OpenAvgPrice : info.PrevClose;
					if (!useOpenPriceBase && double.IsNaN(basis))
						continue;

					int positionSign = position.PosSide == PosSide.Short ? -1 : 1;
					// Example: a today long of 2 at 100 with close 103 and Multiplier 10 gives
					// (103-100)*2*10 = 60.
					double delta = (close - basis) * position.Position * info.Multiplier * positionSign;
					cache[position] = delta;
					total += delta;
				} else if (cache.TryGetValue(position, out double cached)) {
					total += cached;
				}
			}

			return total;
		}

		/// <summary>
		/// A zero denominator yields 0. For example, undoing an open that built a whole position
		/// leaves an average price of 0.
		/// </summary>
		private static double SafeDivide(double numerator, double denominator) =>
			denominator == 0 ? 0 : numerator / denominator;
	}

	/// <summary>
	/// 图表加载路径的结果封装。
	/// </summary>
	public sealed class PositionProfitLoadResult {
		public PositionProfitLoadStatus Status { get; init; }

		/// <summary>
		/// 本轮重算得到的权益结果；未重算时为 null。
		/// </summary>
		public PositionProfitResult Profit { get; init; }

		/// <summary>
		/// 会话的起止时间。
		/// </summary>
		public DateTime SessionStart { get; init; }
		public DateTime SessionEnd { get; init; }
	}
}
