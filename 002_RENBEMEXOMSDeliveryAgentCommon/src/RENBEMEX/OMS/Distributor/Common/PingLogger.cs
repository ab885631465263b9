/*
 * Pings a changing set of hosts on a background thread and appends each result to a log file.
 * HostInfo pairs an integer id with an IP address that can be replaced under its own lock.
 * PingLogger keeps hosts in a list: Start opens the file and launches the thread, and Add and
 * Remove edit the list by id. Each round, the thread snapshots the list, pings every host with a
 * timestamped payload, writes a line per reply and sleeps. Start must run before Add, because Add
 * sets an event that Start creates.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using System.Text;
using RENBEMEX.OMS.DeliveryAgent.Common;

namespace RENBEMEX.OMS.Distributor.Common
{
    public class HostInfo
    {
        private Object m_LockObject;
        private int m_id;
        private IPAddress m_ipAddress;

        /// <summary>
        /// IPAddress.Parse throws FormatException on text that is not an address, so a bad entry
        /// fails here.
        /// </summary>
        public HostInfo(int id, string ip)
        {
            m_id = id;
            m_ipAddress = IPAddress.Parse(ip);
            m_LockObject = new object();
        }
        public int Id
        {
            get
            {
                return m_id;
            }
        }

        public IPAddress IPAddress
        {
            get
            {
                IPAddress data;
                lock (m_LockObject)
                {
                    data = m_ipAddress;
                }
                return data;
            }
            set
            {
                lock (m_LockObject)
                {
                    m_ipAddress = value;
                }
            }
        }

        /// <summary>
        /// Formats as the address text followed by the id in parentheses; this text is also part of
        /// each ping payload.
        /// </summary>
        public override string ToString()
        {
            return m_ipAddress.ToString() + "(" + this.Id.ToString() + ")";
        }
    }
    public class PingLogger
    {
        private string logFileName = string.Empty;
        private int TimeOut = 2000;
        private int Ping_Interval = 1000;
        /// <summary>
        /// Add, Remove and the ping snapshot also lock this list, so their search-then-change steps
        /// don't interleave.
        /// </summary>
        private ArrayList hostList;
        private StreamWriter sw;

        Thread PingThread;
        AutoResetEvent PingThreadSignal;

        public PingLogger(string filename, int timeOut, int PingInterval)
        {
            logFileName = filename;
            TimeOut = timeOut;
            Ping_Interval = PingInterval;
            hostList = ArrayList.Synchronized(new ArrayList());
        }

        /// <summary>
        /// Opens the log in append mode with AutoFlush so each write reaches the file at once,
        /// writes a header, then starts the thread. Any failure is published, and the thread may
        /// then not be running.
        /// </summary>
        public void Start()
        {
            try
            {
                PingThreadSignal = new AutoResetEvent(false);
                PingThread = new Thread(new ThreadStart(StartPing));

                FileStream fs = new FileStream(logFileName, FileMode.Append, FileAccess.Write);
                sw = new StreamWriter(fs);
                sw.AutoFlush = true;
                sw.WriteLine(new string('-', 50) + Environment.NewLine);
                sw.WriteLine("Date : " + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff:") + " Ping Log " + Environment.NewLine);
                sw.WriteLine(new string('-', 50) + Environment.NewLine);

                PingThread.Start();
            }
            catch (Exception ex)
            {
                ExceptionMgr.Publish(ex);
            }
        }

        /// <summary>
        /// Aborting raises ThreadAbortException in StartPing; the per-host filter lets it pass, so
        /// the outer finally disposes the Ping and closes the writer.
        /// </summary>
        public void Stop()
        {
            if (PingThread != null && PingThread.IsAlive)
            {
                PingThread.Abort();
            }
        }

        /// <summary>
        /// Runs until the thread is aborted or fails. Either way the finally block closes the
        /// log writer.
        /// </summary>
        private void StartPing()
        {
            Ping p = new Ping();
            PingReply reply = null;
            try
            {
                Notifier.Notify("Thread Ping Started ThreadId : " + AppDomain.GetCurrentThreadId());
                while (true)
                {
                    // Blocks only while the list is empty; Add sets the event when the first host
                    // arrives. A signal set while the thread was busy lets one later wait return
                    // at once; an empty snapshot then gives a round with no pings.
                    if (hostList.Count == 0)
                    {
                        PingThreadSignal.WaitOne();
                    }

                    Array HostInfoArray;
                    lock (hostList)
                    {
                        // Copied under the lock so an Add or Remove during a round cannot disturb
                        // the enumeration; a host removed meanwhile may still be pinged once in
                        // the current round.
                        HostInfoArray = hostList.ToArray(typeof(HostInfo));
                    }
                    foreach (HostInfo host in HostInfoArray)
                    {
                        string sData = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff:") + host.ToString();
                        // The payload is the ASCII bytes of the timestamp and host text, so its
                        // byte count equals sData.Length.
                        byte[] buffer = Encoding.ASCII.GetBytes(sData);
                        try
                        {
                            reply = p.Send(host.IPAddress, TimeOut, buffer);
                            writeLog(host, sData, reply);
                        }
                        catch (Exception ex) when (!(ex is ThreadAbortException))
                        {
                            // A failed send for one host is published and the round goes on.
                            ExceptionMgr.Publish(ex);
                        }
                    }                    
                    // The sleep follows a full round, so the gap between two pings of one host
                    // also includes every send in the round, each bounded by TimeOut.
                    Thread.Sleep(Ping_Interval);
                }
            }
            catch (Exception ex)
            {
                ExceptionMgr.Publish(ex);
            }
            finally
            {
                p.Dispose();
                sw.Close();
            }
        }

        /// <summary>
        /// An existing id keeps its place and gets the new address. A new id is appended, and only
        /// the step from zero to one host sets the event.
        /// </summary>
        public void Add(int id, string ip)
        {
            lock (hostList)
            {
                for (int i = 0; i < hostList.Count; i++)
                {
                    if (((HostInfo)hostList[i]).Id == id)
                    {
                        ((HostInfo)hostList[i]).IPAddress = IPAddress.Parse(ip);
                        return;
                    }
                }
                hostList.Add(new HostInfo(id, ip));
                if (hostList.Count == 1)
                {
                    PingThreadSignal.Set();
                }
            }
        }

        /// <summary>
        /// Removes the first entry with the id; an unknown id changes nothing.
        /// </summary>
        public void Remove(int id)
        {
            lock (hostList)
            {
                for (int i = 0; i < hostList.Count; i++)
                {
                    if (((HostInfo)hostList[i]).Id == id)
                    {
                        hostList.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Success adds the reply size and the TTL, or a blank when Options is null; a timeout adds
        /// a note; any other status writes only the prefix.
        /// </summary>
        private void writeLog(HostInfo hostInfo, string sData, PingReply reply)
        {
            string str_WriteLog = Environment.NewLine + sData + " Pinging with " + sData.Length + " bytes of data: ---> ";

            if (reply.Status == IPStatus.Success)
            {
                str_WriteLog += "Reply From " + hostInfo.ToString() + ", bytes=" + reply.Buffer.Length + " TTL=" + (reply.Options != null ? reply.Options.Ttl.ToString() : "") + Environment.NewLine;
            }
            else if (reply.Status == IPStatus.TimedOut)
            {
                str_WriteLog += "Request timed out." + Environment.NewLine;
            }

            sw.Write(str_WriteLog);
        }
    }
}
