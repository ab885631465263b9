/*
 * Hands out fixed-size slices of large shared byte arrays so that TCP data buffers are reused
 * instead of allocated per message. LargeMemoryPool carves arrays of at least 88064 bytes into
 * ItemSize slots and keeps the free slots on a stack. It grows by another batch whenever the stack
 * runs dry, and a request larger than ItemSize gets a dedicated array. Each LargeMemoryItem
 * records its array, start offset, capacity and valid length, and reads typed values at offsets
 * counted from its own start. FreeMemory or Dispose clears an item and pushes it back onto the
 * pool's stack under the pool lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    /// <summary>
    /// A view onto Capacity bytes of a shared array beginning at Start. Length counts the valid
    /// bytes, and every bounds check uses Length or Capacity rather than the array size, because
    /// other items occupy the rest of the array.
    /// </summary>
    sealed class LargeMemoryItem : ILargeMemoryItem, IDisposable, ITCPData
    {
        byte[] m_Data;
        object m_UserObject;
        int m_Start;
        int m_Length;
        int m_Capacity;      
        LargeMemoryPool Pool;
        LargeMemoryState State;

        public byte[] Data
        {
            get
            {
                return m_Data;
            }
        }

        public object UserObject
        {
            get
            {
                return m_UserObject;
            }
            set
            {
                m_UserObject = value;
            }
        }

        /// <summary>
        /// Returns a new array holding only the Length valid bytes, independent of the shared
        /// buffer.
        /// </summary>
        byte[] ItemData
        {
            get
            {
                byte[] data = new Byte[m_Length];
                Buffer.BlockCopy(Data, Start,data, 0, m_Length);
                return data;
            }
        }

        public int Start
        {
            get
            {
                return m_Start;
            }
        }

        public int Length
        {
            get
            {
                return m_Length;
            }
        }

        /// <summary>
        /// Lets a caller mark bytes written directly into Data as valid.
        /// </summary>
        public void SetLength(int len)
        {
            if (len > Capacity)
                throw new IndexOutOfRangeException("len exceeds capacity while SetLength");
            m_Length = len;
        }

        public int Capacity
        {
            get
            {
                return m_Capacity;
            }
        }

        internal LargeMemoryItem(LargeMemoryPool pool, byte[] data, int start, int capacity)
        {
            Pool = pool;
            m_Data = data;
            m_Start = start;
            m_Capacity = capacity;
        }

        internal void Block()
        {
            State = LargeMemoryState.Owned;
        }

        /// <summary>
        /// Resets Length and UserObject so a reused slot starts out empty; the bytes themselves
        /// stay in place.
        /// </summary>
        internal void Free()
        {
            State = LargeMemoryState.Free;
            m_Length = 0;
            m_UserObject = null;
        }

        /// <summary>
        /// Returns the slot to the owning pool; Dispose routes here, so a using block hands the
        /// item back at its end.
        /// </summary>
        public void FreeMemory()
        {
            this.UserObject = null;
            Pool.FreeMemory(this);
        }

        public void Dispose()
        {
            FreeMemory();
        }
        /// <summary>
        /// Writes into this slot from Start and sets Length to srcLen. The check against Capacity
        /// keeps the write inside the slot, so neighbouring slots in the same array are not
        /// overwritten.
        /// </summary>
        public void CopyMemory(byte[] src, int srcOffset, int srcLen)
        {
            if (srcLen > m_Capacity)
                throw new IndexOutOfRangeException("srcLen exceeds capacity while copymemory in largememoryitem");

            Buffer.BlockCopy(src, srcOffset, m_Data, m_Start, srcLen);

            //length will be equal to the valid data length copied
            m_Length = srcLen;
        }

        /// <summary>
        /// Copies srcLen bytes from the start of the slot; srcLen may not exceed Length.
        /// </summary>
        public void CopyMemoryTo(byte[] dest, int destOffset, int srcLen)
        {
            if (srcLen > m_Length)
                throw new IndexOutOfRangeException("srcLen exceeds Length while copymemoryto in largememoryitem");

            Buffer.BlockCopy(m_Data, m_Start, dest, destOffset, srcLen);            
        }
        /// <summary>
        /// Offsets are relative to the slot, and the check reduces to offset + 2 &gt; Length. With
        /// Length 10, offset 8 is accepted and offset 9 throws. BitConverter uses the machine's
        /// byte order, and the readers below follow the same pattern for their widths.
        /// </summary>
        public Int16 ToInt16(int offset)
        {
            if (m_Start + offset + 2 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to INT16, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToInt16(m_Data, m_Start + offset);
        }

        public Int32 ToInt32(int offset)
        {
            if (m_Start + offset + 4 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to INT32, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToInt32(m_Data, m_Start + offset);
        }

        public Int64 ToInt64(int offset)
        {
            if (m_Start + offset + 8 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to INT64, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToInt64(m_Data, m_Start + offset);
        }

        public char ToChar(int offset)
        {
            if (m_Start + offset + 2 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to Char, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToChar(m_Data, m_Start + offset);
        }

        public Double ToDouble(int offset)
        {
            if (m_Start + offset + 8 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to Double,  m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToDouble(m_Data, m_Start + offset);
        }

        /// <summary>
        /// BitConverter.ToString yields hex pairs joined by hyphens, so bytes 0x01 and 0xAB give
        /// 01-AB rather than decoded text.
        /// </summary>
        public string ToBString(int offset, int length)
        {
            if (m_Start + offset + length > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to BSTring, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToString(m_Data, m_Start + offset, length);
        }

        public UInt16 ToUInt16(int offset)
        {
            if (m_Start + offset + 2 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to UINT16, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToUInt16(m_Data, m_Start + offset);
        }

        public UInt32 ToUInt32(int offset)
        {
            if (m_Start + offset + 4 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to UINT32, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToUInt32(m_Data, m_Start + offset);
        }

        public UInt64 ToUInt64(int offset)
        {
            if (m_Start + offset + 8 > m_Start + Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range while converting to UINT64, m_Start {0} offset {1} Length {2}", m_Start, offset, Length));
            return BitConverter.ToUInt64(m_Data, m_Start + offset);
        }

        //For copying item memory to the data specified
        public int CopyData(byte[] data, int destOffset)
        {
            // Throws before copying when the destination lacks room for Length bytes past
            // destOffset; the return value is the number of bytes copied.
            if (destOffset + Length > data.Length)
                throw new IndexOutOfRangeException("destOffset+Length exceeds byte[] length while CopyData in largememoryitem");
            Buffer.BlockCopy(m_Data, m_Start, data, destOffset, m_Length);
            return m_Length;
        }

        //For copying the tcp object data into item memory
        public int CopyTCPData(ITCPData data)
        {
            // Length is set before the copy, so it reflects the source length; SetLength refuses
            // a source longer than Capacity.
            SetLength(data.Length);
            // The source writes straight into the shared array at this slot's offset.
            data.CopyData(Data, Start);            
            return Length;
        }
    }

    //A pool of memory that is used repetdely to reduce the work of GC
    public sealed class LargeMemoryPool
    {
        //This is the change to make sure that the objects are allocated from LOH,which are free in second Gen not compacted
        const int MINIMUM_OBJECTSIZE_LOH = 88064;       
        /// <summary>
        /// PoolSize is the item count each growth step aims for; PoolFootPrint totals the bytes of
        /// every array allocated, oversized ones included.
        /// </summary>
        int PoolSize;
        long PoolFootPrint;

        /// <summary>
        /// Totals reported by ToString, both changed under LockObject.
        /// </summary>
        int m_CountOfPoolItemsUsed;
        int m_CountOfPoolItemsFreed;
      
        /// <summary>
        /// Keeps every allocated array reachable for the pool's lifetime, including the arrays
        /// behind items that are handed out.
        /// </summary>
        public IList<byte[]> ByteArrayList;
        /// <summary>
        /// Holds free items only; GetMemory pops and FreeMemory pushes, so the most recently freed
        /// slot is reused first.
        /// </summary>
        Stack<LargeMemoryItem> MemoryItems;

        /// <summary>
        /// Every constructed pool adds itself here, which also keeps it alive.
        /// </summary>
        static public List<LargeMemoryPool> ListOfMemoryPools = new List<LargeMemoryPool>();
        static public LargeMemoryPool Instance = null;

        Object LockObject;

        /// <summary>
        /// Called by the constructor, and by GetMemory under LockObject when the stack is empty.
        /// Trace with ItemSize 8192 and PoolSize 100: mod = 88064 % 8192 = 6144, and NewSize =
        /// 88064 + 2048 = 90112, or 11 slots. Then multipleOfLOH = max(819200, 90112) = 819200, so
        /// j takes 10 values, giving 10 arrays and 110 slots.
        /// </summary>
        void AddMemory()
        {
            LargeMemoryItem memoryItem;

            int mod = MINIMUM_OBJECTSIZE_LOH % ItemSize;


            //The logic below is modified to reduce the number of byte[] allocation,instead of allocating
            //one byte[] for every item used,we now allocate a block rounded up to a multiple of the item size
            //and large enough for LOH,so that the objects go into LOH continuously

            int NewSize = MINIMUM_OBJECTSIZE_LOH;
            if (mod != 0)
            {
                // Rounding up to a multiple of ItemSize lets the inner loop fill each array
                // exactly, with no partial slot at the end.
                NewSize = MINIMUM_OBJECTSIZE_LOH + (ItemSize - mod);
            }
            
            // Ensures at least one array even when PoolSize * ItemSize is below the size
            // threshold.
            int multipleOfLOH = Math.Max(PoolSize*ItemSize ,NewSize);
            

            for (int j = 0; j < multipleOfLOH; j += NewSize)
            {
                byte[] data = new byte[NewSize];                
                ByteArrayList.Add(data);
                PoolFootPrint += NewSize;
                for (int i = 0; i < NewSize; i += ItemSize)
                {
                    memoryItem = new LargeMemoryItem(this, data, i, ItemSize);
                    MemoryItems.Push(memoryItem);
                }
            }
        }


        //For handling unexpected size memory,we dont have special method,creating one item out of it 
        //and allocating the first item to it

        LargeMemoryItem AddUnExpectedMemory(int unExpectedSize)
        {
            LargeMemoryItem memeoryItem=null;

            byte[] data = new byte[unExpectedSize];
            ByteArrayList.Add(data);

            PoolFootPrint +=unExpectedSize;

            memeoryItem = new LargeMemoryItem(this, data, 0, unExpectedSize);

            return memeoryItem;
        }

        /// <summary>
        /// A default only; the constructor overwrites it before AddMemory, which reads it, runs.
        /// </summary>
        int ItemSize = 8192;

        //Access the memory using this class method
        public LargeMemoryPool(int itemSize, int poolSize)
        {
            LockObject = new Object();
            this.ItemSize = itemSize;
            this.PoolSize = poolSize;

            //accordingly we need to create list for  more number of times than the actual pool COUNT
            int count =(poolSize*itemSize)/MINIMUM_OBJECTSIZE_LOH*2;
            ByteArrayList = new List<byte[]>(count);
            MemoryItems = new Stack<LargeMemoryItem>();
            AddMemory();

            // The round trip through GetMemory and FreeMemory leaves one used and one freed count
            // on the new pool.
            LargeMemoryItem memoryItem = (LargeMemoryItem)GetMemory(0); //so that no other difference in size

            //and we free it back to the pool ,so that it will be present in the pool
            memoryItem.FreeMemory();
            ListOfMemoryPools.Add(this);            
        }

        public  ILargeMemoryItem GetMemory(int expectedSize)
        {
            LargeMemoryItem memoryItem;
            lock (LockObject)
            {
                // Requests up to ItemSize, including 0, come from the stack; larger ones bypass
                // it.
                if (expectedSize <= ItemSize)
                {
                    if (MemoryItems.Count <= 0)
                        AddMemory();
                    memoryItem = MemoryItems.Pop();
                }
                else
                {
                    memoryItem = AddUnExpectedMemory(expectedSize);
                }

                memoryItem.Block();
                m_CountOfPoolItemsUsed++;
            }
            return memoryItem;
        }

        public void FreeMemory(ILargeMemoryItem memoryItem)
        {
            // The cast means any ILargeMemoryItem that is not a LargeMemoryItem throws
            // InvalidCastException here.
            LargeMemoryItem lmi = ((LargeMemoryItem)memoryItem);
            lock (LockObject)
            {
                m_CountOfPoolItemsFreed++;
                lmi.Free();
                MemoryItems.Push(lmi);
            }
        }

        /// <summary>
        /// Produces one line per registered pool; Pool count is the number of byte arrays
        /// allocated, not the number of items.
        /// </summary>
        public static string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ListOfMemoryPools.Count; i++)
            {
                LargeMemoryPool pool = ListOfMemoryPools[i];
                sb.AppendLine(string.Format("Memory Pool - Item Size {0}, Pool count {1}, Used count {2}, Freed count {3}, Memory Footprint {4}",
                                   pool.ItemSize, pool.ByteArrayList.Count, pool.m_CountOfPoolItemsUsed, pool.m_CountOfPoolItemsFreed, pool.PoolFootPrint));
            }
            return sb.ToString();
        }
    }
}
