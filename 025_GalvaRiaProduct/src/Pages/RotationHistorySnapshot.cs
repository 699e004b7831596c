/*
 * Turns a fixed per-security quote snapshot into IRealTimeReplyData rows for a grid. A single
 * Columns table sets the ten quote fields, their titles and formats. Fields and CreateHeaders both
 * come from that table, so headers and stored values line up. The constructor builds one field
 * dictionary per security, and Filter narrows the rows by code or name.
 */
using System.Data;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

internal sealed class RotationHistorySnapshot : IRealTimeReplyData
{
	private sealed record Column(string Title,QuoteField Field,FieldValueFormat Format);
	/// <summary>
	/// The entries keep this order as headers, after the three fixed leading columns.
	/// </summary>
	private static readonly Column[] Columns =
	[
		new("涨幅%",QuoteFields.rise_percentage,FieldValueFormat.percentage),
		new("收盘价",QuoteFields.close,FieldValueFormat.precise_4),
		new("换手%",QuoteFields.turnover_rate,FieldValueFormat.percentage_no_plus),
		new("换手%(实)",QuoteFields.real_turnover_rate,FieldValueFormat.percentage_no_plus),
		new("总金额",QuoteFields.transaction_amount,FieldValueFormat.money),
		new("流通市值",QuoteFields.LTSZ,FieldValueFormat.money),
		new("总市值",QuoteFields.market_capitalization,FieldValueFormat.money),
		new("5日涨幅%",QuoteFields.ZHANGDIFU_5D,FieldValueFormat.percentage),
		new("10日涨幅%",QuoteFields.ZHANGDIFU_10D,FieldValueFormat.percentage),
		new("20日涨幅%",QuoteFields.ZHANGDIFU_20D,FieldValueFormat.percentage),
	];
	internal static IReadOnlyList<QuoteField> Fields { get; } = Columns.Select(column=>column.Field).ToArray();
	internal static List<RelatedQuotationDefinition> CreateHeaders()
	{
		var headers=new List<RelatedQuotationDefinition>
		{
			new("排序",(int)QuoteFields.zero.FieldID,FieldValueColor.plain,FieldValueFormat.text,50),
			new("代码",(int)QuoteFields.full_code.FieldID,FieldValueColor.code_name,FieldValueFormat.text,90),
			new("名称",(int)QuoteFields.security_name.FieldID,FieldValueColor.code_name,FieldValueFormat.text,140),
		};
		headers.AddRange(Columns.Select(column=>new RelatedQuotationDefinition(
			column.Title,
			(int)column.Field.FieldID,
			column.Format==FieldValueFormat.percentage?FieldValueColor.rise_fall_by_zero:FieldValueColor.plain,
			column.Format,
			100)));
		return headers;
	}
	internal RotationHistorySnapshot(IReadOnlyList<Security> securities,IReadOnlyDictionary<Security,string> names,IReadOnlyDictionary<Security,IReadOnlyDictionary<QuoteField,double?>> snapshot)
	{
		data=new Dictionary<Security,Dictionary<QuoteField,object>>(securities.Count);
		foreach(var security in securities)
		{
			// The code fills both code fields. The name falls back to the code when it is missing
			// or null.
			string code=security.Code.ToString();
			var fields=new Dictionary<QuoteField,object>
			{
				[QuoteFields.full_code]=code,
				[QuoteFields.original_code]=code,
				[QuoteFields.security_name]=names.GetValueOrDefault(security)??code,
			};
			// Only listed fields with a non-null value are copied. A missing or null value leaves
			// the key absent, and a security with no snapshot keeps just its three text fields.
			if(snapshot.TryGetValue(security,out var values)) foreach(var field in Fields) if(values.TryGetValue(field,out var value) && value is double number) fields[field]=number;
			data[security]=fields;
		}
	}
	private RotationHistorySnapshot(Dictionary<Security,Dictionary<QuoteField,object>> rows) => data=rows;
	public Dictionary<Security,Dictionary<QuoteField,object>> data { get; }
	internal RotationHistorySnapshot Filter(string? text)
	{
		// A null or empty filter returns this same instance.
		if(string.IsNullOrEmpty(text)) return this;
		// Matches the code or the name, ignoring case. The new snapshot keeps references to the
		// same row dictionaries. The cast holds because every constructor-built row stores a name
		// string.
		return new RotationHistorySnapshot(data.Where(row=>row.Key.Code.ToString().Contains(text,StringComparison.OrdinalIgnoreCase)
			|| ((string)row.Value[QuoteFields.security_name]).Contains(text,StringComparison.OrdinalIgnoreCase))
			.ToDictionary(row=>row.Key,row=>row.Value));
	}
}
