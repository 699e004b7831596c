/*
 * Mutable settings for one market: identifier, name, short prompt, share units and decimal digits.
 */
using System.Reflection.Metadata;
using System.Text.Json.Serialization;

namespace GalvaRia.Model
{
	public class MarketInfo
	{
		public short OldID { get; set; }

		public string Name { get; set; }

		public string ShortPrompt { get; set; }

		public uint ShareCountPerUnit { get; set; }

		public uint DecimalDigits { get; set; }
	}
}
