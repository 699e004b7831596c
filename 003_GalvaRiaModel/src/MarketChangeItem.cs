/*
 * Immutable records describe a timed market change with its sector and stocks, and each sector or
 * stock can carry an optional Instrument set at initialization.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Model
{
	public sealed record MarketChangeItem(DateTime Time, string Title, MarketChangeSector Sector, IReadOnlyList<MarketChangeStock> Stocks);

	public sealed record MarketChangeSector(string Name, double? RisePercentage)
	{
		public Security Instrument { get; init; }
	}

	public sealed record MarketChangeStock(string Code, string Name, double? RisePercentage)
	{
		public Security Instrument { get; init; }
	}
}
