namespace GalvaRia.TradeAdapter.ConditionOrders
{
    /// <summary>
    /// Method type of a condition SDK response (the first argument of the response callback). The
    /// SDK shares its session codes with the simulated counter (SimTradeFunc): 3 answers the gateway
    /// login, 4 the account login and 5 tells that the account was logged out elsewhere. The order
    /// codes take the numbers SimTradeFunc leaves free (44 to 49, then 56 on).
    /// </summary>
    internal enum ConditionRspMethodType
    {
        HeartbeatRsp = 3,
        AccountLoginRsp = 4,
        ClientAccountKilled = 5,
        CreateRsp = 44,
        ModifyRsp = 45,
        PauseRsp = 46,
        ActivateRsp = 47,
        CancelRsp = 48,
        DeleteRsp = 49,
        QueryRsp = 56,
        MultiQueryRsp = 57,
        SetAutoCancelRsp = 58,
        QueryAutoCancelRsp = 59,
        TriggerNotify = 60,
        StartNotify = 61,
        FinishNotify = 62,
        TriggerPriceNtf = 63,
        ComplexInsertRsp = 64,
        ComplexModifyRsp = 65,
        ComplexDeleteRsp = 66,
        ComplexQueryRsp = 67,
    }
}
