using System;

namespace RENBEMEX.OMS.DeliveryAgent.Common
{
    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public enum PerformanceCategoryType
    {
        TECHNICAL,
        BUSINESS
    }

    public enum LargeMemoryState
    {
        Free,
        Owned
    }

    public interface IAppPerformanceCounter
    {
        long DataValue { get; set; }
    }

    /// <summary>
    /// Data that can copy itself into a byte array.
    /// </summary>
    public interface ITCPData
    {
        int Length { get; }
        int CopyData(byte[] data, int destOffset);
    }

    /// <summary>
    /// An item handed out by LargeMemoryPool.GetMemory.
    /// </summary>
    public interface ILargeMemoryItem
    {
        byte[] Data { get; }
        object UserObject { get; set; }
        int Start { get; }
        int Length { get; }
        int Capacity { get; }
        void SetLength(int len);
        void FreeMemory();
        void CopyMemory(byte[] src, int srcOffset, int srcLen);
        void CopyMemoryTo(byte[] dest, int destOffset, int srcLen);
        Int16 ToInt16(int offset);
        Int32 ToInt32(int offset);
        Int64 ToInt64(int offset);
        char ToChar(int offset);
        Double ToDouble(int offset);
        string ToBString(int offset, int length);
        UInt16 ToUInt16(int offset);
        UInt32 ToUInt32(int offset);
        UInt64 ToUInt64(int offset);
        int CopyData(byte[] data, int destOffset);
        int CopyTCPData(ITCPData data);
    }

    /// <summary>
    /// An object kept by ObjectPoolList: Clean resets it before reuse, Dispose hands it back.
    /// </summary>
    public interface IPoolee
    {
        void Clean();
        void Dispose();
    }
}
