/*
 * Carries one message for the UI or a batch as a type, subject and content; JsonUtil picks one of
 * the five type constants for each of its build methods.
 */
namespace EAT.Commons.Utilities
{
    /// <summary>
    /// 返回给界面或批处理的消息
    /// </summary>
    public class ResultMsg
    {
        public const string TypeSuccess = "success";

        public const string TypeInfo = "info";

        public const string TypeWarn = "warn";

        public const string TypeError = "error";

        public const string TypeTimeout = "timeout";

        /// <summary>
        /// 消息类型：success / info / warn / error / timeout
        /// </summary>
        private string _msgType;

        private string _msgSubject;

        private string _msgContent;

        public string MsgType
        {
            get { return _msgType; }
            set { _msgType = value; }
        }

        public string MsgSubject
        {
            get { return _msgSubject; }
            set { _msgSubject = value; }
        }

        public string MsgContent
        {
            get { return _msgContent; }
            set { _msgContent = value; }
        }

        /// <summary>
        /// The constructor does not check msgType, so any string is stored as given.
        /// </summary>
        public ResultMsg(string msgType, string msgSubject, string msgContent)
        {
            this.MsgType = msgType;
            this.MsgSubject = msgSubject;
            this.MsgContent = msgContent;
        }
    }
}
