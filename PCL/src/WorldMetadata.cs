namespace PCL;

/// <summary>
/// World metadata support.  Wraps the Core's world metadata reader with the
/// resource-store containment boundary (the world folder lives inside the instance folder).
/// </summary>
internal sealed class WorldMetadata {
    internal string Name;
    internal DateTime LastPlayedUtc;
    internal string VersionName;
    internal int? DataVersion;
    internal int? GameMode;
    internal int? Difficulty;
    internal bool? Hardcore;
    internal bool? AllowCommands;
    internal bool? WasModded;
    internal bool? Snapshot;
    internal long? Seed;
    internal int? SpawnX;
    internal int? SpawnY;
    internal int? SpawnZ;
    internal long? DayTime;
    internal long? Time;

    /// <summary>
    /// Same reader as ReadDetails, but with the Details flag off.
    /// </summary>
    internal static WorldMetadata Read(string Folder) {
        return ReadCore(Folder, false);
    }

    /// <summary>The detailed view of the world metadata.</summary>
    internal static WorldMetadata ReadDetails(string Folder) {
        return ReadCore(Folder, true);
    }

    /// <summary>
    /// Returns null when the Core reader yields no info, so callers of Read and ReadDetails must
    /// handle null.
    /// </summary>
    private static WorldMetadata? ReadCore(string Folder, bool Details) {
        // Each file the Core opens goes through InstanceResourceStore.EnsureWithin with its name,
        // keeping reads inside the instance folder.
        PCLCS.WorldMetadataInfo? Info = PCLCS.WorldMetadataFiles.Read(Folder, Details, (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName));
        return Info == null ? null : new WorldMetadata {
            Name = Info.Name,
            LastPlayedUtc = Info.LastPlayedUtc,
            VersionName = Info.VersionName,
            DataVersion = Info.DataVersion,
            GameMode = Info.GameMode,
            Difficulty = Info.Difficulty,
            Hardcore = Info.Hardcore,
            AllowCommands = Info.AllowCommands,
            WasModded = Info.WasModded,
            Snapshot = Info.Snapshot,
            Seed = Info.Seed,
            SpawnX = Info.SpawnX,
            SpawnY = Info.SpawnY,
            SpawnZ = Info.SpawnZ,
            DayTime = Info.DayTime,
            Time = Info.Time,
        };
    }

    /// <summary>Pre-rendered description line of the world, built by the Core.</summary>
    internal static string Describe(string Folder) {
        // Uses the same containment check as ReadCore, and warnings from the Core go to the
        // launcher log.
        return PCLCS.WorldMetadataFiles.Describe(Folder, (Root, FileName) => InstanceResourceStore.EnsureWithin(Root, FileName), (ErrorValue, Message) => Logger.Warn(ErrorValue, Message));
    }
}
