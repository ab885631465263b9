/*
 * Encodes and decodes signed 64-bit integers as eight bytes, most significant byte first, to and
 * from byte arrays and streams. The stream overloads taking a ref count add Size to a running byte
 * total so callers can accumulate how many bytes a sequence of fields used. The stream reader
 * throws EndOfStreamException if the stream ends before all eight bytes arrive. An instance just
 * wraps a value that can be stepped up or down.
 */
namespace Xceed.SSH.Core
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Security.Permissions;

	public struct SSHInt64
	{
		public SSHInt64( Int64 value )
		{
			m_value = value;
		}

		private Int64 m_value;

		public Int64 Value
		{
			get
			{
				return m_value;
			}
			set
			{
				m_value = value;
			}
		}

		public const int Size = 8;
		internal const uint SizeU = 8;

		/// <summary>
		/// Assembles the value from buffer[offset] through buffer[offset+7]; for example bytes 00
		/// 00 00 00 00 00 01 02 give 258, and eight FF bytes give -1 because the first byte lands
		/// in the sign bit.
		/// </summary>
		static public Int64 Read( byte[] buffer, int offset )
		{
			Int64 temp;

			temp = ( Int64 ) buffer[ offset++ ] << 56;
			temp |= ( Int64 ) buffer[ offset++ ] << 48;
			temp |= ( Int64 ) buffer[ offset++ ] << 40;
			temp |= ( Int64 ) buffer[ offset++ ] << 32;

			temp |= ( Int64 ) buffer[ offset++ ] << 24;
			temp |= ( Int64 ) buffer[ offset++ ] << 16;
			temp |= ( Int64 ) buffer[ offset++ ] << 8;
			temp |= ( Int64 ) buffer[ offset++ ];

			return temp;
		}

		static public Int64 Read( Stream stream )
		{
			Int64 temp;
			int current;

			// Each ReadByte result is checked for -1 before it is shifted in, so a stream that
			// ends after three bytes throws instead of returning a partial value.
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp = ( Int64 ) current << 56;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( Int64 ) current << 48;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( Int64 ) current << 40;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( Int64 ) current << 32;
			
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( Int64 ) current << 24;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( Int64 ) current << 16;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			// Because current is at most 255 the shifted value fits in 16 bits, and widening the
			// uint to Int64 adds no sign bits.
			temp |= ( uint ) ( current << 8 );
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( uint ) current;

			return temp;
		}

		/// <summary>
		/// Adds 8 to count only after a full read; if Read throws, count is left unchanged.
		/// </summary>
		static public Int64 Read( Stream stream, ref int count )
		{
			Int64 retVal = SSHInt64.Read( stream );
			count += SSHInt64.Size;
			return retVal;
		}

		static public int Write( Int64 value, byte[] buffer, int offset )
		{
			// A right shift of a negative value keeps its sign bits, but the byte cast keeps only
			// the low eight bits, so writing -2 yields FF FF FF FF FF FF FF FE.
			byte current = ( byte ) ( value >> 56 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF000000000000L ) >> 48 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF0000000000L ) >> 40 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF00000000L ) >> 32 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF000000u ) >> 24 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF0000u ) >> 16 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF00u ) >> 8 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( value & 0xFF );
			// The last byte goes to offset+7; the return is always Size, so callers advance their
			// own offset by 8.
			buffer[ offset ] = current;

			return SSHInt64.Size;
		}

		static public int Write( Int64 value, Stream stream )
		{
			int writeCount = 0;
			SSHInt64.Write( value, stream, ref writeCount );
			return writeCount;
		}

		/// <summary>
		/// Writes the same byte order as the array overload, one WriteByte at a time, then adds 8
		/// to count; if the stream throws partway, earlier bytes are already written and count is
		/// not updated.
		/// </summary>
		static public void Write( Int64 value, Stream stream, ref int count )
		{
			byte current = ( byte ) ( value >> 56 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF000000000000L ) >> 48 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF0000000000L ) >> 40 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF00000000L ) >> 32 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF000000u ) >> 24 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF0000u ) >> 16 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF00u ) >> 8 );
			stream.WriteByte( current );

			current = ( byte ) ( value & 0xFF );
			stream.WriteByte( current );

			count += SSHInt64.Size;
		}

		/// <summary>
		/// Wraps from Int64.MaxValue to Int64.MinValue in the default unchecked context.
		/// </summary>
		public void Increment()
		{
			m_value++;
		}

		public void Decrement()
		{
			m_value--;
		}
	}
}
