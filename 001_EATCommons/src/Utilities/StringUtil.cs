/*
 * String helpers for tenant URLs and secure passwords.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace EAT.Commons.Utilities
{
    public static class StringUtil
    {
        /// <summary>
        /// 只保留URL的协议、主机和端口，如 https://contoso-admin.sharepoint.com/_layouts/15/online/SiteCollections.aspx => https://contoso-admin.sharepoint.com
        /// </summary>
        public static string TruncateDomain(string url)
        {
            url = (url ?? "").Trim();
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return uri.GetLeftPart(UriPartial.Authority);
            }
            return url.TrimEnd('/');
        }

        /// <summary>
        /// 把URL转换成可以作为文件夹名称的租户名称，如 https://contoso-admin.sharepoint.com => contoso-admin.sharepoint.com
        /// </summary>
        public static string TruncateAddress(string url)
        {
            string address = TruncateDomain(url);
            int index = address.IndexOf("://");
            if (index >= 0)
            {
                address = address.Substring(index + 3);
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                address = address.Replace(c, '_');
            }
            // The colon is replaced after the invalid-character pass because not every platform
            // lists it as invalid, so host:8443 always becomes host_8443.
            return address.Replace(':', '_');
        }

        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                return null;
            }
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // ZeroFreeGlobalAllocUnicode clears the unmanaged copy before freeing it, and
                // since it sits in finally it runs even if reading the string fails.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
