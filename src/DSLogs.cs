using System.Data;

namespace TestTools
{
    /// <summary>
    /// 日志数据集: table DTLogs holds one row per scale, command and control of a task's result.
    /// </summary>
    internal class DSLogs : DataSet
    {
        public DSLogs()
        {
            DataTable table = Tables.Add("DTLogs");
            foreach (string columnName in new[] { "colScaleNo", "colCommand", "colControlType", "colSucceed", "colFailed",
                "colMemo", "colStartTime", "colEndTime", "colProcessPercent" })
            {
                table.Columns.Add(columnName, typeof(string));
            }
            // GetResultFromXmlDoc finds a row by these three values.
            table.PrimaryKey = new[] { table.Columns["colScaleNo"], table.Columns["colCommand"], table.Columns["colControlType"] };
        }
    }
}
