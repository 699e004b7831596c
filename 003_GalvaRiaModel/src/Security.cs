/*
 * Represents a tradable instrument as a Market plus a Code, built either from the two parts or
 * from one string whose first four characters are the market. A security is bad when either part
 * is null or bad, and a bad security compares unequal to everything except the same reference. The
 * ToString result is cached on first use and feeds both CompareTo and GetHashCode.
 */
using System;

namespace GalvaRia.Model
{
    /// <summary>
    /// A class to represent a security from an exchange.  A security is generally a
    /// stock, option, or index.  The security is uniquely identified by a market identifier
    /// and a code.
    /// </summary>
    public class Security : IEquatable<Security>
    {
        static public Security BadSecurity { get; } = new Security(Market.BadMarket,Code.BadCode);
        private bool IsBad
        {
            get
            {
                // Either part being bad makes the whole security bad, and EqualsHelper relies on
                // this.
                return Market.IsNullOrBad(Market) || Code.IsNullOrBad(Code);
            }
        }

        static public bool IsEnableCompareParentMarket { get; set; } = false;

        public static bool IsNullOrBad(Security value)
        {
            if (value == null || value.IsBad)
            {
                return true;
            }
            
            return false;
        }

        public static bool IsGood(Security value)
        {
            return !IsNullOrBad(value);
        }

        public bool isUnsurpport { get; set;}

        public static Security FromString(string marketCodeString)
        {
            // The input needs four market characters plus at least one code character, so "ABCD1"
            // is the shortest accepted string.
            if (marketCodeString.Length < 5)
            {
                return BadSecurity;
            }

            var code = new Code(marketCodeString.Substring(4));
            return new Security(marketCodeString.Substring(0, 4), code);
        }

        public Security(Market market, Code code)
        {
            Market = market;
            Code = code;
            isUnsurpport = false;
        }

        public Security(string marketString, Code code)
        {
            Market = Market.Parse(marketString);
            Code = code;
            isUnsurpport = false;
        }

        public Security(string marketString, string codeString) : this(marketString, new Code(codeString))
        {
            isUnsurpport = false;
        }

        public Security(Market market, string codeString) : this(market, new Code(codeString))
        {
            isUnsurpport = false;
        }

        public Security(string marketCodeString)
        {
            // Unlike FromString, exactly four characters are accepted and give an empty code;
            // shorter strings give a bad market and an empty code.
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

        public Market Market
        {
            get;
            private set;
        }

        public Code Code
        {
            get;
            private set;
        }

        public int CompareTo(Security other)
        {
            // Compares the cached "market+code" text with string.CompareTo, which is
            // culture-sensitive.
            return this.ToString().CompareTo(other.ToString());
        }

        private string _toStringResult;
        public override string ToString()
        {
            // Market and Code have private setters that only the constructors use, so the text is
            // computed once per instance.
            if (_toStringResult == null)
            {
                _toStringResult = $"{Market}{Code}";
            }
            return _toStringResult;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj is not Security other)
            {
                return false;
            }

            return EqualsHelper(this, other);
        }

        public bool Equals(Security value)
        {
            return EqualsHelper(this, value);
        }
        
        public static bool Equals(Security secA, Security secB)
        {
            // Only the both-null case is handled here; EqualsHelper returns false when just one
            // side is null.
            if( secA is null && secB is null )
            {
                return true;
            }    

            return EqualsHelper(secA, secB);
        }

        private static bool EqualsHelper( Security secA, Security secB )
        {
            // The reference check comes first, so BadSecurity equals itself even though bad values
            // are otherwise never equal.
            if( ReferenceEquals(secA, secB) )
            {
                return true;
            }

            if ( secA is null || secA.IsBad)
            {
                return false;
            }

            if ( secB is null || secB.IsBad)
            {
                return false;
            }

            // Reached only when both sides have passed the badness checks.
            return secA.Market.Equals(secB.Market) && secA.Code.Equals(secB.Code);
        }

        public static bool operator ==(Security left, Security right)
        {
            if (left is null) return right is null;
            if (right is null) return false;
            return Equals(left, right);
        }

        public static bool operator !=(Security left, Security right) => !(left == right);

        public override int GetHashCode()
        {
            // Hashes the same cached text that ToString returns.
            return this.ToString().GetHashCode();
        }
    }
}
