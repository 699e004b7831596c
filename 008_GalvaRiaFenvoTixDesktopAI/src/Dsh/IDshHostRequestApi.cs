using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// One named host request that a plugin may call. Names must be nonempty and unique within a
/// session; an unavailable API is answered with its error code instead of being invoked.
/// </summary>
internal interface IDshHostRequestApi
{
    string Name { get; }
    bool IsAvailable();
    Task<object> HandleAsync(JsonElement parameters, CancellationToken token);
}
