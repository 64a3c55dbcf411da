/*
 * Collects text lines from TCP servers for COM clients, keyed by a caller-given server code.
 * ПодключитьсяДляСбораДанных connects and starts a reader task that raises ПринятьСообщение once
 * per received line. It also stores an unstarted stop task under the code. ОстановитьЗадание
 * starts that stop task, which closes the connection, removes the entry and reports CLOSED. The
 * reader and the stop task share the connection's stream and a stop flag.
 */
namespace ASPCOMUtils
{
    using System;
    using System.Net.Sockets;
    using System.IO;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Runtime.InteropServices;

    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IZTerm))]
    [ComVisible(true)]
    [Guid("EF78AC6F-DC50-420C-868C-536EB5060AA8")]
    public class ZTerm
    {
        [ComVisible(false)]
        public delegate void EventWithMessage(object message, object server_code);
        public event EventWithMessage ПринятьСообщение;
        public event EventWithMessage ОбработатьСостояние;
        /// <summary>
        /// Maps each server code to the unstarted stop task of its job, not to the reader task.
        /// </summary>
        private Dictionary<string, Task> states = new Dictionary<string, Task>();

        /// <summary>
        /// The TcpClient constructor connects at once, so any lookup or connect failure returns
        /// false; a successful connection is closed right away.
        /// </summary>
        public bool ПроверитьСоединение(string server,Int32 port)
        {
            TcpClient client;
            try
            {
                client = new TcpClient(server, port);
            }
            catch
            {
                return false;
            }
            client.Close();
            return true;
        }

        /// <summary>
        /// server_code defaults to "", so calls that omit it share one key, and a second such
        /// connect reports DUPLICATE.
        /// </summary>
        public bool ПодключитьсяДляСбораДанных(string server,Int32 port,string server_code = "")
        {
            if (states.ContainsKey(server_code))
            {
                this.ОбработатьСостояние?.Invoke("DUPLICATE", server_code);
                return false;
            }

            TcpClient client = null;
            try
            {
                client = new TcpClient(server, port);            
            }
            catch 
            {
                // The report carries only ERROR and the code, without the exception text.
                this.ОбработатьСостояние?.Invoke("ERROR", server_code);
                return false;
            }
            // StreamReader over the network stream decodes UTF-8 by default.
            StreamReader stream = new StreamReader(client.GetStream());
            // Both the reader and stop lambdas capture this local; the stop task sets it and the
            // reader checks it.
            bool stop_flag = false; 
            // The reader loop ends on end of stream, on a read failure, or when a handler of the
            // message event throws, and then stops the job as ОстановитьЗадание does; after a stop
            // request, read failures are not reported because closing the stream makes the
            // pending read fail.
            Task async_read = new Task(() =>{
                while(!stop_flag)
                {
                    string message;
                    try
                    {
                        // ReadLine strips the line terminator and returns null once the remote
                        // side closes, which ends the loop.
                        message = stream.ReadLine();
                    }
                    catch (Exception e)
                    {
                        if(!stop_flag)
                            this.ОбработатьСостояние?.Invoke("ERROR:"+e.ToString(), server_code);
                        break;
                    }
                    if (message == null)
                        break;
                    try
                    {                       
                        // Handlers run on the reader task, not on the thread that connected.
                        this.ПринятьСообщение?.Invoke(message, server_code);
                    }
                    catch(Exception err)
                    {
                        this.ОбработатьСостояние?.Invoke("APP ERROR:" + err.ToString(), server_code);
                        break;
                    }
                }
                // The stop task sets the flag to true, so this branch runs only when the loop
                // ended by itself.
                if (!stop_flag)
                    ОстановитьЗадание(server_code);
            });
            // Stop is created unstarted and only runs when ОстановитьЗадание starts it once; a
            // later call for that code reports WRONG CODE instead.
            Task stop = new Task(() =>
            {
                try
                {
                    // The flag is set before the stream is closed, so the read failure that the
                    // close causes is not reported.
                    stop_flag = true;
                    stream.Close();
                    client.Close();
                    lock (states)
                        states.Remove(server_code);
                    this.ОбработатьСостояние?.Invoke("CLOSED", server_code);
                }
                catch (Exception e)
                {
                    this.ОбработатьСостояние?.Invoke("CLOSE ERROR:" + e.ToString(), server_code);
                }
            });
            // The stop task is stored before the reader starts, so a reader that ends at once can
            // still find it through ОстановитьЗадание.
            lock (states)
                states.Add(server_code, stop);
            async_read.Start();
            this.ОбработатьСостояние?.Invoke("CONNECTED", server_code);
            return true;
        }

        public void ОстановитьЗадание(string server_code = "")
        {
            lock (states)
            {
                // Created means the task has not been started. An unknown code, or a stop task
                // that is already started, goes to the else branch; a finished stop task has
                // removed its own entry.
                if (states.TryGetValue(server_code, out Task stop) && stop.Status == TaskStatus.Created)
                {
                    stop.Start();
                }
                else
                {
                    // Lists every code that is currently registered, for example "WRONG CODE: a,
                    // b".
                    this.ОбработатьСостояние?.Invoke("WRONG CODE: " + String.Join(", ", states.Keys), server_code);
                }
            }
        }
    }
}
