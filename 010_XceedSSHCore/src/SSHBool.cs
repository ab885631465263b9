/*
 * Encodes a boolean as one byte on the SSH wire, reading through SSHByte from a buffer or stream,
 * and writing 1 for true and 0 for false.
 */
using System.IO;

namespace Xceed.SSH.Core
{
  public struct SSHBool
  {
    public const int Size = 1;
    internal const uint SizeU = (uint) Size;

    public SSHBool(bool value)
    {
      this.Value = value;
    }

    public static bool Read(byte[] buffer, int offset)
    {
      byte value = SSHByte.Read(buffer, offset);
      // Any nonzero byte reads as true, so a byte of 2 gives true just as 1 does.
      return ( value != 0 );
    }

    public static bool Read(Stream stream)
    {
      byte value = SSHByte.Read(stream);
      return ( value != 0 );
    }

    public static bool Read(Stream stream, ref int count)
    {
      bool result = SSHBool.Read(stream);
      // Adds the one byte consumed to the caller's running total.
      count += Size;
      return result;
    }

    public static int Write(bool value, byte[] buffer, int bufferOffset)
    {
      byte byteValue = ( value ? (byte) 1 : (byte) 0 );
      SSHByte.Write(byteValue, buffer, bufferOffset);
      return Size;
    }

    public static int Write(bool value, Stream stream)
    {
      byte byteValue = ( value ? (byte) 1 : (byte) 0 );
      SSHByte.Write(byteValue, stream);
      return Size;
    }

    public bool Value;
  }
}
