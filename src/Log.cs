using System;
using System.IO;

/// <summary>
/// The server's log, on the console. Enabled switches the port traffic log of the sessions;
/// KeepPortAlive is the switch of the log status command.
/// </summary>
public static class Log
{
    public static bool Enabled = true;
    public static bool KeepPortAlive = false;

    private static readonly object sync = new object();

    public static void Info(string text) { Write("INFO " + text); }
    public static void Warning(string text) { Write("WARNING " + text); }
    public static void Error(string text) { Write("ERROR " + text); }

    public static void Trace(string text)
    {
        if (FiscalHttpServer.DebugLogging)
            Write("TRACE " + text);
    }

    public static void Write(string text)
    {
        lock (sync)
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);
    }

    public static object GetStatus()
    {
        return new { Enabled, KeepPortAlive };
    }
}

public static class Log2
{
    public static readonly PortTrafficLog PortHandler = new PortTrafficLog();
}

/// <summary>
/// The requests and answers that pass through the server, written to a file named by the server
/// id beside the program once Open is called; before that nothing is written.
/// </summary>
public sealed class PortTrafficLog
{
    private StreamWriter writer;

    public void Open(string serverId)
    {
        lock (this)
        {
            if (writer != null)
                writer.Dispose();
            writer = new StreamWriter(Path.Combine(AppContext.BaseDirectory, serverId + ".log"), true) { AutoFlush = true };
        }
    }

    public void Write() { Write(new string('-', 40)); }
    public void WriteCommand(string text) { Write("COMMAND " + text); }
    public void WriteResponse(string text) { Write("RESPONSE " + text); }

    public void Write(string text)
    {
        lock (this)
        {
            if (writer != null)
                writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);
        }
    }
}
