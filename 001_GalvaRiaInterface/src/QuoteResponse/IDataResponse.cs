/*
 * Base reply flags: a read-only bad check and a settable timeout marker.
 */
namespace GalvaRia.Interface.QuoteResponse;

public interface IDataResponse
{
    bool IsBad { get; }

    bool IsTimeOutResponse { get; set; }
}
