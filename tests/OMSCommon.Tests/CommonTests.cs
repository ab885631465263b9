/*
 * Tests the OMS common library: ThreadFactory tracking, the dictionary, list and sorted stores
 * from StoreFactory, FixedDictStore, MultiBoolean, CustomRWLock, TextSerializer, TraceLog and
 * ExceptionMgr, including its dump-file and error-dialog paths. Keyed, Slot and Row are fixtures:
 * Keyed compares by an int key against another Keyed or a bare key, Slot gives key-only equality,
 * and Row maps text columns by ColumnUsage index. Parallel execution is disabled because
 * ExceptionMgr handlers and the dump files in the current directory are shared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RENBEMEX.OMS.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OMSCommon.Tests
{
    public class ThreadFactoryTests
    {
        [Fact]
        public void DetailsShowNameAndStateAndFreeThreadUntracks()
        {
            var factory = new ThreadFactory();
            Thread worker = factory.GetNewThread(() => Thread.Sleep(Timeout.Infinite), "Feed");
            // A null delegate gives null rather than a thread.
            Assert.Null(factory.GetNewThread(null, "Feed"));
            // Details for a tracked thread list an index, the thread name with "_Background"
            // appended and its state; the name is read back from the thread instead of assumed.
            Assert.Equal("Thread0: " + worker.Name + "_Background, Unstarted", factory.GetThreadDetails().Single());

            worker.Start();
            // The worker sleeps forever, so Join succeeding within 5 seconds shows FreeThread ends
            // the thread as well as dropping it from the details.
            factory.FreeThread(worker);
            Assert.True(worker.Join(5000));
            Assert.Empty(factory.GetThreadDetails());
        }

        [Fact]
        public void DisposeAbortsTrackedThreads()
        {
            var factory = new ThreadFactory();
            Thread worker = factory.GetNewThread(() => Thread.Sleep(Timeout.Infinite), "Worker");
            worker.Start();
            // The worker never finishes on its own; Dispose must end it so Join returns, and must
            // set IsDisposed.
            factory.Dispose();
            Assert.True(worker.Join(5000));
            Assert.True(factory.IsDisposed);
        }
    }

    public class Keyed : IComparableItem
    {
        public int Key;
        public string Value;

        public Keyed(int key, string value)
        {
            Key = key;
            Value = value;
        }

        public int KeyEquals(object key)
        {
            return CompareTo(key);
        }

        /// <summary>
        /// Accepts either another Keyed or a boxed int key; any other argument fails the cast with
        /// InvalidCastException. Example: a Keyed with Key 2 compared to 3 returns a negative
        /// number.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Key.CompareTo(obj is Keyed ? ((Keyed)obj).Key : (int)obj);
        }
    }

    public class Slot : ItemKeyComparer
    {
        public int Key;
        public string Value;

        /// <summary>
        /// Equality and hash depend only on Key, so a Slot built with just a Key finds or replaces
        /// an entry with the same Key whatever its Value.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Slot && ((Slot)obj).Key == Key;
        }

        public override int GetHashCode()
        {
            return Key;
        }
    }

    public class StoreTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DictStoresKeepTheirType(bool synchronized)
        {
            foreach (IStoreDict store in new[] { StoreFactory.CreateDictStore("d", synchronized, typeof(string)), StoreFactory.CreateHybridDictStore("h", synchronized, 3, typeof(string)) })
            {
                store.Add(1, "one");
                store[2] = "two";
                Assert.Equal("two", store.Get(2));
                Assert.IsType<string[]>(store.GetItemList());
                store.Remove(1);
                Assert.False(store.Contains(1));
                // The test expects Name to report the item count ("1 items" after one removal)
                // rather than the name passed to the factory.
                Assert.Equal("1 items", store.Name);
                store.Clear();
                Assert.Equal(0, store.Count());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ListStoresAddInComparerOrder(bool synchronized)
        {
            IStoreList list = StoreFactory.CreateListStore("l", synchronized, 4, typeof(string));
            // Adding with a comparer inserts in sorted order, so "c", "a", "b" come back as a, b,
            // c. GetItemList(1) starts at index 1, and Search finds "c" at index 2.
            foreach (string s in new[] { "c", "a", "b" }) list.Add(s, StringComparer.Ordinal);
            Assert.Equal(new[] { "a", "b", "c" }, list.GetItemList());
            Assert.Equal(new[] { "b", "c" }, list.GetItemList(1));
            Assert.Equal(2, list.Search("c", StringComparer.Ordinal));
            Assert.Throws<ArgumentNullException>(() => list.Add(null));

            IStoreList copy = StoreFactory.CreateListStore("c", synchronized, typeof(string), new[] { "x" });
            copy.CopyFrom(list);
            // CopyFrom appends the source items after the existing "x" instead of merging by
            // order.
            Assert.Equal(new[] { "x", "a", "b", "c" }, copy.GetItemList());
            IStoreList untyped = StoreFactory.CreateListStore("o", synchronized, 1);
            untyped.Add(1);
            // Without an element type the item list comes back as object[].
            Assert.Equal(new object[] { 1 }, untyped.GetItemList());
        }

        [Fact]
        public void BinarySortedListKeepsOrderAndRemoves()
        {
            ISortedList list = StoreFactory.CreateBinarySortedList("s", false, 4);
            foreach (int i in new[] { 5, 1, 3, 3, 9 }) list.Add(i);
            Assert.Equal(new[] { 1, 3, 3, 5, 9 }, list.GetItemList().Cast<int>());
            // Duplicates are kept; removing 3 returns the index of whichever copy was removed (1
            // or 2), and a missing value returns -1.
            Assert.InRange(list.Remove(3), 1, 2);
            Assert.Equal(new[] { 1, 3, 5, 9 }, list.GetItemList().Cast<int>());
            Assert.Equal(-1, list.Remove(4));
            // An index past the last item gives null rather than throwing.
            Assert.Null(list[10]);
            Assert.Equal("4 items", list.Name);

            ((BinarySortedList)list).Sort(Comparer<int>.Create((x, y) => y.CompareTo(x)));
            // After Sort with a descending comparer, the next Add follows that order, so 4 lands
            // between 5 and 3.
            list.Add(4);
            Assert.Equal(new[] { 9, 5, 4, 3, 1 }, list.GetItemList().Cast<int>());
        }

        [Fact]
        public void SortedItemStoreOrdersByComparerObject()
        {
            SortedItemStore store = StoreFactory.CreateSortedItemStore("items", false, 4, typeof(ItemHolder));
            store.Add("late", 30);
            store.Add("early", 10);
            store.Add("middle", 20);
            // Items are ordered by the second argument to Add, so 10, 20, 30 give early, middle,
            // late whatever the insert order.
            Assert.Equal(new[] { "early", "middle", "late" }, store.GetItemList().Cast<ItemHolder>().Select(h => h.Item));
            Assert.Null(store[3]);
        }

        [Fact]
        public void SortedDictStoreGetsAllOfAKeyAndRemoves()
        {
            ISortedKeyList store = StoreFactory.CreateSortedDictStore("sorted", 4);
            store.Add(2, new Keyed(2, "b1"));
            store.Add(1, new Keyed(1, "a"));
            store.Add(2, new Keyed(2, "b2"));
            store.Add(3, new Keyed(3, "c"));
            store.Add(2, new Keyed(2, "b3"));
            // Duplicate keys are all kept, grouped in key order. GetAll returns every item with
            // the key (three for 2), and Remove(2) takes out only one of them.
            Assert.Equal(new[] { 1, 2, 2, 2, 3 }, store.GetItemList().Cast<Keyed>().Select(k => k.Key));
            Assert.Equal(3, store.GetAll(2).Length);
            Assert.Empty(store.GetAll(7));
            store.Remove(2);
            Assert.Equal(2, store.GetAll(2).Length);
            Assert.False(store.Contains(7));
        }

        [Fact]
        public void ArrayDictStoreReplacesByKey()
        {
            IStoreDict store = StoreFactory.CreateArrayDictStore("array", 4, typeof(Keyed));
            store[1] = new Keyed(1, "first");
            // Setting the same key again replaces the entry, so the count stays 2 and key 1
            // returns "second".
            store[1] = new Keyed(1, "second");
            store[2] = new Keyed(2, "other");
            Assert.Equal(2, store.Count());
            Assert.Equal("second", ((Keyed)store.Get(1)).Value);
            // A value that is not a Keyed is rejected with InvalidCastException.
            Assert.Throws<InvalidCastException>(() => store[3] = "not an item");
        }

        [Fact]
        public void FixedDictStoreFillsReplacesAndFrees()
        {
            var store = new FixedDictStore("fixed", typeof(Slot), 2);
            store.add(new Slot { Key = 1, Value = "a" });
            store.add(new Slot { Key = 2, Value = "b" });
            // With two slots, a third add with an existing Key replaces that entry. A new Key is
            // refused with an Exception until Remove frees a slot.
            store.add(new Slot { Key = 1, Value = "c" });
            Assert.Equal("c", ((Slot)store.Get(new Slot { Key = 1 })).Value);
            Assert.Throws<Exception>(() => store.add(new Slot { Key = 3 }));
            store.Remove(new Slot { Key = 2 });
            store.add(new Slot { Key = 3, Value = "d" });
            Assert.Equal("d", ((Slot)store.Get(new Slot { Key = 3 })).Value);
        }

        [Fact]
        public void MultiBooleanIsAllTrueOnlyWhenEverySlotIs()
        {
            var flags = new MultiBoolean(2);
            // SetItemName returns the index given to the name. Here it is not 1, so Set(1, true)
            // fills the remaining slot, and only then is IsAllTrue true.
            int first = flags.SetItemName("first");
            flags.Set("first", true);
            Assert.False(flags.IsAllTrue);
            flags.Set(1, true);
            Assert.True(flags.IsAllTrue && flags.Get(first));
        }

        [Fact]
        public void CustomRWLockSharesReadersAndExcludesWriters()
        {
            var rwLock = new CustomRWLock();
            rwLock.AcquireReaderLock();
            // Another thread takes a second read lock while this thread holds one, so readers
            // share and the Join must succeed.
            var reader = new Thread(() => { rwLock.AcquireReaderLock(1000); rwLock.ReleaseReaderLock(); });
            reader.Start();
            Assert.True(reader.Join(2000));
            Exception writerError = null;
            // A writer with a 200 ms timeout must fail with ApplicationException while the read
            // lock is held; the exception is caught on the writer thread and checked here.
            var writer = new Thread(() => { try { rwLock.AcquireWriterLock(200); } catch (Exception e) { writerError = e; } });
            writer.Start();
            writer.Join();
            Assert.IsType<ApplicationException>(writerError);
            rwLock.ReleaseReaderLock();
        }
    }

    public class Row
    {
        /// <summary>
        /// ColumnIndex maps text columns to properties: column 0 is Price and column 1 is Quantity,
        /// whatever the declaration order.
        /// </summary>
        [ColumnUsage(ColumnIndex = 1)]
        public int Quantity { get; set; }

        [ColumnUsage(ColumnIndex = 0)]
        public double Price { get; set; }
    }

    public class TextAndTraceTests
    {
        [Fact]
        public void TextSerializerReadsColumnsAndSkipsBlankLines()
        {
            // Each character of ",;" is a separator, so both data lines parse. The blank line
            // yields no row, leaving 2 rows; the second has Price 2.5 and Quantity 20.
            var rows = (ArrayList)new TextSerializer().Deserialize(new StringReader("1.5,10\n\n2.5;20\n"), typeof(Row), ",;");
            Assert.Equal(2, rows.Count);
            Assert.Equal(20, ((Row)rows[1]).Quantity);
            Assert.Equal(2.5, ((Row)rows[1]).Price);
        }

        [Fact]
        public void TraceLogWritesLinesToItsFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "omscommon-tests", Guid.NewGuid() + ".log");
            var log = new TraceLog();
            // With no file name set yet this line is not written, and neither is the one after
            // Dispose; the file holds only the two lines between.
            log.WriteLog("before a file");
            log.LogFileName = file;
            log.WriteLog("plain");
            // A stamped line is prefixed with hours, minutes, seconds and milliseconds, as
            // "14:05:09.007 : ".
            log.WriteLog(new DateTime(2020, 1, 1, 14, 5, 9, 7), "stamped");
            log.Dispose();
            log.WriteLog("after dispose");
            Assert.Equal(new[] { "plain", "14:05:09.007 : stamped" }, File.ReadAllLines(file));
        }
    }

    public class ExceptionMgrTests
    {
        [Fact]
        public void EveryPublishRaisesTheHandlersUntilUnregistered()
        {
            var raised = new ArrayList();
            ExceptionMgr.ErrorOccuredHandler handler = e => raised.Add(e);
            ExceptionMgr.RegisterErrorHandler(handler);
            var error = new InvalidOperationException("failed", new Exception("inner cause"));
            ExceptionMgr.Publish("message");
            ExceptionMgr.Publish("source", error);
            ExceptionMgr.Publish(error);
            ExceptionMgr.Publish(typeof(ExceptionMgrTests), error);
            ExceptionMgr.Publish(typeof(ExceptionMgrTests).GetMethod("EveryPublishRaisesTheHandlersUntilUnregistered"), error);
            ExceptionMgr.UnRegisterErrorHandler(handler);
            ExceptionMgr.Publish("not seen");

            // Unlike the DeliveryAgent ExceptionMgr, all five overloads raise the handler here.
            // After unregistering, the last publish raises nothing.
            Assert.Equal(5, raised.Count);
            // The message must contain "Inner Exception", a newline and the inner exception's
            // message.
            Assert.Contains("Inner Exception " + Environment.NewLine + "inner cause", ExceptionMgr.GetExceptionMessage(error));
        }

        [Fact]
        public void DumpFileIsClosedOnReturn()
        {
            string file = Path.Combine(Path.GetTempPath(), "omscommon-tests", Guid.NewGuid() + ".dmp");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Assert.True(ExceptionMgr.GenerateDumpFile(file));
            // Opening with FileShare.None throws if any handle to the dump is still open, so
            // success shows GenerateDumpFile closed the file.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void DialogShowsTheErrorAndOkWritesADump()
        {
            string shown = null;
            // A Windows Forms timer ticks on this thread only while a message loop runs, such as
            // that of a dialog shown inside PublishAndDumpError. The tick reads the dialog's
            // single TextBox and clicks its OK button, which lets the call return.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is frmDumpError)
                    {
                        timer.Stop();
                        shown = form.Controls.OfType<TextBox>().Single().Text;
                        form.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                        return;
                    }
                }
            };
            // Dump files already present are recorded so only new, non-empty dumps count. The poll
            // waits up to 50 times 100 ms for one to appear.
            string[] before = Directory.GetFiles(Environment.CurrentDirectory, "Dump*.dmp");
            timer.Start();
            ExceptionMgr.PublishAndDumpError("disk full", new IOException("no space"));

            // The dialog text starts with the error message, then a stack trace heading.
            Assert.StartsWith("Error: disk full" + Environment.NewLine + "Stack Trace:", shown);
            string[] dumps = new string[0];
            for (int i = 0; i < 50 && dumps.Length == 0; i++)
            {
                Thread.Sleep(100);
                dumps = Directory.GetFiles(Environment.CurrentDirectory, "Dump*.dmp").Except(before).Where(f => new FileInfo(f).Length > 0).ToArray();
            }
            Assert.NotEmpty(dumps);
        }
    }
}
