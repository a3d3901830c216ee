/*
 * Checks RangeHandler's column and range arithmetic. Column letters map to zero-based numbers and
 * back, with the lookup ignoring case, and a range such as "AB3:D12" splits into its start and end
 * column and row. For example, 25 is "Z" and 26 rolls over to "AA".
 */
using SoltaDor.Common;
using Xunit;

namespace SoltaDor.Tests
{
    public class RangeHandlerTests
    {
        [Fact]
        public void ColNameAndColNumber_AreZeroBasedInverses()
        {
            Assert.Equal(new[] { "A", "Z", "AA", "AB", "BA" },
                new[] { RangeHandler.ColName(0), RangeHandler.ColName(25), RangeHandler.ColName(26), RangeHandler.ColName(27), RangeHandler.ColName(52) });
            Assert.Equal(new[] { 0, 25, 26, 27, 52 },
                new[] { RangeHandler.ColNumber("a"), RangeHandler.ColNumber("Z"), RangeHandler.ColNumber("AA"), RangeHandler.ColNumber("AB"), RangeHandler.ColNumber("BA") });
        }

        [Fact]
        public void IsNumeric_AcceptsOptionallyNegativeDigitsOnly()
        {
            Assert.True(RangeHandler.IsNumeric("-12"));
            Assert.False(RangeHandler.IsNumeric(" 12"));
            Assert.False(RangeHandler.IsNumeric("1.5"));
            Assert.False(RangeHandler.IsNumeric(""));
        }

        [Fact]
        public void Range_SplitsIntoColumnsAndRows()
        {
            Assert.Equal("AB", RangeHandler.RangeToStartColumn("AB3:D12"));
            Assert.Equal("D", RangeHandler.RangeToLastColumn("AB3:D12"));
            Assert.Equal(3, RangeHandler.RangeToStartRow("AB3:D12"));
            Assert.Equal(12, RangeHandler.RangeToLastRow("AB3:D12"));
            Assert.Equal(new[] { "B", "C", "D" }, RangeHandler.RangeToColumns("B9:D10"));
            // Rows come back as strings and include both ends of the range, and columns likewise
            // run from B through D inclusive.
            Assert.Equal(new[] { "9", "10", "11" }, RangeHandler.RangeToRows("B9:D11"));
        }
    }
}
