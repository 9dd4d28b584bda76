// Replacement for the outside library MeloongCore, written from the launcher's calls.
using System.Collections;

namespace MeloongCore;

/// <summary>A list whose every operation holds one lock; enumeration walks a snapshot.</summary>
public class ConcurrentList<T> : IList<T>
{
    private readonly List<T> Items;
    private readonly object Gate = new();

    public ConcurrentList() => Items = [];
    public ConcurrentList(IEnumerable<T> items) => Items = [.. items];

    public T this[int index]
    {
        get { lock (Gate) return Items[index]; }
        set { lock (Gate) Items[index] = value; }
    }

    public int Count
    {
        get { lock (Gate) return Items.Count; }
    }

    public bool IsReadOnly => false;

    public void Add(T item) { lock (Gate) Items.Add(item); }
    public void Clear() { lock (Gate) Items.Clear(); }
    public bool Contains(T item) { lock (Gate) return Items.Contains(item); }
    public void CopyTo(T[] array, int arrayIndex) { lock (Gate) Items.CopyTo(array, arrayIndex); }
    public int IndexOf(T item) { lock (Gate) return Items.IndexOf(item); }
    public void Insert(int index, T item) { lock (Gate) Items.Insert(index, item); }
    public bool Remove(T item) { lock (Gate) return Items.Remove(item); }
    public void RemoveAt(int index) { lock (Gate) Items.RemoveAt(index); }

    public List<T> ToList() { lock (Gate) return [.. Items]; }

    public IEnumerator<T> GetEnumerator() => ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
