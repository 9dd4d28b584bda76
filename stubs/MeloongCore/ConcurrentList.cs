// Replacement for the outside library MeloongCore.
using System.Collections;

namespace MeloongCore;

public class ConcurrentList<T>(IEnumerable<T> items) : IList<T>
{
    private readonly List<T> Items = [.. items];

    public ConcurrentList() : this([]) { }

    public T this[int index]
    {
        get { lock (Items) return Items[index]; }
        set { lock (Items) Items[index] = value; }
    }

    public int Count { get { lock (Items) return Items.Count; } }
    public bool IsReadOnly => false;
    public void Add(T item) { lock (Items) Items.Add(item); }
    public void Clear() { lock (Items) Items.Clear(); }
    public bool Contains(T item) { lock (Items) return Items.Contains(item); }
    public void CopyTo(T[] array, int arrayIndex) { lock (Items) Items.CopyTo(array, arrayIndex); }
    public int IndexOf(T item) { lock (Items) return Items.IndexOf(item); }
    public void Insert(int index, T item) { lock (Items) Items.Insert(index, item); }
    public bool Remove(T item) { lock (Items) return Items.Remove(item); }
    public void RemoveAt(int index) { lock (Items) Items.RemoveAt(index); }
    public List<T> ToList() { lock (Items) return [.. Items]; }
    public IEnumerator<T> GetEnumerator() => ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
