using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Printer stand-in: a fiscal printer on a loopback TCP port, so that the server can be tried and
/// tested without a device. It is no model of a real printer. A connection that opens with the
/// TCP handshake (ACK, 0x09) is asked for the password when one is set; after that, or at once on
/// a link without the handshake (a serial pty bridged by socat), each frame of stubs/PrinterFrame.cs
/// is answered with its own data, or with an error status for a bad checksum or a field that holds
/// a control character.
/// Usage: PrinterStandIn PORT [PASSWORD]
/// </summary>
public sealed class PrinterStandIn
{
    const byte Ack = 0x06, Next = 0x09, AskPassword = 0x69, Accepted = 0x40, Refused = 0x71;
    const int LostData = 256; // ExceptionTypeWithMessage.Exception_COMM_ERROR_LOST_DATA

    readonly TcpListener listener;
    readonly string password;

    public PrinterStandIn(int port, string password)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        this.password = password;
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public static void Main(string[] args)
    {
        PrinterStandIn printer = new PrinterStandIn(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
        printer.Start();
        Console.WriteLine("Printer stand-in on 127.0.0.1:" + printer.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException) { }
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                int first = stream.ReadByte();
                if (first == Ack && !Handshake(stream))
                    return;
                bool startRead = first == PrinterFrame.Start;
                while (true)
                {
                    byte[] answer = Answer(PrinterFrame.Read(stream, startRead));
                    stream.Write(answer, 0, answer.Length);
                    startRead = false;
                }
            }
            catch (IOException) { }
        }
    }

    bool Handshake(NetworkStream stream)
    {
        if (stream.ReadByte() != Next)
            return false;
        bool accepted = true;
        if (password != null)
        {
            stream.WriteByte(AskPassword);
            List<byte> given = new List<byte>();
            for (int b = stream.ReadByte(); b != Next && b >= 0; b = stream.ReadByte())
                given.Add((byte)b);
            accepted = Encoding.ASCII.GetString(given.ToArray()) == password;
        }
        stream.WriteByte(accepted ? Accepted : Refused);
        return accepted;
    }

    static byte[] Answer(byte[] frame)
    {
        byte[] body = PrinterFrame.Body(frame);
        byte[] data = body.Skip(1).ToArray();
        int error = PrinterFrame.IsValid(frame) ? FieldError(data) : LostData;
        byte status = PrinterFrame.Ready;
        if (error != 0)
        {
            status = PrinterFrame.Error;
            data = Encoding.ASCII.GetBytes(error.ToString());
        }
        return PrinterFrame.Build(new[] { body.FirstOrDefault(), status }.Concat(data).ToArray());
    }

    /// <summary>
    /// 0, or the parameter (high nibble) and byte (low nibble) of the first control character.
    /// </summary>
    static int FieldError(byte[] data)
    {
        int field = 1, position = 0;
        foreach (byte b in data)
        {
            if (b == ';')
            {
                field++;
                position = 0;
            }
            else if (b < 0x20)
            {
                return Math.Min(field, 15) << 4 | Math.Min(position + 1, 15);
            }
            else
            {
                position++;
            }
        }
        return 0;
    }
}
