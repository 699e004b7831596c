/*
 * Holds one immutable display state for a security header: preformatted text, brush resource keys
 * and market flags, plus factories for empty and placeholder states. Both Empty and Placeholder
 * take their detail rows from CreatePlaceholderDetailItems, which pairs each entry of DetailLabels
 * with "--" and the secondary brush. Commission, level-2 and large-order values are init-only
 * properties with defaults, so they are set through object initializers or `with`.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Header {
	internal sealed record SecurityHeaderSnapshot(
		Security Security,
		string Name,
		string DisplayCode,
		string MarketText,
		string LatestText,
		string LatestBrushKey,
		string RiseAmountText,
		string RiseAmountBrushKey,
		string RisePercentageText,
		string RisePercentageBrushKey,
		bool IsDomesticFuturesMarket,
		bool IsOverseasMarket,
		bool IsDelayed,
		bool IsMainContract,
		bool IsCommodityIndex,
		bool IsArbitrage,
		bool IsDiyArbitrage,
		IReadOnlyList<SecurityHeaderDetailItem> DetailItems) {

		/// <summary>
		/// Neither factory sets these, so Empty and Placeholder both show "--" with the
		/// primary-text brush here.
		/// </summary>
		public string CommissionText { get; init; } = "--";
		public string CommissionBrushKey { get; init; } = "Brush.TextPrimary";
		public string CommissionDifferenceText { get; init; } = "--";
		public string CommissionDifferenceBrushKey { get; init; } = "Brush.TextPrimary";
		public bool HasLevel2 { get; init; }
		public string LargeOrderText { get; init; } = "--";
		public string LargeOrderSide { get; init; } = "大单提示";
		public string LargeOrderPriceText { get; init; } = "--";
		public string LargeOrderVolumeText { get; init; } = "--";
		public string LargeOrderBrushKey { get; init; } = "Brush.TextSecondary";

		/// <summary>
		/// The order of these fifteen labels fixes the order of the fifteen placeholder detail
		/// items.
		/// </summary>
		private static readonly string[] DetailLabels = [
			"开盘",
			"涨停",
			"跌停",
			"最高",
			"均价",
			"日增仓",
			"昨持仓",
			"持仓",
			"振幅",
			"量比",
			"最低",
			"现手",
			"成交量",
			"成交额",
			"外盘"
		];

		/// <summary>
		/// Built once from BadSecurity and shared; being a record, changed copies come only through
		/// `with`.
		/// </summary>
		public static readonly SecurityHeaderSnapshot Empty = new(
			Security.BadSecurity,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			"Brush.TextSecondary",
			string.Empty,
			"Brush.TextSecondary",
			string.Empty,
			"Brush.TextSecondary",
			false,
			false,
			false,
			false,
			false,
			false,
			false,
			CreatePlaceholderDetailItems()
		);

		/// <summary>
		/// Shows the security code as both name and display code, leaves market text empty, and
		/// shows "--" in the price and rise fields.
		/// </summary>
		public static SecurityHeaderSnapshot Placeholder(Security security) {
			return new SecurityHeaderSnapshot(
				security,
				security.Code.ToString(),
				security.Code.ToString(),
				string.Empty,
				"--",
				"Brush.TextSecondary",
				"--",
				"Brush.TextSecondary",
				"--",
				"Brush.TextSecondary",
				false,
				false,
				false,
				false,
				false,
				false,
				false,
				CreatePlaceholderDetailItems()
			);
		}

		public static IReadOnlyList<SecurityHeaderDetailItem> CreatePlaceholderDetailItems() {
			// A new array is made on each call, so no two snapshots share a detail list.
			var detailItems = new SecurityHeaderDetailItem[DetailLabels.Length];
			for (int i = 0; i < DetailLabels.Length; i++) {
				detailItems[i] = new SecurityHeaderDetailItem(
					DetailLabels[i],
					"--",
					"Brush.TextSecondary",
					false
				);
			}

			return detailItems;
		}
	}
}
