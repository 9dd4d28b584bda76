// Replacement for the outside library MeloongCore (only named, as an alias).
namespace MeloongCore.Filesystem;

public static class Path { }
