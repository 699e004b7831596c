using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// Represents one row of field values.
/// </summary>
public sealed class QuoteDataRow {
  /// <summary>
  /// Gets the row's field values.
  /// </summary>
  public IReadOnlyDictionary<QuoteField, FieldValue> Fields { get; init; } =
    new Dictionary<QuoteField, FieldValue>();
}
