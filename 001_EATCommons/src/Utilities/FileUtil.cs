/*
 * Creates a folder on demand and returns the same path, so the call can be nested inside
 * Path.Combine.
 */
using System.IO;

namespace EAT.Commons.Utilities
{
    public static class FileUtil
    {
        /// <summary>
        /// 文件夹不存在时创建，返回该文件夹
        /// </summary>
        public static string CheckDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }
    }
}
