/*
 * Looks up which industry a security belongs to. ResolveAsync asks the quote core for the industry
 * name and throws when the response is bad. Parse then accepts the text only when its second
 * comma-separated field is non-blank and its third names a valid security in one of three index
 * markets.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.ServiceBase.MarketData;
using Security = GalvaRia.Model.Security;
using GalvaRia.Interface.Quote;

namespace GalvaRia.Widgets.News;

internal sealed class StockIndustryService
{
	private readonly IQuoteDataCore _quote;

	public StockIndustryService(IQuoteDataCore quote)
	{
		_quote = quote;
	}

	internal async Task<StockIndustry> ResolveAsync(Security security, CancellationToken token)
	{
		var response = await _quote.RequestIndustryNameV2(new[] { security }).WaitAsync(token);
		// The wait can finish just as the token is cancelled, so this check stops a late
		// cancellation from being parsed as a normal result.
		token.ThrowIfCancellationRequested();
		if (response.IsBad)
		{
			throw new InvalidOperationException("所属行业查询失败");
		}

		return Parse(response.AsString());
	}

	internal static StockIndustry Parse(string response)
	{
		var parts = response.Trim().Split(',');
		// Input that is blank, has fewer than three fields or lacks a name returns null rather
		// than throwing, so callers must handle a missing industry.
		if (parts.Length < 3 || string.IsNullOrWhiteSpace(parts[1]))
		{
			return null;
		}

		var industry = Security.FromString(parts[2].Trim());
		if (Security.IsNullOrBad(industry))
		{
			return null;
		}

		if (industry.Market != Markets.JalsavanIndex
			&& industry.Market != Markets.JalsavanTreeIndustry
			&& industry.Market != Markets.ShenWanIndex)
		{
			return null;
		}

		return new StockIndustry(industry, parts[1].Trim());
	}
}
