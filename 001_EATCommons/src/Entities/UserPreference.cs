/*
 * Holds one user's mail preference, whether to receive mail and the address, which AdminUserEntity
 * loads and saves as "Y,address" or "N,address"; a new instance starts false and null.
 */
namespace EAT.Commons.Entities
{
    public class UserPreference
    {
        /// <summary>
        /// 邮箱地址
        /// </summary>
        private string _mailAddress;

        /// <summary>
        /// 是否接受邮件
        /// </summary>
        private bool _isReceive;

        public string MailAddress
        {
            get { return _mailAddress; }
            set { _mailAddress = value; }
        }

        public bool IsReceive
        {
            get { return _isReceive; }
            set { _isReceive = value; }
        }

        public UserPreference()
        {
        }
    }
}
