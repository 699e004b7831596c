namespace GalvaRia.Business.PositionProfit;

/// <summary>表示圖表上缺少資料的時間範圍。</summary>
public readonly record struct PositionProfitAxisGap(
    PositionProfitAxisTick From,
    PositionProfitAxisTick To);
