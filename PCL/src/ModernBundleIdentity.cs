/*
 * Reads a file made of a native Windows x64 apphost followed by a single-file bundle payload. It
 * validates the bundle manifest, the runtime configuration and the entry assembly's metadata, and
 * reports the entry's identity. Read does all of this in one pass over one FileStream. PE headers
 * bound the native image, a unique marker inside that image locates the manifest, entries are
 * checked for path, range and overlap, and payloads are decoded through ReadPayload. Rule failures
 * raise InvalidDataException through Bad, while malformed data can also surface as the parser,
 * decoding or overflow exceptions that IsLivingExecutable filters.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PCL;

/// <summary>
/// Strictly validates the actual apphost bundle into which Microsoft
/// PublishDir writes the Modern LF payload. Only the immutable run-time identity
/// is read here.
/// </summary>
internal static class ModernBundleIdentity
{
    /// <summary>
    /// Throws DecoderFallbackException on invalid UTF-8 instead of substituting characters, so
    /// malformed paths and names fail validation; false omits a byte-order mark when encoding.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Upper bound on the whole file, 2 GiB; Read also rejects files under 1024 bytes.
    /// </summary>
    private const long MaxBundleBytes = 2147483648;
    /// <summary>
    /// Limits the native image span, which Read loads into one array.
    /// </summary>
    private const int MaxHostBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Bounds the manifest, which runs from the header offset to the end of the file.
    /// </summary>
    private const int MaxManifestBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Applies to both the stored length and the expanded length of a payload.
    /// </summary>
    private const int MaxEntryBytes = 64 * 1024 * 1024;
    private const int MaxConfigBytes = 128 * 1024;
    private const int MaxEntries = 4096;
    /// <summary>
    /// Searched for inside the native image; the eight bytes just before its single occurrence hold
    /// the manifest offset.
    /// </summary>
    private static readonly byte[] Signature =
    [
        0x8b, 0x12, 0x02, 0xb9, 0x6a, 0x61, 0x20, 0x38, 0x72, 0x7b, 0x93, 0x02,
        0x14, 0xd7, 0xa0, 0x32, 0x13, 0xf5, 0xb9, 0xe6, 0xef, 0xae, 0x33, 0x18,
        0xee, 0x3b, 0x2d, 0xce, 0x24, 0xb3, 0x6a, 0xae
    ];

    /// <summary>
    /// Returns true only when Read succeeds and both the metadata assembly name and the product
    /// pass the allow lists. Exceptions outside the filter, such as a missing file or denied
    /// access, propagate to the caller.
    /// </summary>
    internal static bool IsLivingExecutable(string path, params string[] allowedProducts)
    {
        try
        {
            var identity = Read(path);
            return AllowedAssembly(identity.AssemblyName) && AllowedProduct(identity.Product, allowedProducts);
        }
        catch (Exception e) when (e is InvalidDataException or BadImageFormatException or EndOfStreamException or OverflowException or DecoderFallbackException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Read also uses this to reject an entry whose metadata assembly name is not one of these
    /// three.
    /// </summary>
    private static bool AllowedAssembly(string? value) =>
        value is "PCL_Max" or "LivingPCL" or "Plain Craft Launcher 2";

    /// <summary>
    /// One fixed product string is accepted whatever the caller passes; other values need an exact
    /// ordinal match in the list, so a case difference fails.
    /// </summary>
    private static bool AllowedProduct(string? value, string[] allowedProducts) =>
        value == "LivingPCL" ||
        value is not null && allowedProducts.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Throws on the first broken rule; the returned Identity records the manifest offset and the
    /// entry's span, so later reads can seek without walking the PE headers again.
    /// </summary>
    internal static Identity Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        if (stream.Length < 1024 || stream.Length > MaxBundleBytes) throw Bad("Bundle file length is outside the supported bound.");
        long hostHeaders;
        // LeaveOpen keeps the FileStream usable for the bundle reads after this PE reader is
        // disposed.
        using (var hostImage = new PEReader(stream, PEStreamOptions.LeaveOpen))
        {
            var headers = hostImage.PEHeaders;
            // HasMetadata must be false, because the host has to be native code, not a managed
            // image.
            if (hostImage.HasMetadata || headers.PEHeader is null || headers.CoffHeader.Machine != Machine.Amd64 ||
                headers.PEHeader.Magic != PEMagic.PE32Plus ||
                headers.CoffHeader.NumberOfSections is < 1 or > 96)
                throw Bad("A real Windows-x64 native apphost is required.");
            // Any certificate table is rejected, since the manifest is later required to run to
            // the very end of the file.
            if (headers.PEHeader.CertificateTableDirectory.Size != 0)
                throw Bad("Signed/trailing-certificate bundles are not this publish format.");
            hostHeaders = headers.PEHeader.SizeOfHeaders;
            if (hostHeaders is < 1 or > MaxHostBytes) throw Bad("Invalid host header span.");
            // hostHeaders ends as the largest of SizeOfHeaders and every section's raw end, which
            // is where the native image stops; e.g. sections ending at 0x400 and 0x1A000 give
            // 0x1A000. The checked sum throws OverflowException instead of wrapping.
            foreach (var section in headers.SectionHeaders)
            {
                if (section.PointerToRawData < 0 || section.SizeOfRawData < 0)
                    throw Bad("Negative PE section span.");
                hostHeaders = Math.Max(hostHeaders, checked(section.PointerToRawData + (long)section.SizeOfRawData));
            }
        }
        // The image must leave room for a payload after it and must fit in one array.
        if (hostHeaders > MaxHostBytes || hostHeaders >= stream.Length)
            throw Bad("Invalid apphost image span.");
        // The whole native image is kept in memory, because it is reused later to check that the
        // host names the entry DLL.
        var header = ReadBytes(stream, 0, checked((int)hostHeaders));

        var markers = 0;
        int markerOffset = -1;
        // Starting at 8 keeps the eight bytes before any match inside the array; a second match
        // anywhere aborts instead of choosing one.
        for (var i = 8; i <= header.Length - Signature.Length; i++)
            if (header.AsSpan(i, Signature.Length).SequenceEqual(Signature))
            {
                if (markers++ > 0) throw Bad("Duplicate bundle marker in the apphost image.");
                markerOffset = i;
            }
        // markerOffset stays -1 when nothing matched.
        if (markerOffset < 8)
            throw Bad("The actual apphost bundle marker is absent.");
        var headerOffset = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(markerOffset - 8, 8));
        // The manifest must start after the native image and leave at least 64 bytes, and the span
        // to end of file must fit MaxManifestBytes.
        if (headerOffset < hostHeaders || headerOffset > stream.Length - 64 || stream.Length - headerOffset > MaxManifestBytes)
            throw Bad("Invalid bundle header offset/size.");

        stream.Position = headerOffset;
        using var reader = new BinaryReader(stream, StrictUtf8, leaveOpen: true);
        // Major and minor version, four bytes each.
        if (reader.ReadUInt32() != 6 || reader.ReadUInt32() != 0)
            throw Bad("Only bundle version 6.0 is supported.");
        var count = reader.ReadInt32();
        if (count is < 1 or > MaxEntries) throw Bad("Invalid bundle entry count.");
        // ReadString caps the ID at 12 bytes, and the pattern then requires exactly 12 letters,
        // digits, underscores or hyphens.
        if (!Regex.IsMatch(ReadString(reader, 12), "\\A[A-Za-z0-9_-]{12}\\z"))
            throw Bad("Invalid deterministic bundle ID.");
        // These four values are cross-checked against the deps and runtimeconfig entries once the
        // entry table is read.
        var depsOffset = reader.ReadInt64();
        var depsSize = reader.ReadInt64();
        var configOffset = reader.ReadInt64();
        var configSize = reader.ReadInt64();
        if (reader.ReadUInt64() != 0)
            throw Bad("Extraction compatibility flags are not this publish format.");

        var entries = new List<Entry>(count);
        // Case-insensitive, so two paths that differ only in letter case count as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < count; i++)
        {
            var offset = reader.ReadInt64();
            var size = reader.ReadInt64();
            var compressed = reader.ReadInt64();
            var type = reader.ReadByte();
            var entryPath = ReadString(reader, 1024);
            // Type codes above 5 are refused; ValidPath blocks rooted, backslash,
            // reserved-character and dot-segment paths.
            if (type is > 5 || !ValidPath(entryPath) || !paths.Add(entryPath))
                throw Bad("Invalid, duplicate or traversing bundle path/type.");
            if (size <= 0 || offset < hostHeaders)
                throw Bad("Invalid payload range.");
            // A compressed length of 0 means the payload is stored raw; otherwise it may not
            // exceed the expanded size or MaxEntryBytes. Example: size 5000 with compressed 3000
            // occupies 3000 bytes, while compressed 6000 is rejected.
            if (compressed < 0 || (compressed != 0 && (compressed > size || compressed > MaxEntryBytes)))
                throw Bad("Invalid compressed payload length.");
            var stored = compressed == 0 ? size : compressed;
            // Every payload must end at or before the manifest start.
            if (offset + stored > headerOffset)
                throw Bad("Invalid payload range.");
            entries.Add(new Entry(offset, size, compressed, type, entryPath));
        }
        // The entry table must end exactly at end of file, so no bytes may follow the manifest.
        if (stream.Position != stream.Length)
            throw Bad("Truncated or unexpected trailing manifest bytes.");

        // Walking entries by offset, each must start at or after the previous one's end. Example:
        // an entry at 1000 storing 200 bytes raises the floor to 1200, so a next entry at 1150 is
        // rejected.
        var floor = hostHeaders;
        foreach (var item in entries.OrderBy(value => value.Offset))
        {
            if (item.Offset < floor)
                throw Bad("Overlapping payload spans.");
            floor = checked(item.Offset + item.StoredSize);
        }
        // The application entry is the single type-1 entry carrying one of the three allowed file
        // names.
        var executables = entries.Where(value => value.Type == 1 &&
            value.Path is "PCL_Max.dll" or "LivingPCL.dll" or "Plain Craft Launcher 2.dll").ToArray();
        if (executables.Length != 1)
            throw Bad("Exactly one original launcher entry assembly is required.");
        var entry = executables[0];
        // Drops the four-character .dll suffix so the configuration names share its stem, e.g.
        // X.dll gives X.deps.json and X.runtimeconfig.json.
        var stem = entry.Path[..^4];
        var dependencies = Unique(entries, stem + ".deps.json", 3);
        var runtimeConfig = Unique(entries, stem + ".runtimeconfig.json", 4);
        if (dependencies.Offset != depsOffset || dependencies.Size != depsSize ||
            runtimeConfig.Offset != configOffset || runtimeConfig.Size != configSize)
            throw Bad("Header configuration locations do not match their entries.");
        if (runtimeConfig.Size > MaxConfigBytes) throw Bad("Runtime configuration is too large.");
        // MaxDepth 16 limits nesting. A missing runtimeOptions throws KeyNotFoundException and a
        // non-string tfm throws InvalidOperationException, both of which IsLivingExecutable treats
        // as failure.
        using (var config = JsonDocument.Parse(ReadEntryPayload(stream, runtimeConfig), new JsonDocumentOptions { MaxDepth = 16 }))
        {
            var options = config.RootElement.GetProperty("runtimeOptions");
            if (!options.TryGetProperty("tfm", out var tfm) || tfm.GetString() != "net10.0" ||
                options.TryGetProperty("framework", out _))
                throw Bad("The payload must declare the supported NET10 runtime.");
            var hasIncluded = options.TryGetProperty("includedFrameworks", out var included);
            var hasNormal = options.TryGetProperty("frameworks", out var normal);
            // Both lists present or both absent fails; includedFrameworks is the list written for
            // self-contained output, frameworks the framework-dependent list that the messages
            // call slim.
            if (hasIncluded == hasNormal)
                throw Bad("The payload must declare exactly one runtime deployment mode.");
            var frameworks = hasIncluded ? included : normal;
            // Whichever list is used must contain the core runtime at major version 10; other
            // entries are checked only in the branch below.
            if (frameworks.ValueKind != JsonValueKind.Array ||
                !frameworks.EnumerateArray().Any(value => value.TryGetProperty("name", out var name) &&
                    name.GetString() == "Microsoft.NETCore.App" &&
                    value.TryGetProperty("version", out var version) &&
                    Version.TryParse(version.GetString(), out var parsed) && parsed.Major == 10))
                throw Bad("The payload requires NET10.");
            // For framework-dependent payloads every framework must have a unique name and a 10.0
            // version, and the names must be exactly the core and desktop runtimes, so an extra or
            // missing one fails.
            if (hasNormal)
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var value in frameworks.EnumerateArray())
                {
                    if (!value.TryGetProperty("name", out var name) || !names.Add(name.GetString() ?? "") ||
                        !value.TryGetProperty("version", out var version) ||
                        !Version.TryParse(version.GetString(), out var parsed) || parsed.Major != 10 || parsed.Minor != 0)
                        throw Bad("Unsupported slim runtime dependency.");
                }
                if (!names.SetEquals(["Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App"]))
                    throw Bad("Slim LF requires the NET10 WindowsDesktop runtime.");
            }
        }
        // The host image must contain the entry file name followed by a NUL byte, which ties this
        // host to this entry.
        var nativeReference = StrictUtf8.GetBytes(entry.Path + "\0");
        if (header.AsSpan().IndexOf(nativeReference) < 0)
            throw Bad("The apphost does not bind this entry DLL.");

        // Checked before ReadPayload inflates the entry into memory.
        if (entry.Size > MaxEntryBytes) throw Bad("Entry assembly exceeds the supported bound.");
        using var assemblyImage = new MemoryStream(ReadEntryPayload(stream, entry), false);
        using var pe = new PEReader(assemblyImage);
        // The NativeEntryPoint flag would make the CLI header's entry field an RVA to native code
        // instead of a method token.
        if (!pe.HasMetadata || pe.PEHeaders.CorHeader is null ||
            (pe.PEHeaders.CorHeader.Flags & CorFlags.NativeEntryPoint) != 0)
            throw Bad("The entry must be a real managed assembly.");
        var metadata = pe.GetMetadataReader();
        if (!metadata.IsAssembly) throw Bad("The entry is not an assembly.");
        var metadataAssembly = metadata.GetAssemblyDefinition();
        var assemblyName = metadata.GetString(metadataAssembly.Name);
        // Three names must agree: the assembly name, the bundle path without .dll, and the module
        // name, which must equal the path.
        if (!AllowedAssembly(assemblyName) ||
            entry.Path != assemblyName + ".dll" ||
            metadata.GetString(metadata.GetModuleDefinition().Name) != entry.Path)
            throw Bad("The entry identity/path does not belong to LF.");
        var entryPoint = pe.PEHeaders.CorHeader.EntryPointTokenOrRelativeVirtualAddress;
        // In a metadata token the top byte 0x06 selects the MethodDef table and the low 24 bits
        // give a 1-based row that must exist. Example: 0x06000003 names the third method
        // definition, so at least three must be present.
        if ((entryPoint & unchecked((int)0xff000000)) != 0x06000000 ||
            (entryPoint & 0x00ffffff) < 1 || (entryPoint & 0x00ffffff) > metadata.MethodDefinitions.Count)
            throw Bad("The actual entry DLL has no managed application entry point.");
        var entryMethod = metadata.GetMethodDefinition(
            MetadataTokens.MethodDefinitionHandle(entryPoint & 0x00ffffff));
        // The entry method must be static and must have a method body, shown by a nonzero RVA.
        if ((entryMethod.Attributes & System.Reflection.MethodAttributes.Static) == 0 ||
            entryMethod.RelativeVirtualAddress == 0)
            throw Bad("Invalid managed entry point.");

        string? product = null, fileVersion = null, productVersion = null;
        var hasNet10 = false;
        var hasFramework = false;
        // Only attributes whose constructor is referenced from another assembly's type get a name;
        // AttributeName returns empty for the rest, and those pass unchecked.
        foreach (var attributeHandle in metadataAssembly.GetCustomAttributes())
        {
            var attribute = metadata.GetCustomAttribute(attributeHandle);
            var name = AttributeName(metadata, attribute);
            if (name == "System.Runtime.CompilerServices.ReferenceAssemblyAttribute")
                throw Bad("Reference-only entry is not runnable.");
            if (name is "System.Reflection.AssemblyProductAttribute" or
                "System.Reflection.AssemblyFileVersionAttribute" or
                "System.Reflection.AssemblyInformationalVersionAttribute" or
                "System.Runtime.Versioning.TargetFrameworkAttribute")
            {
                var blob = metadata.GetBlobReader(attribute.Value);
                // Per ECMA-335 the blob starts with the prolog 0x0001, then the string argument,
                // then a two-byte count of named arguments; blobs over 512 bytes are refused.
                if (blob.RemainingBytes < 4 || blob.RemainingBytes > 512 ||
                    blob.ReadUInt16() != 1)
                    throw Bad("Invalid entry identity attribute.");
                var value = blob.ReadSerializedString();
                if (blob.RemainingBytes < 2) throw Bad("Truncated entry identity attribute data.");
                var named = blob.ReadUInt16();
                // Product and version attributes may carry no named arguments and no trailing
                // bytes, and each may appear at most once.
                if (name != "System.Runtime.Versioning.TargetFrameworkAttribute")
                {
                    if (value is null || named != 0 || blob.RemainingBytes != 0)
                        throw Bad("Invalid product/version metadata.");
                    if (name == "System.Reflection.AssemblyProductAttribute")
                    {
                        if (product is not null) throw Bad("Duplicate product metadata.");
                        product = value;
                    }
                    else if (name == "System.Reflection.AssemblyFileVersionAttribute")
                    {
                        if (fileVersion is not null) throw Bad("Duplicate file version metadata.");
                        fileVersion = value;
                    }
                    else
                    {
                        if (productVersion is not null) throw Bad("Duplicate product version metadata.");
                        productVersion = value;
                    }
                    continue;
                }
                if (hasFramework) throw Bad("Duplicate target framework metadata.");
                hasFramework = true;
                // TargetFramework may carry one named argument, which must be a property (0x54) of
                // type string (0x0E) named FrameworkDisplayName; its value is read and then
                // discarded.
                if (named > 1) throw Bad("Unexpected framework attribute properties.");
                if (named == 1 && (blob.RemainingBytes < 4 || blob.ReadByte() != 0x54 ||
                    blob.ReadByte() != 0x0e || blob.ReadSerializedString() != "FrameworkDisplayName"))
                    throw Bad("Unexpected framework attribute property.");
                if (named == 1) blob.ReadSerializedString();
                if (blob.RemainingBytes != 0) throw Bad("Trailing framework attribute data.");
                // Only this exact moniker sets hasNet10.
                hasNet10 = value == ".NETCoreApp,Version=v10.0";
            }
        }
        // File and informational versions may be absent; the product and the NET10 moniker may
        // not.
        if (product is null || !hasNet10)
            throw Bad("Missing actual NET10 entry product metadata.");
        return new Identity(
            assemblyName, product, metadataAssembly.Version, fileVersion, productVersion,
            entry.Path, headerOffset, entry.Offset, entry.Size, entry.StoredSize);
    }

    /// <summary>
    /// Seeks by the offsets stored in identity without validating again, so identity must come from
    /// Read on this same file; a size beyond int range throws OverflowException.
    /// </summary>
    internal static byte[] ReadEntryAssembly(string path, Identity identity)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadPayload(stream, identity.EntryOffset, identity.EntryStoredSize, checked((int)identity.EntrySize));
    }

    /// <summary>
    /// Runs the full Read validation first, then walks the manifest again only to find modulePath,
    /// matching the exact ordinal path with type 1.
    /// </summary>
    internal static byte[] ReadBundledAssembly(string path, string modulePath)
    {
        var identity = Read(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream, StrictUtf8, leaveOpen: true);
        stream.Position = identity.HeaderOffset;
        // Skips the 8-byte version pair, reads the count, skips the 12-byte ID, then jumps 40
        // bytes over the four configuration offset and size fields plus the flags field.
        reader.ReadUInt64();
        var count = reader.ReadInt32();
        ReadString(reader, 12);
        stream.Position = checked(stream.Position + 40);
        for (var i = 0; i < count; i++)
        {
            var offset = reader.ReadInt64();
            var size = reader.ReadInt64();
            var compressed = reader.ReadInt64();
            var type = reader.ReadByte();
            var entryPath = ReadString(reader, 1024);
            // Returns on the first match; when nothing matches, all count entry headers are read
            // before the throw below.
            if (type == 1 && entryPath == modulePath)
                return ReadPayload(stream, offset, compressed == 0 ? size : compressed, checked((int)size));
        }
        throw Bad("The requested managed bundle module is absent.");
    }

    private static byte[] ReadEntryPayload(FileStream file, Entry entry) =>
        ReadPayload(file, entry.Offset, entry.StoredSize, checked((int)entry.Size));

    /// <summary>
    /// Reads storedSize bytes at offset. When that equals expectedSize the bytes come back
    /// unchanged; otherwise they are inflated as raw Deflate data into exactly expectedSize bytes.
    /// </summary>
    private static byte[] ReadPayload(
        FileStream file, long offset, long storedSize, int expectedSize)
    {
        if (expectedSize <= 0 || expectedSize > MaxEntryBytes)
            throw Bad("Invalid bounded assembly payload size.");
        if (storedSize <= 0 || storedSize > MaxEntryBytes)
            throw Bad("Invalid bounded stored payload size.");
        var stored = ReadBytes(file, offset, checked((int)storedSize));
        if (storedSize == expectedSize) return stored;
        var output = new byte[expectedSize];
        using var memory = new MemoryStream(stored, false);
        using var inflate = new DeflateStream(memory, CompressionMode.Decompress);
        var read = 0;
        // A single Read may return fewer bytes than asked for, so the loop runs until the buffer
        // is full or the stream ends.
        while (read < expectedSize)
        {
            var count = inflate.Read(output, read, expectedSize - read);
            if (count == 0) break;
            read += count;
        }
        if (read != expectedSize)
            throw Bad("Compressed payload did not expand to its declared length.");
        // Any further byte after the buffer is full means the data expands beyond its declared
        // length.
        if (inflate.ReadByte() != -1)
            throw Bad("Compressed payload expanded beyond its declared length.");
        return output;
    }

    /// <summary>
    /// Matches the exact ordinal path and type and needs a single hit.
    /// </summary>
    private static Entry Unique(List<Entry> entries, string path, byte type)
    {
        var matches = entries.Where(value => value.Path == path && value.Type == type).ToArray();
        if (matches.Length != 1)
            throw Bad("Missing or duplicate application configuration.");
        return matches[0];
    }

    /// <summary>
    /// Accepts non-empty relative paths split by forward slashes, with no control or reserved
    /// characters and no empty, '.' or '..' segment, nor a segment ending in a space or a dot.
    /// Example: runtimes/win/a.dll passes; a//b.dll, ../a.dll and lib./a.dll fail.
    /// </summary>
    private static bool ValidPath(string path) =>
        path.Length > 0 && !path.StartsWith('/') && !path.Contains('\\') &&
        !path.Any(value => char.IsControl(value) || "<>:\"|?*".Contains(value)) &&
        path.Split('/').All(value => value.Length > 0 && value is not ("." or "..") &&
            !value.EndsWith(' ') && !value.EndsWith('.'));

    /// <summary>
    /// Decodes a 7-bit variable-length prefix, low bits first, then reads that many UTF-8 bytes.
    /// Example: the bytes 0x8C 0x01 give 12 + (1 &lt;&lt; 7) = 140.
    /// </summary>
    private static string ReadString(BinaryReader reader, int maximum)
    {
        var length = 0u;
        var shift = 0;
        byte group;
        do
        {
            if (shift == 35)
                throw Bad("Invalid string length prefix.");
            group = reader.ReadByte();
            // The fifth byte may use only its low three bits, which keeps the length below 2^31 so
            // the int cast holds, and which also ends the loop.
            if (shift == 28 && (group & 0xf8) != 0)
                throw Bad("Overflowed string length.");
            length |= (uint)(group & 0x7f) << shift;
            shift += 7;
        } while ((group & 0x80) != 0);
        // A zero final group after the first byte is a non-minimal encoding, e.g. 0x85 0x00 for 5,
        // and is rejected along with zero and over-maximum lengths.
        if (length == 0 || length > maximum || (shift > 7 && group == 0))
            throw Bad("Invalid bounded UTF8 path/string length.");
        var data = reader.ReadBytes(checked((int)length));
        // BinaryReader.ReadBytes returns a shorter array at end of stream instead of throwing.
        if (data.Length != length) throw new EndOfStreamException();
        return StrictUtf8.GetString(data);
    }

    /// <summary>
    /// ReadExactly throws EndOfStreamException if the file ends before the buffer is full.
    /// </summary>
    private static byte[] ReadBytes(FileStream stream, long offset, int size)
    {
        stream.Position = offset;
        var buffer = new byte[size];
        stream.ReadExactly(buffer);
        return buffer;
    }

    /// <summary>
    /// Yields a namespace-qualified name only when the constructor is a member reference on a type
    /// reference; constructors defined in this module or on generic instantiations yield an empty
    /// string.
    /// </summary>
    private static string AttributeName(MetadataReader reader, CustomAttribute attribute)
    {
        if (attribute.Constructor.Kind != HandleKind.MemberReference) return "";
        var parent = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
        if (parent.Kind != HandleKind.TypeReference) return "";
        var type = reader.GetTypeReference((TypeReferenceHandle)parent);
        return reader.GetString(type.Namespace) + "." + reader.GetString(type.Name);
    }

    /// <summary>
    /// Every rule failure shares this prefix and exception type, which IsLivingExecutable's filter
    /// catches.
    /// </summary>
    private static InvalidDataException Bad(string reason) =>
        new("Unsupported or invalid LF native update payload: " + reason);

    /// <summary>
    /// Version is the metadata assembly version; HeaderOffset and the Entry fields let the reading
    /// methods seek straight to the manifest and the entry payload.
    /// </summary>
    internal sealed record Identity(
        string? AssemblyName, string Product, Version Version,
        string? FileVersion, string? ProductVersion, string EntryPath,
        long HeaderOffset, long EntryOffset, long EntrySize, long EntryStoredSize);
    private sealed record Entry(long Offset, long Size, long Compressed, byte Type, string Path)
    {
        /// <summary>
        /// The number of bytes the payload occupies in the file.
        /// </summary>
        internal long StoredSize => Compressed != 0 ? Compressed : Size;
    }
}
