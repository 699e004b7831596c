/*
 * Holds three optional string filters (keyword, code, market), none of them validated here.
 */
namespace GalvaRia.Capabilities.Market;

public sealed class SectorGetMembershipCapabilityRequest {
  public string? Keyword { get; set; }

  public string? Code { get; set; }

  public string? Market { get; set; }
}
