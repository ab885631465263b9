/*
 * Copies bytes unchanged in place of compressing or uncompressing, capping each copy at a length
 * fixed at construction, with a separate cap for each direction.
 */
using System;

namespace RENBEMEX.OMS.DeliveryAgent.Formatter
{
    public class NullCompressor : AbstractCompressor
    {
        private int m_SrcCompLen;
        private int m_SrcDecompLen;

        public NullCompressor(int srcCompLen, int srcDecompLen)
        {
            m_SrcCompLen = srcCompLen;
            m_SrcDecompLen = srcDecompLen;
        }

        #region AbstractCompressor Members

        public override void Compress(byte[] src, int srcOffset, int srcLen, byte[] dest, int destOffset, out int destLen)
        {
            // With m_SrcCompLen 100 and srcLen 150, destLen is 100, so only the first 100 bytes
            // are copied, and dest needs that much room from destOffset.
            destLen = Math.Min(srcLen, m_SrcCompLen);
            System.Buffer.BlockCopy(src, srcOffset, dest, destOffset, destLen);
        }

        public override void Uncompress(byte[] src, int srcOffset, int srcLen, byte[] dest, int destOffset, out int destLen)
        {
            destLen = Math.Min(srcLen, m_SrcDecompLen);
            System.Buffer.BlockCopy(src, srcOffset, dest, destOffset, destLen);
        }

        #endregion
    }
}
