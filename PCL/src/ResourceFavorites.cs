namespace PCL;

internal static class ResourceFavorites
{
    internal static bool CanFavorite(ResourceProject Project) => !string.IsNullOrWhiteSpace(Project.Id);
}
