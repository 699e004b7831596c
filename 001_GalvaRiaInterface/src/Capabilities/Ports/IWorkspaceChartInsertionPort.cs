/*
 * Interface that inserts a chart for a security into a workspace page at a given position and
 * reports the outcome.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceChartInsertionPort
{
    Task<WorkspaceChartInsertionResult> InsertChartAsync(Security security,
        string period,
        string position,
        string pageKey,
        CancellationToken cancellationToken = default);
}
