namespace GalvaRia.Model
{
    /// <summary>
    /// K 线周期类型枚举。
    /// 定义支持的 K 线时间粒度。
    /// </summary>
    public enum PeriodTypes
    {
        /// <summary>未指定</summary>
        Defalt = 0,
        /// <summary>秒级</summary>
        Second = 1,
        /// <summary>分钟级</summary>
        Minute = 2,
        /// <summary>日级</summary>
        Day = 3,
        /// <summary>周级</summary>
        Week = 4,
        /// <summary>月级</summary>
        Month = 5,
        /// <summary>季度级</summary>
        Season = 6,
        /// <summary>年级</summary>
        Year = 7,
        ThreeDay = 8,
        HalfOneYear = 9,
    }
}
