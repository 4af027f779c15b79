/*
 * Wraps a pooled array for buffers longer than MaxLength, leaving shorter ones to the caller.
 */
using System.Buffers;

namespace Corvus.Ecma262.RegularExpressions;

internal static class StackBuffer
{
    public const int MaxLength = 256;

    public readonly struct Pooled<T> : IDisposable
    {
        private readonly T[]? array;
        private readonly int length;

        public Pooled(int length)
        {
            // Rent may hand back a longer array, so length is kept to slice Span down to the
            // requested size.
            this.array = length > MaxLength ? ArrayPool<T>.Shared.Rent(length) : null;
            this.length = length;
        }

        /// <summary>
        /// For lengths up to MaxLength no array exists and Span is empty.
        /// </summary>
        public Span<T> Span => this.array is null ? default! : this.array.AsSpan(0, this.length);

        public void Dispose()
        {
            T[]? a = this.array;
            if (a is not null)
            {
                ArrayPool<T>.Shared.Return(a);
            }
        }
    }
}
