/*
 * Formats analysis values through the quote field converter, passing the bad placeholder security,
 * so percentages and amounts read like quote fields. A null input becomes "--". ReportTitle names
 * a report period from its month.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System.Globalization;
namespace GalvaRia.Widgets.StockAnalysis
{
	public abstract partial class StockAnalysisWidgetBase
	{
		protected static string AnalysisPercent(decimal? number) => number is { } value
			? FieldTextConverter.Convert(Security.BadSecurity, QuoteFields.rise_percentage, (double)value, FieldValueFormat.percentage_no_plus, null)
			: "--";

		protected static string AnalysisAmount(double? number) => number is { } value
			? FieldTextConverter.Convert(Security.BadSecurity, QuoteFields.transaction_amount, value, FieldValueFormat.money, null)
			: "--";

		/// <summary>
		/// For example, a June date gives the year plus the half-year label. A May date gives the
		/// year plus its MM-dd text.
		/// </summary>
		protected static string ReportTitle(DateOnly? report) => report is { } date
			? date.Year.ToString(CultureInfo.InvariantCulture) + "年" + (date.Month switch
			{
				3 => "一季报",
				6 => "半年报",
				9 => "三季报",
				12 => "年报",
				_ => date.ToString("MM-dd", CultureInfo.InvariantCulture),
			})
			: "报告期未知";
	}
}
