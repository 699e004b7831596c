/*
 * Holds a login callback's type, with empty-string defaults for the other text fields and a true
 * default for the password cue.
 */
namespace GalvaRia.CompositeControl;

public sealed record GalvaRiaWebLoginCallback(
    string Type,
    string Account = "",
    string Password = "",
    string ExpireTimestamp = "",
    bool ModifyPasswordCue = true);
