/*
 * Reinterprets memory as another element type without copying, for span views and element
 * references.
 */
namespace App.Search;

internal static class UnsafeSpans {
    /// <summary>
    /// Views length TTo elements starting at buffer's address; nothing checks that they fit inside
    /// buffer.
    /// </summary>
    internal static System.ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length) {
        return System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan<TTo>(
            in System.Runtime.CompilerServices.Unsafe.As<TFrom, TTo>(
                ref System.Runtime.CompilerServices.Unsafe.AsRef<TFrom>(in buffer)), length);
    }
    /// <summary>
    /// Returns a reference to the index-th TTo from source's address, with no range check.
    /// </summary>
    internal static ref TTo ElementRef<TFrom, TTo>(ref TFrom source, int index) {
        return ref System.Runtime.CompilerServices.Unsafe.Add(
            ref System.Runtime.CompilerServices.Unsafe.As<TFrom, TTo>(ref source), index);
    }
}
