/*
 * Tests PrinterCommand's parsing and building rules with no HTTP and no printer. Build resolves a
 * command element through ResolveCommand and renders it with BuildCommandString. Apply splits a
 * printer answer into result values through ApplyArguments. Both use the test definitions that
 * Server writes, plus the shipped ones. FiscalPrinterException messages are checked in English and
 * Bulgarian, and the static culture and encoding are restored in finally blocks because other
 * tests share them.
 */
using System.Xml.Linq;
using Xunit;
using ZFPlabTranslator.Lab;
using static Server;

/// <summary>
/// The rules that the jobs rest on: building the command string, reading the printer's answer
/// into the result fields, resolving a command, and the printer's error messages.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Ready runs Server's static constructor, which loads the test definitions these rules resolve
    /// against.
    /// </summary>
    public RuleTests() { Ready(); }

    /// <summary>Resolves the command with the given arguments, every other one left empty.</summary>
    static string Build(string name, params string[] args)
    {
        // Every argument except the hardcoded ones is first given an empty value, and the test's
        // own values are appended after them. The expected strings show that the given value is
        // the one used. Hardcoded arguments are left out because the definition supplies their
        // value, such as '!' in Build.
        string[] empty = PrinterCommand.CommandsByName[XmlHelper.NormalizeKey(name)].Arguments
            .Where(a => a.GetArgType() != ArgType.OptionHardcoded).Select(a => a.GetName() + "=").ToArray();
        return PrinterCommand.ResolveCommand(Command(name, empty.Concat(args).ToArray())).BuildCommandString();
    }

    /// <summary>
    /// Code 66 gives the leading 'B' and the hardcoded '!' closes the string. Decimal_plus_80h adds
    /// 0x80, so 5 becomes 0x85. A comma in a decimal becomes a dot. Format "0.00" pads 12.5 to
    /// 12.50. Text is cut to maxLength 5. A \x41 escape gives 'A'. A comma inside text is kept.
    /// </summary>
    [Theory]
    [InlineData("plus=5", "B\u0085!")]
    [InlineData("amount=1,5", "B1.5!")]
    [InlineData("formatted=12.5", "B12.50!")]
    [InlineData("tagged=12.5", "B12.5X!")]
    [InlineData("text=abcdefgh", "Babcde!")]
    [InlineData("date=2026-12-13 10:30:00", "B1312261030!")]
    [InlineData("pay=2", "B2!")]
    [InlineData("text=a\\x41b", "BaA!")]
    [InlineData("text=a,b&formatted=1", "Ba,b1.00!")]
    public void BuildCommandStringWritesEachArgumentType(string args, string expected)
    {
        Assert.Equal(expected, Build("Build", args.Split('&')));
    }

    [Theory]
    [InlineData("plus=x")]
    [InlineData("amount=abc")]
    [InlineData("date=13.12.2026")]
    [InlineData("text=\\x4")]
    public void BuildCommandStringRefusesABadArgument(string arg)
    {
        // A non-numeric decimal, a date in another format, or an escape with one hex digit fails
        // with ServCreateCmdString.
        CommandException error = Assert.Throws<CommandException>(() => Build("Build", arg));
        Assert.Equal(ErrorCode.ServCreateCmdString, error.GetCode());
    }

    [Fact]
    public void BuildCommandStringSeparatesOutputArgumentsButAfterAnOptionalOne()
    {
        // Code 70 gives 'F'. A ';' follows a but not the optional b, so x, y and z come out as
        // "x;yz".
        Assert.Equal("Fx;yz", Build("Fields", "a=x", "b=y", "c=z"));
    }

    [Fact]
    public void BuildCommandStringOfTheCodesAbove240()
    {
        // For code 241, a comma in the output argument becomes the resource separator and the
        // quote becomes ';'. WriteRaw passes its base64 text unchanged. ReadRaw with empty
        // arguments renders as the NO_RAW_FP_DATA constant.
        Assert.Equal("1" + H(-1874758800) + "2;3", Build("List", "output=1,2\"3"));
        Assert.Equal("QUJD", Build("WriteRaw", "result=QUJD"));
        Assert.Equal(AtsProtClient.Consts.NO_RAW_FP_DATA, Build("ReadRaw"));
    }

    static string[] Apply(string name, string answer)
    {
        // Each result element's value is read from the same attribute name that Arg uses for
        // argument values.
        return PrinterCommand.CommandsByName[XmlHelper.NormalizeKey(name)].ApplyArguments(answer)
            .Select(e => (string)e.Attribute(H(-1874757884))).ToArray();
    }

    [Fact]
    public void ApplyArgumentsReadsEachResultType()
    {
        // The decimal loses its padding and trailing letter. 0x85 reads as 5 after taking away
        // 0x80. At byte 0 bit 2, 0x05 (binary 101) reads 1. The ddMMyy value 131226 becomes 13
        // December 2026. A trailing ';' is accepted.
        Assert.Equal(new[] { "a", "-12.50", "5", "1", "2026-12-13 00:00:00", "raw" }, Apply("Typed", "a;  -12.50A;\u0085;\u0005;131226;raw;"));
        // An answer of just "OK" comes back as its first value.
        Assert.Equal("OK", Apply("Typed", "OK")[0]);
        System.Text.Encoding shipped = Tremol.FP.TextEncoding;
        try
        {
            // In code page 1251, byte 0x85 decodes as U+2026, so the same field must still read 5.
            // The static encoding is put back in finally.
            Tremol.FP.TextEncoding = System.Text.Encoding.GetEncoding(1251);
            Assert.Equal("5", Apply("Typed", "a;1;\u2026;\u0005;131226;raw")[2]);
        }
        finally
        {
            Tremol.FP.TextEncoding = shipped;
        }
    }

    [Fact]
    public void ApplyArgumentsTakesAFieldCountMismatchOnlyForCodes32And241()
    {
        // Code 32 fills both result fields from a single value.
        Assert.Equal(new[] { "x", "x" }, Apply("Repeat", "x"));
        // Code 241 keeps the whole answer, separators included, in one field.
        Assert.Equal(new[] { "1;2;3" }, Apply("List", "1;2;3"));
        // For code 84, too few fields, too many fields, or an unparsable date all raise
        // ServMismatchBetweenDefinitionAndFPResult.
        foreach (string answer in new[] { "a;b", "1;2;3;4;5;6;7", "a;1;\u0085;\u0005;99;raw" })
        {
            CommandException error = Assert.Throws<CommandException>(() => Apply("Typed", answer));
            Assert.Equal(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, error.GetCode());
        }
    }

    [Fact]
    public void ResolveCommandRefusesWhatTheDefinitionLacks()
    {
        XElement argumentWithoutName = new XElement(H(-1874769117), new XAttribute(H(-1874758234), "SellItem"),
            new XElement(H(-1874759052), new XElement(H(-1874759045), new XAttribute(H(-1874757884), "1"))));
        // Each case pairs a malformed command with its code: a missing name attribute, an argument
        // without a name, missing arguments, an argument the definition lacks, and an unknown
        // command.
        var cases = new (XElement command, ErrorCode code)[]
        {
            (new XElement("command"), ErrorCode.ClientAttrDefMissing),
            (argumentWithoutName, ErrorCode.ClientAttrDefMissing),
            (Command("SellItem"), ErrorCode.ClientArgDefMissing),
            (Command("SellItem", "colour=red"), ErrorCode.ServArgDefMissing),
            (Command("Fly"), ErrorCode.ServDefMissing),
        };
        foreach (var c in cases)
            Assert.Equal(c.code, Assert.Throws<CommandException>(() => PrinterCommand.ResolveCommand(c.command)).GetCode());
    }

    [Fact]
    public void FiscalPrinterExceptionNamesTheParameterAndByteOrTheError()
    {
        try
        {
            // cultureName is static and picks the message language. It is set back to "bg-BG" in
            // finally.
            FiscalPrinterException.cultureName = "en-US";
            // The hex digits of the code give the parameter and the byte: 0x23 means parameter 2,
            // byte 3. A byte digit of B is shown as "?", and an unknown code such as 999 gives the
            // generic message.
            Assert.Equal("Invalid input value in parameter 2 byte 3.", new FiscalPrinterException(0x23).Message);
            Assert.Equal("Invalid input value in parameter 1 byte ?.", new FiscalPrinterException(0x1B).Message);
            Assert.Equal("No paper in the printer", new FiscalPrinterException(ExceptionTypeWithMessage.Exception_COMM_ERROR_NO_PAPER).Message);
            Assert.Equal("Unknown error!", new FiscalPrinterException(999).Message);
        }
        finally
        {
            FiscalPrinterException.cultureName = "bg-BG";
        }
        // 19 is 0x13, so the Bulgarian message names parameter 1, byte 3.
        Assert.Equal("Грешна входна стойност в параметър 1 байт 3.", new FiscalPrinterException(19).Message);
        Assert.Equal("Времето за изчакване е изтекло", new FiscalPrinterException(ExceptionTypeWithMessage.Exception_SERV_COMM_TIMEOUT).Message);
    }
}
