using GalvaRia.Interface.Trade;
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.Instruments
{
    /// <summary>
    /// Creates Code_F instances behind ICodeCreator, so that callers do not construct them
    /// directly.
    /// </summary>
    public class CodeCreator : ICodeCreator
    {
        /// <summary> 根据input的交易所，new一个创建Code类。Code_F </summary>
        /// <param name="code"></param>
        /// <param name="exchange_F"></param>
        /// <returns></returns>
        public ICodeF GetCode_F(string code, Exchange_F exchange_F)
        {
            return new Code_F(code, exchange_F);
        }

        /// <summary> 根据input的交易所，Market。Code_F </summary>
        /// <param name="code"></param>
        /// <param name="market"></param>
        /// <returns></returns>
        public ICodeF GetCode_F(string code, Market market)
        {
            return new Code_F(code, market);
        }
    }
}
