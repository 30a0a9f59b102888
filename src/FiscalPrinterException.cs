/*
 * Exception that carries a numeric fiscal-device error code and builds its Message from that code,
 * in English or Bulgarian. Each constructor stores the code, records it in the static LastError,
 * and may keep an inner exception, which GetBaseException returns. The static cultureName picks
 * the language for all instances at the moment Message is read.
 */
using System;

public sealed class FiscalPrinterException : Exception
{
    /// <summary>
    /// Static, so it holds the code of the most recently constructed instance on any thread, not
    /// that of a particular exception.
    /// </summary>
    public static ExceptionTypeWithMessage LastError;

    /// <summary>
    /// Kept in its own field rather than passed to a base constructor, so Exception.InnerException
    /// stays null; GetBaseException is the only place it is returned.
    /// </summary>
    private Exception _innerExc;

    public int ErrorCode;

    /// <summary>
    /// Casting an int to the enum accepts any value, so a code with no named member is still stored
    /// and later gets the unknown-error text, unless it is below 256.
    /// </summary>
    public FiscalPrinterException(int error_code)
    {
        this.ErrorCode = error_code;
        LastError = (ExceptionTypeWithMessage)error_code;
        this._innerExc = null;
    }

    /// <summary>
    /// Stores the same values as the int overload; the constructor pairs differ only in argument
    /// type.
    /// </summary>
    public FiscalPrinterException(ExceptionTypeWithMessage err)
    {
        this.ErrorCode = (int) err;
        LastError = err;
        this._innerExc = null;
    }

    public FiscalPrinterException(int error_code, Exception innerExc)
    {
        this.ErrorCode = error_code;
        LastError = (ExceptionTypeWithMessage)error_code;
        this._innerExc = innerExc;
    }

    public FiscalPrinterException(ExceptionTypeWithMessage err, Exception innerExc)
    {
        this.ErrorCode = (int) err;
        LastError = err;
        this._innerExc = innerExc;
    }

    /// <summary>
    /// Read on every Message access; only the exact value en-US selects English, and every other
    /// value, including the default, selects Bulgarian.
    /// </summary>
    public static string cultureName = "bg-BG";

    /// <summary>
    /// Returns the stored inner exception as given, or this exception for the constructors that
    /// take none.
    /// </summary>
    public override Exception GetBaseException()
    {
        return _innerExc ?? this;
    }

    public override string Message
    {
      get
      {
          if (cultureName == "en-US")
          {
              // Codes are checked in order: 0 is a program error, 1 to 255 are input-value errors,
              // and the rest go through the named cases.
              if (ErrorCode == 0)
                  return "Program error!";
              if (ErrorCode < 256)
              {
                  string[] parameterNames = new string[] { "", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13", "14", "15" };
                  string[] byteNames = new string[] { "", "1", "2", "3", "4", "5", "6", "7", "8", "9", "?", "?", "?", "?", "?", "?" };
                  // The upper four bits pick the parameter and the lower four the byte: code 0x23
                  // (35) reads parameter 2 byte 3, and 0x1A (26) reads parameter 1 byte ?, since
                  // byte positions 10 to 15 have no number. A zero nibble gives an empty name, so
                  // 0x05 leaves the parameter blank.
                  return String.Format("Invalid input value in parameter {0} byte {1}.", parameterNames[ErrorCode >> 4], byteNames[ErrorCode & 15]);
              }
              // Only codes of 256 or more reach this switch.
              switch ((ExceptionTypeWithMessage)ErrorCode)
              {
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_LOST_DATA: return "The integrity of the input data is broken, the connection between the fiscal device and the computer is probably bad!";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_EJ_IS_OPENED: return "The electronic journal is opened";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_FISCAL_MEM_IS_FULL: return "The OCR rolls are exhausted!";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_COVER_IS_OPENED: return "The device cover is opened!";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_NO_PAPER: return "No paper in the printer";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_NO_PRINTER: return "Nonexistent printer";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_PRINTER_NO_RESPONSE: return "No connection with the printer!";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_PRINTER_PAPER_JAM: return "Paper jam in the printer";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_PRINTER_MECHANICAL_ERROR: return "Printer mechanical error. Restart the operation after turning the fiscal printer off and on!";
                  case ExceptionTypeWithMessage.Exception_COMM_ERROR_NAP_ETHERNET_NOT_CONFIGURED: return "The network is not configured!";
                  case ExceptionTypeWithMessage.Exception_SERV_COMM_REREAD_CONFIG: return "Error reloading the configuration of FPlabServer.";
                  case ExceptionTypeWithMessage.Exception_SERV_COMM_CLIENT_VERSION: return "The service is not up to date. It needs to be updated.";
                  case ExceptionTypeWithMessage.Exception_SERV_PORT_NOT_INITIALIZED: return "Error in the settings of the connection between the fiscal device and the computer!";
                  case ExceptionTypeWithMessage.Exception_SERV_COMM_ERROR: return "Communication error!";
                  case ExceptionTypeWithMessage.Exception_SERV_COMM_NOT_CONNECTED: return "No connection with the fiscal device!";
                  case ExceptionTypeWithMessage.Exception_SERV_COMM_TIMEOUT: return "The waiting time has expired";
                  // Any code of 256 or more that is not listed, including one with no enum member,
                  // falls here.
                  default: return "Unknown error!";
              }
          }

          // The Bulgarian branch repeats the English checks case for case, in the same order.
          if (ErrorCode == 0)
              return "Програмна грешка!";
          if (ErrorCode < 256)
          {
              string[] parameterNames = new string[] { "", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13", "14", "15" };
              string[] byteNames = new string[] { "", "1", "2", "3", "4", "5", "6", "7", "8", "9", "?", "?", "?", "?", "?", "?" };
              return String.Format("Грешна входна стойност в параметър {0} байт {1}.", parameterNames[ErrorCode >> 4], byteNames[ErrorCode & 15]);
          }
          switch ((ExceptionTypeWithMessage)ErrorCode)
          {
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_LOST_DATA: return "Нарушена е целостта на входните данни, вероятно връзката между касово устройство и компютъра е лоша!";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_EJ_IS_OPENED: return "ЕКАФП е отворена";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_FISCAL_MEM_IS_FULL: return "OCR ролите са изчерпени!";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_COVER_IS_OPENED: return "Устройството е с отворен казионен капак!";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_NO_PAPER: return "Няма хартия в принтера";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_NO_PRINTER: return "Несъществуващ принтер";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_PRINTER_NO_RESPONSE: return "Няма връзка с принтера!";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_PRINTER_PAPER_JAM: return "Засядане на хартията в в принтера";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_PRINTER_MECHANICAL_ERROR: return "Механична грешка на принтера. Започнете от ново операцията след като изключите и включите касовия принтер!";
              case ExceptionTypeWithMessage.Exception_COMM_ERROR_NAP_ETHERNET_NOT_CONFIGURED: return "Мрежата е неконфигурирана!";
              case ExceptionTypeWithMessage.Exception_SERV_COMM_REREAD_CONFIG: return "Грешка при презареждане на конфигурацията на FPlabServer.";
              case ExceptionTypeWithMessage.Exception_SERV_COMM_CLIENT_VERSION: return "Службата не е актуална. Необходимо е да се обнови.";
              case ExceptionTypeWithMessage.Exception_SERV_PORT_NOT_INITIALIZED: return "Грешка в настройките на връзката касово устройство - компютър!";
              case ExceptionTypeWithMessage.Exception_SERV_COMM_ERROR: return "Грешка в комуникацията!";
              case ExceptionTypeWithMessage.Exception_SERV_COMM_NOT_CONNECTED: return "Няма връзка с фискално устройство!";
              case ExceptionTypeWithMessage.Exception_SERV_COMM_TIMEOUT: return "Времето за изчакване е изтекло";
              default: return "Неизвестна грешка!";
          }
      }
    }
}
