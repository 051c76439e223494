namespace System.Runtime.CompilerServices;

/// <summary>The range slice of an array (data[..n]), which net48's RuntimeHelpers lacks.</summary>
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
