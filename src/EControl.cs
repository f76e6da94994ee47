namespace TestTools
{
    /// <summary>
    /// 命令控制类型, written as text into each Command's Control element.
    /// </summary>
    internal enum EControl
    {
        /// <summary>
        /// 更新: the command's data is sent
        /// </summary>
        Update,

        /// <summary>
        /// 读取全部: no data is sent
        /// </summary>
        ReadAll,

        /// <summary>
        /// 删除全部: no data is sent
        /// </summary>
        DeleteAll
    }
}
