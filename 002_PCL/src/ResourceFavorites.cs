namespace PCL;

internal static class ResourceFavorites
{
    /// <summary>
    /// Whether this project may be put into the favourites.
    /// </summary>
    internal static bool CanFavorite(ResourceProject Project) => !string.IsNullOrWhiteSpace(Project.Id);
}
