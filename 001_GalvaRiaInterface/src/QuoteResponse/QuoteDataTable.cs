using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// Represents one endpoint-neutral quote table.
/// </summary>
public sealed class QuoteDataTable {
  /// <summary>
  /// Gets the column model.
  /// </summary>
  public IReadOnlyList<QuoteDataColumn> Columns { get; init; } = Array.Empty<QuoteDataColumn>();

  /// <summary>
  /// Gets the row model.
  /// </summary>
  public IReadOnlyList<QuoteDataRow> Rows { get; init; } = Array.Empty<QuoteDataRow>();

  /// <summary>
  /// Gets fields that belong to the endpoint frame but not this table projection.
  /// </summary>
  public IReadOnlyDictionary<QuoteField, FieldValue> ExtraFields { get; init; } =
    new Dictionary<QuoteField, FieldValue>();
}
