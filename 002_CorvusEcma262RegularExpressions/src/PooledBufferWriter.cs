using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions
{
    /// <summary>An <see cref="IBufferWriter{T}"/> over memory taken from a pool.</summary>
    /// <remarks>
    /// <para>
    /// A thread keeps the writer it last released, and <see cref="Rent"/> hands that one
    /// out again; a buffer larger than the most that is kept goes back to the pool on
    /// <see cref="Release"/>.
    /// </para>
    /// <para>
    /// The buffer is the pool's, so it is never cleared: text that must outlive the
    /// writer must be copied out first.
    /// </para>
    /// </remarks>
    internal sealed class PooledBufferWriter<T> : IBufferWriter<T>, IDisposable
    {
        /// <summary>The largest buffer that is kept once the writer is released.</summary>
        private const int MostKept = 64 * 1024;

        /// <summary>
        /// There is one kept writer per thread, so Rent and Release need no locking. A writer that
        /// is still rented must not be released twice.
        /// </summary>
        [ThreadStatic]
        private static PooledBufferWriter<T>? kept;
        private T[] buffer;
        private int written;

        /// <summary>A buffer to write <paramref name="capacity"/> elements or more into.</summary>
        public PooledBufferWriter(int capacity) =>
            this.buffer = ArrayPool<T>.Shared.Rent(Math.Max(capacity, 16));

        /// <summary>How many elements have been written.</summary>
        public int WrittenLength => this.written;

        /// <summary>A writer over the last request's buffer, when it was kept.</summary>
        /// <remarks>
        /// Takes the writer that <see cref="Release"/> left on this thread, emptied and grown to
        /// <paramref name="capacity"/>, or makes a new one when there is none.
        /// </remarks>
        public static PooledBufferWriter<T> Rent(int capacity)
        {
            var writer = kept;
            if (writer is null)
            {
                return new(capacity);
            }

            kept = null;
            // Text from the earlier use stays in the buffer. Setting written to 0 is the only
            // thing that hides it.
            writer.written = 0;
            writer.Ensure(capacity);
            return writer;
        }

        /// <summary>Hands this writer back for the thread's next <see cref="Rent"/>.</summary>
        /// <remarks>
        /// A buffer of more than MostKept elements goes back to the pool rather than being kept.
        /// </remarks>
        public void Release()
        {
            this.written = 0;

            // Above 64 * 1024 elements the array goes back to the pool, and the kept writer holds
            // an empty array until Ensure grows it.
            if (this.buffer.Length > MostKept)
            {
                ArrayPool<T>.Shared.Return(this.buffer);
                this.buffer = Array.Empty<T>();
            }

            // Any writer already kept on this thread is replaced and left to the collector. Its
            // array is not returned to the pool.
            kept = this;
        }

        public ReadOnlySpan<T> WrittenSpan
            => this.buffer.AsSpan(0, this.written);

        /// <summary>Moves the write position forward, over elements already held in the buffer.</summary>
        public void Advance(int count) => this.written += count;

        /// <summary>Returns a region to write at least <paramref name="sizeHint"/> elements into.</summary>
        public Memory<T> GetMemory(int sizeHint = 0)
        {
            this.Ensure(sizeHint);
            return this.buffer.AsMemory(this.written);
        }

        /// <summary>Returns a region to write at least <paramref name="sizeHint"/> elements into.</summary>
        public Span<T> GetSpan(int sizeHint = 0)
        {
            this.Ensure(sizeHint);
            return this.buffer.AsSpan(this.written);
        }

        /// <summary>Returns the buffer to the pool.</summary>
        /// <remarks>
        /// Anything handed out before this is garbage afterwards.
        /// </remarks>
        public void Dispose()
        {
            var buffer = this.buffer;
            // The field is swapped for an empty array before the return, so a second Dispose never
            // returns the same array twice.
            this.buffer = Array.Empty<T>();
            if (buffer.Length != 0)
            {
                ArrayPool<T>.Shared.Return(buffer);
            }
        }

        /// <summary>The characters written so far, when the element type is a character.</summary>
        public override string ToString()
            => typeof(T) == typeof(char)
                ? new(Unsafe.As<char[]>(this.buffer), 0, this.written)
                : base.ToString() ?? string.Empty;

        private void Ensure(int sizeHint)
        {
            // A hint of 0 still asks for at least one free element, which is how IBufferWriter
            // treats a zero hint.
            int need = Math.Max(sizeHint, 1);
            if (this.buffer.Length - this.written >= need)
            {
                return;
            }

            // The buffer at least doubles. For example, 16 held with 10 written and a need of 40
            // rents max(32, 50) = 50.
            var larger = ArrayPool<T>.Shared.Rent(Math.Max(this.buffer.Length * 2, this.written + need));
            this.buffer.AsSpan(0, this.written).CopyTo(larger);
            // The empty array left by Release or Dispose is not the pool's, so it is never
            // returned.
            if (this.buffer.Length != 0)
            {
                ArrayPool<T>.Shared.Return(this.buffer);
            }

            this.buffer = larger;
        }
    }
}
