namespace GalvaRia.Business.CloudWarn;

/// <summary>
/// The business "type" carried in a client push (APNs userInfo "M.type"). Only the cloud alert
/// trigger is read; its value 12 is the type the left-out copy of the parser compares with.
/// </summary>
public enum ClientPushMessageType
{
    CloudWarn = 12
}
