/*
 * Adds a V3 response that returns its payload as rows, a QuoteDataTable, a body string, a string,
 * a per-security map, a map nested under an outer field's string values, or XML. The watch-assist
 * data uses that same nested shape.
 */
using GalvaRia.Model;
using System.Runtime.CompilerServices;

namespace GalvaRia.Interface.QuoteResponse;

public interface IDataResponseV3 : IDataResponse
{
    List<Dictionary<QuoteField, FieldValue>> GetRows();
    QuoteDataTable GetQuoteTable();
    string AsBodyString();
    String AsString();
    Dictionary<Security, Dictionary<QuoteField, Object?>> AsSecurityDic();
    Dictionary<string, Dictionary<Security, Dictionary<QuoteField, Object?>>> AsNestSecurityDic(QuoteField outerKey);
    String ToXml();
}

public interface IFutureWatchAssistDataV3
{
    Dictionary<string, Dictionary<Security, Dictionary<QuoteField, Object?>>> data { get; }
}
