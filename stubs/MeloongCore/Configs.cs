// Replacement for the outside library MeloongCore.
using System.IO;
using System.Text.Json;

namespace MeloongCore;

public delegate void RefEditor<T>(ref T value);

public static class Configs
{
    public static ConfigItem<ConcurrentList<Java>?> JavaList { get; } = new("JavaList", null);
}

public class ConfigItem<T>(string key, T defaultValue)
{
    private readonly object Gate = new();
    private bool Loaded;
    private T Current = defaultValue;

    public string FilePath => System.IO.Path.Combine(Paths.Base, "PCL", "Configs", key + ".json");
    public event Action<T>? Changed;

    public T Value
    {
        get { lock (Gate) { Load(); return Current; } }
        set => Edit((ref T old) => old = value);
    }

    public void Edit(RefEditor<T> edit)
    {
        T result;
        lock (Gate)
        {
            Load();
            edit(ref Current);
            result = Current;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current));
        }
        Changed?.Invoke(result);
    }

    private void Load()
    {
        if (Loaded) return;
        Loaded = true;
        if (File.Exists(FilePath)) Current = JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath))!;
    }
}
