/*
 * Walks a BaseDataSource by index: the position starts at -1, before the first item, MoveNext
 * advances it, and Current reads the item at the position through the source indexer.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using RENBEMEX.OMS.Common;
using RENBEMEX.OMS.CustomDataSource;


namespace RENBEMEX.OMS.CustomDataSource
{
    public class DataSourceEnumerator : ICustomEnumerator
    {
        private BaseDataSource Source;
        private int m_Position = -1;
        public int Position
        {
            get { return m_Position; }
            set { m_Position = value; }
        }

        public DataSourceEnumerator(BaseDataSource dataSource)
        {
            Source = dataSource;
            Position = -1;
        }

        #region IEnumerator Members

        public object Current
        {
            get
            {
                try
                {
                    // Only an IndexOutOfRangeException from the indexer is turned into
                    // InvalidOperationException; any other exception passes through unchanged.
                    return Source[Position];
                }
                catch (System.IndexOutOfRangeException)
                {
                    throw new System.InvalidOperationException();
                }
            }
        }

        public bool MoveNext()
        {
            // Count is read on every call, so items added during enumeration are reached. With
            // Count 2, positions 0 and 1 return true and position 2 returns false. Position keeps
            // growing on further calls.
            ++Position;
            return (Position < Source.Count);
        }

        public void Reset()
        {
            // Returns to the state before the first item, so the next MoveNext starts again at
            // index 0.
            Position = -1;
        }
        #endregion
    }
}
