/*
 * Exercises the OMS common data source and its helpers. Trade is the row type, TradeComparer
 * orders Trades by one property through reflection, and TradeList is a ListDataSource kept sorted
 * by Price. Main adds trades, re-sorts them, filters, searches, aggregates and copies them, then
 * tries the store factory, ThreadFactory, TextSerializer, TraceLog and ExceptionMgr.
 * PublishAndDumpError runs only when a command-line argument is given, and after it the Dump*.dmp
 * files in the current directory are listed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using RENBEMEX.OMS.Common;
using RENBEMEX.OMS.CustomDataSource;

namespace Examples
{
    public class Trade
    {
        [PropertyUsage(true, 0)]
        public string Symbol { get; set; }

        [PropertyUsage(true, 1)]
        public double Price { get; set; }

        /// <summary>
        /// TextSerializer fills Quantity from column index 1, which in the rows parsed below holds
        /// 100 and 250.
        /// </summary>
        [ColumnUsage(ColumnIndex = 1)]
        public int Quantity { get; set; }

        public override string ToString()
        {
            return Symbol + "@" + Price;
        }
    }

    public class TradeComparer : PropertyComparer
    {
        public TradeComparer(string property) : base(typeof(Trade), property) { }
        /// <summary>
        /// The value read from x must implement IComparable, because it is cast before CompareTo is
        /// called.
        /// </summary>
        public override int CompareResult(object x, object y) { return ((IComparable)Property.GetValue(x)).CompareTo(Property.GetValue(y)); }
        /// <summary>
        /// Returns a new comparer on the same property name.
        /// </summary>
        public override PropertyComparer CreateInstance() { return new TradeComparer(Property.Name); }
    }

    public class TradeList : ListDataSource
    {
        public TradeList() : base("trades", DataSourceBehaviour.ISSorted, typeof(Trade), new TradeComparer("Price")) { }
        /// <summary>
        /// A data reader yields an empty list here, while another ListDataSource has all of its
        /// items copied.
        /// </summary>
        protected override ArrayList BuildData(IDataReader dataReader) { return new ArrayList(); }
        protected override ArrayList BuildData(ListDataSource dataSource) { return new ArrayList(dataSource.ToArray()); }
        public override ICustomDataSource CreateInstance() { return new TradeList(); }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var trades = new TradeList();
            foreach (var t in new[] { new Trade { Symbol = "IBM", Price = 120 }, new Trade { Symbol = "ACME", Price = 15.5 }, new Trade { Symbol = "XYZ", Price = 64 } })
                trades.Add(t);
            Console.WriteLine("Added, kept sorted by price: " + string.Join(", ", trades.Cast<Trade>()));
            trades.ApplySort("Symbol", ListSortDirection.Descending);
            Console.WriteLine("Sorted by symbol, descending: " + string.Join(", ", trades.Cast<Trade>()));
            // The filter text refers to the current item and to the extra arguments as values.
            // Here values[0] is 50.0, which leaves the trades priced 64 and 120.
            trades.ApplyFilter("item.Price > (double)values[0]", 50.0);
            Console.WriteLine("Filtered to price > 50: " + string.Join(", ", trades.Cast<Trade>()));
            Console.WriteLine("Find XYZ: index " + trades.Find("Symbol", "XYZ"));
            Console.WriteLine("Sum " + trades.Sum("Price") + ", Avg " + trades.Avg("Price") + ", Max " + trades.Max("Price") + ", Min " + trades.Min("Price"));
            Console.WriteLine("Price column: " + string.Join(", ", trades.ToColumnArray("Price")));
            var cheap = new TradeList();
            // This filter passes no extra arguments, so the expression uses only the item.
            trades.FilterCopy(cheap, "item.Price < 100");
            Console.WriteLine("Copied price < 100: " + string.Join(", ", cheap.Cast<Trade>()));
            trades.RemoveFilter();
            Console.WriteLine("Filter removed: " + string.Join(", ", trades.Cast<Trade>()));

            IStoreDict dict = StoreFactory.CreateDictStore("dict", true, typeof(string));
            dict.Add("k", "v");
            // The list store is created with the argument 4, and each Add takes the comparer that
            // is used for that item.
            IStoreList list = StoreFactory.CreateListStore("list", false, 4, typeof(string));
            list.Add("b", StringComparer.Ordinal);
            list.Add("a", StringComparer.Ordinal);
            ISortedList sorted = StoreFactory.CreateBinarySortedList("sorted", false);
            // The values are added out of order, and the printed item list shows the order the
            // sorted list keeps.
            sorted.Add(3); sorted.Add(1); sorted.Add(2);
            Console.WriteLine("Stores: dict " + dict.Name + ", list " + string.Join("", list.GetItemList()) + ", sorted " + string.Join("", sorted.GetItemList()));

            // The thread sleeps forever, so it is still alive while ThreadFactory reports it. The
            // count of tracked threads is printed again after FreeThread.
            Thread worker = ThreadFactory.Instance.GetNewThread(() => Thread.Sleep(Timeout.Infinite), "Feed");
            worker.Start();
            Console.WriteLine("ThreadFactory: " + string.Join("; ", ThreadFactory.Instance.GetThreadDetails()));
            ThreadFactory.Instance.FreeThread(worker);
            Console.WriteLine("Freed; tracked threads: " + ThreadFactory.Instance.GetThreadDetails().Length);

            // Each text line becomes one Trade, and the ArrayList that comes back is cast item by
            // item to Trade.
            var rows = (ArrayList)new TextSerializer().Deserialize(new StringReader("IBM,100\nACME,250\n"), typeof(Trade), ",");
            Console.WriteLine("TextSerializer quantities: " + string.Join(", ", rows.Cast<Trade>().Select(t => t.Quantity)));

            // The file name is set before WriteTimeLog so that the line goes to a known file,
            // whose last line is then read back.
            TraceLog.Instance.LogFileName = Path.Combine(Environment.CurrentDirectory, "logs", "tracelog.txt");
            TraceLog.Instance.WriteTimeLog("example ran");
            Console.WriteLine("TraceLog: " + File.ReadAllLines(TraceLog.Instance.LogFileName).Last());

            ExceptionMgr.RegisterErrorHandler(e => Console.WriteLine("ExceptionMgr handler got: " + e.Message));
            ExceptionMgr.Publish("Example", new InvalidOperationException("something failed"));

            // The dump step runs only when an argument is given, and args[0] is passed through as
            // the first argument of PublishAndDumpError. The one-second sleep comes before the
            // dump files are listed.
            if (args.Length > 0)
            {
                ExceptionMgr.PublishAndDumpError(args[0], new Exception("shown in the dialog"));
                Thread.Sleep(1000);
                Console.WriteLine("Dump files: " + string.Join(", ", Directory.GetFiles(Environment.CurrentDirectory, "Dump*.dmp").Select(Path.GetFileName)));
            }
        }
    }
}
