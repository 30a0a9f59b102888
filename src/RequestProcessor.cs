/*
 * Turns a URL path into the XML command element the server uses, and answers the service commands
 * itself. A regex strips the path, and the rest is split at '(' into a command name and a
 * comma-separated list of name=value arguments, with one child element per argument. An empty
 * name, and the names that match the help, client-list, port-closing, port-settings, log-status
 * and queue-clearing branches, are answered here. Any other name is returned for the server to
 * resolve and send to the printer. The help texts are loaded once, when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZFPlabTranslator.Lab;
using ZFPlabTranslator.Server;

public static class RequestProcessor
{
	private static string InfoArgumentsHelp = ResourceStringLoader.LoadString(-1874769154);
	private static string HelpHeader = ResourceStringLoader.LoadString(-1874769170);
	private static string HelpExample = ResourceStringLoader.LoadString(-1874769257) + AppConfig.NewLine + ResourceStringLoader.LoadString(-1874769267);
	private static string HelpUsage = ResourceStringLoader.LoadString(-1874769048);
	private static string HelpFooter = ResourceStringLoader.LoadString(-1874769064);

	/// <summary>
	/// Returns null for paths that contain the skip string, so the server sends back an empty
	/// envelope. Every parse failure is reported as ClientInvalidGetFormat.
	/// </summary>
	public static XElement HandleRequest(HttpListenerRequest p, ClientSession session) {
		XElement res = null;
		var url = p.Url.LocalPath;
		try {
			if (url.Contains(ResourceStringLoader.LoadString(-1874769080))) {
				return null;
			}

			Log2.PortHandler.Write(url);
			Log.Info(session + url);

			url = Regex.Replace(url, ResourceStringLoader.LoadString(-1874769089), string.Empty);

			// An empty path leaves no parts, so parts[0] throws and is reported as a format error.
			// Arguments are read only when there is exactly one '(': for "Name(a=1,b=2", the name
			// is "Name" and the arguments are "a=1" and "b=2". A second '(' drops all arguments.
			string[] parts = url.Split(new[] { '(' }, StringSplitOptions.RemoveEmptyEntries);
			var body = parts[0].Trim();

			string[] args = null;
			if (parts.Length == 2) {
				args = parts[1].Split(new[] { ',' });
			}
			res = new XElement(ResourceStringLoader.LoadString(-1874769117), new XAttribute(ResourceStringLoader.LoadString(-1874758234), body),
				args == null ? null : new XElement(ResourceStringLoader.LoadString(-1874759052), args.Select(ParseArgument).ToArray()));
		} catch (Exception ex) {
			throw new CommandException(ErrorCode.ClientInvalidGetFormat, ex, ResourceStringLoader.LoadString(-1874769131) +
				AppConfig.NewLine +
				ResourceStringLoader.LoadString(-1874768904));
		}

		string commandName = XmlHelper.GetAttribute(res, ResourceStringLoader.LoadString(-1874758234));
		if (commandName != null) {
			// An empty command name also returns the help.
			if (commandName == string.Empty || commandName == ResourceStringLoader.LoadString(-1874768992)) {
				return GetHelp();
			}
			if (commandName == ResourceStringLoader.LoadString(-1874769001)) {
				return GetConnectedClients();
			}
			if (commandName == ResourceStringLoader.LoadString(-1874768999)) {
				return ClosePorts(res.Descendants(ResourceStringLoader.LoadString(-1874759045)), session);
			}
			if (commandName == ResourceStringLoader.LoadString(-1874769804)) {
				return ApplyPortSettings(res.Descendants(ResourceStringLoader.LoadString(-1874759045)), session);
			}
			if (commandName == ResourceStringLoader.LoadString(-1874769817)) {
				return GetLogStatus(res.Descendants(ResourceStringLoader.LoadString(-1874759045)), session);
			}
			if (commandName == ResourceStringLoader.LoadString(-1874769811)) {
				return ClearConnectedClients();
			}
		}

		// Anything not handled above is logged and returned unchanged, for PrinterCommand to
		// resolve.
		Log2.PortHandler.Write(url + AppConfig.NewLine + ResourceStringLoader.LoadString(-1874769825) + AppConfig.NewLine + res);
		return res;
	}

	/// <summary>
	/// With arguments, it only sets KeepPortAlive and returns null. The flag is true unless the
	/// value equals the fixed string, and any other argument name fails with the argument help as
	/// the inner exception. Without arguments, it returns the current log status.
	/// </summary>
	private static XElement GetLogStatus(IEnumerable<XElement> p, ClientSession session) {
		try {
			string arg_k, arg_v;

			foreach (XElement currArg in p) {
				arg_v = XmlHelper.GetAttribute(currArg, ResourceStringLoader.LoadString(-1874757884));
				arg_k = XmlHelper.GetAttribute(currArg, ResourceStringLoader.LoadString(-1874758234));
				if (arg_k == ResourceStringLoader.LoadString(-1874769854)) {
					Log.KeepPortAlive = arg_v != ResourceStringLoader.LoadString(-1874760054);
				} else {
					throw new Exception(InfoArgumentsHelp);
				}
			}

		} catch (Exception exc) {
			throw new CommandException(ErrorCode.ClientArgValueWrongFormat, exc, ResourceStringLoader.LoadString(-1874769845));
		}

		// p is a lazy Descendants query, so Any runs it again.
		if (p.Any()) {
			return null;
		}

		return XmlHelper.ToXml(Log.GetStatus(), ResourceStringLoader.LoadString(-1874769897));
	}

	private static XElement GetHelp() {
		IEnumerable<string> commands = PrinterCommand.CommandsByName.Values.Select(DescribeCommand);
		XNode help = XmlHelper.ToXml(new[] { HelpHeader, HelpUsage, HelpExample, InfoArgumentsHelp, HelpFooter }, ResourceStringLoader.LoadString(-1874769891));
		XNode commandList = XmlHelper.ToXml(commands, ResourceStringLoader.LoadString(-1874769912));
		return new XElement(ResourceStringLoader.LoadString(-1874769690), commandList, help);
	}

	/// <summary>
	/// Known keys overwrite the session's settings, and unknown keys are ignored. When at least one
	/// argument is given, the settings are marked initialized, validated and marked changed. The
	/// settings are always returned, so a call without arguments just reads them.
	/// </summary>
	private static XElement ApplyPortSettings(IEnumerable<XElement> p, ClientSession session) {
		FPSettings settings = session.GetSettings();
		try {
			string arg_v, arg_k;
			foreach (XElement currArg in p) {
				arg_v = XmlHelper.GetAttribute(currArg, ResourceStringLoader.LoadString(-1874757884));
				arg_k = XmlHelper.GetAttribute(currArg, ResourceStringLoader.LoadString(-1874758234));
				if (arg_k == ResourceStringLoader.LoadString(-1874769688)) {
					settings.com = arg_v;
				} else if (arg_k == ResourceStringLoader.LoadString(-1874769698)) {
					settings._baud = arg_v;
				} else if (arg_k == ResourceStringLoader.LoadString(-1874769723)) {
					settings._tcp = arg_v;
				} else if (arg_k == ResourceStringLoader.LoadString(-1874769717)) {
					settings.ip = arg_v;
				} else if (arg_k == ResourceStringLoader.LoadString(-1874769744)) {
					settings._port = arg_v;
				} else if (arg_k == ResourceStringLoader.LoadString(-1874769753)) {
					settings.password = arg_v;
				} else if (arg_k == ResourceStringLoader.LoadString(-1874769770)) {
					settings._keepPortOpen = arg_v;
				}
			}
		} catch (Exception exc) {
			throw new CommandException(ErrorCode.ClientArgValueWrongFormat, exc, ResourceStringLoader.LoadString(-1874769787));
		}

		if (p.Any()) {
			settings.Initialized = true;
			// This runs outside the try block, so a validation error is not wrapped; the server
			// reports it as ServUndefined.
			settings.Validate();
			settings.Changed = true;
		}
		return XmlHelper.ToXml(settings, ResourceStringLoader.LoadString(-1874769804));
	}

	/// <summary>
	/// An ip argument closes the port of the session with that address, after the address is
	/// checked with IPAddress.Parse. The other key closes either this session's port or the other
	/// sessions' ports, depending on its value; other values do nothing. Always returns null.
	/// </summary>
	private static XElement ClosePorts(IEnumerable<XElement> p, ClientSession session) {
		try {
			string arg_v, arg_k;
			ClientSession otherClient;
			foreach (XElement currArg in p) {
				arg_v = XmlHelper.GetAttribute(currArg, ResourceStringLoader.LoadString(-1874757884)).Trim();
				arg_k = XmlHelper.GetAttribute(currArg, ResourceStringLoader.LoadString(-1874758234)).Trim();
				if (arg_k == ResourceStringLoader.LoadString(-1874769717)) {
					try {
						IPAddress.Parse(arg_v);
					} catch (Exception exc) {
						throw new CommandException(ErrorCode.ClientArgValueWrongFormat, exc, ResourceStringLoader.LoadString(-1874769577));
					}
					otherClient = ClientSession.FindByIp(arg_v.Trim());
					if (otherClient != null) {
						Log.Info(session + ResourceStringLoader.LoadString(-1874769599) + otherClient);
						otherClient.ClosePort();
					} else {
						Log.Info(ResourceStringLoader.LoadString(-1874769602) + arg_v + ResourceStringLoader.LoadString(-1874769645));
					}
				} else if (arg_k == ResourceStringLoader.LoadString(-1874769567)) {
					if (arg_v == ResourceStringLoader.LoadString(-1874769663)) {
						session.ClosePort();
						Log.Info(session + ResourceStringLoader.LoadString(-1874769412));
					} else if (arg_v == ResourceStringLoader.LoadString(-1874769418)) {
						Log.Info(session + ResourceStringLoader.LoadString(-1874769452));
						session.CloseOthers();
					}
				}
			}
		} catch (CommandException) {
			throw;
		} catch (Exception exc) {
			throw new CommandException(ErrorCode.ClientArgValueWrongFormat, exc, ResourceStringLoader.LoadString(-1874769787));
		}
		return null;
	}

	private static XElement GetConnectedClients() {
		return new XElement(ResourceStringLoader.LoadString(-1874769472), ClientSession.GetSessions().Select(DescribeClient));
	}

	/// <summary>
	/// Empties the shared client queue and returns null, so the reply is an empty envelope.
	/// </summary>
	private static XElement ClearConnectedClients() {
		ClientQueue.Instance.Clear();
		return null;
	}

	/// <summary>
	/// Splits at the first '=' only, so "a=b=c" gives the name "a" and the value "b=c". Without an
	/// '=', argParts[1] throws and HandleRequest reports a format error.
	/// </summary>
	private static XElement ParseArgument(string r) {
		var argParts = r.Split(new[] { '=' }, 2);
		return new XElement(ResourceStringLoader.LoadString(-1874759045), new XAttribute(ResourceStringLoader.LoadString(-1874758234), argParts[0]), new XAttribute(ResourceStringLoader.LoadString(-1874757884), argParts[1]));
	}

	/// <summary>
	/// Builds the one-line help signature of a command, leaving out hardcoded option arguments.
	/// </summary>
	private static string DescribeCommand(PrinterCommand cmd) {
		string[] args = cmd.Arguments
			.Where(arg => arg.GetArgType() != ArgType.OptionHardcoded)
			.Select(arg => arg.GetName() + ResourceStringLoader.LoadString(-1874769481))
			.ToArray();
		return cmd.GetName() + ResourceStringLoader.LoadString(-1874759900) + string.Join(ResourceStringLoader.LoadString(-1874760375), args) + ResourceStringLoader.LoadString(-1874759908);
	}

	/// <summary>
	/// Each client is listed with its name, last access time, settings and whether its port is
	/// open.
	/// </summary>
	private static XElement DescribeClient(ClientSession client) {
		return XmlHelper.ToXml(new PortRecord<string, DateTime, FPSettings, bool>(client.ToString(), client.GetLastAccess(), client.GetSettings(), client.IsPortOpen()), ResourceStringLoader.LoadString(-1874769476));
	}
}
