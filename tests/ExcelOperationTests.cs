/*
 * Checks ExcelOperation.WriteExcel and ReadExcel and the ToExcel and FromExcel extension methods
 * by writing workbooks and reading them back. Data sets are compared through Cells, which flattens
 * each one into an array of strings. TwoTables is called anew for each use, so the expected data
 * is never the instance that was written.
 */
using System.Data;
using System.IO;
using System.Linq;
using TestTools.Exceptions;
using Xunit;

namespace TestTools.Tests
{
    public class ExcelOperationTests
    {
        /// <summary>
        /// Each table as its name and columns, then one line per row.
        /// </summary>
        internal static string[] Cells(DataSet dataSet)
        {
            // For each table this gives a header line, "Name:" and then the column names joined by
            // commas, followed by one comma-joined line per row. For TwoTables the result is
            // "Item:PLUNo,Name", "1,Apple", "2,Pear", "Department:DeptNo", "10".
            return dataSet.Tables.Cast<DataTable>()
                .SelectMany(t => new[] { t.TableName + ":" + string.Join(",", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) }
                    .Concat(t.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)))).ToArray();
        }

        private static DataSet TwoTables()
        {
            DataSet dataSet = new DataSet();
            DataTable items = dataSet.Tables.Add("Item");
            items.Columns.Add("PLUNo");
            items.Columns.Add("Name");
            items.Rows.Add("1", "Apple");
            items.Rows.Add("2", "Pear");
            dataSet.Tables.Add("Department").Columns.Add("DeptNo");
            dataSet.Tables["Department"].Rows.Add("10");
            return dataSet;
        }

        [Fact]
        public void WriteExcel_WritesEveryTableToANewFile()
        {
            using (TestFolder folder = new TestFolder())
            {
                // The path goes through a subfolder named new under the test root. The assertion
                // expects WriteExcel to return true for it.
                string fileName = folder.Root + "new/out.xlsx";
                Assert.True(ExcelOperation.WriteExcel(TwoTables(), fileName));
                Assert.Equal(Cells(TwoTables()), Cells(ExcelOperation.ReadExcel(fileName)));

                string currentDirectory = Directory.GetCurrentDirectory();
                // The bare file name checks a write relative to the current directory. The finally
                // restores the directory even if the write throws, so later tests see the old one.
                Directory.SetCurrentDirectory(folder.Root);
                try
                {
                    Assert.True(ExcelOperation.WriteExcel(TwoTables(), "bare.xls"));
                }
                finally
                {
                    Directory.SetCurrentDirectory(currentDirectory);
                }
                Assert.Equal(Cells(TwoTables()), Cells(ExcelOperation.ReadExcel(folder.Root + "bare.xls")));
            }
        }

        [Fact]
        public void ReadExcel_SkipsAMissingRowAndReadsThoseAfterIt()
        {
            using (TestFolder folder = new TestFolder())
            {
                // The null entry is a missing row between "1" and "3". The expected cells skip it
                // and keep the row after it.
                TestFolder.WriteWorkbook(folder.Root + "gap.xlsx", ("Item", new[] { new[] { "PLUNo" }, new[] { "1" }, null, new[] { "3" } }));

                Assert.Equal(new[] { "Item:PLUNo", "1", "3" }, Cells(ExcelOperation.ReadExcel(folder.Root + "gap.xlsx")));
            }
        }

        [Fact]
        public void DataExchange_AddsADataSetToAWorkbookAndReadsItBack()
        {
            using (TestFolder folder = new TestFolder())
            {
                string fileName = folder.Root + "exchange.xlsx";
                TestFolder.WriteWorkbook(fileName, ("Other", new[] { new[] { "Key" }, new[] { "A" } }));

                // The workbook already holds an Other sheet. The expected cells show Other kept
                // first, followed by both tables of TwoTables.
                Assert.True(TwoTables().ToExcel(fileName, null));
                DataSet read = new DataSet();
                Assert.True(read.FromExcel(fileName, null));
                Assert.Equal(new[] { "Other:Key", "A" }.Concat(Cells(TwoTables())), Cells(read));
                // A string in place of a DataSet makes both directions throw ObjectTypeException.
                Assert.Throws<ObjectTypeException>(() => "text".ToExcel(fileName, null));
                Assert.Throws<ObjectTypeException>(() => "text".FromExcel(fileName, null));
            }
        }
    }
}
