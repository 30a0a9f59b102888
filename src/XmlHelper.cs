using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// XML helpers of the requests and answers, and the socket steps of the printer's TCP handshake.
/// </summary>
public static class XmlHelper
{
    private const byte ACK = 0x06;

    /// <summary>
    /// The attribute's value, or null where the element has none.
    /// </summary>
    public static string GetAttrValue(XElement element, string name)
    {
        XAttribute attribute = element.Attribute(name);
        return attribute == null ? null : attribute.Value;
    }

    public static string GetAttribute(XElement element, string name)
    {
        return GetAttrValue(element, name);
    }

    /// <summary>
    /// The key of a command name, the same whether it comes from a definition, a URL path or a
    /// posted attribute: blanks, the path's leading slash and case do not count.
    /// </summary>
    public static string NormalizeKey(string name)
    {
        return name.Trim().TrimStart('/').ToUpperInvariant();
    }

    /// <summary>
    /// Drops the characters that XML cannot hold.
    /// </summary>
    public static string Strip(string text)
    {
        return new string(text.Where(XmlConvert.IsXmlChar).ToArray());
    }

    /// <summary>
    /// The exception with all its inner exceptions.
    /// </summary>
    public static string ToString_All(Exception ex)
    {
        return Strip(ex.ToString());
    }

    public static void ReportError(string message)
    {
        throw new CommandException(ErrorCode.ClientArgValueWrongFormat, message);
    }

    /// <summary>
    /// A value as an element of that name: a plain value as its text, a list as one item element
    /// a value, any other object as one element for each of its public fields and properties.
    /// </summary>
    public static XElement ToXml(object value, string name)
    {
        XElement result = new XElement(name);
        if (value == null)
            return result;
        Type type = value.GetType();
        if (value is string || value is IFormattable || type.IsPrimitive)
        {
            result.Value = Strip(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        else if (value is IEnumerable)
        {
            foreach (object item in (IEnumerable)value)
                result.Add(ToXml(item, "item"));
        }
        else
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                result.Add(ToXml(field.GetValue(value), field.Name));
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
                result.Add(ToXml(property.GetValue(value), property.Name));
        }
        return result;
    }

    /// <summary>
    /// Connects within the time given; the caller reads Connected afterwards.
    /// </summary>
    public static void ConnectSocket(Socket socket, string ip, int port, int timeoutMs)
    {
        try
        {
            socket.ConnectAsync(ip, port).Wait(timeoutMs);
        }
        catch (Exception ex)
        {
            Log.Warning("Connect to " + ip + ":" + port + " failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// False when the other side has closed the connection.
    /// </summary>
    public static bool CheckTheConnection(Socket socket)
    {
        return socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
    }

    public static void SendACK(Socket socket)
    {
        SendBlockSocket(socket, new[] { ACK });
    }

    public static void SendBlockSocket(Socket socket, byte[] block)
    {
        socket.Send(block, block.Length, SocketFlags.None);
    }

    /// <summary>
    /// Waits for data; returns how many bytes came, 0 when nothing came in time.
    /// </summary>
    public static int ReceiveWithTimeoutSocket(Socket socket, int timeoutMs)
    {
        return socket.Poll(timeoutMs * 1000, SelectMode.SelectRead) ? socket.Available : 0;
    }
}
