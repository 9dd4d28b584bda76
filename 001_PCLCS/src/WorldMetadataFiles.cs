using System;

namespace PCLCS
{
    /// <summary>Reads a world's level.dat.</summary>
    internal static class WorldMetadataFiles
    {
        /// <summary>Null when the world cannot be read; every file opened goes through ensureWithin(root, fileName).</summary>
        public static WorldMetadataInfo? Read(string folder, bool details, Action<string, string> ensureWithin) => throw new NotImplementedException();

        /// <summary>One readable line about the world; problems go to warn.</summary>
        public static string Describe(string folder, Action<string, string> ensureWithin, Action<Exception, string> warn) => throw new NotImplementedException();
    }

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
