using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PCLCS;
using static PCL.ModBase;
using static PCL.ModLoader;

namespace PCL;

public static partial class ModMinecraft
{
    internal class McFolder
    {
        internal enum Types { Original, Vanilla, Custom }
        public string Name { get; set; } = "";
        public string Location { get; set; } = "";
        public Types Type { get; set; }
    }

    internal static List<McFolder> McFolderList = [];
    private static string? _McFolderSelected;
    internal static string McFolderSelected
    {
        get => _McFolderSelected ?? McFolderList.FirstOrDefault()?.Location ?? Slash(Path.Combine(PathExe, ".minecraft"));
        set => _McFolderSelected = Slash(value);
    }

    private static string Slash(string Folder) => Folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

    /// <summary>LaunchFolders：“名称>路径|…”。</summary>
    internal static readonly LoaderTask<int, int> McFolderListLoader = new("Minecraft Folder List", Loader =>
    {
        var List = new List<McFolder>();
        void Add(string Name, string Folder, McFolder.Types Type)
        {
            Folder = Slash(Folder);
            if (Directory.Exists(Folder) && !List.Any(F => string.Equals(F.Location, Folder, StringComparison.OrdinalIgnoreCase)))
                List.Add(new McFolder { Name = Name, Location = Folder, Type = Type });
        }
        Add("当前文件夹", Path.Combine(PathExe, ".minecraft"), McFolder.Types.Original);
        Add("官方启动器文件夹", Path.Combine(Paths.AppData, ".minecraft"), McFolder.Types.Vanilla);
        foreach (var Item in Settings.Get<string>("LaunchFolders").Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var Parts = Item.Split('>', 2);
            if (Parts.Length == 2) Add(Parts[0], Parts[1], McFolder.Types.Custom);
        }
        McFolderList = List;
        LegacyResourceRecycleCleanup.Schedule(List.Select(F => F.Location));
    });

    public enum McInstanceCardType { Auto, Hidden, Star, API, OriginalLike, Rubbish, Fool, Error }

    internal static McInstance? McInstanceSelected;
    internal static bool McInstanceListForceRefresh;
    internal static Dictionary<McInstanceCardType, List<McInstance>> McInstanceList = [];

    internal static readonly LoaderTask<string, int> McInstanceListLoader = new("Minecraft Instance List", Loader =>
    {
        var Result = new Dictionary<McInstanceCardType, List<McInstance>>();
        string Versions = Path.Combine(Loader.Input ?? McFolderSelected, "versions");
        if (Directory.Exists(Versions))
            foreach (var Folder in Directory.GetDirectories(Versions))
            {
                if (Loader.IsCanceled) return;
                var Instance = new McInstance(Folder).Load();
                var Type = Instance.DisplayType;
                if (!Result.TryGetValue(Type, out var List)) Result[Type] = List = [];
                List.Add(Instance);
            }
        McInstanceList = Result;
        McInstanceListForceRefresh = false;
        if (McInstanceSelected != null && !Result.Values.Any(L => L.Any(I => I.PathVersion == McInstanceSelected.PathVersion))) McInstanceSelected = null;
    });

    public class McInstance
    {
        public enum McInstanceState { Original, Error }

        public string PathVersion { get; }
        public string Name { get; }
        public McInstanceState State { get; private set; }

        public McInstance(string PathOrName)
        {
            if (!Path.IsPathRooted(PathOrName)) PathOrName = Path.Combine(McFolderSelected, "versions", PathOrName);
            PathVersion = Slash(PathOrName);
            Name = Path.GetFileName(PathVersion.TrimEnd(Path.DirectorySeparatorChar));
        }

        public string PathMinecraft => Slash(Path.GetFullPath(Path.Combine(PathVersion, "..", "..")));

        public string PathIndie => InstanceCloner.Service.Isolated(this) ? PathVersion : PathMinecraft;

        private JObject? _JsonObject;
        public JObject JsonObject
        {
            get
            {
                if (_JsonObject != null) return _JsonObject;
                string File = Path.Combine(PathVersion, Name + ".json");
                if (!System.IO.File.Exists(File)) throw new FileNotFoundException($"未找到版本 {Name} 的 json 文件", File);
                return _JsonObject = JObject.Parse(System.IO.File.ReadAllText(File));
            }
        }

        private McVersion? _Version;
        public McVersion Version => _Version ??= ReadVersion();
        private McVersion ReadVersion()
        {
            try { return McVersion.FromJson(JsonObject); }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"读取版本 {Name} 的信息失败");
                return new McVersion();
            }
        }

        public McInstance Load()
        {
            try
            {
                _JsonObject = null;
                _Version = null;
                _ = JsonObject;
                State = McInstanceState.Original;
            }
            catch (Exception ex)
            {
                State = McInstanceState.Error;
                Logger.Warn(ex, $"读取实例 {Name} 失败");
            }
            return this;
        }

        public string Config => Path.Combine(PathVersion, "PCL", "Setup.ini");

        public DateTime ReleaseTime
        {
            get
            {
                try { return (DateTime?)JsonObject["releaseTime"] ?? DateTime.MinValue; }
                catch { return DateTime.MinValue; }
            }
        }

        public JObject? JsonVersion
        {
            get
            {
                try
                {
                    using var Jar = System.IO.Compression.ZipFile.OpenRead(Path.Combine(PathVersion, Name + ".jar"));
                    var Entry = Jar.GetEntry("version.json");
                    if (Entry == null) return null;
                    using var Reader = new StreamReader(Entry.Open());
                    return JObject.Parse(Reader.ReadToEnd());
                }
                catch { return null; }
            }
        }

        public string VersionDisplayName() =>
            string.Join(", ", Version.ModLoaderVersions.Select(Pair => $"{Pair.Key} {Pair.Value}").Prepend(Version.VanillaName));

        public McInstanceCardType DisplayType
        {
            get
            {
                int Saved = Settings.Get<int>("VersionDisplayType", this);
                if (Saved != 0) return (McInstanceCardType)Saved;
                if (State == McInstanceState.Error) return McInstanceCardType.Error;
                if (Version.IsFool) return McInstanceCardType.Fool;
                return Version.ModLoaders != ModLoaders.None ? McInstanceCardType.API : McInstanceCardType.OriginalLike;
            }
        }

        public void ResetSettingsCache()
        {
            Settings.ClearInstanceCache(this);
            _JsonObject = null;
            _Version = null;
        }
    }

    /// <summary>快照锁可共存，完整锁独占；RedoableWorker 的锁在其停止后释放。</summary>
    internal static class McInstanceLock
    {
        private sealed record Hold(object Owner, string Folder, bool Snapshot);
        private static readonly List<Hold> Holds = [];

        private static string Key(string Folder) => Path.GetFullPath(Folder).TrimEnd('\\', '/').ToLowerInvariant();

        internal static bool TryAcquire(object Owner, string Folder) => Acquire(Owner, Folder, false);
        internal static bool TryAcquireSnapshot(object Owner, string Folder) => Acquire(Owner, Folder, true);

        private static bool Acquire(object Owner, string Folder, bool Snapshot)
        {
            string Target = Key(Folder);
            lock (Holds)
            {
                if (Holds.Any(H => H.Folder == Target && !ReferenceEquals(H.Owner, Owner) && (!Snapshot || !H.Snapshot))) return false;
                bool First = !Holds.Any(H => ReferenceEquals(H.Owner, Owner));
                Holds.Add(new Hold(Owner, Target, Snapshot));
                if (First && Owner is RedoableWorker Worker) Worker.Stopped += () => Release(Owner);
            }
            return true;
        }

        internal static void Release(object Owner)
        {
            lock (Holds) Holds.RemoveAll(H => ReferenceEquals(H.Owner, Owner));
        }

        internal static bool IsAnyLocked { get { lock (Holds) return Holds.Count > 0; } }

        internal static bool IsLocked(string Folder)
        {
            string Target = Key(Folder);
            lock (Holds) return Holds.Any(H => H.Folder == Target);
        }

        internal static bool IsLocked(McInstance Instance) => IsLocked(Instance.PathVersion);

        internal static bool BlocksNavigation(McInstance Instance) => Instance != null && IsLocked(Instance);
    }

    internal sealed record McLibToken(string Name, string LocalPath);

    internal static List<McLibToken> McLibListGet(McInstance Instance, bool IncludeInherited)
    {
        var Result = new List<McLibToken>();
        var Seen = new HashSet<string>();
        McInstance? Current = Instance;
        while (Current != null)
        {
            foreach (var Library in Current.JsonObject["libraries"] as JArray ?? [])
            {
                string? Name = (string?)Library["name"];
                if (Name == null || !Seen.Add(Name)) continue;
                var Parts = Name.Split(':');
                if (Parts.Length < 3) continue;
                string File = $"{Parts[1]}-{Parts[2]}{(Parts.Length > 3 ? "-" + Parts[3] : "")}.jar";
                Result.Add(new(Name, Path.Combine(Instance.PathMinecraft, "libraries", Path.Combine(Parts[0].Split('.')), Parts[1], Parts[2], File)));
            }
            string? Parent = (string?)Current.JsonObject["inheritsFrom"];
            Current = IncludeInherited && Parent != null && Directory.Exists(Path.Combine(Instance.PathMinecraft, "versions", Parent))
                ? new McInstance(Path.Combine(Instance.PathMinecraft, "versions", Parent)) : null;
        }
        return Result;
    }

    internal static string FilterUserName(string Text)
    {
        string User = Environment.UserName;
        return string.IsNullOrEmpty(User) || User.Length < 2 ? Text : Text.Replace(User, new string('*', User.Length));
    }

    internal static string FilterAccessToken(string Text) =>
        Regex.Replace(Text, @"(?<=--accessToken\s+)\S+|ey[\w-]{10,}\.[\w-]{10,}\.[\w-]+", "*****");
}
