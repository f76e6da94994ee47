using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace TestTools.Tests
{
    /// <summary>
    /// Runs DataParams against the templates and workbooks that TestFolder writes.
    /// </summary>
    public class DataParamsTests
    {
        /// <summary>
        /// ClearData and Synch are left at false.
        /// </summary>
        private static TaskParams NewTask(int taskType, EControl control, params string[] commandTags)
        {
            return new TaskParams { TaskID = "T1", TaskType = taskType, Control = control, CommandList = commandTags.ToList() };
        }

        private static XmlDocument Load(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }

        [Fact]
        public void GenerateStringData_ExpandsDevicesCommandsAndData()
        {
            using (TestFolder folder = new TestFolder())
            {
                // PLU and DEPT map to the Item and Department commands through folder.Configs.
                XmlDocument request = Load(DataParams.GenerateStringData(NewTask(0, EControl.Update, "PLU", "DEPT"), folder.ConfigPath, folder.DataPath, folder.Configs));

                Assert.Equal("0", request.SelectSingleNode("MTTask/TaskType").InnerText);
                Assert.Equal("T1", request.SelectSingleNode("MTTask/TaskID").InnerText);
                // One route row and two scale rows come from RouteList.xlsx and ScaleList.xlsx.
                Assert.Equal(new[] { "R1" }, request.SelectNodes("MTTask/Routes/Route/DeviceID").Cast<XmlNode>().Select(n => n.InnerText));
                Assert.Equal(new[] { "1", "2" }, request.SelectNodes("MTTask/Scales/Scale/DeviceID").Cast<XmlNode>().Select(n => n.InnerText));
                foreach (XmlNode device in request.SelectNodes("MTTask/Routes/Route | MTTask/Scales/Scale"))
                {
                    Assert.Equal(new[] { "Item", "Department" }, device.SelectNodes("Commands/Command/CommandText").Cast<XmlNode>().Select(n => n.InnerText));
                    Assert.Equal("Update", device.SelectSingleNode("Commands/Command/Control").InnerText);
                }
                XmlNode item = request.SelectSingleNode("MTTask/Scales/Scale/Commands/Command[CommandText='Item']/Data");
                // One Item per row; an empty Name falls back to its default; each Item keeps only its own barcodes,
                // and the Name after an Item's Barcodes is filled when the Item has none.
                Assert.Equal(new[] { "Apple", "NoName" }, item.SelectNodes("Item/Name").Cast<XmlNode>().Select(n => n.InnerText));
                // Barcode rows are matched on PLUNo. Item 1 gets 111 and 112. The row for PLUNo 3
                // matches no Item and is dropped.
                Assert.Equal(new[] { "111", "112" }, item.SelectNodes("Item[PLUNo='1']/Barcodes/Code").Cast<XmlNode>().Select(n => n.InnerText));
                Assert.Null(item.SelectSingleNode("Item[PLUNo='2']/Barcodes"));
                // Test.TableName is template markup and must not reach the request.
                Assert.Null(request.SelectSingleNode("//@Test.TableName"));
                Assert.Equal("10", request.SelectSingleNode("MTTask/Routes/Route/Commands/Command[CommandText='Department']/Data/Department/DeptNo").InnerText);
                // T1. children feed AdditionalConfig, with the default for an empty cell.
                Assert.Equal(",Port:9000", request.SelectSingleNode("MTTask/Scales/Scale[DeviceID='1']/Commands/Command/AdditionalConfig").InnerText);
                Assert.Equal(",Port:3001", request.SelectSingleNode("MTTask/Scales/Scale[DeviceID='2']/Commands/Command/AdditionalConfig").InnerText);
                // The route template has no T1. element, so route commands carry no
                // AdditionalConfig.
                Assert.Null(request.SelectSingleNode("MTTask/Routes/Route/Commands/Command/AdditionalConfig"));
            }
        }

        [Fact]
        public void GenerateStringData_SendsNoDataForReadAllAndOnlyTheHeaderForTaskTypeFour()
        {
            using (TestFolder folder = new TestFolder())
            {
                XmlDocument readAll = Load(DataParams.GenerateStringData(NewTask(0, EControl.ReadAll, "PLU"), folder.ConfigPath, folder.DataPath, folder.Configs));
                Assert.Equal("ReadAll", readAll.SelectSingleNode("MTTask/Scales/Scale/Commands/Command/Control").InnerText);
                // ReadAll sends no Data element anywhere in the request.
                Assert.Null(readAll.SelectSingleNode("//Data"));

                XmlDocument header = Load(DataParams.GenerateStringData(NewTask(4, EControl.Update, "PLU"), folder.ConfigPath, folder.DataPath, folder.Configs));
                // Task type 4 yields just these three children, in this order.
                Assert.Equal(new[] { "TaskType", "DataFile", "TaskID" }, header.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            }
        }

        [Fact]
        public void GenerateFileData_WritesTaskDeviceListCommandsAndDataFiles()
        {
            using (TestFolder folder = new TestFolder())
            {
                string output = folder.Root + "out";
                DataParams.GenerateFileData(NewTask(0, EControl.Update, "PLU"), output, folder.ConfigPath, folder.DataPath, folder.Configs);

                XmlDocument task = new XmlDocument();
                task.Load(Path.Combine(output, "Task.xml"));
                // Task.xml names the device list. The device list names each device's commands
                // file, and each commands file names its data files, all relative to the output
                // folder.
                Assert.Equal("DeviceList.xml", task.SelectSingleNode("MTTask/DataFile").InnerText);
                XmlDocument devices = new XmlDocument();
                devices.Load(Path.Combine(output, "DeviceList.xml"));
                // The route comes first, then the scales in sheet order.
                Assert.Equal(new[] { "R1", "1", "2" }, devices.SelectNodes("Devices/*/DeviceID").Cast<XmlNode>().Select(n => n.InnerText));
                foreach (XmlNode device in devices.SelectNodes("Devices/*"))
                {
                    XmlDocument commands = new XmlDocument();
                    commands.Load(Path.Combine(output, device.SelectSingleNode("DataFile").InnerText));
                    XmlDocument data = new XmlDocument();
                    data.Load(Path.Combine(output, commands.SelectSingleNode("Commands/Command[CommandText='Item']/DataFile").InnerText));
                    // Each device gets both Item rows.
                    Assert.Equal(2, data.SelectNodes("Data/Item").Count);
                }
            }
        }

        [Fact]
        public void GenerateQueryData_AsksForTheTaskUnderTaskIDs()
        {
            XmlDocument query = Load(DataParams.GenerateQueryData(new TaskParams { TaskID = "20260101000000000" }));

            // A query is task type 97, with the ID nested under TaskIDs.
            Assert.Equal("97", query.SelectSingleNode("MTTask/TaskType").InnerText);
            Assert.Equal("20260101000000000", query.SelectSingleNode("MTTask/TaskIDs/TaskID").InnerText);
        }

        [Fact]
        public void SaveDataToExcel_SavesExpandedDataAsTheWorkbookItCameFrom()
        {
            using (TestFolder folder = new TestFolder())
            {
                // A comment beside the template's root is no table.
                File.WriteAllText(folder.ConfigPath + "Price.xml", "<!-- one price a row -->"
                    + "<Price Test.TableName=\"Prices\" Code=\"(PLUNo)\"><Value>(Value,0)</Value><Unit><Name>(Unit)</Name></Unit></Price>");
                TestFolder.WriteWorkbook(folder.DataPath + "Price.xlsx",
                    ("Prices", new[] { new[] { "PLUNo", "Value", "Unit" }, new[] { "1", "2.5", "kg" }, new[] { "2", "3", "pc" } }));
                folder.Configs["PRICE"] = new MappingConfig { DisplayName = "Price", CommandText = "Price" };
                XmlDocument request = Load(DataParams.GenerateStringData(NewTask(0, EControl.Update, "PRICE"), folder.ConfigPath, folder.DataPath, folder.Configs));

                string fileName = folder.Root + "saved.xlsx";
                // The round trip must give back the source workbook cell for cell. This covers the
                // sheet name from Test.TableName, the attribute placeholder and the nested
                // Unit/Name element.
                Assert.True(DataParams.SaveDataToExcel(request.SelectSingleNode("MTTask/Scales/Scale/Commands/Command/Data"), folder.ConfigPath + "Price.xml", fileName));
                Assert.Equal(ExcelOperationTests.Cells(ExcelOperation.ReadExcel(folder.DataPath + "Price.xlsx")), ExcelOperationTests.Cells(ExcelOperation.ReadExcel(fileName)));
            }
        }

        /// <summary>
        /// {0} is the TaskStatus. Scale 1 reports the same command and control twice.
        /// </summary>
        private const string ResultWithRoutesAndScales = "<MTTaskResult><ReturnCode>0</ReturnCode><TaskStatus>{0}</TaskStatus>"
            + "<RouteResults><RouteResult><ScaleResults><ScaleResult><DeviceID>R1</DeviceID><CommandResults>"
            + "<CommandResult><CommandText>Item</CommandText><Control>Update</Control><Succeeded>1</Succeeded><Failed>0</Failed></CommandResult>"
            + "</CommandResults></ScaleResult></ScaleResults></RouteResult></RouteResults>"
            + "<ScaleResults><ScaleResult><DeviceID>1</DeviceID><CommandResults>"
            + "<CommandResult><CommandText>Item</CommandText><Control>Update</Control><Succeeded>1</Succeeded><Failed>2</Failed><ErrorMessage>E</ErrorMessage><OtherMessage>O</OtherMessage></CommandResult>"
            + "<CommandResult><CommandText>Item</CommandText><Control>Update</Control><Succeeded>3</Succeeded><Failed>0</Failed></CommandResult>"
            + "</CommandResults></ScaleResult></ScaleResults></MTTaskResult>";

        private static bool ReadResult(string output, out string result, out List<string> rows)
        {
            string strResult = null;
            DSLogs logs = new DSLogs();
            bool ended = DataParams.GetResultFromString(output, ref strResult, ref logs);
            result = strResult;
            rows = logs.Tables["DTLogs"].Rows.Cast<System.Data.DataRow>()
                .Select(r => string.Join("|", r["colScaleNo"], r["colCommand"], r["colControlType"], r["colSucceed"], r["colFailed"], r["colMemo"])).ToList();
            return ended;
        }

        [Fact]
        public void GetResultFromString_FillsLogsAndTellsWhetherTheTaskEnded()
        {
            Assert.True(ReadResult(string.Format(ResultWithRoutesAndScales, "Complete"), out string result, out List<string> rows));
            Assert.Equal("0", result);
            // The repeated scale, command and control keeps its last result.
            Assert.Equal(new[] { "R1|Item|Update|1|0|", "1|Item|Update|3|0|" }, rows);

            // Error counts as ended and Running does not. Log rows are filled in both cases.
            Assert.True(ReadResult(string.Format(ResultWithRoutesAndScales, "Error"), out result, out rows));
            Assert.False(ReadResult(string.Format(ResultWithRoutesAndScales, "Running"), out result, out rows));
            Assert.Equal(2, rows.Count);
        }

        [Fact]
        public void GetResultFromString_EndsOnAnUnreadableResult()
        {
            // With no ReturnCode, the result is "Result Error" and the task counts as ended, even
            // while Running.
            Assert.True(ReadResult("<MTTaskResult><TaskStatus>Running</TaskStatus></MTTaskResult>", out string result, out List<string> rows));
            Assert.Equal("Result Error", result);

            XmlException parserError = Assert.Throws<XmlException>(() => Load("<MTTaskResult>"));
            Assert.True(ReadResult("<MTTaskResult>", out result, out rows));
            // On a parse failure, the result is the parser's message, then CRLF, then the raw
            // text.
            Assert.Equal(parserError.Message + "\r\n<MTTaskResult>", result);
            Assert.Empty(rows);
        }

        [Fact]
        public void GetResultFromFile_ReadsTheResultFile()
        {
            using (TestFolder folder = new TestFolder())
            {
                string fileName = folder.Root + "Result.xml";
                File.WriteAllText(fileName, string.Format(ResultWithRoutesAndScales, "Complete"));
                string strResult = null;
                DSLogs logs = new DSLogs();

                // Gives the same result and rows as reading the same text from a string.
                Assert.True(DataParams.GetResultFromFile(fileName, ref strResult, ref logs));
                Assert.Equal("0", strResult);
                Assert.Equal(2, logs.Tables["DTLogs"].Rows.Count);
            }
        }
    }
}
