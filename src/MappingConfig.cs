namespace TestTools
{
    /// <summary>
    /// 命令映射配置: what one command tag stands for.
    /// </summary>
    public class MappingConfig
    {
        #region State(属性)
        /// <summary>
        /// 显示名称: the base name of the command's spreadsheet and XML template
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 命令文本: the command sent to the scales
        /// </summary>
        public string CommandText { get; set; }
        #endregion
    }
}
