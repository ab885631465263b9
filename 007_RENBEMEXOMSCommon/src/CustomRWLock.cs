/*
 * Wraps a ReaderWriterLock so that a serializable owner, such as HashSyncStore, can hold one.
 * Every call is forwarded to the inner lock, which is skipped on serialization and rebuilt on
 * deserialization. Each acquire needs a matching release on the same thread.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;

namespace RENBEMEX.OMS.Common
{
    [Serializable()]
    public class CustomRWLock : IDeserializationCallback
    {
        /// <summary>
        /// ReaderWriterLock is not serializable, so the field is skipped and stays null until
        /// OnDeserialization runs.
        /// </summary>
        [NonSerialized()]
        ReaderWriterLock rwl;

        public CustomRWLock()
        {
            rwl = new ReaderWriterLock();
        }

        public void AcquireReaderLock()
        {
            // A timeout of -1 waits without limit; the timed overloads throw ApplicationException
            // when the wait runs out.
            rwl.AcquireReaderLock(-1);
        }

        public void AcquireReaderLock(TimeSpan timeout)
        {
            rwl.AcquireReaderLock(timeout);
        }
        public void AcquireReaderLock(int millisecondsTimeout)
        {
            rwl.AcquireReaderLock(millisecondsTimeout);
        }

        public void ReleaseReaderLock()
        {
            rwl.ReleaseReaderLock();
        }

        public void AcquireWriterLock()
        {
            rwl.AcquireWriterLock(-1);
        }

        public void AcquireWriterLock(TimeSpan timeout)
        {
            rwl.AcquireWriterLock(timeout);
        }
        public void AcquireWriterLock(int millisecondsTimeout)
        {
            rwl.AcquireWriterLock(millisecondsTimeout);
        }

        public void ReleaseWriterLock()
        {
            rwl.ReleaseWriterLock();
        }

        public bool IsWriterLockHeld
        {
            get
            {
                return rwl.IsWriterLockHeld;
            }
        }
        public bool IsReaderLockHeld
        {
            get
            {
                return rwl.IsReaderLockHeld;
            }
        }
        /// <summary>
        /// Releases this thread's reader or writer lock whatever its recursion count, unlike the
        /// single-step release methods.
        /// </summary>
        public void ReleaseLock()
        {
            rwl.ReleaseLock();
        }

        #region IDeserializationCallback Members

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            rwl = new ReaderWriterLock();
        }
        #endregion
    }
}
