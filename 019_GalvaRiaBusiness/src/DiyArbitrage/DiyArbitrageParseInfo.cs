/*
 * Holds a spread expression such as 2*A-B as an ordered linked list of items: securities,
 * operators and brackets, and numeric coefficients. LoadData fills the list from a comma-separated
 * prefix form whose security tokens read market:code:peibi. GetPrefixRequestArg rebuilds that form
 * through ExpressionParse. Peibi values come either from the loaded tokens or from GetPeibiDic,
 * which reads the signs left of each security. A price dictionary lets TryGetPriceInfixExp print
 * the expression with prices in place of codes.
 */
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Threading.Channels;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Business.DiyArbitrage
{
    public class DiyArbitrageParseInfo
    {
        /// <summary>
        /// Once this cache is non-empty, GetPeibiDic returns it unchanged. AddItem does not clear
        /// it.
        /// </summary>
        private Dictionary<Security, int> _dicSecurityPeibi = new Dictionary<Security, int>();
        //用户下单的表达式，目前不支持单腿*-/，例如200*A+(B-C)
        private LinkedList<ExpItemInfo> ExpItems { get; set; } = new LinkedList<ExpItemInfo>();
        private Dictionary<Security, double> _dicSecurityPrice = new Dictionary<Security, double>();
        public DiyArbitrageParseInfo() { }
        public DiyArbitrageParseInfo(string prefixExp)
        {
            LoadData(prefixExp);
        }
        
        public List<ExpItemInfo> GetItems()
        {
            return ExpItems.ToList();
        }

        /// <summary>
        /// Null is ignored. For option and ZhengZhouFutures securities, QuerySupport resolves the
        /// code again. If that fails, an error is logged and the original security is kept.
        /// </summary>
        public void AddItem(ExpItemInfo itemInfo)
        {
            if (itemInfo == null) return;
            if (itemInfo.ItemType == ExpItemType.Security)
            {
                if (itemInfo.Security.Market.IsOption() || itemInfo.Security.Market == Markets.ZhengZhouFutures)
                {
                    Code_F code = new Code_F(itemInfo.Security.Code.ToString(), itemInfo.Security.Market);
                    Security? security = QuerySupport.ConvertSymbolToSecurity(code.InstrumentId, code.Exchange);
                    if (security != null)
                    {
                        itemInfo.Security = security;
                    }
                    else
                    {
                        LogHelper.Quote.LogError($"DiyArbitrageParseInfo {itemInfo.Security.Code} ConvertSymbolToSecurity failed");
                    }
                }
            }
            ExpItems.AddLast(itemInfo);
        }

        public List<Security> GetAllSecurities()
        {
            List<Security> securities = new List<Security>();
            foreach (var itemInfo in ExpItems)
            {
                if (itemInfo.ItemType == ExpItemType.Security)
                {
                    securities.Add(itemInfo.Security);
                }
            }

            return securities;
        }

        public List<Security> GetDistinctSecurities()
        {
            return GetAllSecurities().Distinct().ToList();
        }

        /// <summary>
        /// Each security becomes market:code:peibi, with the market formatted by MarketEx, and
        /// other items keep their text. The infix tokens are then parsed into a tree and written in
        /// prefix order with commas. Any exception, such as a security missing from the peibi
        /// dictionary or an unbalanced expression, is reported and gives null.
        /// </summary>
        public string? GetPrefixRequestArg()
        {
            List<string> tags = new List<string>();
            try
            {
                var currentNode = ExpItems.First;
                var dicPeibi = GetPeibiDic();
                while (currentNode != null)
                {
                    var item = currentNode.Value;
                    if (item.ItemType == ExpItemType.Security)
                    {
                        var str = $"{MarketEx.GetOldIdOrNewMarket(item.Security.Market)}:{item.Security.Code}:{dicPeibi[item.Security]}";
                        tags.Add(str);
                    }
                    else
                    {
                        tags.Add(item.Content);
                    }
                    currentNode = currentNode.Next;
                }
                // For tokens A - B + C the tree is (A-B)+C, written as +,-,A,B,C.
                var treeNode = ExpressionParse.ParseExpressionByInfix(tags);
                List<string> resultList = new List<string>();
                ExpressionParse.GetPrefixOrder(treeNode, resultList);
                return string.Join(',', resultList);
            }
            catch (Exception ex)
            {
                APMException.AddQuoteExceptionAndLocal(ex, "DiyArbitrageParseInfo.GetPrefixRequestArg", string.Join(' ', tags));
            }
            return null;
        }
        public string GetInfixShowTip()
        {
            var infixList = GetInfixShowList();
            return string.Join("", infixList);
        }
        public List<string> GetInfixShowList()
        {
            List<string> infixList = new List<string>();
            foreach (var info in ExpItems)
            {
                infixList.Add(info.Content);
            }
            return infixList;
        }
        /// <summary>
        /// For each security, the walk goes back through the items on its left. "*" adds 1 and "/"
        /// adds -1, and the walk goes on. "+" adds 1, "-" adds -1 and a negative coefficient adds
        /// -1, and each of these ends the walk. Brackets and other securities are skipped. The
        /// product of the factors is the peibi, and a repeated security keeps its first value. In
        /// 2*A+(B-C), A gets 1 from "*", B gets 1 from "+" and C gets -1.
        /// </summary>
        public Dictionary<Security, int> GetPeibiDic()
        {
            if (_dicSecurityPeibi.Any())
            {
                return _dicSecurityPeibi;
            }
            var currentNodeList = ExpItems.First;
            while (currentNodeList != null)
            {
                var item = currentNodeList.Value;
                if (item.ItemType == ExpItemType.Security)
                {
                    
                    var temp = currentNodeList.Previous;
                    List<int> peibiFactor = new List<int>();
                    while (temp != null)
                    {
                        if (temp.Value.ItemType == ExpItemType.Operator && ExpressionParse.IsOperator(temp.Value.Content))
                        {
                            if (temp.Value.Content == "+")
                            {
                                peibiFactor.Add(1);
                                break;
                            }
                            if (temp.Value.Content == "-")
                            {
                                peibiFactor.Add(-1);
                                break;
                            }
                            peibiFactor.Add(temp.Value.Content == "*" ? 1 : -1);
                        } 
                        else if (temp.Value.ItemType == ExpItemType.Coefficient)
                        {
                            if (double.TryParse(temp.Value.Content, out double value) && value < 0)
                            {
                                peibiFactor.Add(-1);
                                break;
                            }
                        }
                        temp = temp.Previous;
                    }
                    int peibi = CalculatePeiBi(peibiFactor);
                    if (!_dicSecurityPeibi.ContainsKey(item.Security))
                    {
                        _dicSecurityPeibi[item.Security] = peibi;
                    }
                }

                currentNodeList = currentNodeList.Next;
            }
            return _dicSecurityPeibi;
        }

        /// <summary>
        /// Adds or overwrites entries; securities not in the argument keep their values.
        /// </summary>
        public void UpdatePeibiDic(Dictionary<Security, int> peibiDic)
        {
            foreach (var temp in peibiDic)
            {
                _dicSecurityPeibi[temp.Key] = temp.Value;
            }
        }

        public void AddSecurityPrice(Security security, double price)
        {
            if (security == null)
                return;
            _dicSecurityPrice[security] = price;
        }
        
        /// <summary>
        /// Returns false when no prices are set or any security lacks one. Otherwise, items are
        /// joined with no separators: A, -, B priced 3500 and 3400 gives 3500-3400.
        /// </summary>
        public bool TryGetPriceInfixExp(out string priceExp)
        {
            priceExp = string.Empty;
            StringBuilder str = new StringBuilder();
            if (!_dicSecurityPrice.Any())
                return false;
            foreach (var item in ExpItems)
            {
                if (item.ItemType == ExpItemType.Security)
                {
                    if (_dicSecurityPrice.TryGetValue(item.Security, out double price))
                    {
                        str.Append(price);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    str.Append(item.Content);
                }
            }
            priceExp = str.ToString();
            return true;
        }
        /// <summary>
        /// Tokens with ':' become securities, operators and brackets become Operator items and
        /// numbers become Coefficient items. Any other token is skipped. A security token with
        /// fewer than three parts ends the loop, and a non-integer peibi ends loading. Items added
        /// before that point are kept.
        /// </summary>
        private void LoadData(string? prefixExp)
        {
            if (string.IsNullOrEmpty(prefixExp))
            {
                return;
            }
            List<string> tags = prefixExp.Split(',').ToList();
            List<string>? infixList = ExpressionParse.PrefixToInfix(tags);
            if (infixList == null)
            {
                return;
            }
            foreach (var token in infixList)
            {
                if (token.Contains(":"))
                {
                    var info = token.Split(':');
                    if (info.Length < 3)
                    {
                        break;
                    }
                    if (!int.TryParse(info[2], out int peibi))
                    {
                        return;
                    }
                    Market market = Market.Parse(info[0]);
                    string securityCode = info[1];
                    // ZhengZhouFutures codes become display codes for the current server time
                    // before the Security is built.
                    if (market.IsZhengZhouFutures())
                    {
                        securityCode = CodeConvert.GetDisplayCode(securityCode, Exchange_F.CZCE, DateTimeService.ServerTime);
                    }
                    var security = new Security(market, securityCode);
                    var itemInfo = new ExpItemInfo()
                    {
                        ItemType = ExpItemType.Security,
                        Security = security,
                        Content = securityCode
                    };
                    AddItem(itemInfo);
                    // The token's peibi is stored under the security as AddItem left it.
                    if (!_dicSecurityPeibi.ContainsKey(security))
                    {
                        _dicSecurityPeibi[itemInfo.Security] = peibi;
                    }
                }
                else if (ExpressionParse.IsOperator(token) || ExpressionParse.IsBracket(token))
                {
                    var itemInfo = new ExpItemInfo()
                    {
                        ItemType = ExpItemType.Operator,
                        Content = token
                    };
                    AddItem(itemInfo);
                }
                else if (double.TryParse(token, out double value))
                {
                    var itemInfo = new ExpItemInfo()
                    {
                        ItemType = ExpItemType.Coefficient,
                        Content = token
                    };
                    AddItem(itemInfo);
                }
            }
        }
        
        //合约的*1 /1 +1为1，*-1 /-1 -1为-1
        private static int CalculatePeiBi(List<int> peibiFactor)
        {
            // An empty list gives 1. Otherwise the result is the product of the factors, so [1,
            // -1] gives -1 and [-1, -1] gives 1.
            if (!peibiFactor.Any())
                return 1;
            if (peibiFactor.Count == 1)
                return peibiFactor.First();
            int peibiResult = 1;
            foreach (var temp in peibiFactor)
            {
                peibiResult *= temp;
            }
            return peibiResult;
        }
        
    }
}
