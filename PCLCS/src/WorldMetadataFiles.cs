/*
 * Reads a world folder's level.dat, which is gzip-compressed NBT, and turns its Data compound into
 * a WorldMetadataInfo. Read and Describe both call Parse: Read returns null on any failure, and
 * Describe turns the result into one display line or reports the failure through warn. Parse
 * checks the path with the caller's ensureWithin before opening the file, decodes the whole tree
 * with ReadTag, and then picks known keys out through a typed Get helper. ReadBig, ReadInt and
 * ReadString turn the big-endian NBT values into host values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PCLCS
{
    /// <summary>Reads a world's level.dat.</summary>
    internal static class WorldMetadataFiles
    {
        /// <summary>Null when the world cannot be read; every file opened goes through ensureWithin(root, fileName).</summary>
        public static WorldMetadataInfo? Read(string folder, bool details, Action<string, string> ensureWithin)
        {
            // Every exception ends up as null here, so callers cannot tell the causes apart: one
            // from ensureWithin, a missing file, bad gzip data or an unexpected tag layout.
            try { return Parse(folder, details, ensureWithin); }
            catch (Exception) { return null; }
        }

        /// <summary>One readable line about the world; problems go to warn.</summary>
        public static string Describe(string folder, Action<string, string> ensureWithin, Action<Exception, string> warn)
        {
            try
            {
                // details must be true here, because Parse fills GameMode and Hardcore only in the
                // detailed pass.
                var info = Parse(folder, true, ensureWithin);
                // GameType 0 to 3 maps to the four mode names; a missing key gives null, which
                // falls to the unknown-mode label like any other number.
                var mode = info.GameMode switch { 0 => "生存", 1 => "创造", 2 => "冒险", 3 => "旁观", _ => "未知模式" };
                // A true hardcore flag replaces the mode name, and LastPlayedUtc is converted to
                // local time for display.
                return $"{info.Name}，{(info.Hardcore == true ? "极限" : mode)}，{info.VersionName}，最后游玩于 {info.LastPlayedUtc.ToLocalTime():yyyy/MM/dd HH:mm}";
            }
            catch (Exception ex)
            {
                warn(ex, "读取存档信息失败：" + folder);
                return "无法读取存档信息";
            }
        }

        private static WorldMetadataInfo Parse(string folder, bool details, Action<string, string> ensureWithin)
        {
            // The check runs before the file is opened, so a refused path throws here and nothing
            // is read.
            ensureWithin(folder, "level.dat");
            // Disposing the reader also closes the gzip stream and the file under it; a level.dat
            // that is not gzip-compressed fails on the first read.
            using var reader = new BinaryReader(new GZipStream(File.OpenRead(Path.Combine(folder, "level.dat")), CompressionMode.Decompress));
            // An NBT file starts with one tag id, and 10 is the compound id that ReadTag handles.
            if (reader.ReadByte() != 10) throw new InvalidDataException("level.dat 的根标签不是复合标签");
            ReadString(reader);
            // The whole root payload is decoded before the Data entry is taken; a missing Data
            // throws KeyNotFoundException, and a value that is not a compound throws
            // InvalidCastException.
            var data = (Dictionary<string, object?>)((Dictionary<string, object?>)ReadTag(reader, 10)!)["Data"]!;
            // Gives null when the compound is null, the key is absent, or the value is null (as
            // for a skipped array). Otherwise Convert.ChangeType converts it: a byte tag holding 1
            // becomes true for Get<bool>, and a list or compound value throws.
            T? Get<T>(Dictionary<string, object?>? tag, string key) where T : struct =>
                tag != null && tag.TryGetValue(key, out var value) && value != null ? (T)Convert.ChangeType(value, typeof(T)) : null;
            var version = data.GetValueOrDefault("Version") as Dictionary<string, object?>;
            // The name falls back to the folder's last path segment, which is empty when folder
            // ends in a separator. A missing LastPlayed gives the Unix epoch in UTC; 86400000
            // gives one day after it.
            var info = new WorldMetadataInfo
            {
                Name = data.GetValueOrDefault("LevelName") as string ?? Path.GetFileName(folder),
                LastPlayedUtc = DateTime.UnixEpoch.AddMilliseconds(Get<long>(data, "LastPlayed") ?? 0),
                VersionName = version?.GetValueOrDefault("Name") as string ?? ""
            };
            // With details false, every field from DataVersion on stays null.
            if (!details) return info;
            info.DataVersion = Get<int>(data, "DataVersion");
            info.GameMode = Get<int>(data, "GameType");
            info.Difficulty = Get<int>(data, "Difficulty");
            info.Hardcore = Get<bool>(data, "hardcore");
            info.AllowCommands = Get<bool>(data, "allowCommands");
            info.WasModded = Get<bool>(data, "WasModded");
            info.Snapshot = Get<bool>(version, "Snapshot");
            // The seed comes from WorldGenSettings when that compound has one, else from
            // RandomSeed; with neither it stays null.
            info.Seed = Get<long>(data.GetValueOrDefault("WorldGenSettings") as Dictionary<string, object?>, "seed") ?? Get<long>(data, "RandomSeed");
            info.SpawnX = Get<int>(data, "SpawnX");
            info.SpawnY = Get<int>(data, "SpawnY");
            info.SpawnZ = Get<int>(data, "SpawnZ");
            info.DayTime = Get<long>(data, "DayTime");
            info.Time = Get<long>(data, "Time");
            return info;
        }

        private static byte[] ReadBig(BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes(count);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // length is checked here.
            if (bytes.Length < count) throw new EndOfStreamException();
            // NBT numbers are big-endian, so they are reversed on little-endian hosts before
            // BitConverter reads them; 00 00 01 00 becomes 256.
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        private static int ReadInt(BinaryReader reader) => BitConverter.ToInt32(ReadBig(reader, 4));
        /// <summary>
        /// The UTF-8 bytes follow a 2-byte unsigned length. ReadBytes is used directly here, so a
        /// truncated string comes back shorter instead of failing.
        /// </summary>
        private static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes(BitConverter.ToUInt16(ReadBig(reader, 2))));

        /// <summary>NBT payload by tag id: compounds become dictionaries, lists become lists, arrays are skipped (null).</summary>
        private static object? ReadTag(BinaryReader reader, byte type)
        {
            switch (type)
            {
                case 1: return reader.ReadSByte();
                case 2: return BitConverter.ToInt16(ReadBig(reader, 2));
                case 3: return ReadInt(reader);
                case 4: return BitConverter.ToInt64(ReadBig(reader, 8));
                case 5: return BitConverter.ToSingle(ReadBig(reader, 4));
                case 6: return BitConverter.ToDouble(ReadBig(reader, 8));
                case 7: case 11: case 12:
                    // Arrays are skipped by element size: a byte array of 5 skips 5 bytes, an int
                    // array of 3 skips 12 and a long array of 3 skips 24. A negative count makes
                    // ReadBytes throw.
                    reader.ReadBytes(ReadInt(reader) * (type == 7 ? 1 : type == 11 ? 4 : 8));
                    return null;
                case 8: return ReadString(reader);
                case 9:
                    var itemType = reader.ReadByte();
                    var list = new List<object?>();
                    // All elements share the one id read above. A count of zero or less gives an
                    // empty list without reading any element, so an empty list whose element id is
                    // 0 never reaches the default case.
                    for (int i = ReadInt(reader); i > 0; i--) list.Add(ReadTag(reader, itemType));
                    return list;
                case 10:
                    var compound = new Dictionary<string, object?>();
                    // Each entry is a tag id, then a name, then the payload, until a 0 id ends the
                    // compound; a repeated name keeps its last value.
                    for (byte child; (child = reader.ReadByte()) != 0;) compound[ReadString(reader)] = ReadTag(reader, child);
                    return compound;
                // Id 0 only ends a compound, so reaching here with it, or with an id above 12,
                // stops the parse.
                default: throw new InvalidDataException("未知的 NBT 标签：" + type);
            }
        }
    }

    /// <summary>
    /// Fields from DataVersion on are null when Parse ran without details or when level.dat lacks
    /// the key.
    /// </summary>
    internal class WorldMetadataInfo
    {
        public string Name { get; set; } = "";
        public DateTime LastPlayedUtc { get; set; }
        public string VersionName { get; set; } = "";
        public int? DataVersion { get; set; }
        public int? GameMode { get; set; }
        public int? Difficulty { get; set; }
        public bool? Hardcore { get; set; }
        public bool? AllowCommands { get; set; }
        public bool? WasModded { get; set; }
        public bool? Snapshot { get; set; }
        public long? Seed { get; set; }
        public int? SpawnX { get; set; }
        public int? SpawnY { get; set; }
        public int? SpawnZ { get; set; }
        public long? DayTime { get; set; }
        public long? Time { get; set; }
    }
}
