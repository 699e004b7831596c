/*
 * Runs a named AI tool asynchronously, with JSON text arguments and an execution context.
 */
namespace GalvaRia.Interface.AI;

public interface IToolInvoker
{
    Task<AICommandResult> InvokeAsync(
        string toolName,
        string argumentsJson,
        AIExecutionContext context,
        CancellationToken cancellationToken = default);
}
