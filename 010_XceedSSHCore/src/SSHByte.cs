using System.IO;

namespace Xceed.SSH.Core
{
  /// <summary>
  /// One byte as it stands on the wire (RFC 4251 section 5). Reading past the end of a stream
  /// throws EndOfStreamException.
  /// </summary>
  public struct SSHByte
  {
    public const int Size = 1;
    internal const uint SizeU = (uint) Size;

    public static byte Read(byte[] buffer, int offset)
    {
      return buffer[offset];
    }

    public static byte Read(Stream stream)
    {
      int value = stream.ReadByte();
      if( value < 0 )
        throw new EndOfStreamException();

      return (byte) value;
    }

    public static byte Read(Stream stream, ref int count)
    {
      byte result = SSHByte.Read(stream);
      count += Size;
      return result;
    }

    public static int Write(byte value, byte[] buffer, int bufferOffset)
    {
      buffer[bufferOffset] = value;
      return Size;
    }

    public static int Write(byte value, Stream stream)
    {
      stream.WriteByte(value);
      return Size;
    }
  }
}
