/*
 * Moves SSH packets between a connection's I/O streams and the rest of the library. DoConnect
 * starts a background read thread that pulls each packet through a chain of registered receivers
 * ending in this manager, which turns the ID byte into a payload type through the registered map.
 * Each received packet goes first to the PacketReceived event, then to priority-ordered handlers,
 * and otherwise lands in a queue that ReceivePayload scans and waits on through a manual-reset
 * event. Sending runs the packet through registered senders the same way, again ending in this
 * manager. Three locks split the state: connection flags, receive-side collections and the sender
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;


namespace Xceed.SSH.Core
{
  public class SSHPacketIOManager
    : ISSHPacketPayloadFactory, ISSHPacketReceiver, ISSHPacketSender
  {
    /// <summary>
    /// Lower numbers run first, since handlers are kept sorted ascending by priority: a High (1)
    /// handler sees a packet before a Normal (5) one.
    /// </summary>
    public const byte PacketHandlerPriorityLow = 10;
    public const byte PacketHandlerPriorityNormal = 5;
    public const byte PacketHandlerPriorityHigh = 1;

    public const byte PacketHandlerTypePreFilter = 1;
    public const byte PacketHandlerTypeHandler = 5;
    public const byte PacketHandlerTypePostFilter = 10;

    public const byte UnknownPacketID = 0;

    /// <summary>
    /// Invoked first for every received packet; a true result skips handler dispatch and queuing.
    /// With several subscribers only the last one's return value counts.
    /// </summary>
    public event PacketReceivedDelegate PacketReceived;
    /// <summary>
    /// Raised on the calling thread just before ReceivePayload blocks waiting for a packet.
    /// </summary>
    public event WaitingForPacketsDelegate WaitingForPackets;

    public SSHConnectionManager ConnectionManager
    {
      get { return this.ConnectionManagerInternal; }
    }

    public SSHPacketIOManager()
    {
      this.PacketReceiversInternal = new List<ISSHPacketReceiver>();
      this.PacketSendersInternal = new List<ISSHPacketSender>();
      this.PacketPayloadMapInternal
        = new Dictionary<byte, Type>();
      this.ReceivedPacketsInternal = new List<SSHPacket>();
      // Starts unsignalled; it is set whenever a packet is queued, the read thread fails or the
      // manager disconnects, so waiting ReceivePayload calls wake and rescan.
      this.ReceivedPacketsEventInternal = new ManualResetEvent(false);
      this.PacketHandlersInternal = new List<PacketHandler>();
      this.PacketHandlerPriorityComparerInternal = new PacketHandlerPriorityComparer();
    }

    /// <summary>
    /// Senders are copied at the start of each send, so one added here takes part from the next
    /// SendPacket on.
    /// </summary>
    public void AddPacketSender(ISSHPacketSender sender)
    {
      lock(this.m_packetSendLock)
      {
        this.PacketSendersInternal.Add(sender);
      }
    }

    public void AddPacketReceiver(ISSHPacketReceiver receiver)
    {
      lock(this.m_packetReceiveLock)
      {
        this.PacketReceiversInternal.Add(receiver);
      }
    }

    /// <summary>
    /// Registers the type with no handler: packets with this ID are decoded as T and, unless the
    /// event claims them, queued for ReceivePayload.
    /// </summary>
    public void AddPacketPayloadType<T>(byte id)
      where T : SSHPacketPayload
    {
      this.AddPacketPayloadType<T>(
        id,
        null,
        PacketHandlerPriorityNormal );
    }

    public void AddPacketPayloadType<T>(
      byte id,
      PacketHandlerDelegate packetHandler,
      byte priority )
      where T : SSHPacketPayload
    {
      Type type = typeof(T);
      lock(this.m_packetReceiveLock)
      {
        // Dictionary.Add throws ArgumentException if the ID is already mapped, so an ID must be
        // removed before it is mapped again.
        this.PacketPayloadMapInternal.Add(id, type);
      }
      // The ID itself becomes the handler's exact-match key (IsMask stays false); a null handler
      // is skipped by AddPacketHandler.
      this.AddPacketHandler( id, packetHandler, priority );
    }

    /// <summary>
    /// Removes only the ID-to-type mappings; handlers registered for these IDs stay, and later
    /// packets with these IDs are built as UnknownPayload.
    /// </summary>
    public void RemovePacketPayloadTypes(params byte[] ids)
    {
      lock(this.m_packetReceiveLock)
      {
        foreach( byte id in ids )
        {
          this.PacketPayloadMapInternal.Remove(id);
        }
      }
    }

    public void AddPacketHandler(
      byte idMask,
      PacketHandlerDelegate packetHandler,
      byte priority )
    {
      if( packetHandler == null )
        return;

      lock(this.m_packetReceiveLock)
      {
        PacketHandler handler
          = new PacketHandler( idMask, priority, packetHandler );
        // The overload below takes m_packetReceiveLock again; C# locks are reentrant on the same
        // thread, so this does not block.
        this.AddPacketHandler(handler);
      }
    }

    public void AddPacketHandler(PacketHandler handler)
    {
      lock(this.m_packetReceiveLock)
      {
        // The comparer looks only at Priority, so among equal priorities the new handler goes
        // before whichever equal entry the search hits; order within one priority is not insertion
        // order.
        int index
          = this.PacketHandlersInternal.BinarySearch(
          handler,
          this.PacketHandlerPriorityComparerInternal );
        if( index < 0 )
        {
          // Negative means its not there. The bitwise operator
          // of the negative value will then be the insertion
          // point.
          index = ~index;
        }
        this.PacketHandlersInternal.Insert(index, handler);
      }
    }

    public void AddPacketHandlers(IEnumerable<PacketHandler> handlers)
    {
      if( handlers == null )
        return;

      lock(this.m_packetReceiveLock)
      {
        foreach( PacketHandler handler in handlers )
        {
          this.AddPacketHandler(handler);
        }
      }
    }

    /// <summary>
    /// Each delegate removes at most its first matching entry; delegate equality compares method
    /// and target, so a handler added twice must be passed twice.
    /// </summary>
    public void RemovePacketHandlers(params PacketHandlerDelegate[] packetHandlers)
    {
      lock(this.m_packetReceiveLock)
      {
        foreach( PacketHandlerDelegate packetHandler in packetHandlers )
        {
          int index
            = this.PacketHandlersInternal.FindIndex(
            delegate( PacketHandler _handler ) {
              return _handler.HandlerMethod.Equals(packetHandler);
            } );
          if( index >= 0 )
          {
            this.PacketHandlersInternal.RemoveAt(index);
          }
        }
      }
    }

    /// <summary>
    /// Only a call made while disconnected takes effect; later calls return without replacing the
    /// managers. The trace writer captured here is used by every trace line, the read thread's
    /// included, so sends and receives must come after this. Without an ioManager no read thread is
    /// started.
    /// </summary>
    public virtual void DoConnect(
      SSHConnectionManager connectionManager,
      SSHIOManager ioManager,
      SSHProtocolManager protocolManager )
    {
      bool connect = false;

      lock( this.m_lock )
      {
        if(!this.ConnectedInternal)
          connect = true;
      }

      if( connect )
      {
        this.ConnectionManagerInternal = connectionManager;
        this.IOManagerInternal = ioManager;
        this.ProtocolManagerInternal = protocolManager;
        this.TraceWriterInternal = connectionManager.TraceWriter;

        if( this.m_readThread == null
          && ioManager != null )
        {
          this.m_readThread = new Thread(new ThreadStart(this.ReadThread));
          this.m_readThread.Name = "SSHPacketIOManager";
          this.m_readThreadException = null;
          this.m_readThread.Start();
        }

        lock(this.m_lock)
        {
          // Set only after the read thread has started; until then VerifyConnection rejects sends
          // and receives.
          this.ConnectedInternal = true;
        }
      }
    }

    private volatile bool ConnectedInternal;

    public virtual void DoDisconnect()
    {
      bool disconnect = false;

      lock( this.m_lock )
      {
        // The assignment captures the old state and clears it in one locked step, so only one of
        // several concurrent callers performs the teardown.
        if( disconnect = this.ConnectedInternal )
          this.ConnectedInternal = false;
      }

      if( disconnect )
      {
        if( this.m_readThread != null )
        {
          // Abort makes ReadThread take its ThreadAbortException branch. Join then waits for it to
          // finish before the shared lists are cleared under it. A packet handler disconnecting on
          // the read thread itself is not aborted; ReadThread ends once the handler returns.
          if( this.m_readThread != Thread.CurrentThread )
          {
            this.m_readThread.Abort();
            this.m_readThread.Join();
          }
          this.m_readThread = null;
        }

        // Every registration is cleared too, so after a reconnect the receivers, senders, payload
        // types and handlers must be registered again.
        this.ReceivedPacketsInternal.Clear();
        this.PacketReceiversInternal.Clear();
        this.PacketSendersInternal.Clear();
        this.PacketHandlersInternal.Clear();
        this.PacketPayloadMapInternal.Clear();

        this.IOManagerInternal = null;
        this.ProtocolManagerInternal = null;

        // Wakes any ReceivePayload blocked on the event; its next VerifyConnection then throws
        // SSHDisconnectedException instead of waiting out the timeout.
        this.ReceivedPacketsEventInternal.Set();
      }
    }

    SSHPacketPayload ISSHPacketPayloadFactory.Create(
      byte payloadID )
    {
      return DefaultSSHPacketPayloadFactoryCreate(
        payloadID,
        this.PacketPayloadMapInternal,
        this.m_packetReceiveLock );
    }

    Type ISSHPacketPayloadFactory.Map(byte payloadID)
    {
      return DefaultSSHPacketPayloadFactoryMap(
        payloadID,
        this.PacketPayloadMapInternal,
        this.m_packetReceiveLock );
    }

    /// <summary>
    /// Static so the same lookup can run against another map and lock. The mapped type is built
    /// through its parameterless constructor; an unmapped ID yields null rather than an exception.
    /// </summary>
    public static SSHPacketPayload DefaultSSHPacketPayloadFactoryCreate(
      byte payloadID,
      IDictionary<byte, Type> map,
      object synchronizingObject )
    {
      SSHPacketPayload result;

      Type type;
      bool exists;
      lock(synchronizingObject)
      {
        exists = map.TryGetValue(payloadID, out type);
      }
      if( exists )
      {
        result = (SSHPacketPayload)Activator.CreateInstance(type);
      }
      else
      {
        result = null;
      }

      return result;
    }

    public static Type DefaultSSHPacketPayloadFactoryMap(
      byte payloadID,
      IDictionary<byte, Type> map,
      object synchronizingObject )
    {
      Type result = null;

      lock(synchronizingObject)
      {
        map.TryGetValue(payloadID, out result);
      }

      return result;
    }

    private Thread m_readThread;
    private Exception m_readThreadException;

    /// <summary>
    /// Runs until ReceivePacket returns null, a handler disconnects the manager or an exception
    /// ends it. A non-abort exception is stored for VerifyConnection, traced with its whole
    /// inner-exception chain, and the event is set so a blocked ReceivePayload wakes and reports
    /// the failure.
    /// </summary>
    private void ReadThread()
    {
      try
      {
        for(;;)
        {
          SSHPacket packet = this.ReceivePacket();

          // This will end the read thread (this is typically
          // done when some kind of error happened).
          if( packet == null )
            break;

          this.OnPacketReceived(packet);

          // A packet handler that disconnected has released this thread.
          if( this.m_readThread != Thread.CurrentThread )
            break;
        }
      }
      catch( ThreadAbortException )
      {
        this.TraceWriterInternal.WriteLine(
          "SSHPacketIOManager.ReadThread() is being aborted" );
      }
      catch( Exception ex )
      {
        lock(this.m_lock)
        {
          this.m_readThreadException = ex;
        }

        string about;
        about = string.Format( "-->{0}: {1}\r\n{2}",
          ex.GetType().Name, ex.Message, ex.StackTrace );
        this.TraceWriterInternal.WriteLine(about);

        ex = ex.InnerException;
        while(ex != null)
        {
          about = string.Format( "-->Inner exception: {0}: {1}\r\n{2}",
            ex.GetType().Name, ex.Message, ex.StackTrace );
          this.TraceWriterInternal.WriteLine(about);

          ex = ex.InnerException;
        }

        this.ReceivedPacketsEventInternal.Set();
      }
    }

    /// <summary>
    /// Reads exactly one packet by starting the receiver chain on the I/O manager's input stream.
    /// </summary>
    protected SSHPacket ReceivePacket()
    {
      int packetLength = 0;
      SSHPacket result = null;

      // The wrapper yields each added receiver in order and then this manager as the final
      // default. Each receiver is expected to call MoveNext itself to hand off to the next one.
      // It walks a copy, so a receiver added meanwhile takes part from the next packet on.
      List<ISSHPacketReceiver> receivers;
      lock(this.m_packetReceiveLock)
      {
        receivers = new List<ISSHPacketReceiver>(this.PacketReceiversInternal);
      }
      PacketProcessorEnumerator<ISSHPacketReceiver> enumerator
        = new PacketProcessorEnumerator<ISSHPacketReceiver>(
        receivers.GetEnumerator(), this);
      enumerator.MoveNext();
      ISSHPacketReceiver receiver = enumerator.Current;

      Stream inputStream = this.IOManagerInternal.InputStream;

      // The local length goes in as the chain's packet-length argument and packetLength collects
      // the byte count; both start at 0 and only the packet is returned.
      int length = 0;
      receiver.ReadPacket(enumerator, inputStream, ref length, ref result, ref packetLength);

      return result;
    }

    /// <summary>
    /// Dispatch order is event, then handlers, then the queue; the result is true only when the
    /// event or a handler claimed the packet.
    /// </summary>
    protected bool OnPacketReceived(SSHPacket packet)
    {
      bool handled = false;

      byte id = packet.OpaquePayload.ID;
      this.TracePacketReceived(packet, id);

      // Send the packet to the event.
      if( !handled
        && this.PacketReceived != null )
      {
        this.TraceWriterInternal.WriteLine(
          "...given to PacketReceived event.");
        handled = this.PacketReceived(packet);
      }

      // Loop through our packet handlers and see if one
      // can handle the packet.
      if( !handled )
      {
        // Handlers run from a copy, so a handler may add or remove handlers without disturbing
        // this loop.
        PacketHandler[] handlers;
        lock(this.m_packetReceiveLock)
        {
          handlers = this.PacketHandlersInternal.ToArray();
        }

        foreach( PacketHandler handler in handlers )
        {
          bool mask;
          if( handler.IsMask )
          {
            // With IsMask set, the ID matches when all its bits lie inside the mask: mask 0x1F
            // accepts ID 0x14 (0x14 & 0x1F = 0x14) but not 0x20 (0x20 & 0x1F = 0).
            mask = ((handler.IDMask & id) == id);
          }
          else
          {
            mask = handler.IDMask == id;
          }

          if(mask)
          {
            this.TraceWriterInternal.WriteLine(
              "...given to handler " + handler.HandlerMethod.Method.ToString() );
            // The first handler returning true ends the loop; one returning false lets
            // lower-priority handlers try.
            if( handled = handler.HandlerMethod(packet) )
              break;
          }
        }
      }

      // If no one wants the packet, we receive it
      // so that it may be used with a
      // ReceivePayload() method.
      if(!handled)
      {
        this.TraceWriterInternal.WriteLine(
          "...added to received packet list");
        // Adding and setting under the same lock that ReceivePayload holds while it searches and
        // resets means a packet queued between its search and its wait still leaves the event set.
        lock(this.m_packetReceiveLock)
        {
          this.ReceivedPacketsInternal.Add(packet);
          this.ReceivedPacketsEventInternal.Set();
        }
      }

      return handled;
    }

    /// <summary>
    /// Waits with the connection's timeout; matching is by exact type, so a payload of a type
    /// derived from PayloadType is not returned.
    /// </summary>
    public virtual PayloadType ReceivePayload<PayloadType>()
      where PayloadType : SSHPacketPayload, new()
    {
      SSHPacketPayload result
        = this.ReceivePayload(
        (Predicate<SSHPacketPayload>) null,
        true,
        new Type[] { typeof(PayloadType) } );
      PayloadType convertedResult = result as PayloadType;

      return convertedResult;
    }

    /// <summary>
    /// With wait false this returns null at once when no matching packet is queued.
    /// </summary>
    public virtual PayloadType ReceivePayload<PayloadType>(bool wait)
      where PayloadType : SSHPacketPayload, new()
    {
      SSHPacketPayload result
        = this.ReceivePayload(
        (Predicate<SSHPacketPayload>) null,
        wait,
        new Type[] { typeof(PayloadType) } );
      PayloadType convertedResult = result as PayloadType;

      return convertedResult;
    }

    public virtual SSHPacketPayload ReceivePayload(
      params Type[] payloadTypes )
    {
      return this.ReceivePayload( null, true, payloadTypes );
    }

    public virtual SSHPacketPayload ReceivePayload(
      Predicate<SSHPacketPayload> match, params Type[] payloadTypes )
    {
      return this.ReceivePayload( match, true, payloadTypes );
    }

    /// <summary>
    /// Finds the oldest queued packet whose payload type equals one of payloadTypes and that match
    /// accepts, removes it and returns its payload. With wait set it blocks on the event between
    /// scans; each wait gets the full timeout, so a packet that wakes it without matching restarts
    /// the timer. With wait false the loop body runs once and returns null when nothing matched.
    /// </summary>
    public virtual SSHPacketPayload ReceivePayload(
      Predicate<SSHPacketPayload> match, bool wait, params Type[] payloadTypes )
    {
      SSHPacket packet = null;
      SSHPacketPayload result = null;

      // Passed to WaitOne(int), so the value is in milliseconds.
      int timeout = this.ConnectionManagerInternal.ReceivePayloadTimeout;
      do
      {
        string payloadTypesString;
        {
          // Checked on every pass, so a disconnect or read-thread failure that set the event turns
          // into an exception here.
          this.VerifyConnection();

          int count = payloadTypes.Length;
          StringBuilder builder = new StringBuilder();
          foreach( Type type in payloadTypes )
          {
            if( builder.Length > 0 )
              builder.Append(", ");
            builder.Append(type.Name);
          }
          payloadTypesString = builder.ToString();

          this.TraceWriterInternal.WriteLine(
            "{2}.ReceivePayload() waiting for {0} packet type(s): {1}...",
            count, payloadTypesString, this.GetType().Name );

          lock(this.m_packetReceiveLock)
          {
            int index
              = this.ReceivedPacketsInternal.FindIndex(
              delegate( SSHPacket _packet )
              {
                for( int i = 0; i < count; i++ )
                {
                  // Type.Equals needs the exact runtime type; derived payload types do not match.
                  if( payloadTypes[i].Equals(_packet.OpaquePayload.GetType()) )
                  {
                    bool use = true;
                    if( match != null )
                    {
                      use = match(_packet.OpaquePayload);
                    }

                    if( use )
                    {
                      // The match is recorded through the captured result; FindIndex stops at the
                      // first true, so result holds that packet's payload.
                      result = _packet.OpaquePayload;
                      break;
                    }
                  }
                }
                
                return (result != null);
              } );
            if( index >= 0 )
            {
              packet = this.ReceivedPacketsInternal[index];
              this.ReceivedPacketsInternal.RemoveAt(index);
            }
            if( packet == null )
            {
              // Reset under the receive lock only after the search found nothing, so only packets
              // queued later can wake the wait below.
              this.ReceivedPacketsEventInternal.Reset();
            }
          }
        }

        // We got it out of the list. Easy.
        {
          if( packet != null )
          {
            SSHPacketPayload payload = packet.OpaquePayload;
            this.TraceWriterInternal.WriteLine(
              "   ...SSHPacketIOManager.ReceivePayload() takes packet {0}",
              ( payload != null ) ? payload.GetType().Name : "**NULL PAYLOAD**" );
            break;
          }
          // We were asked to wait.
          else if( wait )
          {
            // Prepare to wait for a packet.
            this.OnWaitingForPackets();

            // Wait until we are signalled that a packet
            // has been handled.
            bool signalled
              = this.ReceivedPacketsEventInternal.WaitOne( timeout );

            // If not signalled, a delay
            // was reached. Time to quit.
            if(!signalled)
              throw new SSHTimeoutException( timeout,
                "ReceivePayload()", payloadTypesString );
          }
        }
      }
      while(wait);

      return result;
    }

    /// <summary>
    /// Wraps the payload in a new packet; SendPacket(SSHPacketPayload) is another name for this.
    /// </summary>
    public virtual int SendPayload(SSHPacketPayload payload)
    {
      SSHPacket packet = SSHPacket.Create(payload);
      return this.SendPacket(packet);
    }

    /// <summary>
    /// Returns the byte count the sender chain builds up; the manager's own WritePacket adds the ID
    /// byte plus the payload data.
    /// </summary>
    public virtual int SendPacket(SSHPacket packet)
    {
      this.VerifyConnection();

      int count = 0;

      List<ISSHPacketSender> senders;
      lock(this.m_packetSendLock)
      {
        // Copied under the lock so senders added during a write take part from the next packet on.
        senders = new List<ISSHPacketSender>(this.PacketSendersInternal);
      }
      PacketProcessorEnumerator<ISSHPacketSender> enumerator
        = new PacketProcessorEnumerator<ISSHPacketSender>(
        senders.GetEnumerator(), this);
      enumerator.MoveNext();
      ISSHPacketSender sender = enumerator.Current;

      Stream outputStream = this.IOManagerInternal.OutputStream;

      // Casting the ID to SSHConstants.PacketID lets the trace show the enum member name; an ID
      // with no member prints as its number.
      this.TraceWriterInternal.WriteLine(
        "SSHPacketIOManager.SendPacket(): {0}",
        (SSHConstants.PacketID) packet.OpaquePayload.ID);
      sender.WritePacket(enumerator, outputStream, packet, ref count);

      return count;
    }

    public virtual int SendPacket(SSHPacketPayload payload)
    {
      return this.SendPayload(payload);
    }

    public static ISSHPacketSender GetNextPacketSender(
      IEnumerator<ISSHPacketSender> enumerator )
    {
      return GetNextPacketProcessor<ISSHPacketSender>(enumerator);
    }

    public static ISSHPacketReceiver GetNextPacketReceiver(
      IEnumerator<ISSHPacketReceiver> enumerator )
    {
      return GetNextPacketProcessor<ISSHPacketReceiver>(enumerator);
    }

    /// <summary>
    /// Returns default(T), null for these interfaces, once the enumerator is exhausted; a
    /// PacketProcessorEnumerator yields the manager itself once before that.
    /// </summary>
    public static T GetNextPacketProcessor<T>(
      IEnumerator<T> enumerator )
    {
      T processor = default(T);

      // If there's a next packet processor use it, else
      // use the default.
      bool hasNext = enumerator.MoveNext();
      if( hasNext )
      {
        processor = enumerator.Current;
      }

      return processor;
    }

    /// <summary>
    /// The manager's own receiver: it reads the ID byte, maps it to a payload type and builds the
    /// packet. An unmapped ID still yields a packet, with UnknownPayload, so unregistered messages
    /// still reach OnPacketReceived.
    /// </summary>
    void ISSHPacketReceiver.ReadPacket(
      IEnumerator<ISSHPacketReceiver> enumerator,
      Stream stream,
      ref int packetLength,
      ref SSHPacket packet,
      ref int count )
    {
      byte payloadID = this.ReadActualID(stream, ref count);
      SSHPacketPayload payload = null;

      // Get our payload type.
      ISSHPacketPayloadFactory factory = this;
      Type payloadType = factory.Map(payloadID);
      if( payloadType == null )
      {
        payloadType = typeof(UnknownPayload);
      }

      packet = SSHPacket.Create(payloadType);
      packet = this.OnSSHPacketCreated(packet);
      payload = packet.OpaquePayload;
      // The length set by an earlier receiver is handed to the payload before it reads its data;
      // the base payload ignores it.
      payload.SetPacketLength(packetLength);
      payload.Read(stream, payloadID, ref count);

      // if there's a next packet receiver,
      // read the payload, else
      // continue to use this packet as the
      // packet to give to the user.
      if( enumerator.MoveNext() )
      {
        // Reached only while the enumerator still has items; as the default of a
        // PacketProcessorEnumerator the manager finds it exhausted, and the chain ends with it.
        ISSHPacketReceiver receiver = enumerator.Current;
        receiver.ReadPacket(
          enumerator, stream, ref packetLength, ref packet, ref count );
      }
    }

    /// <summary>
    /// Overridable so a subclass can read the ID another way; the byte read is added to count.
    /// </summary>
    protected virtual byte ReadActualID(Stream stream, ref int count)
    {
      byte result = SSHByte.Read(stream, ref count);
      return result;
    }

    /// <summary>
    /// Sets the event so a waiting ReceivePayload rescans the queue; if nothing matches it resets
    /// and waits again with a fresh timeout.
    /// </summary>
    public void SignalPacketReception()
    {
      this.ReceivedPacketsEventInternal.Set();
    }

    /// <summary>
    /// Hook to replace or adjust the packet before its payload reads from the stream.
    /// </summary>
    protected virtual SSHPacket OnSSHPacketCreated(SSHPacket packet)
    {
      return packet;
    }

    protected virtual bool OnWaitingForPackets()
    {
      bool cancel = true;
      if( this.WaitingForPackets != null )
      {
        this.WaitingForPackets();
      }

      return cancel;
    }

    protected virtual void TracePacketReceived(SSHPacket packet, byte id)
    {
      this.TraceWriterInternal.WriteLine(
        "...SSHPacketIOManager: SSH Packet Received: {0}...",
        ((SSHConstants.PacketID) id) );
    }

    /// <summary>
    /// Writes the payload's ID and data, then passes the same packet to any remaining sender; a
    /// null packet or payload writes nothing, but the chain still continues.
    /// </summary>
    void ISSHPacketSender.WritePacket(
      IEnumerator<ISSHPacketSender> enumerator,
      Stream stream, 
      SSHPacket packet, 
      ref int count )
    {
      if( packet != null )
      {
        SSHPacketPayload payload = packet.OpaquePayload;
        if( payload != null )
          payload.Write(stream, ref count);
      }

      // If there's a next packet sender, give it the packet.
      if( enumerator.MoveNext() )
      {
        ISSHPacketSender sender = enumerator.Current;
        sender.WritePacket(enumerator, stream, packet, ref count);
      }
    }

    /// <summary>
    /// The disconnected state is checked before the read-thread exception, so after DoDisconnect
    /// the message reports disconnection even if the thread had failed.
    /// </summary>
    protected void VerifyConnection()
    {
      bool connected;
      Exception readThreadException;

      lock( this.m_lock )
      {
        connected = this.ConnectedInternal;
        readThreadException = this.m_readThreadException;
      }

      if(!connected)
        throw new SSHDisconnectedException(
          "{0} is in the disconnected state.",
          this.GetType().Name );

      if( readThreadException != null )
        throw new SSHDisconnectedException( readThreadException,
          "{0} has been disconnected from an exception in the read thread. See the inner exception for details.",
          this.GetType().Name );
    }

    protected SSHConnectionManager ConnectionManagerInternal;
    protected SSHIOManager IOManagerInternal;
    protected SSHProtocolManager ProtocolManagerInternal;
    protected ISSHTraceWriter TraceWriterInternal;

    protected Stream PacketSenderStreamInternal;
    protected Stream PacketReceiverStreamInternal;
    protected List<ISSHPacketSender> PacketSendersInternal;
    protected List<ISSHPacketReceiver> PacketReceiversInternal;
    protected int BufferSizeInternal;

    protected Dictionary<byte, Type> PacketPayloadMapInternal;
    protected List<PacketHandler> PacketHandlersInternal;
    protected PacketHandlerPriorityComparer PacketHandlerPriorityComparerInternal;

    /// <summary>
    /// Unclaimed packets in arrival order; ReceivePayload removes each one as it matches.
    /// </summary>
    protected List<SSHPacket> ReceivedPacketsInternal;
    protected ManualResetEvent ReceivedPacketsEventInternal;

    /// <summary>
    /// Locked around ConnectedInternal and m_readThreadException.
    /// </summary>
    private object m_lock = new object();
    /// <summary>
    /// Locked around the payload map, handler list, receiver list and received-packet queue during
    /// registration, dispatch and search.
    /// </summary>
    private object m_packetReceiveLock = new object();
    /// <summary>
    /// Locked around the sender list.
    /// </summary>
    private object m_packetSendLock = new object();

    #region PacketHandler Structure

    /// <summary>
    /// Pairs a handler delegate with its ID key and priority. The constructor leaves IsMask false,
    /// so the ID must match exactly unless IsMask is set on the field afterwards.
    /// </summary>
    public struct PacketHandler
    {
      public byte IDMask;
      public bool IsMask;
      public byte Priority;
      public PacketHandlerDelegate HandlerMethod;

      public PacketHandler(
        byte idMask,
        byte priority,
        PacketHandlerDelegate handlerMethod)
      {
        this.IDMask = idMask;
        this.IsMask = false;
        this.Priority = priority;
        this.HandlerMethod = handlerMethod;
      }
    }

    #endregion

    #region PacketHandlerPriorityComparer Class

    public class PacketHandlerPriorityComparer
      : IComparer<PacketHandler>
    {
      #region IComparer Members

      /// <summary>
      /// Byte priorities widen to int before subtracting, so the result cannot overflow; ascending
      /// order puts priority 1 before 10.
      /// </summary>
      public int Compare(PacketHandler x, PacketHandler y)
      {
        int comparison = ( x.Priority - y.Priority );

        return comparison;
      }

      #endregion
    }

    #endregion

    #region PacketProcessorEnumerator Class

    /// <summary>
    /// Yields every item of the wrapped enumerator, then the default item once, then stops. For
    /// items [A, B], MoveNext gives A, B, the default and then false; for an empty or null
    /// enumerator the first MoveNext gives the default.
    /// </summary>
    public class PacketProcessorEnumerator<T>
      : IEnumerator<T>
    {
      public PacketProcessorEnumerator(
        IEnumerator<T> enumerator,
        T defaultReceiver)
      {
        this.m_enumerator = enumerator;
        this.m_defaultReceiver = defaultReceiver;
      }

      public T Current
      {
        get
        {
          if(!this.m_useDefault)
            return this.m_enumerator.Current;
          else
            return this.m_defaultReceiver;
        }
      }

      public void Dispose()
      {
        this.m_enumerator.Dispose();
      }

      object System.Collections.IEnumerator.Current
      {
        get { return this.Current; }
      }

      public bool MoveNext()
      {
        bool hasNext;
        if( this.m_enumerator != null )
        {
          hasNext = this.m_enumerator.MoveNext();
        }
        else
        {
          hasNext = false;
        }

        if(!hasNext)
        {
          // The first time the inner sequence runs out this returns true with the default as
          // current; after that m_useDefault is already true and it returns false.
          hasNext = !this.m_useDefault;
          this.m_useDefault = true;
        }

        return hasNext;
      }

      /// <summary>
      /// Reset also re-arms the default, so it is yielded again after the wrapped items.
      /// </summary>
      public void Reset()
      {
        if( this.m_enumerator != null )
        {
          this.m_enumerator.Reset();
        }
        this.m_useDefault = false;
      }

      private IEnumerator<T> m_enumerator;
      private T m_defaultReceiver;
      private bool m_useDefault;
    }

    #endregion
  }
}
