using System.Diagnostics.Tracing;
using System.Threading;

namespace Corvus.Ecma262.RegularExpressions
{
    /// <summary>The one-off events that EventSource is for.</summary>
    /// <remarks>
    /// An image that cannot be used is not used, and the pattern is compiled instead;
    /// this is where that is reported. <see cref="ImagesIgnored"/> counts every report,
    /// whether or not anything listens, and the polling counter publishes that count.
    /// </remarks>
    [EventSource(Name = "Corvus.Regex.Ecma262")]
    internal sealed class RegexEventSource : EventSource
    {
        /// <summary>The one instance, which is how EventSource intends to be written.</summary>
        public static readonly RegexEventSource Log = new RegexEventSource();

        /// <summary>
        /// Read through Interlocked so that the 64-bit count is never seen half-written by the
        /// polling counter's thread.
        /// </summary>
        private long imagesIgnored;
        private PollingCounter? ignoredCounter;

        private RegexEventSource()
        {
        }

        /// <summary>How many compiled images have been ignored, whether or not anything listens.</summary>
        public long ImagesIgnored => Interlocked.Read(ref this.imagesIgnored);

        /// <summary>Reports a compiled image that was ignored, and why.</summary>
        /// <param name="reason">The reason, as its numeric value.</param>
        /// <param name="reasonName">That reason, in words.</param>
        [Event(1, Level = EventLevel.Warning, Message = "A compiled image was ignored ({1}); the pattern was compiled instead.")]
        public void ImageIgnored(int reason, string reasonName)
        {
            // First, because ImagesIgnored must count every report, and an
            // EventSource that is not enabled writes nothing.
            Interlocked.Increment(ref this.imagesIgnored);

            // Checked so that an EventSource with no listener does no formatting or boxing for the
            // write.
            if (this.IsEnabled())
            {
                // The arguments go in the order of the Message's placeholders, so {1} is the
                // reason in words.
                this.WriteEvent(1, reason, reasonName);
            }
        }

        protected override void OnEventCommand(EventCommandEventArgs command)
        {
            // The counter is created once, on the first Enable.
            if (command.Command == EventCommand.Enable && this.ignoredCounter is null)
            {
                // The counter reads ImagesIgnored, so it publishes the count from every report,
                // including those made before anything enabled the source.
                this.ignoredCounter = new PollingCounter("images-ignored", this, () => this.ImagesIgnored)
                {
                    DisplayName = "Compiled images ignored"
                };
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The counter is disposed before the base, and the field is cleared, so a second
            // Dispose does nothing more to it.
            this.ignoredCounter?.Dispose();
            this.ignoredCounter = null;
            base.Dispose(disposing);
        }
    }
}
