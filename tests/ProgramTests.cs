/*
 * Sends typed lines through Program.RunLine against a new TestFolder and a DLLExecute for each
 * test, and asserts on the printed lines. Run captures one line's output and splits it into lines,
 * dropping empty ones. Log lines follow the format of WriteLogs: "Log:", scale, command, control,
 * succeeded, failed and memo, joined by tabs. xUnit creates a new instance for each test, so no
 * task or log state carries over, and Dispose passes the folder to TestFolder's Dispose.
 */
using System;
using System.IO;
using System.Linq;
using TestTools.Execute;
using Xunit;

namespace TestTools.Tests
{
    /// <summary>
    /// Typed commands through the start's own dispatch, with the scale API stand-in loaded.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly TestFolder folder = new TestFolder();

        private readonly Program program;

        public ProgramTests()
        {
            program = new Program(folder.ConfigPath, folder.DataPath, new DLLExecute());
        }

        public void Dispose()
        {
            folder.Dispose();
        }

        private string[] Run(string line)
        {
            StringWriter output = new StringWriter();
            program.RunLine(line, output);
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] Logs(string[] lines)
        {
            return lines.Where(l => l.StartsWith("Log:")).ToArray();
        }

        private static string TaskID(string[] lines)
        {
            // Only send and file print the TaskID line first, so this is used on their output
            // only.
            return lines[0].Substring("TaskID: ".Length);
        }

        [Fact]
        public void Send_WithSynch_CompletesWithARowPerScaleAndCommand()
        {
            string[] lines = Run("send 0 Update false true PLU DEPT");

            // 17 is the length of the yyyyMMddHHmmssfff task ID.
            Assert.Equal(17, TaskID(lines).Length);
            Assert.Equal(new[] { "Result: 0", "Ended: True" }, lines.Skip(1).Take(2));
            // Three scales, R1, 1 and 2, each get a row for Item and one for Department, for the
            // tags PLU and DEPT. "1\t0\t" means one succeeded, none failed and an empty memo.
            Assert.Equal(new[]
            {
                "Log:\tR1\tItem\tUpdate\t1\t0\t", "Log:\tR1\tDepartment\tUpdate\t1\t0\t",
                "Log:\t1\tItem\tUpdate\t1\t0\t", "Log:\t1\tDepartment\tUpdate\t1\t0\t",
                "Log:\t2\tItem\tUpdate\t1\t0\t", "Log:\t2\tDepartment\tUpdate\t1\t0\t"
            }, Logs(lines));
        }

        [Fact]
        public void Send_WithoutSynch_RunsUntilQueried()
        {
            // Without synch the send returns before the task ends. The later query reports it as
            // ended, with three ReadAll rows for Item.
            string[] sent = Run("send 0 ReadAll false false PLU");
            Assert.Contains("Ended: False", sent);

            string[] queried = Run("query " + TaskID(sent));
            Assert.Equal(new[] { "Result: 0", "Ended: True" }, queried.Take(2));
            Assert.Equal(3, Logs(queried).Length);
            Assert.All(Logs(queried), l => Assert.Contains("\tItem\tReadAll\t", l));
        }

        [Fact]
        public void File_RunsTheTaskFromItsFolder()
        {
            // The folder is out under the test root. The arguments after it follow the send
            // layout.
            string[] lines = Run("file " + folder.Root + "out 0 Update true true PLU");

            Assert.Equal(new[] { "Executed: True", "Result: 0", "Ended: True" }, lines.Skip(1).Take(3));
            // Field 1 of a tab-split log line is the scale number.
            Assert.Equal(new[] { "R1", "1", "2" }, Logs(lines).Select(l => l.Split('\t')[1]));
        }

        [Fact]
        public void Xml_SetsParametersForTaskTypeNinetyNineAndRunsOtherTasks()
        {
            File.WriteAllText(folder.Root + "params.xml", "<MTTask><TaskType>99</TaskType><TaskID>1</TaskID><Parameters /></MTTask>");
            File.WriteAllText(folder.Root + "task.xml", "<MTTask><TaskType>0</TaskType><TaskID>1</TaskID><Scales><Scale><DeviceID>7</DeviceID>"
                + "<Commands><Command><CommandText>Item</CommandText><Control>DeleteAll</Control></Command></Commands></Scale></Scales></MTTask>");

            Assert.Equal(new[] { "Result: 0", "Ended: True" }, Run("xml " + folder.Root + "params.xml"));
            // The first file, with TaskType 99 and empty Parameters, is expected to print no log
            // rows. The second gives one row for its single scale 7 and its DeleteAll command.
            Assert.Equal(new[] { "Result: 0", "Ended: True", "Log:\t7\tItem\tDeleteAll\t1\t0\t" }, Run("xml " + folder.Root + "task.xml"));
        }

        [Fact]
        public void Status_AnswersTheStatusQuery()
        {
            File.WriteAllText(folder.Root + "status.xml", "<MTTask><TaskType>98</TaskType><TaskID>1</TaskID></MTTask>");

            Assert.Equal(new[] { "Result: 0", "Ended: True" }, Run("status " + folder.Root + "status.xml"));
        }

        [Fact]
        public void Cancel_EndsTheTaskWithAnError()
        {
            // The task is sent without synch so that it is still open when cancel runs.
            string taskID = TaskID(Run("send 0 Update false false DEPT"));

            Assert.Equal(new[] { "True" }, Run("cancel " + taskID));
            // Cancelling an unknown task ID returns False.
            Assert.Equal(new[] { "False" }, Run("cancel 1"));
            string[] queried = Run("query " + taskID);
            Assert.Equal("Ended: True", queried[1]);
            // After the cancel, each of the three scales' rows carries the memo Canceled.
            Assert.Equal(3, Logs(queried).Count(l => l.EndsWith("\tDepartment\tUpdate\t1\t0\tCanceled")));
        }

        [Fact]
        public void Close_ForgetsEveryTask()
        {
            string taskID = TaskID(Run("send 0 Update false true DEPT"));

            Assert.Equal(new[] { "True" }, Run("close"));
            // After close, a query for the earlier task is expected to give result -1 and Ended
            // True.
            Assert.Equal(new[] { "Result: -1", "Ended: True" }, Run("query " + taskID));
        }

        [Fact]
        public void Save_WritesReturnedDataToAWorkbook()
        {
            File.WriteAllText(folder.Root + "returned.xml", "<Data><Department><DeptNo>10</DeptNo></Department><Department><DeptNo>20</DeptNo></Department></Data>");

            Assert.Equal(new[] { "True" }, Run("save " + folder.Root + "returned.xml DEPT " + folder.Root + "saved.xlsx"));
            Assert.Equal(new[] { "Department:DeptNo", "10", "20" }, ExcelOperationTests.Cells(ExcelOperation.ReadExcel(folder.Root + "saved.xlsx")));
        }

        [Fact]
        public void ABadLineIsAnsweredWithItsMessageAndTheNextStillRuns()
        {
            // This is Enum.Parse's message for an unknown control name, printed as the whole
            // output.
            Assert.Equal(new[] { "Requested value 'Upload' was not found." }, Run("send 0 Upload false true PLU"));
            // An unknown tag yields a single line, so the failure came before the TaskID line.
            Assert.Single(Run("send 0 Update false true NOPE"));
            File.Delete(folder.DataPath + "PLU.xlsx");
            // With PLU.xlsx removed from the data folder, the one output line names the missing
            // file.
            Assert.Contains("PLU.xlsx", Assert.Single(Run("send 0 Update false true PLU")));
            // A valid line after the failures still runs to the end.
            Assert.Contains("Ended: True", Run("send 0 Update false true DEPT"));
        }
    }
}
