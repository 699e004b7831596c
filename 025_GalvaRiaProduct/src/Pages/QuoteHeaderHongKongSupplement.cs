/*
 * Builds the extra quote-header values for Hong Kong securities. The closing-auction value is
 * always "是". The volatility-control value is "是" or "否" depending on whether the stock number is
 * in a cached eligibility list. That list comes from reading a listing page, choosing the newest
 * dated CSV link not later than today at UTC+8, and parsing the stock codes in that CSV. A static
 * semaphore makes callers check and refresh the cache one at a time.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using GalvaRia.Business.Formatting;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.Product.Pages;

internal static partial class QuoteHeaderHongKongSupplement
{
	internal const string ClosingAuction = "closing-auction";
	internal const string VolatilityControl = "volatility-control";
	private const string Origin = "https://www.hkex.com.hk";
	private const string ListPage = Origin + "/Services/Trading/Securities/Securities-Lists/Volatility-Control-Mechanism-(VCM)-Securities?sc_lang=en";
	private static readonly SemaphoreSlim CacheGate = new(1);
	/// <summary>
	/// Null until the first successful read, and set back to null after a failed read; while it is
	/// null, the volatility-control key is left out of the values.
	/// </summary>
	private static HashSet<int>? _eligibleCodes;
	/// <summary>
	/// Starts at DateTimeOffset.MinValue, so the first call always refreshes. It is also returned
	/// as the supplement's time, so callers get the next refresh point.
	/// </summary>
	private static DateTimeOffset _refreshAfter;
	internal static async Task<QuoteHeaderSupplement> LoadAsync(Security security, IReadOnlyList<QuoteHeaderField> fields, CancellationToken cancellationToken)
	{
		var values = new Dictionary<string, object?>(StringComparer.Ordinal) { [ClosingAuction] = "是" };
		// Codes that are not a positive number get only the closing-auction value, with
		// DateTimeOffset.MaxValue, and the cache is not touched.
		if (!TryGetStockNumber(security, out int stockNumber)) return new QuoteHeaderSupplement(values, DateTimeOffset.MaxValue);
		await CacheGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			DateTimeOffset now = DateTimeOffset.UtcNow;
			if (now >= _refreshAfter) {
				// A successful read is kept for one hour. Any failure other than the caller's own
				// cancellation clears the list and retries after one minute.
				try { _eligibleCodes = await ReadCurrentListAsync(now, cancellationToken).ConfigureAwait(false); _refreshAfter = now.AddHours(1); }
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
				catch (Exception ex) { _eligibleCodes = null; _refreshAfter = now.AddMinutes(1); LogHelper.Quote.LogWarn("[QuoteHeaderHongKongSupplement] 港股波动调节名单读取失败: " + ex.GetType().Name); }
			}
			if (_eligibleCodes is { } eligibleCodes) values[VolatilityControl] = eligibleCodes.Contains(stockNumber) ? "是" : "否";
			return new QuoteHeaderSupplement(values, _refreshAfter);
		}
		finally { CacheGate.Release(); }
	}
	private static bool TryGetStockNumber(Security security, out int number)
	{
		// "HK00700" becomes "00700" and parses to 700. NumberStyles.None rejects signs and spaces,
		// and a value of zero is rejected.
		ReadOnlySpan<char> code = security.Code.ToString().AsSpan();
		if (code.StartsWith("HK", StringComparison.OrdinalIgnoreCase)) code = code[2..];
		return int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
	}
	private static async Task<HashSet<int>> ReadCurrentListAsync(DateTimeOffset now, CancellationToken cancellationToken)
	{
		// Both sides are eight-digit yyyyMMdd strings, so an ordinal comparison gives date order;
		// lists dated after today at UTC+8 are skipped.
		string today = now.ToOffset(TimeSpan.FromHours(8)).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		string page = await ReadPageAsync(ListPage, 4 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
		Match? current = ListLink().Matches(page)
			.Where(match => string.CompareOrdinal(match.Groups["date"].Value, today) <= 0)
			.MaxBy(match => match.Groups["date"].Value, StringComparer.Ordinal);
		if (current is null) throw new InvalidDataException("缺少已生效的波动调节名单。");
		// The captured path is site-relative and needs the origin prefix. The CSV is capped at 512
		// KiB, while the page is capped at 4 MiB.
		string csv = await ReadPageAsync(Origin + current.Groups["path"].Value, 512 * 1024, cancellationToken).ConfigureAwait(false);
		return ParseCodes(csv);
	}
	private static async Task<string> ReadPageAsync(string url, int maxBytes, CancellationToken token)
	{
		HttpRequestResult result = await HttpHelper.GetAsync(url, "application/x-www-form-urlencoded", 8000, null, null, token, maxBytes, false, false).ConfigureAwait(false);
		if (!result.IsSuccess) throw new IOException($"港交所名单查询失败: {result.StatusCode.GetValueOrDefault()}");
		return result.GetString()!;
	}
	private static HashSet<int> ParseCodes(string csv)
	{
		using var reader = new StringReader(csv);
		// Skips preamble lines up to the column header. If no header is found, the reader is at
		// its end, no codes are read, and the empty-list check throws.
		while ((reader.ReadLine() is { } header) && !header.StartsWith("No.,Stock Code,", StringComparison.Ordinal)) { }
		HashSet<int> codes = [];
		string? line;
		// Reading stops at the first blank line or at the end of the text.
		while (!string.IsNullOrWhiteSpace(line = reader.ReadLine())) {
			// Splitting into at most three parts lets the name column contain commas; "1,700,Name,
			// Ltd" gives code 700.
			string[] parts = line.Split(',', 3);
			if (parts.Length < 3 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int code) || code <= 0) throw new InvalidDataException("波动调节名单的证券代码列无效。");
			codes.Add(code);
		}
		if (codes.Count == 0) throw new InvalidDataException("波动调节名单未返回证券代码。");
		return codes;
	}
	[GeneratedRegex(@"href=""(?<path>/-/media/HKEX-Market/Services/Trading/Securities/Securities-Lists/Volatility-Control-Mechanism-\(VCM\)-Securities/VCM_list(?<date>\d{8})_csv\.csv)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
	private static partial Regex ListLink();
}
