using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The frame that the printer driver replacement (Tremol.FP) and the printer stand-in exchange.
/// It is this stand-in's own format, no real printer's: STX, length (0x20 plus the body's length),
/// body, checksum (two hex digits of the sum of length and body), LF. A request's body is the
/// command byte and its data; an answer's body is the command byte, a status byte and its data.
/// </summary>
internal static class PrinterFrame
{
    public const byte Start = 0x02, End = 0x0A;
    public const byte Ready = (byte)'0', Busy = (byte)'B', Error = (byte)'E';

    public static byte[] Build(byte[] body)
    {
        List<byte> frame = new List<byte> { Start, (byte)(0x20 + body.Length) };
        frame.AddRange(body);
        frame.AddRange(Encoding.ASCII.GetBytes(Checksum(frame)));
        frame.Add(End);
        return frame.ToArray();
    }

    /// <summary>
    /// Reads one frame from the stream; startRead tells that its STX was read already.
    /// </summary>
    public static byte[] Read(Stream stream, bool startRead)
    {
        while (!startRead && ReadByte(stream) != Start) { }
        List<byte> frame = new List<byte> { Start, ReadByte(stream) };
        for (int i = 0x20 - 3; i < frame[1]; i++)
            frame.Add(ReadByte(stream));
        return frame.ToArray();
    }

    public static bool IsValid(byte[] frame)
    {
        return frame.Length >= 5 && frame[1] == frame.Length + 0x20 - 5 && frame[frame.Length - 1] == End &&
            Checksum(frame.Take(frame.Length - 3)) == Encoding.ASCII.GetString(frame, frame.Length - 3, 2);
    }

    public static byte[] Body(byte[] frame)
    {
        return frame.Skip(2).Take(frame.Length - 5).ToArray();
    }

    static string Checksum(IEnumerable<byte> frame)
    {
        return (frame.Skip(1).Sum(b => b) & 0xFF).ToString("X2");
    }

    static byte ReadByte(Stream stream)
    {
        int b = stream.ReadByte();
        if (b < 0)
            throw new EndOfStreamException();
        return (byte)b;
    }
}
