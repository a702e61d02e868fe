/*
 * Sends one HTML mail per call over SMTP, using the sender, host and port read from PropertiesUtil
 * at call time, and reports the outcome as a line of text instead of throwing.
 */
using log4net;
using System;
using System.Net.Mail;

namespace EAT.Commons.Utilities
{
    /// <summary>
    /// 通过SMTP发送邮件，服务器设置在System.properties（Mail.Host, Mail.Port, Mail.From）
    /// </summary>
    public class MailHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MailHelper));

        private static MailHelper instance;

        private MailHelper()
        {
        }

        /// <summary>
        /// The single instance is created on first request and holds no settings; every setting is
        /// read inside SendEmail.
        /// </summary>
        public static MailHelper getInstance()
        {
            if (instance == null)
            {
                instance = new MailHelper();
            }
            return instance;
        }

        /// <summary>
        /// 发送HTML邮件，返回发送状态
        /// </summary>
        public string SendEmail(string to, string subject, string htmlBody)
        {
            PropertiesUtil properties = PropertiesUtil.GetInstance();
            try
            {
                // A missing or non-numeric Mail.Port falls back to 25.
                using (MailMessage message = new MailMessage(properties.Get("Mail.From"), to, subject, htmlBody))
                using (SmtpClient client = new SmtpClient(properties.Get("Mail.Host"), properties.GetInt("Mail.Port") ?? 25))
                {
                    message.IsBodyHtml = true;
                    client.Send(message);
                }
                Logger.InfoFormat("Mail '{0}' is sent to {1}.", subject, to);
                return "Mail is sent to " + to + ".";
            }
            catch (Exception ex)
            {
                // Any failure, including a missing Mail.From or an invalid address, is logged and
                // returned as text starting with Failed, so callers learn of a failure only from
                // the returned string.
                Logger.Error("Failed to send mail to " + to, ex);
                return "Failed to send mail to " + to + ": " + ex.Message;
            }
        }
    }
}
