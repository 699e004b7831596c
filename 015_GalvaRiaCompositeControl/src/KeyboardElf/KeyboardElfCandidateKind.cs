namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// What a keyboard-elf candidate stands for. Security is first, so items built from a security
/// without setting Kind are securities.
/// </summary>
public enum KeyboardElfCandidateKind
{
    Security,
    /// <summary>A function command, run through its ActionId.</summary>
    Function,
    /// <summary>A block (sector) entry.</summary>
    Block
}

/// <summary>
/// Optional source of the fixed function commands listed next to search results.
/// </summary>
public interface IKeyboardElfCommandDataProvider
{
    IReadOnlyList<KeyboardElfItem> GetCommands();
}
