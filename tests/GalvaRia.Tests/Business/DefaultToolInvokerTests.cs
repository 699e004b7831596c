/*
 * Checks the guards in DefaultToolInvoker.InvokeAsync before a capability runs. A mutating tool is
 * refused unless the context allows mutation. The confirmMutatingTool flag is removed from the
 * arguments before the rest is bound to the request type, and a blocked tool name is refused even
 * when mutation is allowed.
 */
using GalvaRia.Business.AI;
using GalvaRia.Capabilities;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities;
using Xunit;

namespace GalvaRia.Tests.Business;

public class DefaultToolInvokerTests
{
    public sealed class RenameRequest
    {
        public string? Name { get; set; }
    }

    /// <summary>
    /// Stores the last request it was given, so the test can see whether the capability ran and
    /// which members were bound.
    /// </summary>
    private sealed class RenameCapability : ClientCapabilityBase<RenameRequest>
    {
        public RenameRequest? Received { get; private set; }

        /// <summary>
        /// The UiMutation risk marks this capability as mutating, which is what the permission
        /// check reads.
        /// </summary>
        public override CapabilityDescriptor Descriptor { get; } =
            new("test.rename", "Rename", "test", CapabilityRisk.UiMutation, false, "test capability");

        public override Task<CapabilityResult> ExecuteAsync(RenameRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
        {
            Received = request;
            return Task.FromResult(CapabilityResult.Ok());
        }
    }

    [Fact]
    public async Task MutatingToolsNeedPermissionBlockedToolsNeverRunAndTheConfirmationFlagIsNotBound()
    {
        var capability = new RenameCapability();
        var registry = new CapabilityRegistry([capability]);
        var invoker = new DefaultToolInvoker(registry, new CapabilityInvoker(registry));
        // The arguments hold one real request member and the confirmation flag, which
        // RenameRequest has no property for.
        const string arguments = """{"name":"n1","confirmMutatingTool":true}""";

        // A default context does not allow mutating tools, so the call is refused with
        // mutating_tools_disabled.
        Assert.Equal("mutating_tools_disabled", (await invoker.InvokeAsync("test.rename", arguments, new AIExecutionContext())).ErrorCode);
        // The refusal happens before ExecuteAsync, so nothing was received.
        Assert.Null(capability.Received);

        // The request binder refuses unknown members, so the flag must be taken out first.
        var done = await invoker.InvokeAsync("test.rename", arguments, new AIExecutionContext { AllowMutatingTools = true });
        // The error code is passed as the assertion message, so a failure shows why the call was
        // refused.
        Assert.True(done.Success, done.ErrorCode);
        Assert.Equal("n1", capability.Received?.Name);

        // This name is not registered in the registry, yet the result is tool_blocked rather than
        // a not-found error.
        var blocked = await invoker.InvokeAsync("trade.place-simulated-order", "{}", new AIExecutionContext { AllowMutatingTools = true });
        Assert.Equal("tool_blocked", blocked.ErrorCode);
    }
}
