namespace ASPCOMUtils.Tests
{
    using System;
    using System.Collections.Concurrent;
    using Xunit;

    /// <summary>
    /// Does the host's part for a test: its two handlers queue each event, and the test takes them
    /// with a timeout, since events arrive on other threads.
    /// </summary>
    public sealed class Events
    {
        private readonly BlockingCollection<(string, string)> states = new BlockingCollection<(string, string)>();
        private readonly BlockingCollection<(string, string)> messages = new BlockingCollection<(string, string)>();

        public void OnMessage(object message, object code)
        {
            messages.Add(((string)message, (string)code));
        }

        public void OnState(object message, object code)
        {
            states.Add(((string)message, (string)code));
        }

        public (string, string) NextMessage()
        {
            return Next(messages, e => true);
        }

        /// <summary>
        /// Skips states until one whose text fits; messages and states from other threads may
        /// come in any order.
        /// </summary>
        public (string, string) State(Func<string, bool> fits)
        {
            return Next(states, e => fits(e.Item1));
        }

        public (string, string) State(string text)
        {
            return State(s => s == text);
        }

        private static (string, string) Next(BlockingCollection<(string, string)> queue, Func<(string, string), bool> fits)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (queue.TryTake(out var e, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (fits(e))
                {
                    return e;
                }
            }
            Assert.Fail("no such event within 10 s");
            return default;
        }
    }
}
