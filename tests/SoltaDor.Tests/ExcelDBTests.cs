/*
 * Checks that constructing ExcelDB on a missing workbook throws a plain Exception whose message
 * starts with the sheet-name error and wraps a FileNotFoundException.
 */
using System;
using System.IO;
using SoltaDor.Excel;
using Xunit;

namespace SoltaDor.Tests
{
    public class ExcelDBTests
    {
        [Fact]
        public void MissingWorkbook_ThrowsWithTheFileNotFoundInside()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xls");

            Exception e = Assert.Throws<Exception>(() => new ExcelDB(file, true));

            Assert.StartsWith("Cannot get sheetnames from Excel", e.Message);
            Assert.IsType<FileNotFoundException>(e.InnerException);
        }
    }
}
