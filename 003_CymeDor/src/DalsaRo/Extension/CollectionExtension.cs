using System.Collections;

namespace DalsaRo.Extension;

public static class CollectionExtension
{
    /// <summary>True for null or for a string or collection with no elements.</summary>
    public static bool IsNullOrEmpty(this IEnumerable value)
    {
        return value == null || !value.GetEnumerator().MoveNext();
    }
}
