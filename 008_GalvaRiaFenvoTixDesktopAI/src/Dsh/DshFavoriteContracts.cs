/*
 * Result shapes for favorite-directory operations: an error string, optional directory views and a
 * flag.
 */
using System.Collections.Generic;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record DshFavoriteDirectoryView(string Id, string Name,
    bool IsSelected, bool CanCreateChild);

internal sealed record DshFavoriteResult(string Error,
    IReadOnlyList<DshFavoriteDirectoryView>? Directories = null, bool Flag = false);
