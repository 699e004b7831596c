/*
 * Runs one command by key with optional extra text, with cancellation, and returns its outcome.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model.Gms;

namespace GalvaRia.Interface.Gms;

public interface IHdpCommandHandler
{
    Task<HdpCommandOutcome> ExecuteAsync(string key, string? extra, CancellationToken cancellationToken);
}
