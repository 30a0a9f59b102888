/*
 * Loads printer command definitions from the XML files in the commands folder into static
 * dictionaries, then reads the host configuration to set the shared text encoding and server id.
 * Each request calls ResolveCommand, which looks up a definition by its normalized name, copies it
 * and writes the client's argument values onto the copy. BuildCommandString turns the copy's
 * arguments into the string sent to the printer, and ApplyArguments writes the printer's
 * semicolon-separated reply into the copy's result elements. LoadCommands must run first, since
 * both dictionaries and Tremol.FP.TextEncoding are filled there and shared by every request.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;
using ZFPlabTranslator.Lab;

/// <summary>
/// Definitions are loaded once into static dictionaries; each request resolves to its own copy.
/// </summary>
public sealed class PrinterCommand
{
    private string name;
    private byte code;
    private bool isEnabled;
    private int index;
    private bool isRaw;
    private bool isLocked;
    private string content;
    /// <summary>
    /// Parsed XML of the definition; for non-raw commands the result wrapper is stripped of
    /// arguments, response fields, monitor addresses and ordered-field attributes at load time.
    /// </summary>
    private XElement document;
    /// <summary>
    /// Stays null for raw commands and for definitions without a result wrapper, and ApplyArguments
    /// expects it to be set.
    /// </summary>
    private IEnumerable<XElement> argumentElements;
    private string filePath;
    /// <summary>
    /// Filled on first use in ApplyArguments with nine prototype names mapped to 0–8, which select
    /// the parsing case in its switch.
    /// </summary>
    private static Dictionary<string, int> s_FisTypeToNumber;

    /// <summary>
    /// Each request's copy gets its own list of argument copies from CopyForRequest.
    /// </summary>
    internal List<CommandArgument> Arguments = new List<CommandArgument>();

    //parse the command from the xml; invoked once during startup; 
    public static Dictionary<string, PrinterCommand> CommandsByName = new Dictionary<string, PrinterCommand>();
    /// <summary>
    /// Keyed by full file path, holding the unmodified XML text of each loaded definition.
    /// </summary>
    public static Dictionary<string, String> CommandTexts = new Dictionary<string, String>();

    public string GetName() { return name; }
    public void SetName(string p) { name = p; }
    public byte GetCode() { return code; }
    public void SetCode(byte p) { code = p; }
    public bool GetIsEnabled() { return isEnabled; }
    public void SetIsEnabled(bool p) { isEnabled = p; }
    public int GetIndex() { return index; }
    public void SetIndex(int p) { index = p; }
    internal bool GetIsRaw() { return isRaw; }
    internal void SetIsRaw(bool p) { isRaw = p; }
    internal bool GetIsLocked() { return isLocked; }
    internal void SetIsLocked(bool p) { isLocked = p; }
    public string GetContent() { return content; }
    public void SetContent(string p) { content = p; }
    public XElement GetDocument() { return document; }
    public void SetDocument(XElement p) { document = p; }
    public IEnumerable<XElement> GetArgumentElements() { return argumentElements; }
    public void SetArgumentElements(IEnumerable<XElement> p) { argumentElements = p; }
    public string GetFilePath() { return filePath; }
    public void SetFilePath(string p) { filePath = p; }
    /// <summary>
    /// 171, 255 and 254 are the byte values 0xAB, 0xFF and 0xFE.
    /// </summary>
    public bool IsCodeAB() { return GetCode() == 171; }
    public bool IsCodeFF() { return GetCode() == 255; }
    public bool IsCodeFE() { return GetCode() == 254; }

    //load from Commands XML definition files
    public static void LoadCommands()
    {
        Log.Info("BEGIN Load Commands");
        FileInfo fileInfo = null;
        string xmlDefinitionStr;
        // Only file names that start with "Command" and do not contain "_No_Xml_Meta" are
        // processed.
        foreach (string filePath in Directory.GetFiles(AppConfig.Commands_XML_folder))
        {
            fileInfo = new FileInfo(filePath);
            //process Command definition files; ignore HostConfig.xml and *_No_Xml_Meta.xml
            if ((fileInfo.Name != "HostConfig.xml") && 
                 fileInfo.Name.StartsWith("Command") && 
                !fileInfo.Name.Contains("_No_Xml_Meta"))
            {
                // A failing file is logged with its name and skipped, and loading continues with
                // the next file.
                try
                {
                    xmlDefinitionStr = File.ReadAllText(filePath);

                    using (TextReader textReader = new StringReader(xmlDefinitionStr))
                    {
                        XmlSerializer deserializer = new XmlSerializer(typeof(XCommand));
                        // The `as` cast yields null when the result is not an XCommand, and such a
                        // file is silently skipped.
                        XCommand xmlCmd = deserializer.Deserialize(textReader) as XCommand;
                        if (xmlCmd != null)
                        {
                            PrinterCommand c = xmlCmd.ToCommand();
                            c.SetContent(xmlDefinitionStr);
                            // The document is parsed again from the same text, so the stripping
                            // below changes only this tree and not the deserialized definition.
                            c.SetDocument(XElement.Parse(c.GetContent()));
                            c.SetFilePath(filePath);
                            //for Send commands: strip the result command definitions for speeding up the processing
                            XElement xResultCmdWrapper = c.GetDocument().Element(AtsProtClient.Consts.resultCommandWrapperElementName);
                            if (!c.GetIsRaw() && (xResultCmdWrapper != null))
                            {
                                xResultCmdWrapper.Descendants(AtsProtClient.Consts.cmdArgElementName).Remove();
                                xResultCmdWrapper.Descendants(AtsProtClient.Consts.respFldElementName).Remove();
                                xResultCmdWrapper.Elements(AtsProtClient.Consts.monitorAdresses).Remove();
                                foreach (XElement xResultCmd in xResultCmdWrapper.Elements(AtsProtClient.Consts.resultCommand))
                                {
                                    xResultCmd.Attributes(AtsProtClient.Consts.orderedRespFieldAttrName).Remove();
                                }
                                // This is a deferred query over the document, so each Count or
                                // ElementAt re-runs it. A request writes its values on the
                                // elements of its own copy (ResolveCommand).
                                c.SetArgumentElements(xResultCmdWrapper.Elements(AtsProtClient.Consts.resultCommand));
                            }
                            // A second file with the same normalized name makes Add throw; the
                            // catch logs it, and that file's text is then not added to
                            // CommandTexts.
                            CommandsByName.Add(XmlHelper.NormalizeKey(c.GetName()), c);
                            CommandTexts.Add(filePath, xmlDefinitionStr);
                        }
                    }                        
                }
                catch(Exception ex)
                {                        
                    Log.Error(ex.Message + fileInfo.Name);                        
                }
            }
        }
        Log.Info("END Load Commands");           

        // Any failure here is logged once, and later steps are skipped; if the encoding cannot be
        // set, ServerId is not assigned either.
        try
        {
            string sHostConfig = File.ReadAllText(Path.Combine(AppConfig.Commands_XML_folder, AppConfig.HostConfig_XML));
            XElement xHostConfig = XElement.Parse(sHostConfig);
            XElement xEndUserClient = xHostConfig.Element("EndUserClient");
            string xEndUserClientType = XmlHelper.GetAttrValue(xEndUserClient, "TransactionType");
            // Any other value uses the codeTable attribute as a code page number, so
            // codeTable="1251" gives Encoding.GetEncoding(1251).
            if (xEndUserClientType == "UTF8")
            {
                Tremol.FP.TextEncoding = new FiscalEncoding();
            }
            else
            {
                Tremol.FP.TextEncoding = Encoding.GetEncoding(Int32.Parse(XmlHelper.GetAttrValue(xEndUserClient, "codeTable")));
            }
            XElement xAppCert = xHostConfig.Element("AppCert");
            AppConfig.ServerId = xAppCert.Value;
            // A failure to open the port is swallowed without logging.
            try
            {
                Log2.PortHandler.Open(AppConfig.ServerId);
            }
            catch 
            {
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
        }
    }

    //fills the expected result fields with the fiscal printer response
    public IEnumerable<XElement> ApplyArguments(string resultStr)
    {
        char fieldDelimiter = ';';
        // Trailing ';' characters are trimmed before splitting, so "A;B;" gives two fields, and an
        // empty reply gives one empty field.
        resultStr = resultStr.TrimEnd(fieldDelimiter);
        string[] resultFields = resultStr.Split(fieldDelimiter);
        // For code 255 the whole trimmed reply goes into the first result element with no field
        // matching; the rest of the elements are left untouched.
        if (this.IsCodeFF())
        {
            this.GetArgumentElements().ElementAt(0).SetAttributeValue(AtsProtClient.Consts.argvElementName, resultStr);
            return this.GetArgumentElements();
        }
        else if (resultFields.Length == 1 && (resultFields[0].Trim() == AtsProtClient.Consts.FISCAL_ON_OK_res_fld) && this.GetArgumentElements().Count() >= 1)
        {
            // A reply consisting only of the OK field sets just the first element and skips the
            // count check.
            this.GetArgumentElements().ElementAt(0).SetAttributeValue(AtsProtClient.Consts.argvElementName, AtsProtClient.Consts.FISCAL_ON_OK_res_fld);
            return this.GetArgumentElements();
        }

        Encoding te = Tremol.FP.TextEncoding;
        int resultFieldsCount = this.GetArgumentElements().Count();
        // Code 241 may return more fields than the definition has elements, and code 32 may return
        // fewer; any other count mismatch throws.
        if (resultFieldsCount != resultFields.Length)
        {
            if (resultFieldsCount < resultFields.Length && this.GetCode() != 241)
            {
                throw new CommandException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, ResourceStringLoader.LoadString(-1874757648));
            }
            else if (resultFieldsCount > resultFields.Length && this.GetCode() != 32)
            {
                throw new CommandException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, ResourceStringLoader.LoadString(-1874757693));
            }
        }

        for (int i = 0; i < resultFieldsCount; i++)
        {
            // ElementAt re-runs the deferred query on each pass, so this is quadratic in the
            // number of result elements.
            XElement xmlResultItem = this.GetArgumentElements().ElementAt(i);
            //resultField default value
            string resultField = string.Empty;
            // For code 32 every result element receives the first reply field.
            if (this.GetCode() == 32)
            {
                resultField = resultFields[0];
            }
            else 
            {
                resultField = resultFields[i];
            }
            string prototypeAttrValue;
            // An element with no prototype attribute, or with one not found in the map, falls
            // through to the raw assignment and warning at the end of the loop.
            if ((prototypeAttrValue = XmlHelper.GetAttrValue(xmlResultItem, AtsProtClient.Consts.prototypeAttrName)) != null)
            {
                if (s_FisTypeToNumber == null)
                {
                    s_FisTypeToNumber = new Dictionary<string, int>(9)
                    {
                        { ResourceStringLoader.LoadString(-1874757754), 0 },
                        { ResourceStringLoader.LoadString(-1874757747), 1 },
                        { ResourceStringLoader.LoadString(-1874758557), 2 },
                        { ResourceStringLoader.LoadString(-1874758571), 3 },
                        { ResourceStringLoader.LoadString(-1874758580), 4 },
                        { ResourceStringLoader.LoadString(-1874758608), 5 },
                        { ResourceStringLoader.LoadString(-1874758619), 6 },
                        { ResourceStringLoader.LoadString(-1874758636), 7 },
                        { ResourceStringLoader.LoadString(-1874758631), 8 }
                    };
                }
                int typeAsNum;
                if (s_FisTypeToNumber.TryGetValue(prototypeAttrValue, out typeAsNum))
                {
                    //parse received resultField value to CLIENT value
                    switch (typeAsNum)
                    {
                        case 0:
                            if (this.GetCode() == 241)
                            {
                                // For code 241 the element gets the whole trimmed reply rather
                                // than its own field.
                                xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, resultStr);
                            }
                            else
                            {
                                xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, resultField);
                            }
                            break;
                        case 1:
                        case 2:
                            // Only digits, '.', ',' and '-' are kept, so "-3.20X" becomes "-3.20".
                            string number = new string(resultField.Where(ch => Char.IsDigit(ch) || ch == '.' || ch == ',' || ch == '-').ToArray());
                            xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, number);
                            break;
                        case 3:
                            // The field must be exactly one character; anything else is a
                            // mismatch.
                            if (resultField.Length != 1)
                            {
                                throw new CommandException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, "expected 1 char, got:" + resultField.Length);
                            }
                            // This reverses the +128 encoding of Decimal_plus_80h: the character
                            // that byte 133 decodes to in the text encoding gives "5".
                            xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, (te.GetBytes(resultField)[0] - 128).ToString());
                            break;
                        case 4:
                            if (resultField.Length != 1)
                            {
                                throw new CommandException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, "expected 1 char, got:" + resultField.Length);
                            }
                            // The single character is re-encoded in the text encoding, and its
                            // byte value is stored as a decimal string, so a byte of 65 gives
                            // "65".
                            xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, te.GetBytes(resultField)[0].ToString());
                            break;
                        case 5:
                            // The response is re-encoded to bytes to test one bit: byte 0x05 with
                            // bit 2 gives "1". Missing byte or bit number attributes throw before
                            // the try, and a response without that byte is a mismatch.
                            byte[] fieldBytes = te.GetBytes(resultField);
                            //xml definition fields
                            int fiscalArrayByteNumber = Int32.Parse(XmlHelper.GetAttrValue(xmlResultItem, AtsProtClient.Consts.byteNumberAttrName));
                            int fiscalBitNumber = Int32.Parse(XmlHelper.GetAttrValue(xmlResultItem, AtsProtClient.Consts.bitNumberAttrName));
                            int byteAsInt;
                            try
                            {
                                byteAsInt = fieldBytes[fiscalArrayByteNumber];
                                xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, ((byteAsInt & (1 << fiscalBitNumber)) > 0) ? "1" : "0");
                            }
                            catch
                            {
                                Log.Error("Index was outside the bounds of the array. FlagsArray=null ");
                                throw new CommandException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, "expected byte " + fiscalArrayByteNumber + ", got:" + fieldBytes.Length);
                            }
                            break;
                        case 6:
                            try
                            {
                                // The field is parsed with the element's format attribute and
                                // rewritten in fpTimeFormat; any failure, including a missing
                                // format attribute, becomes a mismatch error.
                                DateTime dt = DateTime.ParseExact(resultField, XmlHelper.GetAttrValue(xmlResultItem, AtsProtClient.Consts.formatAttrName), CultureInfo.InvariantCulture);
                                xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, dt.ToString(AtsProtClient.Consts.fpTimeFormat));
                            }
                            catch (Exception)
                            {
                                throw new CommandException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, ResourceStringLoader.LoadString(-1874758398));
                            }
                            break;
                        case 7:
                        case 8:
                            xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, resultField);
                            break;
                    }
                    // Skips the fallback assignment and warning below once a known prototype has
                    // been handled.
                    continue;
                }
            }
            // Reached for elements without a known prototype: the raw field is stored and a
            // warning is logged.
            xmlResultItem.SetAttributeValue(AtsProtClient.Consts.argvElementName, resultField);
            Log.Warning(AtsProtClient.Consts.WARN_ + " Unexpected Result Field Name:" + AppConfig.Separator + xmlResultItem);
        }//for
        // Returns the same deferred query, whose elements now carry the argv values.
        return this.GetArgumentElements();
    }

    public static PrinterCommand ResolveCommand(XElement xEndUserCmd)
    {
        PrinterCommand cmdIdentified = null;
        // The command id attribute is required; without it the request is rejected before any
        // lookup.
        XAttribute cmdIdAttr = xEndUserCmd.Attribute(AtsProtClient.Consts.cmdIdAttrName);
        if (cmdIdAttr == null)
        {
            throw new CommandException(ErrorCode.ClientAttrDefMissing, Consts.SINGLE_SPACE + AtsProtClient.Consts.cmdIdAttrName);
        }
        // Lookup uses the same key normalization as LoadCommands.
        if (CommandsByName.TryGetValue(XmlHelper.NormalizeKey(cmdIdAttr.Value), out cmdIdentified))
        {
            // The copy keeps this request's values off the shared definition.
            cmdIdentified = cmdIdentified.CopyForRequest();
            XElement xArgsExpectedWrapper = xEndUserCmd.Element(AtsProtClient.Consts.cmdArgsWrapperElementName);
            // If the argument wrapper is missing, no checks are made and the copy keeps all of the
            // definition's values.
            if (xArgsExpectedWrapper != null)
            {
                IEnumerable<XElement> args = xArgsExpectedWrapper.Elements(AtsProtClient.Consts.cmdArgElementName);
                // An empty wrapper is accepted only when every defined argument is
                // OptionHardcoded.
                if (args.Count()==0) {
                    if (cmdIdentified.Arguments.Count((CommandArgument arg)=>arg.GetArgType()!=ArgType.OptionHardcoded)>0){
                        throw new CommandException(ErrorCode.ClientArgDefMissing, Consts.EXPECTED_SOME_ARGS); 
                    }
                }
                foreach (XElement xArg in args)
                {
                    XAttribute xAttrArgId = xArg.Attribute(AtsProtClient.Consts.cmdIdAttrName);
                    if (xAttrArgId == null)
                    {
                        throw new CommandException(ErrorCode.ClientAttrDefMissing, ResourceStringLoader.LoadString(-1874759101));
                    }
                    // Names are matched exactly with ==; if the client sends the same name twice,
                    // the later value wins.
                    var argDef = cmdIdentified.Arguments.FirstOrDefault(p => p.GetName() == xAttrArgId.Value);
                    if (argDef == null)
                    {
                        throw new CommandException(ErrorCode.ServArgDefMissing, "ZFPLabServerHost's definition for command is missing. Argument:" + xAttrArgId.Value + " is missing, but client sent ");
                    }
                    // The value is stored on this request's copy of the argument. Arguments the
                    // client omits keep the definition's value. A missing argv attribute throws.
                    argDef.SetValue(xArg.Attribute(AtsProtClient.Consts.argvElementName).Value);
                }
            }
            return cmdIdentified;
        }
        // Reached only when the normalized name is not among the loaded definitions.
        throw new CommandException(ErrorCode.ServDefMissing, "ZFPLabServerHost's definition for command is missing. Command:" + cmdIdAttr.Value + " is missing, but client sent ");
    }

    /// <summary>
    /// A copy of the definition for one request, with its own arguments and result fields, so that
    /// requests share no values and each starts from the definition's.
    /// </summary>
    private PrinterCommand CopyForRequest()
    {
        // The shallow clone shares name, content and file path with the definition; arguments and
        // result elements are replaced next.
        PrinterCommand copy = (PrinterCommand)MemberwiseClone();
        copy.Arguments = Arguments.Select(a => a.Copy()).ToList();
        // The document is duplicated only when result elements exist; otherwise the copy shares
        // the definition's tree.
        if (GetArgumentElements() != null)
        {
            copy.SetDocument(new XElement(GetDocument()));
            // The query is re-pointed at the copy's own tree, so ApplyArguments writes there; the
            // wrapper is known to exist because the elements were only set when it did.
            copy.SetArgumentElements(copy.GetDocument().Element(AtsProtClient.Consts.resultCommandWrapperElementName).Elements(AtsProtClient.Consts.resultCommand));
        }
        return copy;
    }

    internal string BuildCommandString()
    {
        try
        {
            int outputArgsAdded = 0;
            StringBuilder _sb = new StringBuilder();
            // Codes 241 and 254 return one argument's value directly and 255 returns a constant;
            // any other code above 240 goes on to the argument loop without a leading code
            // character.
            if (this.GetCode() > 240)
            {
                switch (this.GetCode())
                {
                    case 241:
                        {
                            CommandArgument xArg = this.Arguments.Where(IsOutputArg).FirstOrDefault();
                            if (xArg == null)
                            {
                                throw new CommandException(ErrorCode.ServArgDefMissing, "XML Definition for ERROR_RESULT_ISSUE_ODD_NUMBER2 is missing");
                            }
                            // Commas are replaced by a resource string, and charQ by the
                            // delimiter, in the output argument's value.
                            return xArg.GetValue().Replace(",", ResourceStringLoader.LoadString(-1874758800)).Replace(AtsProtClient.Consts.charQ, AtsProtClient.Consts.charDelimeter);
                        }
                    case 254:
                        {
                            CommandArgument xArg = this.Arguments.Where(IsGeneralResult).FirstOrDefault();
                            if (xArg == null)
                            {
                                throw new CommandException(ErrorCode.ServArgDefMissing, "XML Definition for CNUM_OF_COMMAND_FOR_CLR is missing");
                            }
                            return xArg.GetValue();
                        }
                    case 255:
                        return AtsProtClient.Consts.NO_RAW_FP_DATA;
                    default:
                        break;
                }
            }
            else
            {//fiscal, non-fiscal, reports
                // The code byte becomes the first character, and '{' or '}' is doubled, so code
                // 123 starts the string with "{{".
                _sb.Append((Char)GetCode());
                if (this.GetCode() == '{' || this.GetCode() == '}')
                {
                    _sb.Append((Char)this.GetCode());
                }
            }

            foreach (CommandArgument p in Arguments)
            {
                // Input arguments with a null or empty value are left out entirely, prefix
                // included, while output arguments are always processed.
                if (!p.GetIsOutputArg())
                {
                    if (string.IsNullOrEmpty(p.GetValue()))
                    {
                        continue;
                    }
                    _sb.Append(p.GetPrefix());
                }
                else
                {
                    //produce on output command field delimiter
                    if (outputArgsAdded > 0)
                    {
                        _sb.Append(';');
                    }
                    //if scenario: [, opt] should produce only [ the first command field (fpOptions is ignored).
                    if (outputArgsAdded > 0 && Arguments.Where(a => a.GetIsOutputArg()).ElementAt(outputArgsAdded - 1).GetIsOptional() && _sb.Length >= 2)
                    {
                        // When the previous output argument is optional, the ';' just appended is
                        // removed again.
                        _sb.Remove(_sb.Length - 1, 1);
                    }
                    // The counter lets ElementAt(outputArgsAdded - 1) above refer to the previous
                    // output argument.
                    outputArgsAdded++;
                }
                //produce command arguments
                switch (p.GetArgType())
                {
                    // Hardcoded values are appended exactly as stored.
                    case ArgType.OptionHardcoded:
                        _sb.Append(p.GetValue());
                        continue;
                    // An integer value is shifted by 128 and sent as one byte decoded in the text
                    // encoding, so "12" becomes byte 140; an empty or non-integer value falls to
                    // the error report after the switch.
                    case ArgType.Decimal_plus_80h:
                        if (p.GetValue().Length > 0)
                        {
                            int num;
                            if (int.TryParse(p.GetValue(), out num))
                            {
                                Encoding te = Tremol.FP.TextEncoding;
                                if (te == null)
                                {
                                    // Without a configured encoding, code page 1252 is used and a
                                    // warning is logged.
                                    te = Encoding.GetEncoding(1252);
                                    Log.Warning("TextEncodingNotDefinedByClient_UsingDefault_CP_1252");
                                }
                                _sb.Append(te.GetString(new byte[] { (byte)(num + 128) }));
                                continue;
                            }
                        }
                        break;
                    case ArgType.Decimal:
                    case ArgType.Decimal_with_format:
                        decimal ndecimalvalue;
                        // A value that fails this parse breaks out of the switch to the error
                        // report.
                        if (p.GetValue().TryDecimalInvariant(out ndecimalvalue))
                        {
                            if (p.GetArgType() == ArgType.Decimal)
                            {
                                // The client's own text is kept with commas turned into dots, so
                                // "12,5" is sent as "12.5".
                                _sb.Append(p.GetValue().Replace(',', '.'));
                                continue;
                            }
                            else if (p.GetArgType() == ArgType.Decimal_with_format)
                            {
                                // IsDecSeparator counts every format character that is neither '0'
                                // nor '.'; with exactly one, the last character of the format is
                                // cut off and appended after formatting.
                                char[] charArray = p.GetFormat().ToCharArray();
                                int formatHasComma = charArray.Count(IsDecSeparator);
                                if (formatHasComma <= 1)
                                {
                                    if (formatHasComma == 1)
                                    {
                                        char charAfterComma = charArray[charArray.Length - 1];
                                        // For format "0.00*" and value 12.5 this gives "12.50" +
                                        // "*" = "12.50*", with any culture comma replaced by a
                                        // dot.
                                        _sb.Append(ndecimalvalue.ToString(p.GetFormat().TrimEnd(charAfterComma)).Replace(',', '.') + charAfterComma);
                                    }
                                    else
                                    {
                                        _sb.Append(ndecimalvalue.ToString(p.GetFormat()).Replace(',', '.'));
                                    }
                                    continue;
                                }
                            }
                        }
                        // Formats with two or more counted characters also fall to the error
                        // report.
                        break;
                    case ArgType.Text:
                        _sb.Append(p.GetValue().Truncate(p.GetTextboxMaxLenght()));
                        continue;
                    case ArgType.DateTime:
                        try
                        {
                            // The client must send fpTimeFormat; the value is rewritten in the
                            // argument's printer format, and a parse failure rethrows with a
                            // wrong-date note that the outer catch wraps.
                            DateTime dt = DateTime.ParseExact(p.GetValue(), AtsProtClient.Consts.fpTimeFormat, CultureInfo.InvariantCulture);
                            _sb.Append(dt.ToString(p.GetFpTimeFormat()));
                            continue;
                        }
                        catch (Exception ex1)
                        {
                            throw new Exception(ex1.Message + AppConfig.Separator + " -wrong date format");
                        }
                    case ArgType.Option:
                        // With code '0' and debug logging on, the first option whose key contains
                        // "obsolete" is sent instead of the argument value.
                        if (GetCode() == ('0') && FiscalHttpServer.DebugLogging)
                        {
                            KeyValuePairText<string, string> currSelectedOption = p.Options.FirstOrDefault(IsFormatObsolate);
                            if (currSelectedOption != null)
                            {
                                _sb.Append(currSelectedOption.GetValue());
                                continue;
                            }
                        }
                        _sb.Append(p.GetValue());
                        continue;
                    case ArgType.Flags:
                        _sb.Append(p.GetValue());
                        continue;
                }
                // Reached only through a break above, when a value could not be converted for its
                // type.
                XmlHelper.ReportError(ResourceStringLoader.LoadString(-1874758699) + p.GetName() + ResourceStringLoader.LoadString(-1874758719));
            }
            string _result = _sb.ToString();
            try
            {
                int iSpecChar;
                // Each "\xHH" escape is replaced by the byte HH decoded in the text encoding, so
                // "ab\x2Ccd" becomes "ab", the decoded 0x2C, then "cd".
                while ((iSpecChar = _result.IndexOf("\\x")) > -1)
                {
                    string strBefore = _result.Substring(0, iSpecChar);
                    string strHex = _result.Substring(iSpecChar + 2, 2);
                    string strAfter = _result.Substring(iSpecChar + 4);
                    _result = strBefore + Tremol.FP.TextEncoding.GetString(new[] { Byte.Parse(strHex, NumberStyles.HexNumber) }) + strAfter;
                }
            }
            catch
            {
                // A bad or truncated escape stops the replacing; escapes already decoded stay in
                // the result.
                XmlHelper.ReportError(Consts.EXPECTED_DOUBLEBYTE);
            }
            return _result;
        }
        catch (Exception ex)
        {
            // Any failure while building the string, including the DateTime rethrow, is wrapped as
            // ServCreateCmdString.
            throw new CommandException(ErrorCode.ServCreateCmdString, ex, "see inner exception");
        }
    }

    private static bool IsOutputArg(CommandArgument p) { return p.GetName() == Consts.OUTPUT_ARG; }
    private static bool IsGeneralResult(CommandArgument p) { return p.GetName() == Consts.GENERAL_RESULT; }
    /// <summary>
    /// True for any character other than '0' and '.', so '#' or ',' in a format is counted too.
    /// </summary>
    private static bool IsDecSeparator(char c) { return c != '0' && c != '.'; }
    /// <summary>
    /// The key is lower-cased first, so "Obsolete" and "OBSOLETE" also match.
    /// </summary>
    private static bool IsFormatObsolate(KeyValuePairText<string, string> opt) { return (opt.GetKey().ToLower().Contains("obsolete")); }
}
