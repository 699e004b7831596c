/*
 * Defines immutable records that carry the display data for a sector page: an intro with its
 * leading stocks, and a rotation board of ranks with date columns and optional excluded dates. A
 * small counter class hands out increasing version numbers, so a finished data task can tell
 * whether a newer request was started after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.Product.Pages
{
    /// <summary>所选行业的简介信息。</summary>
    /// <param name="Title">行业名称。</param>
    /// <param name="YearToDate">年初至今涨跌幅展示文本。</param>
    /// <param name="Leaders">行业中的领涨股票。</param>
    /// <param name="Description">行业简介。</param>
    public sealed record HushenjingSectorIntro(string Title, string YearToDate, IReadOnlyList<HushenjingLeader> Leaders, string Description);

    /// <summary>行业中的领涨股票。</summary>
    /// <param name="Name">股票名称。</param>
    /// <param name="Tags">股票简介标签。</param>
    /// <param name="Percent">占比展示文本。</param>
    public sealed record HushenjingLeader(string Name, string Tags, string Percent);

    /// <summary>景气度排行中的一个行业排名。</summary>
    /// <param name="Rank">排名。</param>
    /// <param name="Sector">行业名称。</param>
    /// <param name="Count">计数。</param>
    public sealed record HushenjingRotationRank(int Rank, string Sector, int Count);

    /// <summary>以交易日期作为栏目组织的景气度排行榜。</summary>
    /// <param name="Ranks">行业排名。</param>
    /// <param name="Dates">栏目对应的日期。</param>
    /// <param name="Columns">与日期一一对应的行业快照。</param>
    /// <param name="ExcludedDates">被排除的日期。</param>
    public sealed record HushenjingRotationBoard(
        IReadOnlyList<HushenjingRotationRank> Ranks,
        IReadOnlyList<string> Dates,
        IReadOnlyList<IReadOnlyList<string>> Columns,
        IReadOnlyList<string>? ExcludedDates = null)
    {
        /// <summary>
        /// Set once at construction, turning a null ExcludedDates into an empty array so that
        /// Excluded never returns null.
        /// </summary>
        private readonly IReadOnlyList<string> _excluded = ExcludedDates ?? Array.Empty<string>();

        /// <summary>被剔除的日期；没有剔除时返回空列表。</summary>
        public IReadOnlyList<string> Excluded => _excluded;
    }

    /// <summary>用于丢弃旧的界面数据任务的单调版本号。</summary>
    public sealed class HushenjingRequestVersion
    {
        /// <summary>
        /// Starts at zero, so the first Next returns 1. After Next gives 1 and then 2, IsCurrent(1)
        /// is false and IsCurrent(2) is true.
        /// </summary>
        private long _issued;
        /// <summary>发起一次新的界面数据请求并返回它的版本号。</summary>
        public long Next() => ++_issued;
        /// <summary>判断任务完成时是否仍然是最新请求。</summary>
        public bool IsCurrent(long version) => version == _issued;
    }
}
