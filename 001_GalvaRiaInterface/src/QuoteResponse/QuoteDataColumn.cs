using GalvaRia.Model;
using System;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// Describes a quote table column.
/// </summary>
/// <param name="Field">Semantic field represented by the column.</param>
/// <param name="Name">Stable column identifier.</param>
/// <param name="Header">Display header.</param>
/// <param name="ValueType">CLR value type.</param>
/// <param name="IsTimeColumn">Whether column values represent time.</param>
public readonly record struct QuoteDataColumn(
  QuoteField Field,
  string Name,
  string Header,
  Type ValueType,
  bool IsTimeColumn);
