using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// The server's settings. The command definitions and HostConfig.xml are shipped in the Commands
/// folder beside the program; ServerId is read from HostConfig.xml by PrinterCommand.LoadCommands.
/// </summary>
public static class AppConfig
{
    public static string Commands_XML_folder = Path.Combine(AppContext.BaseDirectory, "Commands");
    public static string HostConfig_XML = "HostConfig.xml";
    public static string ServerId = string.Empty;
    public static string Separator = " | ";
    public static string NewLine = Environment.NewLine;
}

public static class NetHelper
{
    /// <summary>
    /// Lets the current user listen on the prefix: the URL ACL that HttpListener needs on Windows
    /// when listening is refused with access denied.
    /// </summary>
    public static void RegisterNamespaceToUrlAcl(string prefix)
    {
        using (Process netsh = Process.Start("netsh", "http add urlacl url=" + prefix + " user=" + Environment.UserName))
        {
            netsh.WaitForExit();
        }
    }
}
