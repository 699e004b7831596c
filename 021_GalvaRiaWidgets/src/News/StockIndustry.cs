using Security = GalvaRia.Model.Security;

namespace GalvaRia.Widgets.News;

/// <summary>
/// The industry index a security belongs to, with the industry's name.
/// </summary>
internal sealed record StockIndustry(Security Index, string Name);
