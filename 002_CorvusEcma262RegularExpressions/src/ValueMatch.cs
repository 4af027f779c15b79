using System;

namespace Corvus.Ecma262.RegularExpressions
{
    /// <summary>
    /// Where a match, or a piece of split input, is: an offset and a length.
    /// </summary>
    public readonly struct ValueMatch : System.IEquatable<ValueMatch>
    {
        internal ValueMatch(int index, int length)
        {
            this.Index = index;
            this.Length = length;
        }

        /// <summary>Where it starts.</summary>
        public int Index { get; }

        /// <summary>How many elements of the input it spans.</summary>
        public int Length { get; }

        public static bool operator ==(ValueMatch left, ValueMatch right) => left.Equals(right);
        public static bool operator !=(ValueMatch left, ValueMatch right) => !left.Equals(right);

        public bool Equals(ValueMatch other) => this.Index == other.Index && this.Length == other.Length;
        public override bool Equals(object? obj) => obj is ValueMatch other && this.Equals(other);
        /// <summary>
        /// Equal matches give equal hashes. Index 2 and length 3 give 794 ^ 3 = 793.
        /// </summary>
        public override int GetHashCode() => (this.Index * 397) ^ this.Length;
    }

    /// <summary>
    /// Where a capture is: an offset and a length.
    /// </summary>
    public readonly struct ValueCapture : System.IEquatable<ValueCapture>
    {
        internal ValueCapture(int index, int length)
        {
            this.Index = index;
            this.Length = length;
        }

        /// <summary>Where the capture starts, or <c>-1</c> when the group did not take part.</summary>
        public int Index { get; }

        /// <summary>How many characters it spans.</summary>
        public int Length { get; }

        /// <summary><see langword="true"/> when the group took part in the match.</summary>
        public bool Success => this.Index >= 0;

        public static bool operator ==(ValueCapture left, ValueCapture right) => left.Equals(right);
        public static bool operator !=(ValueCapture left, ValueCapture right) => !left.Equals(right);

        public bool Equals(ValueCapture other) => this.Index == other.Index && this.Length == other.Length;
        public override bool Equals(object? obj) => obj is ValueCapture other && this.Equals(other);
        /// <summary>
        /// A capture that did not take part has Index -1. All such captures with the same length
        /// are equal.
        /// </summary>
        public override int GetHashCode() => (this.Index * 397) ^ this.Length;
    }

    /// <summary>
    /// The matches of a pattern in UTF-16 input, walked in turn.
    /// </summary>
    public ref struct ValueMatchEnumerator
    {
        private readonly Regex regex;
        private readonly ReadOnlySpan<char> input;
        private readonly Span<ValueCapture> captures;
        private readonly bool resumes;
        private readonly bool simple;
        private MatchState? state;
        private ScanCursor cursor;
        private CandidateScan scan;
        private int next;
        private bool done;

        internal ValueMatchEnumerator(Regex regex, ReadOnlySpan<char> input, int startAt)
            : this(regex, input, startAt, default)
        {
        }

        internal ValueMatchEnumerator(Regex regex, ReadOnlySpan<char> input, int startAt, Span<ValueCapture> captures)
        {
            this.regex = regex;
            this.input = input;
            this.captures = captures;
            // Resuming is only used when no captures are asked for, because a resumed scan yields
            // bounds alone.
            this.resumes = captures.Length == 0 && regex.ResumesEmitted;

            // When only the bounds are wanted and the pattern needs no state
            // for them, each step is TrySimpleBounds.
            this.simple = captures.Length == 0 && regex.BoundsWithoutState;
            this.state = null;
            this.cursor = default;
            this.scan = default;
            this.next = startAt;
            this.done = false;
            this.Current = default;
        }

        /// <summary>The match, positioned on by <see cref="MoveNext"/>.</summary>
        public ValueMatch Current { get; private set; }

        public readonly ValueMatchEnumerator GetEnumerator() => this;

        public bool MoveNext()
        {
            // Next may equal Length, since an empty match at the very end is still a match.
            if (this.done || this.next > this.input.Length)
            {
                this.done = true;
                return false;
            }

            int index, end;
            if (this.captures.Length != 0)
            {
                if (this.state is null)
                {
                    // The state is fetched once, on the first capture match, and reused for every
                    // later step.
                    this.state = MatchState.Current();
                }

                if (!this.regex.TryMatchCaptures(
                        this.state, ref this.cursor, this.input, this.next, this.captures, out ValueMatch current))
                {
                    this.done = true;
                    return false;
                }

                index = current.Index;
                end = index + current.Length;
            }
            else if (this.simple)
            {
                if (!this.regex.TrySimpleBounds(this.input, this.next, out index, out end))
                {
                    this.done = true;
                    return false;
                }
            }
            else if (this.resumes && this.scan.Kind == CandidateScan.Emitted)
            {
                if (!this.regex.TryResumeEmitted(this.state, ref this.cursor, ref this.scan, this.input, this.next, out index, out end))
                {
                    this.done = true;
                    return false;
                }
            }
            else if (!this.regex.TryMatchBounds(this.state ?? (this.state = MatchState.Current()), ref this.cursor, ref this.scan, this.input, this.next, out index, out end))
            {
                this.done = true;
                return false;
            }

            this.Current = new ValueMatch(index, end - index);

            // Always advances: a non-empty match continues at its end, an empty
            // match where AdvanceAfterEmptyMatch says.
            this.next = end > index ? end : this.regex.AdvanceAfterEmptyMatch(this.input, end);

            return true;
        }
    }

    /// <summary>
    /// The matches of a pattern in UTF-8 input, walked in turn, as byte offsets.
    /// </summary>
    public ref struct Utf8ValueMatchEnumerator
    {
        private readonly Regex regex;
        private readonly ReadOnlySpan<byte> input;
        private readonly Span<ValueCapture> captures;
        private readonly bool resumes;
        private readonly bool simple;
        private MatchState? state;
        private ScanCursor cursor;
        private CandidateScan scan;
        private int next;
        private bool done;

        internal Utf8ValueMatchEnumerator(Regex regex, ReadOnlySpan<byte> input, int startAt)
            : this(regex, input, startAt, default)
        {
        }

        internal Utf8ValueMatchEnumerator(Regex regex, ReadOnlySpan<byte> input, int startAt, Span<ValueCapture> captures)
        {
            this.regex = regex;
            this.input = input;
            this.captures = captures;
            // The choice of resuming is the same as for UTF-16. Offsets are bytes throughout.
            this.resumes = captures.Length == 0 && regex.ResumesEmitted;

            // The same choice of TrySimpleBounds as the UTF-16 type.
            this.simple = captures.Length == 0 && regex.BoundsWithoutState;
            this.state = null;
            this.cursor = default;
            this.scan = default;
            this.next = startAt;
            this.done = false;
            this.Current = default;
        }

        /// <summary>The match, positioned on by <see cref="MoveNext"/> — byte offsets into the UTF-8 input.</summary>
        public ValueMatch Current { get; private set; }

        public readonly Utf8ValueMatchEnumerator GetEnumerator() => this;

        /// <summary>Moves to the next match.</summary>
        public bool MoveNext()
        {
            if (this.done || this.next > this.input.Length)
            {
                this.done = true;
                return false;
            }

            int index, end;
            if (this.captures.Length != 0)
            {
                if (this.state is null)
                {
                    this.state = MatchState.Current();
                }

                if (!this.regex.TryMatchCaptures(
                        this.state, ref this.cursor, this.input, this.next, this.captures, out ValueMatch current))
                {
                    this.done = true;
                    return false;
                }

                index = current.Index;
                end = index + current.Length;
            }
            else if (this.simple)
            {
                if (!this.regex.TrySimpleBounds(this.input, this.next, out index, out end))
                {
                    this.done = true;
                    return false;
                }
            }
            else if (this.resumes && this.scan.Kind == CandidateScan.Emitted)
            {
                if (!this.regex.TryResumeEmitted(this.state, ref this.cursor, ref this.scan, this.input, this.next, out index, out end))
                {
                    this.done = true;
                    return false;
                }
            }
            else if (!this.regex.TryMatchBounds(this.state ?? (this.state = MatchState.Current()), ref this.cursor, ref this.scan, this.input, this.next, out index, out end))
            {
                this.done = true;
                return false;
            }

            this.Current = new ValueMatch(index, end - index);

            // Always advances: a non-empty match continues at its end, an empty
            // match where AdvanceAfterEmptyMatch says.
            this.next = end > index ? end : this.regex.AdvanceAfterEmptyMatch(this.input, end);

            return true;
        }
    }
}
