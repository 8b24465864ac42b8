/*
 * Tests, with no server, of RowData's typed getters and of the XML and formatting helpers. They
 * pin down that parsed values are cached under a caller-given key, that missing or bad input gives
 * null or the supplied default, and the exact text of ToString.
 */
using System.Collections.Generic;
using System.Text;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using Xunit;

namespace Tests
{
    public class RowDataAndHelperTests
    {
        /// <summary>
        /// The second argument is a cache key. Once Price is parsed under key 1, new raw text
        /// leaves key 1 at 12.5, while key 3 parses 99. A failed parse is cached too: Symbol under
        /// key 2 stays a failure after becoming 7, so the default -1 comes back.
        /// </summary>
        [Fact]
        public void RowDataParsesOnceAndCachesEvenAFailure()
        {
            RowData row = new RowData();
            row.Data["Price"] = "12.5";
            row.Data["Symbol"] = "AAPL";
            Assert.Equal(12.5, row.GetAsDouble("Price", 1));
            row.Data["Price"] = "99";
            Assert.Equal(12.5, row.GetAsDouble("Price", 1, 0));
            Assert.Null(row.GetAsInt("Symbol", 2));
            row.Data["Symbol"] = "7";
            Assert.Equal(-1, row.GetAsInt("Symbol", 2, -1));
            Assert.Equal(99, row.GetAsInt("Price", 3, -1));
            Assert.Equal("none", row.GetAsString("Missing", "none"));
            Assert.Equal("RowData(Price => 99; Symbol => 7; [Int32]1 => [Double]12.5; [Int32]2 => null; [Int32]3 => [Int32]99)", row.ToString());
        }

        /// <summary>
        /// Get returns null for null or malformed bytes. Node by an out-of-range index or an absent
        /// name returns null, while Property, Text and Enum on a null node still give defaults or
        /// an empty result. An empty attribute yields an empty string rather than the default, and
        /// Property falls back to its default when the text does not parse, as with x read as a
        /// number.
        /// </summary>
        [Fact]
        public void HelpersHandleNullMissingAndBadInput()
        {
            Assert.Null(XmlHelper.Get(null));
            Assert.Null(XmlHelper.Get(Encoding.UTF8.GetBytes("<API><unclosed></API>")));
            var doc = XmlHelper.Get(Encoding.UTF8.GetBytes("<API><A N=\"x\" E=\"\">text</A></API>"));
            Assert.Null(doc.Node(0).Node(1));
            Assert.Null(doc.Node(-1));
            Assert.Equal(5, doc.Node(0).Node("A").Property("N", 5));
            Assert.Equal("", doc.Node(0).Node("A").Property("E", "default"));
            Assert.Equal("default", doc.Node(0).Node("B").Property("E", "default"));
            Assert.Equal("default", doc.Node(0).Node("A").Node(0).Property("E", "default"));
            Assert.Equal("text", doc.Node(0).Node("A").Text());
            Assert.Empty(doc.Node(0).Node("B").Enum());
            Assert.Equal(new[] { "a", "b" }, ((IList<string>)new List<string> { "a", "b" }).ToArray());
            Assert.False(new HashSet<string> { "a" }.Contains((object)1));
            TopListInfo info = new TopListInfo { Config = "form=1", WindowName = "W", Columns = new[] { new ColumnInfo { WireName = "c0", InternalCode = "Price" } } };
            Assert.Equal("TopListInfo(Config=\"form=1\", WindowName=\"W\", Column(WireName=\"c0\", InternalCode=\"Price\", Description=\"\", Units=\"\", Format=\"\"))", info.ToString());
        }
    }
}
