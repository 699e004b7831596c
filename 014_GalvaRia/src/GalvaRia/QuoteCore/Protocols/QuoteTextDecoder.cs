/*
 * Parses plain-text protocol responses into records. These cover newline-and-pipe code lists,
 * dollar-and-colon block contents, an XML info-mine document and ampersand-separated key=value
 * market initialization text. The parsers share no state. The three IEnumerable methods are
 * iterators, so they do no work until the caller enumerates them.
 */
using App.Strings;
using System.Xml.Linq;
using System.Xml.XPath;
namespace GalvaRia.QuoteCore.Protocols;
public sealed record ProtocolInfoMine(
    int InfoId,
    string Id,
    long Time,
    int OldMarketId,
    string Code,
    string Title,
    string Properties,
    string Summary,
    long CreateTime,
    long ServerCreateTime);
public static class ProtocolTextResponseDecoder
{
    public static IEnumerable<ProtocolCodeListItem> CodeList(string text)
    {
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = line.Split('|', StringSplitOptions.RemoveEmptyEntries);
            string oldMarketId = p.Length > 0 ? p[0] : string.Empty;
            // RemoveEmptyEntries drops empty fields, so "a||c" shifts c into the second slot. With
            // all fields present, "a|b|c" yields (c, a, b, a): the fourth field falls back to the
            // first.
            yield return new(p.Length > 2 ? p[2] : string.Empty, oldMarketId, p.Length > 1 ? p[1] : string.Empty, p.Length > 3 ? p[3] : oldMarketId);
        }
    }
    public static IEnumerable<ProtocolSecurityRef> BlockContent(string text)
    {
        foreach (string line in text.Split('$', StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = line.IndexOf(':');
            if (separator >= 0)
                yield return new(line[(separator + 1)..], line[..separator]);
        }
    }
    public static IEnumerable<ProtocolInfoMine> InfoMines(string text)
    {
        // This parse runs only when enumeration starts, so malformed XML throws on the first
        // MoveNext, not at call time.
        XElement doc = XElement.Parse(text.Replace(StringDecoder.GetString348(), string.Empty).Replace(StringDecoder.GetString349(), StringDecoder.GetString350()));
        // One value read once from the document becomes InfoId for every item yielded.
        int date = Convert.ToInt32(doc.XPathSelectElement(StringDecoder.GetString351()).Attribute(StringDecoder.GetString352()).Value);
        foreach (XElement item in doc.XPathSelectElements(StringDecoder.GetString353()))
        {
            string xmlns = item.Element(StringDecoder.GetString354())?.Value;
            // Items whose element matches this value are skipped. An item that lacks the element
            // gets null here and is kept.
            if (xmlns == StringDecoder.GetString355()) continue;
            string reportHead = item.Element(StringDecoder.GetString356()).Value;
            long serverCreateTime = 0, createTime = 0;
            string summary = string.Empty;
            foreach (string line in reportHead.Split('\n', StringSplitOptions.None))
            {
                string[] p = line.Split('=', StringSplitOptions.None);
                if (p.Length > 1)
                {
                    // When the value itself contains '=', the summary keeps the whole line after
                    // its first five characters, so the extra '=' characters survive.
                    if (p[0] == StringDecoder.GetString357()) summary = p.Length > 2 ? line[5..] : p[1];
                    if (p[0] == StringDecoder.GetString358()) serverCreateTime = Convert.ToInt64(p[1]);
                    if (p[0] == StringDecoder.GetString359()) createTime = Convert.ToInt64(p[1]);
                }
            }
            // The element must hold "id:code". Without a colon, market[1] throws, and an id
            // outside the short range makes Convert.ToInt16 throw.
            string[] market = item.Element(StringDecoder.GetString87()).Value.Split(':');
            yield return new(date, item.Element(StringDecoder.GetString40()).Value, Convert.ToInt64(item.Element(StringDecoder.GetString360()).Value),
                Convert.ToInt16(market[0]), market[1], item.Element(StringDecoder.GetString361()).Value, reportHead, summary, createTime, serverCreateTime);
        }
    }
    public static bool TryReadMarketInitialization(string text, out string market, out string timeIndexDay)
    {
        market = timeIndexDay = string.Empty;
        // Blank input returns false with both outputs left empty.
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (string part in text.Split('&', StringSplitOptions.None))
        {
            int separator = part.IndexOf('=');
            // Parts with no '=' or an empty key are ignored. A key that appears twice keeps its
            // last value.
            if (separator <= 0) continue;
            string key = part[..separator], value = part[(separator + 1)..];
            if (key == StringDecoder.GetString80()) market = value;
            if (key == StringDecoder.GetString279()) timeIndexDay = value;
        }
        // The day value is cut at its first NUL character.
        int terminator = timeIndexDay.IndexOf('\0');
        if (terminator >= 0) timeIndexDay = timeIndexDay[..terminator];
        // Succeeds only when both keys were found with non-blank values.
        return !string.IsNullOrWhiteSpace(market) && !string.IsNullOrWhiteSpace(timeIndexDay);
    }
}
