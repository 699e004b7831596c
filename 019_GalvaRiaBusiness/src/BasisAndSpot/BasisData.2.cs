/*
 * Data shapes for a basis response. ApiResponse carries a code, a message and a list of
 * ContractData, and each ContractData groups BasisData rows under one contract.
 */
namespace GalvaRia.Business.BasisAndSpot {

    public class ApiResponse
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public List<ContractData> Data { get; set; }
    }

    /// <summary>
    /// Prices, basis values, rates and times are kept as strings, so consumers must parse them and
    /// handle any values that do not parse.
    /// </summary>
    public class BasisData
    {
        public string SpotIndexName { get; set; }
        public string VarietyName { get; set; }
        public string Name { get; set; }
        public string Contract { get; set; }
        public string DataSource { get; set; }
        public string SpotUpdTime { get; set; }
        public string TranDate { get; set; }
        public int SpotIndexId { get; set; }
        public string FuturesPrice { get; set; }
        public string FuturesConvertPrice { get; set; }
        public string ClosePrice { get; set; }
        public string SettlePrice { get; set; }
        public string CloseBasisValue { get; set; }
        public string SettleBasisValue { get; set; }
        public string CloseBasisRate { get; set; }
        public string SettleBasisRate { get; set; }
        public string DefaultValue { get; set; }
        public string AverageClose { get; set; }
        public string AverageSettle { get; set; }
    }

    public class ContractData
    {
        public string Contract { get; set; }
        public List<BasisData> BasisContractList { get; set; }
    }

}
