/*
 * Static helpers that pass URL encoding and decoding straight through to WebUtility, plus one
 * shared GB2312 Encoding instance created when the class is first used.
 */
using System.Net;
using System.Text;

namespace GalvaRia.Util
{
    public class EncodingHelper
    {
        /// <summary>
        /// URL 编码
        /// </summary>
        public static  string UrlEncode(string source)
        {
            return WebUtility.UrlEncode(source);
        }

        /// <summary>
        /// 解码
        /// </summary>
        public static string UrlDecode(string source)
        {
            return WebUtility.UrlDecode(source);
        }

        public static Encoding GbkEncoding { get; } = Encoding.GetEncoding("GB2312");

    }
}
