/*
 * Provides a base executor whose operations are all virtual and throw NotImplementedException by
 * default. A subclass overrides only the operations it supports. Any operation it leaves alone
 * fails at call time rather than returning a default value.
 */
using System;

namespace TestTools.Execute
{
    public abstract class AbstractExecute : IExecute
    {
        #region IExecute 成员 EXE
        /// <summary>
        /// Only this class and its subclasses can change this flag; outside callers can only read
        /// it.
        /// </summary>
        public bool Running { get; protected set; }

        /// <summary>
        /// 执行命令行(输入输出文件)
        /// </summary>
        /// <param name="input">输入文件</param>
        /// <param name="output">输出文件</param>
        /// <returns>错误码</returns>
        public virtual bool ExecuteInFile(int tasktype, string taskID, bool synch, string input, string output)
        {
            // Reaching this throw means the concrete executor did not override the file-based
            // call; every other operation here has the same default.
            throw new NotImplementedException();
        }

        /// <summary>
        /// 执行命令行(输入输出字符串)
        /// </summary>
        /// <param name="strInput">输入字符串</param>
        /// <returns>输出字符串</returns>
        public virtual string ExecuteInString(int tasktype, string taskID, bool synch, string strInput)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This overload has no task ID or sync flag, so an override has to obtain any it needs
        /// from strInput itself.
        /// </summary>
        public virtual string ExecuteInString(int tasktype, string strInput)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 执行命令行(查询任务返回状态字符串)
        /// </summary>
        /// <param name="strInput">输入字符串</param>
        /// <returns>输出字符串</returns>
        public virtual string ExecuteQueryTask(string strInput)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 执行命令行(取消任务)
        /// </summary>
        /// <param name="strInput">输入字符串</param>
        /// <returns>输出字符串</returns>
        public virtual bool ExecuteCancelTask(string strInput)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 关闭执行命令行
        /// </summary>
        /// <returns>输出字符串</returns>
        public virtual bool ExecuteCloseProcess()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 执行QueryStatus
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns>输出字符串</returns>
        public virtual string ExecuteQueryStatus(string strInput)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
