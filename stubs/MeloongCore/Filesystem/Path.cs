// Replacement for the outside library MeloongCore, written from the launcher's calls.
namespace MeloongCore.Filesystem;

/// <summary>The library's path type. The launcher only names it (as an alias); none of its members are called.</summary>
public static class Path
{
}
