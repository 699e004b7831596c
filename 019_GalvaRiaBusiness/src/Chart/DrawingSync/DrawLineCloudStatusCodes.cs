namespace GalvaRia.Business.Chart.DrawingSync;

internal static class DrawLineCloudStatusCodes
{
    /// <summary>
    /// The draw-line service answers a rejected cookie with status 401.
    /// </summary>
    public const int Authentication = 401;

    public static bool IsAuthenticationStatus(int statusCode) => statusCode == Authentication;
}
