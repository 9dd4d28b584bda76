// Replacement for the outside library MeloongCore, written from the launcher's calls (only named, as an alias).
namespace MeloongCore.Filesystem;

public static class Path { }
