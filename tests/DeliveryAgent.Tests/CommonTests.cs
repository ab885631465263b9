/*
 * Tests for the DeliveryAgent common components: the auto-draining queue and statistics, the trace
 * and log writers, Notifier, ExceptionMgr, the large memory pool, the object pool, performance
 * counters, CustomLock, ping logging, dump generation and NullCompressor. Each test builds its own
 * instances and asserts the observable behaviour. The Files helper gives each test a fresh temp
 * directory. It also reads log files while a writer may still hold them open, polling where the
 * tests do not expect output to appear synchronously. Parallel execution is disabled for the
 * assembly because tests touch static state such as Notifier.Notification, ExceptionMgr handlers,
 * AppPerformance.Enabled and the logs folder under the current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using RENBEMEX.OMS.DeliveryAgent.Common;
using RENBEMEX.OMS.DeliveryAgent.Formatter;
using RENBEMEX.OMS.Distributor.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeliveryAgent.Tests
{
    static class Files
    {
        public static string Temp(string name)
        {
            // A new GUID-named directory per call means two tests using the same file name never
            // share a file, and no cleanup between runs is needed.
            string dir = Path.Combine(Path.GetTempPath(), "deliveryagent-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        public static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets this open succeed while a logger still has the file open
            // for writing; a plain File.ReadAllText could fail with a sharing violation.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms (about 5 seconds) until the text shows up, and returns
        /// whatever was last read even on timeout, so the caller's Contains assertion fails and
        /// shows the actual content.
        /// </summary>
        public static string WaitFor(string path, string text)
        {
            string content = "";
            for (int i = 0; i < 100 && !content.Contains(text); i++)
            {
                Thread.Sleep(50);
                // IOException is ignored because the file may not exist yet or may be briefly
                // locked; the next pass retries.
                try { content = ReadShared(path); } catch (IOException) { }
            }
            return content;
        }
    }

    public class AutoQueueTests
    {
        [Fact]
        public void DrainsInOrderAndGoesOnAfterAThrowingHandler()
        {
            var queue = new AutoQueue("ordered", true);
            var seen = new List<object>();
            var done = new ManualResetEvent(false);
            // Item 2 throws inside the handler, so the expected sequence {1, 3, 4} shows the queue
            // keeps draining in order after a handler failure. Item 4 signals completion.
            queue.Enqueued += (sender, data) =>
            {
                if ((int)data == 2) throw new InvalidOperationException("handler fails");
                seen.Add(data);
                if ((int)data == 4) done.Set();
            };
            queue.Start();
            for (int i = 1; i <= 4; i++) queue.Enqueue(i);

            Assert.True(done.WaitOne(5000));
            Assert.Equal(new object[] { 1, 3, 4 }, seen);
        }

        [Fact]
        public void CallersDequeueDoesNotStopTheDrainThread()
        {
            var queue = new AutoQueue("shared", true);
            var last = new ManualResetEvent(false);
            queue.Enqueued += (sender, data) => { if ((int)data == -1) last.Set(); };
            queue.Start();
            bool enqueuing = true;
            // A second thread calls Dequeue concurrently while 300000 items are enqueued; the
            // final -1 must still reach the Enqueued handler within 5 seconds, proving the
            // competing Dequeue calls did not stop the drain thread.
            var taker = new Thread(() => { while (enqueuing) queue.Dequeue(); });
            taker.Start();
            for (int i = 0; i < 300000; i++) queue.Enqueue(i);
            enqueuing = false;
            taker.Join();
            queue.Enqueue(-1);
            Assert.True(last.WaitOne(5000));
        }

        [Fact]
        public void WithoutSubscriberItemsAreDropped()
        {
            // No subscriber and no Start: the test expects the enqueued item not to be retained,
            // so Count is 0 and Dequeue returns null.
            var queue = new AutoQueue("nobody", true);
            queue.Enqueue("lost");
            Assert.Equal(0, queue.Count);
            Assert.Null(queue.Dequeue());
        }

        [Fact]
        public void AutoStatisticsClearsOnItsInterval()
        {
            // Both use a 100 ms interval; only the one created with true is expected to reset. The
            // 50 ms sleep offsets the write from the timer start, and the 400 ms sleep covers
            // several intervals after the value is set.
            var cleared = new AutoStatistics("cleared", 100, true);
            var kept = new AutoStatistics("kept", 100, false);
            Thread.Sleep(50);
            cleared.SetValue(7);
            kept.SetValue(7);
            Thread.Sleep(400);
            // Interlocked.Read gives an atomic read of the 64-bit field, which the clearing timer
            // may write from another thread.
            Assert.Equal(0, Interlocked.Read(ref cleared.Value));
            Assert.Equal(7, kept.Value);
        }
    }

    public class LoggingTests
    {
        [Fact]
        public void AppTraceFiltersByLevel()
        {
            string file = Files.Temp("trace.log");
            // With the Warning level, the Verbose line must be filtered out and the Error line
            // kept. Write has no level argument and is expected to be written regardless.
            var trace = new AppTrace(file, TraceLevel.Warning);
            trace.WriteLine(TraceLevel.Verbose, "too-detailed");
            trace.WriteLine(TraceLevel.Error, "an-error");
            trace.Write("always");

            string content = Files.WaitFor(file, "always");
            Assert.Contains("an-error", content);
            Assert.DoesNotContain("too-detailed", content);
            // Each line is expected to start with a day-month-year time stamp with milliseconds,
            // followed by " : " and the text.
            Assert.Matches(new Regex(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\.\d{3} : an-error"), content);

            trace.Write("last before dispose");
            // The line written just before Dispose must still reach the file, so Dispose is
            // expected to flush pending output.
            trace.Dispose();
            Assert.Contains("last before dispose", Files.WaitFor(file, "last before dispose"));
        }

        [Fact]
        public void AppTraceOffWritesNothing()
        {
            string file = Files.Temp("off.log");
            var trace = new AppTrace(file, TraceLevel.Off);
            trace.WriteLine(TraceLevel.Error, "dropped");
            // At level Off nothing is written, so the file is never even created.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void LoggerAppendsStampedLinesAndFileexTruncates()
        {
            string file = Files.Temp("logger.log");
            // Two separate Logger instances on one path: the file must hold both lines, so each
            // instance appends, and each line is a time stamp, "|" and the text.
            new Logger(file).WriteLine("first");
            new Logger(file).WriteLine("second");
            string[] lines = Files.ReadShared(file).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\.\d{3}\|second$", lines[1]);

            // The "sub" directory does not exist yet, so Fileex is expected to create it. The
            // second instance writes "new" over "old text" and leaves only "new", so opening
            // truncates.
            string other = Path.Combine(Path.GetDirectoryName(file), "sub", "fileex.txt");
            var f = new Fileex(other);
            f.Write("old text");
            f.Close();
            f = new Fileex(other);
            f.Write("new");
            f.Close();
            Assert.Equal("new", File.ReadAllText(other));
        }

        [Fact]
        public void NotifierRaisesTheEventAndWritesTheLogs()
        {
            var messages = new List<string>();
            // Notifier.Notification is static; the handler is removed in the finally block so it
            // cannot collect messages from other tests.
            NotificationEventHandler handler = (sender, e) => messages.Add(e.Message);
            Notifier.Notification += handler;
            try
            {
                // The GUID makes this message unique to this run.
                Notifier.Notify("notify-" + Guid.NewGuid());
                Notifier.NotifyLogOnly("logonly-marker");
                Notifier.NotifyError("error-marker");
            }
            finally
            {
                Notifier.Notification -= handler;
            }

            // Only Notify and NotifyError raise the event; NotifyLogOnly just writes Logs.txt. The
            // error message arrives second and ends with a newline.
            Assert.Equal(2, messages.Count);
            Assert.EndsWith("error-marker" + Environment.NewLine, messages[1]);
            string logs = Files.ReadShared(Path.Combine(Environment.CurrentDirectory, "logs", "Logs.txt"));
            Assert.Contains("logonly-marker", logs);
            // Error logs are matched by the Error*.log pattern rather than a fixed name, and any
            // one of them containing the marker satisfies the test.
            Assert.Contains(Directory.GetFiles(Path.Combine(Environment.CurrentDirectory, "logs"), "Error*.log"),
                path => Files.ReadShared(path).Contains("error-marker"));
        }
    }

    public class ExceptionMgrTests
    {
        /// <summary>
        /// Static because the handler is registered once in the static constructor and must outlive
        /// each test instance; every test clears it first.
        /// </summary>
        static readonly List<Exception> Raised = new List<Exception>();

        static ExceptionMgrTests()
        {
            ExceptionMgr.RegisterErrorHandler(e => Raised.Add(e));
        }

        [Fact]
        public void OnlyTheOverloadWithoutSourceSkipsTheHandlers()
        {
            Raised.Clear();
            var error = new InvalidOperationException("failed");
            ExceptionMgr.Publish("message only");
            ExceptionMgr.Publish("source", error);
            ExceptionMgr.Publish(typeof(ExceptionMgrTests), error);
            ExceptionMgr.Publish(typeof(ExceptionMgrTests).GetMethod("OnlyTheOverloadWithoutSourceSkipsTheHandlers"), error);
            ExceptionMgr.Publish(error);

            // Five publishes but four raises: the string-only call raises an exception carrying
            // that message, the source, type and method overloads pass the same exception through,
            // and Publish(error) alone raises nothing.
            Assert.Equal(4, Raised.Count);
            Assert.Equal("message only", Raised[0].Message);
            Assert.All(Raised.Skip(1), e => Assert.Same(error, e));
        }

        [Fact]
        public void PublishStringWalksTheInnerExceptions()
        {
            string text = ExceptionMgr.GetPublishString(new Exception("outer", new Exception("inner")));
            Assert.Contains("outer", text);
            Assert.Contains("inner", text);
            // The walk through inner exceptions must end with the "No inner Exceptions" marker
            // after the innermost one.
            Assert.EndsWith("No inner Exceptions", text);
        }
    }

    public class LargeMemoryPoolTests
    {
        [Fact]
        public void ItemIsWrittenReadAndFreed()
        {
            var pool = new LargeMemoryPool(64, 4);
            ILargeMemoryItem item = pool.GetMemory(16);
            // BitConverter uses machine byte order, and ToInt32 must read back the same four bytes
            // as the same value.
            item.CopyMemory(BitConverter.GetBytes(0x01020304), 0, 4);
            Assert.Equal(0x01020304, item.ToInt32(0));
            byte[] copy = new byte[4];
            item.CopyMemoryTo(copy, 0, 4);
            Assert.Equal(BitConverter.GetBytes(0x01020304), copy);
            item.FreeMemory();
            // After FreeMemory the item reports length 0.
            Assert.Equal(0, item.Length);
        }

        [Fact]
        public void PoolOf100Items8192BytesHolds110BeforeGrowing()
        {
            var pool = new LargeMemoryPool(8192, 100);
            // The test expects 10 backing arrays to start with. 110 full-size requests must fit in
            // them, and request 111 (even of 1 byte) doubles the count to 20.
            Assert.Equal(10, pool.ByteArrayList.Count);
            for (int i = 0; i < 110; i++) pool.GetMemory(8192);
            Assert.Equal(10, pool.ByteArrayList.Count);
            pool.GetMemory(1);
            Assert.Equal(20, pool.ByteArrayList.Count);
        }

        [Fact]
        public void OversizeRequestGetsItsOwnArray()
        {
            var pool = new LargeMemoryPool(64, 4);
            // A 1000-byte request exceeds the 64-byte block size, so the item gets an array of
            // exactly 1000 bytes, and setting a length past its capacity throws.
            ILargeMemoryItem item = pool.GetMemory(1000);
            Assert.Equal(1000, item.Capacity);
            Assert.Equal(1000, item.Data.Length);
            Assert.Throws<IndexOutOfRangeException>(() => item.SetLength(1001));

            pool.GetMemory(64);
            ILargeMemoryItem small = pool.GetMemory(64);
            item.SetLength(100);
            // The oversize item now holds 100 bytes, which cannot fit into a 64-byte item, so the
            // copy throws rather than truncating.
            Assert.Throws<IndexOutOfRangeException>(() => small.CopyTCPData((ITCPData)item));
        }

        [Fact]
        public void ReadersAreBoundedByLength()
        {
            var pool = new LargeMemoryPool(64, 4);
            ILargeMemoryItem first = pool.GetMemory(64);
            first.CopyMemory(new byte[] { 1, 2, 3, 4, 5, 0x42 }, 0, 6);

            // The reads are bounded by the 6 written bytes, not by the 64-byte capacity.
            // ToInt32(2) takes bytes 03 04 05 42 in little-endian order, giving 0x42050403.
            // ToInt32(3) would need index 6, past the length. ToChar(4) reads 05 42 as 0x4205,
            // while ToChar(5), an 8-byte read and a 7-byte copy all overrun.
            Assert.Equal(0x42050403, first.ToInt32(2));
            Assert.Throws<IndexOutOfRangeException>(() => first.ToInt32(3));
            Assert.Equal((char)0x4205, first.ToChar(4));
            Assert.Throws<IndexOutOfRangeException>(() => first.ToChar(5));
            Assert.Throws<IndexOutOfRangeException>(() => first.ToInt64(0));
            Assert.Throws<IndexOutOfRangeException>(() => first.CopyMemoryTo(new byte[8], 0, 7));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class Poolee : IPoolee
    {
        /// <summary>
        /// Pool list created by GetPoolList with an argument of 2, shared by all Poolee instances;
        /// Dispose returns an instance to it.
        /// </summary>
        public static ObjectPoolList List = ObjectPoolList.GetPoolList<Poolee>(2);
        public int Value;

        public void Clean()
        {
            // Resets state so a resurrected instance starts from zero; the test checks Value is 0
            // after Dispose.
            Value = 0;
        }

        public void Dispose()
        {
            List.Destroy(this);
        }
    }

    public class ObjectPoolTests
    {
        [Fact]
        public void RegisteredTypeIsResurrectedCleanAndRegisteredOnce()
        {
            // A second registration of the same type must throw.
            ObjectPool.RegisterType<Poolee>(Poolee.List);
            Assert.Throws<Exception>(() => ObjectPool.RegisterType<Poolee>(Poolee.List));

            var poolee = (Poolee)Poolee.List.Resurrect();
            poolee.Value = 5;
            poolee.Dispose();
            // Dispose routed through Destroy is expected to clean the instance, so the value set
            // before is gone.
            Assert.Equal(0, poolee.Value);
            // The ToString text must report the counts shown; only this fragment is checked, not
            // the whole string.
            Assert.Contains("C count- 2 | D count- 2 |Q Count- 2 |L count- 2", Poolee.List.ToString());
        }
    }

    public class AppPerformanceTests
    {
        [Fact]
        public void CounterIsUpdatedIncrementedAndReadBack()
        {
            var performance = new AppPerformance("DeliveryAgentTests", new[] { "Hits" });
            performance.Update("Hits", "a", 5);
            IAppPerformanceCounter counter = performance.GetAppPerformanceCounter("Hits", "a");
            Assert.Equal(5, counter.DataValue);
            performance.Increment("Hits", "a");
            performance.Update("Hits", "a");
            // 5 from the explicit Update, plus one from Increment and one from the Update without
            // a value, gives 7.
            Assert.Equal(7, counter.DataValue);

            // Enabled is static, so it is restored in finally; while it is false, updates must
            // leave the counter at 7.
            AppPerformance.Enabled = false;
            try
            {
                performance.Update("Hits", "a", 100);
                Assert.Equal(7, counter.DataValue);
            }
            finally
            {
                AppPerformance.Enabled = true;
            }
        }
    }

    public class CustomLockTests
    {
        [Fact]
        public void LockExcludesOtherThreadsUntilDisposed()
        {
            var customLock = new CustomLock();
            var entered = new ManualResetEvent(false);
            // The other thread asks for WriteLock while this thread holds Lock; it must still be
            // blocked after 200 ms and get in within 2 seconds once the using block releases the
            // lock.
            var other = new Thread(() => { using (customLock.WriteLock()) entered.Set(); });
            using (customLock.Lock())
            {
                other.Start();
                Assert.False(entered.WaitOne(200));
            }
            Assert.True(entered.WaitOne(2000));
        }
    }

    public class PingAndDumpTests
    {
        [Fact]
        public void PingLoggerLogsAReplyFromLoopback()
        {
            string file = Files.Temp("ping.log");
            var logger = new PingLogger(file, 2000, 100);
            logger.Start();
            // The file length is taken after Start so that waiting for growth past it detects the
            // first logged reply rather than what Start itself wrote.
            long header = new FileInfo(file).Length;
            logger.Add(1, "127.0.0.1");
            for (int i = 0; i < 50 && new FileInfo(file).Length == header; i++) Thread.Sleep(100);
            logger.Stop();
            string content = Files.WaitFor(file, "Reply From");
            // Id 1 given to Add is expected in parentheses after the address in the reply line.
            Assert.Contains("Reply From 127.0.0.1(1), bytes=", content);
        }

        [Fact]
        public void DumpFileHasContent()
        {
            string file = Files.Temp("process.dmp");
            ProcessDumpGenerator.GenerateDumpFile(file);
            Assert.True(new FileInfo(file).Length > 0);
        }
    }

    public class NullCompressorTests
    {
        [Fact]
        public void CopiesUpToTheLimit()
        {
            AbstractCompressor compressor = new NullCompressor(64, 8);
            byte[] src = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            byte[] dest = new byte[100];
            // The compressor copies at most 64 bytes of the 100 offered. Because src[i] is i,
            // dest[0] holding 10 after Uncompress from offset 10 shows a plain copy, capped at 8
            // bytes.
            compressor.Compress(src, 0, 100, dest, 0, out int length);
            Assert.Equal(64, length);
            Assert.Equal(src.Take(64), dest.Take(64));
            compressor.Uncompress(src, 10, 20, dest, 0, out length);
            Assert.Equal(8, length);
            Assert.Equal(10, dest[0]);
        }
    }
}
