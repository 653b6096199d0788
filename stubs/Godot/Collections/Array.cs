// Stands in for the Godot engine: the typed array a node's children come back in.
using System.Collections;

namespace Godot.Collections;

public sealed class Array<T> : IEnumerable<T>
{
    private readonly List<T> _items;

    internal Array(IEnumerable<T> items) => _items = new List<T>(items);

    public int Count => _items.Count;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
