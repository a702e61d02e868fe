/*
 * Holds per-tenant state for one admin URL: a lazily filled map of admin user entries and the app
 * catalog address. The address is resolved in three steps: the in-memory value, then the value
 * SystemUtil holds for this admin URL, then a default built from the admin URL. Only the default
 * is written back, both in memory and through SystemUtil.
 */
using EAT.Commons.Constants;
using EAT.Commons.Utilities;
using System.Collections.Generic;
namespace EAT.Commons.Entities
{
    /// <summary>
    /// 租户相关属性集合类
    /// </summary>
    public class TenantCollectionsEntity
    {
        /// <summary>
        /// SPONLineTenantAdmin Url 因为针对一个集合里面的租户，不会重复
        /// </summary>
        private string _adminUrl;

        /// <summary>
        /// WAA版本信息
        /// </summary>
        private string _wAAVersion;

        /// <summary>
        /// AppCatalog地址
        /// </summary>
        private string _appCatalogAddress;

        /// <summary>
        /// 该租户下的管理员用户集合
        /// </summary>
        private Dictionary<string, AdminUserEntity> _dicAdminUser;

        /// <summary>
        /// 构造方法，创建租户常量集合对象
        /// </summary>
        /// <param name="adminUrl">传入租户Url</param>
        public TenantCollectionsEntity(string adminUrl)
        {
            this.AdminUrl = adminUrl;
            // Created here so GetAdminUser never meets a null map.
            this.DicAdminUser = new Dictionary<string, AdminUserEntity>();
        }

        /// <summary>
        /// Get and Set方法
        /// </summary>
        public string AdminUrl
        {
            get { return _adminUrl; }
            set { _adminUrl = value; }
        }

        public string WAAVersion
        {
            get { return _wAAVersion; }
            set { _wAAVersion = value; }
        }

        private string AppCatalogAddress
        {
            get { return _appCatalogAddress; }
            set { _appCatalogAddress = value; }
        }

        private Dictionary<string, AdminUserEntity> DicAdminUser
        {
            get { return _dicAdminUser; }
            set { _dicAdminUser = value; }
        }

        /// <summary>
        /// 获取该租户下的当前都哪些用户在使用
        /// </summary>
        /// <param name="UserAccount"></param>
        /// <returns></returns>
        public AdminUserEntity GetAdminUser(string UserAccount)
        {
            // Lookup uses the default case-sensitive comparer, and each call with the same account
            // returns the same instance.
            if (!DicAdminUser.ContainsKey(UserAccount))
            {
                //如果不存在就创建一个新的
                DicAdminUser.Add(UserAccount, new AdminUserEntity(UserAccount));
            }
            return DicAdminUser[UserAccount];
        }

        /// <summary>
        /// 获取AppCatalog地址
        /// </summary>
        /// <returns></returns>
        public string GetAppCatalogAddress(string route)
        {
            string address = this.AppCatalogAddress;
            if (string.IsNullOrEmpty(address))
            {
                //从Cookie中获取AppCatalog Address
                address = SystemUtil.GetInstance().GetAppCatalogAddress(this.AdminUrl);
                // An address found through SystemUtil is not kept in AppCatalogAddress, so later
                // calls ask SystemUtil again.
                if (string.IsNullOrEmpty(address))
                {
                    address = GetDefaultAppCatalogAddress(route);
                    SetAppCatalogAddress(address);
                }
            }
            return address;
        }

        public string GetDefaultAppCatalogAddress(string route)
        {
            string adminUrl = this.AdminUrl;
            if (route == EATConstants.RouteServer)
            {
                int index = adminUrl.LastIndexOf(":");
                if (index > adminUrl.IndexOf("//")) adminUrl = adminUrl.Remove(index);
            }
            else
            {
                adminUrl = adminUrl.Replace("-admin", "");
            }

            return adminUrl + EATConstants.AppCatalog_Address_Default;
        }

        /// <summary>
        /// 设置AppCatalog的地址，在本程序使用过程中，只要登录就不变化
        /// </summary>
        /// <param name="address"></param>
        public void SetAppCatalogAddress(string address)
        {
            this.AppCatalogAddress = address;
            // Sets both stores so the address survives beyond this object.
            SystemUtil.GetInstance().SetAppCatalogAddress(this.AdminUrl, address);
        }
    }
}
