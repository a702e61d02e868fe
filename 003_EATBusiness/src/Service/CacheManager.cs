/*
 * Keeps a static, process-wide map from tenant URL to a tenant entity holding its site
 * collections, and creates each entry on its first lookup.
 */
using System.Collections.Generic;

using EAT.Commons.Entities;
using log4net;

using EAT.Commons.Constants;
using EAT.Commons.Utilities;

namespace EAT.Business.Service
{
    /// <summary>
    /// CacheManager
    /// </summary>
    public class CacheManager
    {
        //Key: tanent url, value: tenant + site collection list
        public static Dictionary<string, TenantCollectionsEntity> DicTenantCollections = new Dictionary<string, TenantCollectionsEntity>();

        internal static TenantCollectionsEntity AddTenant(string url)
        {
            TenantCollectionsEntity newEntity = new TenantCollectionsEntity(url);
            // Dictionary.Add throws on a duplicate URL, so this relies on GetTenant having checked
            // the key first.
            DicTenantCollections.Add(url, newEntity);
            return newEntity;
        }

        public static TenantCollectionsEntity GetTenant(string url)
        {
            // Keys use the default ordinal comparison, so URLs that differ only in case get
            // separate entries.
            if (!DicTenantCollections.ContainsKey(url))
            {
                AddTenant(url);
            }

            return DicTenantCollections[url];
        }
    }
}
