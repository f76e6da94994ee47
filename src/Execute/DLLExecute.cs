/*
 * Maps the executor operations onto functions exported by a native library through P/Invoke, using
 * ANSI strings and stdcall. Calls that return text get a pointer to native memory, copy it into a
 * managed string with Marshal.PtrToStringAnsi, then pass the pointer back to Free. Task type 99
 * goes to the parameter-setting export instead of the task export. The XML overload and the status
 * query overwrite any MTTask/TaskID element with a timestamp first, and return "Input Xml Error"
 * if that rewrite throws.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

namespace TestTools.Execute
{
    public class DLLExecute : AbstractExecute
    {
        #region Post(方法)真正执行DLL

        /// <summary>
        /// 执行DLL(执行任务 输入输出文件)
        /// </summary>
        /// <param name="szTaskID"></param>
        /// <param name="szInput"></param>
        /// <param name="szOutput"></param>
        /// <param name="bSynch"></param>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static bool ExecuteTaskInFile(string szTaskID, string szInput, string szOutput, bool bSynch);

        /// <summary>
        /// 执行DLL(执行任务 输入输出字符串(这里返回内存地址))
        /// </summary>
        /// <param name="szTaskID"></param>
        /// <param name="szInput"></param>
        /// <param name="bSynch"></param>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static IntPtr ExecuteTaskInString(string szTaskID, string szInput, bool bSynch);

        /// <summary>
        /// 执行DLL(查询任务 字符串(这里返回内存地址))
        /// </summary>
        /// <param name="szInput"></param>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static IntPtr QueryTask(string szInput);

        /// <summary>
        /// 执行DLL(查询状态 字符串(这里返回内存地址))
        /// </summary>
        /// <param name="szInput"></param>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static IntPtr QueryStatus(string szInput);

        /// <summary>
        /// 执行DLL(设置参数 字符串(这里返回内存地址))
        /// </summary>
        /// <param name="szInput"></param>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static IntPtr SetParamsInString(string szInput);

        /// <summary>
        /// 执行DLL(释放字符串内存)
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static void Free(IntPtr p);

        /// <summary>
        /// 执行DLL(取消任务)
        /// </summary>
        /// <param name="szInput"></param>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static bool CancelTask(string szInput);

        /// <summary>
        /// 执行DLL(关闭进程)
        /// </summary>
        /// <returns></returns>
        [DllImport("MTScaleAPI.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public extern static bool CloseProcess();
        #endregion

        #region 执行
        /// <summary>
        /// 执行命令行(输入输出文件)
        /// </summary>
        /// <param name="input">输入文件</param>
        /// <param name="output">输出文件</param>
        /// <returns>错误码</returns>
        public override bool ExecuteInFile(int tasktype, string taskID, bool synch, string input, string output)
        {
            bool result = false;
            // Type 99 means a parameter change, which has no file form here, so the method returns
            // false without calling the library.
            if (tasktype != 99)
            {
                result = ExecuteTaskInFile(taskID, input, output, synch);
            }
            return result;
        }

        /// <summary>
        /// 执行命令行(输入输出字符串)
        /// </summary>
        /// <param name="strInput">输入字符串</param>
        /// <returns>输出字符串</returns>
        public override string ExecuteInString(int tasktype, string taskID, bool synch, string strInput)
        {
            string result = string.Empty;
            // 是否修改参数
            if (tasktype == 99)
            {
                // Same 99 rule as the file overload, but taskID and synch are dropped because this
                // export takes only the input string.
                IntPtr p = SetParamsInString(strInput);
                result = Marshal.PtrToStringAnsi(p);
                // Freeing happens only after PtrToStringAnsi has copied the text; freeing first
                // would make the copy read released memory.
                Free(p);
            }
            else
            {
                IntPtr p = ExecuteTaskInString(taskID, strInput, synch);
                result = Marshal.PtrToStringAnsi(p);
                Free(p);
            }
            return result;
        }

        /// <summary>
        /// The tasktype argument is never read; the type comes from the TaskType element inside
        /// strInput.
        /// </summary>
        public override string ExecuteInString(int tasktype, string strInput)
        {
            string strTaskType = "0";
            // 获取 taskType
            XmlDocument doc = new XmlDocument();
            // This parse is outside the try blocks below, so malformed XML reaches the caller as
            // an XmlException, not as "Input Xml Error".
            doc.LoadXml(strInput);
            // A bare name in SelectSingleNode matches only a child of the current node, so MTTask
            // must be the root and TaskType its direct child; otherwise the default "0" stays.
            if (doc.SelectSingleNode("MTTask") != null && doc.SelectSingleNode("MTTask").SelectSingleNode("TaskType") != null)
            {
                // The test below is an exact string match on InnerText: "99" selects parameter
                // setting, while "099" or " 99 " is treated as a task.
                strTaskType = doc.SelectSingleNode("MTTask").SelectSingleNode("TaskType").InnerText;
            }
            string result_str = "";
            // 是否修改参数
            if (strTaskType == "99")
            {
                string taskId = string.Empty;
                try
                {
                    // The format gives 17 digits from year down to milliseconds, so two calls in
                    // the same millisecond get the same ID.
                    taskId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    doc = new XmlDocument();
                    doc.LoadXml(strInput);
                    if (doc.SelectSingleNode("MTTask") != null && doc.SelectSingleNode("MTTask").SelectSingleNode("TaskID") != null)
                    {
                        // Any caller-supplied TaskID is replaced; if the element is missing,
                        // nothing is added.
                        doc.SelectSingleNode("MTTask").SelectSingleNode("TaskID").InnerText = taskId;
                    }
                    // The reserialized document, not the caller's original string, is what the
                    // native call receives.
                    strInput = doc.InnerXml;

                }
                catch (Exception)
                {
                    // This text replaces a native response, so callers can tell the failure apart
                    // only by comparing strings.
                    return "Input Xml Error";
                }
                IntPtr p = SetParamsInString(strInput);
                result_str = Marshal.PtrToStringAnsi(p);
                Free(p);
            }
            else
            {
                string taskId = string.Empty;
                try
                {
                    taskId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    doc = new XmlDocument();
                    doc.LoadXml(strInput);
                    if (doc.SelectSingleNode("MTTask") != null && doc.SelectSingleNode("MTTask").SelectSingleNode("TaskID") != null)
                    {
                        doc.SelectSingleNode("MTTask").SelectSingleNode("TaskID").InnerText = taskId;
                    }
                    strInput = doc.InnerXml;

                }
                catch (Exception)
                {
                    return "Input Xml Error";
                }

                // The same timestamp is passed as the ID argument and inside the XML, and synch is
                // always true in this overload.
                IntPtr p = ExecuteTaskInString(taskId, strInput, true);
                result_str = Marshal.PtrToStringAnsi(p);
                Free(p);
            }

            return result_str;
        }

        /// <summary>
        /// 执行命令行(查询任务返回状态字符串)
        /// </summary>
        /// <param name="strInput">输入字符串</param>
        /// <returns>输出字符串</returns>
        public override string ExecuteQueryTask(string strInput)
        {
            string result = string.Empty;
            // Same copy-then-free order, but the input goes through unchanged, without the TaskID
            // rewrite that ExecuteQueryStatus applies.
            IntPtr p = QueryTask(strInput);
            result = Marshal.PtrToStringAnsi(p);
            Free(p);
            return result;

        }

        /// <summary>
        /// 执行命令行(取消任务)
        /// </summary>
        /// <param name="strInput">输入字符串</param>
        /// <returns>输出字符串</returns>
        public override bool ExecuteCancelTask(string strInput)
        {
            return CancelTask(strInput);
        }

        /// <summary>
        /// 执行命令行(关闭进程)
        /// </summary>
        /// <returns>输出字符串</returns>
        public override bool ExecuteCloseProcess()
        {
            return CloseProcess();
        }
        #endregion

        /// <summary>
        /// Unlike ExecuteQueryTask, this stamps a fresh TaskID and catches parse errors, so
        /// malformed input yields "Input Xml Error" instead of an exception.
        /// </summary>
        public override string ExecuteQueryStatus(string strInput)
        {
            string result = string.Empty;
            string taskId = string.Empty;
            try
            {
                taskId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strInput);
                if (doc.SelectSingleNode("MTTask") != null && doc.SelectSingleNode("MTTask").SelectSingleNode("TaskID") != null)
                {
                    doc.SelectSingleNode("MTTask").SelectSingleNode("TaskID").InnerText = taskId;
                }
                strInput = doc.InnerXml;

            }
            catch (Exception)
            {
                return "Input Xml Error";
            }

            IntPtr p = QueryStatus(strInput);
            result = Marshal.PtrToStringAnsi(p);
            Free(p);
            return result;
        }

    }
}
