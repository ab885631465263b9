/*
 * Encodes and decodes 64-bit values as eight bytes, most significant first, while treating them as
 * unsigned. Storage is a ulong, but the public Value, Read and Write members exchange Int64 and
 * reinterpret the same 64 bits, so values of 2^63 and above appear negative to callers. The public
 * Int64 writers cast to ulong and defer to internal ulong overloads that produce identical bytes.
 * The ref count variants add the bytes written or read to a caller's running total.
 */
namespace Xceed.SSH.Core
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Security.Permissions;

	public struct SSHUInt64
	{
		/// <summary>
		/// The cast keeps the bit pattern: -1 is stored as 18446744073709551615 and reads back
		/// through Value as -1.
		/// </summary>
		public SSHUInt64( Int64 value )
		{
			m_value = ( ulong ) value;
		}

		private ulong m_value;

		public Int64 Value
		{
			get
			{
				return ( Int64 ) m_value;
			}
			set
			{
				m_value = ( ulong ) value;
			}
		}

		public const int Size = 8;
		internal const uint SizeU = 8;

		/// <summary>
		/// For example 80 00 00 00 00 00 00 00 builds the ulong 9223372036854775808, which the
		/// final cast returns as Int64.MinValue.
		/// </summary>
		static public Int64 Read( byte[] buffer, int offset )
		{
			ulong temp;

			temp = ( ulong ) buffer[ offset++ ] << 56;
			temp |= ( ulong ) buffer[ offset++ ] << 48;
			temp |= ( ulong ) buffer[ offset++ ] << 40;
			temp |= ( ulong ) buffer[ offset++ ] << 32;

			// The byte is promoted to int before shifting, so a byte of 0x80 or more gives a
			// negative int; casting to uint keeps the 32-bit pattern so the OR into the ulong adds
			// no sign bits.
			temp |= ( uint ) ( buffer[ offset++ ] << 24 );
			temp |= ( uint ) ( buffer[ offset++ ] << 16 );
			temp |= ( uint ) ( buffer[ offset++ ] << 8 );
			temp |= ( uint ) buffer[ offset ];

			return ( Int64 ) temp;
		}

		static public Int64 Read( Stream stream )
		{
			ulong temp;
			int current;

			// Throws EndOfStreamException as soon as any of the eight ReadByte calls returns -1,
			// so no partial value is returned.
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp = ( ulong ) current << 56;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( ulong ) current << 48;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( ulong ) current << 40;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( ulong ) current << 32;

			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( uint ) current << 24;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( uint ) current << 16;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( uint ) current << 8;
			if( ( current = stream.ReadByte() ) < 0 )
				throw new EndOfStreamException();

			temp |= ( uint ) current;

			return ( Int64 ) temp;
		}

		/// <summary>
		/// count grows by Size only when all eight bytes were read.
		/// </summary>
		static public Int64 Read( Stream stream, ref int count )
		{
			Int64 retVal = SSHUInt64.Read( stream );
			count += SSHUInt64.Size;
			return retVal;
		}

		/// <summary>
		/// Writes the same bytes as the internal ulong overload; the cast maps a negative input to
		/// its two's-complement pattern, so -1 writes eight FF bytes.
		/// </summary>
		static public int Write( Int64 value, byte[] buffer, int offset )
		{
			ulong temp = ( ulong ) value;
			byte current;

			current = ( byte ) ( temp >> 56 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( temp & 0xFF000000000000u ) >> 48 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( temp & 0xFF0000000000u ) >> 40 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( temp & 0xFF00000000u ) >> 32 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( temp & 0xFF000000u ) >> 24 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( temp & 0xFF0000u ) >> 16 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( temp & 0xFF00u ) >> 8 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( temp & 0xFF );
			buffer[ offset ] = current;

			return SSHUInt64.Size;
		}

		/// <summary>
		/// Lets internal callers that already hold a ulong skip the reinterpretation; the return is
		/// always Size.
		/// </summary>
		static internal int Write( ulong value, byte[] buffer, int offset )
		{
			byte current;

			current = ( byte ) ( value >> 56 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF000000000000u ) >> 48 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF0000000000u ) >> 40 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF00000000u ) >> 32 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF000000u ) >> 24 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF0000u ) >> 16 );
			buffer[ offset++ ] = current;

			current = ( byte ) ( ( value & 0xFF00u ) >> 8 );
			buffer[ offset++ ] = current;

			current = ( byte )( value & 0xFF );
			buffer[ offset ] = current;

			return SSHUInt64.Size;
		}

		static public int Write( Int64 value, Stream stream )
		{
			ulong temp = ( ulong ) value;

			return SSHUInt64.Write( temp, stream );

		}

		/// <summary>
		/// Adds whatever the ulong writer returns, which is 8, and adds nothing if the stream
		/// throws partway.
		/// </summary>
		static public void Write( Int64 value, Stream stream, ref int count )
		{
			ulong temp = ( ulong ) value;
			int writeCount = SSHUInt64.Write( temp, stream );
			count += writeCount;
		}

		/// <summary>
		/// Writes one byte at a time, most significant first; a stream failure midway leaves the
		/// earlier bytes written.
		/// </summary>
		static internal int Write( ulong value, Stream stream )
		{
			byte current;

			current = ( byte ) ( value >> 56 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF000000000000u ) >> 48 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF0000000000u ) >> 40 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF00000000u ) >> 32 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF000000u ) >> 24 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF0000u ) >> 16 );
			stream.WriteByte( current );

			current = ( byte ) ( ( value & 0xFF00u ) >> 8 );
			stream.WriteByte( current );

			current = ( byte )( value & 0xFF );
			stream.WriteByte( current );


			return SSHUInt64.Size;
		}

		/// <summary>
		/// Wraps from the largest ulong to 0 in the default unchecked context, which Value shows as
		/// going from -1 to 0; Decrement from 0 wraps the other way.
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
