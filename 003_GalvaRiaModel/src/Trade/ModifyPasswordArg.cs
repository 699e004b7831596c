namespace GalvaRia.Model;

/// <summary>
/// A password change.
/// </summary>
public class ModifyPasswordArg
{
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
}
