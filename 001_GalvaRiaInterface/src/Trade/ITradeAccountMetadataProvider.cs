/*
 * Declares async lookups of investor and trade login details, each wrapped in ResultInfo.
 */
using GalvaRia.Model;
using System.Threading.Tasks;
namespace GalvaRia.Interface.Trade;

public interface ITradeAccountMetadataProvider
{
    Task<ResultInfo<InvestorInfo>> GetInvestorInfo();

    public Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo();
}
