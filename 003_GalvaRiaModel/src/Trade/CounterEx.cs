namespace GalvaRia.Model;

/// <summary>
/// Extension settings of a counter, read from the counter list JSON (extension field).
/// </summary>
public class CounterEx
{
    public string SafeMode { get; set; }
    public string Password { get; set; }
}
