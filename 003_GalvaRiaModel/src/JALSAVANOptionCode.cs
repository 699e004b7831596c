namespace GalvaRia.Model
{
    /// <summary>
    /// Plain holder of three strings; nothing here checks or requires a value.
    /// </summary>
    public class JALSAVANOptionCode
    {
        /// <summary>
        ///  同花顺期权代码
        /// </summary>
        public string JALSAVANCode { get; set; }

        /// <summary>
        /// 通知下单的代码
        /// </summary>
        public string TradeCode { get; set; }

        /// <summary>
        /// 同花顺展示的标签
        /// </summary>
        public string JALSAVANMarket { get; set; }
    }
}
