/*
 * Tracks one SSH connection's lifecycle state and owns the IO, protocol and packet IO managers
 * plus the negotiable algorithm lists. Callers drive it in order: OnConnecting moves NotConnected
 * to Connecting and connects the IO manager and then the protocol manager, and OnConnected records
 * the outcome. OnAuthenticateStarting and OnAuthenticateEnded bracket authentication inside
 * Connected, and OnDisconnecting followed by OnDisconnected tears everything down and returns to
 * NotConnected. Per-session data such as the session identifier, sequence number generators and
 * authenticated flag are held here for other components and cleared on disconnect.
 */
namespace Xceed.SSH.Core
{
	using System;

	public class SSHConnectionManager
	{
		/// <summary>
		/// Values run in the order a connection passes through them; CanDisconnect treats every
		/// value except NotConnected and Disconnecting as live.
		/// </summary>
		public enum States
		{
			NotConnected,
			Connecting,
			Identifying,
			KeyExchange,
			Authenticating,
			Connected,
			Disconnecting,
		}

		public SSHConnectionManager(
			ISSHIOProvider ioProvider,
			ISSHProtocolProvider protocolProvider,
			ISSHUtilityManager utilityManager )
		{
			m_lock = new object();

			// A null utility manager is replaced by a default one, so the constructor never leaves
			// UtilityManager null.
			if( utilityManager == null )
				utilityManager = new DefaultSSHUtilityManager( null );
			UtilityManagerInternal = utilityManager;

			// The IO manager only stores this back-reference here; its provider is not opened
			// until OnConnecting.
			IOManagerInternal = new SSHIOManager( this, ioProvider );

			ProtocolManagerInternal = new SSHProtocolManager( protocolProvider );

			PacketIOManagerInternal = new SSHPacketIOManager();

			TraceWriterInternal = new DefaultSSHTraceWriter(null);
			ReceivePayloadTimeoutInternal = SSHConnectionManager.DefaultReceivePayloadTimeout;

			// Each negotiable list is seeded from its defaults so a connection can proceed without
			// configuration, while the two language lists start empty.
			KeyExchangeAlgorithmListInternal = new SSHAlgorithmList( SSHKeyExchangeMethods.DefaultKeyExchangeMethods );
			PublicKeyAlgorithmListInternal = new SSHAlgorithmList( SSHPublicKeyMethods.DefaultPublicKeyAlgorithms );
			EncryptionAlgorithmListClientToServerInternal = new SSHAlgorithmList( SSHEncryptionMethods.DefaultEncryptionMethodsClientToServer );
			EncryptionAlgorithmListServerToClientInternal = new SSHAlgorithmList( SSHEncryptionMethods.DefaultEncryptionMethodsServerToClient );
			DataIntegrityAlgorithmListClientToServerInternal = new SSHAlgorithmList( SSHDataIntegrityMethods.DefaultDataIntegrityMethodsClientToServer );
			DataIntegrityAlgorithmListServerToClientInternal = new SSHAlgorithmList( SSHDataIntegrityMethods.DefaultDataIntegrityMethodsServerToClient );
			CompressionAlgorithmListClientToServerInternal = new SSHAlgorithmList( SSHCompressionMethods.DefaultCompressionMethodsClientToServer );
			CompressionAlgorithmListServerToClientInternal = new SSHAlgorithmList( SSHCompressionMethods.DefaultCompressionMethodsServerToClient );
			LanguagesListClientToServerInternal = new SSHAlgorithmList();
			LanguagesListServerToClientInternal = new SSHAlgorithmList();
		}

		//
		// Properties.
		//

		protected object SynchronizingLock
		{
			get
			{
				return m_lock;
			}
		}

		public States State
		{
			get
			{
				return StateInternal;
			}
		}

		public bool Connected
		{
			get
			{
				// True in every state from Connecting through Connected, so this reads true during
				// the handshake and authentication too, and false once OnDisconnecting has moved
				// the state to Disconnecting.
				return this.CanDisconnect();
			}
		}

		public bool Authenticated
		{
			get
			{
				return AuthenticatedInternal;
			}

			set
			{
				AuthenticatedInternal = value;
			}
		}

		public SSHPacketIOManager PacketIOManager
		{
			get
			{
				return PacketIOManagerInternal;
			}
		}

		public SSHIOManager IOManager
		{
			get
			{
				return IOManagerInternal;
			}
		}

		public SSHProtocolManager ProtocolManager
		{
			get
			{
				return ProtocolManagerInternal;
			}
		}

		public ISSHUtilityManager UtilityManager
		{
			get
			{
				return UtilityManagerInternal;
			}
		}

		public ISSHSequenceNumberGenerator SendSequenceNumberGenerator
		{
			get
			{
				return SendSequenceNumberGeneratorInternal;
			}

			set
			{
				SendSequenceNumberGeneratorInternal = value;
			}
		}

		public ISSHSequenceNumberGenerator ReceiveSequenceNumberGenerator
		{
			get
			{
				return ReceiveSequenceNumberGeneratorInternal;
			}

			set
			{
				ReceiveSequenceNumberGeneratorInternal = value;
			}
		}

		public ISSHTraceWriter TraceWriter
		{
			get
			{
				return TraceWriterInternal;
			}
		}

		public System.IO.TextWriter ExternalTraceWriter
		{
			get
			{
				return TraceWriterInternal.ExternalTextWriter;
			}

			set
			{
				TraceWriterInternal.ExternalTextWriter = value;
			}
		}

		public ISSHKeyExchangeProvider KeyExchangeProvider
		{
			get
			{
				return KeyExchangeProviderInternal;
			}

			set
			{
				KeyExchangeProviderInternal = value;
			}
		}

		/// <summary>
		/// Null until some component assigns it, and reset to null by OnDisconnecting, as are both
		/// sequence number generators.
		/// </summary>
		public byte[] SessionIdentifier
		{
			get
			{
				return SessionIdentifierInternal;
			}

			set
			{
				SessionIdentifierInternal = value;
			}
		}

		public int ReceivePayloadTimeout
		{
			get
			{
				return ReceivePayloadTimeoutInternal;
			}

			set
			{
				// Any zero or negative value is stored as -1, so 0 and -500 both read back as -1
				// while 45000 is kept as is.
				if( value <= 0 )
					value = -1;

				ReceivePayloadTimeoutInternal = value;
			}
		}

		public SSHAlgorithmList KeyExchangeAlgorithmList
		{
			get
			{
				return KeyExchangeAlgorithmListInternal;
			}

			set
			{
				KeyExchangeAlgorithmListInternal = value;
			}
		}

		public SSHAlgorithmList PublicKeyAlgorithmList
		{
			get
			{
				return PublicKeyAlgorithmListInternal;
			}

			set
			{
				PublicKeyAlgorithmListInternal = value;
			}
		}

		public SSHAlgorithmList EncryptionAlgorithmListClientToServer
		{
			get
			{
				return EncryptionAlgorithmListClientToServerInternal;
			}

			set
			{
				EncryptionAlgorithmListClientToServerInternal = value;
			}
		}

		public SSHAlgorithmList EncryptionAlgorithmListServerToClient
		{
			get
			{
				return EncryptionAlgorithmListServerToClientInternal;
			}

			set
			{
				EncryptionAlgorithmListServerToClientInternal = value;
			}
		}

		public SSHAlgorithmList DataIntegrityAlgorithmListClientToServer
		{
			get
			{
				return DataIntegrityAlgorithmListClientToServerInternal;
			}

			set
			{
				DataIntegrityAlgorithmListClientToServerInternal = value;
			}
		}

		public SSHAlgorithmList DataIntegrityAlgorithmListServerToClient
		{
			get
			{
				return DataIntegrityAlgorithmListServerToClientInternal;
			}

			set
			{
				DataIntegrityAlgorithmListServerToClientInternal = value;
			}
		}

		public SSHAlgorithmList CompressionAlgorithmListClientToServer
		{
			get
			{
				return CompressionAlgorithmListClientToServerInternal;
			}

			set
			{
				CompressionAlgorithmListClientToServerInternal = value;
			}
		}

		public SSHAlgorithmList CompressionAlgorithmListServerToClient
		{
			get
			{
				return CompressionAlgorithmListServerToClientInternal;
			}

			set
			{
				CompressionAlgorithmListServerToClientInternal = value;
			}
		}

		public SSHAlgorithmList LanguagesListClientToServer
		{
			get
			{
				return LanguagesListClientToServerInternal;
			}

			set
			{
				LanguagesListClientToServerInternal = value;
			}
		}

		public SSHAlgorithmList LanguagesListServerToClient
		{
			get
			{
				return LanguagesListServerToClientInternal;
			}

			set
			{
				LanguagesListServerToClientInternal = value;
			}
		}

		/// <summary>
		/// 	The default value for the <see cref="P:SSHConnectionManager.ReceivePayloadTimeout" /> property.
		/// </summary>
		/// <remarks>
		/// 	The default value for the <see cref="P:SSHConnectionManager.ReceivePayloadTimeout" /> property.
		/// </remarks>
		public const int DefaultReceivePayloadTimeout = 30000;

		//
		// Lifetime methods.
		//

		public void OnConnecting()
		{
			// Only a manager in NotConnected may connect; a second call while Connecting or later
			// throws.
			if( SSHConnectionManager.States.NotConnected != StateInternal )
				throw new InvalidOperationException("An attempt to connect was made while the connection manager's state is not in the 'NotConnected' state.");

			lock( m_lock )
			{
				StateInternal = States.Connecting;
			}

			// The IO manager opens the provider, creates its read and write streams and starts the
			// read thread before the protocol manager is connected; nothing here rolls the state
			// back if either call throws.
			IOManagerInternal.DoConnect( this );
			ProtocolManagerInternal.DoConnect( this );
		}

		/// <summary>
		/// Success moves to Connected; failure disconnects the protocol manager, then the IO
		/// manager, and returns to NotConnected so OnConnecting can be called again.
		/// </summary>
		public void OnConnected( bool success )
		{
			lock( m_lock )
			{
				if( success )
				{
					StateInternal = States.Connected;
				}
				else
				{
					this.ProtocolManagerInternal.DoDisconnect();
					this.IOManagerInternal.DoDisconnect();
					StateInternal = States.NotConnected;
				}
			}
		}

		/// <summary>
		/// Reads the state under the lock; for example Authenticating gives true, while
		/// NotConnected and Disconnecting give false.
		/// </summary>
		public bool CanDisconnect()
		{
			bool returnValue = false;

			lock( m_lock )
			{
				switch( StateInternal )
				{
					case States.Connecting:
					case States.Identifying:
					case States.KeyExchange:
					case States.Authenticating:
					case States.Connected:
						returnValue = true;
						break;

					default:
						returnValue = false;
						break;
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Does nothing and returns false when CanDisconnect is false, so a second call while
		/// Disconnecting has no effect.
		/// </summary>
		public bool OnDisconnecting()
		{
			bool canDisconnect = this.CanDisconnect();
			return this.OnDisconnecting( canDisconnect );
		}

		/// <summary>
		/// Subclasses can pass their own decision instead of CanDisconnect. The state becomes
		/// Disconnecting and per-session data are cleared before any IO is torn down, and it stays
		/// Disconnecting until OnDisconnected runs.
		/// </summary>
		protected bool OnDisconnecting( bool canDisconnect )
		{
			if( canDisconnect )
			{
				lock( m_lock )
				{
					StateInternal = States.Disconnecting;
				}

				this.SessionIdentifierInternal = null;
				this.AuthenticatedInternal = false;

				this.SendSequenceNumberGeneratorInternal = null;
				this.ReceiveSequenceNumberGeneratorInternal = null;

				// The IO manager flags the abort, disconnects the provider, aborts and joins the
				// read thread and closes both streams. This is the reverse of OnConnected's
				// failure path, which stops the protocol manager first.
				this.IOManagerInternal.DoDisconnect();

				//Make sure the IO Thread has time to abort out of the ProtocolProvider.Disconnect.
				System.Threading.Thread.Sleep( 0 );

				this.ProtocolManagerInternal.DoDisconnect();
			}

			return canDisconnect;
		}

		/// <summary>
		/// The success argument is ignored; every call resets the state to NotConnected and clears
		/// the authenticated flag, readying the manager for a new OnConnecting.
		/// </summary>
		public void OnDisconnected( bool success )
		{
			lock( m_lock )
			{
				StateInternal = States.NotConnected;
				AuthenticatedInternal = false;
			}
		}

		/// <summary>
		/// Hands the IO and protocol managers to the packet IO manager under the lock and returns
		/// the instance held in PacketIOManagerInternal.
		/// </summary>
		public SSHPacketIOManager ConnectPacketIOManager()
		{
			lock( m_lock )
			{
				this.PacketIOManagerInternal.DoConnect( this, this.IOManagerInternal, this.ProtocolManagerInternal );
			}
			return this.PacketIOManagerInternal;
		}

		public void DisconnectPacketIOManager()
		{
			lock( m_lock )
			{
				this.PacketIOManagerInternal.DoDisconnect();
			}
		}

		/// <summary>
		/// Authentication may start only from Connected and only while not yet authenticated; any
		/// other state throws with its name in the message. These checks and the state change are
		/// not done under the lock.
		/// </summary>
		public void OnAuthenticateStarting()
		{
			if( this.AuthenticatedInternal )
				throw new InvalidOperationException("The SSH connection is already authenticated.");

			if( this.StateInternal != States.Connected )
				throw new InvalidOperationException( string.Format( "The SSH connection needs to be in a 'connected' state in order to authenticate. It is currently in the {0} state", this.StateInternal ) );

			this.StateInternal = SSHConnectionManager.States.Authenticating;
		}

		/// <summary>
		/// Returns to Connected whether or not authentication succeeded; a failure leaves the
		/// authenticated flag false, so another attempt can follow.
		/// </summary>
		public void OnAuthenticateEnded( bool success )
		{
			if( success )
				this.AuthenticatedInternal = true;

			this.StateInternal = SSHConnectionManager.States.Connected;
		}

		//
		// Fields.
		//

		protected SSHIOManager IOManagerInternal;
		/// <summary>
		/// Connect and disconnect methods change this under m_lock; the authentication methods
		/// change it without the lock.
		/// </summary>
		protected States StateInternal = States.NotConnected;
		protected bool AuthenticatedInternal = false;

		/// <summary>
		/// Guards state transitions and the packet IO connect and disconnect calls; subclasses
		/// reach it through SynchronizingLock.
		/// </summary>
		private object m_lock;

		protected SSHPacketIOManager PacketIOManagerInternal;
		protected ISSHUtilityManager UtilityManagerInternal;
		protected SSHProtocolManager ProtocolManagerInternal;

		protected ISSHSequenceNumberGenerator SendSequenceNumberGeneratorInternal = null;
		protected ISSHSequenceNumberGenerator ReceiveSequenceNumberGeneratorInternal = null;

		protected ISSHKeyExchangeProvider KeyExchangeProviderInternal = null;
		protected ISSHTraceWriter TraceWriterInternal = null;

		protected byte[] SessionIdentifierInternal = null;

		protected int ReceivePayloadTimeoutInternal;

		protected SSHAlgorithmList KeyExchangeAlgorithmListInternal = null;
		protected SSHAlgorithmList PublicKeyAlgorithmListInternal = null;
		protected SSHAlgorithmList EncryptionAlgorithmListClientToServerInternal = null;
		protected SSHAlgorithmList EncryptionAlgorithmListServerToClientInternal = null;
		protected SSHAlgorithmList DataIntegrityAlgorithmListClientToServerInternal = null;
		protected SSHAlgorithmList DataIntegrityAlgorithmListServerToClientInternal = null;
		protected SSHAlgorithmList CompressionAlgorithmListClientToServerInternal = null;
		protected SSHAlgorithmList CompressionAlgorithmListServerToClientInternal = null;
		protected SSHAlgorithmList LanguagesListClientToServerInternal = null;
		protected SSHAlgorithmList LanguagesListServerToClientInternal = null;
	}
}
