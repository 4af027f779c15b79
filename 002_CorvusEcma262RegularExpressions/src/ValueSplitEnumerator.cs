using System;
using System.Runtime.CompilerServices;

namespace Corvus.Ecma262.RegularExpressions
{
    /// <summary>
    /// The pieces of text between the matches of a pattern.
    /// </summary>
    public ref struct ValueSplitEnumerator
    {
        private readonly Regex regex;
        private readonly ReadOnlySpan<char> input;
        private int left;   // what is left of the limit, when there is one
        private int p;      // where the next piece starts
        private bool done;

        /// <summary>
        /// A count of 0 yields no pieces at all. A negative count never reaches 0 through the
        /// decrements, so the split has no limit.
        /// </summary>
        internal ValueSplitEnumerator(Regex regex, ReadOnlySpan<char> input, int count)
        {
            this.regex = regex;
            this.input = input;
            this.left = count;      // the limit, not a count of anything in hand
            this.p = 0;
            this.done = false;
            this.Current = default;
        }

        /// <summary>The piece that the last <see cref="MoveNext"/> produced.</summary>
        public ValueMatch Current { get; private set; }

        /// <summary>Returns this enumerator.</summary>
        public readonly ValueSplitEnumerator GetEnumerator() => this;

        /// <summary>Moves to the next piece.</summary>
        public bool MoveNext()
        {
            if (this.done || this.left == 0)  // a limit of 0 is no pieces at all
            {
                this.done = true;
                return false;
            }

            if (this.input.Length == 0)
            {
                // Empty input is no pieces when the pattern matches it at 0,
                // and one empty piece when it does not.
                this.done = true;
                // Only a match that begins at 0 counts. The match's length does not matter here.
                bool matchesAtStart = this.regex.TryMatchBounds(this.input, 0, true, out int from, out _) && from == 0;
                this.Current = new ValueMatch(0, 0);
                return !matchesAtStart;
            }

            // Past the end: the last piece has already been produced.
            if (this.p > this.input.Length)
            {
                this.done = true;
                return false;
            }

            // The search starts at p, and so does the earliest place a match may begin. The piece
            // is then the text from p up to index.
            bool any = this.regex.NextSplit(this.input, this.p, this.p, out int index, out int end);
            int start = this.p;

            // Everything up to the match is a piece — including an empty one,
            // when matches are back to back.
            this.Current = new ValueMatch(start, index - start);
            this.left--;
            // The next piece starts at the end of the match; with no match,
            // this was the last piece.
            this.p = any ? end : this.input.Length + 1;
            if (!any)
            {
                this.done = true;
            }

            return true;
        }
    }

    /// <summary>
    /// The pieces of text between the matches of a pattern, as byte offsets into
    /// UTF-8 input.
    /// </summary>
    public ref struct Utf8ValueSplitEnumerator
    {
        private readonly Regex regex;
        private readonly ReadOnlySpan<byte> input;
        private int left;   // what is left of the limit, when there is one
        private int p;      // where the next piece starts
        private bool done;

        /// <summary>
        /// Byte offsets are handled the same way as in ValueSplitEnumerator. A negative count is
        /// again no limit.
        /// </summary>
        internal Utf8ValueSplitEnumerator(Regex regex, ReadOnlySpan<byte> input, int count)
        {
            this.regex = regex;
            this.input = input;
            this.left = count;      // the limit, not a count of anything in hand
            this.p = 0;
            this.done = false;
            this.Current = default;
        }

        /// <summary>The piece that the last <see cref="MoveNext"/> produced.</summary>
        public ValueMatch Current { get; private set; }

        public readonly Utf8ValueSplitEnumerator GetEnumerator() => this;

        public bool MoveNext()
        {
            if (this.done || this.left == 0)
            {
                this.done = true;
                return false;
            }

            if (this.input.Length == 0)
            {
                this.done = true;
                // Empty input gives one empty piece unless the pattern matches at 0, as for
                // UTF-16.
                bool matchesAtStart = this.regex.TryMatchBounds(this.input, 0, true, out int from, out _) && from == 0;
                this.Current = new ValueMatch(0, 0);
                return !matchesAtStart;
            }

            if (this.p > this.input.Length)
            {
                this.done = true;
                return false;
            }

            bool any = this.regex.NextSplit(this.input, this.p, this.p, out int index, out int end);
            int start = this.p;
            this.Current = new ValueMatch(start, index - start);
            this.left--;
            // Moving past Length marks the last piece, so the next MoveNext returns false.
            this.p = any ? end : this.input.Length + 1;
            if (!any)
            {
                this.done = true;
            }

            return true;
        }
    }
}
