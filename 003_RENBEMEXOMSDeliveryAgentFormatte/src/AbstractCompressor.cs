using System;

namespace RENBEMEX.OMS.DeliveryAgent.Formatter
{
    /// <summary>
    /// Base of the formatter's compressors: each works on a slice of src and writes into dest.
    /// </summary>
    public abstract class AbstractCompressor
    {
        public abstract void Compress(byte[] src, int srcOffset, int srcLen, byte[] dest, int destOffset, out int destLen);

        public abstract void Uncompress(byte[] src, int srcOffset, int srcLen, byte[] dest, int destOffset, out int destLen);
    }
}
