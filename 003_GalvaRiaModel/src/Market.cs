/*
 * Wraps a market code string and normalizes it when constructed. Null or empty becomes empty,
 * "SPECIAL" is kept as is, and a code starting with U or u is uppercased whole. Equality and
 * hashing use the normalized string with ordinal comparison, so "uab" and "UAB" are equal but
 * "xab" and "XAB" are not.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Model
{
	public class Market : IEquatable<Market>
	{
		/// <summary>
		/// Both the empty code of BadMarket and the "SPECIAL" code of SpecailMarket count as bad.
		/// </summary>
		public bool IsBad => string.IsNullOrEmpty(market_string) || market_string == "SPECIAL";

		public static implicit operator Market(string market_string)
		{
			return new Market(market_string);
		}

		public bool IsMatchMainMarketName(string mainMarketName)
		{
			// Compares the second and third characters of the code with a two-character name, so
			// "XAB" matches "AB"; any other name length, or a code shorter than three characters,
			// gives false.
			if (mainMarketName.Length != 2 || market_string.Length < 3)
			{
				return false;
			}
			return market_string[1] == mainMarketName[0] && market_string[2] == mainMarketName[1];
		}

		public static bool IsNullOrBad(Market value)
		{
			return value == null || value.IsBad;
		}

		public static bool IsGood(Market value)
		{
			return !IsNullOrBad(value);
		}

		public bool IsOneOf(params Market[] markets)
		{
			// Span Contains uses the IEquatable Equals, so matching is by code, not by reference.
			return ((ReadOnlySpan<Market>)markets).Contains(this);
		}

		public static bool IsNewMarket(byte m_ch)
		{
			return m_ch == (byte)'U';
		}

		public static Market Parse(string new_or_old_string)
		{
			return new Market(new_or_old_string);
		}

		private string market_string { get; set; } = string.Empty;

		private Market(string new_or_old_string)
		{
			if (string.IsNullOrEmpty(new_or_old_string))
			{
				market_string = string.Empty;
				return;
			}
			if (new_or_old_string == "SPECIAL")
			{
				market_string = new_or_old_string;
				return;
			}
			char first = new_or_old_string[0];
			if (first == 'U' || first == 'u')
			{
				// ToUpper uses the current culture.
				market_string = new_or_old_string.ToUpper();
				return;
			}
			market_string = new_or_old_string;
		}

		public override string ToString()
		{
			return market_string;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			if (obj is not Market other)
			{
				return false;
			}
			return EqualsHelper(this, other);
		}

		public bool Equals(Market value)
		{
			if (ReferenceEquals(this, value))
			{
				return true;
			}
			if (value is null)
			{
				return false;
			}
			return EqualsHelper(this, value);
		}

		public static bool Equals(Market marketA, Market marketB)
		{
			if (ReferenceEquals(marketA, marketB))
			{
				return true;
			}
			if (marketA is null || marketB is null)
			{
				return false;
			}
			return EqualsHelper(marketA, marketB);
		}

		private static bool EqualsHelper(Market marketA, Market marketB)
		{
			// The default string Equals is ordinal and case-sensitive.
			return marketA.market_string.Equals(marketB.market_string);
		}

		public static bool operator ==(Market left, Market right)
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

		public static bool operator !=(Market left, Market right)
		{
			return !(left == right);
		}

		public override int GetHashCode()
		{
			if (market_string == null)
			{
				return string.Empty.GetHashCode();
			}
			return market_string.GetHashCode();
		}

		public static Market BadMarket { get; } = new Market(string.Empty);

		public static Market SpecailMarket { get; } = new Market("SPECIAL");
	}
}
