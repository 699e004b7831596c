using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.Product.Pages;

/// <summary>全景页指数定义 / Panorama index definition.</summary>
internal sealed record PanoramaIndexDefinition(string Name, string Market, string DisplayCode);

/// <summary>全景页指数报价 / Panorama index quote.</summary>
internal sealed record PanoramaIndexQuote(Security Security, string Name, double? Price, double? Change, double? Percent, double? Amount);

/// <summary>板块领涨个股 / Sector leading stock.</summary>
internal sealed record PanoramaLeader(Security Security, string Name, double? Percent);

/// <summary>全景页板块 / Panorama sector.</summary>
internal sealed record PanoramaSector(Security Security, string Name, string Kind, double? Percent, double? NetFlow, double? Up, double? Down, IReadOnlyList<PanoramaLeader> Leaders);

/// <summary>板块排行项 / Sector ranking entry.</summary>
internal sealed record PanoramaSectorRank(Security Security, string Name, string Kind, double? Value);
