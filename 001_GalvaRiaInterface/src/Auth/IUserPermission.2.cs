/*
 * Read-only flags for Level 2 and realtime quote tiers in several markets, plus a general check by
 * numeric permission id and sub-function id.
 */
namespace GalvaRia.Interface.Auth
{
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
}
