using System.ComponentModel;
using System.Threading;

namespace Corvus.Ecma262.RegularExpressions
{
    /// <summary>
    /// Marks a method or property that returns a <see cref="Regex"/>
    /// compiled at build time.
    /// </summary>
    [System.AttributeUsage(
        System.AttributeTargets.Method | System.AttributeTargets.Property,
        AllowMultiple = false,
        Inherited = false)]
    public sealed class GeneratedRegexAttribute : System.Attribute
    {
        /// <summary>
        /// Initializes a generated regex for <paramref name="pattern" />.
        /// </summary>
        /// <param name="pattern">The regular expression pattern.</param>
        public GeneratedRegexAttribute(string pattern)
            : this(pattern, RegexFlags.None, Timeout.Infinite)
        {
        }

        /// <summary>
        /// Initializes a generated regex for <paramref name="pattern" />
        /// with <paramref name="flags" />.
        /// </summary>
        /// <param name="pattern">The regular expression pattern.</param>
        /// <param name="flags">The regular expression flags.</param>
        public GeneratedRegexAttribute(string pattern, RegexFlags flags)
            : this(pattern, flags, Timeout.Infinite)
        {
        }

        /// <summary>
        /// Initializes a generated regex for <paramref name="pattern" />
        /// with <paramref name="flags" /> and a match timeout.
        /// </summary>
        /// <param name="pattern">The regular expression pattern.</param>
        /// <param name="flags">The regular expression flags.</param>
        /// <param name="matchTimeoutMilliseconds">The match timeout, in milliseconds.</param>
        public GeneratedRegexAttribute(string pattern, RegexFlags flags, int matchTimeoutMilliseconds)
        {
            // Through this constructor FlagsText stays null. That is how a caller tells typed
            // flags from flags given as text.
            this.Pattern = pattern;
            this.Flags = flags;
            this.MatchTimeoutMilliseconds = matchTimeoutMilliseconds;
        }

        /// <summary>
        /// Initializes a generated regex for <paramref name="pattern" />
        /// with JavaScript <paramref name="flags" /> text.
        /// </summary>
        /// <param name="pattern">The regular expression pattern.</param>
        /// <param name="flags">The JavaScript regular expression flags.</param>
        public GeneratedRegexAttribute(string pattern, string flags)
            : this(pattern, flags, Timeout.Infinite)
        {
        }

        /// <summary>
        /// Initializes a generated regex for <paramref name="pattern" />
        /// with <paramref name="flags" /> and a match timeout.
        /// </summary>
        /// <param name="pattern">The regular expression pattern.</param>
        /// <param name="flags">The JavaScript regular expression flags.</param>
        /// <param name="matchTimeoutMilliseconds">The match timeout, in milliseconds.</param>
        public GeneratedRegexAttribute(string pattern, string flags, int matchTimeoutMilliseconds)
        {
            this.Pattern = pattern;
            this.FlagsText = flags;
            // The text is parsed here, at construction, so Flags and FlagsText always agree.
            // Whatever ParseFlags does with bad text happens at this point.
            this.Flags = Regex.ParseFlags(flags);
            this.MatchTimeoutMilliseconds = matchTimeoutMilliseconds;
        }

        /// <summary>Gets the pattern.</summary>
        public string Pattern { get; }

        /// <summary>Gets the ECMAScript regular expression flags.</summary>
        public RegexFlags Flags { get; }

        /// <summary>Gets the JavaScript regular expression flags text when it was supplied.</summary>
        public string? FlagsText { get; }

        /// <summary>Gets the match timeout in milliseconds, or <see cref="Timeout.Infinite" />.</summary>
        public int MatchTimeoutMilliseconds { get; }

        /// <summary>Gets or sets the Unicode edition.</summary>
        public RegexEdition Edition { get; set; }

        /// <summary>Gets or sets the Unicode General Category table version.</summary>
        public RegexUnicodeVersion UnicodeVersion { get; set; }
    }
}
