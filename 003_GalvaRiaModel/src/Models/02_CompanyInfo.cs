using System.Collections.Generic;

namespace GalvaRia.Model.Models
{
    /// <summary>
    /// Plain data holder for a broker. Property names, including the lower-case label, are kept as
    /// they are for the backend.
    /// </summary>
    public class CompanyInfo
    {

        /// <summary>
        /// 公司名称
        /// </summary>
        public string CompanyName { get; set; }

        /// <summary>
        /// 公司id
        /// </summary>
        public string Qsid { get; set; }

        /// <summary>
        /// 柜台号
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// 公司的log
        /// </summary>
        public string Logo { get; set; }

        /// <summary>
        /// 客服电话
        /// </summary>
        public string CustomerPhone { get; set; }

        /// <summary>
        /// Android统计渠道
        /// </summary>
        public string AndroidChannel { get; set; }

        /// <summary>
        /// iOS统计渠道
        /// </summary>
        public string IosChannel { get; set; }

        /// <summary>
        /// 省份
        /// </summary>
        public string Province { get; set; }

        /// <summary>
        /// 公司拼音
        /// </summary>
        public string CompanyPinyin { get; set; }

        /// <summary>
        /// 首字母
        /// </summary>
        public string FirstLetter { get; set; }

        /// <summary>
        /// 展示用名称
        /// </summary>
        public string label { get; set; }
        /// <summary>
        /// 营业区域
        /// </summary>
        public string Description { get; set; }

    }

    /// <summary>
    /// 行情服务地址
    /// </summary>
    public class ConditionServerInfo
    {
        /// <summary>
        /// 服务器地址列表
        /// </summary>
        public List<string> AddressList { get; set; }
    }
}
