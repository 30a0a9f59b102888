using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// FiscalHttpServer's own request loop on a loopback listener (its prefix is a hidden string),
/// with the shipped definitions and the tests' own loaded; requests, handlers and printers.
/// </summary>
static class Server
{
    /// <summary>
    /// These are resource ids of the port-setting argument names; Settings resolves them through H.
    /// </summary>
    public const int Com = -1874769688, Baud = -1874769698, UseTcp = -1874769723, Ip = -1874769717,
        TcpPort = -1874769744, Password = -1874769753, KeepOpen = -1874769770;
    public static readonly string Ok = H(-1874760054);
    /// <summary>
    /// Chosen once; both the listener and every Send use it.
    /// </summary>
    static readonly int port = FreePort();

    static Server()
    {
        // Registering code pages makes Encoding.GetEncoding(1251) available, which RuleTests
        // relies on.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The first load reads the shipped folder. The second reads the temporary folder, and the
        // tests use commands from both, so definitions from the first load stay available.
        PrinterCommand.LoadCommands();
        string shipped = AppConfig.Commands_XML_folder;
        AppConfig.Commands_XML_folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var definition in Definitions)
            File.WriteAllText(Path.Combine(AppConfig.Commands_XML_folder, "Command_" + definition.Key + ".xml"), definition.Value);
        PrinterCommand.LoadCommands();
        // Putting the folder back means later code sees the shipped path.
        AppConfig.Commands_XML_folder = shipped;

        FiscalHttpServer server = new FiscalHttpServer();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // The private field is set by reflection so that the listen loop reads from the listener
        // started just above.
        typeof(FiscalHttpServer).GetField("_httpListener", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, listener);
        // It runs as a background thread so that it does not keep the test process alive.
        new Thread(() => Invoke(typeof(FiscalHttpServer), "threadPool_ListenHttp", server, new object[] { null })) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Definitions whose names are hidden strings: typed result fields and the raw read.
    /// </summary>
    static readonly Dictionary<string, string> Definitions = new()
    {
        ["ReadRaw"] = $"<Command name='ReadRaw' code='255'><Arg name='{H(-1874771413)}' type='Text'/><Arg name='{H(-1874771427)}' type='Text'/><Result><Field/></Result></Command>",
        ["Typed"] = $"<Command name='Typed' code='84'><Result><Field type='{H(-1874757754)}'/><Field type='{H(-1874757747)}'/><Field type='{H(-1874758571)}'/>" +
            $"<Field type='{H(-1874758608)}' byte='0' bit='2'/><Field type='{H(-1874758619)}' format='ddMMyy'/><Field/></Result></Command>",
        ["List"] = $"<Command name='List' code='241'><Arg name='output' type='Text' output='true'/><Result><Field type='{H(-1874757754)}'/></Result></Command>",
        ["Repeat"] = "<Command name='Repeat' code='32'><Result><Field/><Field/></Result></Command>",
        ["Build"] = "<Command name='Build' code='66'><Arg name='text' type='Text' maxLength='5'/><Arg name='plus' type='Decimal_plus_80h'/>" +
            "<Arg name='amount' type='Decimal'/><Arg name='formatted' type='Decimal_with_format' format='0.00'/>" +
            "<Arg name='tagged' type='Decimal_with_format' format='0.0X'/><Arg name='date' type='DateTime' timeFormat='ddMMyyHHmm'/><Arg name='pay' type='Option'/>" +
            "<Arg name='fixed' type='OptionHardcoded' value='!'/><Result><Field/></Result></Command>",
        ["Fields"] = "<Command name='Fields' code='70'><Arg name='a' type='Text' output='true'/><Arg name='b' type='Text' output='true' optional='true'/>" +
            "<Arg name='c' type='Text' output='true'/><Result><Field/></Result></Command>",
    };

    /// <summary>Nothing but the static constructor: definitions loaded, loop running.</summary>
    public static void Ready() { }

    public static string H(int id) { return ResourceStringLoader.LoadString(id); }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The probe is stopped right away, so the port
        // is only free, not reserved.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return free;
    }

    public static object Invoke(Type type, string method, object target, params object[] args)
    {
        // Static and non-public instance methods are both found. DoNotWrapExceptions lets a
        // CommandException reach Assert.Throws directly, not wrapped in TargetInvocationException.
        return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
            .Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
    }

    /// <summary>A private handler of RequestProcessor.</summary>
    public static XElement Call(string handler, params object[] args)
    {
        // Handlers are invoked with a null target, as static methods.
        return (XElement)Invoke(typeof(RequestProcessor), handler, null, args);
    }

    public static XElement Send(string method, string path, string body = null, string from = "127.0.0.1")
    {
        SocketsHttpHandler handler = new SocketsHttpHandler
        {
            ConnectCallback = async (context, token) =>
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The socket is bound to the chosen loopback address before connecting, so the
                // server sees the request as coming from that client.
                socket.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
                await socket.ConnectAsync(context.DnsEndPoint, token);
                return new NetworkStream(socket, true);
            }
        };
        using HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + port + path);
        if (body != null)
            request.Content = new StringContent(body);
        // The request is sent synchronously and the answer must be XML; any other body makes
        // XElement.Parse throw.
        return XElement.Parse(client.Send(request).Content.ReadAsStringAsync().Result);
    }

    public static XElement Post(XElement command, string from = "127.0.0.1") { return Send("POST", "/", command.ToString(), from); }

    /// <summary>A command element as RequestProcessor.HandleRequest builds it; args are "name=value".</summary>
    public static XElement Command(string name, params string[] args)
    {
        // Each "name=value" is split at the first '=' only, so a value may itself contain '='.
        return new XElement(H(-1874769117), new XAttribute(H(-1874758234), name), new XElement(H(-1874759052), args.Select(a => Arg(a.Split('=', 2)))));
    }

    public static XElement Arg(params string[] pair)
    {
        // pair needs at least two entries: the name and the value.
        return new XElement(H(-1874759045), new XAttribute(H(-1874758234), pair[0]), new XAttribute(H(-1874757884), pair[1]));
    }

    public static XElement[] Settings(params (int key, string value)[] settings)
    {
        return settings.Select(s => Arg(H(s.key), s.value)).ToArray();
    }

    public static string Code(XElement answer) { return answer.Attribute(H(-1874770114)).Value; }
    public static string ErrorCode(XElement answer) { return answer.Element(H(-1874770275)).Attribute(H(-1874757741)).Value; }
    public static string[] Fields(XElement answer) { return answer.Elements("Field").Select(f => f.Attribute(H(-1874757884)).Value).ToArray(); }

    /// <summary>The client's session, made by a request of its own.</summary>
    public static ClientSession Session(string from = "127.0.0.1")
    {
        // The body only makes the server register a session for this address; the answer is
        // ignored.
        Send("POST", "/", "<none/>", from);
        return ClientSession.FindByIp(from);
    }

    public static PrinterStandIn Printer(string password = null)
    {
        // Port 0 is passed to the constructor; callers read printer.Port after Start.
        PrinterStandIn printer = new PrinterStandIn(0, password);
        printer.Start();
        return printer;
    }

    public static ClientSession Connect(int printerPort, string password = null, string from = "127.0.0.1")
    {
        ClientSession session = Session(from);
        // A null password is stored as "", and KeepOpen is "0".
        Call("ApplyPortSettings", Settings((UseTcp, "1"), (Ip, "127.0.0.1"), (TcpPort, printerPort.ToString()), (Password, password ?? ""), (KeepOpen, "0")), session);
        return session;
    }

    /// <summary>Bridges a serial pty to the printer with socat, as a serial printer is reached.</summary>
    public static Process Serial(PrinterStandIn printer, ClientSession session, string keepOpen)
    {
        // The pty link is named after the printer's port, so two bridges do not share a path.
        string pty = Path.Combine(Path.GetTempPath(), "fp" + printer.Port);
        Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + pty + " tcp:127.0.0.1:" + printer.Port);
        // Waits up to 50 × 100 ms for socat to create the link. After that it carries on whether
        // or not the link exists.
        for (int i = 0; i < 50 && !File.Exists(pty); i++)
            Thread.Sleep(100);
        Call("ApplyPortSettings", Settings((UseTcp, "0"), (Com, pty), (Baud, "115200"), (KeepOpen, keepOpen)), session);
        return socat;
    }

    public static XElement Sell(string name = "Bread", string from = "127.0.0.1")
    {
        return Post(Command("SellItem", "name=" + name, "price=1.50", "quantity=2"), from);
    }

    public static string Capture(Action action)
    {
        // The console writer is restored in finally, so an assertion that fails inside the action
        // still leaves Console.Out as it was.
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }
}
