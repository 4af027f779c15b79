using System;
using System.Globalization;

namespace Corvus.Ecma262.RegularExpressions
{
    /// <summary>
    /// A match ran longer than its timeout, or needed more backtracking memory than its limit.
    /// </summary>
    public sealed class RegexMatchTimeoutException : TimeoutException
    {
        /// <summary>
        /// The same type covers both limits. The memory flag chooses the message and sets
        /// ExceededMemory, and the timeout is still recorded either way.
        /// </summary>
        public RegexMatchTimeoutException(string pattern, TimeSpan matchTimeout, bool memory)
            : base(memory
                ? "The match needed more backtracking memory than its limit."
                : "The match ran for longer than its timeout of " + matchTimeout.ToString() + ".")
        {
            this.Pattern = pattern;
            this.MatchTimeout = matchTimeout;
            this.ExceededMemory = memory;
        }

        /// <summary>The pattern that was being matched.</summary>
        public string Pattern { get; }

        /// <summary>The timeout the match ran against.</summary>
        public TimeSpan MatchTimeout { get; }

        /// <summary>Whether it was the memory limit, rather than the time, that stopped the match.</summary>
        public bool ExceededMemory { get; }
    }

    /// <summary>
    /// An ECMAScript pattern could not be read.
    /// </summary>
    public sealed class RegexParseException(string reason, int offset)
        : ArgumentException(reason + " at offset " + offset.ToString(CultureInfo.InvariantCulture))
    {
        /// <summary>What was wrong with the pattern.</summary>
        public string Reason { get; } = reason;

        /// <summary>Where it went wrong, in the pattern.</summary>
        public int Offset { get; } = offset;
    }

    /// <summary>
    /// A regular expression pattern is too long or too deeply nested to be read.
    /// </summary>
    public sealed class RegexPatternTooLargeException : ArgumentException
    {
        public RegexPatternTooLargeException(string message, string limit, bool read)
            : base(message)
        {
            this.Limit = limit;
            this.Read = read;
        }

        /// <summary>
        /// The limit is also used as the message, and Read is false.
        /// </summary>
        public RegexPatternTooLargeException(string limit)
            : this(limit, limit, false)
        {
        }

        /// <summary>
        /// Which limit stopped it.
        /// </summary>
        public string Limit { get; }

        /// <summary>
        /// Whether the pattern was being read when the limit was reached.
        /// </summary>
        public bool Read { get; }
    }
}
