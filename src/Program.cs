/*
 * Loads a map from command tags to MappingConfig at construction, then reads standard input one
 * line at a time and dispatches on the first word of each line. Most commands build a request with
 * DataParams, run it through the IExecute, and print the task ID, the result text, the ended flag
 * and the log rows. The log data set dsLogs is shared by every line: it is passed by ref to
 * DataParams, and WriteLogs then prints whatever rows it holds. configPath and inputDataPath are
 * joined to file names by plain string concatenation, so both must end with a separator. Any
 * exception raised by a line becomes that line's only output, and the loop goes on to the next
 * line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using TestTools.Execute;

namespace TestTools
{
    /// <summary>
    /// 程序入口: reads typed commands from standard input, one a line, and runs each task job
    /// through DataParams and the scale API.
    /// </summary>
    internal class Program
    {
        #region State(属性)
        /// <summary>
        /// 配置目录(以分隔符结尾)
        /// </summary>
        private readonly string configPath;

        /// <summary>
        /// 资料目录(以分隔符结尾)
        /// </summary>
        private readonly string inputDataPath;

        /// <summary>
        /// 命令映射: command tag to its MappingConfig
        /// </summary>
        private readonly Dictionary<string, MappingConfig> configDatas;

        /// <summary>
        /// 任务执行者
        /// </summary>
        private readonly IExecute execute;

        /// <summary>
        /// 日志数据集
        /// </summary>
        private DSLogs dsLogs = new DSLogs();
        #endregion

        /// <summary>
        /// Keys each MappingConfig element by its CommandTag attribute. Because the indexer
        /// assigns, a later element with the same tag replaces an earlier one. A missing or
        /// malformed MappingConfig.xml throws here, and Main reports the message and exits with 1.
        /// </summary>
        public Program(string configPath, string inputDataPath, IExecute execute)
        {
            this.configPath = configPath;
            this.inputDataPath = inputDataPath;
            this.execute = execute;
            configDatas = new Dictionary<string, MappingConfig>();
            XmlDocument document = new XmlDocument();
            document.Load(configPath + "MappingConfig.xml");
            foreach (XmlElement element in document.SelectNodes("MappingConfigs/MappingConfig"))
            {
                configDatas[element.GetAttribute("CommandTag")] = new MappingConfig
                {
                    DisplayName = element.GetAttribute("DisplayName"),
                    CommandText = element.GetAttribute("CommandText")
                };
            }
        }

        /// <summary>
        /// mono TestTools.exe &lt;configPath&gt; &lt;inputDataPath&gt;, each ending in a separator.
        /// </summary>
        private static int Main(string[] args)
        {
            // Exactly two arguments are accepted. Extra arguments are rejected too, not ignored.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: mono TestTools.exe <configPath> <inputDataPath>");
                return 1;
            }
            Program program;
            try
            {
                // Full paths, as Mono finds a file by a path joined with "\\" only when it is absolute.
                program = new Program(Path.GetFullPath(args[0]), Path.GetFullPath(args[1]), new DLLExecute());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            string line;
            // ReadLine returns null at the end of input, which ends the loop. The exit code is 0
            // even when some lines failed, because RunLine catches their errors itself.
            while ((line = Console.ReadLine()) != null)
            {
                program.RunLine(line, Console.Out);
            }
            return 0;
        }

        #region 命令
        /// <summary>
        /// 执行一行命令 and prints what came back; a failing line prints the error's message.
        /// </summary>
        public void RunLine(string line, TextWriter output)
        {
            // Splitting on spaces and tabs with empty entries removed means runs of blanks act as
            // one separator. A blank line yields no words and prints nothing.
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            try
            {
                switch (words[0])
                {
                    case "send":
                        {
                            // The task arguments start right after "send". For example, "send 0
                            // Update false true PLU DEPT" gives TaskType 0, Control Update,
                            // ClearData false, Synch true and the command tags PLU and DEPT.
                            TaskParams taskParams = ReadTaskParams(words, 1, "send <taskType> <control> <clearData> <synch> <commandTag>...");
                            // The request is built before the TaskID line is written. If it fails,
                            // the output is only the error message.
                            string request = DataParams.GenerateStringData(taskParams, configPath, inputDataPath, configDatas);
                            output.WriteLine("TaskID: " + taskParams.TaskID);
                            WriteResult(execute.ExecuteInString(taskParams.TaskType, taskParams.TaskID, taskParams.Synch, request), output);
                            break;
                        }
                    case "file":
                        {
                            // Here words[1] is the folder, so the task arguments start at index 2.
                            TaskParams taskParams = ReadTaskParams(words, 2, "file <folder> <taskType> <control> <clearData> <synch> <commandTag>...");
                            // A full path, for the same reason as in Main.
                            string folder = Path.GetFullPath(words[1]);
                            DataParams.GenerateFileData(taskParams, folder, configPath, inputDataPath, configDatas);
                            output.WriteLine("TaskID: " + taskParams.TaskID);
                            // ExecuteInFile is given Task.xml in the folder as its input and
                            // Result.xml as its output. The result and log rows are then read back
                            // from Result.xml, not from a returned string.
                            string resultFile = Path.Combine(folder, "Result.xml");
                            output.WriteLine("Executed: " + execute.ExecuteInFile(taskParams.TaskType, taskParams.TaskID, taskParams.Synch, Path.Combine(folder, "Task.xml"), resultFile));
                            string strResult = string.Empty;
                            WriteLogs(DataParams.GetResultFromFile(resultFile, ref strResult, ref dsLogs), strResult, output);
                            break;
                        }
                    case "query":
                        CheckWords(words, 2, "query <taskID>");
                        // The query request is built from a TaskParams that carries only the task
                        // ID.
                        WriteResult(execute.ExecuteQueryTask(DataParams.GenerateQueryData(new TaskParams { TaskID = words[1] })), output);
                        break;
                    case "xml":
                        CheckWords(words, 2, "xml <file>");
                        // This overload reads the task type from the XML itself.
                        WriteResult(execute.ExecuteInString(0, File.ReadAllText(words[1])), output);
                        break;
                    case "status":
                        CheckWords(words, 2, "status <file>");
                        WriteResult(execute.ExecuteQueryStatus(File.ReadAllText(words[1])), output);
                        break;
                    case "cancel":
                        CheckWords(words, 2, "cancel <taskID>");
                        output.WriteLine(execute.ExecuteCancelTask(words[1]));
                        break;
                    case "save":
                        {
                            // An unknown command tag makes the dictionary indexer throw
                            // KeyNotFoundException, which is printed as the line's message. The
                            // template path is configPath, then the tag's DisplayName, then
                            // ".xml".
                            CheckWords(words, 4, "save <dataFile> <commandTag> <xlsxFile>");
                            XmlDocument data = new XmlDocument();
                            data.Load(words[1]);
                            output.WriteLine(DataParams.SaveDataToExcel(data.DocumentElement, configPath + configDatas[words[2]].DisplayName + ".xml", words[3]));
                            break;
                        }
                    case "close":
                        output.WriteLine(execute.ExecuteCloseProcess());
                        break;
                    default:
                        // The catch below turns this into an output line, like any other failure.
                        throw new ArgumentException("Unknown command: " + words[0]);
                }
            }
            catch (Exception ex)
            {
                output.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// 检查参数个数
        /// </summary>
        private static void CheckWords(string[] words, int count, string usage)
        {
            // Only a minimum is checked, so extra words are accepted. In ReadTaskParams the extra
            // words become further command tags.
            if (words.Length < count)
            {
                throw new ArgumentException("Usage: " + usage);
            }
        }

        /// <summary>
        /// 读取任务参数 from &lt;taskType&gt; &lt;control&gt; &lt;clearData&gt; &lt;synch&gt; &lt;commandTag&gt;..., with a new
        /// time-based TaskID.
        /// </summary>
        private static TaskParams ReadTaskParams(string[] words, int start, string usage)
        {
            // Five words are needed from start onward, so send needs at least six words and file
            // at least seven, each with at least one command tag.
            CheckWords(words, start + 5, usage);
            return new TaskParams
            {
                TaskID = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                TaskType = int.Parse(words[start]),
                Control = (EControl)Enum.Parse(typeof(EControl), words[start + 1]),
                ClearData = bool.Parse(words[start + 2]),
                Synch = bool.Parse(words[start + 3]),
                CommandList = words.Skip(start + 4).ToList()
            };
        }

        /// <summary>
        /// 处理结果字符串
        /// </summary>
        private void WriteResult(string strOutput, TextWriter output)
        {
            string strResult = string.Empty;
            // GetResultFromString fills strResult through the ref argument and returns the ended
            // flag that WriteLogs prints.
            WriteLogs(DataParams.GetResultFromString(strOutput, ref strResult, ref dsLogs), strResult, output);
        }

        /// <summary>
        /// 输出结果: the result text, whether the task has ended, and one line per log row.
        /// </summary>
        private void WriteLogs(bool ended, string strResult, TextWriter output)
        {
            output.WriteLine("Result: " + strResult);
            output.WriteLine("Ended: " + ended);
            // Every row now in DTLogs is printed, one tab-separated line each, with the start, end
            // and percent columns left out.
            foreach (DataRow row in dsLogs.Tables["DTLogs"].Rows)
            {
                output.WriteLine(string.Join("\t", "Log:", row["colScaleNo"], row["colCommand"], row["colControlType"], row["colSucceed"], row["colFailed"], row["colMemo"]));
            }
        }
        #endregion
    }
}
