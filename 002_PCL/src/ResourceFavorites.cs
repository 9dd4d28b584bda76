namespace PCL;

internal static class ResourceFavorites
{
    /// <summary>
    /// Whether this project may be put into the favourites.
    /// </summary>
    internal static bool CanFavorite(ResourceProject Project) => throw new NotImplementedException();
}
