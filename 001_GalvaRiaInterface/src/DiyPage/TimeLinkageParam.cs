using System;

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 时间联动参数
    /// </summary>
    public class TimeLinkageParam:DiyGroupLinkageParam
    {
        /// <summary>
        /// 代码Id
        /// </summary>
        public string SecurityCode { get; set; } = string.Empty;

        /// <summary>
        /// 起始时间
        /// </summary>
        public DateTime BeginTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// 周期
        /// </summary>
        public string Period { get; set; } = string.Empty;

        /// <summary>
        /// 十字线价格
        /// </summary>
        public double CrossLinePrice { get; set; }

        /// <summary>
        /// Independent of CrossLinePrice; the price is carried whether or not this flag is set.
        /// </summary>
        public bool MenuIsShowCrossLine { get; set; }
    }
}
