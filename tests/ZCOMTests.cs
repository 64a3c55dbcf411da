/*
 * Tests ZCOM against a pseudo-terminal pair created by socat. xUnit builds a new instance for each
 * test, so each test gets a fresh temp folder, its own socat process linking A and B there, and a
 * 9600-baud SerialPort on B. Events queued by the handlers are read back to check states and
 * messages, which carry the port path as their code. Dispose stops any job on A before it closes
 * B, kills socat and deletes the folder.
 */
namespace ASPCOMUtils.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Each test runs against its own virtual null-modem pair from socat: the component opens
    /// end A, the test plays the device at end B.
    /// </summary>
    public class ZCOMTests : IDisposable
    {
        private readonly ZCOM com = new ZCOM();
        private readonly Events events = new Events();
        /// <summary>
        /// A per-instance folder keeps the link paths distinct between tests.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("zcom").FullName;
        private readonly string a;
        private readonly SerialPort b;
        private readonly Process socat;

        public ZCOMTests()
        {
            com.ПринятьСообщение += events.OnMessage;
            com.ОбработатьСостояние += events.OnState;
            a = Path.Combine(folder, "A");
            var bPath = Path.Combine(folder, "B");
            // Raw mode without echo, so what one end writes reaches the other without being echoed
            // back; link= names the two ptys A and B.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={bPath}");
            var until = DateTime.UtcNow.AddSeconds(10);
            // socat creates the links asynchronously, so this polls every 50 ms for up to 10 s; if
            // the links never appear, the loop just ends and Open below fails.
            while (!(File.Exists(a) && File.Exists(bPath)) && DateTime.UtcNow < until)
            {
                Thread.Sleep(50);
            }
            // The 10 s ReadTimeout makes ReadChar throw instead of hanging if nothing is sent.
            b = new SerialPort(bPath, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 10000 };
            b.Open();
        }

        public void Dispose()
        {
            // Runs even when the test never connected or has already stopped the job.
            com.ОстановитьЗадание(a);
            b.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CheckIsTrueOnlyForAnExistingPort()
        {
            Assert.True(com.ПроверитьСоединение(a));
            // A path inside the folder that socat never created.
            Assert.False(com.ПроверитьСоединение(Path.Combine(folder, "missing")));
        }

        [Fact]
        public void ExchangesDataUntilStopped()
        {
            Assert.True(com.ПодключитьсяДляОбменаДанными(a));
            Assert.Equal(("CONNECTED", a), events.State("CONNECTED"));
            // The expected text has two hex digits per byte, so three bytes give six characters,
            // and the assertion expects the last byte, written as 0xFF, to be reported as 3F.
            b.Write(new byte[] { 0x41, 0x42, 0xFF }, 0, 3);
            var hex = "";
            // Loops because the bytes may arrive split over several messages, each of which must
            // carry the port path as its code.
            while (hex.Length < 6)
            {
                var message = events.NextMessage();
                Assert.Equal(a, message.Item2);
                hex += message.Item1;
            }
            Assert.Equal("41423F", hex);

            Assert.True(com.ОтправитьКод("CODE1", a));
            var read = new StringBuilder();
            // ReadChar returns one character at a time, so this reads until the five characters of
            // CODE1 are in.
            while (read.Length < 5)
            {
                read.Append((char)b.ReadChar());
            }
            Assert.Equal("CODE1", read.ToString());

            com.ОстановитьЗадание(a);
            Assert.Equal(("CLOSED", a), events.State("CLOSED"));
        }

        [Fact]
        public void RefusesDuplicateClosedAndMissingPorts()
        {
            // Sending to a port that is not connected returns false.
            Assert.False(com.ОтправитьКод("X", a));
            Assert.True(com.ПодключитьсяДляОбменаДанными(a));
            // A second connect to the same port is refused and reported as DUPLICATE, with the
            // port as the code.
            Assert.False(com.ПодключитьсяДляОбменаДанными(a));
            Assert.Equal(("DUPLICATE", a), events.State("DUPLICATE"));
            var missing = Path.Combine(folder, "missing");
            // A nonexistent path fails with an ERROR state.
            Assert.False(com.ПодключитьсяДляОбменаДанными(missing));
            Assert.Equal(("ERROR", missing), events.State("ERROR"));
        }
    }
}
