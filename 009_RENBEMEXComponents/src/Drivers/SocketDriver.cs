/*
 * Runs one network endpoint described by ConnectionInfo. Start picks UDP, TCP server or TCP
 * client, opens the socket and launches background threads; Stop closes everything and wakes those
 * threads so their loops see m_Running false. Each TCP socket gets a ServiceHandler, kept in
 * m_Handlers under its _hashCode, which Send and SetDealerId use to find the target connection.
 * Datagrams, and anything else placed on the internal _toMainDriverQ, reach MainDriverThread,
 * which raises onReceive or onDisconnect. Errors from any thread go to OnHandlerError, which
 * records the last one and raises onError.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Handlers;
using RENBEMEX.Components.Interfaces;
using RENBEMEX.ODINLite.MobileGateway.IMQueue;
using RENBEMEX.Utilities;

namespace RENBEMEX.Components.Drivers
{
    /// <summary>
    /// The connection driver: a TCP server or client that runs one ServiceHandler per socket, or a
    /// UDP sender (server) or receiver (client). ConnectionInfo carries every setting. Received
    /// messages reach onReceive as MessageWrappers from one main-driver thread.
    /// </summary>
    public class SocketDriver : IDriver
    {
        #region Fields
        /// <summary>
        /// Every started driver in the process. It is static so RemoveHandler can find the driver
        /// holding a handler. It is guarded by locking the list itself, and this lock is always
        /// taken before a driver's m_Handlers lock.
        /// </summary>
        private static ArrayList Drivers = new ArrayList();

        /// <summary>
        /// Hand-off to MainDriverThread; each Enqueue fires enqueueEvent, which Start wires to
        /// m_MainDriverEvent.
        /// </summary>
        internal SynchronizedFTIMQueue<MessageWrapper> _toMainDriverQ = new SynchronizedFTIMQueue<MessageWrapper>();
        internal SynchronizedFTIMQueue<Notification> m_SenderQueue = new SynchronizedFTIMQueue<Notification>();
        internal SynchronizedFTIMQueue<Notification> m_DfragmenterQueue = new SynchronizedFTIMQueue<Notification>();
        /// <summary>
        /// Auto-reset, so several Sets before a wait wake the thread only once; DrainNotifications
        /// therefore empties the whole queue on each wake.
        /// </summary>
        internal AutoResetEvent m_SenderThreadEvent = new AutoResetEvent(false);
        internal AutoResetEvent m_DefragEvent = new AutoResetEvent(false);
        internal bool _isServerDriver;

        private AutoResetEvent m_MainDriverEvent = new AutoResetEvent(false);
        private ConnectionInfo m_Info;
        private Defragmentor m_Defragmentor;
        /// <summary>
        /// Maps a handler's _hashCode to its ServiceHandler. Lock it for every access, since the
        /// accept, idle-timer and caller threads all touch it.
        /// </summary>
        private Hashtable m_Handlers = new Hashtable();
        private ServiceHandler m_ClientHandler;
        private Socket m_Listener;
        private UDPSocket m_Udp;
        private Timer m_IdleTimer;
        /// <summary>
        /// volatile so every loop thread sees the false set by Stop without taking a lock.
        /// </summary>
        private volatile bool m_Running;
        private ErrorObject m_LastError;
        #endregion

        public event Disconnect onDisconnect;
        public event Connect onConnect;
        public event Receive onReceive;
        public event Error onError;

        public SocketDriver(ConnectionInfo info)
        {
            m_Info = info;
        }

        #region IDriver
        /// <summary>
        /// Logging, DriverMethods and the Defragmentor are set up before any thread or socket. The
        /// driver is then registered in Drivers, and MainDriverThread starts before the sockets so
        /// nothing queued is missed. Any exception is reported through onError, Stop undoes what
        /// was started, and false is returned.
        /// </summary>
        public bool Start()
        {
            try
            {
                LogManager.Initialize(m_Info);
                DriverMethods.Initialize();
                // Compression type 0 is passed when compression is off, whatever CompressionType
                // holds.
                m_Defragmentor = new Defragmentor(m_Info.CompressionEnabled ? m_Info.CompressionType : (short)0, m_Info.DriverType);
                _isServerDriver = m_Info.DriverType == (byte)Constants.DriverType.SERVER;
                m_Running = true;
                lock (Drivers)
                {
                    Drivers.Add(this);
                }
                // Each enqueue wakes the main driver thread, which otherwise sleeps on
                // m_MainDriverEvent.
                _toMainDriverQ.enqueueEvent += delegate { m_MainDriverEvent.Set(); };
                StartThread(MainDriverThread, "MainDriver");

                if (m_Info.ProtocolType == Constants.CONST_PROTOCOLTYPE_UDP)
                {
                    StartUdp();
                }
                else if (_isServerDriver)
                {
                    // A server listens on IPAddress:Port and runs separate accept, sender and
                    // defragmenter threads. IPAddress must parse, or Parse throws into the catch
                    // below.
                    m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    m_Listener.Bind(new IPEndPoint(IPAddress.Parse(m_Info.IPAddress), m_Info.Port));
                    m_Listener.Listen(Constants.CONST_SERVER_BACKLOG);
                    StartThread(AcceptThread, "Accept");
                    StartThread(SenderThread, "Sender");
                    StartThread(DefragmenterThread, "Defragmenter");
                    if (m_Info.DisconnectIdleClients)
                    {
                        // Checks every handler once a second, the first time after one second.
                        m_IdleTimer = new Timer(OnIdleTimer, null, 1000, 1000);
                    }
                }
                else
                {
                    // A client connects synchronously, so Start blocks until the connection
                    // succeeds or throws. Its single handler is kept in m_ClientHandler and also
                    // in m_Handlers.
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(IPAddress.Parse(m_Info.IPAddress), m_Info.Port);
                    m_ClientHandler = AddHandler(socket);
                    m_ClientHandler.StartClientReceive();
                }
                return true;
            }
            catch (Exception exc)
            {
                OnHandlerError(new ErrorObject(exc));
                Stop();
                return false;
            }
        }

        /// <summary>
        /// Each step checks for null, so Stop also cleans up after a Start that failed partway.
        /// </summary>
        public bool Stop()
        {
            m_Running = false;
            if (m_IdleTimer != null)
            {
                m_IdleTimer.Dispose();
            }
            if (m_Listener != null)
            {
                m_Listener.Close();
            }
            if (m_Udp != null)
            {
                m_Udp.Close();
            }
            // Stops a snapshot of the handlers, so handlers leaving m_Handlers meanwhile do not
            // disturb the loop.
            foreach (ServiceHandler handler in GetHandlers())
            {
                handler.Stop();
            }
            // These Sets wake threads blocked on their events so they re-test m_Running and exit.
            m_SenderThreadEvent.Set();
            m_DefragEvent.Set();
            m_MainDriverEvent.Set();
            lock (Drivers)
            {
                Drivers.Remove(this);
            }
            return true;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// A byte[] is wrapped in a MessageWrapper. A server sends to the handler of the wrapper's
        /// hashCode, or to every handler for CONST_BROADCASTING_HASHCODE; a client to its only one.
        /// </summary>
        public void Send(object message)
        {
            // A message that is neither a MessageWrapper nor a byte[] throws InvalidCastException
            // at the cast.
            MessageWrapper wrapper = message as MessageWrapper;
            if (wrapper == null)
            {
                wrapper = new MessageWrapper();
                wrapper.message = (byte[])message;
            }

            // UDP ignores hashCode; every datagram goes to the configured IPAddress and Port.
            if (m_Info.ProtocolType == Constants.CONST_PROTOCOLTYPE_UDP)
            {
                SendDatagram(wrapper);
            }
            else if (!_isServerDriver)
            {
                SendTo(m_ClientHandler, wrapper);
            }
            else if (wrapper.hashCode == Constants.CONST_BROADCASTING_HASHCODE)
            {
                foreach (ServiceHandler handler in GetHandlers())
                {
                    SendTo(handler, wrapper);
                }
            }
            else
            {
                // The lock is held only for the lookup. A missing hashCode, such as that of a
                // connection already closed, is reported through onError and nothing is sent.
                ServiceHandler handler;
                lock (m_Handlers)
                {
                    handler = (ServiceHandler)m_Handlers[wrapper.hashCode];
                }
                if (handler == null)
                {
                    OnHandlerError(new ErrorObject(new Exception("No connection with hashCode " + wrapper.hashCode)));
                    return;
                }
                SendTo(handler, wrapper);
            }
        }

        public ErrorObject GetLastError()
        {
            return m_LastError;
        }

        /// <summary>
        /// SocketId is the handler's _hashCode key; an unknown id is ignored.
        /// </summary>
        public void SetDealerId(string userId, Int32 SocketId)
        {
            ServiceHandler handler;
            lock (m_Handlers)
            {
                handler = (ServiceHandler)m_Handlers[SocketId];
            }
            if (handler != null)
            {
                handler.SetUserId(userId);
            }
        }
        #endregion

        /// <summary>
        /// Untracks a closed handler in whichever driver holds it.
        /// </summary>
        internal static void RemoveHandler(ServiceHandler handler)
        {
            // Removing from every driver's table does no harm where the key is absent, because
            // Hashtable.Remove then does nothing.
            lock (Drivers)
            {
                foreach (SocketDriver driver in Drivers)
                {
                    lock (driver.m_Handlers)
                    {
                        driver.m_Handlers.Remove(handler._hashCode);
                    }
                }
            }
        }

        #region TCP
        /// <summary>
        /// The handler is tracked before onConnect runs, so a Send made from inside onConnect finds
        /// it. Receiving begins only after this returns.
        /// </summary>
        private ServiceHandler AddHandler(Socket socket)
        {
            ServiceHandler handler = new ServiceHandler(socket, m_Info, this);
            handler.SetDefragmentorInstance(m_Defragmentor);
            handler.SetErrorEvent(OnHandlerError);
            handler.SetDisconnectEvent(RaiseDisconnect);
            lock (m_Handlers)
            {
                m_Handlers[handler._hashCode] = handler;
            }
            if (onConnect != null)
            {
                onConnect(handler._hashCode);
            }
            return handler;
        }

        /// <summary>
        /// Copies the values under the lock so callers can iterate and call into handlers without
        /// holding m_Handlers.
        /// </summary>
        private ServiceHandler[] GetHandlers()
        {
            lock (m_Handlers)
            {
                ServiceHandler[] handlers = new ServiceHandler[m_Handlers.Count];
                m_Handlers.Values.CopyTo(handlers, 0);
                return handlers;
            }
        }

        /// <summary>
        /// With SendMethod CONST_METHOD_SYNC, the caller's thread checks and writes the message.
        /// Otherwise the wrapper is queued on the handler and Send returns at once.
        /// </summary>
        private void SendTo(ServiceHandler handler, MessageWrapper wrapper)
        {
            if (m_Info.SendMethod == Constants.CONST_METHOD_SYNC)
            {
                handler.CheckMessage(wrapper);
                handler.SendSync(wrapper);
            }
            else
            {
                handler.Enqueue(wrapper);
            }
        }

        /// <summary>
        /// Accept blocks. When Stop closes m_Listener, Accept throws, and the m_Running check keeps
        /// that shutdown exception out of onError.
        /// </summary>
        private void AcceptThread()
        {
            while (m_Running)
            {
                try
                {
                    AddHandler(m_Listener.Accept()).StartReceiving();
                }
                catch (Exception exc)
                {
                    if (m_Running)
                    {
                        OnHandlerError(new ErrorObject(exc));
                    }
                }
            }
        }

        private void SenderThread()
        {
            DrainNotifications(m_SenderQueue, m_SenderThreadEvent, true);
        }

        private void DefragmenterThread()
        {
            DrainNotifications(m_DfragmenterQueue, m_DefragEvent, false);
        }

        /// <summary>
        /// Shared loop of the sender thread (send true, calls SendAsync) and the defragmenter
        /// thread (send false, calls DoDefrag). A null Handler is skipped, and an exception from
        /// one handler is reported without ending the loop.
        /// </summary>
        private void DrainNotifications(SynchronizedFTIMQueue<Notification> queue, AutoResetEvent signal, bool send)
        {
            while (m_Running)
            {
                signal.WaitOne();
                while (m_Running && queue.Count > 0)
                {
                    ServiceHandler handler = queue.Dequeue().Handler;
                    try
                    {
                        if (handler == null)
                        {
                            continue;
                        }
                        if (send)
                        {
                            handler.SendAsync();
                        }
                        else
                        {
                            handler.DoDefrag();
                        }
                    }
                    catch (Exception exc)
                    {
                        OnHandlerError(new ErrorObject(exc));
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread each second; the snapshot from GetHandlers keeps it out of the
        /// m_Handlers lock.
        /// </summary>
        private void OnIdleTimer(object state)
        {
            foreach (ServiceHandler handler in GetHandlers())
            {
                handler.DisconnectIdleClients();
            }
        }
        #endregion

        #region UDP
        /// <summary>
        /// A server only sends, with broadcast applied and, when positive, the multicast TTL. A
        /// client binds Port on every local address, joins the group if IPAddress is an IPv4
        /// multicast address, and then starts its receive thread.
        /// </summary>
        private void StartUdp()
        {
            m_Udp = new UDPSocket();
            if (_isServerDriver)
            {
                m_Udp.EnableBroadcast = m_Info.EnableBroadcasting;
                if (m_Info.MulticastTimeToLive > 0)
                {
                    m_Udp.UnderlyingSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, m_Info.MulticastTimeToLive);
                }
            }
            else
            {
                m_Udp.UnderlyingSocket.Bind(new IPEndPoint(IPAddress.Any, m_Info.Port));
                IPAddress group;
                if (IPAddress.TryParse(m_Info.IPAddress, out group) && group.AddressFamily == AddressFamily.InterNetwork && (group.GetAddressBytes()[0] & 0xF0) == 224)
                {
                    m_Udp.JoinMulticastGroup(group);
                }
                StartThread(DatagramThread, "Datagram");
            }
        }

        /// <summary>
        /// With fragmentation on, the message is rewritten by the shared Defragmentor. This happens
        /// under its lock because DatagramThread uses the same instance. EnableMultiPack picks the
        /// server or client fragment form.
        /// </summary>
        private void SendDatagram(MessageWrapper wrapper)
        {
            byte[] bytes = wrapper.message;
            if (m_Info.EnableFragmentation)
            {
                lock (m_Defragmentor)
                {
                    bytes = m_Info.EnableMultiPack ? m_Defragmentor.FragmentServerMessage(bytes) : m_Defragmentor.FragmentClientMessage(bytes);
                }
            }
            m_Udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(m_Info.IPAddress), m_Info.Port));
        }

        /// <summary>
        /// Receive blocks and fills remote with the sender's endpoint. Each message read from a
        /// datagram is queued with that endpoint for MainDriverThread.
        /// </summary>
        private void DatagramThread()
        {
            while (m_Running)
            {
                try
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] datagram = m_Udp.Receive(ref remote);
                    ArrayList messages = new ArrayList();
                    if (m_Info.EnableFragmentation)
                    {
                        byte[] pending = null;
                        string error = "";
                        lock (m_Defragmentor)
                        {
                            messages = m_Defragmentor.DefragMessage(datagram, ref pending, ref error, m_Info.EnableMultiPack);
                        }
                        // A null list means the datagram could not be read. The exception goes to
                        // the catch below, so onError sees it and the loop goes on.
                        if (messages == null)
                        {
                            throw new Exception("Datagram from " + remote + " could not be read: " + error);
                        }
                    }
                    else
                    {
                        messages.Add(datagram);
                    }
                    foreach (byte[] message in messages)
                    {
                        MessageWrapper wrapper = new MessageWrapper();
                        wrapper.message = message;
                        wrapper.IpEndPoint = remote;
                        _toMainDriverQ.Enqueue(wrapper);
                    }
                }
                catch (Exception exc)
                {
                    if (m_Running)
                    {
                        OnHandlerError(new ErrorObject(exc));
                    }
                }
            }
        }
        #endregion

        #region Main driver
        /// <summary>
        /// The only thread that raises onReceive, so subscribers see messages one at a time in
        /// queue order. A null from Dequeue is taken as an empty queue, and the thread waits for
        /// the next enqueue or for Stop.
        /// </summary>
        private void MainDriverThread()
        {
            while (m_Running)
            {
                MessageWrapper wrapper = _toMainDriverQ.Dequeue();
                if (wrapper == null)
                {
                    m_MainDriverEvent.WaitOne();
                    continue;
                }
                try
                {
                    // A wrapper marked EXCEPTION (-2) or CONNECTION_TERMINATED becomes
                    // onDisconnect with its hashCode instead of onReceive. A throwing subscriber
                    // goes to onError and the loop continues.
                    if (wrapper.messageType == (short)Constants.DataType.EXCEPTION
                        || wrapper.notifierCode == (short)Constants.Notifiers.CONNECTION_TERMINATED)
                    {
                        RaiseDisconnect(wrapper.hashCode);
                    }
                    else if (onReceive != null)
                    {
                        onReceive(wrapper);
                    }
                }
                catch (Exception exc)
                {
                    OnHandlerError(new ErrorObject(exc));
                }
            }
        }

        private void RaiseDisconnect(object handle)
        {
            if (onDisconnect != null)
            {
                onDisconnect(handle);
            }
        }

        /// <summary>
        /// Keeps the latest error for GetLastError, overwriting any earlier one, then raises
        /// onError on whichever thread hit the error.
        /// </summary>
        private void OnHandlerError(ErrorObject error)
        {
            m_LastError = error;
            if (onError != null)
            {
                onError(error);
            }
        }

        /// <summary>
        /// Background threads do not keep the process alive. The name carries the port, for example
        /// MainDriver-5000.
        /// </summary>
        private void StartThread(ThreadStart start, string name)
        {
            Thread thread = new Thread(start);
            thread.Name = name + "-" + m_Info.Port;
            thread.IsBackground = true;
            thread.Start();
        }
        #endregion
    }
}
