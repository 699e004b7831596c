/*
 * Snake-case reason codes for research evidence that cannot be returned: id unknown or expired,
 * scope mismatch, or store unavailable.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public static class ResearchEvidenceUnavailableReasons
{
    public const string UnknownOrExpired = "trusted_evidence_id_unknown_or_expired";
    public const string ScopeMismatch = "trusted_evidence_scope_mismatch";
    public const string StoreUnavailable = "trusted_evidence_store_unavailable";
}
