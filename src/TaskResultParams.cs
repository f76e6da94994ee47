namespace TestTools
{
    /// <summary>
    /// 任务结果参数
    /// </summary>
    public class TaskResultParams {
    }
}
