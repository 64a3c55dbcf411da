/*
 * Runs one of two demos chosen by the first argument. With "term" it connects a ZTerm to SERVER
 * and PORT under an optional CODE; with "com" it connects a ZCOM to the serial port named PORT.
 * Both branches wire the same two console handlers, print the results of the check and connect
 * calls, and then read standard input. Term only waits for input to end, while com sends each
 * input line as a code. When input ends, each branch stops its job, and term then waits up to five
 * seconds for the CLOSED state that the shared event signals.
 */
namespace ASPCOMUtils.Example
{
    using System;
    using System.Threading;

    /// <summary>
    /// Does a COM host's part: creates a component, prints each event that it raises with its
    /// code, calls its methods and stops the job when standard input ends.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set by the state handler on CLOSED; only the term branch waits on it.
        /// </summary>
        private static readonly ManualResetEventSlim closed = new ManualResetEventSlim();

        private static void ПринятьСообщение(object message, object code)
        {
            Console.WriteLine($"ПринятьСообщение: {message} ({code})");
        }

        private static void ОбработатьСостояние(object message, object code)
        {
            Console.WriteLine($"ОбработатьСостояние: {message} ({code})");
            // A null message casts to null and simply fails this comparison.
            if ((string)message == "CLOSED")
            {
                closed.Set();
            }
        }

        public static int Main(string[] args)
        {
            // Accepts exactly "term SERVER PORT" or "term SERVER PORT CODE" with a numeric port,
            // so "term host x" fails TryParse and falls through to the usage line.
            if (args.Length >= 3 && args.Length <= 4 && args[0] == "term" && Int32.TryParse(args[2], out var port))
            {
                // The same code given to connect is used later to stop the job, so both calls must
                // match.
                var code = args.Length == 4 ? args[3] : "";
                var term = new ZTerm();
                term.ПринятьСообщение += ПринятьСообщение;
                term.ОбработатьСостояние += ОбработатьСостояние;
                Console.WriteLine("ПроверитьСоединение: " + term.ПроверитьСоединение(args[1], port));
                Console.WriteLine("ПодключитьсяДляСбораДанных: " + term.ПодключитьсяДляСбораДанных(args[1], port, code));
                // Blocks until standard input ends and ignores what it reads, while events keep
                // printing.
                Console.In.ReadToEnd();
                term.ОстановитьЗадание(code);
                // Returns after CLOSED or after five seconds, whichever comes first; the result is
                // ignored and the exit code is 0 either way.
                closed.Wait(TimeSpan.FromSeconds(5));
                return 0;
            }
            // The single port name both opens the port and is the key for sending and stopping.
            if (args.Length == 2 && args[0] == "com")
            {
                var com = new ZCOM();
                com.ПринятьСообщение += ПринятьСообщение;
                com.ОбработатьСостояние += ОбработатьСостояние;
                Console.WriteLine("ПроверитьСоединение: " + com.ПроверитьСоединение(args[1]));
                Console.WriteLine("ПодключитьсяДляОбменаДанными: " + com.ПодключитьсяДляОбменаДанными(args[1]));
                string line;
                // ReadLine returns null at end of input, which ends the loop.
                while ((line = Console.ReadLine()) != null)
                {
                    Console.WriteLine("ОтправитьКод: " + com.ОтправитьКод(line, args[1]));
                }
                com.ОстановитьЗадание(args[1]);
                return 0;
            }
            // Any other argument shape ends here with exit code 2.
            Console.Error.WriteLine("usage: dotnet run --project example -- term SERVER PORT [CODE] | com PORT");
            return 2;
        }
    }
}
