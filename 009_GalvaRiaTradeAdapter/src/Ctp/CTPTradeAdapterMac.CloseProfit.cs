/*
 * Builds combination (arbitrage) positions from CTP combine-position records, and works out close
 * profit and commission for reported trades. Combine records are joined to the cached position
 * detail list `_investorPositionDetailsTimeFirst` by direction, leg instrument and trade id,
 * either as per-leg details or as one averaged `PositionInfo` per combination and side. Incoming
 * trades go into the `_tradeInfos` cache under `_tradeLock`, then a background task matches
 * closing trades against clones of the position details to get close profit and close-today
 * volume. It then prices commission from cached or queried rates and raises `Notify` messages
 * tagged with `_requestID`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;

namespace GalvaRia.TradeAdapter.Ctp
{
    public partial class CTPTradeAdapterMac : ITradeAdapter, IDisposable, ITradeCache, IContractCommision, IOptTradeAdapter
    {
        /// <summary>
        /// Turns each live leg record of a known combination into one `PositionDetail` for that
        /// leg's own instrument. It keeps only legs that still have an open position detail with
        /// the same trade id. `_investorPositionDetailsTimeFirst` must already be loaded, because
        /// it is filtered directly here.
        /// </summary>
        private List<PositionDetail> ConvertCtpPositionDetail(List<InvestorPositionCombineDetailField> datas)
        {
            List<PositionDetail> rtn = new List<PositionDetail>();

            // Keeps legs with volume whose combination symbol passes `IsCombineSymbol` and is in
            // `ContractDict`, ordered by `LegID` so that legs of the same index are processed
            // together.
            var combineDetails = datas.FindAll(r => r.TotalAmt > 0
                                                    && r.CombInstrumentId.IsCombineSymbol()
                                                    && ContractDict.Keys.Contains(r.CombInstrumentId))
                                    .OrderBy(r => r.LegID);

            // Only details with remaining `Volume` can back a leg; fully closed details are
            // ignored.
            var positionDetails = _investorPositionDetailsTimeFirst.FindAll(r => r.Volume > 0);
            foreach (var combine in combineDetails)
            {
                // 查出腿对应Detail
                var detail = positionDetails.Find(r => r.Direction == combine.Direction
                                                       && r.InstrumentId == combine.InstrumentId
                                                       && r.TradeId == combine.TradeId);
                // `List.Find` returns the default value when nothing matches, so a leg with no
                // open detail produces no entry.
                if (!detail.Equals(default(InvestorPositionDetailField)))
                {
                    // 一个组合Detail对应一个组合持仓
                    PositionDetail position = new PositionDetail();
                    position.Symbol = combine.InstrumentId;
                    position.Exchange = ConvertHelper.GetExchange(combine.ExchangeId);
                    position.ExecutionID = combine.TradeId;
                    // The exchange code on the record takes priority; the contract's exchange is
                    // used only when that code maps to `NONE`.
                    if (ContractDict.TryGetValue(position.Symbol, out var contractInfo) && position.Exchange == Exchange_F.NONE)
                    {
                        position.Exchange = contractInfo!.Exchange;
                    }
                    position.PosSide = combine.Direction == (sbyte)EnumDirectionType.Buy ? PosSide.Long : PosSide.Short;
                    position.Volume = combine.TotalAmt;
                    position.Margin = combine.Margin;
                    // The open date is parsed as `yyyyMMdd`; on a parse failure `OpenDate` keeps
                    // its default.
                    if (DateTime.TryParseExact(combine.OpenDate,
                                               "yyyyMMdd",
                                               System.Globalization.CultureInfo.CurrentCulture,
                                               System.Globalization.DateTimeStyles.None,
                                               out var dateTime))
                    {
                        position.OpenDate = dateTime;
                    }
                    rtn.Add(position);

                    int legID = ArbitrageHelper.GetLegID(combine.CombInstrumentId, combine.InstrumentId);
                    // The first leg (leg id 0) adds its open price to the spread and any other leg
                    // subtracts it. For example, a leg opened at 3500 gives 3500 on leg 0 and
                    // -3500 on leg 1.
                    position.PriceDiff = legID == 0 ? detail.OpenPrice : -detail.OpenPrice;
                }
            }
            return rtn;
        }

        /// <summary>
        /// Aggregates combine legs into one `PositionInfo` per combination symbol and side, with
        /// `Position` and volume-weighted spread and per-leg average prices. It returns -1 when the
        /// combine query fails, and an empty `ok` list when there are no records or no matching
        /// details.
        /// </summary>
        private ResultInfo<List<PositionInfo>> GetCombinePosition()
        {
            // 找到所有组合持仓
            var combine = GetCombinePositionDetailInfo();
            if (combine.IsError)
            {
                return new ResultInfo<List<PositionInfo>>(-1, "请求组合持仓失败");
            }

            List<PositionInfo> rtn = new List<PositionInfo>();
            if (combine.Data != null && combine.Data.Any())
            {
                // Position details are loaded on first use only; an existing list is reused
                // without refreshing.
                if (_investorPositionDetailsTimeFirst == null)
                {
                    GetPositionDetailInternal();
                }

                if (_investorPositionDetailsTimeFirst != null && _investorPositionDetailsTimeFirst.Any())
                {
                    var combineDetails = combine.Data.FindAll(r => r.TotalAmt > 0
                                                               && r.CombInstrumentId.IsCombineSymbol()
                                                               && ContractDict.Keys.Contains(r.CombInstrumentId))
                                                     .OrderBy(r => r.LegID);
                    var positionDetails = _investorPositionDetailsTimeFirst.FindAll(r => r.Volume > 0);
                    // Running volume per combination, leg and direction. It gives the prior volume
                    // (`beforeVol`) and the new total that each leg's average price is weighted
                    // by.
                    Dictionary<string, int> dic = new Dictionary<string, int>();
                    foreach (var combId in combineDetails)
                    {
                        var detail = positionDetails.Find(r => r.Direction == combId.Direction
                                                                && r.InstrumentId == combId.InstrumentId
                                                                && r.TradeId == combId.TradeId);
                        if (!detail.Equals(default(InvestorPositionDetailField)))
                        {
                            // The key separates the two legs of the same combination, so each
                            // leg's average price is weighted only by that leg's own volume.
                            string key = $"{combId.CombInstrumentId}|{combId.InstrumentId}|{combId.Direction}";
                            int beforeVol = 0;
                            if (!dic.TryGetValue(key, out var vol))
                            {
                                dic[key] = combId.TotalAmt;
                            }
                            else
                            {
                                beforeVol = vol;
                                dic[key] += combId.TotalAmt;
                            }
                            int legID = ArbitrageHelper.GetLegID(combId.CombInstrumentId, combId.InstrumentId);
                            // 是否已经存在
                            var posInfo = rtn.Find(r => r.Symbol == combId.CombInstrumentId && GetLegPosSide(combId.CombInstrumentId, combId.InstrumentId, (EnumDirectionType)combId.Direction) == r.PosSide);
                            // The combination's side comes from `GetLegPosSide`, so both legs of
                            // one combined position find the same `PositionInfo` even though their
                            // own directions are opposite.
                            if (posInfo != null)
                            {
                                // Sign of this leg's contribution to the spread: +1 for the first
                                // leg, -1 for any other leg.
                                int lastLegId = legID == 0 ? 1 : -1;
                                int bfPos = posInfo.Position;
                                // A leg adds volume only when its own direction matches the
                                // combination side, which holds only for the first leg. So
                                // `Position` counts first-leg lots, while second-leg records
                                // change only prices and margin.
                                PosSide posSide = combId.Direction == (sbyte)EnumDirectionType.Buy ? PosSide.Long : PosSide.Short;
                                // 直接补充持仓
                                if (posInfo.PosSide == posSide)
                                {
                                    posInfo.Position += combId.TotalAmt;
                                }
                                // Reweights the spread over `Position`. Leg 0 at 100 then 102
                                // gives (100+102)/2 = 101 with Position 2. Leg 1 at 90 gives
                                // (101*2-90)/2 = 56, and leg 1 at 92 gives (56*2-92)/2 = 10, which
                                // equals the average 101 minus the average 91.
                                posInfo.PosArbiInfo.PriceDiff = (posInfo.PosArbiInfo.PriceDiff * bfPos + lastLegId * detail.OpenPrice * combId.TotalAmt) / posInfo.Position;


                                // 重算成本价
                                if (legID == 0)
                                {
                                    // 重算成本价
                                    posInfo.PosArbiInfo.FirstLegAvgPrice = (posInfo.PosArbiInfo.FirstLegAvgPrice * beforeVol + detail.OpenPrice * combId.TotalAmt) / dic[key];
                                }
                                else
                                {
                                    // 重算成本价
                                    posInfo.PosArbiInfo.SecondLegAvgPrice = (posInfo.PosArbiInfo.SecondLegAvgPrice * beforeVol + detail.OpenPrice * combId.TotalAmt) / dic[key];
                                }
                                // 重算保证金
                                posInfo.Margin += combId.Margin;
                            }
                            else
                            {
                                // The first record seen for a combination and side fixes
                                // `HedgeFlag` and `Exchange`; later records only add volume,
                                // prices and margin.
                                PositionInfo position = new()
                                {
                                    Symbol = combId.CombInstrumentId,
                                    PosSide = GetLegPosSide(combId.CombInstrumentId, combId.InstrumentId, (EnumDirectionType)combId.Direction),
                                    HedgeFlag = CTPConvert.GetHedgeFlag((sbyte)combId.HedgeFlag),
                                    Position = combId.TotalAmt,
                                    Margin = combId.Margin,
                                    Exchange = ConvertHelper.GetExchange(combId.ExchangeId),
                                };
                                // Seeds the spread and the matching leg's average price from this
                                // record alone; the other leg's average stays at its default until
                                // one of its records arrives.
                                position.PosArbiInfo.PriceDiff = legID == 0 ? detail.OpenPrice : -detail.OpenPrice;
                                if (legID == 0)
                                {
                                    position.PosArbiInfo.FirstLegAvgPrice = detail.OpenPrice;
                                }
                                else
                                {
                                    position.PosArbiInfo.SecondLegAvgPrice = detail.OpenPrice;
                                }

                                rtn.Add(position);
                            }
                        }
                    }
                }
            }

            return new ResultInfo<List<PositionInfo>>(0, "ok", rtn);
        }

        /// <summary>
        /// Maps a leg's direction to the side of the whole combination. Leg 0 keeps its own
        /// direction, and every other leg is inverted. For example, selling leg 1 means the
        /// combination is Long.
        /// </summary>
        private static PosSide GetLegPosSide(string CombInstrumentId, string instrumentID, EnumDirectionType directionType)
        {
            int legID = ArbitrageHelper.GetLegID(CombInstrumentId, instrumentID);
            PosSide firstLegPosSide = directionType == EnumDirectionType.Buy ? PosSide.Long : PosSide.Short;
            PosSide secondLegPosSide = directionType == EnumDirectionType.Buy ? PosSide.Short : PosSide.Long;

            if (legID == 0)
            {
                return firstLegPosSide;
            }
            return secondLegPosSide;
        }

        /// <summary>
        /// Reconciles a batch of trades with the cache, then hands the whole batch to the fee and
        /// close-profit task.
        /// </summary>
        private void FillTradeInfos(List<TransactionInfo> data)
        {
            foreach (var item in data)
            {
                lock (_tradeLock)
                {
                    // A trade already cached by `ExecutionID` gets its stored `Fee` and
                    // `CloseProfit` copied onto the incoming object and is not re-added.
                    var local = _tradeInfos.Find(x => x.ExecutionID == item.ExecutionID);
                    if (local != null)
                    {
                        item.Fee = local.Fee;
                        item.CloseProfit = local.CloseProfit;
                        continue;
                    }

                }
                // Called outside the lock block; `AddTradeInfos` takes `_tradeLock` itself.
                AddTradeInfos(item);
            }

            // The full list goes on, including trades that just received cached values, so their
            // figures can be recalculated.
            GetFeeAndCloseProfit(data);
        }
        /// <summary>
        /// Runs on a thread-pool task, so the caller returns before fees or profits are set.
        /// Results reach listeners only through `Notify`.
        /// </summary>
        private void GetFeeAndCloseProfit(List<TransactionInfo> tradeInfos)
        {
            Task.Run(() =>
            {
                Dictionary<string, int> dic = [];
                // Close profit is worked out only when the batch contains at least one non-open
                // trade, after refreshing the position details it matches against.
                if (tradeInfos.FindIndex(x => x.Offset != Model.Offset.Open) >= 0)
                {
                    GetPositionDetailInternal();
                    dic = CalCloseProfit(tradeInfos);
                    // This message carries the whole batch with `IsLast` false, once close profits
                    // are set and before fees are computed.
                    TradeMsg msg = new TradeMsg() { MsgType = TradeMsgType.Trade, Data = tradeInfos, MsgID = _requestID, IsLast = false };
                    Notify?.Invoke(msg);
                }

                // With an all-open batch the dictionary stays empty, so every trade is priced with
                // a close-today volume of 0.
                CalFee(tradeInfos, dic);
            });
        }

        /// <summary>
        /// Inserts or replaces by `ExecutionID` under `_tradeLock`, so the cache holds at most one
        /// entry per execution.
        /// </summary>
        private void AddTradeInfos(TransactionInfo trade)
        {
            lock (_tradeLock)
            {
                var index = _tradeInfos.FindIndex(x => x.ExecutionID == trade.ExecutionID);
                if (index >= 0)
                {
                    _tradeInfos[index] = trade;
                    return;
                }
                _tradeInfos.Add(trade);
            }
        }

        /// <summary>
        /// Reads the `PositionDetailCalc` volume chosen by the enum; an unrecognised value yields
        /// 0.
        /// </summary>
        private static int GetVolume(PositionDetailCalc pos, VolumeField field) =>
            field switch
            {
                VolumeField.Volume => pos.Volume,
                VolumeField.TimeFirstVolume => pos.TimeFirstVolume,
                VolumeField.CloseVolume => pos.CloseVolume,
                _ => 0
            };

        /// <summary>
        /// Writes the chosen volume; an unrecognised field leaves the object unchanged.
        /// </summary>
        private static void SetVolume(PositionDetailCalc pos, VolumeField field, int value)
        {
            switch (field)
            {
                case VolumeField.Volume: pos.Volume = value; break;
                case VolumeField.TimeFirstVolume: pos.TimeFirstVolume = value; break;
                case VolumeField.CloseVolume: pos.CloseVolume = value; break;
            }
        }
        /// <summary>
        /// Walks the batch in time-then-id order, matching each closing trade to open positions for
        /// profit and counting how much of it closed same-day positions. It returns close-today
        /// volume keyed by `ExecutionID` plus `OrderID`.
        /// </summary>
        private Dictionary<string, int> CalCloseProfit(List<TransactionInfo> data)
        {
            // Profit matching consumes `tempPositions`, while the close-today count consumes the
            // second clone. Each pass therefore reduces volumes in its own list, and earlier
            // trades in the batch reduce what later ones can match.
            var tempPositions = _investorPositionDetailsTimeFirst.Clone();
            //做一个帐户持仓的备份
            var tempPositionsBak = tempPositions.Clone();

            // Order matters: positions consumed by an earlier close are no longer available to
            // later closes in the same batch.
            var onePass = data.OrderByTimeThenID();
            Dictionary<string, int> dicOpenPositionVolume = new();
            foreach (var item in onePass)
            {
                // 平仓才计算
                if (item.Offset != Model.Offset.Open)
                {
                    BeginCalCloseProfit(tempPositions, item);
                    int vol = CalFeeCloseToday(tempPositionsBak, item);
                    // `Dictionary.Add` throws when two closing trades share the same `ExecutionID`
                    // plus `OrderID` key.
                    dicOpenPositionVolume.Add(item.ExecutionID + item.OrderID, vol);
                }
            }

            return dicOpenPositionVolume;

        }

        /// <param name="tempPositionsTimeFirst">持仓明细</param>
        /// <param name="item">成交</param>
        /// <param name="isLocal">是否为本地计算的平仓</param>
        private void BeginCalCloseProfit(List<InvestorPositionDetailField> tempPositionsTimeFirst, TransactionInfo item, bool isLocal = false)
        {
            // Picks the detail field that closes consume. Local calculation uses `Volume`,
            // otherwise `CloseVolume` is used. CZCE and CFFEX switch to the time-first
            // counterparts in either case. The predicate then keeps only details with something
            // left in that field.
            Predicate<InvestorPositionDetailField> predicateVolume = r => r.Volume > 0;

            string? normalVolumePropertyName = null;
            if (isLocal)
            {
                normalVolumePropertyName = VOLUME;
                predicateVolume = r => r.Volume > 0;
                if (item.Exchange == Exchange_F.CZCE || item.Exchange == Exchange_F.CFFEX)
                {
                    normalVolumePropertyName = TIMEFIRSTVOLUME;
                    predicateVolume = r => r.TimeFirstVolume > 0;
                }
            }
            else
            {
                normalVolumePropertyName = CLOSEVOLUME;
                predicateVolume = r => r.CloseVolume > 0;
                if (item.Exchange == Exchange_F.CZCE || item.Exchange == Exchange_F.CFFEX)
                {
                    normalVolumePropertyName = TIMEFIRSTCLOSEVOLUME;
                    predicateVolume = r => r.TimeFirstCloseVolume > 0;
                }
            }


            // Open dates in the detail list are `yyyyMMdd` strings, so the trade date is formatted
            // the same way for comparison.
            string tradeDate = item.ExecutionTime.ToString("yyyyMMdd");
            // A closing buy offsets short positions and a closing sell offsets long ones, so
            // matching uses the opposite side.
            var side = item.OrderSide == OrderSide.Buy ? OrderSide.Sell : OrderSide.Buy;
            // Candidates share instrument, opposite direction and hedge flag, and stay in the
            // list's own order, which decides which details are closed first.
            var positionIndexes = Enumerable.Range(0, tempPositionsTimeFirst.Count)
                                            .Where(index =>
                                            {
                                                var p = tempPositionsTimeFirst[index];
                                                return p.InstrumentId == item.Symbol
                                                       && CTPConvert.GetOrderSide((EnumDirectionType)p.Direction) == side
                                                       && CTPConvert.GetHedgeFlag((sbyte)p.HedgeFlag) == item.HedgeFlag;
                                            })
                                            .ToList();
            // For SHFE the hedge flag is not compared, and candidates are reordered by
            // `TradeType`, then `OpenDate`, then `TradeId`.
            if (item.Exchange == Exchange_F.SHFE)
            {
                positionIndexes = Enumerable.Range(0, tempPositionsTimeFirst.Count)
                                       .Where(index => tempPositionsTimeFirst[index].InstrumentId == item.Symbol
                                                       && CTPConvert.GetOrderSide((EnumDirectionType)tempPositionsTimeFirst[index].Direction) == side)
                                       .OrderBy(index => tempPositionsTimeFirst[index].TradeType)
                                       .ThenBy(index => tempPositionsTimeFirst[index].OpenDate)
                                       .ThenBy(index => tempPositionsTimeFirst[index].TradeId)
                                       .ToList();
            }
            // 选出数量大于0的开仓集合
            positionIndexes = positionIndexes.Where(index => predicateVolume.Invoke(tempPositionsTimeFirst[index])).ToList();

            // 大商所和上期能源的特殊处理
            if (item.Exchange == Exchange_F.DCE || item.Exchange == Exchange_F.INE)
            {
                // On DCE and INE a plain `Close` matches only positions opened before the trade
                // date, and `CloseToday` only same-day ones. Other offsets get no date filter.
                if (item.Offset == Model.Offset.Close)
                {
                    positionIndexes = positionIndexes.Where(index => tempPositionsTimeFirst[index].OpenDate != tradeDate)
                                                     .ToList();
                }
                else if (item.Offset == Model.Offset.CloseToday)
                {
                    positionIndexes = positionIndexes.Where(index => tempPositionsTimeFirst[index].OpenDate == tradeDate)
                                                     .ToList();
                }
            }


            // Hands over the filtered candidates and the chosen field name; the profit is written
            // onto `item`.
            CalCloseProfit(tempPositionsTimeFirst, positionIndexes, item, normalVolumePropertyName, isLocal);
        }

        /// <summary>
        ///     计算平仓
        /// </summary>
        /// <param name="isLocal">是否为本地计算的平仓</param>
        private void CalCloseProfit(
            List<InvestorPositionDetailField> positions,
            List<int> positionIndexes,
            TransactionInfo item,
            string normalVolumePropertyName,
            bool isLocal)
        {
            // With no candidates or no contract in `ContractDict`, it returns before `CloseProfit`
            // is reset, so the trade keeps whatever value it had.
            if (positions == null || positionIndexes == null || positionIndexes.Count == 0) return;
            if (!ContractDict.TryGetValue(
                    item.Symbol,
                    out var contract))
            {
                return;
            }

            // Remaining volume to close; any part with no matching detail left is simply not
            // counted in the profit.
            var closeVolume = item.Volume;
            item.CloseProfit = 0;
            //开始计算
            do
            {
                // Rescans candidates from the start each pass; exhausted details read 0 in the
                // chosen field and are skipped.
                if (!TryFindPositionDetailIndex(positions, positionIndexes, normalVolumePropertyName, out var matchedIndex))
                {
                    break;
                }

                var position = positions[matchedIndex];
                var availableVolume = GetPositionDetailVolume(position, normalVolumePropertyName);
                // Takes as much as this detail can supply. For example, 5 lots to close against a
                // detail with 3 gives 3 now and 2 from the next detail.
                var dealVolume = Math.Min(availableVolume, closeVolume);
                if (dealVolume <= 0)
                {
                    break;
                }

                // Profit is the price gain times lots times contract size. Selling 2 lots at 3510
                // against longs opened at 3500 with `Lots` 10 gives (3510-3500)*2*10 = +200;
                // buying back shorts at the same prices gives -200.
                var fee = (item.Price - position.OpenPrice) * dealVolume * contract.Lots;
                item.CloseProfit += (item.OrderSide == OrderSide.Sell ? 1 : -1) * fee;

                // The helper returns an updated copy, so the result must be stored back into the
                // list for the reduction to persist.
                position = SetPositionDetailVolume(position, normalVolumePropertyName, availableVolume - dealVolume);
                if (isLocal)
                {
                    // For a local close, the consumed volume is also added to `CloseVolume`, so
                    // later non-local matching can see it.
                    position.CloseVolume += dealVolume;
                }

                // Writes the updated detail back so the next pass and later trades see the reduced
                // volume.
                positions[matchedIndex] = position;
                closeVolume -= dealVolume;
            } while (closeVolume > 0);
        }

        /// <summary>
        /// Returns how many lots of a closing trade count as closing today's positions, which
        /// `CalFee` charges at the close-today rate. It reduces `CloseVolume` and `Volume` in
        /// `tempPositions` as it goes.
        /// </summary>
        private int CalFeeCloseToday(List<InvestorPositionDetailField> tempPositions, TransactionInfo item)
        {
            if (item.Offset == Model.Offset.Open)
            {
                return 0;
            }

            // An explicit `CloseToday` is counted in full without looking at positions.
            if (item.Offset == Model.Offset.CloseToday)
            {
                return item.Volume;
            }

            // On DCE and INE a plain close never closes same-day positions, which matches the date
            // filter in `BeginCalCloseProfit`.
            if (item.Exchange == Exchange_F.DCE || item.Exchange == Exchange_F.INE)
            {
                return 0;
            }

            string tradeDate = item.ExecutionTime.ToString("yyyyMMdd");
            var side = item.OrderSide == OrderSide.Buy ? OrderSide.Sell : OrderSide.Buy;
            // Candidates are same-day positions on the opposite side whose `TradeId`, compared
            // numerically via `ToLong`, is not after this trade's `ExecutionID`, so only positions
            // opened before the close can count.
            var positionIndexes = Enumerable.Range(0, tempPositions.Count)
                                            .Where(index =>
                                            {
                                                var p = tempPositions[index];
                                                return p.InstrumentId == item.Symbol
                                                       && CTPConvert.GetOrderSide((EnumDirectionType)p.Direction) == side
                                                       && p.OpenDate == tradeDate
                                                       && !(p.TradeId.ToLong() > item.ExecutionID.ToLong());
                                            })
                                            .ToList();
            if (positionIndexes.Count == 0)
            {
                return 0;
            }

            int resultVolume = 0;
            var remainVolume = item.Volume;

            //开始计算
            do
            {
                if (!TryFindTodayClosePositionDetailIndex(tempPositions, positionIndexes, out var matchedIndex))
                {
                    break;
                }

                var position = tempPositions[matchedIndex];
                // Uses already-closed volume before open volume. With `CloseVolume` 1, `Volume` 3
                // and 2 lots remaining, 2 are taken: 1 from `CloseVolume` and 1 from `Volume`.
                var wantVolume = Math.Min(position.CloseVolume + position.Volume, remainVolume);
                if (wantVolume <= 0)
                {
                    break;
                }

                // Only the part beyond what `CloseVolume` could cover is taken from `Volume`.
                var takenCloseVolume = Math.Min(wantVolume, position.CloseVolume);
                position.CloseVolume -= takenCloseVolume;
                position.Volume -= wantVolume - takenCloseVolume;

                // Stored back so later trades in the same batch cannot count these lots again.
                tempPositions[matchedIndex] = position;

                remainVolume -= wantVolume;
                resultVolume += wantVolume;
            } while (remainVolume > 0);

            return resultVolume;
        }

        /// <summary>
        /// Returns the first candidate, in the given order, whose named volume field is positive;
        /// otherwise it returns false with index -1.
        /// </summary>
        private static bool TryFindPositionDetailIndex(List<InvestorPositionDetailField> positions, List<int> positionIndexes, string fieldName, out int matchedIndex)
        {
            foreach (var index in positionIndexes)
            {
                if (GetPositionDetailVolume(positions[index], fieldName) > 0)
                {
                    matchedIndex = index;
                    return true;
                }
            }

            matchedIndex = -1;
            return false;
        }

        /// <summary>
        /// Returns the first candidate that still has either closed or open volume; otherwise it
        /// returns false with index -1.
        /// </summary>
        private static bool TryFindTodayClosePositionDetailIndex(List<InvestorPositionDetailField> positions, List<int> positionIndexes, out int matchedIndex)
        {
            foreach (var index in positionIndexes)
            {
                var position = positions[index];
                if (position.CloseVolume > 0 || position.Volume > 0)
                {
                    matchedIndex = index;
                    return true;
                }
            }

            matchedIndex = -1;
            return false;
        }

        /// <summary>
        /// Maps a field-name constant to its volume; an unknown name reads 0, which stops the
        /// matching loop.
        /// </summary>
        private static int GetPositionDetailVolume(InvestorPositionDetailField positionDetail, string fieldName)
        {
            return fieldName switch
            {
                VOLUME => positionDetail.Volume,
                CLOSEVOLUME => positionDetail.CloseVolume,
                TIMEFIRSTVOLUME => positionDetail.TimeFirstVolume,
                TIMEFIRSTCLOSEVOLUME => positionDetail.TimeFirstCloseVolume,
                _ => 0,
            };
        }

        /// <summary>
        /// Returns the detail with the named field set; an unknown name returns it unchanged.
        /// Callers keep the returned value and store it back into the list.
        /// </summary>
        private static InvestorPositionDetailField SetPositionDetailVolume(InvestorPositionDetailField positionDetail, string fieldName, int value)
        {
            switch (fieldName)
            {
                case VOLUME:
                    positionDetail.Volume = value;
                    break;
                case CLOSEVOLUME:
                    positionDetail.CloseVolume = value;
                    break;
                case TIMEFIRSTVOLUME:
                    positionDetail.TimeFirstVolume = value;
                    break;
                case TIMEFIRSTCLOSEVOLUME:
                    positionDetail.TimeFirstCloseVolume = value;
                    break;
            }

            return positionDetail;
        }
        /// <summary>
        /// Prices each trade, stores it in the cache, and sends it as its own message. Only the
        /// message for the last trade in the list has `IsLast` set.
        /// </summary>
        private void CalFee(List<TransactionInfo> tradeInfos, Dictionary<string, int> dicVol)
        {
            // Reads `_requestID` once, so every message from this batch carries the same id even
            // if the field changes while the task runs.
            int requestId = _requestID;
            foreach (var item in tradeInfos)
            {
                int vol = 0;
                // Trades with no entry, such as opens or an all-open batch, leave `vol` at 0 and
                // are priced with no close-today part.
                dicVol.TryGetValue(item.ExecutionID + item.OrderID, out vol);
                CalFee(item, vol);
                AddTradeInfos(item);
                List<TransactionInfo> temp = [item];
                // `IsLast` compares object references with the list's last element.
                TradeMsg msg = new() { MsgType = TradeMsgType.Trade, Data = temp, MsgID = requestId, IsLast = item == tradeInfos.Last() };
                Notify?.Invoke(msg);
            }
        }
        /// <summary>
        ///  通过orderid维护，需要确定唯一性
        /// </summary>
        private bool CalFee(TransactionInfo data, int todayVol)
        {
            // Strips every "TAS" substring before looking up the rate; when no rate is found, it
            // returns false and `Fee` is left unchanged.
            string symbol = data.Symbol.Replace("TAS", "");
            if (!GetCommisionRate(symbol, out var commision)) return false;
            //平昨数量
            if (data.Offset != Model.Offset.Open)
            {
                // Splits a close into the older part and the same-day part. A 5-lot close with
                // `todayVol` 2 is charged 3 lots at the `Close` rate plus 2 lots at the
                // `CloseToday` rate.
                data.Fee = CalCommision(symbol, commision, data.Price, data.Volume - todayVol, Model.Offset.Close);
                data.Fee += CalCommision(symbol, commision, data.Price, todayVol, Model.Offset.CloseToday);
            }
            else
            {
                data.Fee = CalCommision(symbol, commision, data.Price, data.Volume, Model.Offset.Open);
            }
            return true;
        }

        /// <summary>
        /// Returns a commission rate from the cache if one exists. Otherwise it queries for one and
        /// stores the first record in `CommisionDict` under that record's own `Symbol`.
        /// </summary>
        private bool GetCommisionRate(string symbol, out ContractCommision? commision)
        {
            commision = null;
            symbol = symbol.Replace("TAS", "");
            var arg = new GetContractCommisionArg() { Symbol = symbol };
            var result = GetCacheCommision(arg);
            // Only an empty or null cache result triggers a query.
            if (result == null || result.Count == 0)
            {
                var error = GetContractCommision(arg);
                // Error numbers 90 and -3 get exactly one retry; any other error, or empty data,
                // returns false with `commision` null.
                if (error.ErrorNo == 90 || error.ErrorNo == -3)
                {
                    error = GetContractCommision(arg);
                }
                if (error.ErrorNo == 0 && error.Data != null && error.Data.Count > 0)
                {
                    var r = error.Data;
                    commision = r.FirstOrDefault();
                    // Replaces an existing entry or adds a new one, so the latest queried rate
                    // wins.
                    if (CommisionDict.ContainsKey(commision!.Symbol))
                    {
                        CommisionDict[commision!.Symbol] = commision!;
                    }
                    else
                    {
                        CommisionDict.TryAdd(commision!.Symbol, commision!);
                    }
                    return true;
                }

                return false;
            }

            // With several cached records, the first is used.
            commision = result.First();
            return true;
        }
        /// <summary>
        /// Cache-only fee estimate that never queries for a missing rate. It returns false with a
        /// fee of 0 when no rate is cached.
        /// </summary>
        private bool GetCacheFee(TransactionInfo trade, out double fee)
        {
            fee = 0;
            var symbol = trade.Symbol.Replace("TAS", "");
            var arg = new GetContractCommisionArg() { Symbol = symbol };
            var result = GetCacheCommision(arg);
            if (result == null || result.Count == 0)
            {
                return false;
            }

            // Charges the whole trade volume at the `Open` rate, whatever the trade's own offset.
            fee = CalCommision(symbol, result.First(), trade.Price, trade.Volume, Model.Offset.Open);
            return true;
        }
    }
}
