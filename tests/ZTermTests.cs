/*
 * Tests ZTerm against a loopback TcpListener on a port the OS picks, with one listener for each
 * test instance. Send accepts the component's connection and writes text to it, and the tests then
 * read back state and message events, which carry the job code. Together they cover the check
 * call, line-by-line collection, stopping, a terminal that hangs up, duplicate, unknown and
 * unreachable codes, and a handler that throws.
 */
namespace ASPCOMUtils.Tests
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using Xunit;

    public class ZTermTests
    {
        private readonly ZTerm term = new ZTerm();
        private readonly Events events = new Events();
        /// <summary>
        /// Port 0 lets the OS choose a free port, which is read back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly int port;

        public ZTermTests()
        {
            term.ПринятьСообщение += events.OnMessage;
            term.ОбработатьСостояние += events.OnState;
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Send(string text)
        {
            // Blocks until the component connects, so it must follow the connect call; the client
            // and writer are not disposed here.
            var writer = new StreamWriter(listener.AcceptTcpClient().GetStream());
            writer.Write(text);
            writer.Flush();
        }

        [Fact]
        public void CheckIsTrueOnlyWhileListening()
        {
            // Only a started listener is needed here, with no Accept.
            Assert.True(term.ПроверитьСоединение("127.0.0.1", port));
            listener.Stop();
            // After Stop nothing listens on the port, so the check returns false.
            Assert.False(term.ПроверитьСоединение("127.0.0.1", port));
        }

        [Fact]
        public void CollectsEachLineUntilStopped()
        {
            Assert.True(term.ПодключитьсяДляСбораДанных("127.0.0.1", port, "T1"));
            // Each newline-ended line is expected as one message, without its newline, carrying
            // the job code.
            Send("first\nsecond\n");
            Assert.Equal(("CONNECTED", "T1"), events.State("CONNECTED"));
            Assert.Equal(("first", "T1"), events.NextMessage());
            Assert.Equal(("second", "T1"), events.NextMessage());
            term.ОстановитьЗадание("T1");
            Assert.Equal(("CLOSED", "T1"), events.State("CLOSED"));
        }

        [Fact]
        public void ConnectionClosedByTheTerminalFreesItsCode()
        {
            Assert.True(term.ПодключитьсяДляСбораДанных("127.0.0.1", port, "T1"));
            // Accepting and closing at once plays a terminal that hangs up; after CLOSED the code
            // T1 must be free, so the second connect succeeds.
            listener.AcceptTcpClient().Close();
            Assert.Equal(("CLOSED", "T1"), events.State("CLOSED"));
            Assert.True(term.ПодключитьсяДляСбораДанных("127.0.0.1", port, "T1"));
        }

        [Fact]
        public void RefusesDuplicateUnreachableAndUnknownCodes()
        {
            Assert.True(term.ПодключитьсяДляСбораДанных("127.0.0.1", port, "A"));
            // Reusing a running code is refused and reported as DUPLICATE.
            Assert.False(term.ПодключитьсяДляСбораДанных("127.0.0.1", port, "A"));
            Assert.Equal(("DUPLICATE", "A"), events.State("DUPLICATE"));
            term.ОстановитьЗадание("B");
            // Stopping an unknown code is expected to give a WRONG CODE message that lists the
            // running code A, with B as the event's code.
            Assert.Equal(("WRONG CODE: A", "B"), events.State(s => s.StartsWith("WRONG CODE")));
            listener.Stop();
            // With the listener stopped, the connect fails and reports ERROR under the code it was
            // given.
            Assert.False(term.ПодключитьсяДляСбораДанных("127.0.0.1", port, "C"));
            Assert.Equal(("ERROR", "C"), events.State("ERROR"));
        }

        [Fact]
        public void ThrowingHandlerGivesAppError()
        {
            // Delegates run in the order they were added, so events.OnMessage still queues the
            // line before this one throws.
            term.ПринятьСообщение += (message, code) => throw new InvalidDataException("bad line");
            Assert.True(term.ПодключитьсяДляСбораДанных("127.0.0.1", port, "X"));
            Send("line\n");
            // The exception is expected back as a state starting with "APP ERROR:", holding its
            // text and the job code.
            var state = events.State(s => s.StartsWith("APP ERROR:"));
            Assert.Contains("bad line", state.Item1);
            Assert.Equal("X", state.Item2);
        }
    }
}
