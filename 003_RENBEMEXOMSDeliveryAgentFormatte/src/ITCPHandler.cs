/*
 * Defines compression choices and a callback contract for receiving message batches, reporting
 * errors and closing.
 */
using System;

namespace RENBEMEX.OMS.DeliveryAgent.Formatter
{
    public enum CompressionType
    {
        None,
        LZO,
        XCEED
    }

    public interface ITCPHandler
    {
        void OnReceive(object[] messages);
        void ErrorOccured(Exception e);
        void Close();

    }
}
