/*
 * Carries an action name, a workspace page id and an optional layout hash.
 */
namespace GalvaRia.Product;

public sealed record PortalWorkbenchRequest(string Action, Guid WorkspacePageId, string? LayoutHash);
