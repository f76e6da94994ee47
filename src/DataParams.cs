/*
 * Turns spreadsheet rows into task-request XML by filling XML templates, and turns result XML back
 * into a log table or a spreadsheet. Templates mark values as "(Column)" or "(Column,Default)" in
 * element text and attributes, and choose their sheet with a Test.TableName attribute. A nested
 * element can name a second sheet, filtered against the current row by Test.RelatedIndex, and the
 * private SetXmlValue overloads expand and fill these by recursion. GenerateStringData returns one
 * request string; GenerateFileData writes Task.xml, DeviceList.xml and one file per device and per
 * data set. GetResultFromXmlDoc, reached directly or through the string and file parsers, fills
 * DTLogs and reports whether the task has ended; the class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Data;
using System.Windows.Forms;
using System.IO;
using TestTools.Exceptions;
using System.Text.RegularExpressions;

namespace TestTools
{
    /// <summary>
    /// 资料参数类
    /// </summary>
    class DataParams
    {
        #region "方法"

        #region "生成数据"
        /// <summary>
        /// 生成字符串作为参数传给EchoAPI
        /// </summary>
        /// <returns>生成字符串</returns>
        public static string GenerateStringData(TaskParams taskParams, string configPath, string inputDataPath, Dictionary<string, MappingConfig> configDatas)
        {
            //参数判断
            if (taskParams == null || taskParams.CommandList == null)
                throw new System.ArgumentNullException();
            // Builds the whole request in memory and returns its XML text: a header, then Routes
            // and Scales each expanded from their own spreadsheet, with a Commands list on every
            // route and scale. Besides ArgumentNullException for a null taskParams or CommandList,
            // it throws ExcelFileException when a workbook gives no tables, and lets
            // XmlDocument.Load exceptions for a missing template pass through.
            XmlDocument xmlDocument = new XmlDocument();
            XmlElement xmlElement = xmlDocument.AppendNode("MTTask");
            xmlElement.AppendNode("TaskType", taskParams.TaskType);
            // In the string form DataFile stays empty; GenerateFileData writes the same element
            // with the name of the device list file.
            xmlElement.AppendNode("DataFile", "");
            xmlElement.AppendNode("TaskID", taskParams.TaskID);
            //任务类型为4时直接返回结果
            if (taskParams.TaskType == 4)
                return xmlDocument.InnerXml;
            //构建临时资料

            Dictionary<string, string> dicTempDatas = new Dictionary<string, string>();
            //构建最终资料
            foreach (string commandTag in taskParams.CommandList)
            {
                // Per-command data is gathered only for tags that configDatas knows and only when
                // Control is neither ReadAll nor DeleteAll; in those two modes no command below
                // gets a DataFile or Data element.
                if (configDatas.ContainsKey(commandTag) && taskParams.Control != EControl.ReadAll && taskParams.Control != EControl.DeleteAll)
                {
                    // Paths are joined by plain concatenation, so inputDataPath and configPath
                    // must end with a separator; the workbook and its template share the command's
                    // DisplayName as file name.
                    DataSet dsExcelData = ExcelOperation.ReadExcel(inputDataPath + configDatas[commandTag].DisplayName + ".xlsx");
                    if (dsExcelData == null || dsExcelData.Tables.Count == 0)
                        throw new ExcelFileException();
                    //读取xml模板

                    XmlDocument dxXmlTemp = new XmlDocument();
                    // The template is loaded fresh for each command, so the filled copies never
                    // alter it between commands.
                    dxXmlTemp.Load(configPath + configDatas[commandTag].DisplayName + ".xml");
                    // Every top-level element of the template is expanded once per matching
                    // spreadsheet row. The declaration and any comment are skipped because
                    // SetXmlValue would treat them as a table template.
                    for (int i = 0; i < dxXmlTemp.ChildNodes.Count; i++)
                    {
                        if (dxXmlTemp.ChildNodes[i].NodeType == XmlNodeType.Element)
                        {
                            // The result is a new document whose Data root holds one filled copy
                            // of the template per spreadsheet row; a template whose sheet is
                            // absent from the workbook yields an empty Data root.
                            XmlDocument doc = SetXmlValue(dxXmlTemp.ChildNodes[i], dsExcelData);
                            XmlNode node = doc.SelectSingleNode("Data");
                            // Commands whose rows produced nothing are left out of dicTempDatas
                            // and therefore get no data below.
                            if (node.ChildNodes.Count > 0)
                            {
                                // The stored value is the Data root's InnerXml, the filled rows
                                // without the wrapper. Entries are keyed by CommandText, and
                                // Dictionary.Add throws ArgumentException when a tag appears twice
                                // in CommandList or two tags share a CommandText.
                                dicTempDatas.Add(configDatas[commandTag].CommandText, node.InnerXml);
                            }
                        }
                    }
                }
            }
            //处理部门站台信息

            XmlElement xmlRouteElement = xmlElement.AppendNode("Routes");
            // Route and scale file names come from the project resources, not from configDatas,
            // and both workbooks are required for every task type other than 4, whatever Control
            // is.
            DataSet dsRouteExcelData = ExcelOperation.ReadExcel(inputDataPath + Properties.Resources.RouteList + ".xlsx");
            if (dsRouteExcelData == null || dsRouteExcelData.Tables.Count == 0)
                throw new ExcelFileException();
            //读取xml模板

            XmlDocument dxRouteXmlTemp = new XmlDocument();
            dxRouteXmlTemp.Load(configPath + Properties.Resources.RouteList + ".xml");
            for (int i = 0; i < dxRouteXmlTemp.ChildNodes.Count; i++)
            {
                if (dxRouteXmlTemp.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    // The route template is expanded with no relation filter, so every row of its
                    // sheet becomes a route.
                    XmlDocument doc = SetXmlValue(dxRouteXmlTemp.ChildNodes[i], dsRouteExcelData);
                    XmlNode node = doc.SelectSingleNode("Data");
                    if (node.ChildNodes.Count > 0)
                    {
                        for (int j = 0; j < node.ChildNodes.Count; j++)
                        {
                            // ImportNode is needed because the filled rows belong to SetXmlValue's
                            // own document; each imported row becomes a direct child of Routes.
                            xmlRouteElement.AppendChild(xmlDocument.ImportNode(node.ChildNodes[j], true));
                        }
                    }
                }
            }

            //处理命令信息

            XmlNode xmlRouteNode = null;
            // Only the imported route rows are walked; each gets a Commands element with one
            // Command per CommandList entry, in list order.
            for (int i = 0; i < xmlRouteElement.ChildNodes.Count; i++)
            {
                xmlRouteNode = xmlRouteElement.ChildNodes[i];
                if (xmlRouteNode.NodeType == XmlNodeType.Element)
                {
                    XmlNode commandsNode = xmlRouteNode.AppendNode("Commands");
                    for (int j = 0; j < taskParams.CommandList.Count; j++)
                    {
                        // Every tag in CommandList must be a key of configDatas, because the
                        // indexer throws KeyNotFoundException here even though the data loop above
                        // only skipped unknown tags.
                        MappingConfig mc = configDatas[taskParams.CommandList[j]];
                        XmlNode xmlCommand = commandsNode.AppendNode("Command");
                        xmlCommand.AppendNode("CommandText", mc.CommandText);
                        // A new GUID is made per command per route, so one command sent to two
                        // routes carries two different CommandIDs.
                        xmlCommand.AppendNode("CommandID", Guid.NewGuid().ToString());
                        // The enum is written by member name, for example ReadAll.
                        xmlCommand.AppendNode("Control", taskParams.Control.ToString());
                        xmlCommand.AppendNode("ClearData", taskParams.ClearData ? "true" : "false");

                        //处理额外参数

                        string strAdditional = "";
                        // Route children whose names contain "T1." become name:value pairs with
                        // that prefix removed, each led by a comma; for example T1.Port=9100 and
                        // T1.Baud=9600 give ",Port:9100,Baud:9600". The Commands and
                        // AdditionalConfig children added here contain no "T1." and so never feed
                        // into the string.
                        foreach (XmlNode node in xmlRouteNode.ChildNodes)
                        {
                            if (node.Name.Contains("T1."))
                                strAdditional += "," + node.Name.Replace("T1.", "") + ":" + node.InnerText;
                        }
                        // A route with no "T1." children adds no AdditionalConfig anywhere.
                        if (strAdditional != "")
                        {
                            xmlElement.AppendNode("AdditionalConfig", strAdditional);
                            xmlRouteNode.AppendNode("AdditionalConfig", strAdditional);
                            xmlCommand.AppendNode("AdditionalConfig", strAdditional);
                        }
                        // The command's Data element receives the stored rows as markup, so each
                        // route gets its own copy of the same data under a fresh DataFile name.
                        if (dicTempDatas.ContainsKey(mc.CommandText))
                        {
                            xmlCommand.AppendNode("DataFile", Guid.NewGuid().ToString() + ".xml");
                            XmlNode specialDatasNode = xmlCommand.AppendNode("Data");
                            specialDatasNode.InnerXml = dicTempDatas[mc.CommandText];
                        }
                    }
                }
            }

            //处理秤信息

            XmlElement xmlScaleElement = xmlElement.AppendNode("Scales");
            // The scale section mirrors the route section: ScaleList is expanded under Scales and
            // each scale is given the same Commands structure.
            DataSet dsScaleExcelData = ExcelOperation.ReadExcel(inputDataPath + Properties.Resources.ScaleList + ".xlsx");
            if (dsScaleExcelData == null || dsScaleExcelData.Tables.Count == 0)
                throw new ExcelFileException();
            //读取xml模板

            XmlDocument dxScaleXmlTemp = new XmlDocument();
            dxScaleXmlTemp.Load(configPath + Properties.Resources.ScaleList + ".xml");
            for (int i = 0; i < dxScaleXmlTemp.ChildNodes.Count; i++)
            {
                if (dxScaleXmlTemp.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    XmlDocument doc = SetXmlValue(dxScaleXmlTemp.ChildNodes[i], dsScaleExcelData);
                    XmlNode node = doc.SelectSingleNode("Data");
                    if (node.ChildNodes.Count > 0)
                    {
                        for (int j = 0; j < node.ChildNodes.Count; j++)
                        {
                            xmlScaleElement.AppendChild(xmlDocument.ImportNode(node.ChildNodes[j], true));
                        }
                    }
                }
            }
            XmlNode xmlScaleNode = null;
            for (int i = 0; i < xmlScaleElement.ChildNodes.Count; i++)
            {
                xmlScaleNode = xmlScaleElement.ChildNodes[i];
                if (xmlScaleNode.NodeType == XmlNodeType.Element)
                {
                    XmlNode commandsNode = xmlScaleNode.AppendNode("Commands");
                    for (int j = 0; j < taskParams.CommandList.Count; j++)
                    {
                        // Same precondition as for routes: a tag missing from configDatas throws
                        // KeyNotFoundException.
                        MappingConfig mc = configDatas[taskParams.CommandList[j]];
                        XmlNode xmlCommand = commandsNode.AppendNode("Command");
                        xmlCommand.AppendNode("CommandText", mc.CommandText);
                        xmlCommand.AppendNode("CommandID", Guid.NewGuid().ToString());
                        xmlCommand.AppendNode("Control", taskParams.Control.ToString());
                        xmlCommand.AppendNode("ClearData", taskParams.ClearData ? "true" : "false");

                        //处理额外参数

                        string strAdditional = "";
                        // As for routes, only this scale's own "T1." children are collected.
                        foreach (XmlNode node in xmlScaleNode.ChildNodes)
                        {
                            if (node.Name.Contains("T1."))
                                strAdditional += "," + node.Name.Replace("T1.", "") + ":" + node.InnerText;
                        }
                        if (strAdditional != "")
                        {
                            xmlElement.AppendNode("AdditionalConfig", strAdditional);
                            xmlScaleNode.AppendNode("AdditionalConfig", strAdditional);
                            xmlCommand.AppendNode("AdditionalConfig", strAdditional);
                        }
                        if (dicTempDatas.ContainsKey(mc.CommandText))
                        {
                            xmlCommand.AppendNode("DataFile", Guid.NewGuid().ToString() + ".xml");
                            XmlNode specialDatasNode = xmlCommand.AppendNode("Data");
                            specialDatasNode.InnerXml = dicTempDatas[mc.CommandText];
                        }
                    }
                }
            }

            // The root ends up holding the header, Routes, the AdditionalConfig entries from the
            // route loop, Scales and then those from the scale loop, in that order.
            return xmlDocument.InnerXml;
        }
        #endregion

        #region "获取文件资料"
        /// <summary>
        /// 生成文件目录下资料
        /// </summary>
        /// <returns></returns>
        public static void GenerateFileData(TaskParams taskParams, string input, string configPath, string inputDataPath, Dictionary<string, MappingConfig> configDatas)
        {
            //参数判断
            if (taskParams == null || taskParams.CommandList == null)
                throw new System.ArgumentNullException();
            // All output lands in the input folder, which is created when missing.
            if (!Directory.Exists(input))
                Directory.CreateDirectory(input);
            //生成Task.xml文件

            XmlDocument taskXmlDocument = new XmlDocument();
            // DataFile names the device list file; the same element is read back at the end to
            // choose where the device list is saved.
            XmlElement xmlElement = taskXmlDocument.AppendNode("MTTask");
            xmlElement.AppendNode("TaskType", taskParams.TaskType);
            xmlElement.AppendNode("DataFile", "DeviceList.xml");
            xmlElement.AppendNode("TaskID", taskParams.TaskID);
            // FileMode.Create truncates an existing Task.xml. It is saved before anything else, so
            // it exists even for task type 4 or when a later step throws.
            FileStream fileStream = new FileStream(input + "\\Task.xml", FileMode.Create);
            using (StreamWriter sw = new StreamWriter(fileStream, Encoding.UTF8))
            {
                taskXmlDocument.Save(sw);
                sw.Flush();
                sw.Close();
            }
            fileStream.Close();
            //任务类型为4时直接返回

            if (taskParams.TaskType == 4)
                return;
            //构建临时资料

            XmlDocument deviceXmlDocument = new XmlDocument();
            // Routes and scales share one Devices list here, unlike the string form, which keeps
            // them in separate Routes and Scales elements.
            XmlElement xmlDevicesElement = deviceXmlDocument.AppendNode("Devices");
            Dictionary<string, string> dicTempDatas = new Dictionary<string, string>();
            //构建最终资料
            foreach (string commandTag in taskParams.CommandList)
            {
                // Same gathering rule as in GenerateStringData: only known tags, and nothing in
                // ReadAll or DeleteAll mode.
                if (configDatas.ContainsKey(commandTag) && taskParams.Control != EControl.ReadAll && taskParams.Control != EControl.DeleteAll)
                {
                    DataSet dsExcelData = ExcelOperation.ReadExcel(inputDataPath + configDatas[commandTag].DisplayName + ".xlsx");
                    if (dsExcelData == null || dsExcelData.Tables.Count == 0)
                        throw new ExcelFileException();
                    //读取xml模板

                    XmlDocument dxXmlTemp = new XmlDocument();
                    dxXmlTemp.Load(configPath + configDatas[commandTag].DisplayName + ".xml");
                    for (int i = 0; i < dxXmlTemp.ChildNodes.Count; i++)
                    {
                        if (dxXmlTemp.ChildNodes[i].NodeType == XmlNodeType.Element)
                        {
                            XmlDocument doc = SetXmlValue(dxXmlTemp.ChildNodes[i], dsExcelData);
                            XmlNode node = doc.SelectSingleNode("Data");
                            if (node.ChildNodes.Count > 0)
                            {
                                // Dictionary.Add throws ArgumentException on a repeated
                                // CommandText, as in the string form.
                                dicTempDatas.Add(configDatas[commandTag].CommandText, node.InnerXml);
                            }
                        }
                    }
                }
            }
            //处理部门站台信息

            DataSet dsRouteExcelData = ExcelOperation.ReadExcel(inputDataPath + Properties.Resources.RouteList + ".xlsx");
            // As in GenerateStringData, the route and scale workbooks are required for every task
            // type except 4.
            if (dsRouteExcelData == null || dsRouteExcelData.Tables.Count == 0)
                throw new ExcelFileException();
            //读取xml模板

            XmlDocument dxRouteXmlTemp = new XmlDocument();
            dxRouteXmlTemp.Load(configPath + Properties.Resources.RouteList + ".xml");
            for (int i = 0; i < dxRouteXmlTemp.ChildNodes.Count; i++)
            {
                if (dxRouteXmlTemp.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    XmlDocument doc = SetXmlValue(dxRouteXmlTemp.ChildNodes[i], dsRouteExcelData);
                    XmlNode node = doc.SelectSingleNode("Data");
                    if (node.ChildNodes.Count > 0)
                    {
                        for (int j = 0; j < node.ChildNodes.Count; j++)
                        {
                            // Each device row gets a DataFile child with a fresh GUID name before
                            // import; that file will hold the device's Commands document.
                            node.ChildNodes[j].AppendNode("DataFile", Guid.NewGuid().ToString() + ".xml");
                            xmlDevicesElement.AppendChild(deviceXmlDocument.ImportNode(node.ChildNodes[j], true));
                        }
                    }
                }
            }

            //处理秤信息

            DataSet dsScaleExcelData = ExcelOperation.ReadExcel(inputDataPath + Properties.Resources.ScaleList + ".xlsx");
            if (dsScaleExcelData == null || dsScaleExcelData.Tables.Count == 0)
                throw new ExcelFileException();
            //读取xml模板

            XmlDocument dxScaleXmlTemp = new XmlDocument();
            dxScaleXmlTemp.Load(configPath + Properties.Resources.ScaleList + ".xml");
            for (int i = 0; i < dxScaleXmlTemp.ChildNodes.Count; i++)
            {
                if (dxScaleXmlTemp.ChildNodes[i].NodeType == XmlNodeType.Element)
                {
                    XmlDocument doc = SetXmlValue(dxScaleXmlTemp.ChildNodes[i], dsScaleExcelData);
                    XmlNode node = doc.SelectSingleNode("Data");
                    if (node.ChildNodes.Count > 0)
                    {
                        for (int j = 0; j < node.ChildNodes.Count; j++)
                        {
                            // Scale rows are named the same way and appended after the routes in
                            // the same Devices list.
                            node.ChildNodes[j].AppendNode("DataFile", Guid.NewGuid().ToString() + ".xml");
                            xmlDevicesElement.AppendChild(deviceXmlDocument.ImportNode(node.ChildNodes[j], true));
                        }
                    }
                }
            }
            // For each device, a standalone Commands document is built and saved under the
            // device's own DataFile; each command that has data gets a further file named by the
            // command's DataFile.
            for (int i = 0; i < xmlDevicesElement.ChildNodes.Count; i++)
            {
                XmlNode xmlDeviceNode = xmlDevicesElement.ChildNodes[i];
                if (xmlDeviceNode.NodeType == XmlNodeType.Element)
                {
                    XmlDocument commandDocument = new XmlDocument();
                    XmlNode commandsNode = commandDocument.AppendNode("Commands");
                    for (int j = 0; j < taskParams.CommandList.Count; j++)
                    {
                        // A tag missing from configDatas throws KeyNotFoundException here, as in
                        // the string form.
                        MappingConfig mc = configDatas[taskParams.CommandList[j]];
                        XmlNode xmlCommand = commandsNode.AppendNode("Command");
                        xmlCommand.AppendNode("CommandText", mc.CommandText);
                        xmlCommand.AppendNode("CommandID", Guid.NewGuid().ToString());
                        xmlCommand.AppendNode("Control", taskParams.Control.ToString());
                        xmlCommand.AppendNode("ClearData", taskParams.ClearData ? "true" : "false");

                        //处理额外参数

                        string strAdditional = "";
                        // The DataFile child added to each device has no "T1." in its name, so it
                        // never enters the additional string.
                        foreach (XmlNode node in xmlDeviceNode.ChildNodes)
                        {
                            if (node.Name.Contains("T1."))
                                strAdditional += "," + node.Name.Replace("T1.", "") + ":" + node.InnerText;
                        }
                        if (strAdditional != "")
                        {
                            xmlElement.AppendNode("AdditionalConfig", strAdditional);
                            xmlDeviceNode.AppendNode("AdditionalConfig", strAdditional);
                            xmlCommand.AppendNode("AdditionalConfig", strAdditional);
                        }
                        // Only commands with stored rows get a data file, whose Data root holds
                        // those rows.
                        if (dicTempDatas.ContainsKey(mc.CommandText))
                        {
                            xmlCommand.AppendNode("DataFile", Guid.NewGuid().ToString() + ".xml");
                            XmlDocument dataDocument = new XmlDocument();
                            XmlNode specialDatasNode = dataDocument.AppendNode("Data");
                            specialDatasNode.InnerXml = dicTempDatas[mc.CommandText];
                            // For six command texts, compared in lower case, each element of the
                            // matching name may hold a DataFile child that names a file under
                            // inputDataPath. That file is copied into input with overwrite, and a
                            // name whose file does not exist is skipped without error. Element
                            // names must be spelled exactly LabelFormat, LabelPreview, File,
                            // Firmware, Bram or Execute, because XPath matching is case-sensitive.
                            if (mc.CommandText.ToLower() == "labelformat")
                            {
                                foreach (XmlNode node in specialDatasNode.SelectNodes("LabelFormat"))
                                {
                                    // The source path joins inputDataPath and the name with a
                                    // backslash, and the copy keeps the same relative name inside
                                    // input.
                                    if (node.SelectSingleNode("DataFile") != null && File.Exists(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText))
                                        File.Copy(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText, input + "\\" + node.SelectSingleNode("DataFile").InnerText, true);
                                }
                            }
                            if (mc.CommandText.ToLower() == "labelpreview")
                            {
                                foreach (XmlNode node in specialDatasNode.SelectNodes("LabelPreview"))
                                {
                                    if (node.SelectSingleNode("DataFile") != null && File.Exists(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText))
                                        File.Copy(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText, input + "\\" + node.SelectSingleNode("DataFile").InnerText, true);
                                }
                            }
                            if (mc.CommandText.ToLower() == "file")
                            {
                                foreach (XmlNode node in specialDatasNode.SelectNodes("File"))
                                {
                                    if (node.SelectSingleNode("DataFile") != null && File.Exists(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText))
                                        File.Copy(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText, input + "\\" + node.SelectSingleNode("DataFile").InnerText, true);
                                }
                            }
                            if (mc.CommandText.ToLower() == "firmware")
                            {
                                foreach (XmlNode node in specialDatasNode.SelectNodes("Firmware"))
                                {
                                    if (node.SelectSingleNode("DataFile") != null && File.Exists(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText))
                                        File.Copy(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText, input + "\\" + node.SelectSingleNode("DataFile").InnerText, true);
                                }
                            }
                            if (mc.CommandText.ToLower() == "bram")
                            {
                                foreach (XmlNode node in specialDatasNode.SelectNodes("Bram"))
                                {
                                    if (node.SelectSingleNode("DataFile") != null && File.Exists(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText))
                                        File.Copy(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText, input + "\\" + node.SelectSingleNode("DataFile").InnerText, true);
                                }
                            }
                            if (mc.CommandText.ToLower() == "execute")
                            {
                                foreach (XmlNode node in specialDatasNode.SelectNodes("Execute"))
                                {
                                    if (node.SelectSingleNode("DataFile") != null && File.Exists(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText))
                                        File.Copy(inputDataPath + "\\" + node.SelectSingleNode("DataFile").InnerText, input + "\\" + node.SelectSingleNode("DataFile").InnerText, true);
                                }
                            }
                            // The file name is read back from the DataFile just appended to the
                            // command. OpenOrCreate opens without truncating; the name is a GUID
                            // generated just above.
                            fileStream = new FileStream(input + "\\" + xmlCommand.SelectSingleNode("DataFile").InnerText, FileMode.OpenOrCreate);
                            using (StreamWriter sw2 = new StreamWriter(fileStream, Encoding.UTF8))
                            {
                                dataDocument.Save(sw2);
                                sw2.Flush();
                                sw2.Close();
                            }
                            fileStream.Close();
                            // Polls in one-millisecond sleeps until the file is visible at its
                            // path and does not return before that.
                            while (!File.Exists(input + "\\" + xmlCommand.SelectSingleNode("DataFile").InnerText))
                            {
                                System.Threading.Thread.Sleep(1);
                            }
                        }
                    }
                    // The device's Commands document is saved after all of its data files, under
                    // the GUID name given to the device row when it was imported.
                    fileStream = new FileStream(input + "\\" + xmlDeviceNode.SelectSingleNode("DataFile").InnerText, FileMode.OpenOrCreate);
                    using (StreamWriter sw2 = new StreamWriter(fileStream, Encoding.UTF8))
                    {
                        commandDocument.Save(sw2);
                        sw2.Flush();
                        sw2.Close();
                    }
                    fileStream.Close();
                    while (!File.Exists(input + "\\" + xmlDeviceNode.SelectSingleNode("DataFile").InnerText))
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
            }
            // The device list is written last, after every device and data file, under the name
            // held by the Task.xml DataFile element.
            fileStream = new FileStream(input + "\\" + xmlElement.SelectSingleNode("DataFile").InnerText, FileMode.Create);
            using (StreamWriter sw = new StreamWriter(fileStream, Encoding.UTF8))
            {
                deviceXmlDocument.Save(sw);
                sw.Flush();
                sw.Close();
            }
            fileStream.Close();
            while (!File.Exists(input + "\\" + xmlElement.SelectSingleNode("DataFile").InnerText))
            {
                System.Threading.Thread.Sleep(1);
            }
        }
        #endregion

        #region "更新本地文档"
        /// <summary>
        /// 生成查询获取结果对象文件
        /// </summary>
        /// <returns></returns>
        public static string GenerateQueryData(TaskParams taskParams)
        {
            //参数判断
            if (taskParams == null)
                throw new System.ArgumentNullException();
            // Builds a request with TaskType 97 whose own TaskID is a new GUID, while the task
            // asked about goes in TaskIDs/TaskID. Only a null taskParams is rejected; CommandList
            // is not read.
            XmlDocument xmlDocument = new XmlDocument();
            XmlElement xmlElement = xmlDocument.AppendNode("MTTask");
            xmlElement.AppendNode("TaskType", 97);
            xmlElement.AppendNode("DataFile", "");
            xmlElement.AppendNode("TaskID", Guid.NewGuid().ToString());
            XmlElement xmlTaskIDs = xmlElement.AppendNode("TaskIDs");
            xmlTaskIDs.AppendNode("TaskID", taskParams.TaskID);
            return xmlDocument.InnerXml;
        }
        #endregion

        #region "处理结果"
        /// <summary>
        /// Parses strOutput as XML text and hands the document to GetResultFromXmlDoc, returning
        /// its answer. A parse failure also returns true, with strResult set to the exception
        /// message, a CRLF and the raw text.
        /// </summary>
        public static bool GetResultFromString(string strOutput, ref string strResult, ref DSLogs dsLogs)
        {
            // The log table is cleared before the try, so a null dsLogs or a missing DTLogs table
            // throws to the caller instead of being reported in strResult.
            dsLogs.Tables["DTLogs"].Clear();
            strResult = string.Empty;
            try
            {
                XmlDocument taskResult = new XmlDocument();
                //Load result file
                taskResult.LoadXml(strOutput);
                return GetResultFromXmlDoc(taskResult, ref strResult, ref dsLogs);
            }
            catch (Exception ex)
            {
                strResult = ex.Message + "\r\n" + strOutput;
                return true;
            }
        }

        /// <summary>
        /// Works like GetResultFromString, except that strOutput is a path or URI given to
        /// XmlDocument.Load; a missing or unreadable file is reported the same way, with the path
        /// after the message.
        /// </summary>
        public static bool GetResultFromFile(string strOutput, ref string strResult, ref DSLogs dsLogs)
        {
            dsLogs.Tables["DTLogs"].Clear();
            strResult = string.Empty;
            try
            {
                XmlDocument taskResult = new XmlDocument();
                //Load result file
                taskResult.Load(strOutput);
                return GetResultFromXmlDoc(taskResult, ref strResult, ref dsLogs);
            }
            catch (Exception ex)
            {
                strResult = ex.Message + "\r\n" + strOutput;
                return true;
            }
        }

        #endregion

        #region "保助结果记录"
        /// <summary>
        /// 保存返回资料为Excel
        /// </summary>
        /// <returns></returns>
        public static bool SaveDataToExcel(XmlNode ndData, string configFile, string fileName)
        {
            //读取表名
            XmlDocument doc = new XmlDocument();
            // The template here has the same placeholder form used for requests, read the other
            // way round to turn result XML into rows. Load exceptions are not caught.
            doc.Load(configFile);
            DataSet ds = new DataSet();
            // A document holds one root element, so this yields one table; the element check skips
            // the declaration and comments.
            foreach (XmlNode node in doc.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    string name = node.Name;
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        // Here Test.TableName is matched ignoring case, whereas SetXmlValue
                        // matches it exactly.
                        if (attr.Name.Equals("Test.TableName", StringComparison.CurrentCultureIgnoreCase))
                        {
                            name = attr.Value;
                            break;
                        }
                    }
                    // A table is added per top-level template element, named by Test.TableName or
                    // else by the element name. Adding a second table with the same name makes
                    // DataTableCollection.Add throw.
                    ds.Tables.Add(new DataTable(name));
                    // The columns are the template's placeholders: on the root's attributes and in
                    // the text of its elements.
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        // Each placeholder attribute on the root adds a column named by its inner
                        // column name, once only.
                        SetDataColumn(attr, ds.Tables[name]);
                    }
                    // Text placeholders are gathered from the root and all nested elements.
                    // Placeholder attributes on nested elements add no column, so the column check
                    // in GetXmlValue drops them.
                    SetDataColumn(node, ds, name);
                    // One row per element of ndData that bears the template element's name.
                    foreach (XmlNode dataNode in ndData.SelectNodes(node.Name))
                    {
                        // SelectNodes with the bare element name picks direct children of ndData
                        // only, not deeper descendants.
                        DataRow row = ds.Tables[name].NewRow();
                        // Only columns for which the data node has a value are set; the rest stay
                        // DBNull.
                        GetXmlValue(node, dataNode, row);
                        ds.Tables[name].Rows.Add(row);
                    }
                }
            }

            // The method returns whatever ExcelOperation.WriteExcel reports for the filled set.
            return ExcelOperation.WriteExcel(ds, fileName);
        }

        /// <summary>
        /// 检查结果并写入日志数据集
        /// </summary>
        /// <param name="docTaskResult"></param>
        /// <param name="strResult"></param>
        /// <returns>任务是否结束</returns>
        public static bool GetResultFromXmlDoc(XmlDocument docTaskResult, ref string strResult, ref DSLogs dsLogs)
        {
            // Clearing here as well as in the two callers means each call reflects only this
            // document, so Rows.Find below merges repeats only within one result.
            dsLogs.Tables["DTLogs"].Clear();
            strResult = string.Empty;
            try
            {
                if (docTaskResult == null)
                {
                    strResult = "Result Error";
                    return true;
                }
                // Either an MTTaskResults wrapper is accepted, and only its first MTTaskResult is
                // read, or an MTTaskResult at the root.
                XmlNode xmlNodeTaskResult = docTaskResult.SelectSingleNode("MTTaskResults");
                XmlNode xmlNodeResult = null;
                if (xmlNodeTaskResult != null)
                {
                    xmlNodeResult = xmlNodeTaskResult.SelectSingleNode("MTTaskResult");
                }
                else
                {
                    xmlNodeResult = docTaskResult.SelectSingleNode("MTTaskResult");
                }
                // Each malformed shape returns true with "Result Error", the same value returned
                // for a finished task.
                if (xmlNodeResult == null)
                {
                    strResult = "Result Error";
                    return true;
                }
                if (xmlNodeResult.SelectSingleNode("ReturnCode") == null)
                {
                    strResult = "Result Error";
                    return true;
                }
                // strResult keeps the ReturnCode text unless an exception below replaces it with
                // its message.
                strResult = xmlNodeResult.SelectSingleNode("ReturnCode").InnerText;
                //Route Results
                XmlNode xmlNodeRouteResults = xmlNodeResult.SelectSingleNode("RouteResults");
                // Command results nested under routes are read first, then those placed directly
                // under MTTaskResult; both paths fill the same table the same way.
                if (xmlNodeRouteResults != null)
                {
                    foreach (XmlNode routeResult in xmlNodeRouteResults.SelectNodes("RouteResult"))
                    {
                        XmlNode xmlNodeScaleResults = routeResult.SelectSingleNode("ScaleResults");
                        if (xmlNodeScaleResults != null)
                        {
                            foreach (XmlNode scaleResult in xmlNodeScaleResults.SelectNodes("ScaleResult"))
                            {
                                // A missing DeviceID, CommandText or Control reads as an empty
                                // string and still forms part of the key.
                                string strScaleID = scaleResult.SelectSingleNode("DeviceID") != null ? scaleResult.SelectSingleNode("DeviceID").InnerText : "";
                                XmlNode commandResults = scaleResult.SelectSingleNode("CommandResults");
                                if (commandResults != null)
                                {
                                    foreach (XmlNode commandResult in commandResults.SelectNodes("CommandResult"))
                                    {
                                        string strCommand = commandResult.SelectSingleNode("CommandText") != null ? commandResult.SelectSingleNode("CommandText").InnerText : "";
                                        string strControlType = commandResult.SelectSingleNode("Control") != null ? commandResult.SelectSingleNode("Control").InnerText : "";
                                        // Rows.Find expects DTLogs to have a primary key that
                                        // takes scale number, command and control type in this
                                        // order; without a key it throws and the catch reports
                                        // that message. When a key occurs twice, the later
                                        // CommandResult overwrites the earlier row.
                                        DataRow row = dsLogs.Tables["DTLogs"].Rows.Find(new object[] { strScaleID, strCommand, strControlType });
                                        if (row == null)
                                        {
                                            row = dsLogs.Tables["DTLogs"].NewRow();
                                            row["colScaleNo"] = strScaleID;
                                            row["colCommand"] = strCommand;
                                            row["colControlType"] = strControlType;
                                            row["colSucceed"] = commandResult.SelectSingleNode("Succeeded") != null ? commandResult.SelectSingleNode("Succeeded").InnerText : "";
                                            row["colFailed"] = commandResult.SelectSingleNode("Failed") != null ? commandResult.SelectSingleNode("Failed").InnerText : "";
                                            // colMemo is ErrorMessage followed directly by
                                            // OtherMessage, with no separator; for example
                                            // "Timeout" and "Retry 2" give "TimeoutRetry 2".
                                            row["colMemo"] = commandResult.SelectSingleNode("ErrorMessage") != null ? commandResult.SelectSingleNode("ErrorMessage").InnerText : "";
                                            row["colMemo"] += commandResult.SelectSingleNode("OtherMessage") != null ? commandResult.SelectSingleNode("OtherMessage").InnerText : "";
                                            row["colStartTime"] = commandResult.SelectSingleNode("StartTime") != null ? commandResult.SelectSingleNode("StartTime").InnerText : "";
                                            row["colEndTime"] = commandResult.SelectSingleNode("EndTime") != null ? commandResult.SelectSingleNode("EndTime").InnerText : "";
                                            row["colProcessPercent"] = commandResult.SelectSingleNode("ProcessPercent") != null ? commandResult.SelectSingleNode("ProcessPercent").InnerText : "";
                                            dsLogs.Tables["DTLogs"].Rows.Add(row);
                                        }
                                        else
                                        {
                                            row["colScaleNo"] = strScaleID;
                                            row["colCommand"] = strCommand;
                                            row["colControlType"] = strControlType;
                                            row["colSucceed"] = commandResult.SelectSingleNode("Succeeded") != null ? commandResult.SelectSingleNode("Succeeded").InnerText : "";
                                            row["colFailed"] = commandResult.SelectSingleNode("Failed") != null ? commandResult.SelectSingleNode("Failed").InnerText : "";
                                            row["colMemo"] = commandResult.SelectSingleNode("ErrorMessage") != null ? commandResult.SelectSingleNode("ErrorMessage").InnerText : "";
                                            row["colMemo"] += commandResult.SelectSingleNode("OtherMessage") != null ? commandResult.SelectSingleNode("OtherMessage").InnerText : "";
                                            row["colStartTime"] = commandResult.SelectSingleNode("StartTime") != null ? commandResult.SelectSingleNode("StartTime").InnerText : "";
                                            row["colEndTime"] = commandResult.SelectSingleNode("EndTime") != null ? commandResult.SelectSingleNode("EndTime").InnerText : "";
                                            row["colProcessPercent"] = commandResult.SelectSingleNode("ProcessPercent") != null ? commandResult.SelectSingleNode("ProcessPercent").InnerText : "";
                                        }
                                    }
                                    // AcceptChanges after each scale's commands marks the rows
                                    // unchanged, so the table keeps no pending edits.
                                    dsLogs.Tables["DTLogs"].AcceptChanges();
                                }
                            }
                        }
                    }
                }
                //Scale Results
                {
                    // After these top-level scale results, the task counts as ended when
                    // TaskStatus reads Complete or Error in any letter case; any other status
                    // returns false.
                    XmlNode xmlNodeScaleResults = xmlNodeResult.SelectSingleNode("ScaleResults");
                    if (xmlNodeScaleResults != null)
                    {
                        foreach (XmlNode scaleResult in xmlNodeScaleResults.SelectNodes("ScaleResult"))
                        {
                            string strScaleID = scaleResult.SelectSingleNode("DeviceID") != null ? scaleResult.SelectSingleNode("DeviceID").InnerText : "";
                            XmlNode commandResults = scaleResult.SelectSingleNode("CommandResults");
                            if (commandResults != null)
                            {
                                foreach (XmlNode commandResult in commandResults.SelectNodes("CommandResult"))
                                {
                                    string strCommand = commandResult.SelectSingleNode("CommandText") != null ? commandResult.SelectSingleNode("CommandText").InnerText : "";
                                    string strControlType = commandResult.SelectSingleNode("Control") != null ? commandResult.SelectSingleNode("Control").InnerText : "";
                                    DataRow row = dsLogs.Tables["DTLogs"].Rows.Find(new object[] { strScaleID, strCommand, strControlType });
                                    if (row == null)
                                    {
                                        row = dsLogs.Tables["DTLogs"].NewRow();
                                        row["colScaleNo"] = strScaleID;
                                        row["colCommand"] = strCommand;
                                        row["colControlType"] = strControlType;
                                        row["colSucceed"] = commandResult.SelectSingleNode("Succeeded") != null ? commandResult.SelectSingleNode("Succeeded").InnerText : "";
                                        row["colFailed"] = commandResult.SelectSingleNode("Failed") != null ? commandResult.SelectSingleNode("Failed").InnerText : "";
                                        row["colMemo"] = commandResult.SelectSingleNode("ErrorMessage") != null ? commandResult.SelectSingleNode("ErrorMessage").InnerText : "";
                                        row["colMemo"] += commandResult.SelectSingleNode("OtherMessage") != null ? commandResult.SelectSingleNode("OtherMessage").InnerText : "";
                                        row["colStartTime"] = commandResult.SelectSingleNode("StartTime") != null ? commandResult.SelectSingleNode("StartTime").InnerText : "";
                                        row["colEndTime"] = commandResult.SelectSingleNode("EndTime") != null ? commandResult.SelectSingleNode("EndTime").InnerText : "";
                                        row["colProcessPercent"] = commandResult.SelectSingleNode("ProcessPercent") != null ? commandResult.SelectSingleNode("ProcessPercent").InnerText : "";
                                        dsLogs.Tables["DTLogs"].Rows.Add(row);
                                    }
                                    else
                                    {
                                        row["colScaleNo"] = strScaleID;
                                        row["colCommand"] = strCommand;
                                        row["colControlType"] = strControlType;
                                        row["colSucceed"] = commandResult.SelectSingleNode("Succeeded") != null ? commandResult.SelectSingleNode("Succeeded").InnerText : "";
                                        row["colFailed"] = commandResult.SelectSingleNode("Failed") != null ? commandResult.SelectSingleNode("Failed").InnerText : "";
                                        row["colMemo"] = commandResult.SelectSingleNode("ErrorMessage") != null ? commandResult.SelectSingleNode("ErrorMessage").InnerText : "";
                                        row["colMemo"] += commandResult.SelectSingleNode("OtherMessage") != null ? commandResult.SelectSingleNode("OtherMessage").InnerText : "";
                                        row["colStartTime"] = commandResult.SelectSingleNode("StartTime") != null ? commandResult.SelectSingleNode("StartTime").InnerText : "";
                                        row["colEndTime"] = commandResult.SelectSingleNode("EndTime") != null ? commandResult.SelectSingleNode("EndTime").InnerText : "";
                                        row["colProcessPercent"] = commandResult.SelectSingleNode("ProcessPercent") != null ? commandResult.SelectSingleNode("ProcessPercent").InnerText : "";
                                    }
                                }
                                dsLogs.Tables["DTLogs"].AcceptChanges();
                            }
                        }
                    }
                    //Get task return value
                    if (xmlNodeResult.SelectSingleNode("TaskStatus").InnerText.Equals("Complete", StringComparison.CurrentCultureIgnoreCase) ||
                        xmlNodeResult.SelectSingleNode("TaskStatus").InnerText.Equals("Error", StringComparison.CurrentCultureIgnoreCase))
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception ex)
            {
                // A missing TaskStatus element throws NullReferenceException, which lands here:
                // strResult then holds that message instead of the ReturnCode, and true is
                // returned.
                strResult = ex.Message;
                return true;
            }
        }
        #endregion

        #region "Private"
        #region "Data"
        /// <summary>
        /// Expands a template element into one filled copy per row of its sheet, collected under
        /// the Data root of a new document. The sheet is named by Test.TableName, matched
        /// case-sensitively, or else by the element name; for example &lt;Device
        /// Test.TableName="Scales"&gt; with a four-row Scales sheet gives four Device elements.
        /// </summary>
        private static XmlDocument SetXmlValue(XmlNode xmlNode, DataSet dataSet)
        {
            //Define a xmldocument
            XmlDocument doc = new XmlDocument();
            //Append a root element to xmldocument
            XmlElement xmlRoot = doc.AppendNode("Data");
            string strTableName = xmlNode.Name;
            foreach (XmlAttribute attr in xmlNode.Attributes)
            {
                if (attr.Name == "Test.TableName")
                {
                    strTableName = attr.Value;
                    break;
                }
            }
            // A template whose sheet is absent yields an empty Data root rather than an error.
            if (!dataSet.Tables.Contains(strTableName))
                return doc;
            //遍历Excel资料生成Device资料
            DataTable tableData = dataSet.Tables[strTableName];
            for (int j = 0; j < tableData.Rows.Count; j++)
            {
                // Each row starts from a deep clone, so the template itself stays unfilled for the
                // next row.
                XmlNode xmlNodeTemp = xmlNode.CloneNode(true);
                SetXmlValue(xmlNodeTemp, tableData, j);
                // ImportNode copies the filled clone into the new document, because the clone
                // still belongs to the template's document.
                xmlRoot.AppendChild(doc.ImportNode(xmlNodeTemp, true));
            }
            return doc;
        }

        /// <summary>
        /// 指定相关行数据
        /// </summary>
        /// <returns></returns>
        private static XmlDocument SetXmlValue(XmlNode xmlNode, DataSet dataSet, int relatedIndex)
        {
            //Define a xmldocument
            XmlDocument doc = new XmlDocument();
            //Append a root element to xmldocument
            XmlElement xmlRoot = doc.AppendNode("Data");
            // Performs the same expansion as the two-argument overload, but the rows can be
            // filtered against row relatedIndex of a related sheet. It is reached from the
            // row-filling overload when a nested element names a different sheet.
            string strTableName = xmlNode.Name;
            string strRelatedKey = string.Empty;
            foreach (XmlAttribute attr in xmlNode.Attributes)
            {
                if (attr.Name == "Test.TableName")
                {
                    strTableName = attr.Value;
                }
                // Test.RelatedIndex has the form RelatedTable.RelatedColumn--OwnColumn.
                if (attr.Name == "Test.RelatedIndex")
                {
                    strRelatedKey = attr.Value;
                }
            }
            if (!dataSet.Tables.Contains(strTableName))
                return doc;

            //遍历Excel资料生成Device资料
            //处理相关数据
            string strMatch = @"^(.*)\.(.*)--(.*)$";
            Regex reg = new Regex(strMatch, RegexOptions.IgnoreCase);
            string strRelatedTableName = string.Empty;
            string strRelatedColumn = string.Empty;
            string strTableColumn = string.Empty;
            // For example "Routes.ID--RouteID" gives table Routes, column ID and own column
            // RouteID. A missing or non-matching value leaves all three empty, which turns the
            // filter below off.
            if (reg.IsMatch(strRelatedKey))
            {
                Match mat = reg.Match(strRelatedKey);
                strRelatedTableName = mat.Groups[1].Value;
                strRelatedColumn = mat.Groups[2].Value;
                strTableColumn = mat.Groups[3].Value;
            }
            DataTable tableData = dataSet.Tables[strTableName];
            for (int j = 0; j < tableData.Rows.Count; j++)
            {
                // The filter applies only when the related sheet, its column and this sheet's
                // column all exist; otherwise every row is kept. relatedIndex must be a valid row
                // index of the related sheet.
                if (dataSet.Tables.Contains(strRelatedTableName) && dataSet.Tables[strRelatedTableName].Columns.Contains(strRelatedColumn)
                    && tableData.Columns.Contains(strTableColumn))
                {
                    // Cells are compared by their ToString() text, so an empty cell matches only
                    // empty cells; for example related ID "7" keeps only rows whose own column
                    // reads "7".
                    string strRelatedValue = dataSet.Tables[strRelatedTableName].Rows[relatedIndex][strRelatedColumn] == null ?
                                                string.Empty : dataSet.Tables[strRelatedTableName].Rows[relatedIndex][strRelatedColumn].ToString();
                    string strTableValue = tableData.Rows[j][strTableColumn] == null ? string.Empty : 
                        tableData.Rows[j][strTableColumn].ToString();
                    if (strRelatedValue != strTableValue)
                        continue;
                }

                XmlNode xmlNodeTemp = xmlNode.CloneNode(true);
                SetXmlValue(xmlNodeTemp, tableData, j);
                xmlRoot.AppendChild(doc.ImportNode(xmlNodeTemp, true));
            }

            return doc;
        }

        /// <summary>
        /// 处理动态数据
        /// </summary>
        /// <returns></returns>
        private static void SetXmlValue(XmlNode xmlNode, DataTable table, int startIndex)
        {
            // Fills one cloned template element in place from row startIndex of table.
            // Placeholders in attributes and text are replaced, Test.* attributes are removed, and
            // a nested element naming another sheet is swapped for that sheet's related rows.
            string strTableName = table.TableName;
            // Test.TableName is honoured only on elements that have children; an empty element
            // keeps the current sheet.
            if (xmlNode.ChildNodes.Count > 0 && xmlNode.Attributes != null)
            {
                foreach (XmlAttribute attr in xmlNode.Attributes)
                {
                    if (attr.Name == "Test.TableName")
                        strTableName = attr.Value;
                }
            }
            // A different sheet name means a nested table: the element is expanded through the
            // DataSet overload with startIndex as the related row, the filled copies are inserted
            // where it stood, and the element itself is removed.
            if (strTableName != table.TableName)
            {
                // A nested sheet missing from the workbook leaves the element as it was,
                // placeholders and Test.* attributes included.
                if (!table.DataSet.Tables.Contains(strTableName))
                    return;
                XmlDocument xmlData = SetXmlValue(xmlNode, table.DataSet, startIndex);
                XmlNode tmpXmlNode = xmlData.SelectSingleNode("Data");
                XmlNode rootXmlNode = xmlNode.ParentNode;
                for (int i = 0; i < tmpXmlNode.ChildNodes.Count; i++)
                    rootXmlNode.InsertBefore(rootXmlNode.OwnerDocument.ImportNode(tmpXmlNode.ChildNodes[i], true), xmlNode);
                rootXmlNode.RemoveChild(xmlNode);
                return;
            }
            if (xmlNode.Attributes != null)
            {
                // Test.* attributes are collected and removed after the loop, so the foreach never
                // sees the collection change while it runs.
                List<XmlAttribute> attributes = new List<XmlAttribute>();
                foreach (XmlAttribute attr in xmlNode.Attributes)
                {
                    // Removing them strips the Test.TableName and Test.RelatedIndex markers from
                    // the output, while every other attribute has its placeholder filled.
                    if (attr.Name.StartsWith("Test."))
                        attributes.Add(attr);
                    else
                        SetXmlValue(attr, table, startIndex);
                }
                for (int i = 0; i < attributes.Count; i++)
                    xmlNode.Attributes.Remove(attributes[i]);
            }
            //增加处理分组数据//过滤所有数字时以，分隔
            string strMatch = @"^\((.*),(.*)\)$";
            // There are two placeholder forms, "(Column,Default)" and "(Column)". The two-part
            // pattern is tried first and its groups are greedy, so "(A,B,C)" reads column "A,B"
            // with default "C".
            Regex reg = new Regex(strMatch, RegexOptions.IgnoreCase);
            string strMatch2 = @"^\((.*)\)$";
            Regex reg2 = new Regex(strMatch2, RegexOptions.IgnoreCase);

            for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
            {
                XmlNode node = xmlNode.ChildNodes[i];
                //infonode
                if (node.NodeType == XmlNodeType.Text)
                {
                    string strColumn = "";
                    string strInnerText = "";
                    // The test uses the whole element's InnerText, so an element is filled only
                    // when its entire text is one placeholder; for example (Port,9100) becomes the
                    // row's Port value, or 9100 when that cell is empty or the column is missing.
                    // Text that matches neither form stays as it is.
                    if (reg.IsMatch(xmlNode.InnerText))
                    {
                        Match mat = reg.Match(xmlNode.InnerText);
                        strColumn = mat.Groups[1].Value;
                        strInnerText = mat.Groups[2].Value;
                        if (table.Columns.Contains(strColumn))
                        {
                            if (!string.IsNullOrEmpty(table.Rows[startIndex][strColumn].ToString()))
                                xmlNode.InnerText = table.Rows[startIndex][strColumn].ToString();
                            else
                                xmlNode.InnerText = strInnerText;

                        }
                        else
                            xmlNode.InnerText = strInnerText;
                    }
                    else if (reg2.IsMatch(xmlNode.InnerText))
                    {
                        // The one-part form has no default, so an empty cell or a missing column
                        // leaves the text empty.
                        Match mat = reg2.Match(xmlNode.InnerText);
                        strColumn = mat.Groups[1].Value;
                        if (table.Columns.Contains(strColumn))
                        {
                            if (!string.IsNullOrEmpty(table.Rows[startIndex][strColumn].ToString()))
                                xmlNode.InnerText = table.Rows[startIndex][strColumn].ToString();
                            else
                                xmlNode.InnerText = strInnerText;
                        }
                        else
                            xmlNode.InnerText = strInnerText;
                    }
                }
                else
                {
                    // Child elements and other non-text nodes are filled recursively from the same
                    // row. A nested table element is replaced by its related rows, none or many, so
                    // the index moves past them to the next sibling.
                    int childCount = xmlNode.ChildNodes.Count;
                    SetXmlValue(node, table, startIndex);
                    // Example: a placeholder replaced by three related rows raises the count by
                    // two, so i advances by two and the loop's increment lands on the next
                    // sibling. Replaced by none, the count falls by one, so i steps back one and
                    // the sibling that moved into this slot is still visited.
                    i += xmlNode.ChildNodes.Count - childCount;
                }
            }
        }

        /// <summary>
        /// Walks the template element and its descendants and adds a string column for every text
        /// placeholder, under the column name from either form; a column already present is not
        /// added again. Attributes are not visited here.
        /// </summary>
        private static void SetDataColumn(XmlNode xmlNode, DataSet dataSet, string tableName)
        {
            //增加处理分组数据//过滤所有数字时以，分隔
            string strMatch = @"^\((.*),(.*)\)$";
            Regex reg = new Regex(strMatch, RegexOptions.IgnoreCase);
            string strMatch2 = @"^\((.*)\)$";
            Regex reg2 = new Regex(strMatch2, RegexOptions.IgnoreCase);
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                //infonode
                if (node.NodeType == XmlNodeType.Text)
                {
                    string strColumn = "";
                    // As when filling, the element's whole InnerText must be the placeholder.
                    if (reg.IsMatch(xmlNode.InnerText))
                    {
                        Match mat = reg.Match(xmlNode.InnerText);
                        strColumn = mat.Groups[1].Value;
                        if (!dataSet.Tables[tableName].Columns.Contains(strColumn))
                            dataSet.Tables[tableName].Columns.Add(strColumn);
                    }
                    else if (reg2.IsMatch(xmlNode.InnerText))
                    {
                        Match mat = reg2.Match(xmlNode.InnerText);
                        strColumn = mat.Groups[1].Value;
                        if (!dataSet.Tables[tableName].Columns.Contains(strColumn))
                            dataSet.Tables[tableName].Columns.Add(strColumn);
                    }
                }
                else
                {
                    SetDataColumn(node, dataSet, tableName);
                }
            }
        }

        /// <summary>
        /// Fills one attribute from row startIndex by the same rules as element text: "(Id,0)"
        /// becomes the row's Id, or 0 when the cell is empty or the column is absent; "(Id)"
        /// becomes empty in those cases; any other value is kept.
        /// </summary>
        private static void SetXmlValue(XmlAttribute attr, DataTable table, int startIndex)
        {
            //增加处理分组数据//过滤所有数字时以，分隔
            string strMatch = @"^\((.*),(.*)\)$";
            Regex reg = new Regex(strMatch, RegexOptions.IgnoreCase);
            string strMatch2 = @"^\((.*)\)$";
            Regex reg2 = new Regex(strMatch2, RegexOptions.IgnoreCase);
            string strValue = "";
            string strDefault = "";
            //infonode
            if (reg.IsMatch(attr.Value))
            {
                Match mat = reg.Match(attr.Value);
                strValue = mat.Groups[1].Value;
                strDefault = mat.Groups[2].Value;
                if (table.Columns.Contains(strValue))
                {
                    if (!string.IsNullOrEmpty(table.Rows[startIndex][strValue].ToString()))
                        attr.Value = table.Rows[startIndex][strValue].ToString();
                    else
                        attr.Value = strDefault;
                }
                else
                    attr.Value = strDefault;
            }
            else if (reg2.IsMatch(attr.Value))
            {
                Match mat = reg2.Match(attr.Value);
                strValue = mat.Groups[1].Value;
                if (table.Columns.Contains(strValue))
                {
                    if (!string.IsNullOrEmpty(table.Rows[startIndex][strValue].ToString()))
                        attr.Value = table.Rows[startIndex][strValue].ToString();
                    else
                        attr.Value = strDefault;
                }
                else
                    attr.Value = strDefault;
            }
        }

        /// <summary>
        /// Adds the column named by an attribute placeholder to the table, once only; values that
        /// are not placeholders add nothing.
        /// </summary>
        private static void SetDataColumn(XmlAttribute attr, DataTable table)
        {
            //增加处理分组数据//过滤所有数字时以，分隔
            string strMatch = @"^\((.*),(.*)\)$";
            Regex reg = new Regex(strMatch, RegexOptions.IgnoreCase);
            string strMatch2 = @"^\((.*)\)$";
            Regex reg2 = new Regex(strMatch2, RegexOptions.IgnoreCase);
            string strValue = "";
            if (reg.IsMatch(attr.Value))
            {
                Match mat = reg.Match(attr.Value);
                strValue = mat.Groups[1].Value;
                if (!table.Columns.Contains(strValue))
                {
                    table.Columns.Add(strValue);
                }
            }
            else if (reg2.IsMatch(attr.Value))
            {
                Match mat = reg2.Match(attr.Value);
                strValue = mat.Groups[1].Value;
                if (!table.Columns.Contains(strValue))
                    table.Columns.Add(strValue);
            }
        }

        /// <summary>
        /// Reads into the row what the data node holds where the template node has placeholders: in
        /// its attributes, in its text and, matched by name, in its child elements.
        /// </summary>
        private static void GetXmlValue(XmlNode templateNode, XmlNode dataNode, DataRow row)
        {
            // A template child element with no element of the same name in the data node arrives
            // here as null and adds nothing to the row.
            if (dataNode == null)
                return;
            if (templateNode.Attributes != null)
            {
                foreach (XmlAttribute attr in templateNode.Attributes)
                    GetXmlValue(attr, dataNode, row);
            }
            foreach (XmlNode node in templateNode.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Text)
                {
                    // As when filling, the placeholder must be the template element's whole text;
                    // the data node's whole InnerText is then copied into the column.
                    string strColumn = GetPlaceholderColumn(templateNode.InnerText);
                    if (strColumn != null && row.Table.Columns.Contains(strColumn))
                        row[strColumn] = dataNode.InnerText;
                }
                else if (node.NodeType == XmlNodeType.Element)
                {
                    // dataNode[name] picks the first child element of that name, so of repeated
                    // elements only the first is read.
                    GetXmlValue(node, dataNode[node.Name], row);
                }
            }
        }

        /// <summary>
        /// Reads into the row the data node's attribute of the same name as a template attribute
        /// that holds a placeholder.
        /// </summary>
        private static void GetXmlValue(XmlAttribute attr, XmlNode dataNode, DataRow row)
        {
            string strColumn = GetPlaceholderColumn(attr.Value);
            // Attributes are matched by the same name on the data node; a data node without that
            // attribute leaves the column untouched.
            XmlAttribute dataAttribute = dataNode.Attributes == null ? null : dataNode.Attributes[attr.Name];
            if (strColumn != null && dataAttribute != null && row.Table.Columns.Contains(strColumn))
                row[strColumn] = dataAttribute.Value;
        }

        /// <summary>
        /// The column that a "(Column,Default)" or "(Column)" placeholder names, or null.
        /// </summary>
        private static string GetPlaceholderColumn(string text)
        {
            // Example: "(Weight,0)" and "(Weight)" both give Weight, and "Weight" gives null. The
            // two-part pattern is tried first so that the default is not read as part of the name,
            // which would give "Weight,0".
            Match mat = Regex.Match(text, @"^\((.*),(.*)\)$");
            if (!mat.Success)
                mat = Regex.Match(text, @"^\((.*)\)$");
            return mat.Success ? mat.Groups[1].Value : null;
        }
        #endregion

        #endregion

        #endregion
    }
}
