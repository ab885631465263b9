/*
 * Reads and writes RFC 4251 strings: Write puts the length as four big-endian bytes ahead of the
 * data, Read parses those four bytes and then reads exactly that many bytes through ReadFully, and
 * GetSize gives the same total without writing. Each Read adds the bytes it consumed to the count
 * passed by reference, so a caller can sum consecutive fields into one running total.
 */
using System.IO;
using System.Text;

namespace Xceed.SSH.Core
{
  /// <summary>
  /// A string of RFC 4251 section 5: a big-endian uint32 length, then that many bytes.
  /// </summary>
  public struct SSHString
  {
    public const int LengthSize = 4;

    public static int GetSize(string value, Encoding encoding)
    {
      return LengthSize + encoding.GetByteCount(value);
    }

    public static int GetSize(byte[] value)
    {
      return LengthSize + ( ( value == null ) ? 0 : value.Length );
    }

    public static string Read(Stream stream, Encoding encoding, ref int count)
    {
      byte[] bytes;
      SSHString.Read(stream, out bytes, ref count);
      return encoding.GetString(bytes);
    }

    public static void Read(Stream stream, out byte[] value, ref int count)
    {
      byte[] lengthBytes = new byte[LengthSize];
      SSHString.ReadFully(stream, lengthBytes);
      // Big-endian: the bytes 00 00 01 02 give a length of 258.
      uint length = ( (uint) lengthBytes[0] << 24 ) | ( (uint) lengthBytes[1] << 16 )
        | ( (uint) lengthBytes[2] << 8 ) | lengthBytes[3];

      value = new byte[length];
      SSHString.ReadFully(stream, value);
      count += LengthSize + value.Length;
    }

    public static int Write(string value, Encoding encoding, Stream stream)
    {
      return SSHString.Write(encoding.GetBytes(value), stream);
    }

    public static int Write(byte[] value, Stream stream)
    {
      // A null array is written as an empty string, four zero bytes and no data.
      int length = ( value == null ) ? 0 : value.Length;
      stream.WriteByte((byte) ( length >> 24 ));
      stream.WriteByte((byte) ( length >> 16 ));
      stream.WriteByte((byte) ( length >> 8 ));
      stream.WriteByte((byte) length);
      if( length > 0 )
        stream.Write(value, 0, length);

      // The return value is the number of bytes written, for example 4 + 5 = 9 for a five-byte
      // value.
      return LengthSize + length;
    }

    /// <summary>
    /// Fills the whole buffer, however many reads the stream needs for it.
    /// </summary>
    internal static void ReadFully(Stream stream, byte[] buffer)
    {
      int offset = 0;
      while( offset < buffer.Length )
      {
        int read = stream.Read(buffer, offset, buffer.Length - offset);
        // A stream that ends before the buffer is full raises EndOfStreamException instead of
        // leaving the rest of the buffer as zeros.
        if( read <= 0 )
          throw new EndOfStreamException();

        offset += read;
      }
    }
  }
}
