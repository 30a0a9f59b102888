/*
 * Runs the server as a console process: the definitions are loaded before it starts, and shutdown
 * waits on one event that a signal or a console line sets.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public static class Program
{
    /// <summary>
    /// Loads the command definitions, starts the server and runs until Enter, Ctrl+C or SIGTERM.
    /// </summary>
    public static void Main()
    {
        // Lets Encoding.GetEncoding return legacy code pages, which .NET lacks by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        PrinterCommand.LoadCommands();
        Log.Info("Commands: " + string.Join(", ", PrinterCommand.CommandsByName.Values.Select(c => c.GetName())));
        FiscalHttpServer server = new FiscalHttpServer();
        server.Start();

        ManualResetEvent stop = new ManualResetEvent(false);
        // Cancel keeps the runtime from ending the process, so Main reaches the shutdown steps.
        Action<PosixSignalContext> onSignal = context => { context.Cancel = true; stop.Set(); };
        using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
        {
            // ReadLine gives null once input closes, which leaves only a signal to stop the
            // server.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
        }

        server.Stop();
        ClientSession.CloseAll();
    }
}
