using System.IO.Compression;
using System.Text;

namespace PCL.Tests;

/// <summary>Temp folders and zip archives for the tests.</summary>
internal static class TestFiles
{
    public static string Temp() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>A zip archive of the entries; each content is text (UTF-8) or bytes.</summary>
    public static byte[] Zip(params IEnumerable<(string Name, object Content)> Entries)
    {
        using var Buffer = new MemoryStream();
        using (var Archive = new ZipArchive(Buffer, ZipArchiveMode.Create))
            foreach (var (Name, Content) in Entries)
            {
                using var Stream = Archive.CreateEntry(Name).Open();
                Stream.Write(Content as byte[] ?? Encoding.UTF8.GetBytes((string)Content));
            }
        return Buffer.ToArray();
    }

    /// <summary>Writes the zip archive to FileName and gives FileName back.</summary>
    public static string Zip(string FileName, params IEnumerable<(string Name, object Content)> Entries)
    {
        File.WriteAllBytes(FileName, Zip(Entries));
        return FileName;
    }

    /// <summary>A Fabric mod jar declaring Id, Version and Depends.</summary>
    public static byte[] Fabric(string Id, string Version = "1.0", string Depends = "{}") =>
        Zip(("fabric.mod.json", $$"""{"id":"{{Id}}","version":"{{Version}}","depends":{{Depends}}}"""));
}
