/*
 * Factories that each build one kind of batch for a given user and URL list, so BatchManager can
 * create every batch type through the same CreateBatch call. Each concrete factory stores the
 * user. The upgrade and deploy factories also keep an app name and pass it to the batch
 * constructor. Creating a batch runs that batch's constructor, which for a configuration batch
 * also registers its sites and saves the batch.
 */
using System.Collections.Generic;
using EAT.Business.Basic;
using EAT.Business.Service;

using EAT.Commons.Entities;

namespace EAT.Business.Batch
{
    /// <summary>
    /// Each subclass constructor sets the user, and CreateBatch passes it to every batch it builds.
    /// </summary>
    public abstract class BatchFactory
    {
        private AdminUserEntity _userInformation;
        public AdminUserEntity UserInformation
        {
            get { return _userInformation; }
            set { _userInformation = value; }
        }

        /// <summary>
        /// 创建Batch对象
        /// </summary>
        public abstract BaseBatchEntity CreateBatch(List<string> urls);

    }

    /// <summary>
    /// The app name may be null, because BatchManager.CreateUpgradeBatch defaults it to null.
    /// </summary>
    public class UpgradeBatchFactory : BatchFactory
    {
        private string _AppName;
		private string AppName
        {
            get { return _AppName; }
            set { _AppName = value; }
        }

        public UpgradeBatchFactory(AdminUserEntity userInformation,string appName)
        {
            this.UserInformation = userInformation;
            this.AppName = appName;
        }

        public override BaseBatchEntity CreateBatch(List<string> urls)
        {
            return new BatchUpgradeEntity(UserInformation, urls, AppName);
        }
    }

    /// <summary>
    /// BatchManager casts this factory's result to BatchLoadVersionEntity, so CreateBatch must keep
    /// returning that class.
    /// </summary>
    public class BatchLoadVersionFactory : BatchFactory
    {
        public BatchLoadVersionFactory(AdminUserEntity userInformation)
        {
            this.UserInformation = userInformation;
        }

        public override BaseBatchEntity CreateBatch(List<string> urls)
        {
            return new BatchLoadVersionEntity(UserInformation, urls);
        }
    }

	public class BatchDeployAppFactory : BatchFactory
    {
        private string _AppName;
		private string AppName
        {
            get { return _AppName; }
            set { _AppName = value; }
        }

		public BatchDeployAppFactory(AdminUserEntity userInformation, string appName)
        {
            this.UserInformation = userInformation;
            this.AppName = appName;
        }

		public override BaseBatchEntity CreateBatch(List<string> urls)
        {
            return new BatchDeployEntity(UserInformation, urls, AppName);
        }
    }

	public class BatchUndeployAppFactory : BatchFactory
    {
		public BatchUndeployAppFactory(AdminUserEntity userInformation)
        {
            this.UserInformation = userInformation;
        }

		public override BaseBatchEntity CreateBatch(List<string> urls)
        {
            return new BatchUndeployEntity(UserInformation, urls);
        }

    }

    public class BatchConfigFactory : BatchFactory
    {
        public BatchConfigFactory(AdminUserEntity userInformation)
        {
            this.UserInformation = userInformation;
        }

        /// <summary>
        /// The configuration batch constructor saves the batch itself, so this call does more than
        /// build an object.
        /// </summary>
        public override BaseBatchEntity CreateBatch(List<string> urls)
        {
            return new BatchConfigEntity(UserInformation, urls);
        }
    }

    public class BatchLoadAppFactory : BatchFactory
    {
        public BatchLoadAppFactory(AdminUserEntity userInformation)
        {
            this.UserInformation = userInformation;
        }


        public override BaseBatchEntity CreateBatch(List<string> urls)
        {
            return new BatchLoadAppEntity(UserInformation, urls);
        }
    }
}
