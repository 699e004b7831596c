namespace GalvaRia.Http;

/// <summary>
/// Logical JALSAVAN host kinds used by the static HTTP API facades.
/// Values are stable so they can be referenced from diagnostics
/// and third party DNS overriding files.
/// </summary>
internal enum HttpHostKind
{
	/// <summary>
	/// Mainland federal HTTPS host (api.ft.tdx.com.cn).
	/// Used by HTTPS-only interfaces.
	/// </summary>
	FtApiHttps,

	/// <summary>
	/// Mainland federal HTTP host (api.ft.tdx.com.cn).
	/// Used by interfaces that work over both HTTP and HTTPS.
	/// </summary>
	FtApiHttp,

	/// <summary>
	/// Table Store host (fu.10jqka.com.cn).
	/// </summary>
	FuPage,

	/// <summary>
	/// Futures test host (t-fu.10jqka.com.cn).
	/// </summary>
	FuturesTest,

	/// <summary>
	/// Stock picker host (sp.10jqka.com.cn).
	/// </summary>
	Sp,

	/// <summary>
	/// Avatar CDN host (thsi.10jqka.com.cn).
	/// </summary>
	ThsiAvatar,

	/// <summary>
	/// Concept circle host (circle.thsi.cn).
	/// </summary>
	JalsavanCircle,

	/// <summary>
	/// Account center host (upass.10jqka.com.cn).
	/// </summary>
	Upass,

	/// <summary>
	/// Help host (help.10jqka.com.cn).
	/// </summary>
	Help,

	/// <summary>
	/// News host (news.10jqka.com.cn).
	/// </summary>
	News,

	/// <summary>
	/// Futures host (goods.10jqka.com.cn).
	/// </summary>
	GoodsFu,

	/// <summary>
	/// Simulation gateway host (dna-google.10jqka.com.cn).
	/// </summary>
	SimulationGateway,

	/// <summary>
	/// Stock quote host (d.10jqka.com.cn).
	/// </summary>
	Dq,

	/// <summary>
	/// Stock info host (ugc.10jqka.com.cn).
	/// </summary>
	Ugc,

	/// <summary>
	/// Stock info mock-data host (cs.10jqka.com.cn).
	/// </summary>
	Cs,

	/// <summary>
	/// Self stock host (t.10jqka.com.cn).
	/// </summary>
	SelfStock,

	/// <summary>
	/// Basic info host (basic.10jqka.com.cn).
	/// </summary>
	Basic,

	/// <summary>
	/// API gateway host (ai-api.10jqka.com.cn).
	/// </summary>
	ApiGate,

	/// <summary>
	/// Fund stream center host (capital.10jqka.com.cn).
	/// </summary>
	Capital,

	/// <summary>
	/// Drawing line host (xinyan.10jqka.com.cn).
	/// </summary>
	DrawLine,

	/// <summary>
	/// Comment center host (icomment.10jqka.com.cn).
	/// </summary>
	Comment,

	/// <summary>
	/// Finance report host (finance.10jqka.com.cn).
	/// </summary>
	Mams,

	/// <summary>
	/// Indicator square hosts.
	/// </summary>
	IndicatorSquare,

	/// <summary>
	/// Indicator alert hosts.
	/// </summary>
	IndicatorAlert,

	/// <summary>
	/// Indicator alert api hosts.
	/// </summary>
	IndicatorAlertApi,

	/// <summary>
	/// Push proxy host (proxy-push.10jqka.com.cn).
	/// Negotiates the SocketIO realtime push channel for the QuoteCenter pips.
	/// </summary>
	Push,

	/// <summary>
	/// Market statistics host.
	/// </summary>
	HqStats,

	/// <summary>
	/// Search host.
	/// </summary>
	Iwencai,

	/// <summary>
	/// Data fetch service host.
	/// </summary>
	Dataq,

	/// <summary>
	/// Stock AI analysis host.
	/// </summary>
	StockAi,

	/// <summary>
	/// Stock news host.
	/// </summary>
	StockNews,

	/// <summary>
	/// Stock news timeline host.
	/// </summary>
	StockFlow,

	/// <summary>
	/// Equity data host.
	/// </summary>
	Eq,

	/// <summary>
	/// Cloud storage host.
	/// </summary>
	StockCloud,

	/// <summary>
	/// Stock F10 data host.
	/// </summary>
	StockData,

	/// <summary>
	/// Fund F10 host.
	/// </summary>
	Fund,
}
