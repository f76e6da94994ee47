using System;
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace TestTools.Tests
{
    /// <summary>
    /// A temporary configuration folder and data folder, as the program reads them: the mapping,
    /// the route, scale and command templates, and the workbooks that fill them.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            // The GUID keeps folders from separate tests apart. The trailing "/" matters because
            // the program joins paths by concatenation.
            Root = Path.Combine(Path.GetTempPath(), "TestTools" + Guid.NewGuid().ToString("N")) + "/";
            ConfigPath = Root + "config/";
            DataPath = Root + "data/";
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(DataPath);
            // This must match the Configs property below.
            File.WriteAllText(ConfigPath + "MappingConfig.xml", "<MappingConfigs>"
                + "<MappingConfig CommandTag=\"PLU\" DisplayName=\"PLU\" CommandText=\"Item\" />"
                + "<MappingConfig CommandTag=\"DEPT\" DisplayName=\"Department\" CommandText=\"Department\" /></MappingConfigs>");
            File.WriteAllText(ConfigPath + "RouteList.xml", "<?xml version=\"1.0\"?><Route><DeviceID>(RouteNo)</DeviceID></Route>");
            // The sheet is "Scales" via Test.TableName. T1.Port feeds AdditionalConfig, and 3001
            // is used when a cell is empty.
            File.WriteAllText(ConfigPath + "ScaleList.xml",
                "<Scale Test.TableName=\"Scales\"><DeviceID>(ScaleNo)</DeviceID><T1.Port>(Port,3001)</T1.Port></Scale>");
            // Barcodes join to Item on PLUNo. Name comes after Barcodes, so both its position and
            // its default get tested.
            File.WriteAllText(ConfigPath + "PLU.xml", "<Item><PLUNo>(PLUNo)</PLUNo>"
                + "<Barcodes Test.TableName=\"Barcode\" Test.RelatedIndex=\"Item.PLUNo--PLUNo\"><Code>(Code)</Code></Barcodes><Name>(Name,NoName)</Name></Item>");
            File.WriteAllText(ConfigPath + "Department.xml", "<Department><DeptNo>(DeptNo)</DeptNo></Department>");
            WriteWorkbook(DataPath + "RouteList.xlsx", ("Route", new[] { new[] { "RouteNo" }, new[] { "R1" } }));
            // Scale 2 has no port, which triggers the default.
            WriteWorkbook(DataPath + "ScaleList.xlsx", ("Scales", new[] { new[] { "ScaleNo", "Port" }, new[] { "1", "9000" }, new[] { "2", null } }));
            WriteWorkbook(DataPath + "PLU.xlsx",
                ("Item", new[] { new[] { "PLUNo", "Name" }, new[] { "1", "Apple" }, new[] { "2", null } }),
                ("Barcode", new[] { new[] { "PLUNo", "Code" }, new[] { "1", "111" }, new[] { "3", "331" }, new[] { "1", "112" } }));
            WriteWorkbook(DataPath + "Department.xlsx", ("Department", new[] { new[] { "DeptNo" }, new[] { "10" } }));
        }

        public string Root { get; }

        public string ConfigPath { get; }

        public string DataPath { get; }

        /// <summary>
        /// The mapping that MappingConfig.xml holds.
        /// </summary>
        public Dictionary<string, MappingConfig> Configs { get; } = new Dictionary<string, MappingConfig>
        {
            { "PLU", new MappingConfig { DisplayName = "PLU", CommandText = "Item" } },
            { "DEPT", new MappingConfig { DisplayName = "Department", CommandText = "Department" } }
        };

        /// <summary>
        /// Writes a workbook of text cells, one sheet per table; a null row or value is left out.
        /// </summary>
        public static void WriteWorkbook(string fileName, params (string Name, string[][] Rows)[] sheets)
        {
            IWorkbook workbook = new XSSFWorkbook();
            foreach (var sheetData in sheets)
            {
                ISheet sheet = workbook.CreateSheet(sheetData.Name);
                for (int i = 0; i < sheetData.Rows.Length; i++)
                {
                    // The sheet row index is i, so a null row leaves a gap instead of shifting
                    // later rows up.
                    if (sheetData.Rows[i] == null)
                    {
                        continue;
                    }
                    IRow row = sheet.CreateRow(i);
                    for (int j = 0; j < sheetData.Rows[i].Length; j++)
                    {
                        // A null value leaves the cell absent rather than holding an empty string.
                        if (sheetData.Rows[i][j] != null)
                        {
                            row.CreateCell(j).SetCellValue(sheetData.Rows[i][j]);
                        }
                    }
                }
            }
            // FileMode.Create overwrites an existing workbook.
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                workbook.Write(stream);
            }
        }

        public void Dispose()
        {
            // Deletes recursively, removing everything a test wrote under Root.
            Directory.Delete(Root, true);
        }
    }
}
