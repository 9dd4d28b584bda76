// Replacement for the outside library MeloongCore, written from the launcher's calls.
namespace MeloongCore;

/// <summary>One Java runtime, known by the path of its java executable (equal paths: the same Java).</summary>
public class Java
{
    public string JavaExePath { get; set; } = "";
    public Version? Version { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>OS_ARCH of its release file, e.g. amd64, x86_64, aarch64, x86.</summary>
    public string Architecture { get; set; } = "";
    public override bool Equals(object? obj) => obj is Java other && string.Equals(other.JavaExePath, JavaExePath, StringComparison.OrdinalIgnoreCase);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(JavaExePath);
    public override string ToString() => $"Java {Version} ({JavaExePath})";
}
