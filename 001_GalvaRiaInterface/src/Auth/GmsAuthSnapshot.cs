namespace GalvaRia.Interface.Auth;

/// <summary>
/// Login material the GMS push channel authenticates with. Udid is filled in by the channel
/// service after the snapshot is taken.
/// </summary>
public sealed class GmsAuthSnapshot
{
    public string UserId { get; set; } = string.Empty;

    public string Account { get; set; } = string.Empty;

    public string SessionToken { get; set; } = string.Empty;

    public string Passport { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;

    public string Imei { get; set; } = string.Empty;

    public string ClientVersion { get; set; } = string.Empty;

    public string ProgramId { get; set; } = string.Empty;

    public string SourceId { get; set; } = string.Empty;

    public string SystemName { get; set; } = string.Empty;

    public string SystemVersion { get; set; } = string.Empty;

    public string MacAddress { get; set; } = string.Empty;

    public string Udid { get; set; } = string.Empty;
}
