namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>The account's favorite directories and entries.</summary>
internal interface IDshFavoriteSource
{
    bool IsAvailable { get; }
    /// <summary>Raised with the artifact id and parameter set of an entry the user opens.</summary>
    event Action<string, string>? OpenRequested;
    DshFavoriteResult ListDirectories(string artifactId);
    DshFavoriteResult IsFavorite(string artifactId);
    DshFavoriteResult CreateDirectory(string id, string name);
    DshFavoriteResult Save(string targetId, string title, string directoryId);
    DshFavoriteResult Remove(string targetId);
}
