using System;

/// <summary>
/// The error codes sent to the client in the answer.
/// </summary>
public enum ErrorCode
{
    ServUndefined = 1,
    ServDisconnectOtherClientErr,
    ServPortReadTimeout,
    ServMismatchBetweenDefinitionAndFPResult,
    ServArgDefMissing,
    ServDefMissing,
    ServCreateCmdString,
    ServWaitOtherClientCmdProcessingTimeOut,
    ServSockConnectionFailed,
    ServTCPAuth,
    ClientInvalidPostFormat,
    ClientInvalidGetFormat,
    ClientArgValueWrongFormat,
    ClientAttrDefMissing,
    ClientArgDefMissing,
    ClientSettingsNotInitialized,
    FPException
}

/// <summary>
/// Device and service errors from 256 up; codes below 256 name a parameter and byte.
/// </summary>
public enum ExceptionTypeWithMessage
{
    Exception_COMM_ERROR_LOST_DATA = 256,
    Exception_COMM_ERROR_EJ_IS_OPENED,
    Exception_COMM_ERROR_FISCAL_MEM_IS_FULL,
    Exception_COMM_ERROR_COVER_IS_OPENED,
    Exception_COMM_ERROR_NO_PAPER,
    Exception_COMM_ERROR_NO_PRINTER,
    Exception_COMM_ERROR_PRINTER_NO_RESPONSE,
    Exception_COMM_ERROR_PRINTER_PAPER_JAM,
    Exception_COMM_ERROR_PRINTER_MECHANICAL_ERROR,
    Exception_COMM_ERROR_NAP_ETHERNET_NOT_CONFIGURED,
    Exception_SERV_COMM_REREAD_CONFIG,
    Exception_SERV_COMM_CLIENT_VERSION,
    Exception_SERV_PORT_NOT_INITIALIZED,
    Exception_SERV_COMM_ERROR,
    Exception_SERV_COMM_NOT_CONNECTED,
    Exception_SERV_COMM_TIMEOUT
}

/// <summary>
/// An error answered to the client: its code, its message and, for printer errors, the printer's
/// command, status and error code.
/// </summary>
public sealed class CommandException : Exception
{
    private ErrorCode code;
    private byte fpCommand;
    private byte fpStatus;
    private int fpErrorCode;

    public CommandException(ErrorCode code, string message) : base(message)
    {
        this.code = code;
    }

    public CommandException(ErrorCode code, Exception inner, string message) : base(message, inner)
    {
        this.code = code;
    }

    public ErrorCode GetCode() { return code; }
    public byte GetFpCommand() { return fpCommand; }
    public void SetFpCommand(byte p) { fpCommand = p; }
    public byte GetFpStatus() { return fpStatus; }
    public void SetFpStatus(byte p) { fpStatus = p; }
    public int GetFpErrorCode() { return fpErrorCode; }
    public void SetFpErrorCode(int p) { fpErrorCode = p; }
}
