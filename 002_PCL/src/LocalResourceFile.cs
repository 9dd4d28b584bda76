namespace PCL;

/// <summary>
/// A local mod file and the metadata read from it.
/// </summary>
internal class LocalResourceFile
{
    public string Path { get; }

    public LocalResourceFile(string Path) => this.Path = Path;

    /// <summary>
    /// CurseForge's fingerprint of the file: MurmurHash2 of its bytes without whitespace.
    /// </summary>
    public uint CurseForgeHash => throw new NotImplementedException();
}
