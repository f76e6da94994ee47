namespace TestTools.Execute
{
    /// <summary>
    /// 任务执行接口: the operations a task executor offers to the program.
    /// </summary>
    public interface IExecute
    {
        #region IExecute 成员
        /// <summary>
        /// 是否正在执行
        /// </summary>
        bool Running { get; }

        /// <summary>
        /// 执行命令行(输入输出文件)
        /// </summary>
        bool ExecuteInFile(int tasktype, string taskID, bool synch, string input, string output);

        /// <summary>
        /// 执行命令行(输入输出字符串)
        /// </summary>
        string ExecuteInString(int tasktype, string taskID, bool synch, string strInput);

        /// <summary>
        /// 执行命令行(输入字符串, 任务ID由执行者生成)
        /// </summary>
        string ExecuteInString(int tasktype, string strInput);

        /// <summary>
        /// 执行命令行(查询任务返回状态字符串)
        /// </summary>
        string ExecuteQueryTask(string strInput);

        /// <summary>
        /// 执行命令行(取消任务)
        /// </summary>
        bool ExecuteCancelTask(string strInput);

        /// <summary>
        /// 关闭执行命令行
        /// </summary>
        bool ExecuteCloseProcess();

        /// <summary>
        /// 执行QueryStatus
        /// </summary>
        string ExecuteQueryStatus(string strInput);
        #endregion
    }
}
