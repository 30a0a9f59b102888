using System;

namespace ZFPlabTranslator.Server
{
    /// <summary>
    /// One client's link to its printer: the values as the client sent them, and the typed values
    /// that Validate derives from them. A TCP link needs ip and port, a serial one com and baud.
    /// </summary>
    public sealed class FPSettings
    {
        internal ClientSession Server;

        public string com;
        public string ip;
        public string password;
        public string _baud;
        public string _tcp;
        public string _port;
        public string _keepPortOpen;

        public bool Initialized;
        public bool Changed;
        public bool Valid;
        public bool tcp;
        public bool keepPortOpen;
        public bool test;
        public int port;
        public int baud;

        public void Validate()
        {
            Valid = false;
            try
            {
                tcp = ToFlag(_tcp);
                keepPortOpen = ToFlag(_keepPortOpen);
                if (tcp)
                    port = int.Parse(_port);
                else
                    baud = int.Parse(_baud);
            }
            catch (Exception ex)
            {
                throw new CommandException(ErrorCode.ClientArgValueWrongFormat, ex, "Wrong port settings: " + ex.Message);
            }
            Valid = true;
        }

        private static bool ToFlag(string value)
        {
            return value == "1" || (!string.IsNullOrEmpty(value) && value != "0" && bool.Parse(value));
        }
    }
}

/// <summary>
/// The connected clients.
/// </summary>
public sealed class ClientQueue
{
    public static readonly ClientQueue Instance = new ClientQueue();

    /// <summary>
    /// Closes every client's port and forgets the clients.
    /// </summary>
    public void Clear()
    {
        ClientSession.CloseAll();
        ClientSession.Sessions.Clear();
    }
}

/// <summary>
/// One connected client as the clients command lists it.
/// </summary>
public sealed class PortRecord<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4>
{
    public PortRecord(T1 client, T2 lastAccess, T3 settings, T4 portOpen) : base(client, lastAccess, settings, portOpen) { }
}
