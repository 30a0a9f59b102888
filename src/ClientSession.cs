/*
 * Keeps one session per client IP address for HTTP requests and owns that client's connection to a
 * fiscal device, over either a serial port or a TCP socket. FromRequest finds or creates the
 * session in the shared Sessions list. GetPort then returns the current connection when the
 * settings are unchanged, or closes it and opens a new one. TakeOverSession lets a client wait
 * for, then close, another session that uses the same device before opening its own. Port traffic
 * reaches HandlerPortLog, which buffers reads in info and formdInfo until FlushLog writes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZFPlabTranslator.Server;

public sealed class ClientSession
{
    /// <summary>
    /// Remote endpoint of the request that created the session, set once in FromRequest.
    /// </summary>
    System.Net.IPEndPoint endPoint;
    private Tremol.FP fpServ;
    /// <summary>
    /// Polled every 30 ms by TakeOverSession and WaitWhileBusy, whose loops end only once it is
    /// false, so a caller that sets it around a command must clear it afterwards, even on failure.
    /// </summary>
    public bool IsBusy;

    StringBuilder rqst = new StringBuilder();
    DateTime lastActivity;

    FPSettings settings;
    object lockCmd = new object();

    /// <summary>
    /// Read traffic accumulated by HandlerPortLog, as hex in info and as characters in formdInfo;
    /// FlushLog writes and empties them, and SubscribePortLog resets them for each new connection.
    /// </summary>
    private string info = string.Empty, formdInfo = string.Empty;
    private string ipAddress;
    private string sessionId;
    private string token;

    /// <summary>
    /// Private, so sessions are created only through FromRequest. The settings object gets a back
    /// reference to this session before it is attached, and the last access time starts at
    /// creation.
    /// </summary>
    private ClientSession()
    {
      FPSettings s = new FPSettings();
      s.Server = this;
      this.SetSettings(s);

      this.SetLastAccess(DateTime.Now);
    }

    /// <summary>
    /// Shared by all requests. FromRequest adds to it, and the static helpers iterate a copy of it
    /// (GetSessions).
    /// </summary>
    public static IList<ClientSession> Sessions = new SynchronizedCollection<ClientSession>();
    /// <summary>
    /// Static, so TakeOverSession calls from all sessions queue on one lock: only one session at a
    /// time waits for and closes another session's connection.
    /// </summary>
    private static readonly object _syncPool = new object();

    /// <summary>
    /// A copy of Sessions, taken under the collection's own lock, to iterate while requests add to it.
    /// </summary>
    public static ClientSession[] GetSessions()
    {
      lock (((System.Collections.ICollection)Sessions).SyncRoot)
        return Sessions.ToArray();
    }

    public String GetIpAddress()
    {
      return ipAddress;
    }

    public void SetIpAddress(String value)
    {
      ipAddress = value;
    }

    public String GetSessionId()
    {
      return sessionId;
    }

    public void SetSessionId(String value)
    {
      sessionId = value;
    }

    public String GetToken()
    {
      return token;
    }

    public void SetToken(String value)
    {
      token = value;
    }

    public FPSettings GetSettings()
    {
      return settings;
    }

    public void SetSettings(FPSettings value)
    {
      settings = value;
    }

    public DateTime GetLastAccess()
    {
      return lastActivity;
    }

    public void SetLastAccess(DateTime value)
    {
      lastActivity = value;
    }

    private void HandlerPortLog(string text)
    {
      Log.Write(text);
    }

    public string GetLog()
    {
        return rqst.ToString();
    }

    /// <summary>
    /// True when a connection object exists and its port member is set; whether that port is
    /// actually open is tested separately in GetPort.
    /// </summary>
    public bool IsPortOpen()
    {
        return fpServ != null && fpServ.port != null;
    }

    public override string ToString()
    {
        if (this.GetIpAddress() == null) return "Без дефиниран IP";
        switch (this.GetIpAddress())
        {
            case "localhost": return "IP #0 \"localhost\"";
            case "127.0.0.1": return "IP #1 127.0.0.1";
            case "0.0.0.0":   return "IP #2 0.0.0.0";
            case "255.255.255.255": return "IP #3 255.255.255.255";
            case "255.0.0.0": return "IP #4 255.0.0.0";
            case "255.255.255.0": return "IP #5 255.255.255.0";
            case "255.255.0.0": return "IP #6 255.255.0.0";
            case "255.255.0.255": return "IP #7 255.255.0.255";
        }
        return this.GetIpAddress() + "(КЛИЕНТ IP) !!!";
    }

    public static ClientSession FromRequest(System.Net.HttpListenerRequest currRequest)
    {
        string IPaddress = currRequest.RemoteEndPoint.Address.ToString();
        if (IPaddress == "::1") IPaddress = "localhost";
        ClientSession result;
        // The lookup and the add are one step, so two first requests from one host make one session.
        lock (((System.Collections.ICollection)Sessions).SyncRoot)
        {
            // FindByIp takes the same SyncRoot lock again through GetSessions; Monitor locks are
            // reentrant on one thread, so this does not block.
            if ((result = FindByIp(IPaddress)) == null)
            {
                ClientSession newSession = new ClientSession();
                newSession.endPoint = currRequest.RemoteEndPoint;
                newSession.SetIpAddress(IPaddress);
                // The session id comes from the PHPSESSID cookie of the first request only, or is
                // empty without it; later requests from the same IP reuse the session without
                // changing it.
                newSession.SetSessionId(currRequest.Cookies["PHPSESSID"] == null ? string.Empty : currRequest.Cookies["PHPSESSID"].Value);

                result = newSession;
                Sessions.Add(result);
            }
        }
        return result;
    }

    /// <summary>
    /// Exact string comparison, so callers must pass the form FromRequest stores (localhost rather
    /// than ::1); returns the first match or null.
    /// </summary>
    public static ClientSession FindByIp(string ipAddress)
    {
      var result = from d in GetSessions()
                   where d.GetIpAddress() == ipAddress
                   select d;

      return result.FirstOrDefault();        
    }

    /// <summary>
    /// Sessions count as using the same device when Initialized and Valid match and either the tcp
    /// flags match with equal ip and port for TCP or equal com for serial, or the tcp flags differ
    /// with equal com.
    /// </summary>
    public bool IsSameSettings(ClientSession cs)
    {
        // Example: a TCP session and a serial session with equal com values, both Initialized and
        // Valid, count as the same device through the mixed branch, whatever their ip and port.
        FPSettings otherSettings = cs.GetSettings();
        FPSettings ownSettings = this.GetSettings();
        return
          ((otherSettings.Initialized == ownSettings.Initialized) &&
           (otherSettings.Valid == ownSettings.Valid) &&
           (((otherSettings.tcp == ownSettings.tcp) &&
             (ownSettings.tcp ? (otherSettings.ip == ownSettings.ip) && (otherSettings.port == ownSettings.port)
                              : otherSettings.com == ownSettings.com)) ||
            ((otherSettings.tcp != ownSettings.tcp) && (otherSettings.com == ownSettings.com))));
    }

    /// <summary>
    /// Waits up to 7 seconds for each other session on the same device to stop being busy, then
    /// closes its connection and pauses. isOtherWasCommunicating is overwritten at each match, so
    /// the result is the last matching session only if closing that last one actually closed a
    /// connection; otherwise it is null. A timeout throws and leaves sessions not yet visited
    /// untouched.
    /// </summary>
    public ClientSession TakeOverSession()
    {
        ClientSession lastOther = null;
        bool isOtherWasCommunicating = false;
        foreach (ClientSession other in GetSessions())
        {
            if (this != other)
                if (IsSameSettings(other))
                {
                    lock (_syncPool) // waiting other for finish transaction
                    {
                        DateTime waitTimeOut = DateTime.Now;
                        while (other.IsBusy)
                        {
                            Thread.Sleep(30);
                            Log.Trace(this + " ЧЕТЕ в опашка на клиент " + other + "... ");
                            // The timer starts anew for each busy session, so the total wait over
                            // several sessions can exceed 7 seconds.
                            if ((DateTime.Now - waitTimeOut).TotalMilliseconds > 7000) // 7sec
                                throw new CommandException(ErrorCode.ServWaitOtherClientCmdProcessingTimeOut, "Времето за изчакване е изтекло");
                        }
                        isOtherWasCommunicating = other.ClosePortAndDispose();

                        Thread.Sleep(333); // allow opening and occupying com-port!

                        lastOther = other;
                    }
                }
        }

        if (isOtherWasCommunicating) return lastOther;
        return null;
    }

    /// <summary>
    /// Blocks with no timeout, polling every 30 ms and logging a trace line on each poll, until
    /// another thread clears IsBusy.
    /// </summary>
    public void WaitWhileBusy()
    {
        while (this.IsBusy)
        {
            Thread.Sleep(30);
            Log.Trace(this + " ЧЕТЕ, блокиран е в цикъл на очакване са завърши предходна команда!");
        }
    }

    /// <summary>
    /// Every call refreshes the last access time, even when it then throws. Uninitialized settings
    /// are rejected, and invalid ones are validated before use.
    /// </summary>
    public Tremol.FP GetPort()
    {
        this.SetLastAccess(DateTime.Now);

        FPSettings set = GetSettings();
        if (!set.Initialized)
            throw new CommandException(ErrorCode.ClientSettingsNotInitialized, "Грешка в настройките на връзката касово устройство - компютър!");
        if (!set.Valid)
            set.Validate();

        // Reuse path: with unchanged settings and an open port, TCP connections are always kept,
        // but serial ones only when keepPortOpen is set; a serial session without it gets a new
        // connection object on every call.
        if (set.Changed == false && IsPortOpen() == true && fpServ != null &&
            fpServ.port.IsOpen && (set.tcp || set.keepPortOpen))
        {
            fpServ.WillBeReused = true;
            return fpServ;
        }
        // Cleared before reconnecting; a failed attempt below still leaves no open connection, so
        // the next call reconnects anyway.
        set.Changed = false;

        if (!set.tcp)
        {
            ClosePortAndDispose();
            // Serial path: the old connection is closed and replaced by a new object built from
            // com and baud, with WillBeReused following keepPortOpen.
            this.fpServ = new Tremol.FP() { TEST = set.test, com = set.com, baud = set.baud };
            SubscribePortLog(fpServ);
            fpServ.WillBeReused = set.keepPortOpen;
            return fpServ;
        }

        bool communicatedBefore = (fpServ != null) && (fpServ.port != null);
        ClosePortAndDispose();
        Log.Write(this + (communicatedBefore ? " pending close!" : " is closed."));
        // The 555 ms pause applies only when an earlier connection was just closed, before a new
        // socket goes to the device.
        if (communicatedBefore)
            Thread.Sleep(555);

        int tryagain = 0;
        Socket mySocket;
        do {
            mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            XmlHelper.ConnectSocket(mySocket, set.ip, set.port, 6666);

            Log.Write(this + " TCP успешно отвори връзка на " + set.ip + " : " + set.port);
            
            // A socket that did not connect is closed before the CommandException, since tryagain
            // reaches 1 on the first failure.
            if (mySocket.Connected) break;
            else 
            {
                mySocket.Close();
                if((++tryagain) >= 1) throw new CommandException(ErrorCode.ServSockConnectionFailed ,"Няма връзка с касовият принтер от зададеният TCP порт.");
                else Log.Trace(this + "Няма връзка, опит за връзка за котролна сума #" + tryagain);
            };

        } while (true);
        int responseSumm = 0; byte[] tcpRcv = new byte[5];
        // A failed handshake closes the connected socket before it throws.
        if(!XmlHelper.CheckTheConnection(mySocket))
        {
            mySocket.Close();
            throw new CommandException(ErrorCode.ServSockConnectionFailed ,"CheckTheConnection");
        }
        // After the connection check, an ACK and then a one-byte block are sent; a reply must
        // arrive within 2000 ms, or the socket is closed and an auth error thrown.
        XmlHelper.SendACK(mySocket);

        byte[] N=new byte[1];
        N[0] = 0x09;
        XmlHelper.SendBlockSocket(mySocket, N);

        Log.Write(this + " прочита R код. Очаква A код");
        // auth process:
        if (XmlHelper.ReceiveWithTimeoutSocket(mySocket, 2000) == 0)
        {
            mySocket.Close();
            throw new CommandException(ErrorCode.ServTCPAuth, "TCP Establish connection: Грешка! Стека е пуст!");
        }

        // Reads up to five bytes; the first two are logged and only the first is tested.
        mySocket.Receive(tcpRcv, tcpRcv.Length, SocketFlags.None);
        Log.Write(this + " чете кодове " + tcpRcv[0].ToString("X") + " и " + tcpRcv[1].ToString("X"));
        if (tcpRcv[0] == 0x69) // i printer needs password
        {
            Log.Write(this + " пробва парола и повторен прочит");
            // Without a configured password the string 0000 is sent as ASCII, followed by the same
            // one-byte block, and this reply wait is 4000 ms.
            mySocket.Send(Encoding.ASCII.GetBytes(set.password ?? "0000"));

            XmlHelper.SendBlockSocket(mySocket, N);

            Log.Write(this + " прочита R код. Очаква A код");
            if (XmlHelper.ReceiveWithTimeoutSocket(mySocket, 4000) == 0)
            {
                mySocket.Close();
                throw new CommandException(ErrorCode.ServTCPAuth, "TCP Establish connection: Грешка! Стека е пуст!");
            }

            mySocket.Receive(tcpRcv, tcpRcv.Length, SocketFlags.None);
            responseSumm = tcpRcv[0];
        }

        // responseSumm stays 0 unless the password branch ran, so the default branch logs and
        // accepts the connection. After a password, 0x40 or 0x41 is accepted, 0x71 or 0x69 closes
        // the socket and throws, and any other value is accepted with a log line.
        switch (responseSumm)
        {
            case 0x40: case 0x41: Log.Write(this + " получи добра стойност"); break;
            case 0x71: mySocket.Close(); throw new CommandException(ErrorCode.ServTCPAuth, "Wrong password");
            case 0x69: mySocket.Close(); throw new CommandException(ErrorCode.ServTCPAuth, "Входната парола е грешка?");
            default: Log.Write(this + " received not recognized value?"); break;
        }

        // The socket is wrapped and marked for reuse, so later GetPort calls with unchanged
        // settings return this object.
        this.fpServ = new Tremol.FP() { TEST = set.test, sock = mySocket };
        SubscribePortLog(fpServ);
        fpServ.WillBeReused = true;

        return fpServ;
    }

    public void ClosePort()
    {
        ClosePortAndDispose();
    }

    /// <summary>
    /// Closes every session's connection over a snapshot; errors from one session are swallowed, so
    /// the rest still close.
    /// </summary>
    public static void CloseAll()
    {
        Log.Trace("close all devices...");
        foreach (ClientSession session in GetSessions())
        {
            try
            {
                session.ClosePort();
            }
            catch { }
        }
    }

    /// <summary>
    /// Compares by IP, so this session and any session stored under the same IP are skipped;
    /// FromRequest keeps at most one session per IP.
    /// </summary>
    public void CloseOthers()
    {
        foreach (ClientSession session in GetSessions())
        {
            if (this.GetIpAddress() != session.GetIpAddress())
            {
                try
                {
                    session.ClosePort();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns true only when a connection object with a port existed. WillBeReused is cleared
    /// before Dispose, and the field is nulled even if Dispose throws, so IsPortOpen is false
    /// afterwards.
    /// </summary>
    private bool ClosePortAndDispose()
    {
        try
        {
            if (fpServ != null && fpServ.port != null)
            {
                Log.Trace("Разкачване на порта " + this + "...");
                fpServ.WillBeReused = false;
                try { fpServ.Dispose(); }
                catch { }
                fpServ = null;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Writes the buffered reads under a SENT header with this session's label, then their
    /// character form under FORMD, and empties both; nothing is written when logging is off or
    /// nothing was read.
    /// </summary>
    public void FlushLog()
    {
        if (Log.Enabled && info.Length > 0)
        {
            this.HandlerPortLog("SENT: " + this);
            this.HandlerPortLog(info);
            this.HandlerPortLog("FORMD: " + formdInfo);
            info = formdInfo = string.Empty;
        }
    }

    /// <summary>
    /// Drops buffered traffic from any earlier connection, then attaches the byte-level handler to
    /// the new connection's PortLog event.
    /// </summary>
    void SubscribePortLog(Tremol.FP port)
    {
        formdInfo = info = string.Empty;
        port.PortLog += new Tremol.FP.PortLogEventHandler(this.HandlerPortLog);
    }

    /// <summary>
    /// Turns each chunk into hex text, each byte as uppercase hex padded to three characters (0x1B
    /// becomes "1B "), and into characters decoded with the given code page. Writes are logged at
    /// once, reads are buffered, and Initalize or End flush buffered reads first. Any exception
    /// becomes one error log line.
    /// </summary>
    private void HandlerPortLog(byte[] buffer, int codePage, Tremol.FP.OperationMode typ)
    {
        if (!Log.Enabled)
            return;
        try
        {
            string currInfo = string.Empty;
            string currFormdInfo = string.Empty;
            if (buffer != null)
            {
                // Carriage returns are dropped from the character form only, so it can be shorter
                // than the hex form.
                Encoding encode = Encoding.GetEncoding(codePage);
                string bufAsChars = encode.GetString(buffer, 0, buffer.Length).Replace("\r", string.Empty);

                currInfo = string.Concat(buffer.Select(x => x.ToString("X").PadRight(3, ' ')));
                // Each character is trimmed first, so a space or other whitespace character
                // becomes three blanks.
                currFormdInfo = string.Concat(bufAsChars.Select(x => x.ToString().Trim().PadRight(3, ' ')));
            }
            switch (typ)
            {
                case Tremol.FP.OperationMode.Write:
                    HandlerPortLog("SENT: " + this); HandlerPortLog(currInfo);
                    break;
                case Tremol.FP.OperationMode.Read:
                    // Reads accumulate into the fields until the next Initalize, End or FlushLog.
                    info += currInfo; formdInfo += currFormdInfo;
                    break;
                case Tremol.FP.OperationMode.Initalize:
                    this.FlushLog();
                    HandlerPortLog("INIT: " + this); HandlerPortLog(currInfo);
                    break;
                case Tremol.FP.OperationMode.End:
                    this.FlushLog();
                    HandlerPortLog("INIT: " + this); HandlerPortLog(currInfo);
                    HandlerPortLog("FORMD: " + currFormdInfo);
                    break;
            }
        }
        catch (Exception)
        {
            Log.Error("Error in PortLog");
        }
    }
}
