using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tremol
{
    /// <summary>
    /// Replacement for the fiscal printer driver, which is outside code and not part of these
    /// sources. Written from what the server calls: it frames a command (stubs/PrinterFrame.cs),
    /// sends it over a serial port or a connected TCP socket, reads the printer's answer and turns
    /// an error status into a FiscalPrinterException.
    /// </summary>
    public class FP : IDisposable
    {
        public enum OperationMode { Write, Read, Initalize, End }

        public delegate void PortLogEventHandler(byte[] buffer, int codePage, OperationMode typ);

        public event PortLogEventHandler PortLog;

        const int Timeout = 5000;
        const byte StatusCommand = 0x20;

        public static Encoding TextEncoding;

        public bool TEST;
        public bool WillBeReused;
        public string com;
        public int baud;
        public Socket sock;
        public byte[] LastFullRespRaw;
        public Port port;

        /// <summary>
        /// The open link, serial or TCP.
        /// </summary>
        public sealed class Port
        {
            readonly SerialPort serial;
            readonly NetworkStream network;

            internal Port(SerialPort serial) { this.serial = serial; }
            internal Port(NetworkStream network) { this.network = network; }

            internal Stream Stream { get { return serial != null ? serial.BaseStream : network; } }
            public bool IsOpen { get { return serial != null ? serial.IsOpen : network.Socket.Connected; } }

            public void Write(byte[] buffer, int offset, int count) { Stream.Write(buffer, offset, count); }

            public int ReadByte()
            {
                int b = Stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                return b;
            }

            internal void Close()
            {
                if (serial != null) serial.Close();
                else network.Dispose();
            }
        }

        public void OpenPort(string client)
        {
            if (port != null && port.IsOpen)
                return;
            if (sock != null)
            {
                port = new Port(new NetworkStream(sock, true) { ReadTimeout = Timeout, WriteTimeout = Timeout });
            }
            else
            {
                SerialPort serial = new SerialPort(com, baud) { ReadTimeout = Timeout, WriteTimeout = Timeout };
                serial.Open();
                port = new Port(serial);
            }
            OnPortLog(TextEncoding.GetBytes(client), OperationMode.Initalize);
        }

        public string SendCommandGetString(string command, object[] args)
        {
            byte[] body = Exchange(TextEncoding.GetBytes(string.Format(command, args)));
            return TextEncoding.GetString(body, 2, body.Length - 2);
        }

        public void SendCommand(bool waitIfBusy, string command, object[] args)
        {
            if (waitIfBusy)
                WaitIfBusy(Timeout, true);
            SendCommandGetString(command, args);
        }

        /// <summary>
        /// Asks the printer's status until it is no longer busy or the time is up.
        /// </summary>
        public void WaitIfBusy(int milliseconds, bool throwOnTimeout)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (Exchange(new[] { StatusCommand })[1] == PrinterFrame.Busy)
            {
                if (DateTime.Now > until)
                {
                    if (throwOnTimeout)
                        throw new FiscalPrinterException(ExceptionTypeWithMessage.Exception_SERV_COMM_TIMEOUT);
                    return;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends one request and returns the answer's body: command byte, status byte, data.
        /// </summary>
        byte[] Exchange(byte[] request)
        {
            byte[] frame = PrinterFrame.Build(request);
            port.Write(frame, 0, frame.Length);
            OnPortLog(frame, OperationMode.Write);
            LastFullRespRaw = PrinterFrame.Read(port.Stream, false);
            OnPortLog(LastFullRespRaw, OperationMode.Read);
            if (!PrinterFrame.IsValid(LastFullRespRaw))
                throw new FiscalPrinterException(ExceptionTypeWithMessage.Exception_COMM_ERROR_LOST_DATA);
            byte[] body = PrinterFrame.Body(LastFullRespRaw);
            if (body[1] == PrinterFrame.Error)
                throw new FiscalPrinterException(int.Parse(Encoding.ASCII.GetString(body, 2, body.Length - 2)));
            return body;
        }

        void OnPortLog(byte[] buffer, OperationMode mode)
        {
            PortLogEventHandler handler = PortLog;
            if (handler != null)
                handler(buffer, TextEncoding.CodePage, mode);
        }

        /// <summary>
        /// Keeps the link while WillBeReused is set; otherwise closes it.
        /// </summary>
        public void Dispose()
        {
            if (WillBeReused || port == null)
                return;
            OnPortLog(null, OperationMode.End);
            port.Close();
            port = null;
        }
    }
}
