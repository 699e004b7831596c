/*
 * Data types for a chart period page's stored settings: key order, visible keys and custom periods
 * defined by unit and count. A custom period's Key and Name are derived through PeriodCodec and
 * excluded from JSON, so only Unit and Count are stored and both strings are rebuilt after
 * loading. Clone methods produce copies whose lists and custom periods can be edited without
 * touching the original. A separate event-args type carries a replaced period key and its
 * replacement.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 图表周期设置持久化条目（JSON 序列化友好）
    /// </summary>
    public sealed class ChartCustomPeriod
    {
        /// <summary>
        /// Recomputed on every read, so changing Unit or Count also changes the key this period is
        /// matched by.
        /// </summary>
        [JsonIgnore]
        public string Key => GalvaRia.Model.PeriodCodec.CreateCustomKey(this.Unit, this.Count);

        [JsonIgnore]
        public string Name => GalvaRia.Model.PeriodCodec.FormatCustomName(this.Unit, this.Count);

        public GalvaRia.Model.PeriodTypes Unit { get; set; }

        public int Count { get; set; }

        public ChartCustomPeriod Clone()
        {
            ChartCustomPeriod result;
            result = new ChartCustomPeriod
            {
                Unit = this.Unit,
                Count = this.Count
            };
            return result;
        }
    }

    internal sealed class ChartPeriodSettingsChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// A shared instance whose two keys are null even though they are typed as non-nullable, so
        /// handlers must check for null before using them.
        /// </summary>
        public static readonly ChartPeriodSettingsChangedEventArgs NoReplacement = new ChartPeriodSettingsChangedEventArgs(null!, null!);

        public ChartPeriodSettingsChangedEventArgs(string replacedPeriodKey, string replacementPeriodKey)
        {
            this.ReplacedPeriodKey = replacedPeriodKey;
            this.ReplacementPeriodKey = replacementPeriodKey;
        }

        public string ReplacedPeriodKey { get; }

        public string ReplacementPeriodKey { get; }
    }

    /// <summary>
    /// 周期页设置集合（顺序 + 开关 + 自定义周期集合）
    /// </summary>
    public sealed class ChartPeriodSettings
    {
        /// <summary>
        /// The lists start empty but have public setters, so a deserializer or caller can replace
        /// them whole.
        /// </summary>
        public System.Collections.Generic.List<System.String> OrderedKeys { get; set; } = new System.Collections.Generic.List<System.String>();
        public System.Collections.Generic.List<System.String> VisibleKeys { get; set; } = new System.Collections.Generic.List<System.String>();
        public System.Collections.Generic.List<GalvaRia.Widgets.Chart.ChartCustomPeriod> CustomPeriods { get; set; } = new System.Collections.Generic.List<GalvaRia.Widgets.Chart.ChartCustomPeriod>();

        /// <summary>
        /// New lists are created, and each custom period is cloned individually; the key strings
        /// are shared because strings are immutable.
        /// </summary>
        public ChartPeriodSettings Clone()
        {
            ChartPeriodSettings result;
            result = new ChartPeriodSettings
            {
                OrderedKeys = this.OrderedKeys.ToList(),
                VisibleKeys = this.VisibleKeys.ToList(),
                CustomPeriods = this.CustomPeriods.Select(item => item.Clone()).ToList()
            };
            return result;
        }
    }
}
