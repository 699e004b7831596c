namespace GalvaRia.Model
{
    /// <summary>
    /// 同花顺期权数据类
    /// </summary>
    public class JALSAVANOptionCode
    {
        /// <summary>
        /// 同花顺code
        /// </summary>
        public string JALSAVANCode { get; set; }
        /// <summary>
        /// 新订阅code
        /// </summary>
        public string TradeCode { get; set; }
        /// <summary>
        /// 同花顺市场
        /// </summary>
        public string JALSAVANMarket { get; set; }
    }
}
