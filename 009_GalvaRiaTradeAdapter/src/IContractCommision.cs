/*
 * Exposes a settable concurrent dictionary of ContractCommision entries keyed by string.
 */
using System.Collections.Concurrent;
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter
{
    public interface IContractCommision
    {
        public ConcurrentDictionary<String, ContractCommision> CommisionDict { get; set; }
    }
}
