using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace ZFPlabTranslator.Lab
{
    /// <summary>
    /// A command definition file, as XmlSerializer reads it. Its result wrapper is read from the
    /// file's text by PrinterCommand.LoadCommands.
    /// </summary>
    [XmlRoot("Command")]
    public sealed class XCommand
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public byte code;
        [XmlAttribute] public bool enabled = true;
        [XmlAttribute] public int index;
        [XmlAttribute] public bool raw;
        [XmlAttribute] public bool locked;
        [XmlElement("Arg")] public List<CommandArgument> Arguments = new List<CommandArgument>();

        public PrinterCommand ToCommand()
        {
            PrinterCommand command = new PrinterCommand();
            command.SetName(name);
            command.SetCode(code);
            command.SetIsEnabled(enabled);
            command.SetIndex(index);
            command.SetIsRaw(raw);
            command.SetIsLocked(locked);
            command.Arguments.AddRange(Arguments);
            return command;
        }
    }

    public enum ArgType
    {
        OptionHardcoded,
        Decimal_plus_80h,
        Decimal,
        Decimal_with_format,
        Text,
        DateTime,
        Option,
        Flags
    }

    /// <summary>
    /// One argument of a command: its definition, and on a request's copy the value it gave.
    /// </summary>
    public sealed class CommandArgument
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public ArgType type;
        [XmlAttribute] public bool output;
        [XmlAttribute] public bool optional;
        [XmlAttribute] public string prefix;
        [XmlAttribute] public string format;
        [XmlAttribute] public int maxLength = int.MaxValue;
        [XmlAttribute] public string timeFormat;
        [XmlAttribute] public string value = string.Empty;
        [XmlElement("Option")] public List<KeyValuePairText<string, string>> Options = new List<KeyValuePairText<string, string>>();

        public string GetName() { return name; }
        public string GetValue() { return value; }
        public void SetValue(string p) { value = p; }
        public ArgType GetArgType() { return type; }
        public bool GetIsOutputArg() { return output; }
        public bool GetIsOptional() { return optional; }
        public string GetPrefix() { return prefix; }
        public string GetFormat() { return format; }
        public int GetTextboxMaxLenght() { return maxLength; }
        public string GetFpTimeFormat() { return timeFormat; }
        public CommandArgument Copy() { return (CommandArgument)MemberwiseClone(); }
    }

    public sealed class KeyValuePairText<TKey, TValue>
    {
        [XmlAttribute] public TKey key;
        [XmlAttribute] public TValue value;

        public TKey GetKey() { return key; }
        public TValue GetValue() { return value; }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Reads a decimal with '.' or ',' as the decimal separator, whatever the culture.
        /// </summary>
        public static bool TryDecimalInvariant(this string text, out decimal result)
        {
            return decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
        }

        public static string Truncate(this string text, int max)
        {
            return text.Length > max ? text.Substring(0, max) : text;
        }
    }

    /// <summary>
    /// The printer's text encoding: each character from 0 to 255 is the one byte of the same code,
    /// as the Decimal_plus_80h and \xHH arguments expect; any other character becomes '?'.
    /// </summary>
    public sealed class FiscalEncoding : Encoding
    {
        public FiscalEncoding() : base(28591) { }

        public override int GetByteCount(char[] chars, int index, int count) { return Latin1.GetByteCount(chars, index, count); }
        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) { return Latin1.GetBytes(chars, charIndex, charCount, bytes, byteIndex); }
        public override int GetCharCount(byte[] bytes, int index, int count) { return count; }
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) { return Latin1.GetChars(bytes, byteIndex, byteCount, chars, charIndex); }
        public override int GetMaxByteCount(int charCount) { return charCount; }
        public override int GetMaxCharCount(int byteCount) { return byteCount; }
    }

    public static class Consts
    {
        public const string SINGLE_SPACE = " ";
        public const string EXPECTED_SOME_ARGS = "The command expects arguments.";
        public const string EXPECTED_DOUBLEBYTE = "\\x must be followed by two hex digits.";
        /// <summary>The argument whose value code 241 sends.</summary>
        public const string OUTPUT_ARG = "output";
        /// <summary>The argument whose value code 254 writes to the printer.</summary>
        public const string GENERAL_RESULT = "result";
    }
}

namespace AtsProtClient
{
    /// <summary>
    /// The names of the command definitions and of the command elements. The four that
    /// RequestProcessor.HandleRequest builds a command with are taken from the same strings.
    /// </summary>
    public static class Consts
    {
        public static readonly string cmdIdAttrName = ResourceStringLoader.LoadString(-1874758234);
        public static readonly string cmdArgsWrapperElementName = ResourceStringLoader.LoadString(-1874759052);
        public static readonly string cmdArgElementName = ResourceStringLoader.LoadString(-1874759045);
        public static readonly string argvElementName = ResourceStringLoader.LoadString(-1874757884);

        public const string resultCommandWrapperElementName = "Result";
        public const string resultCommand = "Field";
        public const string respFldElementName = "RespField";
        public const string monitorAdresses = "MonitorAddresses";
        public const string orderedRespFieldAttrName = "ordered";
        public const string prototypeAttrName = "type";
        public const string byteNumberAttrName = "byte";
        public const string bitNumberAttrName = "bit";
        public const string formatAttrName = "format";

        public const string FISCAL_ON_OK_res_fld = "OK";
        /// <summary>The clients' date format.</summary>
        public const string fpTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const string WARN_ = "WARNING";
        /// <summary>The command string of code 255, which only reads.</summary>
        public const string NO_RAW_FP_DATA = "";
        public const char charQ = '"';
        public const char charDelimeter = ';';
    }
}
