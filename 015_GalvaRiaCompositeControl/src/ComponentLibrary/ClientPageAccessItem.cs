/*
 * Immutable positional record holding one module's path, counts, risk text, suggestion, workspace
 * index and icon key.
 */
namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed record ClientPageAccessItem(
	string ModuleName,
	string RelativePath,
	int FileCount,
	int FxUsageCount,
	int DynamicBindingCount,
	int DebtCount,
	string Risk,
	string Suggestion,
	int WorkspaceIndex,
	string IconKey);
