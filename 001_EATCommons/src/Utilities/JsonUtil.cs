/*
 * Builds the small result objects sent back to the UI: either a one-entry dictionary or a
 * ResultMsg whose type is fixed by the method chosen.
 */
using System.Collections.Generic;

namespace EAT.Commons.Utilities
{
    /// <summary>
    /// 生成返回给界面的JSON对象
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>
        /// 生成 {key: value} 对象
        /// </summary>
        public static Dictionary<string, object> ToJson(string key, object value)
        {
            // A null key throws when the dictionary is built.
            return new Dictionary<string, object> { { key, value } };
        }

        public static ResultMsg buildSuccessInfo(string subject, string content)
        {
            return new ResultMsg(ResultMsg.TypeSuccess, subject, content);
        }

        /// <summary>
        /// 失败，但只作为提示信息
        /// </summary>
        public static ResultMsg buildFailedInfo(string subject, string content)
        {
            // The message gets TypeInfo here, whereas buildFailedError gives TypeError.
            return new ResultMsg(ResultMsg.TypeInfo, subject, content);
        }

        public static ResultMsg buildWarnInfo(string subject, string content)
        {
            return new ResultMsg(ResultMsg.TypeWarn, subject, content);
        }

        public static ResultMsg buildFailedError(string subject, string content)
        {
            return new ResultMsg(ResultMsg.TypeError, subject, content);
        }

        public static ResultMsg buildTimeoutError()
        {
            // Subject and content are fixed text, so callers pass nothing.
            return new ResultMsg(ResultMsg.TypeTimeout, "Session Timeout", "Session has timed out, please re-log in to service.");
        }
    }
}
