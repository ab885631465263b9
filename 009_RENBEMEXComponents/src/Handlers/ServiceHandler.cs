/*
 * Wraps one TCP socket and moves its traffic in both directions. Received bytes are copied into a
 * per-socket in queue, either by async receive callbacks or by a blocking receive thread. DoDefrag
 * turns that queue into MessageWrapper items on the driver's shared _toMainDriverQ. Outgoing
 * MessageWrapper items wait in a per-socket out queue and are packed into sends of at most 4096
 * bytes. Server-type handlers post Notification objects to the driver so its threads do the defrag
 * and send work, while client-type handlers do that work on the calling thread. Per-second and
 * per-window throttling runs before and after login, and one of several teardown methods, guarded
 * by isSocketDistroyed, closes the socket, clears and removes both queues and unregisters the
 * handler from SocketDriver.
 */
using System;
using System.Collections;
using System.Text;
using System.Net.Sockets;
using System.Net;
using RENBEMEX.Utilities;
using System.Threading;
using RENBEMEX.Components.Common;
using RENBEMEX.Components.Drivers;




namespace RENBEMEX.Components.Handlers
{
    #region Internal Methods
    /// <summary>
    /// this class handles given socket
    /// </summary>
    internal class ServiceHandler
    {
        #region private Variables
        /// <summary>
        /// Same queue object as the driver's _toMainDriverQ, assigned in the constructor for both
        /// driver types. Received messages, disconnect notices and throttling notices from every
        /// handler of that driver all land here.
        /// </summary>
        internal RENBEMEX.ODINLite.MobileGateway.IMQueue.SynchronizedFTIMQueue<MessageWrapper> _toMainDriverQ;
        /// <summary>
        /// Holds a byte array to send; the constructor keeps the passed array reference as is,
        /// without copying it.
        /// </summary>
        internal class SocketObj
        {
            internal byte[] _SendBytes;
            internal SocketObj(byte[] Message)
            {
                this._SendBytes = Message;
            }
        } 
        /// <summary>
        /// Captured when the handler is constructed; DisconnectIdleClients measures the
        /// connection's age from this value.
        /// </summary>
        private DateTime _connectionTime = DateTime.Now;
        /// <summary>
        /// Assigned through SetDefragmentorInstance. FragmentMessage also locks on it, so it must
        /// be set before any message is fragmented, because lock on a null reference throws.
        /// </summary>
        private Defragmentor _defragmentor;
        /// <summary>
        /// Holds the combined disconnect handlers, added through onDisconnect or replaced wholesale
        /// through SetDisconnectEvent; raised with _hashCode.
        /// </summary>
        private Disconnect DisconnectEvent;
        private Error ErrorEvent;
        /// <summary>
        /// Per-process socket number from GetSocketCode. It names both queues, tags every log entry
        /// and is stamped on every MessageWrapper this handler produces.
        /// </summary>
        internal int _hashCode = -1;
        /// <summary>
        /// Only created when ReceiveMethod selects the blocking SyncReceiver loop.
        /// </summary>
        private Thread _receiverThread;
        private Socket _socket;
        /// <summary>
        /// Static counter shared by every handler; only GetSocketCode changes it, and it does so
        /// atomically.
        /// </summary>
        private static int SOCKET_IDENTIFIER_VALUE = 0;
        private ConnectionInfo _info;
        /// <summary>
        /// One buffer reused by every receive. Each receive path copies exactly the received length
        /// out of it before the next receive is started, so the copies handed on are not
        /// overwritten.
        /// </summary>
        private byte[] _receivebuf = new byte[4096];
        /// <summary>
        /// Holds raw byte[] chunks and MessageWrapper notices waiting for DoDefrag, in the order
        /// SendForDefrag added them.
        /// </summary>
        private RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue _inQ ;
        /// <summary>
        /// Holds MessageWrapper items waiting to be sent; GetMultiPackedMessage, StopMessage and
        /// the teardown methods empty it under m_Lock.
        /// </summary>
        private RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue _outQ ;
        /// <summary>
        /// Passed by ref to every DefragMessage call, so whatever the defragmentor leaves in it
        /// after one chunk is handed back with the next chunk of this socket.
        /// </summary>
        private byte[] _globalBytes;
        /// <summary>
        /// Set only by CheckMessage when an outgoing message carries the LOGINRESPONSE notifier. It
        /// selects after-login throttling and exempts the connection from DisconnectIdleClients;
        /// nothing in this class clears it.
        /// </summary>
        private bool m_loggedIn;
        /// <summary>
        /// Set by SetUserId or from a login response. It is stamped on each received message and
        /// used as the key into ConnectionInfo.HTUsersWithTHLimit.
        /// </summary>
        private string _userId = "";
        //Throttling
        private long ThresholdTimeCount = 0, ThresholdMessageCount = 0;
        /// <summary>
        /// VarianceTimeCount is the start of the current variance window of VarianceTimeValue
        /// seconds, and is -1 until the first throttled message. VarianceCount counts the
        /// one-second windows in that variance window that went over the per-second limit.
        /// </summary>
        private long VarianceTimeCount = -1 , VarianceCount = 0 ;
        /// <summary>
        /// Last non-null object1 seen on an outgoing message. It is copied onto every received
        /// MessageWrapper and onto the notices from the short-flag teardown and
        /// ThrottlingDisconnection.
        /// </summary>
        object m_object1;
        /// <summary>
        /// Acts as a 0/1 flag, so a second that exceeds the limit with many messages adds only one
        /// to VarianceCount.
        /// </summary>
        private long SameSecondVarianceCount = 0;
        /// <summary>
        /// Built from _hashCode in the constructor. Teardown uses these names to remove both
        /// queues.
        /// </summary>
        private string inQName="";
        private string outQName="";
        /// <summary>
        /// Serialises out-queue packing in GetMultiPackedMessage with the out-queue clears done
        /// during teardown.
        /// </summary>
        private object m_Lock = new object();
        /// <summary>
        /// Counts messages for the after-login ThresholdPerInterval check. It starts at 1 and is
        /// reset to 1 by the message that opens a new window, so inside the very first window it
        /// runs one above the number of messages seen.
        /// </summary>
        private int m_TotalMessagesinVarianceTime = 1;
        /// <summary>
        /// Number of after-login variance windows that have ended; it is written with VarianceCount
        /// and the user id to the VULRESULT log.
        /// </summary>
        private long VarianceSlotNo = 0;
        /// <summary>
        /// Cached on the first after-login throttling check. If the user has no entry it stays
        /// null, and the lookup is repeated on the next message.
        /// </summary>
        private UserThrottlingLimits userLimit;
        /// <summary>
        /// Midnight of the day the type was first initialised, in ticks. Throttling times are
        /// milliseconds from here, e.g. a message at 10:00:00.500 on that day gives 36,000,500.
        /// </summary>
        private static long _appStartDate = DateTime.Today.Ticks;
        private static long AppStartDate { get { return _appStartDate; } }
        /// <summary>
        /// The owning driver; it supplies _toMainDriverQ and the sender and defragmenter
        /// notification queues used by server-type handlers.
        /// </summary>
        private RENBEMEX.Components.Drivers.SocketDriver _driver;
        #endregion
        internal RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue OutQInstance
        {
            get
            {
                return _outQ;
            }
        }
        /// <summary>
        /// Adding combines the new handler with the existing ones, but a later SetDisconnectEvent
        /// call replaces all of them.
        /// </summary>
        public event Disconnect onDisconnect
        {
            add
            {
                DisconnectEvent += value;
            }
            remove
            {
                DisconnectEvent -= value;
            }
        }

        /// <summary>
        /// Same pattern as onDisconnect; SetErrorEvent replaces all subscribers.
        /// </summary>
        public event Error onError
        {
            add
            {
                ErrorEvent += value;
            }
            remove
            {
                ErrorEvent -= value;
            }
        }
        /// <summary>
        /// returns Instance of a handler
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="info"></param>
        public ServiceHandler(Socket handler, ConnectionInfo info, RENBEMEX.Components.Drivers.SocketDriver driver)
        {
            // With TCPNoDelay set, Nagle's algorithm is turned off, so the small sends produced
            // below leave without being coalesced by TCP.
            if (info.TCPNoDelay)
                handler.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);            
            this._driver = driver;
            this._socket = handler;
            this._info = info;
            // The id must exist before the queue names are built from it. Because ids never repeat
            // within the process, neither do the queue names.
            this._hashCode = GetSocketCode();
            string sockName = this._hashCode.ToString();

            inQName  = "InQ" + sockName;
            outQName = "OutQ" + sockName;

            this._inQ = RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.CreateQueue(inQName, true);
            this._outQ = RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.CreateQueue(outQName, true);
            

            // For client handlers, every enqueue on the in queue raises enqueueEvent, which runs
            // DoDefrag. Server handlers get no subscription; SendForDefrag notifies the driver
            // instead.
            if (this._info.DriverType == (int)RENBEMEX.Components.Common.Constants.DriverType.CLIENT)
            {
                this._inQ.enqueueEvent += OnInQEnqueue;
                _toMainDriverQ = driver._toMainDriverQ;
            }
            else
            {
                _toMainDriverQ = driver._toMainDriverQ;
            }
        }

        #region private methods
        /// <summary>
        /// Returns 1 for the first handler, 2 for the next, and so on, even when handlers are
        /// created on several threads at once; after int.MaxValue it wraps to negative values.
        /// </summary>
        private static int GetSocketCode()
        {
            return Interlocked.Increment(ref SOCKET_IDENTIFIER_VALUE);
        }
        /// <summary>
        /// BEGIN_RECEIVE_METHOD queues the first async receive on the thread pool, and
        /// RECEIVE_METHOD starts a dedicated blocking thread. Any other value starts no receiving
        /// at all.
        /// </summary>
        public void StartReceiving()
        {
            if (this._info.ReceiveMethod == (int)RENBEMEX.Components.Common.Constants.ReceiveMethods.BEGIN_RECEIVE_METHOD)
                BeginReceive();
            else if (this._info.ReceiveMethod == (int)RENBEMEX.Components.Common.Constants.ReceiveMethods.RECEIVE_METHOD)
            {
                this._receiverThread = new Thread(SyncReceiver);
                this._receiverThread.Name = "_receiverThread";
                _receiverThread.Start();
            }
        }
        /// <summary>
        /// Like StartReceiving, except that in async mode the first BeginReceive is issued directly
        /// on the caller's thread; the state argument is ignored.
        /// </summary>
        public void StartClientReceive()
        {
            if (this._info.ReceiveMethod == (int)RENBEMEX.Components.Common.Constants.ReceiveMethods.BEGIN_RECEIVE_METHOD)
                this.BeginReceive(this);
            else if (this._info.ReceiveMethod == (int)RENBEMEX.Components.Common.Constants.ReceiveMethods.RECEIVE_METHOD)
            {
                this._receiverThread = new Thread(SyncReceiver);
                this._receiverThread.Name = "_receiverThread";
                _receiverThread.Start();
            }
        }
        /// <summary>
        /// Client send path. When a send is already in flight, BeginSendCallback picks up the newly
        /// queued message when that send completes; otherwise sending starts on the caller's
        /// thread.
        /// </summary>
        private void OnOutQEnqueue()
        {
            if (m_isSendingBytes)
            {
                return;
            }
            BeginSend(_socket);
        }
        private void OnInQEnqueue()
        {
            DoDefrag();
        }
        /// <summary>
        /// Blocking receive loop for RECEIVE_METHOD. A zero-length read means the peer shut down.
        /// An exception on a socket that still reports Connected is logged, reported through
        /// ErrorEvent and followed by another Receive. Any other exception ends the loop through
        /// teardown.
        /// </summary>
        private void SyncReceiver()
        {
            bool disconnected = false;
            while (true)
            {
                int length = 0;
                try
                {
                    length = this._socket.Receive(this._receivebuf);
                    if (length == 0)//shut down
                        disconnected = true;
                }
                catch (Exception exc)
                {
                    RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                    if (this._socket != null && this._socket.Connected)
                    {
                        if (this.ErrorEvent != null)
                        {
                            ErrorEvent(new ErrorObject(exc));
                        }
                    }
                    else
                    {
                        disconnected = true;
                    }
                }
                if (disconnected)
                {
                    // Teardown runs first, then both queues are removed by name before the thread
                    // exits.
                    DestroySocket(_socket);
                    RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(inQName);
                    RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(outQName);
                    return;
                }
                else
                {
                    byte[] bytes;
                    // The copy is exactly as long as the read, e.g. a 300-byte read yields a
                    // 300-byte array, because _receivebuf is overwritten by the next Receive.
                    bytes = new byte[length];
                    System.Buffer.BlockCopy(this._receivebuf, 0, bytes, 0, length);
                    this.SendForDefrag(bytes);
                }
            }
        }
        public bool IsSocketDistroyed
        {
            get { return isSocketDistroyed; }
        }
        /// <summary>
        /// Moves the arming of the next async receive onto a thread-pool thread. Callbacks and
        /// error paths use it to keep receiving.
        /// </summary>
        private void BeginReceive()
        {
            ThreadPool.QueueUserWorkItem(BeginReceive);
        }
        /// <summary>
        /// Arms one async receive over the whole 4096-byte buffer; BeginReceiveCallback finishes
        /// it. If arming throws while the socket is still connected, the error is reported and
        /// arming is retried through the pool; otherwise the socket is torn down.
        /// </summary>
        private void BeginReceive(object state)
        {
            try
            {
                this._socket.BeginReceive(this._receivebuf, 0, this._receivebuf.Length, SocketFlags.None, new AsyncCallback(this.BeginReceiveCallback), _socket);
            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (this._socket != null && this._socket.Connected)
                {
                    if (this.ErrorEvent != null)
                    {
                        ErrorEvent(new ErrorObject(exc));
                    }
                    BeginReceive();
                }
                else
                {
                    DestroySocket(_socket);
                }
            }
        }


        /// <summary>
        /// revokes the socket
        /// </summary>
        /// <param name="socket"></param>
        private void DestroySocket(Socket socket)
        {
            // Teardown that either raises DisconnectEvent or, when nobody subscribed, sends an
            // EXCEPTION-typed notice through the in queue. It waits for the in queue to empty
            // before unregistering the handler. Failures are logged and wrapped in an ErrorEvent.
            try
            {
                // Test-and-set under lock(this): only the first of any concurrent teardown calls
                // gets past this point, and every later one returns immediately.
                lock (this)
                {
                    if (isSocketDistroyed)
                    {
                        return;
                    }
                    isSocketDistroyed = true;
                }
                // The destroyed flag is already set at this point, so a null socket ends all
                // future teardown attempts as well.
                if (socket == null)
                {
                    return;
                }
                // A subscribed DisconnectEvent replaces the notice; the two are never both sent
                // here.
                if (this.DisconnectEvent != null)
                {
                    this.DisconnectEvent(this._hashCode);
                }
                else
                {
                    MessageWrapper handlerMsgWrapper = new MessageWrapper();
                    handlerMsgWrapper.messageType = (short)Constants.DataType.EXCEPTION;
                    handlerMsgWrapper.notifierCode = -1;
                    handlerMsgWrapper.hashCode = this._hashCode;
                    try
                    {
                        if (this._socket != null)
                        {
                            // RemoteEndPoint can throw once the socket is no longer usable. The
                            // exception is swallowed so the notice still goes out, just without an
                            // endpoint.
                            handlerMsgWrapper.IpEndPoint = (IPEndPoint)this._socket.RemoteEndPoint;
                        }
                    }
                    catch { }
                    // The notice joins the in queue behind any received chunks, and DoDefrag
                    // forwards MessageWrapper items unchanged to _toMainDriverQ.
                    SendForDefrag(handlerMsgWrapper);                    
                }
                {
                    // Shutdown is only attempted on a connected socket, but Close is always
                    // called.
                    if (socket.Connected)
                        socket.Shutdown(SocketShutdown.Both);
                }
                socket.Close();
                // Clears only the parameter; the _socket field still refers to the closed socket.
                socket = null;
                // Taking m_Lock keeps the clear from interleaving with GetMultiPackedMessage while
                // it dequeues and packs.
                lock (m_Lock)
                {
                    this._outQ.Clear();
                }
                // Yields until some other thread has dequeued every item, including the notice
                // above, so queued data and the notice are forwarded before the queue is removed.
                while (this._inQ.Count > 0)
                {
                    Thread.Sleep(0);
                }
                RENBEMEX.Components.Drivers.SocketDriver.RemoveHandler(this);
                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(inQName);
                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(outQName);
            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (ErrorEvent != null)
                {
                    Exception driverExc = new Exception("DestroySocket()", exc);
                    ErrorObject errorObj = new ErrorObject(driverExc);
                    ErrorEvent(errorObj);
                }
            }           
        }
        /// <summary>
        /// Teardown driven by a short flag. Only the value 1 notifies: through DisconnectEvent if
        /// anyone subscribed, otherwise through an EXCEPTION notice put straight into
        /// _toMainDriverQ with m_object1 attached. StopMessage passes 0 and Stop passes 3, so
        /// neither of them notifies anyone. The in queue is neither drained nor cleared before
        /// removal, and failures are only logged.
        /// </summary>
        private void DestroySocket(Socket socket, short ToSendStopMsg)
        {
            try
            {
                lock (this)
                {
                    if (isSocketDistroyed)
                    {
                        return;
                    }
                    isSocketDistroyed = true;
                }
                if (socket == null)
                {
                    return;
                }
                // With the value 1, the event and the direct notice are mutually exclusive; any
                // other value skips both.
                if (this.DisconnectEvent != null && ToSendStopMsg == 1)
                {
                    this.DisconnectEvent(this._hashCode);
                }
                else if (ToSendStopMsg == 1)
                {
                    MessageWrapper handlerMsgWrapper = new MessageWrapper();
                    handlerMsgWrapper.messageType = (short)Constants.DataType.EXCEPTION;
                    handlerMsgWrapper.notifierCode = -1;
                    handlerMsgWrapper.hashCode = this._hashCode;
                    handlerMsgWrapper.object1 = m_object1;
                    try
                    {
                        if (this._socket != null)
                        {
                            handlerMsgWrapper.IpEndPoint = (IPEndPoint)this._socket.RemoteEndPoint;
                        }
                    }
                    catch { }
                    _toMainDriverQ.Enqueue(handlerMsgWrapper);                    
                }
                {
                    if (socket.Connected)
                        socket.Shutdown(SocketShutdown.Both);
                }
                socket.Close();
                socket = null;
                lock(m_Lock)
                {
                    this._outQ.Clear();
                }

                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(inQName);
                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(outQName);
                RENBEMEX.Components.Drivers.SocketDriver.RemoveHandler(this);
            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
            }     
        }

        /// <summary>
        /// revokes the socket
        /// </summary>
        /// <param name="socket"></param>
        private void DestroySocket(Socket socket, bool toFireEvent)
        {
            // Teardown used for idle timeouts and defrag errors (true) and for before-login
            // throttling (false). With true, DisconnectEvent is raised only when subscribed. With
            // false, a CONNECTION_TERMINATED notifier, with no messageType set, goes straight to
            // _toMainDriverQ. Unlike the single-argument variant, the in queue is cleared rather
            // than waited on.
            try
            {
                lock (this)
                {
                    if (isSocketDistroyed)
                    {
                        return;
                    }
                    isSocketDistroyed = true;
                }
                if (socket == null)
                {
                    return;
                }
                if (toFireEvent)
                {
                    if (this.DisconnectEvent != null)
                    {
                        this.DisconnectEvent(this._hashCode);
                    }
                }
                else
                {
                    MessageWrapper handlerMsgWrapper = new MessageWrapper();
                    handlerMsgWrapper.notifierCode = (short)Constants.Notifiers.CONNECTION_TERMINATED;
                    handlerMsgWrapper.hashCode = this._hashCode;
                    try
                    {
                        if (this._socket != null)
                        {
                            handlerMsgWrapper.IpEndPoint = (IPEndPoint)this._socket.RemoteEndPoint;
                        }
                    }
                    catch { }
                    _toMainDriverQ.Enqueue(handlerMsgWrapper);
                }
                {
                    if (socket.Connected)
                        socket.Shutdown(SocketShutdown.Both);
                }
                socket.Close();
                socket = null;
                lock (m_Lock)
                {
                    this._outQ.Clear();
                }
                // Received chunks that have not yet been defragmented are dropped, not forwarded.
                this._inQ.Clear();
                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(inQName);
                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(outQName);
                RENBEMEX.Components.Drivers.SocketDriver.RemoveHandler(this);
            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (ErrorEvent != null)
                {
                    Exception driverExc = new Exception("DestroySocket()", exc);
                    ErrorObject errorObj = new ErrorObject(driverExc);
                    ErrorEvent(errorObj);
                }
            }
        }

        /// <summary>
        /// revokes the socket
        /// </summary>
        /// <param name="socket"></param>
        private void ThrottlingDisconnection(Socket socket, short msgType)
        {
            // Teardown used by after-login throttling. It always queues a CONNECTION_TERMINATED
            // notifier carrying the caller's msgType and m_object1 directly on _toMainDriverQ, and
            // never raises DisconnectEvent. It then closes the socket, clears both queues, removes
            // them and unregisters the handler.
            try
            {
                lock (this)
                {
                    if (isSocketDistroyed)
                    {
                        return;
                    }
                    isSocketDistroyed = true;
                }
                if (socket == null)
                {
                    return;
                }
                    MessageWrapper handlerMsgWrapper = new MessageWrapper();
                    handlerMsgWrapper.notifierCode = (short)Constants.Notifiers.CONNECTION_TERMINATED;
                    handlerMsgWrapper.hashCode = this._hashCode;
                    handlerMsgWrapper.messageType = msgType;
                    handlerMsgWrapper.object1 = m_object1;
                    try
                    {
                        if (this._socket != null)
                        {
                            handlerMsgWrapper.IpEndPoint = (IPEndPoint)this._socket.RemoteEndPoint;
                        }
                    }
                    catch { }
                    _toMainDriverQ.Enqueue(handlerMsgWrapper);
                {
                    if (socket.Connected)
                        socket.Shutdown(SocketShutdown.Both);
                }
                socket.Close();
                socket = null;
                lock (m_Lock)
                {
                    this._outQ.Clear();
                }
                this._inQ.Clear();
                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(inQName);
                RENBEMEX.ODINLite.MobileGateway.IMQueue.FTIMQueue.RemoveQueue(outQName);
                RENBEMEX.Components.Drivers.SocketDriver.RemoveHandler(this);
            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (ErrorEvent != null)
                {
                    Exception driverExc = new Exception("DestroySocket()", exc);
                    ErrorObject errorObj = new ErrorObject(driverExc);
                    ErrorEvent(errorObj);
                }
            }
        }

        /// <summary>
        /// Empty finalizer; all cleanup happens only through the explicit teardown methods.
        /// </summary>
        ~ServiceHandler()
        {
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// disconnectes the connection, which is not logged in
        /// </summary>
        public void DisconnectIdleClients()
        {
            // Logged-in connections are never disconnected here, however long they have been open.
            if (m_loggedIn)
                return;
            // Each call checks once; nothing here repeats it. For example, a connection opened 31
            // seconds ago that is not logged in exceeds 30000 ms and is torn down with
            // DisconnectEvent raised if subscribed.
            TimeSpan ts = DateTime.Now.Subtract(this._connectionTime);
            if (ts.TotalMilliseconds > 30000)//30 seconds
            {
                DestroySocket(_socket, true);
            }
        }

        /// <summary>
        /// sets the disconnect event
        /// </summary>
        /// <param name="disConnect"></param>
        internal void SetDisconnectEvent(Disconnect disConnect)
        {
            // Replaces every handler added through onDisconnect, rather than adding to them.
            this.DisconnectEvent = disConnect;
        }
        internal void SetDefragmentorInstance(Defragmentor defragmentor)
        {
            this._defragmentor = defragmentor;
        }
        internal void SetErrorEvent(Error error)
        {
            // Replaces every handler added through onError, rather than adding to them.
            this.ErrorEvent = error;
        }
        /// <summary>
        /// end receive callback. all begin receives end here
        /// </summary>
        /// <param name="iAsyncResult"></param>
        private void BeginReceiveCallback(IAsyncResult iAsyncResult)
        {
            // The socket is read from the field, not from AsyncState. A result of zero or less
            // means the peer closed the connection, which leads to teardown.
            Socket clientSocket = this._socket;
            int length = 0;
            try
            {
                length = clientSocket.EndReceive(iAsyncResult);
                if (length <= 0)
                {                    
                    DestroySocket(this._socket);
                    return;
                }
            }
            catch (SocketException sockExc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(sockExc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (this._socket != null && this._socket.Connected)
                {
                    if (this.ErrorEvent != null)
                    {
                        ErrorEvent(new ErrorObject(sockExc));
                    }
                    BeginReceive();
                    return;
                }
                if (sockExc.ErrorCode != 995)
                {
                    DestroySocket(this._socket);
                }
                else
                {
                    BeginReceive();
                }
                return;
            }
            catch (ObjectDisposedException obDispExc)
            {
                Exception exception = new Exception("Socket Disconnection Received , Socket Disposed , SocketID =  " + _hashCode.ToString());
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exception, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (this._socket != null && this._socket.Connected)
                {
                    if (this.ErrorEvent != null)
                    {
                        ErrorEvent(new ErrorObject(new Exception("Socket Disconnected SocketID = : " + _hashCode.ToString(), obDispExc)));
                    }
                    BeginReceive();
                }
                else
                {
                    DestroySocket(this._socket);
                }                
                return;
            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (this._socket != null && this._socket.Connected)
                {
                    if (this.ErrorEvent != null)
                    {
                        ErrorEvent(new ErrorObject(exc));
                    }
                    BeginReceive();
                }
                else
                {
                    DestroySocket(this._socket);
                }
                return;
            }
            // The copy and the handoff happen before the next receive is armed, so _receivebuf is
            // not reused until its contents are copied. When ToLogBytes is set, the bytes are
            // logged with direction "R".
            byte[] bytes;
            bytes = new byte[length];
            System.Buffer.BlockCopy(this._receivebuf, 0, bytes, 0, length);
            if (this._info.ToLogBytes)
            {
                LogManager.SocDriverToLogManagerQueue.Enqueue(
                                new LogField(bytes, this._hashCode, FileType.BYTES, this._info.DriverType, "R"));
            }
            this.SendForDefrag(bytes);
            this.BeginReceive();
        }
        /// <summary>
        /// The isDefragPending flag keeps more than one pool work item from being queued for this
        /// handler while one is queued or running.
        /// </summary>
        internal void BeginDoDefrag()
        {
            if (isDefragPending)
            {
                return;
            }
            isDefragPending = true;
            ThreadPool.QueueUserWorkItem(DoAsyncDefrag);
        }
        /// <summary>
        /// Exceptions from DoDefrag are swallowed here so that isDefragPending is always cleared
        /// and later BeginDoDefrag calls can queue work again.
        /// </summary>
        internal void DoAsyncDefrag(object state)
        {
            try
            {
                this.DoDefrag();
            }
            catch (Exception)
            {
            }

            isDefragPending = false;
        }
        /// <summary>
        /// enqueues a bytes/MessageWrapper to the out queue
        /// </summary>
        /// <param name="message"></param>
        internal void Enqueue(object message)
        {
            // Client handlers start sending on the caller's thread. Server handlers, unless a send
            // is already in flight, ask the driver's sender thread to do it.
            this._outQ.Enqueue(message);
            if (this._info.DriverType == (int)RENBEMEX.Components.Common.Constants.DriverType.CLIENT)
            {
                OnOutQEnqueue();
            }
            else
            {
                if (m_isSendingBytes)
                {
                    return;
                }
                EnqueSenderNotification();
            }
        }
        /// <summary>
        /// Has an effect only for server-type handlers: it posts a Notification for this handler on
        /// the driver's m_SenderQueue and signals m_SenderThreadEvent. For any other driver type it
        /// does nothing.
        /// </summary>
        internal void EnqueSenderNotification()
        {
            if (this._info.DriverType == (int)RENBEMEX.Components.Common.Constants.DriverType.SERVER)
            {
                _driver.m_SenderQueue.Enqueue(new Notification(this));
                _driver.m_SenderThreadEvent.Set();
            }
        }
        /// <summary>
        /// Returns false for anything but STOP_SERVICE. For a stop message, any payload is
        /// fragmented and sent synchronously while the socket is connected; then the socket is torn
        /// down with flag 0, so no notice goes out, and the throttling counters are reset. It is
        /// called under m_Lock from GetMultiPackedMessage, which returns null when this returns
        /// true.
        /// </summary>
        private bool StopMessage(MessageWrapper message)
        {
            if (message.messageType != (int)Constants.RequestTypes.STOP_SERVICE)
            {
                return false;
            }
            if (message.message != null && this._socket!=null&&this._socket.Connected)
            {
                byte[] clientMessage = FragmentMessage(message.message);
                this._socket.Send(clientMessage);
            }
            this.DestroySocket(this._socket, 0);
            //Throttling
            ThresholdTimeCount = 0;
            ThresholdMessageCount = 0;
            VarianceTimeCount = 0;
            VarianceCount = 0;
            SameSecondVarianceCount = 0;
            VarianceSlotNo = 0;
            return true;

        }
        /// <summary>
        /// Returns the payload unchanged when fragmentation is off. Server handlers with
        /// EnableMultiPack use FragmentServerMessage; every other combination uses
        /// FragmentClientMessage. Each call is serialised on the defragmentor instance.
        /// </summary>
        private byte[] FragmentMessage(byte[] message)
        {
            if (!this._info.EnableFragmentation)
            {
                return message;
            }
            byte[] clientMessage;
            if (this._info.DriverType == (int)RENBEMEX.Components.Common.Constants.DriverType.SERVER)
            {
                if (this._info.EnableMultiPack)
                {
                    lock (_defragmentor)
                    {
                        clientMessage = this._defragmentor.FragmentServerMessage(message);
                    }
                }
                else
                {
                    lock (_defragmentor)
                    {
                        clientMessage = this._defragmentor.FragmentClientMessage(message);
                    }

                }
            }
            else
            {
                lock (_defragmentor)
                {
                    clientMessage = this._defragmentor.FragmentClientMessage(message);
                }
            }
            return clientMessage;
        }
        /// <summary>
        /// True while a batch is being prepared or sent, which keeps Enqueue, OnOutQEnqueue and
        /// SendAsync from starting a second send. It is cleared when the queue is empty, on send
        /// errors, and by the server path of the callback.
        /// </summary>
        public bool m_isSendingBytes = false;
        /// <summary>
        /// Packs the next batch and starts one async send. A null batch, from an empty queue or a
        /// stop message, clears the flag. If the socket was already destroyed, it returns with the
        /// flag still set, so no further sends start. The batch is logged with direction "S" when
        /// ToLogBytes is set. If BeginSend throws while the socket is connected, it recurses with
        /// the next batch; the failed batch has already been dequeued and is not resent.
        /// </summary>
        private void BeginSend(object state)
        {
            m_isSendingBytes = true;

            byte[] bytes = this.GetMultiPackedMessage();
            if (bytes == null)
            {
                m_isSendingBytes = false;
                return;
            }
            if (this.isSocketDistroyed)
                return;
            try
            {
                this._socket.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback(this.BeginSendCallback), this._socket);
                if (this._info.ToLogBytes)
                {
                    LogManager.SocDriverToLogManagerQueue.Enqueue(
                                 new LogField(bytes, this._hashCode, FileType.BYTES, this._info.DriverType, "S"));
                }
            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (this._socket != null && this._socket.Connected)
                    this.BeginSend(_socket);
                else
                {
                    DestroySocket(_socket);
                }
            }

        }
        /// <summary>
        /// Under m_Lock, dequeues the first message, runs CheckMessage and StopMessage on it, and
        /// fragments it. It is returned alone if it is 4096 bytes or more, or if it was the only
        /// message. Otherwise later messages are peeked and appended until a STOP_SERVICE (left for
        /// the next call) or one that would overflow 4096. For example, 1500, 2000 and 1000 bytes
        /// pack the first two into 3500 bytes, and the 1000-byte message stays queued.
        /// </summary>
        internal byte[] GetMultiPackedMessage()
        {
            int packedmsgslength ;
            byte[] packedmsgs;
            byte[] cliMsg;
            MessageWrapper wrapper;
            byte[] bytesFormessage;
            lock(m_Lock)
            {
                msgCount = this._outQ.Count;
                if (msgCount <= 0)
                    return null;
                packedmsgs = new byte[4096];
                packedmsgslength = 0;
                wrapper = (MessageWrapper)this._outQ.Dequeue();
                this.CheckMessage(wrapper);
                if (this.StopMessage(wrapper) == true)
                {
                    m_isSendingBytes = false;
                    return null;
                }
                cliMsg = this.FragmentMessage(wrapper.message);

                msgCount--;
                packedmsgslength = cliMsg.Length;
                if (cliMsg.Length >= 4096 || msgCount == 0)
                {
                    return cliMsg;
                }
                System.Buffer.BlockCopy(cliMsg, 0, packedmsgs, 0, packedmsgslength);
                while (msgCount > 0)
                {
                    // Peek before Dequeue: a message that does not fit stays at the head, but
                    // CheckMessage has already run on it and it is fragmented again on the next
                    // call.
                    wrapper = (MessageWrapper)this._outQ.Peek();
                    if (wrapper.messageType == (int)Constants.RequestTypes.STOP_SERVICE)
                    {
                        break;
                    }
                    this.CheckMessage(wrapper);
                    cliMsg = this.FragmentMessage(wrapper.message);
                    if (packedmsgslength + cliMsg.Length > 4096)
                    {
                        break;
                    }
                    System.Buffer.BlockCopy(cliMsg, 0, packedmsgs, packedmsgslength, cliMsg.Length);
                    packedmsgslength = packedmsgslength + cliMsg.Length;
                    this._outQ.Dequeue();
                    msgCount--;
                }
                // The result is trimmed to the packed length, so the 4096-byte scratch buffer is
                // never returned.
                bytesFormessage = new byte[packedmsgslength];
                System.Buffer.BlockCopy(packedmsgs, 0, bytesFormessage, 0, packedmsgslength);
                return bytesFormessage;
            }
        }
        /// <summary>
        /// Completes a send on the socket carried in AsyncState; EndSend is skipped when that
        /// socket is no longer connected. On an EndSend error, the flag is cleared and the next
        /// batch is sent or the socket torn down. On success, server handlers clear the flag and
        /// re-notify the sender thread if more is queued. Client handlers keep the flag set and
        /// send the next batch straight away.
        /// </summary>
        private void BeginSendCallback(IAsyncResult iAsyncResult)
        {
            Socket clientSocket = (Socket)iAsyncResult.AsyncState;
            if (clientSocket.Connected)
            {
                try
                {
                    clientSocket.EndSend(iAsyncResult);
                }
                catch (Exception exc)
                {
                    RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                    m_isSendingBytes = false;
                    if (this._socket != null && this._socket.Connected)
                        this.BeginSend(_socket);
                    else
                    {
                        DestroySocket(_socket);
                    }
                    // The send started above, or the teardown, replaces the follow-up below.
                    return;
                }
            }
            if (_driver._isServerDriver)
            {
                m_isSendingBytes = false;
                if (this._outQ.Count > 0)
                {
                    EnqueSenderNotification();
                }
            }
            else
            {
                if (this._outQ.Count > 0)
                {
                    BeginSend(this._socket);
                }
                else
                {
                    m_isSendingBytes = false;
                    // A message enqueued while the flag was still set is sent now.
                    if (this._outQ.Count > 0)
                        SendAsync();
                }
            }
        }

        /// <summary>
        /// Tears down with flag 3, which is not 1, so neither DisconnectEvent nor a notice is
        /// produced, and then resets the throttling counters.
        /// </summary>
        internal void Stop()
        {
            this.DestroySocket(this._socket,3);
            //Throttling
            ThresholdTimeCount = 0;
            ThresholdMessageCount = 0;
            VarianceTimeCount = 0;
            VarianceCount = 0;
            SameSecondVarianceCount = 0;
            VarianceSlotNo = 0;
        }
        /// <summary>
        /// Works from a snapshot of the in-queue count. MessageWrapper items are forwarded as they
        /// are. With fragmentation off, each byte chunk becomes one message. Otherwise
        /// DefragMessage splits the chunk into zero or more messages, each stamped with id, user,
        /// object1 and endpoint, and each passed through throttling before being forwarded.
        /// </summary>
        internal void DoDefrag()
        {
            string exceptionMessage = "";
            // Only items present at the start are processed, unless the refresh below extends the
            // count.
            int cnt = this._inQ.Count;
            while (cnt > 0)
            {
                object objBytes = this._inQ.Dequeue();
                cnt--;
                if (objBytes != null)
                {
                    if (objBytes is MessageWrapper)
                    {
                        _toMainDriverQ.Enqueue(objBytes as MessageWrapper);
                    }
                    else //byte[]
                    {
                        byte[] bytes = (byte[])objBytes;
                        if (!this._info.EnableFragmentation)
                        {
                            MessageWrapper msgWrpr = new MessageWrapper();
                            msgWrpr.message = bytes;
                            msgWrpr.hashCode = _hashCode;
                            msgWrpr.userId = _userId;
                            msgWrpr.object1 = m_object1;
                            try
                            {
                                msgWrpr.IpEndPoint = ((IPEndPoint)this._socket.RemoteEndPoint);
                            }
                            catch (Exception)
                            {

                            }
                            _toMainDriverQ.Enqueue(msgWrpr);
                            continue;
                        }
                        ArrayList defragMessages = null;
                        try
                        {
                            // Returns the complete messages found; an incomplete tail is carried
                            // forward through _globalBytes.
                            defragMessages = this._defragmentor.DefragMessage(bytes, ref this._globalBytes, ref exceptionMessage, this._info.EnableMultiPack);
                        }
                        catch (DriverException exc)
                        {
                            // The failing chunk and socket id are attached to the DriverException
                            // before it is logged and reported.
                            exc.BytesMessage = bytes;
                            exc.HashCode = _hashCode;
                            RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode, bytes));
                            if (this.ErrorEvent != null)
                            {
                                ErrorEvent(new ErrorObject(exc));
                            }
                            // With ToDisconnectOnDefragError the socket is torn down and
                            // processing stops; otherwise only this chunk is skipped.
                            if (this._info.ToDisconnectOnDefragError)
                            {
                                DestroySocket(this._socket, true);
                                return;
                            }
                            continue;
                        }
                        catch (Exception exc)
                        {
                            RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode, bytes));
                            if (this.ErrorEvent != null)
                            {
                                ErrorEvent(new ErrorObject(exc));
                            }
                            if (this._info.ToDisconnectOnDefragError)
                            {
                                DestroySocket(this._socket, true);
                                return;
                            }
                            continue;
                        }
                        if (defragMessages != null && defragMessages.Count > 0)
                        {
                            // Logs the number of messages in the chunk when before-login
                            // MAX_MESSAGES throttling and Throttlinglog are both on.
                            if (this._info.ThrottlingType != -1 && this._info.ThrottlingType == (int)RENBEMEX.Components.Common.Constants.ThrottlingType.MAX_MESSAGES && this._info.Throttlinglog)
                            {
                                string exception = "";
                                exception = "Total No Of Messages in Packet: " + defragMessages.Count.ToString()+" For SocketId: "+_hashCode.ToString();
                                RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                                new LogField(exception, FileType.THROTTLING));
                            }
                            foreach (byte[] defragMessage in defragMessages)
                            {
                                MessageWrapper msgWrpr = new MessageWrapper();
                                msgWrpr.message = defragMessage;
                                msgWrpr.hashCode = _hashCode;
                                msgWrpr.userId = _userId;
                                msgWrpr.object1 = m_object1;
                                try
                                {
                                    msgWrpr.IpEndPoint = ((IPEndPoint)this._socket.RemoteEndPoint);
                                }
                                catch (Exception)
                                {

                                }
                                // Throttling is checked once per message, so each call counts
                                // exactly one message. A true result drops this message, and the
                                // connection has already been torn down by then.
                                bool throttlingMessages = false;
                                if (m_loggedIn)
                                {
                                    if (this._info.ThrottlingTypeAfterLogin != -1 && this._info.ThrottlingTypeAfterLogin == (int)RENBEMEX.Components.Common.Constants.ThrottlingType.MAX_MESSAGES)
                                    {
                                        if (defragMessages.Count > 0)
                                        {
                                            throttlingMessages = ThrottlingFrMsgsAftrLogin(defragMessages);
                                        }
                                    }
                                }
                                else
                                {
                                    // Whenever a before-login throttling type is set, every
                                    // message before login writes a log line with a running count,
                                    // regardless of Throttlinglog.
                                    if (this._info.ThrottlingType != -1)
                                    {
                                        string exception = "Messages received before LogOn :" + msgCountbfrLogOn +  ", SocketId = "  + this._hashCode;
                                        RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                                        new LogField(exception, FileType.THROTTLING));
                                        msgCountbfrLogOn++;
                                        if (this._info.ThrottlingType == (int)RENBEMEX.Components.Common.Constants.ThrottlingType.MAX_MESSAGES)
                                        {
                                            if (defragMessages.Count > 0)
                                            {
                                                throttlingMessages = ThrottlingFrMsgsBfrLogin(defragMessages);
                                            }
                                        }
                                        
                                    }
                                }
                                if (!throttlingMessages)
                                {
                                    _toMainDriverQ.Enqueue(msgWrpr);
                                }
                            }
                            // When the snapshot is used up after producing messages, the count is
                            // refreshed, so chunks that arrived meanwhile are handled in the same
                            // call.
                            if (cnt == 0)
                            {
                                cnt = this._inQ.Count;
                            }
                        }
                        else
                        {
                            // No complete message came out of this chunk. With no exceptionMessage
                            // the data is simply kept for later; with one, the error is logged,
                            // reported and the socket torn down.
                            DriverMethods.WriteBytes(bytes, _hashCode);
                            if (exceptionMessage.Length <= 0)
                            {
                                continue;
                            }
                            RENBEMEX.Components.Common.LogManager.Write(new LogField(new Exception(exceptionMessage), RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                            if (this.ErrorEvent != null)
                            {
                                ErrorEvent(new ErrorObject(new Exception(exceptionMessage)));
                            }
                            DestroySocket(this._socket, true);
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Test-and-set of the sending flag, then BeginSend on the caller's thread; a call made
        /// while a send is in flight does nothing.
        /// </summary>
        internal void SendAsync()
        {
            if (m_isSendingBytes)
            {
                return;
            }
            m_isSendingBytes = true;
            this.BeginSend(this._socket);
        }
        /// <summary>
        /// Queues BeginSend on the thread pool without checking the sending flag first.
        /// </summary>
        internal void BeginSendAsync()
        {
            ThreadPool.QueueUserWorkItem(BeginSend, _socket);
        }

        /// <summary>
        /// Before-login throttling, using milliseconds since AppStartDate and two windows: one
        /// second from ThresholdTimeCount, and VarianceTimeValue seconds from VarianceTimeCount.
        /// For example, with a limit of 5 and VarianceAllowed 2, the sixth message in one second
        /// sets VarianceCount to 1, and a sixth message in a later second of the same window makes
        /// it 2, which triggers disconnection.
        /// </summary>
        private bool ThrottlingFrMsgsBfrLogin(ArrayList messages)
        {
            string exception = "";
            short maxNoOfMsgsAllowed = this._info.MaxNoOfMsgsAllowed;
            // A user id known before login replaces, for this connection only, the shared
            // MaxNoOfMsgsAllowed with that user's per-second threshold.
            if (this._userId != String.Empty)
            {
                UserThrottlingLimits thresholdLimits = (UserThrottlingLimits)RENBEMEX.Components.Common.ConnectionInfo.HTUsersWithTHLimit[(object)this._userId];
                if (RENBEMEX.Components.Common.ConnectionInfo.HTUsersWithTHLimit.Contains((object)this._userId))
                {
                    maxNoOfMsgsAllowed = (short)thresholdLimits.ThresholdPerSecond;
                }
            }

            if (this._info.ThrottlingType == (int)RENBEMEX.Components.Common.Constants.ThrottlingType.MAX_MESSAGES)
            {
                long currentTime = (DateTime.Now.Ticks - AppStartDate)/TimeSpan.TicksPerMillisecond;
                long timeNow = currentTime;
                // Inside the current variance window. Starting from -1, this test only passes if
                // the current time is below VarianceTimeValue*1000 - 1, so the first message
                // usually opens a new window in the else branch.
                if (timeNow < VarianceTimeCount + this._info.VarianceTimeValue * 1000)
                {
                    if (currentTime < ThresholdTimeCount + 1000)
                    {
                        ThresholdMessageCount = ThresholdMessageCount + 1;
                        if (ThresholdMessageCount > maxNoOfMsgsAllowed)
                        {
                            // Only the first over-limit message of a second adds to VarianceCount.
                            if (SameSecondVarianceCount == 0)
                            {
                                VarianceCount = VarianceCount + 1;
                                SameSecondVarianceCount = 1;
                            }
                           
                                // VarianceCount is at least 1 here, so a VarianceAllowed of 1 or
                                // less disconnects on the very first over-limit message.
                                if (VarianceCount >= this._info.VarianceAllowed)
                                {
                                    exception = "ThrottlingExceptionMsgsBfrLogon- ThresholdTimeCount: "+ThresholdTimeCount+" ThresholdMessageCount: "+ThresholdMessageCount+",Threshold Limit for user: "+maxNoOfMsgsAllowed+",VarianceTimeCount: "+VarianceTimeCount+",VarianceCount: "+VarianceCount+",SameSecondVarianceCount: "+SameSecondVarianceCount+",NewThresholdTimeCount: "+currentTime+",For SocketId: " + _hashCode.ToString();
                                    if (ErrorEvent != null)
                                    {
                                        Exception driverExc = new Exception(exception);
                                        ErrorObject errorObj = new ErrorObject(driverExc);
                                        ErrorEvent(errorObj);
                                    }
                                    // The false flag makes the teardown queue a
                                    // CONNECTION_TERMINATED notifier instead of raising
                                    // DisconnectEvent.
                                    DestroySocket(this._socket, false);
                                    if (this._info.Throttlinglog)
                                    {
                                        RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                                        new LogField(exception, FileType.THROTTLING));
                                    }
                                    ThresholdTimeCount = 0;
                                    ThresholdMessageCount = 0;
                                    VarianceTimeCount = 0;
                                    VarianceCount = 0;
                                    SameSecondVarianceCount = 0;
                                    VarianceSlotNo = 0;
                                    return true;
                                }
                        }
                    }
                    else
                    {
                        // A new second starts with this message as its first, while the variance
                        // window and VarianceCount carry on.
                        ThresholdTimeCount = currentTime;
                        ThresholdMessageCount = 1;
                        SameSecondVarianceCount = 0;
                    }
                }
                else
                {
                    // The variance window has expired, so both windows restart at this message.
                    ThresholdTimeCount = currentTime;
                    ThresholdMessageCount = 1;
                    VarianceTimeCount = timeNow;
                    VarianceCount = 0;
                    SameSecondVarianceCount = 0;
                    // The count is 1 here, so this only trips for a limit below 1.
                    if (ThresholdMessageCount > maxNoOfMsgsAllowed)
                    {
                         exception = "ThrottlingExceptionMsgsBfrLogon- ThresholdTimeCount: " + ThresholdTimeCount + " ThresholdMessageCount: " + ThresholdMessageCount + ",Threshold Limit for user: " + maxNoOfMsgsAllowed + ",VarianceTimeCount: " + VarianceTimeCount + ",VarianceCount: " + VarianceCount + ",SameSecondVarianceCount: " + SameSecondVarianceCount + ",NewThresholdTimeCount: " + currentTime + ",For SocketId: " + _hashCode.ToString();
                        if (ErrorEvent != null)
                        {
                            Exception driverExc = new Exception(exception);
                            ErrorObject errorObj = new ErrorObject(driverExc);
                            ErrorEvent(errorObj);
                        }
                        DestroySocket(this._socket, false);
                        if (this._info.Throttlinglog)
                        {
                            RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                            new LogField(exception, FileType.THROTTLING));
                        }
                        ThresholdTimeCount = 0;
                        ThresholdMessageCount = 0;
                        VarianceTimeCount = 0;
                        VarianceCount = 0;
                        SameSecondVarianceCount = 0;
                        VarianceSlotNo = 0;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// After-login throttling against the user's ThresholdPerSecond and ThresholdPerInterval.
        /// Users without an entry in HTUsersWithTHLimit are never throttled. It uses the same two
        /// windows as the before-login check, plus a total-per-window limit.
        /// </summary>
        private bool ThrottlingFrMsgsAftrLogin(ArrayList messages)
        {
            int defaultMessageCount = 0;
            if (userLimit == null)
            {
                userLimit = (UserThrottlingLimits)(RENBEMEX.Components.Common.ConnectionInfo.HTUsersWithTHLimit[(object)this._userId]);
            }
            if (userLimit != null)
            {
                defaultMessageCount = userLimit.ThresholdPerSecond;
            }
            else
            {
                return false;
            }
            string exception = "";
            long currentTime = (DateTime.Now.Ticks - AppStartDate) / TimeSpan.TicksPerMillisecond;
            long timeNow = currentTime;

            // -1 is only the initial value. The first message then counts inside a window that
            // starts with it.
            if (timeNow < VarianceTimeCount + this._info.VarianceTimeValue * 1000 || VarianceTimeCount == -1)
            {
                if (VarianceTimeCount == -1)
                    VarianceTimeCount = timeNow;
                // Counts every message inside the window for the ThresholdPerInterval check below.
                m_TotalMessagesinVarianceTime++;
                // On the very first message ThresholdTimeCount is 0, so the else branch opens a
                // second with a count of 1.
                if (currentTime < ThresholdTimeCount + 1000)
                {
                    ThresholdMessageCount = ThresholdMessageCount + 1;
                    if (ThresholdMessageCount > defaultMessageCount)
                    {
                        if (SameSecondVarianceCount == 0)
                        {
                            VarianceCount = VarianceCount + 1;
                            SameSecondVarianceCount = 1;
                        }
                        // Every over-limit message is logged when Throttlinglog is on, not only
                        // the one that disconnects.
                        exception = "ThrottlingLogAftrLogon- MiliSec: " + currentTime + "ThresholdTimeCount: " + ThresholdTimeCount + " ThresholdMessageCount: " + ThresholdMessageCount + ",Threshold Limit for user: " + defaultMessageCount + ",VarianceTimeCount: " + VarianceTimeCount + ",VarianceCount: " + VarianceCount + ",SameSecondVarianceCount: " + SameSecondVarianceCount + ",NewThresholdTimeCount: " + currentTime + ",For SocketId: " + _hashCode.ToString() + ",For DealerId: " + _userId;
                        if (this._info.Throttlinglog)
                        {
                            RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                            new LogField(exception, FileType.THROTTLING));
                        }
                        // Disconnects with the EXCEPTION_NOT_LOGGED_IN data type as the message
                        // type, then logs the exception and a VULRESULT summary line.
                        if (VarianceCount >= this._info.VarianceAllowed)
                        {
                            exception = "ThrottlingExceptionMsgsAftrLogon- MiliSec: " + currentTime + " ThresholdTimeCount: " + ThresholdTimeCount + " ThresholdMessageCount: " + ThresholdMessageCount + ",Threshold Limit for user: " + defaultMessageCount + ",VarianceTimeCount: " + VarianceTimeCount + ",VarianceCount: " + VarianceCount + ",SameSecondVarianceCount: " + SameSecondVarianceCount + ",NewThresholdTimeCount: " + currentTime + ",For SocketId: " + _hashCode.ToString() + ",For DealerId: " + _userId;
                            if (ErrorEvent != null)
                            {
                                Exception driverExc = new Exception(exception);
                                ErrorObject errorObj = new ErrorObject(driverExc);
                                ErrorEvent(errorObj);
                            }
                            //Throttling
                            ThrottlingDisconnection(this._socket, (short)(Constants.DataType.EXCEPTION_NOT_LOGGED_IN));

                            if (this._info.Throttlinglog)
                            {
                                RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                                new LogField(exception, FileType.THROTTLING));
                            }
                            if (this._info.Throttlinglog)
                            {
                                exception =VarianceSlotNo.ToString()
                                    +","+VarianceCount.ToString()
                                    +","+_userId;
                                RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                                new LogField(exception, FileType.VULRESULT));
                            }
                            ThresholdTimeCount = 0;
                            ThresholdMessageCount = 0;
                            VarianceTimeCount = 0;
                            m_TotalMessagesinVarianceTime = 1;
                            VarianceCount = 0;
                            SameSecondVarianceCount = 0;
                            VarianceSlotNo = 0;
                            return true;
                        }
                    }
                }
                else
                {
                    ThresholdTimeCount = currentTime;
                    ThresholdMessageCount = 1;
                    SameSecondVarianceCount = 0;
                }
                // Checked on every in-window message after the per-second handling. For example,
                // with ThresholdPerInterval 100 the disconnect happens once the count reaches 101,
                // using the CONNECTION_TERMINATED value as the message type.
                if (m_TotalMessagesinVarianceTime > userLimit.ThresholdPerInterval)
                {
                    StringBuilder strBuilderForException = new StringBuilder();
                    strBuilderForException.Append("ThrottlingExceptionMsgsAftrLogon-  Reason - Messages Exceed ThresholdPerInterval MiliSec: " + currentTime + " ThresholdTimeCount: " + ThresholdTimeCount + " ThresholdMessageCount: " + ThresholdMessageCount + ",Threshold Limit for user: " + defaultMessageCount + ",VarianceTimeCount: " + VarianceTimeCount + ",VarianceCount: " + VarianceCount + ",SameSecondVarianceCount: " + SameSecondVarianceCount + ",NewThresholdTimeCount: " + currentTime + ",ThresholdPerInterval:" + userLimit.ThresholdPerInterval + ",For SocketId: " + _hashCode.ToString() + ",For DealerId: " + _userId);
                    exception = strBuilderForException.ToString();
                    if (ErrorEvent != null)
                    {
                        Exception driverExc = new Exception(exception);
                        ErrorObject errorObj = new ErrorObject(driverExc);
                        ErrorEvent(errorObj);
                    }
                    ThrottlingDisconnection(this._socket, (short)(Constants.Notifiers.CONNECTION_TERMINATED));
                    if (this._info.Throttlinglog)
                    {
                        RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                        new LogField(exception, FileType.THROTTLING));
                    }
                    ThresholdTimeCount = 0;
                    ThresholdMessageCount = 0;
                    VarianceTimeCount = 0;
                    m_TotalMessagesinVarianceTime = 1;
                    VarianceCount = 0;
                    SameSecondVarianceCount = 0;
                    VarianceSlotNo = 0;
                    return true;
                }
            }
            else
            {
                // The window has ended: the slot number advances and a summary of the finished
                // window is logged before the counters restart at this message.
                VarianceSlotNo++;
                if (this._info.Throttlinglog)
                {
                    exception = VarianceSlotNo.ToString()
                        + "," + VarianceCount.ToString()
                        + "," + _userId;
                    RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                    new LogField(exception, FileType.VULRESULT));
                }
                ThresholdTimeCount = currentTime;
                ThresholdMessageCount = 1;
                VarianceTimeCount = timeNow;
                VarianceCount = 0;
                SameSecondVarianceCount = 0;
                m_TotalMessagesinVarianceTime = 1;
                // The count is 1 here, so this only trips when ThresholdPerSecond is below 1.
                if (ThresholdMessageCount > defaultMessageCount)
                {
                    exception = "ThrottlingExceptionMsgsAftrLogon- MiliSec: " + currentTime + " ThresholdTimeCount: " + ThresholdTimeCount + " ThresholdMessageCount: " + ThresholdMessageCount + ",Threshold Limit for user: " + defaultMessageCount + ",VarianceTimeCount: " + VarianceTimeCount + ",VarianceCount: " + VarianceCount + ",SameSecondVarianceCount: " + SameSecondVarianceCount + ",NewThresholdTimeCount: " + currentTime + ",For SocketId: " + _hashCode.ToString() + ",For DealerId: " + _userId;
                    if (ErrorEvent != null)
                    {
                        Exception driverExc = new Exception(exception);
                        ErrorObject errorObj = new ErrorObject(driverExc);
                        ErrorEvent(errorObj);
                    }
                    //Throttling
                    ThrottlingDisconnection(this._socket, (short)(Constants.DataType.EXCEPTION_NOT_LOGGED_IN));

                    if (this._info.Throttlinglog)
                    {
                        RENBEMEX.Components.Common.LogManager.SocDriverToLogManagerQueue.Enqueue(
                        new LogField(exception, FileType.THROTTLING));
                    }
                    ThresholdTimeCount = 0;
                    ThresholdMessageCount = 0;
                    VarianceTimeCount = 0;
                    VarianceCount = 0;
                    SameSecondVarianceCount = 0;
                    VarianceSlotNo = 0;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Drains the out queue with blocking sends. A null item or a null payload ends the loop;
        /// that item is already dequeued and the rest stay queued. This path runs neither
        /// CheckMessage nor stop handling and logs no bytes. Errors are reported but do not tear
        /// down the socket.
        /// </summary>
        internal void SendSync()
        {
            try
            {
                    while (this._outQ.Count > 0)
                    {
                        MessageWrapper clientMessage = (MessageWrapper)this._outQ.Dequeue();
                        if (clientMessage == null)
                        {
                            return;
                        }
                        if (clientMessage.message == null)
                        {
                            return;
                        }
                        byte[] fragmentedMessage = this.FragmentMessage(clientMessage.message);
                        this._socket.Send(fragmentedMessage);
                    }

            }
            catch (Exception exc)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(exc, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (this.ErrorEvent != null)
                {
                    ErrorEvent(new ErrorObject(exc));
                }
            }
        }
        /// <summary>
        /// Sends one message directly, bypassing the out queue, and logs the bytes with direction
        /// "S" when ToLogBytes is set. A SocketException on a connected socket is only reported. On
        /// a disconnected socket two errors are reported and teardown follows. Other exception
        /// types are not caught here.
        /// </summary>
        internal void SendSync(MessageWrapper message)
        {
            try
            {
                if (message == null || message.message == null)
                {
                    return;
                }
                byte[] fragmentedMessage = this.FragmentMessage(message.message);
                this._socket.Send(fragmentedMessage);
                if (this._info.ToLogBytes)
                {
                    LogManager.SocDriverToLogManagerQueue.Enqueue(
                                new LogField(fragmentedMessage, this._hashCode, FileType.BYTES, this._info.DriverType, "S"));
                }
            }
            catch (SocketException socketException)
            {
                RENBEMEX.Components.Common.LogManager.Write(new LogField(socketException, RENBEMEX.Components.Common.FileType.EXCEPTION, _hashCode));
                if (this._socket != null && this._socket.Connected)
                {
                    if (this.ErrorEvent != null)
                    {
                        ErrorEvent(new ErrorObject(socketException));
                    }
                }
                else
                {
                    if (this.ErrorEvent != null)
                    {
                        ErrorEvent(new ErrorObject(new Exception("Destroy Called in SendSync")));
                        ErrorEvent(new ErrorObject(socketException));
                    }
                    DestroySocket(this._socket);
                }
            }
        }
        /// <summary>
        /// The id is used from then on for stamping received messages and for throttling limit
        /// lookups.
        /// </summary>
        public void SetUserId(string dealerId)
        {
            this._userId = dealerId;
        }

        /// <summary>
        /// Runs on outgoing messages as they are packed. Login is therefore detected from the login
        /// response this side sends, which also replaces _userId with that message's user id.
        /// </summary>
        internal void CheckMessage(MessageWrapper message)
        {
            if (message.object1 != null)
            {
                m_object1 = message.object1;
            }
            if (message.notifierCode == (short)Constants.Notifiers.LOGINRESPONSE)
            {
                m_loggedIn = true;
                this._userId = message.userId;
            }
        }

        /// <summary>
        /// Server handlers post a Notification on the driver's m_DfragmenterQueue and signal
        /// m_DefragEvent. Client handlers rely on the enqueueEvent subscription made in the
        /// constructor.
        /// </summary>
        internal void SendForDefrag(object dataToSend)
        {
            this._inQ.Enqueue(dataToSend);
            if (this._info.DriverType == (int)RENBEMEX.Components.Common.Constants.DriverType.SERVER)
            {
                _driver.m_DfragmenterQueue.Enqueue(new Notification(this));
                _driver.m_DefragEvent.Set();                
            }
        }
        /// <summary>
        /// Read and written only inside GetMultiPackedMessage, under m_Lock.
        /// </summary>
        private int msgCount;
        /// <summary>
        /// Starts at 1 and only ever increases; it appears in the before-login log lines.
        /// </summary>
        private int msgCountbfrLogOn = 1;
        /// <summary>
        /// Set once, under lock(this), by whichever teardown method runs first; BeginSend stops
        /// sending once it is set.
        /// </summary>
        private bool isSocketDistroyed;
        private bool IsDefragInProcess;
        /// <summary>
        /// Set by BeginDoDefrag and cleared by DoAsyncDefrag.
        /// </summary>
        private bool isDefragPending;
        #endregion 
    }
    #endregion
}
