/*
 * Writes timestamped text to log files and supplies the key that AppPerformance uses to cache
 * counters. Logger appends to an existing file and puts the time and a pipe in front of each line.
 * Fileex creates the folder if needed and starts its file empty. Both open their file with shared
 * read/write access and an auto-flushing writer, so each write reaches the file at once and other
 * readers can open it meanwhile.
 */
using System;
using System.IO;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
	public class Logger
	{
        object obj = new object();
		private StreamWriter logfile;

		public Logger(string fileName )
		{
            FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			logfile = new System.IO.StreamWriter( fs );
			logfile.AutoFlush = true;
		}

		public void WriteLine( string s )
		{
			if( logfile != null )
			{
                string key;

                // The time is read inside the lock, so lines from concurrent callers land in the
                // file in time order.
                lock (obj)
                {
                    key = System.DateTime.Now.ToString(Methods.DateFormat);
                    logfile.WriteLine(key + "|" + s);
                }
			}
		}

        public void Write(string s)
        {
            if (logfile != null)
            {

                // Unlike WriteLine, this uses the default date format and ends no line, so the
                // caller adds the line break.
                logfile.Write(System.DateTime.Now.ToString() + "|");
                logfile.Write(s);
                
            }
        }

        
	}

	

    public class Fileex
    {
        private StreamWriter logfile;

        public Fileex(string strpath)
        {
            string folderName = System.IO.Path.GetDirectoryName(strpath);
            if (!System.IO.Directory.Exists(folderName))
            {
                System.IO.Directory.CreateDirectory(folderName);
            }
            FileStream fs = new FileStream(strpath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            logfile = new System.IO.StreamWriter(fs);
            logfile.AutoFlush = true;

        }
        public void Write(string s)
        {
            logfile.Write(s);
        }

        public void Close()
        {
            logfile.Close();
        }
    }


    
    internal class CounterKey
    {
        #region Fields
        private string m_Counter;
        private string m_Instance;
        #endregion

        #region Properties
        public string Counter
        {
            get { return m_Counter; }
        }
        public string Instance
        {
            get { return m_Instance; }
        }
        #endregion

        #region Constructors
        public CounterKey(string counter, string instance)
        {
            m_Counter = counter;
            m_Instance = instance;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Hashes the joined strings, so ("ab","c") and ("a","bc") hash alike, but Equals compares
        /// each part and keeps them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (m_Counter + m_Instance).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is CounterKey))
            {
                return false;
            }

            CounterKey ckey = (CounterKey)obj;
            return Counter.Equals(ckey.Counter) && Instance.Equals(ckey.Instance);
        }
        #endregion
    }
   
}
