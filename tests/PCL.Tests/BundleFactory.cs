/*
 * Builds test input for code that reads .NET single-file bundles. EntryAssembly emits a tiny
 * managed executable in memory that carries a product name and a target framework. Write puts that
 * assembly, an empty deps.json and a runtimeconfig.json after a fixed 0x400-byte host image, then
 * appends a manifest that lists where each entry lies. The manifest's offset and Marker are
 * written inside the host image. All offsets are absolute file positions, so host, payload and
 * manifest must be written in exactly that order.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.Versioning;
using System.Text;

namespace PCL.Tests;

/// <summary>Writes a small single-file bundle: a native x64 host image, the payload entries and the manifest.</summary>
internal static class BundleFactory
{
    /// <summary>
    /// Copied unchanged into the host image, right after the 8-byte manifest offset at 0x200.
    /// </summary>
    private static readonly byte[] Marker =
    [
        0x8b, 0x12, 0x02, 0xb9, 0x6a, 0x61, 0x20, 0x38, 0x72, 0x7b, 0x93, 0x02,
        0x14, 0xd7, 0xa0, 0x32, 0x13, 0xf5, 0xb9, 0xe6, 0xef, 0xae, 0x33, 0x18,
        0xee, 0x3b, 0x2d, 0xce, 0x24, 0xb3, 0x6a, 0xae
    ];

    internal static byte[] EntryAssembly(string name, string product)
    {
        // The builder is persisted so the assembly can be saved to bytes, and its core types
        // resolve against the running core library.
        var builder = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
        builder.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, [product]));
        builder.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(TargetFrameworkAttribute).GetConstructor([typeof(string)])!, [".NETCoreApp,Version=v10.0"]));
        var type = builder.DefineDynamicModule(name + ".dll").DefineType("Program", TypeAttributes.Public | TypeAttributes.Class);
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
        // Main only returns, which is valid IL for a static void method without arguments.
        main.GetILGenerator().Emit(OpCodes.Ret);
        type.CreateType();
        // Metadata, IL and field data come out as separate blobs, which ManagedPEBuilder then
        // combines into one image.
        var metadata = builder.GenerateMetadata(out var il, out var fields);
        // CreateExecutableHeader makes an executable rather than a library, and the entry point
        // token makes Program.Main the start.
        var pe = new ManagedPEBuilder(PEHeaderBuilder.CreateExecutableHeader(), new MetadataRootBuilder(metadata), il, fields,
            entryPoint: MetadataTokens.MethodDefinitionHandle(main.MetadataToken));
        var blob = new BlobBuilder();
        pe.Serialize(blob);
        return blob.ToArray();
    }

    /// <summary>Bundle of one entry assembly with its deps.json and runtimeconfig.json, stored uncompressed.</summary>
    internal static void Write(string path, string entryName, byte[] assembly)
    {
        var config = Encoding.UTF8.GetBytes(
            "{\"runtimeOptions\":{\"tfm\":\"net10.0\",\"includedFrameworks\":[{\"name\":\"Microsoft.NETCore.App\",\"version\":\"10.0.0\"}]}}");
        var deps = Encoding.UTF8.GetBytes("{}");
        // Drops the last four characters, so "Demo.dll" gives "Demo.deps.json" and
        // "Demo.runtimeconfig.json"; a name shorter than four characters throws.
        var stem = entryName[..^4];
        // Type bytes 1, 3 and 4 belong to the assembly, deps.json and runtimeconfig.json entries,
        // and the manifest writes them unchanged.
        var entries = new (string Path, byte Type, byte[] Data)[]
        {
            (entryName, 1, assembly), (stem + ".deps.json", 3, deps), (stem + ".runtimeconfig.json", 4, config),
        };
        const int hostLength = 0x400;
        var payload = new MemoryStream();
        var offsets = new long[entries.Length];
        for (var i = 0; i < entries.Length; i++)
        {
            // Offsets count from the start of the file. With a 3000-byte assembly the entries
            // start at 0x400, 0x400+3000 and 0x400+3002, because deps.json is the two bytes {}.
            offsets[i] = hostLength + payload.Length;
            payload.Write(entries[i].Data);
        }
        // The manifest follows the payload directly, so its offset equals the file length before
        // the manifest is written.
        long headerOffset = hostLength + payload.Length;

        var host = new byte[hostLength];
        // The writer works over the fixed host array, so writing past 0x400 bytes throws
        // NotSupportedException instead of growing the array.
        var w = new BinaryWriter(new MemoryStream(host));
        // A DOS header whose field at 0x3c points to the PE header at 0x80, where the next Seek
        // lands.
        w.Write((ushort)0x5a4d); w.Seek(0x3c, SeekOrigin.Begin); w.Write(0x80);
        w.Seek(0x80, SeekOrigin.Begin); w.Write(0x00004550);
        // COFF header with one section and a 240-byte optional header: 112 bytes of PE32+ fields
        // plus 16 data directories of 8 bytes, which are written as zeros below.
        w.Write((ushort)0x8664); w.Write((ushort)1); w.Write(0); w.Write(0); w.Write(0); w.Write((ushort)240); w.Write((ushort)0x22);
        // Optional header fields up to the directories: entry point and code base at RVA 0x1000,
        // 8-byte image base, file alignment and header size 0x200, image size 0x2000.
        w.Write((ushort)0x20b); w.Write((ushort)0); w.Write(0x200); w.Write(0); w.Write(0); w.Write(0x1000); w.Write(0x1000);
        w.Write(0x140000000L); w.Write(0x1000); w.Write(0x200);
        w.Write((ushort)6); w.Write((ushort)0); w.Write(0); w.Write((ushort)6); w.Write((ushort)0); w.Write(0);
        w.Write(0x2000); w.Write(0x200); w.Write(0); w.Write((ushort)3); w.Write((ushort)0x8160);
        w.Write(0x100000L); w.Write(0x1000L); w.Write(0x100000L); w.Write(0x1000L); w.Write(0); w.Write(16);
        w.Write(new byte[16 * 8]);
        // The single .text section maps file bytes 0x200 to 0x400 to RVA 0x1000; the headers end
        // at 0x1b0, before that section begins.
        w.Write(Encoding.ASCII.GetBytes(".text\0\0\0")); w.Write(0x200); w.Write(0x1000); w.Write(0x200); w.Write(0x200);
        w.Write(0); w.Write(0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0x60000020);
        // The section data starts at 0x200 with the 8-byte manifest offset, then Marker, then the
        // entry name and a zero byte; the name must fit before 0x400.
        w.Seek(0x200, SeekOrigin.Begin);
        w.Write(headerOffset); w.Write(Marker);
        w.Write(Encoding.UTF8.GetBytes(entryName + "\0"));

        var manifest = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
        // BinaryWriter writes numbers little-endian and strings with a 7-bit encoded length prefix
        // in UTF-8, as set when this writer was created.
        manifest.Write(6u); manifest.Write(0u); manifest.Write(entries.Length); manifest.Write("abcdefABCDEF");
        // The header repeats the deps.json and runtimeconfig.json locations as offsets[1] and
        // offsets[2], so the order of entries must stay as declared.
        manifest.Write(offsets[1]); manifest.Write((long)deps.Length); manifest.Write(offsets[2]); manifest.Write((long)config.Length);
        manifest.Write(0UL);
        for (var i = 0; i < entries.Length; i++)
        {
            manifest.Write(offsets[i]); manifest.Write((long)entries[i].Data.Length); manifest.Write(0L);
            manifest.Write(entries[i].Type); manifest.Write(entries[i].Path);
        }
        // File.Create truncates an existing file. Host, payload and manifest go out back to back,
        // matching the offsets computed above.
        using var file = File.Create(path);
        file.Write(host); payload.WriteTo(file); ((MemoryStream)manifest.BaseStream).WriteTo(file);
    }
}
