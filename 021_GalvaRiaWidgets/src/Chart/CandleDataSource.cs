using System.Linq;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 캔들 데이터 소스 — 차트에 로드된 전체 데이터를 관리합니다.
/// ViewState(뷰 범위)와는 분리된 데이터 전용 모델입니다.
/// </summary>
public class CandleDataSource
{
    private readonly List<CandleItem> _candles = new(1024);
    private readonly List<OverlayCandleData> _overlays = [];

    /// <summary>원본 캔들 데이터 목록 (인덱스 정렬 순서)</summary>
    public IReadOnlyList<CandleItem> Candles => _candles;

    /// <summary>
    /// 히스토리 목록이 변경될 때마다 1씩 증가하는 버전 추적 카운터.
    /// </summary>
    internal long HistoricalRevision { get; private set; }

    /// <summary>데이터 마지막 원본 캔들 시간 (리얼타임 병합용)</summary>
    internal DateTime LastRawCandleTime { get; set; } = DateTime.MinValue;

    /// <summary>전일 종가. NaN이면 기준선을 그리지 않습니다.</summary>
    public double PreClose { get; set; } = double.NaN;

    /// <summary>
    /// 차트 baseline으로 사용할 기준가입니다.
    /// </summary>
    public double DisplayReferencePrice { get; set; } = double.NaN;

    /// <summary>상한가. NaN이면 상위 제한 라인을 그리지 않습니다.</summary>
    public double UpperLimit { get; set; } = double.NaN;

    /// <summary>하한가. NaN이면 하위 제한 라인을 그리지 않습니다.</summary>
    public double LowerLimit { get; set; } = double.NaN;

    /// <summary>등록된 총 캔들 수</summary>
    public int Count => _candles.Count;

    /// <summary>데이터 변경 시 발생하는 이벤트</summary>
    public event Action? DataChanged;

    /// <summary>인덱스로 캔들 접근 (범위 검사 포함)</summary>
    public CandleItem? this[int index] =>
        index >= 0 && index < _candles.Count ? _candles[index] : null;

    #region Security 참조

    /// <summary>종목</summary>
    public Security? Security { get; set; }

    /// <summary>조회 주기</summary>
    public Period? Period { get; set; }

    #endregion

    #region 복수종목 오버레이 데이터

    /// <summary>오버레이로 비교 렌더링되는 다른 종목들의 과거 캔들리스트</summary>
    public readonly record struct OverlayCandleData(Security Security, List<CandleItem> Candles, string ColorKey);

    public IReadOnlyList<OverlayCandleData> Overlays => _overlays;

    public void AddOverlay(Security security, List<CandleItem> candles, string colorKey)
    {
        // Any existing entry for the same security is removed first, so each security appears at
        // most once. The replacement goes to the end of the list rather than keeping its old
        // position.
        _overlays.RemoveAll(o => o.Security == security);
        _overlays.Add(new OverlayCandleData { Security = security, Candles = candles, ColorKey = colorKey });
        DataChanged?.Invoke();
    }

    public void AddOverlays(IReadOnlyList<OverlayCandleData> overlays)
    {
        // An empty or null batch returns without raising DataChanged.
        if (overlays == null || overlays.Count == 0) return;
        foreach (var overlay in overlays)
        {
            // Unlike AddOverlay, a matched entry is replaced at its existing index, keeping its
            // order. DataChanged fires once for the whole batch.
            var idx = _overlays.FindIndex(o => o.Security == overlay.Security);
            if (idx >= 0)
                _overlays[idx] = overlay;
            else
                _overlays.Add(overlay);
        }
        DataChanged?.Invoke();
    }

    public void RemoveOverlay(Security security)
    {
        _overlays.RemoveAll(o => o.Security == security);
        DataChanged?.Invoke();
    }

    public void ClearOverlays()
    {
        _overlays.Clear();
        DataChanged?.Invoke();
    }

    #endregion

    #region 종목전환용 오버레이 메타 보관

    private readonly List<OverlayMeta> _overlayMetas = [];

    public readonly record struct OverlayMeta(Security Security, string ColorKey);

    /// <summary>
    /// 현재 오버레이 meta(종목 + ColorKey) 목록을 백업합니다.
    /// </summary>
    public void SaveOverlayMetas()
    {
        // Clearing first makes this a snapshot of the current overlays, not an accumulation across
        // calls.
        _overlayMetas.Clear();
        _overlayMetas.AddRange(_overlays.Select(o =>
            new OverlayMeta { Security = o.Security, ColorKey = o.ColorKey }));
    }

    /// <summary>
    /// 현재 오버레이 목록의 meta를 반환합니다.
    /// </summary>
    public IReadOnlyList<OverlayMeta> GetOverlayMetas()
        => _overlays.Select(o =>
            new OverlayMeta { Security = o.Security, ColorKey = o.ColorKey }).ToList();

    /// <summary>백업된 오버레이 meta를 초기화</summary>
    public void ClearOverlayMetas()
    {
        _overlayMetas.Clear();
    }

    /// <summary>등록된 모든 오버레이 종목 목록을 반환합니다.</summary>
    public IEnumerable<Security> GetOverlaySecurities()
        => _overlays.Select(o => o.Security);

    #endregion

    /// <summary>초기 로딩 시 캔들 데이터를 로드합니다.</summary>
    public void LoadCandles(IEnumerable<CandleItem> candles, DateTime lastRawCandleTime)
    {
        _candles.Clear();
        _candles.AddRange(candles);
        HistoricalRevision++;
        LastRawCandleTime = lastRawCandleTime;
        DataChanged?.Invoke();
    }

    /// <summary>새 캔들을 추가합니다 (실시간 데이터 수신 시).</summary>
    public void AppendCandle(CandleItem candle)
    {
        _candles.Add(candle);
        HistoricalRevision++;
        DataChanged?.Invoke();
    }

    /// <summary>과거 데이터를 앞에 추가합니다 (과거 데이터 조회 시).</summary>
    public int PrependCandles(IReadOnlyList<CandleItem> candles, bool notifyDataChanged = true)
    {
        if (candles.Count == 0) return 0;

        // Inserting at index 0 shifts every existing index by candles.Count. For example,
        // prepending 200 bars moves the old bar 0 to index 200, and the returned count lets
        // callers shift stored view indices by the same amount.
        _candles.InsertRange(0, candles);
        HistoricalRevision++;

        // Pass false when the caller adjusts the view range first and raises its own refresh, so
        // listeners never see the shifted indices before the view is corrected.
        if (notifyDataChanged)
            DataChanged?.Invoke();

        return candles.Count;
    }

    /// <summary>
    /// 실시간으로 수신된 캔들을 데이터 소스에 통합합니다.
    /// </summary>
    public CandleRealtimeMergeResult ProcessRealtimeUpdate(IEnumerable<CandleItem> latestCandles)
    {
        bool hasChanges = false;
        bool hasNewCandle = false;

        foreach (var newCandle in latestCandles)
        {
            // With an empty list, the first incoming bar is accepted whatever its time. Later bars
            // in the same batch are then compared against it.
            if (_candles.Count == 0)
            {
                _candles.Add(newCandle);
                HistoricalRevision++;
                hasChanges = true;
                hasNewCandle = true;
                continue;
            }

            var lastIndex = _candles.Count - 1;
            var lastCandle = _candles[lastIndex];

            // 1. 신규 캔들 추가
            if (newCandle.Time > lastCandle.Time)
            {
                _candles.Add(newCandle);
                HistoricalRevision++;
                hasChanges = true;
                hasNewCandle = true;
            }
            else
            {
                // Times older than the bar before last match nothing and are dropped, so only the
                // last two bars can be revised by a realtime update.
                int targetIndex = -1;

                // 2. 현재 진행 봉 업데이트 (시간 일치 확인)
                if (newCandle.Time == lastCandle.Time)
                {
                    targetIndex = lastIndex;
                }
                // 3. 직전 봉 업데이트
                else if (lastIndex > 0 && newCandle.Time == _candles[lastIndex - 1].Time)
                {
                    targetIndex = lastIndex - 1;
                }

                if (targetIndex >= 0)
                {
                    // Record equality is used here, so an identical resend does not set
                    // hasChanges. Replacing a bar in place does not bump HistoricalRevision
                    // either, because the count and order of bars stay the same.
                    if (_candles[targetIndex] != newCandle)
                    {
                        _candles[targetIndex] = newCandle;
                        hasChanges = true;
                    }
                }
            }
        }

        // Unlike the other mutators, this method never raises DataChanged. The caller must act on
        // the result, for example a single tick adding one bar gives (true, true).
        return new CandleRealtimeMergeResult(hasChanges, hasNewCandle);
    }

    /// <summary>범위 내 캔들 시퀀스 반환 (범위 검사 포함)</summary>
    public IReadOnlyList<CandleItem> GetRange(int startIndex, int count)
    {
        var safeStart = Math.Max(0, startIndex);
        // safeStart + count can exceed int range for very large counts. A zero or negative count
        // yields an empty list. For example, GetRange(-5, 10) on 3 bars returns bars 0 to 2.
        var safeEnd = Math.Min(_candles.Count, safeStart + count);
        if (safeStart >= safeEnd) return [];
        return _candles.GetRange(safeStart, safeEnd - safeStart);
    }

    /// <summary>
    /// 로컬 차트 데이터와 기준가를 비운다.
    /// </summary>
    public void Clear()
    {
        // Reference prices reset to NaN so that stale baseline and limit lines are not drawn.
        // Overlays and saved overlay metas are kept.
        _candles.Clear();
        HistoricalRevision++;
        LastRawCandleTime = DateTime.MinValue;
        PreClose = double.NaN;
        DisplayReferencePrice = double.NaN;
        UpperLimit = double.NaN;
        LowerLimit = double.NaN;
        DataChanged?.Invoke();
    }
}

/// <summary>
/// CandleDataSource.ProcessRealtimeUpdate()의 mutation 및 신규봉 결과입니다.
/// </summary>
public readonly record struct CandleRealtimeMergeResult(bool HasChanges, bool HasNewCandle);
