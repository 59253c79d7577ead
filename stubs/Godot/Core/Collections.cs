// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

public sealed class Array : IList<Variant>, IReadOnlyList<Variant>
{
    private readonly List<Variant> _items = new();

    public Array() { }
    public Array(IEnumerable<Variant> items) { _items.AddRange(items); }

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public Error Resize(int newSize)
    {
        if (newSize < 0) return Error.InvalidParameter;
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }

    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IList<T>, IReadOnlyList<T>
{
    private readonly List<T> _items = new();

    public Array() { }
    public Array(IEnumerable<T> items) { _items.AddRange(items); }

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    private readonly Dictionary<Variant, Variant> _items = new();

    public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
    public int Count => _items.Count;
    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
    public bool Remove(Variant key) => _items.Remove(key);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
