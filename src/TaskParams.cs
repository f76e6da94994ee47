using System.Collections.Generic;

namespace TestTools
{
    /// <summary>
    /// Holds one task's description: its ID, type, command queue and type-specific settings.
    /// </summary>
    internal class TaskParams
    {
        /// <summary>
        /// Both collections start empty rather than null, so callers can add commands and settings
        /// without checking for null first.
        /// </summary>
        public TaskParams() {
            CommandList = new List<string>();
            SettingData = new Dictionary<string, object>();
        }

        #region State(属性)
        /// <summary>
        /// 任务ID
        /// </summary>
        public string TaskID { get; set; }
        /// <summary>
        /// 任务类型
        /// </summary>
        public int TaskType { get; set; }
        /// <summary>
        /// 命令队列
        /// </summary>
        public List<string> CommandList { get; set; }

        /// <summary>
        /// 权限控制对象
        /// </summary>
        public EControl Control { get; set; }

        /// <summary>
        /// 是否清除数据
        /// </summary>
        public bool ClearData { get; set; }

        /// <summary>
        /// 是否同步任务(true:事件完成之后无返回继续下一个task,false:事件完成之后返回继续下一个task)
        /// </summary>
        public bool Synch { get; set; }
        /// <summary>
        /// 任务类型参数
        /// </summary>
        public Dictionary<string, object> SettingData { get; set; }

        #endregion
    }
}
