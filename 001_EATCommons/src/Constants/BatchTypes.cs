/*
 * Names the four batch kinds as string constants; a batch stores one in BatchType, and it appears
 * in its failure messages and log lines.
 */
namespace EAT.Commons.Constants.Batch
{
    /// <summary>
    /// 批处理类型
    /// </summary>
    public static class BatchTypes
    {
        public const string LoadVersion = "LoadVersion";

        public const string Deploy = "Deploy";

        public const string Undeploy = "Undeploy";

        public const string Upgrade = "Upgrade";
    }
}
