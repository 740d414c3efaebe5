using System.Collections;

namespace App.Search;

/// <summary>An array seen as a sequence.</summary>
public sealed class ArrayEnumerable<T>(T[] items) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
