/*
 * Keeps the list of active protocol layers for a connection and leaves connection setup to a
 * protocol provider. Protocols are found by type and inserted in order relative to the layer
 * beneath them; disconnecting disconnects each one in list order and then the provider.
 */
using System;
using System.Collections.Generic;

namespace Xceed.SSH.Core
{
  public class SSHProtocolManager
  {
    public SSHProtocolManager(ISSHProtocolProvider protocolProvider)
    {
      this.ProtocolProviderInternal = protocolProvider;
      this.ProtocolsInternal = new List<ISSHProtocol>();
    }

    public SSHConnectionManager ConnectionManager
    {
      get { return this.ConnectionManagerInternal; }
    }

    public void DoConnect(SSHConnectionManager connectionManager)
    {
      this.ConnectionManagerInternal = connectionManager;
      SSHIOManager ioManager = connectionManager.IOManager;
      this.IOManagerInternal = ioManager;
      this.ProtocolProviderInternal.DoConnect(ioManager);
    }

    public void DoDisconnect()
    {
      for( int i = 0, count = this.ProtocolsInternal.Count; i < count; i++ )
      {
        ISSHProtocol protocol = this.ProtocolsInternal[i];
        protocol.Disconnect();
      }
      this.ProtocolsInternal.Clear();

      this.ProtocolProviderInternal.DoDisconnect();

      this.IOManagerInternal = null;
      this.ConnectionManagerInternal = null;
    }

    public T GetProtocol<T>(bool throwException)
      where T : ISSHProtocol
    {
      return GetProtocol<T>(throwException, false);
    }

    /// <summary>
    /// The first protocol in list order that is an instance of T, subclasses included, is returned;
    /// with connect set, Connect is called on it each time it is found.
    /// </summary>
    public T GetProtocol<T>(bool throwException, bool connect)
      where T : ISSHProtocol
    {
      T result = default(T);

      lock(this.m_lock)
      {
        result = (T) this.ProtocolsInternal.Find(
          delegate( ISSHProtocol _protocol )
          {
            return typeof(T).IsInstanceOfType(_protocol);
          } );
      }

      if( result != null )
      {
        if(connect)
          result.Connect(this.ConnectionManagerInternal);
      }
      else if( throwException )
      {
        throw new SSHException(
          "SSHProtocolManager unable to find protocol "
          + typeof(T).ToString() + "." );
      }

      return result;
    }

    public T LayerProtocol<T>(ISSHProtocol lowerLayer, bool connect)
      where T : ISSHProtocol, new()
    {
      T protocol = default(T);

      int index;
      lock(this.m_lock)
      {
        // One pass does two jobs: it stops at lowerLayer, giving its index, and remembers any
        // protocol of exactly type T seen up to that point, which is returned instead of creating
        // another. Only entries up to and including lowerLayer are checked.
        index = this.ProtocolsInternal.FindIndex(
          delegate( ISSHProtocol _protocol ) {
            if( _protocol.GetType().Equals( typeof(T) ) )
              protocol = (T) _protocol;

            return (_protocol == lowerLayer);
          } );

        if( protocol != null )
          return protocol;

        protocol = new T();
        // Connect runs while the lock is held and before the protocol joins the list.
        if(connect)
          protocol.Connect(this.ConnectionManagerInternal);

        // The lower layer wasn't found for some
        // odd reason. Put it before all other protocols.
        if( index < 0 )
          index = 0;

        // Inserting at lowerLayer's index puts the new protocol just before it: [P0, L, P2]
        // becomes [P0, T, L, P2].
        this.ProtocolsInternal.Insert( index, protocol );
      }

      return protocol;
    }

    protected SSHConnectionManager ConnectionManagerInternal;
    protected ISSHProtocolProvider ProtocolProviderInternal;
    protected SSHIOManager IOManagerInternal;

    protected List<ISSHProtocol> ProtocolsInternal;

    private object m_lock = new object();
  }
}
