using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI;

/// <summary>
/// Which AI tools read sensitive account data: read-only tools that require the trade:read scope
/// (assets, positions, orders, transactions).
/// </summary>
public static class AIToolSecurityPolicy
{
    public const string SensitiveReadScope = "trade:read";

    public static bool IsSensitiveRead(AICommandDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return !descriptor.IsMutating
            && descriptor.RequiredScopes.Any(scope => string.Equals(scope, SensitiveReadScope, StringComparison.OrdinalIgnoreCase));
    }
}
