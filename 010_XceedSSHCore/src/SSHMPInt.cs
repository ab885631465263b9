using System;
using System.IO;

namespace Xceed.SSH.Core
{
  /// <summary>
  /// A multiple precision integer of RFC 4251 section 5, written as a string of its two's
  /// complement bytes, most significant first. A value that is not signed is an unsigned magnitude
  /// (as RSAParameters and DSAParameters hold it): leading zeros are dropped, and a zero byte is
  /// put in front when the top bit is set, so the number stays positive.
  /// </summary>
  public struct SSHMPInt
  {
    public static int GetSize(byte[] value)
    {
      return SSHString.GetSize(SSHMPInt.Encode(value, false));
    }

    public static int Write(byte[] value, Stream stream)
    {
      return SSHMPInt.Write(value, stream, false);
    }

    public static int Write(byte[] value, Stream stream, bool signed)
    {
      return SSHString.Write(SSHMPInt.Encode(value, signed), stream);
    }

    public static void Read(Stream stream, out byte[] value, bool signed, ref int count)
    {
      SSHString.Read(stream, out value, ref count);
      if( !signed )
        value = SSHMPInt.StripLeadingZeros(value);
    }

    private static byte[] Encode(byte[] value, bool signed)
    {
      if( value == null )
        return new byte[0];

      if( signed )
        return value;

      byte[] magnitude = SSHMPInt.StripLeadingZeros(value);
      if( magnitude.Length == 0 || ( magnitude[0] & 0x80 ) == 0 )
        return magnitude;

      byte[] positive = new byte[magnitude.Length + 1];
      Buffer.BlockCopy(magnitude, 0, positive, 1, magnitude.Length);
      return positive;
    }

    private static byte[] StripLeadingZeros(byte[] value)
    {
      int start = 0;
      while( start < value.Length && value[start] == 0 )
        start++;

      if( start == 0 )
        return value;

      byte[] result = new byte[value.Length - start];
      Buffer.BlockCopy(value, start, result, 0, result.Length);
      return result;
    }
  }
}
