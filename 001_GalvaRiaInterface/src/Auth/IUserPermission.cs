/*
 * Boolean market-data entitlement flags for a user, one per region, exchange or level, plus a
 * general check that takes a permission id and a sub-function id.
 */
namespace GalvaRia.Interface.Auth;

public interface IUserPermission
{
    bool IsHongkongLevel2 { get; }
    bool IsUSARealtimeVip { get; }

    bool IsLevel2 { get; }

    bool IsDLFutureLevel2 { get; }

    bool IsZZFutureLevel2 { get; }

    bool IsIndexFutureLevel2 { get; }

    bool IsGZFutureLevel2 { get; }

    bool IsCMERealtime { get; }

    bool IsCBOTRealtime { get; }

    bool IsCOMEXRealtime { get; }

    bool IsNYMEXRealtime { get; }

    bool HasPermission(int permissionId, int subFunctionId);
}
