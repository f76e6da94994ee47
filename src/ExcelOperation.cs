/*
 * Reads an Excel workbook into a DataSet and writes a DataSet back to a workbook with NPOI, taking
 * the first row of each sheet as the column names. The file extension picks the format: only
 * ".xls" in any case gives the older HSSF format, and every other extension is read or written as
 * XLSX. ReadExcel builds each table's columns with GetDataColumn from row 0, which also fills a
 * map from sheet column index to column name. GetDataRow then uses that map to place the cells of
 * every later row. Both public methods wrap any failure in ExcelFileException and keep the
 * original as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Data;

using NPOI;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.XSSF;
using NPOI.XSSF.UserModel;
using NPOI.HSSF;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Extractor;
using NPOI.POIFS;
using NPOI.OpenXmlFormats;
using NPOI.OpenXmlFormats.Dml;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using NPOI.OpenXmlFormats.Dml.Spreadsheet;
using NPOI.OpenXmlFormats.Spreadsheet;

using TestTools.Exceptions;

namespace TestTools
{
    /// <summary>
    /// Holds no state; each call opens, uses and closes its own file stream.
    /// </summary>
    internal class ExcelOperation
    {
        /// <summary>
        /// 读取Excel
        /// </summary>
        /// <param name="fileName">excel路径</param>
        /// <returns></returns>
        public static DataSet ReadExcel(string fileName)
        {
            // Tables are added in sheet order, so table i need not be sheet i once empty sheets
            // are skipped.
            DataSet excelDataSet = new DataSet();
            try
            {
                bool isXlsx = true;
                if (Path.GetExtension(fileName).ToLower() == ".xls")
                {
                    isXlsx = false;
                }
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The format follows the extension alone, so a file named .xlsx that holds XLS
                    // data fails in this constructor and ends as ExcelFileException.
                    IWorkbook workbook = isXlsx == false ? new HSSFWorkbook(stream) : (IWorkbook)new XSSFWorkbook(stream);

                    for (int i = 0; i < workbook.NumberOfSheets; i++)
                    {
                        ISheet sheet = workbook.GetSheetAt(i);
                        // A sheet with no physical rows yields no table at all, not an empty one.
                        if (sheet.PhysicalNumberOfRows == 0)
                        {
                            continue;
                        }

                        // The table takes the sheet name, so DataExchange.FromExcel merges it by
                        // that name into the caller's DataSet.
                        DataTable dtTable = new DataTable(sheet.SheetName);
                        Dictionary<int, string> dictColIndex = new Dictionary<int, string>();

                        // Every row up to the last one is fetched by index; a missing row comes
                        // back null and is skipped like an empty one.
                        for (int j = 0; j <= sheet.LastRowNum; j++)
                        {
                            // Row 0 is always the header, so the sheet needs a first row; if that
                            // row is missing, the null row raises an error that ends as
                            // ExcelFileException.
                            if (j == 0)
                            {
                                GetDataColumn(sheet.GetRow(j), ref dtTable, ref dictColIndex);
                            }
                            else if (sheet.GetRow(j) != null)
                            {
                                // Each later row becomes at most one table row, unless GetDataRow
                                // drops it as empty.
                                GetDataRow(sheet.GetRow(j), dictColIndex, ref dtTable);
                            }
                        }

                        excelDataSet.Tables.Add(dtTable);
                    }

                    // Marks every loaded row Unchanged, so the returned rows carry no pending
                    // Added state.
                    excelDataSet.AcceptChanges();
                    return excelDataSet;
                }
            }
            catch (Exception ex)
            {
                // Missing files and parse errors alike end here, keeping their message and their
                // cause as InnerException.
                throw new ExcelFileException(ex.Message, ex);
            }
        }

        /// <summary>
        /// 将dataset写入excel
        /// </summary>
        /// <param name="dataSet">要写入的dataset对象</param>
        /// <param name="fileName">要写入excel的路径</param>
        /// <returns>成功返回True</returns>
        public static bool WriteExcel(DataSet dataSet, string fileName)
        {
            try
            {
                // With nothing to write, this returns true without creating the folder or touching
                // the file.
                if (dataSet == null || dataSet.Tables.Count == 0)
                {
                    return true;
                }

                // A bare file name has no folder to create.
                if (Path.GetDirectoryName(fileName) != string.Empty && !Directory.Exists(Path.GetDirectoryName(fileName)))
                { Directory.CreateDirectory(Path.GetDirectoryName(fileName)); }

                bool isXlsx = true;
                if (Path.GetExtension(fileName).ToLower() == ".xls")
                {
                    isXlsx = false;
                }

                // OpenOrCreate hands a copy of an existing file's bytes to the workbook constructor,
                // which closes the stream it reads, while an empty or new file gets a new workbook;
                // the result is written back into the same stream once every table is in the workbook.
                using (FileStream stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    MemoryStream content = new MemoryStream();
                    stream.CopyTo(content);
                    content.Position = 0;
                    // A file that OpenOrCreate has just created has length zero and gets an empty
                    // workbook of the chosen format; otherwise the copied bytes are parsed, and
                    // new sheets are added beside the existing ones.
                    IWorkbook workBook = stream.Length == 0 ? (isXlsx == false ? new HSSFWorkbook() : (IWorkbook)new XSSFWorkbook())
                        : (isXlsx == false ? new HSSFWorkbook(content) : (IWorkbook)new XSSFWorkbook(content));

                    foreach (DataTable dataTable in dataSet.Tables)
                    {
                        // Each table becomes one new sheet named after the table.
                        ISheet sheet = workBook.CreateSheet(dataTable.TableName);
                        Dictionary<int, string> dictColIndex = new Dictionary<int, string>();
                        IRow headRow = sheet.CreateRow(0);

                        for (int i = 0; i < dataTable.Columns.Count; i++)
                        {
                            ICell cell = headRow.CreateCell(i);
                            cell.SetCellValue(dataTable.Columns[i].ColumnName);
                            // Row 0 holds the column names, which is the header ReadExcel expects.
                            dictColIndex.Add(i, dataTable.Columns[i].ColumnName);
                        }

                        for (int i = 0; i < dataTable.Rows.Count; i++)
                        {
                            if (i % 500 == 0)
                            { stream.Flush(); }

                            // Data row i goes to sheet row i + 1, below the header; the first
                            // table row, for example, lands on sheet row 1.
                            IRow row = sheet.CreateRow(i + 1);

                            for (int j = 0; j < dataTable.Columns.Count; j++)
                            {
                                ICell cell = row.CreateCell(j);
                                // Every value is written as text through ToString, so numbers and
                                // booleans come back as strings on a later read, and DBNull
                                // becomes an empty string.
                                cell.SetCellValue(dataTable.Rows[i][j].ToString());
                            }
                        }

                        stream.Flush();
                    }

                    // The workbook replaces the stream's content from its start.
                    stream.SetLength(0);
                    workBook.Write(stream);

                    // True is the only result; failures throw instead.
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new ExcelFileException(ex.Message, ex);
            }
        }

        #region Private

        /// <summary>
        /// 获取数据列
        /// </summary>
        /// <param name="row">excel行数据</param>
        /// <param name="dt">返回的数据集</param>
        private static void GetDataColumn(IRow row, ref DataTable dt, ref Dictionary<int, string> dictColIndex)
        {
            // Only cells present in the row are visited, so a gap in the header leaves that sheet
            // column without a name, and GetDataRow ignores its data cells.
            for (int i = 0; i < row.Cells.Count; i++)
            {
                ICell cell = row.Cells[i];
                // Forcing the string type lets numeric or boolean header cells be read through
                // StringCellValue; it changes only the in-memory cell.
                cell.SetCellType(CellType.String);
                // The key is the cell's real column index, not i, because i counts only present
                // cells; headers in columns A and C, for example, give keys 0 and 2.
                dictColIndex.Add(cell.ColumnIndex, cell.StringCellValue);
                DataColumn dc = new DataColumn(cell.StringCellValue);
                // A repeated header name makes DataTable throw DuplicateNameException, which ends
                // the read as ExcelFileException.
                dt.Columns.Add(dc);
            }
        }

        /// <summary>
        /// 获数据行
        /// </summary>
        /// <param name="row">excel行数据</param>
        /// <param name="dt">返回的数据集</param>
        private static void GetDataRow(IRow row, Dictionary<int, string> dictColIndex, ref DataTable dt)
        {
            // Counts cells that are blank or hold an empty string; formula, numeric and boolean
            // cells never count, so a row holding one of them is kept.
            int colNull = 0;
            foreach (var cell in row.Cells)
            {
                switch (cell.CellType)
                {
                    case CellType.String:
                        if (cell.StringCellValue == string.Empty)
                            colNull += 1;
                        break;

                    case CellType.Formula:
                        break;

                    case CellType.Blank:
                        colNull += 1;
                        break;

                    default:
                        break;
                }
            }

            //空行跳过
            if (colNull == row.Cells.Count)
                return;

            DataRow drRow = dt.NewRow();

            foreach (var cell in row.Cells)
            {
                // Cells outside the header's columns have no target column and are skipped.
                if (dictColIndex.ContainsKey(cell.ColumnIndex))
                {
                    switch (cell.CellType)
                    {
                        case CellType.Unknown:
                            drRow[dictColIndex[cell.ColumnIndex]] = "";
                            break;

                        case CellType.Numeric:
                            // Numeric cells, dates included, are assigned their double value.
                            drRow[dictColIndex[cell.ColumnIndex]] = cell.NumericCellValue;
                            break;

                        case CellType.String:
                            drRow[dictColIndex[cell.ColumnIndex]] = cell.StringCellValue;
                            break;

                        case CellType.Formula:
                            // Formula cells get an empty value, since their cached results are not
                            // read.
                            drRow[dictColIndex[cell.ColumnIndex]] = "";
                            break;

                        case CellType.Blank:
                            drRow[dictColIndex[cell.ColumnIndex]] = "";
                            break;

                        case CellType.Boolean:
                            drRow[dictColIndex[cell.ColumnIndex]] = cell.BooleanCellValue;
                            break;

                        case CellType.Error:
                            drRow[dictColIndex[cell.ColumnIndex]] = "";
                            break;

                        default:
                            drRow[dictColIndex[cell.ColumnIndex]] = "";
                            break;
                    }
                }
            }

            // Columns whose cells are absent from the sheet row keep their default value.
            dt.Rows.Add(drRow);
        }

        #endregion
    }
}
