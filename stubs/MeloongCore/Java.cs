// Replacement for the outside library MeloongCore.
namespace MeloongCore;

public class Java
{
    public string JavaExePath { get; set; } = "";
    public Version? Version { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string Architecture { get; set; } = "";
    public override bool Equals(object? obj) => obj is Java other && string.Equals(other.JavaExePath, JavaExePath, StringComparison.OrdinalIgnoreCase);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(JavaExePath);
    public override string ToString() => $"Java {Version} ({JavaExePath})";
}
