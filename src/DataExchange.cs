using System.Data;
using TestTools.Exceptions;

namespace TestTools
{
    public static class DataExchange
    {
        /// <summary>
        /// Fills obj, a DataSet, with the workbook's sheets, one table per sheet. A DataSet carries
        /// its own table and column names, so config is not needed.
        /// </summary>
        public static bool FromExcel(this  object obj, string fileName, MappingConfig config)
        {
            AsDataSet(obj).Merge(ExcelOperation.ReadExcel(fileName));
            return true;
        }


        /// <summary>
        /// Writes obj, a DataSet, to the workbook, one sheet per table. A DataSet carries its own
        /// table and column names, so config is not needed.
        /// </summary>
        public static bool ToExcel(this  object obj, string fileName, MappingConfig config)
        {
            return ExcelOperation.WriteExcel(AsDataSet(obj), fileName);
        }

        /// <summary>
        /// The object as a DataSet; any other type raises ObjectTypeException.
        /// </summary>
        private static DataSet AsDataSet(object obj)
        {
            DataSet dataSet = obj as DataSet;
            if (dataSet == null)
                throw new ObjectTypeException("A DataSet is expected, not " + (obj == null ? "null" : obj.GetType().FullName));
            return dataSet;
        }

    }
}
