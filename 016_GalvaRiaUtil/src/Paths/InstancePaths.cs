namespace GalvaRia.Util.Paths;

/// <summary>
/// The storage root of an isolated instance. Test and acceptance runs start the client with
/// GALVARIA_INSTANCE_ROOT set (a restart hands it on through open --env), and every path helper
/// then keeps config and users under that folder instead of the per-user Application Support one.
/// </summary>
public static class InstancePaths
{
    private const string RootVariable = "GALVARIA_INSTANCE_ROOT";

    /// <summary>
    /// The full path of the instance root, or null when the variable is unset or blank. Read once
    /// per process.
    /// </summary>
    public static string? Root { get; } = ReadRoot();

    private static string? ReadRoot()
    {
        var value = Environment.GetEnvironmentVariable(RootVariable);
        return string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value);
    }
}
