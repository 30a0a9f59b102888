/*
 * Drives FiscalHttpServer end to end: each test sends HTTP requests from a chosen loopback source
 * address, which is how the server tells client sessions apart, or calls RequestProcessor's
 * private handlers through reflection. Printers are PrinterStandIn instances on their own TCP
 * ports, reached directly over TCP or through a socat pty for the serial path. Log lines are
 * checked by capturing Console output around a call. Sessions, the log switch and the console are
 * static, so every test depends on the harness in Server.cs, which also stops tests from running
 * in parallel.
 */
using System.Xml.Linq;
using Tremol;
using Xunit;
using ZFPlabTranslator.Lab;
using static Server;

/// <summary>
/// One test a job of the server, through its own request loop and handlers.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Calling Ready forces Server's static constructor to run first, so the definitions are loaded
    /// and the request loop is listening before any test body runs.
    /// </summary>
    public JobTests() { Ready(); }

    [Fact]
    public void StartLoadsTheShippedDefinitionsAndReportsThatItCannotListen()
    {
        // The Commands folder beside the test binary must hold exactly three shipped definitions,
        // and each file path must be a key of CommandTexts, which means the harness's first
        // LoadCommands read it.
        string[] shipped = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Commands"), "Command*.xml");
        Assert.Equal(3, shipped.Length);
        Assert.All(shipped, file => Assert.Contains(file, PrinterCommand.CommandTexts.Keys));
        Assert.IsType<FiscalEncoding>(FP.TextEncoding);
        Assert.Equal("FiscalPrinterServer", AppConfig.ServerId);

        FiscalHttpServer server = new FiscalHttpServer();
        // A second server is started next to the one the harness runs; Start must return false and
        // print an ERROR line, which Capture collects from Console. Stop is still called
        // afterwards.
        string log = Capture(() => Assert.False(server.Start()));
        Assert.Contains("ERROR " + H(-1874770336), log);
        server.Stop();
    }

    [Fact]
    public void HelpListsTheCommandsAndTheUsage()
    {
        XElement help = Call("GetHelp");
        string[] items = help.Descendants("item").Select(i => i.Value).ToArray();
        // The usage line joins the argument names with separators taken from resources, so it must
        // match the handler's output character for character.
        Assert.Contains("SellItem" + H(-1874759900) + "name" + H(-1874769481) + H(-1874760375) + "price" + H(-1874769481) + H(-1874760375) +
            "quantity" + H(-1874769481) + H(-1874759908), items);
        Assert.Contains(H(-1874769048), items);
    }

    [Fact]
    public void ClientsListsTheSessionsWithTheirSettings()
    {
        // Nothing listens on 4999, but that does not matter here: storing settings contacts no
        // printer.
        ClientSession session = Connect(4999);
        // The client is picked out by matching session.ToString() against Item1, because sessions
        // left by other tests can still be in the list.
        XElement client = Call("GetConnectedClients").Elements().Single(c => c.Element("Item1").Value == session.ToString());
        Assert.Equal("4999", client.Element("Item3").Element("port").Value);
        Assert.Equal("False", client.Element("Item4").Value);
    }

    [Fact]
    public void PortSettingsAreTakenShownAndChecked()
    {
        ClientSession session = Session();
        // Flags are accepted as "1" and as "true", and the answer echoes every stored value, with
        // flags written back as True.
        XElement tcp = Call("ApplyPortSettings", Settings((UseTcp, "1"), (Ip, "127.0.0.1"), (TcpPort, "4999"), (Password, "1234"), (KeepOpen, "true")), session);
        Assert.Equal(new[] { "True", "127.0.0.1", "4999", "1234", "True" }, new[] { "tcp", "ip", "port", "password", "keepPortOpen" }.Select(n => tcp.Element(n).Value));
        // Serial settings on the same session replace the TCP ones; "0" turns both tcp and
        // keepPortOpen off.
        XElement serial = Call("ApplyPortSettings", Settings((UseTcp, "0"), (Com, "/dev/ttyS1"), (Baud, "9600"), (KeepOpen, "0")), session);
        Assert.Equal(new[] { "False", "/dev/ttyS1", "9600", "False" }, new[] { "tcp", "com", "baud", "keepPortOpen" }.Select(n => serial.Element(n).Value));

        // A baud that is not a number is refused with ClientArgValueWrongFormat.
        CommandException error = Assert.Throws<CommandException>(() => Call("ApplyPortSettings", Settings((Baud, "fast")), session));
        Assert.Equal(ErrorCode.ClientArgValueWrongFormat, error.GetCode());
    }

    [Fact]
    public void ClosePortsClosesOwnOthersAndByIp()
    {
        ClientSession own = Connect(Printer().Port), other = Connect(Printer().Port, from: "127.0.0.2");
        // One sale per session opens both ports, so the close commands below have something to
        // close.
        Sell();
        Sell(from: "127.0.0.2");
        Assert.True(own.IsPortOpen() && other.IsPortOpen());
        // With this value, ClosePorts closes the other session's port and leaves the caller's
        // open.
        Call("ClosePorts", new[] { Arg(H(-1874769567), H(-1874769418)) }, own);
        Assert.True(own.IsPortOpen() && !other.IsPortOpen());
        // With this value, the caller's own port is closed.
        Call("ClosePorts", new[] { Arg(H(-1874769567), H(-1874769663)) }, own);
        Assert.False(own.IsPortOpen());

        Sell(from: "127.0.0.2");
        // Closing by address reaches the session whose requests come from 127.0.0.2.
        Call("ClosePorts", new[] { Arg(H(-1874769717), "127.0.0.2") }, own);
        Assert.False(other.IsPortOpen());
        // An address that does not parse is refused with ClientArgValueWrongFormat.
        CommandException error = Assert.Throws<CommandException>(() => Call("ClosePorts", new[] { Arg(H(-1874769717), "127.0.0.x") }, own));
        Assert.Equal(ErrorCode.ClientArgValueWrongFormat, error.GetCode());
    }

    [Fact]
    public void LogStatusIsAnsweredAndSwitchesKeepPortAlive()
    {
        // Called without arguments, GetLogStatus answers the current state. Called with a switch
        // argument, it returns null and changes Log.KeepPortAlive.
        Assert.Equal("True", Call("GetLogStatus", new XElement[0], null).Element("Enabled").Value);
        Assert.Null(Call("GetLogStatus", new[] { Arg(H(-1874769854), "on") }, null));
        Assert.Equal("True", Call("GetLogStatus", new XElement[0], null).Element("KeepPortAlive").Value);
        // A value other than "on" turns KeepPortAlive off again; this is checked on the static Log
        // itself.
        Call("GetLogStatus", new[] { Arg(H(-1874769854), H(-1874760054)) }, null);
        Assert.False(Log.KeepPortAlive);

        // An argument name the handler does not know is refused with ClientArgValueWrongFormat.
        CommandException error = Assert.Throws<CommandException>(() => Call("GetLogStatus", new[] { Arg("level", "1") }, null));
        Assert.Equal(ErrorCode.ClientArgValueWrongFormat, error.GetCode());
    }

    [Fact]
    public void ClearForgetsTheClientsAndClosesTheirPorts()
    {
        ClientSession session = Connect(Printer().Port);
        Sell();
        Assert.True(session.IsPortOpen());
        // ClearConnectedClients returns null, empties the static session list and closes the port
        // of the session it drops.
        Assert.Null(Call("ClearConnectedClients"));
        Assert.Empty(ClientSession.Sessions);
        Assert.False(session.IsPortOpen());
    }

    [Fact]
    public void GetRequestRunsACommandOnThePrinter()
    {
        Connect(Printer().Port);
        // The command and its arguments travel in the GET path. The path has no closing
        // parenthesis and is still run.
        XElement answer = Send(H(-1874770403), "/SellItem(name=Milk,price=2,quantity=3");
        Assert.Equal(Ok, Code(answer));
        // The fields are the name and then price*quantity: price 2 and quantity 3 give "2*3".
        Assert.Equal(new[] { "Milk", "2*3" }, Fields(answer));
    }

    [Fact]
    public void PostedCommandAnswersItsFieldsOrTheError()
    {
        Connect(Printer().Port);
        XElement answer = Sell();
        Assert.Equal(Ok, Code(answer));
        Assert.Equal(new[] { "Bread", "1.50*2" }, Fields(answer));
        // With no quantity argument, the second field is just the price.
        Assert.Equal(new[] { "Milk", "2" }, Fields(Post(Command("SellItem", "name=Milk", "price=2"))));

        // An unknown command name is answered with ServDefMissing in the error element; the HTTP
        // call itself succeeds.
        Assert.Equal(nameof(ErrorCode.ServDefMissing), ErrorCode(Post(Command("Fly"))));
        // A body that is not XML is answered with ClientInvalidPostFormat.
        Assert.Equal(nameof(ErrorCode.ClientInvalidPostFormat), ErrorCode(Send("POST", "/", "SellItem")));
    }

    /// <summary>Writes a frame with WriteRaw, then reads the printer's answer with ReadRaw.</summary>
    static string RawRoundTrip(string endChars, string totalLength)
    {
        Connect(Printer().Port);
        // The frame carries 'P' and "ab"; it goes to WriteRaw base64-encoded in the result
        // argument.
        byte[] frame = PrinterFrame.Build(new byte[] { (byte)'P', (byte)'a', (byte)'b' });
        Assert.Equal(Ok, Code(Post(Command("WriteRaw", "result=" + Convert.ToBase64String(frame)))));
        // ReadRaw's two arguments, whose names come from resources, carry endChars and
        // totalLength; exactly one field must come back.
        return Fields(Post(Command("ReadRaw", H(-1874771413) + "=" + endChars, H(-1874771427) + "=" + totalLength))).Single();
    }

    /// <summary>
    /// The expected raw answer in base64: 'P', the Ready byte, then "ab", framed by
    /// PrinterFrame.Build.
    /// </summary>
    static readonly string RawAnswer = Convert.ToBase64String(PrinterFrame.Build(new byte[] { (byte)'P', PrinterFrame.Ready, (byte)'a', (byte)'b' }));

    [Fact]
    public void RawWriteReachesThePrinter()
    {
        // The read is bounded by a length of "9" with no end char given.
        Assert.Equal(RawAnswer, RawRoundTrip("", "9"));
    }

    [Fact]
    public void RawReadStopsAtTheEndChar()
    {
        // This time the read is bounded by the end char "\n", with an empty length.
        Assert.Equal(RawAnswer, RawRoundTrip("\n", ""));
    }

    [Fact]
    public void VerificationCodeIsAnsweredWithoutAPrinter()
    {
        Session("127.0.0.3");
        XElement answer = Post(Command("GetVerificationCode"), "127.0.0.3");
        Assert.Equal(Ok, Code(answer));
        Assert.Equal(H(-1874770907) + '\u0083' + H(-1874770939), Fields(answer).Single());
        // The same session still cannot sell: with no settings the answer is
        // ClientSettingsNotInitialized.
        Assert.Equal(nameof(ErrorCode.ClientSettingsNotInitialized), ErrorCode(Sell(from: "127.0.0.3")));
    }

    [Fact]
    public void TcpLinkChecksThePassword()
    {
        PrinterStandIn printer = Printer("1234");
        Connect(printer.Port, "1234");
        Assert.Equal(Ok, Code(Sell()));
        Connect(printer.Port, "4321");
        Assert.Equal(nameof(ErrorCode.ServTCPAuth), ErrorCode(Sell()));
        // The probe listener behind FreePort has already been stopped, so nothing accepts on that
        // port and the sale ends in ServSockConnectionFailed.
        Connect(FreePort());
        Assert.Equal(nameof(ErrorCode.ServSockConnectionFailed), ErrorCode(Sell()));
    }

    /// <summary>A client on another serial port leaves the first client's open port alone.</summary>
    [Fact]
    public void SerialLinkReachesThePrinterThroughAPty()
    {
        // Each of the two sessions is bridged to its own printer through socat, with KeepOpen "1".
        ClientSession session = Session("127.0.0.5");
        using var socat = Serial(Printer(), session, "1");
        using var other = Serial(Printer(), Session("127.0.0.6"), "1");
        XElement answer = Sell("Salt", "127.0.0.5");
        Assert.Equal(Ok, Code(Sell(from: "127.0.0.6")));
        // kept is read before socat is killed, so it records the first session's port state just
        // after the other client's sale.
        bool kept = session.IsPortOpen();
        socat.Kill();
        other.Kill();
        Assert.Equal(Ok, Code(answer));
        Assert.Equal(new[] { "Salt", "1.50*2" }, Fields(answer));
        Assert.True(kept);
    }

    [Fact]
    public async Task SecondClientTakesThePrinterOverOrTimesOutWhileTheFirstIsBusy()
    {
        // Both sessions point at the same printer port, so they compete for one link.
        int printer = Printer().Port;
        ClientSession first = Connect(printer), second = Connect(printer, from: "127.0.0.2");
        Sell();
        // The second client's sale succeeds and logs a WARNING naming both sessions. The port
        // moves to it: first is closed and second is open.
        string log = Capture(() => Assert.Equal(Ok, Code(Sell(from: "127.0.0.2"))));
        Assert.Contains("WARNING " + second + H(-1874770037) + first, log);
        Assert.True(!first.IsPortOpen() && second.IsPortOpen());

        // While first is marked busy, the second client's sale has to wait. The loop spins until
        // the server marks second busy, and then it waits 200 ms longer.
        first.IsBusy = true;
        Task<XElement> waiting = Task.Run(() => Sell(from: "127.0.0.2"));
        while (!second.IsBusy) Thread.Sleep(10);
        Thread.Sleep(200);
        // A request from yet another address is served during the wait. Then first is released,
        // and the waiting sale must finish with Ok.
        Session("127.0.0.4");
        first.IsBusy = false;
        Assert.Equal(Ok, Code(await waiting));

        // This time first stays busy until the call returns, so the sale ends with
        // ServDisconnectOtherClientErr.
        first.IsBusy = true;
        XElement answer = Sell(from: "127.0.0.2");
        first.IsBusy = false;
        Assert.Equal(nameof(ErrorCode.ServDisconnectOtherClientErr), ErrorCode(answer));
    }

    [Fact]
    public void IdleSerialLinkIsClosed()
    {
        PrinterStandIn printer = Printer();
        ClientSession session = Session();
        // KeepOpen is "1", so the port stays open after the sale until Revision closes it.
        using var socat = Serial(printer, session, "1");
        Sell();
        // Revision is a private static method and is invoked with a single null argument. A
        // session used just now keeps its port.
        Invoke(typeof(FiscalHttpServer), "Revision", null, new object[] { null });
        Assert.True(session.IsPortOpen());
        // Setting the last access 16 seconds back makes the next Revision close the idle port.
        session.SetLastAccess(DateTime.Now.AddSeconds(-16));
        Invoke(typeof(FiscalHttpServer), "Revision", null, new object[] { null });
        socat.Kill();
        Assert.False(session.IsPortOpen());
    }

    static string Hex(string body)
    {
        // Renders the built frame as uppercase hex with no leading zero, each byte padded to three
        // characters. For example, 0x1E becomes "1E " and 0x05 becomes "5  ". The port log is
        // searched for this form.
        return string.Concat(PrinterFrame.Build(FP.TextEncoding.GetBytes(body)).Select(b => b.ToString("X").PadRight(3, ' ')));
    }

    /// <summary>The printer's refusal (parameter 1, byte 3: code 19) is answered as FPException.</summary>
    [Fact]
    public void PrinterErrorIsAnsweredAsAnError()
    {
        Connect(Printer().Port);
        XElement answer = null;
        string log = Capture(() => answer = Sell("ab\\x01"));
        Assert.Equal(nameof(ErrorCode.FPException), ErrorCode(answer));
        Assert.Contains(Hex("1E19"), log);
        // After the refusal the same link still sells normally.
        Assert.Equal(Ok, Code(Sell()));
    }

    [Fact]
    public void PortLogShowsWhatWasSentAndRead()
    {
        ClientSession session = Connect(Printer().Port);
        string log = Capture(() => Sell("Tea"));
        // The SENT line names the session, and both the frame sent and the frame read back appear
        // in the hex form that Hex renders.
        Assert.Contains("SENT: " + session, log);
        Assert.Contains(Hex("1Tea;1.50*2"), log);
        Assert.Contains(Hex("10Tea;1.50*2"), log);
    }
}
