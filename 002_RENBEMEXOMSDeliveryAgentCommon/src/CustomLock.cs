/*
 * Wraps Monitor on the object itself so callers can hold it in a using block; Lock, ReadLock and
 * WriteLock all take the same exclusive, reentrant monitor, and Dispose releases one entry.
 */
using System;
using System.Threading;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    public class CustomLock : IDisposable
    {
        public CustomLock()
        {
        }

        public virtual IDisposable Lock()
        {
            Monitor.Enter(this);
            return this;
        }

        public void Dispose()
        {
            Monitor.Exit(this);
        }

        public virtual IDisposable ReadLock()
        {
            Monitor.Enter(this);
            return this;
        }

        public virtual IDisposable WriteLock()
        {
            Monitor.Enter(this);
            return this;
        }
    }
}
