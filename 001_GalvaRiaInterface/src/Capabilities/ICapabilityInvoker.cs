namespace GalvaRia.Interface.Capabilities;

public interface ICapabilityInvoker
{
    /// <summary>
    /// request is untyped; it should be an instance of the target capability's RequestType.
    /// </summary>
    Task<CapabilityResult> InvokeAsync(
        string capabilityId,
        object request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default);
}
