namespace GalvaRia.Interface.AI;

/// <summary>
/// An attachment handed along with a planning request. No caller reads its fields yet.
/// </summary>
public sealed class AIRequestAttachment
{
}
