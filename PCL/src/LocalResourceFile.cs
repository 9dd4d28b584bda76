/*
 * Local resource file wrapper that adds a content fingerprint, computed from the whole file each
 * time it is read.
 */
namespace PCL;

internal class LocalResourceFile : PCLCS.LocalResourceFileData<ResourceProject, ResourceVersion>
{
    public LocalResourceFile(string Path) => this.Path = Path;

    /// <summary>CurseForge's fingerprint of the file: MurmurHash2 of its bytes without whitespace.</summary>
    public uint CurseForgeHash
    {
        get
        {
            // The whole file is read on every access of the property.
            var Data = File.ReadAllBytes(Path).Where(Value => Value is not (9 or 10 or 13 or 32)).ToArray();
            const uint M = 0x5bd1e995;
            // The seed is 1 XORed with the filtered length, so the same bytes at different lengths
            // start from different states.
            uint Hash = 1 ^ (uint)Data.Length;
            var i = 0;
            for (; i + 4 <= Data.Length; i += 4)
            {
                var K = BitConverter.ToUInt32(Data, i) * M;
                // With operator precedence this is (Hash * M) XOR ((K XOR (K >> 24)) * M).
                Hash = Hash * M ^ (K ^ K >> 24) * M;
            }
            if (Data.Length > i)
            {
                // Leftover bytes after the 4-byte blocks are folded in at shifts 0, 8 and 16.
                // Example: 7 filtered bytes give one block at i = 0, and then bytes 4, 5 and 6 are
                // shifted by 0, 8 and 16.
                for (var j = Data.Length - 1; j >= i; j--) Hash ^= (uint)Data[j] << 8 * (j - i);
                Hash *= M;
            }
            Hash = (Hash ^ Hash >> 13) * M;
            return Hash ^ Hash >> 15;
        }
    }
}
