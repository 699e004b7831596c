/*
 * Sends the keyword to the quote service resolved through ServiceLocator. It maps each returned
 * code-list entry into a normalized item, with initials and full pinyin computed from its name,
 * and stops once maxCount items are collected.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// 行情服务器搜索数据提供器
/// </summary>
public class ServerKeyboardElfDataProvider : IServerKeyboardElfDataProvider
{
    public async Task<List<KeyboardElfItem>> SearchFromServerAsync(string keyword, int maxCount = 20)
    {
        List<KeyboardElfItem> resultList = [];
        ICodeListResponse result = await ServiceLocator.GetService<IQuoteDataCore>().RequestQuerySecuritiesV2(keyword);

        ICodeListItemCollection collection = result.Data;

        foreach (ICodeListItem tmp in collection)
        {
            var item = KeyboardElfPresentation.CreateFromSecurity(
                new GalvaRia.Model.Security(tmp.Market, tmp.CodeStr),
                tmp.Name,
                PinYinClass.GetFirstSpell(tmp.Name),
                tmp.CodeDisplay);
            item.AllPinyin = PinYinClass.GetAllSpell(tmp.Name);
            resultList.Add(KeyboardElfPresentation.Normalize(item));
            // The count is checked after adding, so a non-empty response yields at least one item
            // even when maxCount is zero or less.
            if (resultList.Count >= maxCount)
            {
                break;
            }
        }
        return resultList;
    }
}
