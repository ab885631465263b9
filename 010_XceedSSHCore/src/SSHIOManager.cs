namespace Xceed.SSH.Core
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Threading;
	using System.Diagnostics;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Security.Permissions;

	/// <summary>
	/// Moves raw bytes between the IO provider and callers. A background thread fills a queue that
	/// ReadStream drains, and WriteStream writes straight to the provider's output under the send
	/// lock.
	/// </summary>
	public class SSHIOManager
	{
		public delegate void DataReceivedDelegate( byte[] data, int dataOffset, int count );

		public event DataReceivedDelegate DataReceived
		{
			// Synchronized accessors lock on this instance, so handler add and remove do not race
			// each other.
			[MethodImplAttribute( MethodImplOptions.Synchronized )]
			add
			{
				this.m_dataReceived += value; 
			}
			
			[MethodImplAttribute( MethodImplOptions.Synchronized )]
			remove
			{
				m_dataReceived -= value; 
			}
		}

		//
		// Constructor.
		//

		public SSHIOManager( SSHConnectionManager connectionManager, ISSHIOProvider ioProvider )
		{
			m_lock = new Object();
			m_sendLock = new Object();
			m_receiveLock = new Object();
			this.ConnectionManagerInternal = connectionManager;
			this.IOProviderInternal = ioProvider;
		}

		//
		// Properties.
		//

		public object InputSynchronizingObject
		{
			get
			{
				return m_receiveLock;
			}
		}

		public object OutputSynchronizingObject
		{
			get
			{
				return m_sendLock;
			}
		}

		public SSHConnectionManager ConnectionManager
		{
			get
			{
				return this.ConnectionManagerInternal;
			}
		}

		public Stream OutputStream
		{
			get
			{
				return m_writeStream;
			}
		}

		public Stream InputStream
		{
			get
			{
				return m_readStream;
			}
		}

		/// <summary>
		/// The buffer is queued before handlers run, and both get the same array reference.
		/// Returning true keeps the read loop going.
		/// </summary>
		public bool OnDataReceived( byte[] data, int dataOffset, int count )
		{
			m_readStream.AddBuffer( data, dataOffset, count );

			SSHIOManager.DataReceivedDelegate dataReceived = m_dataReceived;
			if( dataReceived != null )
				dataReceived( data, dataOffset, count );

			return true;
		}

		public bool OnEndOfStream()
		{
			// A null buffer with count 0 is the end-of-stream marker for ReadStream. Returning
			// false ends the read loop.
			m_readStream.AddBuffer( null, 0, 0 );
			return false;
		}

		/// <summary>
		/// The provider connects before the streams are built, and a new read thread starts only if
		/// none is running.
		/// </summary>
		public void DoConnect( SSHConnectionManager connectionManager )
		{
			this.TraceWriterInternal = connectionManager.TraceWriter;

			this.IOProviderInternal.DoConnect();

			m_writeStream = new WriteStream( this );
			m_readStream = new ReadStream( this );
					
			if( m_readThread == null )
			{
				this.m_abortingReadThread = false;
				m_readThread = new Thread( new ThreadStart( ReadThread ) );
				m_readThread.Name = "SSHIOManager";
				m_readThread.Start();
			}
		}

		public void DoDisconnect()
		{
			// The flag is set before the provider closes, so an IOException raised by that close
			// is logged as part of the abort rather than stored.
			this.m_abortingReadThread = true;

			this.IOProviderInternal.DoDisconnect();

			if( m_readThread != null )
			{
				// Join waits for the thread to finish unwinding before the streams it writes into
				// are closed.
				m_readThread.Abort();
				m_readThread.Join();
				m_readThread = null;
			}

			// Handlers are dropped so a later connect starts with no subscribers.
			m_dataReceived = null;

			if( m_readStream != null )
			{
				m_readStream.Close();
				m_readStream = null;
			}

			if( m_writeStream != null )
			{
				m_writeStream.Close();
				m_writeStream = null;
			}
		}

		/// <summary>
		/// Runs until end of stream, abort or error. Failures are kept in m_readThreadException
		/// instead of escaping the thread, and the end marker is queued for waiting readers.
		/// </summary>
		private void ReadThread()
		{
			try
			{
				ISSHIOProvider provider = IOProviderInternal;
				Stream inputStream = provider.InputStream;

				while( true )
				{
					int bufferSize = provider.InputStreamBufferSize;
					// A fresh array is needed on every pass because the read queue keeps a
					// reference to it, not a copy.
					byte[] buffer = new byte[ bufferSize ];
					int offset = 0;
					int count = bufferSize;

					int bytesRead = inputStream.Read( buffer, offset, count );

					if( bytesRead > 0 )
					{
						if( !this.OnDataReceived( buffer, offset, bytesRead ) )
							return;
					}
					else
					{
						if( !this.OnEndOfStream() )
							break;
					}
				}

				this.TraceWriterInternal.WriteLine( "SSHIOManager.ReadThread() is exiting because inputStream.Read() returned 0. End of stream has been signaled.");
			}
			catch( ThreadAbortException )
			{
				this.TraceWriterInternal.WriteLine( "SSHIOManager.ReadThread() is being aborted");
			}
			catch( IOException ex )
			{
				//While processing the ThreadAbortException, the thread catches an IOException.
				if( !this.m_abortingReadThread )
				{
					m_readThreadException = ex;
					// Readers waiting on the stream get its end instead of blocking.
					this.OnEndOfStream();
				}
				else
				{
					this.TraceWriterInternal.WriteLine( "SSHIOManager.ReadThread() caught is an IOException while being aborted");
				}
			}
			catch( Exception ex )
			{				
				m_readThreadException = ex;
				this.OnEndOfStream();

				// The outer exception and every inner exception are each traced with their stack.
				string message = string.Format( "-->{0}: {1}\n{2}", ex.GetType().Name, ex.Message, ex.StackTrace );
				this.TraceWriterInternal.WriteLine( message );

				ex = ex.InnerException;
				while( ex != null )
				{
					message = string.Format( "-->Inner exception: {0}: {1}\n{2}", ex.GetType().Name, ex.Message, ex.StackTrace );
					this.TraceWriterInternal.WriteLine( message );
					ex = ex.InnerException;
				}
			}
		}

		//
		// Special Streams used by SSHIOManager.
		//

		private class WriteStream : Stream
		{
			protected SSHIOManager IOManagerInternal;

			public WriteStream( SSHIOManager ioManager )
			{
				IOManagerInternal = ioManager;
			}

			/// <summary>
			/// Gets a value indicating whether the current stream supports reading.
			/// </summary>
			/// <returns>true if the stream supports reading; otherwise, false.
			/// </returns>
			public override bool CanRead
			{
				get
				{
					return false;
				}
			}


			/// <summary>
			/// Gets a value indicating whether the current stream supports seeking.
			/// </summary>
			/// <returns>true if the stream supports seeking; otherwise, false.
			/// </returns>
			public override bool CanSeek
			{
				get
				{
					return false;
				}
			}


			/// <summary>
			/// Gets a value indicating whether the current stream supports writing.
			/// </summary>
			/// <returns>true if the stream supports writing; otherwise, false.
			/// </returns>
			public override bool CanWrite
			{
				get
				{
					return true;
				}
			}

			/// <summary>
			/// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
			/// </summary>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			public override void Flush()
			{
				Stream outputStream = IOManagerInternal.IOProviderInternal.OutputStream;
				outputStream.Flush();
			}

			/// <summary>
			/// Gets the length in bytes of the stream.
			/// </summary>
			/// <returns>A long value representing the length of the stream in bytes.
			/// </returns>
			/// <exception cref="T:System.NotSupportedException">A class derived from Stream does not support seeking.</exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
			public override long Length
			{
				get
				{
					throw new NotSupportedException();
				}
			}

			/// <summary>
			/// Gets or sets the position within the current stream.
			/// </summary>
			/// <returns>The current position within the stream.
			/// </returns>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support seeking.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override long Position
			{
				get
				{
					throw new NotSupportedException();
				}

				set
				{
					throw new NotSupportedException();
				}
			}

			/// <summary>
			/// Reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
			/// </summary>
			/// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source.
			/// </param>
			/// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.
			/// </param>
			/// <param name="count">The maximum number of bytes to be read from the current stream.
			/// </param>
			/// <returns>
			/// The total number of bytes read into the buffer. This can be less than the number of bytes requested if that many bytes are not currently available, or zero (0) if the end of the stream has been reached.
			/// </returns>
			/// <exception cref="T:System.ArgumentException">The sum of offset and count is larger than the buffer length.
			/// </exception>
			/// <exception cref="T:System.ArgumentNullException">buffer is null.
			/// </exception>
			/// <exception cref="T:System.ArgumentOutOfRangeException">offset or count is negative.
			/// </exception>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support reading.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override int Read( byte[] buffer, int offset, int count )
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Sets the position within the current stream.
			/// </summary>
			/// <param name="offset">A byte offset relative to the origin parameter.
			/// </param>
			/// <param name="origin">A value of type <see cref="T:System.IO.SeekOrigin"></see> indicating the reference point used to obtain the new position.
			/// </param>
			/// <returns>
			/// The new position within the current stream.
			/// </returns>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support seeking, such as if the stream is constructed from a pipe or console output.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override long Seek( long offset, System.IO.SeekOrigin origin )
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Sets the length of the current stream.
			/// </summary>
			/// <param name="value">The desired length of the current stream in bytes.
			/// </param>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support both writing and seeking, such as if the stream is constructed from a pipe or console output.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override void SetLength( long value )
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
			/// </summary>
			/// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream.
			/// </param>
			/// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.
			/// </param>
			/// <param name="count">The number of bytes to be written to the current stream.
			/// </param>
			/// <exception cref="T:System.ArgumentException">The sum of offset and count is greater than the buffer length.
			/// </exception>
			/// <exception cref="T:System.ArgumentNullException">buffer is null.
			/// </exception>
			/// <exception cref="T:System.ArgumentOutOfRangeException">offset or count is negative.
			/// </exception>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support writing.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override void Write( byte[] buffer, int offset, int count )
			{
				Stream outputStream;

				// The send lock serializes writers so bytes from concurrent Write calls do not
				// interleave on the provider stream.
				lock( IOManagerInternal.m_sendLock )
				{
					outputStream = IOManagerInternal.IOProviderInternal.OutputStream;
					outputStream.Write( buffer, offset, count );
				}
			}
		}

		/// <summary>
		/// A read-only stream over queued buffers filled by the read thread. m_readEvent is
		/// signaled while data or the end marker is waiting.
		/// </summary>
		private class ReadStream : Stream
		{
			protected SSHIOManager IOManagerInternal;
			protected Queue<BufferInfo> BuffersInternal;
			private ManualResetEvent m_readEvent;

			public class BufferInfo
			{
				public byte[] Buffer;
				public int Offset;
				public int Count;

				public BufferInfo( byte[] buffer, int offset, int count )
				{
					Buffer = buffer;
					Offset = offset;
					Count = count;
				}
			}

			public ReadStream( SSHIOManager ioManager )
			{
				IOManagerInternal = ioManager;
				BuffersInternal = new Queue<BufferInfo>();
				m_readEvent = new ManualResetEvent( false );
			}

			protected override void Dispose( bool disposing )
			{
				m_readEvent.Close();
				base.Dispose( disposing );
			}

			/// <summary>
			/// Gets a value indicating whether the current stream supports reading.
			/// </summary>
			/// <returns>true if the stream supports reading; otherwise, false.
			/// </returns>
			public override bool CanRead
			{
				get
				{
					return true;
				}
			}

			/// <summary>
			/// Gets a value indicating whether the current stream supports seeking.
			/// </summary>
			/// <returns>true if the stream supports seeking; otherwise, false.
			/// </returns>
			public override bool CanSeek
			{
				get
				{
					return false;
				}
			}

			/// <summary>
			/// Gets a value indicating whether the current stream supports writing.
			/// </summary>
			/// <returns>true if the stream supports writing; otherwise, false.
			/// </returns>
			public override bool CanWrite
			{
				get
				{
					return false;
				}
			}

			/// <summary>
			/// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
			/// </summary>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			public override void Flush()
			{
				// This method can be called independently of the input buffers, so
				// don't do anything here.
			}

			/// <summary>
			/// Gets the length in bytes of the stream.
			/// </summary>
			/// <returns>A long value representing the length of the stream in bytes.
			/// </returns>
			/// <exception cref="T:System.NotSupportedException">A class derived from Stream does not support seeking.</exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.</exception>
			public override long Length
			{
				get
				{
					throw new NotSupportedException();
				}
			}

			/// <summary>
			/// Gets or sets the position within the current stream.
			/// </summary>
			/// <returns>The current position within the stream.
			/// </returns>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support seeking.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override long Position
			{
				get
				{
					throw new NotSupportedException();
				}

				set
				{
					throw new NotSupportedException();
				}
			}

			public override void Write( byte[] buffer, int offset, int count )
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Sets the position within the current stream.
			/// </summary>
			/// <param name="offset">A byte offset relative to the origin parameter.
			/// </param>
			/// <param name="origin">A value of type <see cref="T:System.IO.SeekOrigin"></see> indicating the reference point used to obtain the new position.
			/// </param>
			/// <returns>
			/// The new position within the current stream.
			/// </returns>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support seeking, such as if the stream is constructed from a pipe or console output.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override long Seek( long offset, System.IO.SeekOrigin origin )
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Sets the length of the current stream.
			/// </summary>
			/// <param name="value">The desired length of the current stream in bytes.
			/// </param>
			/// <exception cref="T:System.IO.IOException">An I/O error occurs.
			/// </exception>
			/// <exception cref="T:System.NotSupportedException">The stream does not support both writing and seeking, such as if the stream is constructed from a pipe or console output.
			/// </exception>
			/// <exception cref="T:System.ObjectDisposedException">Methods were called after the stream was closed.
			/// </exception>
			public override void SetLength( long value )
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Returns a reference into a queued buffer without copying. For example, with 100
			/// bytes queued, a request for 40 returns 40 and leaves the entry at offset+40 with 60
			/// remaining. A request for 100 or more dequeues the entry and returns 100. The end
			/// marker returns 0 with a null buffer.
			/// </summary>
			public int Read( out byte[] buffer, out int offset, int count )
			{
				// Blocks until at least one buffer has been queued since the last reset.
				m_readEvent.WaitOne();

				int queueCount;
				BufferInfo bufferInfo;
				int left;

				lock( IOManagerInternal.m_receiveLock )
				{
					queueCount = BuffersInternal.Count;
					if( queueCount > 0 )
					{
						bufferInfo = BuffersInternal.Peek();
						buffer = bufferInfo.Buffer;
						offset = bufferInfo.Offset;
						left = bufferInfo.Count - count;
						if( left > 0 )
						{
							bufferInfo.Count = left;
							bufferInfo.Offset += count;
						}
						else
						{
							BuffersInternal.Dequeue();
							queueCount = BuffersInternal.Count;
							count = bufferInfo.Count;
							// The event is reset only when the queue empties on a data entry.
							// Dequeuing the end marker leaves it set, so later reads return 0
							// instead of blocking.
							if( ( queueCount <= 0 ) && ( count > 0 ) )
								m_readEvent.Reset();

						}
					}
					else
					{
						buffer = null;
						offset = 0;
						count = 0;
					}
				}

				return count;
			}

			public override int Read( byte[] buffer, int offset, int count )
			{
				byte[] internalBuffer;
				int internalOffset;
				int read = Read( out internalBuffer, out internalOffset, count );

				// A null buffer means the end marker or an empty queue; nothing is copied and 0 is
				// returned.
				if( internalBuffer != null )
					Buffer.BlockCopy( internalBuffer, internalOffset, buffer, offset, read );

				return read;
			}

			public void AddBuffer( byte[] buffer, int offset, int count )
			{
				lock( IOManagerInternal.m_receiveLock )
				{
					BufferInfo bufferInfo = new BufferInfo( buffer, offset, count );
					BuffersInternal.Enqueue( bufferInfo );

					// The event is set only on the transition from empty to one entry, because
					// readers reset it only once the queue is drained.
					if( BuffersInternal.Count == 1 )
						m_readEvent.Set();
				}
			}
		}

		//
		// Fields.
		//

		SSHIOManager.DataReceivedDelegate m_dataReceived;

		protected SSHConnectionManager ConnectionManagerInternal;
		protected ISSHIOProvider IOProviderInternal;
		protected ISSHTraceWriter TraceWriterInternal;

		Object m_lock;
		Object m_sendLock;
		Object m_receiveLock;
		Thread m_readThread;
		Exception m_readThreadException = null;
		WriteStream m_writeStream;
		ReadStream m_readStream;
		volatile bool m_abortingReadThread = false;
	}
}
