/*
 * Represents one channel of the SSH connection protocol as a plain state holder: the constructor
 * fixes the connection, both channel numbers and the maximum packet length, while the window size
 * and state stay writable through properties. Closing reaches listeners only when some caller
 * invokes OnChannelClosed, which raises ChannelClosed with this channel as sender.
 */
using System;
using System.Runtime.CompilerServices;
using Xceed.SSH.Core;

namespace Xceed.SSH.Protocols
{
  public class SSHConnectionProtocolChannel
  {
    #region Events

    /// <summary>
    /// Occurs when a channel is closed.
    /// </summary>
    public event EventHandler ChannelClosed;

    #endregion

    #region Fields

    protected SSHConnectionProtocol ConnectionProtocolInternal;
    protected Int32 RecipientChannelInternal;
    protected Int32 SenderChannelInternal;
    protected Int32 MaximumPacketLength;
    protected Int64 WindowSizeInternal;
    protected SSHConnectionProtocolChannelState StateInternal;

    #endregion

    #region Constructor

    /// <summary>
    /// The sender number comes before the recipient number in the parameter list, so callers must
    /// not swap them; the state field keeps its default value until the State setter is used.
    /// </summary>
    public SSHConnectionProtocolChannel( SSHConnectionProtocol connectionProtocol, int senderChannel, int recipientChannel, long windowSize, int maximumPacketLength )
    {
      this.ConnectionProtocolInternal = connectionProtocol;
      this.SenderChannelInternal = senderChannel;
      this.RecipientChannelInternal = recipientChannel;
      this.WindowSizeInternal = windowSize;
      this.MaximumPacketLength = maximumPacketLength;
    }

    #endregion

    #region Properties

    public Int32 RecipientChannel
    {
      get
      {
        return this.RecipientChannelInternal;
      }
    }

    public Int32 SenderChannel
    {
      get
      {
        return this.SenderChannelInternal;
      }
    }

    public Int64 WindowSize
    {
      get
      {
        return this.WindowSizeInternal;
      }
      set
      {
        this.WindowSizeInternal = value;
      }
    }

    public SSHConnectionProtocolChannelState State
    {
      get
      {
        return this.StateInternal;
      }
      set
      {
        this.StateInternal = value;
      }
    }

    #endregion

    #region Methods

    public void OnChannelClosed()
    {
      // The null check skips raising the event when nothing is subscribed, and a new EventArgs is
      // built for each raise.
      if( this.ChannelClosed != null )
      {
        EventArgs eventArgs = new EventArgs();
        this.ChannelClosed( this, eventArgs );
      }
    }

    #endregion
  }
}
