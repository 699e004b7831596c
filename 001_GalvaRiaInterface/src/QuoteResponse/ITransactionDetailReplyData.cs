/*
 * Transaction detail reply: an error code, a settable security and a list of items.
 */
using GalvaRia.Model;
using System;

namespace GalvaRia.Interface.QuoteResponse;

public interface ITransactionDetailReplyData
{
    Int32 ErrorCode { get; }
    Security code { get; set; }
    List<TransactionDetailReplyItem> data { get; }
}
