/*
 * Invokes a tool by name with JSON-text arguments in an execution context, returning a command
 * result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Interface.AI;

public interface IToolInvoker
{
    Task<AICommandResult> InvokeAsync(string toolName, string argumentsJson, AIExecutionContext context, CancellationToken cancellationToken = default);
}
