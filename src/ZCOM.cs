/*
 * Manages serial ports for COM clients, keyed by port name. ПодключитьсяДляОбменаДанными opens a
 * port at 9600 baud, 8 data bits, no parity and one stop bit, and keeps it in states. Incoming
 * bytes go out through ПринятьСообщение as a hex string, and status text goes out through
 * ОбработатьСостояние. ОтправитьКод writes to a stored port, and ОстановитьЗадание closes it and
 * removes it. ПроверитьСоединение only opens and closes a port and stores nothing.
 */
namespace ASPCOMUtils
{
    using System;
    using System.IO.Ports;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IZTerm))]
    [ComVisible(true)]
    [Guid("9BD6F984-EFDB-48B7-9DDB-EC5ABC91F6D2")]
    public class ZCOM
    {
        [ComVisible(false)]
        public delegate void EventWithMessage(object message, object com_port);
        public event EventWithMessage ПринятьСообщение;
        public event EventWithMessage ОбработатьСостояние;
        /// <summary>
        /// Holds each open port under its name; an entry exists from a successful connect until a
        /// stop or a line error. Changes take the lock on this dictionary.
        /// </summary>
        private Dictionary<string,SerialPort> states = new Dictionary<string, SerialPort>();

        /// <summary>
        /// Any exception from building or opening the port gives false, for example when the name
        /// does not exist or the port is already open.
        /// </summary>
        public bool ПроверитьСоединение(string com_port)
        {
            SerialPort port;
            try
            {
                port = new SerialPort(
                   com_port,
                   9600,
                   Parity.None,
                   8,
                   StopBits.One
                );
                port.Open();
            }
            catch 
            {                
                return false;
            }
            port.Close();
            return true;
        }

        public bool ПодключитьсяДляОбменаДанными(string com_port)
        {
            // The check comes before any open, so a second connect for the same name reports
            // DUPLICATE and leaves the stored port as it is.
            if (states.ContainsKey(com_port))
            {
                this.ОбработатьСостояние?.Invoke("DUPLICATE", com_port);
                return false;
            }
            SerialPort port=null;
            try
            {                
                port = new SerialPort(
                    com_port,
                    9600,
                    Parity.None,
                    8,
                    StopBits.One
                );
                port.Open();
            }
            catch
            {
                // The report carries only ERROR and the port name, without the exception text.
                this.ОбработатьСостояние?.Invoke("ERROR", com_port);
                return false;
            }
            // SerialPort raises DataReceived on a secondary thread, so ПринятьСообщение fires off
            // the caller's thread.
            port.DataReceived += (sender, e) =>
            {
                var data = port.ReadExisting();
                // Each character becomes two hex digits without separators: "AB" gives bytes 0x41
                // 0x42, then "41-42", then "4142". ASCII encoding turns characters above 0x7F into
                // '?', so they appear as "3F".
                var hex_data = BitConverter.ToString(Encoding.ASCII.GetBytes(data)).Replace("-", "");
                this.ПринятьСообщение?.Invoke(hex_data, com_port);
            };
            // A line error reports its type (Frame, Overrun, ...), closes the port and drops it
            // from the table.
            port.ErrorReceived += (sender, e) =>
            {
                this.ОбработатьСостояние?.Invoke(e.EventType.ToString(), com_port);                
                port.Close();
                lock (states)
                    states.Remove(com_port);

            };
            // The port is stored only after both handlers are attached, and CONNECTED is reported
            // after that.
            lock (states)
                states.Add(com_port, port);
            this.ОбработатьСостояние?.Invoke("CONNECTED", com_port);
            return true;
        }

        public bool ОтправитьКод(string code,string com_port)
        {
            // An unknown port name returns false and raises no state event.
            if (!states.ContainsKey(com_port))
            {
                return false;
            }
            try
            {
                // Write sends the text in the port's encoding and adds no line ending.
                states[com_port].Write(code);
            }
            catch (Exception e)
            {
                // The state message is the full exception text, including the stack trace.
                this.ОбработатьСостояние?.Invoke(e.ToString(), com_port);
                return false;
            }
            return true;
        }

        /// <summary>
        /// An unknown name does nothing and raises no event.
        /// </summary>
        public void ОстановитьЗадание(string com_port)
        {
            lock (states)
            {
                if(states.ContainsKey(com_port))
                { 
                    states[com_port].Close();
                    states.Remove(com_port);
                    this.ОбработатьСостояние?.Invoke("CLOSED", com_port);
                }
            }
        }
    }


    /// <summary>
    /// Declares an IDispatch interface with members at dispatch ids 3 and 4.
    /// </summary>
    [ComVisible(true)]
    [Guid("A9926698-0B49-4587-9F28-0391F0D4BF0D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IZCOM
    {
        [DispId(0x00000003)]
        void ПринятьСигнал(object message, object com_port);
        [DispId(0x00000004)]
        void ОбработатьСостояние(object message, object com_port);
    }
}
