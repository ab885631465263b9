/*
 * Walks through the DeliveryAgent and Distributor helpers one after another: an AutoQueue drained
 * through its Enqueued event, an AppTrace file filtered by level, Notifier and ExceptionMgr
 * events, a LargeMemoryPool item, a pooled Order, an AppPerformance counter, a PingLogger file, a
 * process dump and NullCompressor. Each step prints what it observed. Steps that write files pause
 * before the file is read back. ReadShared opens those files with FileShare.ReadWrite so that a
 * file still held open by its writer can be read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RENBEMEX.OMS.DeliveryAgent.Common;
using RENBEMEX.OMS.DeliveryAgent.Formatter;
using RENBEMEX.OMS.Distributor.Common;

namespace Examples
{
    [StructLayout(LayoutKind.Sequential)]
    public class Order : IPoolee
    {
        /// <summary>
        /// The pool list for Order is created with the argument 4, and Main registers the same list
        /// with ObjectPool before taking an Order from it.
        /// </summary>
        public static ObjectPoolList Pool = ObjectPoolList.GetPoolList<Order>(4);
        public int Quantity;
        /// <summary>
        /// Clean resets Quantity, and Dispose hands the object to Pool.Destroy instead of simply
        /// dropping it.
        /// </summary>
        public void Clean() { Quantity = 0; }
        public void Dispose() { Pool.Destroy(this); }
    }

    static class Program
    {
        static void Main()
        {
            // Three items are enqueued below, so the wait ends once the Enqueued handler has run
            // for each of them, or after five seconds.
            var drained = new CountdownEvent(3);
            var queue = new AutoQueue("example", true);
            queue.Enqueued += (s, data) => { Console.WriteLine("AutoQueue drained: " + data); drained.Signal(); };
            queue.Start();
            queue.Enqueue("first"); queue.Enqueue("second"); queue.Enqueue("third");
            drained.Wait(5000);

            string traceFile = Path.Combine(Environment.CurrentDirectory, "logs", "trace.log");
            var trace = new AppTrace(traceFile, TraceLevel.Info);
            trace.WriteLine(TraceLevel.Info, "trace line kept");
            // The trace was created at the Info level, and Verbose is more detailed than Info, so
            // this is the line expected to be left out of the file.
            trace.WriteLine(TraceLevel.Verbose, "trace line dropped");
            Thread.Sleep(300);
            Console.WriteLine("AppTrace file " + traceFile + ": " + ReadShared(traceFile).Trim());

            Notifier.Notification += (s, e) => Console.Write("Notifier event: " + e.Message);
            Notifier.Notify("hello from the notifier");
            ExceptionMgr.RegisterErrorHandler(e => Console.WriteLine("ExceptionMgr handler got: " + e.Message));
            ExceptionMgr.Publish("Example", new InvalidOperationException("something failed"));

            var pool = new LargeMemoryPool(8192, 100);
            ILargeMemoryItem item = pool.GetMemory(100);
            // Copies the eight bytes of a long into the item at offset 0, and ToInt64(0) then
            // reads them back as 123456789.
            item.CopyMemory(BitConverter.GetBytes(123456789L), 0, 8);
            Console.WriteLine("LargeMemoryPool item of capacity " + item.Capacity + " reads back " + item.ToInt64(0));
            item.FreeMemory();
            Console.Write(LargeMemoryPool.ToString());

            ObjectPool.RegisterType<Order>(Order.Pool);
            var order = (Order)Order.Pool.Resurrect();
            order.Quantity = 10;
            order.Dispose();
            Console.WriteLine("ObjectPool: " + Order.Pool);

            var performance = new AppPerformance("ExamplePerformance", new[] { "Orders" });
            performance.Update("Orders", "desk", 41);
            performance.Increment("Orders", "desk");
            Console.WriteLine("AppPerformance counter: " + performance.GetAppPerformanceCounter("Orders", "desk").DataValue);

            string pingFile = Path.Combine(Environment.CurrentDirectory, "logs", "ping.log");
            var ping = new PingLogger(pingFile, 2000, 500);
            ping.Start();
            ping.Add(1, "127.0.0.1");
            Thread.Sleep(1000);
            ping.Stop();
            Thread.Sleep(200);
            // Only the last line of the ping file is printed, which is the entry written most
            // recently before Stop.
            string[] pingLines = ReadShared(pingFile).Trim().Split('\n');
            Console.WriteLine("PingLogger: " + pingLines[pingLines.Length - 1].Trim());

            string dumpFile = Path.Combine(Environment.CurrentDirectory, "logs", "example.dmp");
            ProcessDumpGenerator.GenerateDumpFile(dumpFile);
            Console.WriteLine("Process dump: " + new FileInfo(dumpFile).Length + " bytes");

            byte[] message = Encoding.ASCII.GetBytes("a message longer than the limit");
            byte[] output = new byte[message.Length];
            int length;
            // On return, length holds the number of bytes placed in output, and only that many
            // bytes are printed.
            new NullCompressor(9, 9).Compress(message, 0, message.Length, output, 0, out length);
            Console.WriteLine("NullCompressor: " + Encoding.ASCII.GetString(output, 0, length));

            // Exit ends the process even if background threads are still running.
            Environment.Exit(0);
        }

        static string ReadShared(string path)
        {
            // FileShare.ReadWrite allows the file to be read while its writer still holds it open
            // for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }
}
