/*
 * Reports the outcome of a quote connection site switch and is built through its two factory
 * methods.
 */
namespace GalvaRia.Interface.Quote
{
    /// <summary>
    /// 行情连接站点切换结果
    /// </summary>
    public sealed class QuoteConnectionSiteSwitchResult
    {
        public bool IsSuccess { get; init; }

        public int ErrorCode { get; init; }

        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// Leaves ErrorCode at 0 and Message empty.
        /// </summary>
        public static QuoteConnectionSiteSwitchResult Success()
        {
            return new QuoteConnectionSiteSwitchResult { IsSuccess = true };
        }

        /// <summary>
        /// IsSuccess stays false and a null message becomes empty. ErrorCode is copied as given, so
        /// 0 can appear on a failure and IsSuccess is the field to test.
        /// </summary>
        public static QuoteConnectionSiteSwitchResult Failure(int errorCode, string message)
        {
            return new QuoteConnectionSiteSwitchResult
            {
                ErrorCode = errorCode,
                Message = message ?? string.Empty
            };
        }
    }
}
