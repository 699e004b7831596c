/*
 * Three login modes. Normal comes first, so it is the enum's default value, 0.
 */
namespace GalvaRia.Interface.Auth;

public enum LoginType
{
    Normal,
    Guest,
    ThirdWay,
}
