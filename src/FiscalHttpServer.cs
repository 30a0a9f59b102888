/*
 * Serves fiscal printer commands over HTTP and answers each request with one XML envelope. Start
 * opens the listener, starts a 15-second timer that closes idle non-TCP ports, and queues a loop
 * that hands each incoming request to the thread pool. NetRequestProcess gets a command in one of
 * two ways: for one HTTP method it builds the command from the URL through RequestProcessor, and
 * otherwise it parses the XML request body. ExecuteLabOrServCommand then runs the command on the
 * client's port while the session is marked busy, and SendResponse wraps the answer or the error.
 * Request threads and the timer callback share the client sessions, their settings and their
 * last-access times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Tremol;

public sealed class FiscalHttpServer
{
	#region Initialization

	public static bool DebugLogging = false;
	public static bool AutoRestart = true;

	/// <summary>
	/// Incremented with Interlocked so that concurrent requests each log a distinct sequence
	/// number.
	/// </summary>
	private static int CommandCounter = 0;

	HttpListener _httpListener;
	Timer CheckTimeouts_Timer;

	/// <summary>
	/// Sent in place of the printer answer when the resolved command is raw.
	/// </summary>
	private XElement KeepConnectionResponse = new XElement(ResourceStringLoader.LoadString(-1874758608), ResourceStringLoader.LoadString(-1874760795));

	#endregion
	#region Initialize and start HttpListener

	/// <summary>
	/// Each shutdown step has its own try block, so a failure in one step does not skip the others.
	/// A null listener or a null timer (for example after a failed Start) only ends up in a
	/// swallowed exception.
	/// </summary>
	public void Stop()
	{
		Log.Info(ResourceStringLoader.LoadString(-1874769503));
		try
		{
			if (_httpListener.IsListening)
				_httpListener.Stop();
		}
		catch (Exception ex)
		{
			if (Debugger.IsAttached)
				Console.WriteLine(ex.Message);
		}

		try
		{
			_httpListener.Close();
		}
		catch (Exception ex)
		{
			if (Debugger.IsAttached)
				Console.WriteLine(ex.Message);
		}

		try
		{
			CheckTimeouts_Timer.Dispose();
		}
		catch { }
	}

	/// <summary>
	/// Creates a new listener on every call, so the retry in Start replaces the listener that
	/// failed. The timeout timer is started only after the listener has started.
	/// </summary>
	void Listen() {
		_httpListener = new HttpListener();
		_httpListener.Prefixes.Add(ResourceStringLoader.LoadString(-1874769519));
		_httpListener.Start();
		DoTimeouts();
	}


	/// <summary>
	/// Returns true if started successfully.
	/// Starts server listener and timeout checkers
	/// </summary>
	public bool Start() {
		bool ret = false;
		try {
			Listen();
			ret = true;

		} catch (HttpListenerException ex) {
			// Error code 5 is the Windows access-denied code. It is handled by registering the
			// prefix in the URL ACL and retrying Listen once; any other failure is only logged.
			if (ex.ErrorCode == 5) {
				try {
					NetHelper.RegisterNamespaceToUrlAcl(ResourceStringLoader.LoadString(-1874769519));
					Listen();
					ret = true;
				} catch (Exception ex1) {
					Log.Error(ResourceStringLoader.LoadString(-1874769526) + ex1.Message);
				}
			} else {
				Log.Error(ResourceStringLoader.LoadString(-1874770336) + ex.Message);
			}
		} catch (Exception ex2) {
			Log.Error(ResourceStringLoader.LoadString(-1874770336) + ex2.Message);
		}
		Log.Info(ResourceStringLoader.LoadString(-1874770361));


		// Queued even when ret is false: a listener that never started reports IsListening as
		// false, so the loop ends at once.
		ThreadPool.QueueUserWorkItem(new WaitCallback(threadPool_ListenHttp)); //start listen net requests for client commands

		return ret;
	}



	/// <summary>
	/// GetContext blocks until a request arrives, and each context goes to its own pool thread, so
	/// a slow printer call never holds up accepting. After Stop, GetContext throws; the error is
	/// logged and the loop ends on the next IsListening check.
	/// </summary>
	void threadPool_ListenHttp(object o) {

		while (_httpListener.IsListening) {
			try {
				ThreadPool.QueueUserWorkItem(new WaitCallback(NetRequestProcess), _httpListener.GetContext());
			} catch (Exception ex) {
				Log.Info(ResourceStringLoader.LoadString(-1874771400) + ex.Message);
			}
		}
	}



	#endregion HttpListener

	#region Net interface execution


	/// <summary>
	/// Callback function of thread pool, executed on each request from client
	/// Called by threadPool_ListenHttp()
	/// </summary>
	void NetRequestProcess(object threadPoolArgObj) {
		HttpListenerContext httpContext = threadPoolArgObj as HttpListenerContext;
		HttpListenerRequest inRequest = httpContext.Request;
		HttpListenerResponse outResponse = httpContext.Response;

		// The same path test makes HandleRequest return null, so these requests are neither logged
		// here nor executed and get an empty envelope.
		if (!inRequest.Url.LocalPath.Contains(ResourceStringLoader.LoadString(-1874769080))) {
			Log2.PortHandler.Write();
		}

		try {
			ClientSession clientSession = ClientSession.FromRequest(inRequest);
			XElement incomingCommand = null;
			if (inRequest.HttpMethod == ResourceStringLoader.LoadString(-1874770403)) {
				incomingCommand = RequestProcessor.HandleRequest(inRequest, clientSession);
				// A null result, or an element that is not a command (help, client list, settings
				// and so on), is already the final answer and skips execution.
				if (incomingCommand == null || incomingCommand.Name != ResourceStringLoader.LoadString(-1874769117)) {
					SendResponse(outResponse, null, incomingCommand);
					return;
				}
			} else {
				incomingCommand = ReceiveCommand(inRequest);
			}

			PrinterCommand cmd = PrinterCommand.ResolveCommand(incomingCommand);
			Log2.PortHandler.WriteCommand(cmd.GetContent());


			string answer = ExecuteLabOrServCommand(cmd, clientSession);
			// Raw commands get the fixed keep-connection element instead of their answer.
			if (!cmd.GetIsRaw()) {
				SendResponse(outResponse, null, cmd.ApplyArguments(answer));
			} else {
				SendResponse(outResponse, null, KeepConnectionResponse);
			}
		} catch (CommandException ex) {
			try {
				SendResponse(outResponse, ex, (XElement)null); //response is internally generated on Lab errors
			} catch (Exception ex2) {
				Log.Error(ResourceStringLoader.LoadString(-1874770429) + ex2.Message);
			}
			return;

		} catch (Exception ex) {
			try {
				SendResponse(outResponse, new CommandException(ErrorCode.ServUndefined, ex, ResourceStringLoader.LoadString(-1874770208)),
					new XElement(ResourceStringLoader.LoadString(-1874770211), XmlHelper.ToString_All(ex))
				);
			} catch (Exception ex2) {
				Log.Error(ResourceStringLoader.LoadString(-1874770429) + ex2.Message);
			}
		} finally {
			try {
				outResponse.Close();
			} catch { }
		}
	}

	/// <summary>
	/// Reads the whole body as text before parsing so that it can be logged. Any read or parse
	/// failure is reported as ClientInvalidPostFormat.
	/// </summary>
	private XElement ReceiveCommand(HttpListenerRequest p) {
		try {
			String str = new StreamReader(p.InputStream).ReadToEnd();
			Log2.PortHandler.Write(str);
			// With DTD processing prohibited and no resolver, the body cannot pull in external
			// entities.
			XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			using (XmlReader reader = XmlReader.Create(new StringReader(str), settings))
				return XElement.Load(reader, LoadOptions.None);
		}
		catch (Exception ex) {
			throw new CommandException(ErrorCode.ClientInvalidPostFormat, ex, ResourceStringLoader.LoadString(-1874770230));
		}
	}


	/// <summary>
	/// A null element passes through as an array with one null entry, which LINQ to XML ignores
	/// when adding content.
	/// </summary>
	void SendResponse(HttpListenerResponse _HttpListenerResponse, CommandException excep, XElement _xElement) {
		SendResponse(_HttpListenerResponse, excep, new[] { _xElement });
	}

	/// <summary>
	/// Errors are reported inside the XML while the HTTP status stays 200. The result attribute
	/// holds a fixed value on success and the numeric ErrorCode on failure.
	/// </summary>
	void SendResponse(HttpListenerResponse _HttpListenerResponse, CommandException excep, IEnumerable<XElement> _xElements) {

		XElement err = null;

		if (excep != null) {
			// The three printer attributes (command, status and device error code) are added only
			// for FPException; for other codes the null array adds nothing.
			err = new XElement(ResourceStringLoader.LoadString(-1874770275),
					new XAttribute(ResourceStringLoader.LoadString(-1874770301), ResourceStringLoader.LoadString(-1874770060)),
					new XAttribute(ResourceStringLoader.LoadString(-1874757741), excep.GetCode()),
					excep.GetCode() == ErrorCode.FPException ? new[] {
						new XAttribute(ResourceStringLoader.LoadString(-1874770055), excep.GetFpCommand().ToString(ResourceStringLoader.LoadString(-1874768859))),
						new XAttribute(ResourceStringLoader.LoadString(-1874770068), excep.GetFpStatus().ToString(ResourceStringLoader.LoadString(-1874768859))),
						new XAttribute(ResourceStringLoader.LoadString(-1874770093), excep.GetFpErrorCode().ToString(ResourceStringLoader.LoadString(-1874768859)))
					} : null,
					new XElement(ResourceStringLoader.LoadString(-1874770100), XmlHelper.Strip(excep.Message)));
		}
		XElement docRes = new XElement(ResourceStringLoader.LoadString(-1874757949),
			new XAttribute(ResourceStringLoader.LoadString(-1874770114), excep == null ? ResourceStringLoader.LoadString(-1874760054) : ((int)excep.GetCode()).ToString()),
			err,
			_xElements
			);
		string str = docRes.ToString();
		Log2.PortHandler.WriteResponse(str);
		_HttpListenerResponse.Headers.Add(ResourceStringLoader.LoadString(-1874770139), ResourceStringLoader.LoadString(-1874759892));
		byte[] strBin = Encoding.UTF8.GetBytes(str);
		_HttpListenerResponse.StatusCode = 200;
		_HttpListenerResponse.KeepAlive = false;
		// The content length is the UTF-8 byte count, which can be larger than the character count
		// when the text has non-ASCII characters.
		_HttpListenerResponse.ContentLength64 = strBin.Length;
		_HttpListenerResponse.ContentEncoding = Encoding.UTF8;
		_HttpListenerResponse.ContentType = ResourceStringLoader.LoadString(-1874770173);
		var output = _HttpListenerResponse.OutputStream;
		try {
			output.Write(strBin, 0, strBin.Length);

		} catch (Exception ex) {
			Log.Error(ResourceStringLoader.LoadString(-1874769945) + ex.Message);
			// Retries the write once with a different content type; a second failure is swallowed.
			try {
				_HttpListenerResponse.ContentType = ResourceStringLoader.LoadString(-1874769957);
				output.Write(strBin, 0, strBin.Length);
			} catch { }
		}
	}


	/// <summary>
	/// Commands from one session run one at a time: it waits until the session is free, sets
	/// IsBusy, and clears it in the finally block. The FE and TEST branches do not return inside
	/// the try, so they reach the final return null.
	/// </summary>
	private string ExecuteLabOrServCommand(PrinterCommand currCmd, ClientSession thisClient) {
		String ret = null;

		try {
			thisClient.WaitWhileBusy();
			thisClient.IsBusy = true;
			Log.Info(thisClient + ResourceStringLoader.LoadString(-1874770013));
			ret = string.Empty;

			ClientSession otherClient = null;
			try {
				// When another client's session is taken over, that is only logged; a failure
				// while taking it over becomes ServDisconnectOtherClientErr.
				otherClient = thisClient.TakeOverSession();
				if (otherClient != null) {
					Log.Warning(thisClient + ResourceStringLoader.LoadString(-1874770037) + otherClient);
				}
			} catch (Exception ex) {
				throw new CommandException(ErrorCode.ServDisconnectOtherClientErr, ex, ResourceStringLoader.LoadString(-1874770844));
			}


			// These commands get a fixed reply without opening the port.
			if (currCmd.IsCodeAB()) {
				Log.Info(ResourceStringLoader.LoadString(-1874770872) + currCmd.BuildCommandString());
				ret = ResourceStringLoader.LoadString(-1874770907) + '\u0083' +
					ResourceStringLoader.LoadString(-1874770939);
				Log.Info(ResourceStringLoader.LoadString(-1874770780) + ret);
				return ret;
			}

			Log.Info(thisClient + ResourceStringLoader.LoadString(-1874770799) + thisClient.GetSettings());
			FP fp = thisClient.GetPort();
			Log.Info(thisClient + ResourceStringLoader.LoadString(-1874770815));
			string command = currCmd.BuildCommandString();
			Log.Info(thisClient + ResourceStringLoader.LoadString(-1874770585) + command + ResourceStringLoader.LoadString(-1874770597) +
				Interlocked.Increment(ref CommandCounter) + ResourceStringLoader.LoadString(-1874770636) + DateTime.Now.ToString(ResourceStringLoader.LoadString(-1874770669)));

			// The port object is disposed after every command, so each command opens the port
			// again.
			using (fp) {
				try {
					fp.OpenPort(thisClient.ToString());
					if (currCmd.IsCodeFE()) {
						// The command string is Base64. Its decoded bytes are written verbatim,
						// and nothing is read back.
						byte[] cmd = Convert.FromBase64String(command);
						fp.port.Write(cmd, 0, cmd.Length);
						Log.Info(thisClient + ResourceStringLoader.LoadString(-1874770686));
						Log.Info(string.Concat(cmd.Select(b => b.ToString(ResourceStringLoader.LoadString(-1874768859)).PadRight(3, ' ')).ToArray()));
					} else if (currCmd.IsCodeFF()) {
						string endChars = currCmd.Arguments.Where(a => a.GetName() == ResourceStringLoader.LoadString(-1874771413)).FirstOrDefault().GetValue();
						string totalLength = currCmd.Arguments.Where(a => a.GetName() == ResourceStringLoader.LoadString(-1874771427)).FirstOrDefault().GetValue();
						List<byte> retBuffer = new List<byte>();

						// A one-character terminator means reading until that byte arrives; an
						// empty terminator means reading exactly totalLength bytes. A terminator
						// longer than one character is rejected.
						if (endChars.Length > 0) {
							if (endChars.Length > 1)
								throw new CommandException(ErrorCode.ClientArgValueWrongFormat, null, ResourceStringLoader.LoadString(-1874770448));
							while (true) {
								retBuffer.Add((byte)fp.port.ReadByte());
								if (retBuffer.Count > 0 && retBuffer.Last() == endChars[0]) {
									// For '@', the read ends only if the byte four places before
									// it is 0x02. For example, 0x02,b1,b2,b3,'@' stops at the
									// fifth byte, but an '@' earlier in the data does not.
									if (endChars[0] != '@') {
										break;
									}
									if (retBuffer.Count >= 5 && retBuffer[retBuffer.Count - 5] == 0x02)
										break;
								}
							}
						} else {
							int len = 0;
							if (!int.TryParse(totalLength, out len))
								throw new CommandException(ErrorCode.ClientArgValueWrongFormat, null, ResourceStringLoader.LoadString(-1874770475));
							// Each failed read becomes ServPortReadTimeout. With totalLength "10",
							// exactly ten bytes are collected.
							while (retBuffer.Count < len) {
								try {
									retBuffer.Add((byte)fp.port.ReadByte());
								} catch (Exception ex) {
									throw new CommandException(ErrorCode.ServPortReadTimeout, ex, ResourceStringLoader.LoadString(-1874770501));
								}
							}
						}

						Log.Info(thisClient + ResourceStringLoader.LoadString(-1874770556) + endChars +
							ResourceStringLoader.LoadString(-1874771334) + totalLength);
						byte[] rawAnswer = retBuffer.ToArray();
						Log.Info(FP.TextEncoding.GetString(rawAnswer, 0, rawAnswer.Length).Replace(ResourceStringLoader.LoadString(-1874768390), string.Empty));
						// Raw bytes go back to the client as Base64.
						return Convert.ToBase64String(rawAnswer);

					} else if (fp.TEST) {
						fp.SendCommand(false, command, new object[0]);
					} else {
						try {
							ret = fp.SendCommandGetString(command, new object[0]);
						} finally {
							// The session log is flushed even when the command throws.
							thisClient.FlushLog();
						}

						if (Log.KeepPortAlive && currCmd.GetIsRaw() && !currCmd.GetIsLocked()) {
							fp.WaitIfBusy(15000, false);
						}
						return ret;
					}
				} catch (FiscalPrinterException ex) {
					byte fpCommand = 0;
					byte fpStatus = 0;
					try {
						// For error codes below 256, bytes 2 and 3 of the last raw response are
						// taken as the command and the status. If the response is too short, both
						// stay 0.
						if (ex.ErrorCode < 256) {
							fpCommand = fp.LastFullRespRaw[2];
							fpStatus = fp.LastFullRespRaw[3];
						}
					} catch { }
					// The message lists every byte of the last raw response, and SendResponse
					// turns the three values set below into attributes.
					CommandException labEx = new CommandException(ErrorCode.FPException, ex, ResourceStringLoader.LoadString(-1874771347) +
						string.Join(ResourceStringLoader.LoadString(-1874759813), fp.LastFullRespRaw.Select(b => b.ToString(ResourceStringLoader.LoadString(-1874768859))).ToArray()));
					labEx.SetFpCommand(fpCommand);
					labEx.SetFpStatus(fpStatus);
					labEx.SetFpErrorCode(ex.ErrorCode);
					throw labEx;
				}
			}
		} finally		//free connection and check next in line
		{
			thisClient.IsBusy = false;
			Log.Info(thisClient + ResourceStringLoader.LoadString(-1874771376));
		}
		return null;
	}

	#endregion

	#region Timeout exc

	/// <summary>
	/// The first check runs 15000 ms after start and then every 15000 ms.
	/// </summary>
	void DoTimeouts() {
		CheckTimeouts_Timer = new Timer(Revision, null, 15000, 15000);
	}

	/// <summary>
	/// Runs on a timer thread. For each non-TCP session that has been idle for more than 15 seconds
	/// with its port open, it closes the port and resets the last-access time. Because checks run
	/// every 15 seconds, a port can stay open for close to 30 idle seconds: if 14 seconds have
	/// passed at one check, the port is closed at the next check, at 29 seconds.
	/// </summary>
	private static void Revision(object stateinfo) {
		foreach (ClientSession inst in ClientSession.GetSessions()) {
			if (!inst.GetSettings().tcp) {
				TimeSpan timeDiff = DateTime.Now - inst.GetLastAccess();
				if (timeDiff.TotalSeconds > 15 && inst.IsPortOpen()) {
					Log.Info(inst + ResourceStringLoader.LoadString(-1874771455) + (DateTime.Now - inst.GetLastAccess()).TotalSeconds + ResourceStringLoader.LoadString(-1874771242));
					inst.SetLastAccess(DateTime.Now);
					inst.ClosePort();
				}
			}
		}
	}
	#endregion
}
