using System;

namespace GalvaRia.Model
{
    /// <summary>
    /// 代码类
    /// </summary>
    public class Security : IEquatable<Security>
    {
        /// <summary>
        /// 市场和代码组合的字符串化缓存变量，避免频繁转换影响性能
        /// </summary>
        private string _toStringResult;
        /// <summary>
        /// This is a static setting and applies to every Security. It is not read anywhere in this
        /// class.
        /// </summary>
        public static bool IsEnableCompareParentMarket { get; set; }
        /// <summary>
        /// 是否是无效值
        /// 若市场或者Code错误则认为该Security错误；这其中就包括市场名称传值传BAD_VALUE，或者Code名称传BadCode
        /// </summary>
        private bool IsBad
        {
            get { return Market.IsNullOrBad(Market) || Code.IsNullOrBad(Code); }
        }
        public bool isUnsurpport { get; set; }

        /// <summary>
        /// 市场
        /// </summary>
        public Market Market { get; private set; }

        /// <summary>
        /// 代码
        /// </summary>
        public Code Code { get; private set; }

        /// <summary>
        /// công cụ Lỗi phán đoán
        /// </summary>
        /// <param name="value">Bị phán đoán giá trị không thể vì rỗng</param>
        /// <returns>Giá trị không hợp lệ (bao gồm giá trị rỗng) trả về true</returns>
        public static bool IsNullOrBad(Security value)
        {
            return value == null || value.IsBad;
        }

        /// <summary>
        /// cách làm tương đương IsNullOrBad
        /// </summary>
        /// <param name="value"></param>
        /// <returns>giá trị hợp lệ trả về true</returns>
        public static bool IsGood(Security value)
        {
            return (!IsNullOrBad(value));
        }

        /// <summary>
        /// Khởi tạo Security sử dụng code
        /// </summary>
        /// <param name="marketCodeString">market+code</param>
        public static Security FromString(string marketCodeString)
        {
            // The first four characters are the market and the rest is the code, so at least one
            // code character is required. A null string throws.
            if (marketCodeString.Length < 5)
            {
                return BadSecurity;
            }

            Code code = new Code(marketCodeString.Substring(4));
            return new Security(marketCodeString.Substring(0, 4), code);
        }

        /// <summary>
        /// Khởi tạo Security sử dụng code
        /// </summary>
        /// <param name="market">市场</param>
        /// <param name="code">代码</param>
        public Security(Market market, Code code)
        {
            Market = market;
            Code = code;
            isUnsurpport = false;
        }

        /// <summary>
        /// Khởi tạo Security sử dụng code
        /// </summary>
        /// <param name="marketString"> Thị trường </param>
        /// <param name="code"> mã </param>
        public Security(string marketString, Code code)
        {
            Market = Market.Parse(marketString);
            Code = code;
            isUnsurpport = false;
        }

        /// <summary>
        /// Khởi tạo Security sử dụng marketString, codeString
        /// </summary>
        /// <param name="marketString"> Thị trường </param>
        /// <param name="codeString"> Mã mã </param>
        public Security(string marketString, string codeString)
            : this(marketString, new Code(codeString))
        {
            isUnsurpport = false;
        }

        /// <summary>
        /// Khởi tạo Security sử dụng marketString, codeString
        /// </summary>
        /// <param name="market"> Thị trường </param>
        /// <param name="codeString">Mã mã</param>
        public Security(Market market, string codeString)
                : this(market, new Code(codeString))
        {
            isUnsurpport = false;
        }

        /// <summary>
        /// Khởi tạo Security sử dụng marketCodeString
        /// </summary>
        /// <param name="marketCodeString">market+code</param>
        public Security(string marketCodeString)
        {
            // Unlike FromString, exactly four characters are accepted here and give an empty code.
            // Shorter input gives the bad market and an empty code, and null throws.
            if (marketCodeString.Length >= 4)
            {
                Market = Market.Parse(marketCodeString.Substring(0, 4));
                Code = new Code(marketCodeString.Substring(4));
            }
            else
            {
                Market = Market.BadMarket;
                Code = new Code("");
            }
            isUnsurpport = false;
        }

        /// <summary>
        /// Cục 2 Security tương tự chút nào
        /// </summary>
        /// <returns>
        /// Object &lt; 0 : Object is the smaller than object 2.
        /// Object == 0 : Object is the same as object 2.
        /// Object &gt; 0 : Object is the larger than object 2.
        /// </returns>
        public int CompareTo(Security other)
        {
            // Ordering uses ToString(), which is culture-sensitive string comparison. A null other
            // throws.
            return this.ToString().CompareTo(other.ToString());
        }

        /// <summary>
        /// Market + Code
        /// </summary>
        /// <returns>Market + Code</returns>
        public override string ToString()
        {
            // The string is cached on first use. Market and Code are only set in constructors, so
            // the cache does not go stale.
            if(_toStringResult == null)
            {
                _toStringResult = $"{Market}{Code}";
            }
            return _toStringResult;
           
        }

        /// <summary>
        /// Implement equals
        /// </summary>
        /// <param name="obj">Lớp Security</param>
        /// <returns>true là cùng 1</returns>
        public override bool Equals(object obj)
        {
            // This is Security's own == operator, so it compares by value and not only by
            // reference.
            if (this == obj)
            {
                return true;
            }

            var bValue = obj as Security;
            return (bValue != null) && EqualsHelper(this, bValue);

        }

        /// <summary>
        /// Implement equals
        /// </summary>
        /// <param name="value">Lớp Security</param>
        /// <returns>true là cùng 1</returns>
        public bool Equals(Security value)
        {
           return EqualsHelper(this, value);
        }

        /// <summary>
        /// Implement equals
        /// </summary>
        /// <param name="secA"> Lớp Security1</param>
        /// <param name="secB"> Lớp Security2</param>
        /// <returns> true là cùng 1 </returns>
        public static bool Equals(Security secA, Security secB)
        {
            if (secA is null && secB is null)
            {
                return true;
            }
            return EqualsHelper(secA, secB);
        }

        private static bool EqualsHelper(Security secA,Security secB)
        {
            if (ReferenceEquals(secA, secB))
            {
                return true;
            }

            // A bad security is never equal to anything except the same instance. Two different
            // bad instances are therefore unequal, while BadSecurity compared with itself is
            // equal.
            if (secA is null || secA.IsBad)
            {
                return false;
            }

            if (secB is null || secB.IsBad)
            {
                return false;
            }

            //实际判等条件：市场和代码都相同
            return secA.Market.Equals(secB.Market) && secA.Code.Equals(secB.Code);
        }

        public static bool operator ==(Security left, Security right)
        {
            if (left is null)
            {
                return right is null;
            }

            if (right is null)
            {
                return false;
            }

            return Equals(left, right);
        }

        public static bool operator !=(Security left, Security right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            // The hash comes from the market and code string. Two different bad securities can
            // share a hash while being unequal, which is allowed.
            return ToString().GetHashCode();
        }

        public static Security BadSecurity { get; } = new Security(Market.BadMarket, Code.BadCode);
    }
}
