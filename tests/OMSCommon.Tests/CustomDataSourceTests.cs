/*
 * Exercises a sorted, filterable list data source with Quote items. QuoteComparer orders items by
 * one property, read by reflection. QuoteSource fixes the source's name, sort behaviour, item type
 * and default comparer for three ways of filling it: empty, from a collection, or from a data
 * reader. The tests drive adding, sorting, filtering, searching, aggregating, exporting and change
 * events. They check both the visible, filtered view and the full list kept behind it. Conditions
 * are C# expressions over item and an optional values array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using RENBEMEX.OMS.CustomDataSource;
using Xunit;

namespace OMSCommon.Tests
{
    /// <summary>
    /// Item type for the sources under test; the second PropertyUsage argument numbers the
    /// properties 0 to 2, the same order in which BuildData reads reader columns.
    /// </summary>
    public class Quote
    {
        [PropertyUsage(true, 0)]
        public string Symbol { get; set; }

        [PropertyUsage(true, 1)]
        public double Price { get; set; }

        [PropertyUsage(true, 2)]
        public int Volume { get; set; }

        public Quote()
        {
        }

        public Quote(string symbol, double price, int volume)
        {
            Symbol = symbol;
            Price = price;
            Volume = volume;
        }
    }

    /// <summary>
    /// Orders items by a single property: the base gets the Quote type and the property name, and
    /// Property supplies each item's value for a comparison.
    /// </summary>
    public class QuoteComparer : PropertyComparer
    {
        public QuoteComparer(string property) : base(typeof(Quote), property)
        {
        }

        /// <summary>
        /// Casts x's value to IComparable and compares it with y's; Price 10 against 20 gives a
        /// negative result, so 10 sorts first. A null Symbol on x makes the CompareTo call throw
        /// NullReferenceException.
        /// </summary>
        public override int CompareResult(object x, object y)
        {
            return ((IComparable)Property.GetValue(x)).CompareTo(Property.GetValue(y));
        }

        /// <summary>
        /// Builds a separate comparer on the same property name, so a copy does not share this
        /// instance.
        /// </summary>
        public override PropertyComparer CreateInstance()
        {
            return new QuoteComparer(Property.Name);
        }
    }

    /// <summary>
    /// The empty and collection constructors make a source sorted by Price; the reader constructor
    /// sets no sort behaviour and compares by Symbol, and the tests expect it to keep row order.
    /// </summary>
    public class QuoteSource : ListDataSource
    {
        public QuoteSource() : base("quotes", DataSourceBehaviour.ISSorted, typeof(Quote), new QuoteComparer("Price"))
        {
        }

        public QuoteSource(ICollection items) : base("quotes", DataSourceBehaviour.ISSorted, typeof(Quote), new QuoteComparer("Price"), items)
        {
        }

        public QuoteSource(IDataReader reader) : base("quotes", DataSourceBehaviour.None, typeof(Quote), new QuoteComparer("Symbol"), reader)
        {
        }

        /// <summary>
        /// Reads columns by position as string, double and int, so a reader must present Symbol,
        /// Price and Volume in that order; a column of another type makes the typed getter throw.
        /// </summary>
        protected override ArrayList BuildData(IDataReader dataReader)
        {
            var items = new ArrayList();
            while (dataReader.Read())
                items.Add(new Quote(dataReader.GetString(0), dataReader.GetDouble(1), dataReader.GetInt32(2)));
            return items;
        }

        /// <summary>
        /// Copies whatever ToArray() returns, which the filter test shows includes hidden items (5
        /// against a Count of 3).
        /// </summary>
        protected override ArrayList BuildData(ListDataSource dataSource)
        {
            return new ArrayList(dataSource.ToArray());
        }

        /// <summary>
        /// Returns a new empty source sorted by Price, not a copy of this one's items.
        /// </summary>
        public override ICustomDataSource CreateInstance()
        {
            return new QuoteSource();
        }
    }

    public class CustomDataSourceTests
    {
        /// <summary>
        /// Adds prices 30, 10, 20 out of order, so the sorted source must place each one; the
        /// result reads AAA, BBB, CCC.
        /// </summary>
        static QuoteSource Filled()
        {
            var source = new QuoteSource();
            source.Add(new Quote("CCC", 30, 300));
            source.Add(new Quote("AAA", 10, 100));
            source.Add(new Quote("BBB", 20, 200));
            return source;
        }

        static string[] Symbols(IEnumerable items)
        {
            return items.Cast<Quote>().Select(q => q.Symbol).ToArray();
        }

        [Fact]
        public void SortedSourceAddsInOrderAndSortsBothWays()
        {
            QuoteSource source = Filled();
            Assert.Equal(new[] { "AAA", "BBB", "CCC" }, Symbols(source));
            // Volume descending, 300, 200, 100, gives CCC, BBB, AAA.
            source.ApplySort("Volume", ListSortDirection.Descending);
            Assert.Equal(new[] { "CCC", "BBB", "AAA" }, Symbols(source));
            source.ApplySort("Symbol", ListSortDirection.Ascending);
            Assert.Equal(new[] { "AAA", "BBB", "CCC" }, Symbols(source));
            // A source sorted on insert is expected to refuse a positional Insert; Assert.Throws
            // demands exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => source.Insert(0, new Quote("DDD", 1, 1)));
        }

        [Fact]
        public void FilterHidesAddsAndRemoveFilterResorts()
        {
            QuoteSource source = Filled();
            source.ApplySort("Price", ListSortDirection.Descending);
            // Price above 15 keeps 30 and 20, and ApplyFilter returns that visible count. The
            // (double) cast unboxes values[0], so the argument must be a boxed double: 15.0, not
            // 15.
            Assert.Equal(2, source.ApplyFilter("item.Price > (double)values[0]", 15.0));
            Assert.Equal(new[] { "CCC", "BBB" }, Symbols(source));

            // LOW (5) fails the filter and is stored hidden, signalled by a negative return; TOP
            // (40) passes and gets a visible index.
            Assert.True(source.AddNewItem(new Quote("LOW", 5, 50)) < 0);
            Assert.True(source.AddNewItem(new Quote("TOP", 40, 400)) >= 0);
            // Count and ToArray(true) give the visible three (TOP, CCC, BBB); ToArray() gives all
            // five.
            Assert.Equal(3, source.Count);
            Assert.Equal(5, source.ToArray().Length);
            Assert.Equal(3, source.ToArray(true).Length);

            // All five return in the Price-descending order still in force: 40, 30, 20, 10, 5.
            source.RemoveFilter();
            Assert.Equal(new[] { "TOP", "CCC", "BBB", "AAA", "LOW" }, Symbols(source));
        }

        [Fact]
        public void FindOverloads()
        {
            QuoteSource source = Filled();
            Assert.Equal(1, source.Find("Symbol", "BBB"));
            Assert.Equal(-1, source.Find("Symbol", "ZZZ"));
            // Searching from index 1, the key "C" is expected to find CCC at 2.
            Assert.Equal(2, source.Find("Symbol", 1, "C"));
            Assert.Equal(2, source.Find(0, "item.Volume >= (int)values[0]", 300));
            Assert.Equal("CCC", ((Quote)source.Get("Volume", 300)).Symbol);

            Assert.IsType<Quote>(((IBindingList)source).AddNew());
            // The default-constructed Quote has Price 0, sorts ahead of AAA (10) and moves BBB
            // from 1 to 2.
            Assert.Equal(2, source.Find("Symbol", "BBB"));
        }

        [Fact]
        public void AggregatesWithAndWithoutFilter()
        {
            QuoteSource source = Filled();
            // Prices 10, 20, 30 give a sum of 60 and a mean of 20; volumes 100 to 300 give a mean
            // of 200 and a maximum of 300.
            Assert.Equal(60, source.Sum("Price"));
            Assert.Equal(20, source.Avg("Price"));
            Assert.Equal(200, source.Avg("Volume"));
            Assert.Equal(300, source.Max("Volume"));
            Assert.Equal(10, source.Min("Price"));
            // Volume above 100 keeps BBB and CCC: 20 + 30 = 50.
            Assert.Equal(50, source.Sum("Price", "item.Volume > (int)values[0]", 100));
            Assert.Equal(20, source.Min("Price", "item.Symbol != \"AAA\""));

            var mixed = new QuoteSource(new[] { new Quote("AAA", 9.25, 1), new Quote("BBB", -1.5, 2), new Quote("CCC", 40, 3) });
            // Price above 5 keeps 9.25 and 40 and drops -1.5: (9.25 + 40) / 2 = 24.625.
            Assert.Equal(24.625, mixed.Avg("Price", "item.Price > 5"));
            var negative = new QuoteSource(new[] { new Quote("AAA", -4, 1), new Quote("BBB", -2.5, 2) });
            // With only negative prices the maximum is -2.5, so no zero starting value wins.
            Assert.Equal(-2.5, negative.Max("Price"));
            Assert.Equal(-2.5, negative.Max("Price", "item.Price < 0"));
            // No items, or none passing the condition, is expected to give 0.
            Assert.Equal(0, new QuoteSource().Min("Price"));
            Assert.Equal(0, negative.Max("Price", "item.Price > 0"));
        }

        [Fact]
        public void FilteredUpdatesAndRemovalsKeepBothLists()
        {
            QuoteSource source = Filled();
            source.ApplyFilter("item.Price > 15");
            Quote aaa = source.ToArray().Cast<Quote>().Single(q => q.Symbol == "AAA");
            // Changing a hidden item does nothing by itself; ItemUpdated re-tests it, and 25 now
            // passes and lands between BBB (20) and CCC (30).
            aaa.Price = 25;
            source.ItemUpdated(aaa);
            Assert.Equal(new[] { "BBB", "AAA", "CCC" }, Symbols(source));
            var low = new Quote("LOW", 5, 50);
            source.AddNewItem(low);
            low.Price = 40;
            // LOW was hidden at 5; found by Symbol after becoming 40, it is expected to show last,
            // after CCC (30).
            source.HandleItemUpdate("Symbol", "LOW", false, true);
            Assert.Equal(new[] { "BBB", "AAA", "CCC", "LOW" }, Symbols(source));

            var hidden = new Quote("HID", 1, 1);
            source.AddNewItem(hidden);
            // Removes the hidden HID, then BBB at visible index 0; neither reappears after
            // RemoveFilter, so both removals reached the full list.
            source.Remove(hidden);
            source.RemoveAt(0);
            Assert.Throws<ArgumentException>(() => source.Remove(new Quote("NEW", 50, 1)));
            source.RemoveFilter();
            Assert.Equal(new[] { "AAA", "CCC", "LOW" }, Symbols(source));

            var table = new DataTable();
            table.Columns.Add("Symbol", typeof(string));
            table.Columns.Add("Price", typeof(double));
            table.Columns.Add("Volume", typeof(int));
            foreach (string symbol in new[] { "Z", "Y", "X" }) table.Rows.Add(symbol, 1.0, 1);
            // No sort behaviour here, so after X is removed under a filter, Z and Y keep row
            // order.
            var unsorted = new QuoteSource(table.CreateDataReader());
            unsorted.ApplyFilter("item.Price > 0");
            unsorted.Remove(unsorted.ToArray().Cast<Quote>().Single(q => q.Symbol == "X"));
            Assert.Equal(new[] { "Z", "Y" }, Symbols(unsorted));
        }

        [Fact]
        public void ExportsAndFilterCopies()
        {
            QuoteSource source = Filled();
            source.Add(new Quote("AAA", 10, 999));
            // Each item's Price in list order, the repeated 10 included; ToArray("Price") is
            // expected to give 3 for these four values.
            Assert.Equal(new object[] { 10.0, 10.0, 20.0, 30.0 }, source.ToColumnArray("Price"));
            Assert.Equal(3, source.ToArray("Price").Length);

            var list = new ArrayList();
            source.FilterCopy(list, "item.Symbol == (string)values[0]", "AAA");
            Assert.Equal(2, list.Count);
            var target = new QuoteSource();
            // Matches 20 and 30 are copied into a sorted QuoteSource and come out in Price order.
            source.FilterCopy(target, "item.Price >= 20");
            Assert.Equal(new[] { "BBB", "CCC" }, Symbols(target));
        }

        [Fact]
        public void ListChangedIsRaisedForVisibleChanges()
        {
            QuoteSource source = Filled();
            var changes = new List<ListChangedType>();
            source.ListChanged += (sender, e) => changes.Add(e.ListChangedType);
            // Expected events: ItemAdded, ItemDeleted, then Reset for ApplyFilter; EEE (Price 1)
            // fails the filter, so AddNewItem raises nothing; Clear raises the last Reset.
            source.Add(new Quote("DDD", 40, 1));
            source.RemoveAt(0);
            source.ApplyFilter("item.Price > 100");
            source.AddNewItem(new Quote("EEE", 1, 1));
            source.Clear();
            Assert.Equal("ItemAdded,ItemDeleted,Reset,Reset", string.Join(",", changes));
        }

        [Fact]
        public void FilterThatDoesNotCompileIsReported()
        {
            // The condition is compiled as C# source. An unknown member fails compilation, and the
            // exception carries the compiler message and the generated source.
            CustomFilterException error = Assert.Throws<CustomFilterException>(() => Filled().ApplyFilter("item.NoSuchColumn > 1"));
            Assert.Contains("NoSuchColumn", error.Message);
            Assert.Contains("public class CSFilter", error.Source);
        }

        [Fact]
        public void BuildsFromACollectionAndADataReader()
        {
            // Sorted by Price, so B (2) follows A (1).
            var fromItems = new QuoteSource(new[] { new Quote("B", 2, 2), new Quote("A", 1, 1) });
            Assert.Equal(new[] { "A", "B" }, Symbols(fromItems));

            var table = new DataTable();
            table.Columns.Add("Symbol", typeof(string));
            table.Columns.Add("Price", typeof(double));
            table.Columns.Add("Volume", typeof(int));
            table.Rows.Add("Z", 5.0, 50);
            table.Rows.Add("Y", 6.0, 60);
            var fromReader = new QuoteSource(table.CreateDataReader());
            Assert.Equal(new[] { "Z", "Y" }, Symbols(fromReader));
            // ToString is expected to end with the item count in braces.
            Assert.EndsWith("{Count 2}", fromReader.ToString());
        }
    }
}
