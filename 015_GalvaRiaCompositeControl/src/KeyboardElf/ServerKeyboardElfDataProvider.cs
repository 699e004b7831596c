/*
 * Searches the quote server for a keyword and turns the returned rows into ranked keyboard-elf
 * items. SearchFromServerAsync fetches live names for equity stocks, then passes each row and its
 * name to CreateCandidate. CreateCandidate picks the registered name and keeps the server's name
 * as a variant or previous name.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.CompositeControl.KeyboardElf;

public class ServerKeyboardElfDataProvider : IServerKeyboardElfDataProvider {
  public async Task<List<KeyboardElfItem>> SearchFromServerAsync(string keyword, int maxCount = 20) {
    var api = ServiceLocator.GetService<IQuoteDataCore>();
    var result = await api.RequestQuerySecuritiesV2(keyword);
    var rows = result.Data;
    var currentNames = new Dictionary<Security, string>();
    // Only equity-stock rows get a live-name lookup, and Distinct stops a security that appears in
    // several rows from being requested twice.
    var securities = rows
      .Where(row => row.Market.IsEquityStockMarket())
      .Select(row => new Security(row.Market, row.CodeStr))
      .Where(Security.IsGood)
      .Distinct()
      .ToArray();
    try {
      // Names are requested 200 securities at a time, so 450 securities take three calls of 200,
      // 200 and 50.
      foreach (var chunk in securities.Chunk(200)) {
        var realtime = await api.RequestRealtimeV2(chunk, new[] { QuoteFields.security_name });
        foreach (var kv in realtime.data) {
          if (!kv.Value.TryGetValue(QuoteFields.security_name, out var raw)) continue;
          var value = raw is FieldValue fv ? fv : new FieldValue(raw);
          // Bad or blank names are skipped, and those securities fall back to the row's own name.
          if (!value.IsBad && !string.IsNullOrWhiteSpace(value.ValueAsString()))
            currentNames[kv.Key] = value.ValueAsString();
        }
      }
    } catch (Exception ex) {
      // 現名は補助情報。取得できないケースでも旧名・異表記候補は返す。
      LogHelper.Quote.LogWarn("KeyboardElf current names unavailable: " + ex.GetType().Name);
    }
    // Every row becomes a candidate, but only security-kind items with a good security are kept,
    // so function and block rows are dropped.
    var candidates = rows.Select(row => CreateCandidate(row, currentNames.GetValueOrDefault(new Security(row.Market, row.CodeStr))))
    .Where(item => item.Kind == KeyboardElfCandidateKind.Security && Security.IsGood(item.Security))
    .ToList();
    var ranked = KeyboardElfSearchRanker.Rank(candidates, keyword.Trim());
    return ranked.Take(maxCount).ToList();
  }

  internal static KeyboardElfItem CreateCandidate(ICodeListItem row, string? currentName) {
    var kind = row.MarketStr switch {
      "SPECIAL" => KeyboardElfCandidateKind.Function,
      "SPECIALBLOCK" or "SPECIALBLOCKCOPY" => KeyboardElfCandidateKind.Block,
      _ => KeyboardElfCandidateKind.Security
    };
    var apiName = row.Name;
    // When the name ends in （旧名）, the suffix is stripped, and without a live name the display code
    // becomes the registered name.
    var retiredFromCode = apiName.EndsWith("（旧名）", StringComparison.Ordinal);
    if (retiredFromCode) apiName = apiName[..^"（旧名）".Length];
    var registeredName = !string.IsNullOrWhiteSpace(currentName)
      ? currentName
      : retiredFromCode ? row.CodeDisplay : row.Name;
    var (displayName, allPinyin) = KeyboardElfPresentation.ResolveNameSpelling(registeredName);
    var item = KeyboardElfPresentation.CreateFromSecurity(
      new Security(row.Market, row.CodeStr),
      registeredName,
      displayName,
      row.CodeDisplay);
    item.Kind = kind;
    item.ActionId = kind == KeyboardElfCandidateKind.Security ? string.Empty : row.CodeStr;
    item.AllPinyin = allPinyin;
    item.IsCurrentNameVerified = !string.IsNullOrWhiteSpace(currentName);
    // For example, a row named "A（旧名）" with no live name is registered under its code, and "A" is
    // kept as a previous name unless IsTradingNameVariant matches it.
    if (kind == KeyboardElfCandidateKind.Security && apiName != registeredName) {
      if (KeyboardElfPresentation.IsTradingNameVariant(registeredName, apiName))
        item.CurrentNameVariants = [apiName];
      else
        item.PreviousNames = [apiName];
    }
    return item;
  }
}
